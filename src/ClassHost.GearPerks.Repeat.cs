/*
 * Host-side effects for class perks, gear and provoked monster fights, built on shared per-player
 * and per-object tables. Grabs, releases and value-loss events arrive through the On* handlers,
 * and TickPerks runs each host pass, driving the magnet and the attribute, gear, curse and
 * research ticks after it. A throw enters _perkThrows in PerkOnReleased; PerkOnGrabbed, TickPerks
 * and PerkLossFactor then read it and settle it, and TickPerks drops it once it is done, stale or
 * older than its 3-second window. Damage to valuables is scaled by three loss factors, and broken
 * value is recorded per object in a ValueBook that caps later restores. The *LevelStart methods
 * reset the per-level tables, so once-per-level charges refill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class ClassHost : MonoBehaviour
    {
        // Fear: push the enemy away from the player (Rigidbody impulse on the real body).
        private static void Shove(EnemyHealth eh, Vector3 dir)
        {
            // The body is found along a chain: enemy, then the component under "Rigidbody", then
            // its "rb" member or a Rigidbody on it. A missing link, a kinematic body (forces do
            // not move those) or any exception just skips the push.
            try
            {
                var enemy = EnemyOf(eh);
                var mb = enemy != null ? Game.Get<Component>(enemy, "Rigidbody") : null;
                var rb = mb != null ? Game.Get<Rigidbody>(mb, "rb") ?? mb.GetComponent<Rigidbody>() : null;
                if (rb == null || rb.isKinematic) return;
                // The impulse is mass times 3, clamped to 2..40: mass 5 gives 15, mass 0.5 gives
                // 2, mass 20 gives 40. dir is used as passed, so its length scales the push as
                // well, and the 0.3 upward part lifts the body a little.
                rb.AddForce((dir + Vector3.up * 0.3f) * Mathf.Clamp(rb.mass * 3f, 2f, 40f), ForceMode.Impulse);
            }
            catch { }
        }

        // A provoked fight ends: stop our guiding, cool both enemies down, and bless whoever
        // provoked it with a little free vision after their own coast.
        private void EndFight(Fight f, bool quiet)
        {
            var p = PlayerOf(f.Owner);
            // The afterglow is zero for a copied fight or an unknown owner. It is clamped to 0..5
            // and used only further down, to blind enemies when the fight did not end quietly.
            float vis = p != null && !f.Copied ? Mathf.Clamp(ClassStats.Get(p, "instigator.afterglow"), 0f, 5f) : 0f;
            FightNav.Release(f.Agent);
            // Both fighters get the same treatment, except that only the attacker has its timers
            // zeroed and its path reset.
            foreach (var eh in new[] { f.Attacker, f.Target })
            {
                var e = eh != null ? EnemyOf(eh) : null;
                if (e == null) continue;
                // Exceptions are caught per enemy, so one broken enemy still lets the other be
                // handled and the rest of the fight end run.
                try
                {
                    var vision = Game.Get<EnemyVision>(e, "Vision");
                    if (eh == f.Attacker)
                    {
                        if (vision != null) Game.Set(vision, "DisableTimer", 0f);
                        Game.Set(e, "DisableChaseTimer", 0f);
                        // Our own stop of our own path: the prefix must not mistake it for
                        // someone else's path-clearing and immediately reload its sense.
                        FightNav.Ours = true;
                        try { Game.Get<EnemyNavMeshAgent>(e, "NavMeshAgent")?.ResetPath(); }
                        finally { FightNav.Ours = false; }
                    }
                    // The vision cut applies to both attacker and target, but only to those still
                    // alive.
                    if (!quiet && vis > 0f && Alive(eh)) vision?.DisableVision(vis);
                }
                catch (Exception ex) { Game.WarnOnce("Monster fight end: " + ex.GetBaseException().Message); }
            }
            if (f.Target != null) Net.SendFx(Fx.Fight, f.Target.transform.position, 0f, 0f);
            // The first matching reason wins: a failure text, then the target down, then the
            // attacker down, then a quiet end. For example, an unfailed fight where both died logs
            // "the target went down".
            string why = f.Failed != "" ? "failed: " + f.Failed
                : !Alive(f.Target) ? "the target went down"
                : !Alive(f.Attacker) ? "the attacker went down"
                : quiet ? "cut short" : "time's up";
            FightLog($"host: fight over - {why} ({f.Hits} hits, {f.Damage:0} damage).");
            // A fight that failed before the attacker ever landed a hit leaves the cooldown
            // paid for nothing: refund it, with a reason.
            if (f.Failed != "" && f.Refundable && f.Hits == 0 && p != null)
            {
                // The refund message is skipped if another fight by the same owner against the
                // same target has already landed a hit. It is also sent for quiet ends, because it
                // comes before the early return.
                bool other = false;
                foreach (var g in _fights)
                    if (g != f && g.Owner == f.Owner && g.Target == f.Target && g.Hits > 0) other = true;
                if (!other) Refuse(p, "Provoke: " + (f.Attacker != null ? EnemyName(f.Attacker) : "the attacker")
                                      + " couldn't reach " + (f.Target != null ? EnemyName(f.Target) : "its target") + " - cooldown refunded");
            }
            // Nothing after this line runs on a quiet end: no stampede stun, no prize, no free
            // shot and no team credit.
            if (quiet) return; // level ending: no perks
            // Both surviving fighters receive the same stun amount, clamped to 0..4.
            float stampede = p != null && !f.Copied ? Mathf.Clamp(ClassStats.Get(p, "instigator.stampede"), 0f, 4f) : 0f;
            if (stampede > 0f)
            {
                if (Alive(f.Attacker)) Game.StunEnemy(f.Attacker, stampede);
                if (Alive(f.Target))   Game.StunEnemy(f.Target,   stampede);
            }
            // downed counts 0, 1 or 2 fighters; a null reference is never counted as down.
            int downed = (f.Target != null && !Alive(f.Target) ? 1 : 0) + (f.Attacker != null && !Alive(f.Attacker) ? 1 : 0);
            if (p != null && !f.Copied)
            {
                // The prize is paid to every player, not only the owner. A stat of 4 with both
                // fighters down pays 8 to each.
                float prize = Mathf.Clamp(ClassStats.Get(p, "instigator.prize"), 0f, 10f) * downed;
                if (prize > 0f) foreach (var pl in Game.Players()) if (pl != null) Scrap.HostGrant(pl, prize, "Prize Money");
                float free = Mathf.Clamp(ClassStats.Get(p, "instigator.free_shot"), 0f, 60f);
                // The free-shot notice needs a target that died, and the fight must not be marked
                // BadBlood.
                if (free > 0f && !f.BadBlood && f.Target != null && !Alive(f.Target))
                    Net.SendNotice(p, Notice.RefundPart, free, "");
            }
            // Only a positive owner number earns team credit for the fight's damage.
            if (f.Owner > 0) TeamPlay.HostBest(f.Owner, TeamPlay.Ev.Fight, f.Damage);
            DiagLog($"host: fight over ({f.Hits} hits, {f.Damage:0} damage{(downed > 0 ? $", {downed} down" : "")})");
        }

        private void FightsLevelStart()
        {
            // Each fight is ended quietly, so no perks are paid out at a level change. This must
            // happen before _fights is cleared, and EndFight only reads _fights, so looping over
            // it here is fine.
            foreach (var f in _fights) EndFight(f, true);
            _fights.Clear();
            FightNav.Clear();
            _badBloodAt.Clear();
            _neverAttack.Clear();
            _neverTarget.Clear();
            // Resetting the tick time to zero opens the fight scheduler's time gate on its next
            // check.
            _nextFightTick = 0f;
        }

        private void GearLevelStart()
        {
            // These clears make Prospecting once per level, refill Padding Kit charges, and forget
            // jump samples and tax cooldowns.
            _prospected.Clear();
            _jumpTrack.Clear();
            _taxAt.Clear();
            _padUsed.Clear();
        }

        // ---- Prospecting Kit: a fresh grab of a valuable makes it worth more, once per level. ----
        private void GearOnHolding(PlayerAvatar p, PhysGrabObject now, bool fresh)
        {
            // Only a fresh grab counts; holding the same object again does nothing.
            if (!fresh) return;
            float pct = Mathf.Clamp(ClassStats.Get(p, "gear.prospect"), 0f, 10f);
            if (pct <= 0f) return;
            var v = now.GetComponent<ValuableObject>();
            // The once-per-level mark is keyed by the player, not the object, and is set before
            // the value check. So a player's first fresh valuable grab spends it even when that
            // object's value is zero.
            if (v == null || !_prospected.Add(Game.ActorNumber(p))) return;
            float before = Game.Get<float>(v, "dollarValueCurrent");
            if (before <= 0f) return;
            // Example: a value of 200 with a 5% stat becomes round(210) = 210.
            Game.SetValuableValue(v, Mathf.Round(before * (1f + pct / 100f)));
            Net.SendNotice(p, Notice.Text, 0f, $"Prospecting: +{pct:0}% value");
        }

        // ---- Rocket jumps: a sudden launch from a near-still height draws enemies. ----
        private void TickGearHost(List<PlayerAvatar> players, float now)
        {
            if (now < _nextGearTick) return;
            // Samples are 0.1 s apart at the earliest, and the rate below divides by that fixed
            // step, not by the time actually elapsed.
            _nextGearTick = now + 0.1f;
            foreach (var p in players)
            {
                if (p == null || !Game.IsAlive(p)) continue;
                if (ClassStats.Get(p, "gear.rocket") <= 0f) continue;
                int actor = Game.ActorNumber(p);
                float y = p.transform.position.y;
                // A missing entry gives (0, 0), and the Item1 != 0 test below treats that as no
                // previous sample. A player who is really at height 0 is treated the same way.
                _jumpTrack.TryGetValue(actor, out var prev);
                float rate = (y - prev.Item1) / 0.1f;
                // This fires when the height now climbs faster than 2.5 per second and the
                // previous rate was under 0.5 (still or falling). For example, a 0.3 rise in one
                // tick gives a rate of 3, which draws enemies within 6 if the last rate was 0.2.
                if (prev.Item1 != 0f && rate > 2.5f && prev.Item2 < 0.5f)
                    Investigate(p.transform.position, 6f);
                // The current height and rate become the baseline for the next sample.
                _jumpTrack[actor] = (y, rate);
            }
        }

        // ---- Bond Charm: friend rope guard, host side. ----
        public void HostBond(PlayerAvatar who)
        {
            if (!Host || who == null) return;
            // The clamped stat is only what OverrideIndestructible receives. Reach is the fixed
            // distance check below.
            float radius = Mathf.Clamp(ClassStats.Get(who, "gear.bond"), 0f, 10f);
            if (radius <= 0f) return;
            foreach (var friend in Game.Players())
            {
                if (friend == null || friend == who) continue;
                // 64 is 8 squared, so only friends within 8 units are covered.
                if ((friend.transform.position - who.transform.position).sqrMagnitude > 64f) continue;
                var held = HeldBy(friend);
                if (held == null) continue;
                var coll = held.GetComponent<ValuableObject>();
                if (coll == null) continue;
                // Only a friend's held valuable is protected; the bond holder's own item is not.
                held.OverrideIndestructible(radius);
            }
        }

        // ---- Padding Kit, Midas Touch, Taxman's Ledger, host side. ----
        private float GearLossFactor(PhysGrabObject obj)
        {
            // Objects that nobody holds, or that are not valuables, keep their full loss factor.
            if (obj.playerGrabbing == null || obj.GetComponent<ValuableObject>() == null) return 1f;
            float f = 1f;
            PlayerAvatar victim = null;
            foreach (var g in obj.playerGrabbing)
            {
                var p = g != null ? g.playerAvatar : null;
                if (p == null) continue;
                // The first grabber becomes the one taxed; padding and Midas are checked for every
                // grabber in turn.
                if (victim == null) victim = p;
                int padding = Mathf.RoundToInt(Mathf.Clamp(ClassStats.Get(p, "shop.padding"), 0f, 6f));
                int key = Game.ActorNumber(p);
                _padUsed.TryGetValue(key, out int used);
                // Charges are the stat rounded and clamped to 0..6, and are counted per level in
                // _padUsed. Stat 3 with none used spends one and reports "2 left". Returning 0
                // here skips the remaining grabbers, Midas and the tax.
                if (padding > used)
                {
                    _padUsed[key] = used + 1;
                    Net.SendNotice(p, Notice.Text, 0f, $"Padding Kit: no value lost ({padding - used - 1} left)");
                    return 0f;
                }
                float midas = Mathf.Clamp(ClassStats.Get(p, "gear.midas"), 0f, 25f);
                // Midas raises the factor: 20 gives 1.2, and two Midas grabbers multiply, giving
                // 1.44.
                if (midas > 0f) f *= 1f + midas / 100f;
            }
            // Taxman's Ledger: a dented haul costs its taker a slice, once per 10 s.
            if (victim != null)
            {
                foreach (var t in Game.Players())
                {
                    // Every other player with the tax stat is considered, each on a separate
                    // 10-second cooldown starting from their last take. So two taxers can both
                    // take from the same loss.
                    if (t == null || t == victim || ClassStats.Get(t, "gear.tax") <= 0f) continue;
                    int key = Game.ActorNumber(t);
                    if (_taxAt.TryGetValue(key, out float at) && Time.time - at < 10f) continue;
                    _taxAt[key] = Time.time;
                    double bal = Scrap.HostBalance(Game.SteamId(victim));
                    // The take is 1% of the victim's balance, for example 5 from 500; it is
                    // skipped below a balance of 1.
                    if (bal >= 1) Scrap.HostTake(victim, bal * 0.01, "Taxman's Ledger");
                }
            }
            return f;
        }

        private void PerkLevelStart()
        {
            // These clears refill the once-per-level drop guard and careful charges, and drop any
            // tracked throws.
            _perkThrows.Clear();
            _dropGuardUsed.Clear();
            _carefulUsed.Clear();
            _ghostAt.Clear();
            _lastHp.Clear();
        }

        // A player let go of something: a gently set-down valuable is briefly guarded, and a
        // throw may be tracked for its stun, catch, bullseye, guidance and damage.
        private void PerkOnReleased(PlayerAvatar p, PhysGrabObject obj, bool thrown, bool valuable)
        {
            // 2.25 is 1.5 squared, so a valuable let go at under 1.5 units/s counts as gently set
            // down and gets artisan protection, clamped to 0..3.
            if (!thrown && valuable && obj.rb != null && obj.rb.linearVelocity.sqrMagnitude < 2.25f)
            {
                float art = Mathf.Clamp(ClassStats.Get(p, "attr.artisan"), 0f, 3f);
                if (art > 0f) obj.OverrideIndestructible(art);
            }
            if (!thrown) return;
            if (valuable && ClassStats.Get(p, "perk.throw_guard") > 0f) obj.OverrideIndestructible(1f);
            // Stun uses the larger of the perk and attribute stats, each clamped to 0..2.
            float stun = Mathf.Max(Mathf.Clamp(ClassStats.Get(p, "perk.throw_stun"), 0f, 2f),
                                   Mathf.Clamp(ClassStats.Get(p, "attr.throw_stun"), 0f, 2f));
            bool catch_ = valuable && ClassStats.Get(p, "perk.catch") > 0f;
            float bull = valuable ? Mathf.Clamp(ClassStats.Get(p, "attr.bullseye"), 0f, 50f) : 0f;
            bool guided = ClassStats.Get(p, "attr.guided") > 0f;
            float hit = Mathf.Clamp(ClassStats.Get(p, "gear.throw_dmg"), 0f, 30f);
            // Damage is scaled by 1 + WeaponDamage/100, clamped to 0.5..3; with no director the
            // factor is 1. For example, 10 with +50 gives 15, and 10 with -80 gives 5 because of
            // the 0.5 floor.
            if (hit > 0f) hit *= Mathf.Clamp(1f + (HostDirector.Instance?.CombatOf(p).WeaponDamage ?? 0) / 100f, .5f, 3f);
            // A throw with no effect at all is never tracked.
            if (stun <= 0f && !catch_ && bull <= 0f && !guided && hit <= 0f) return;
            // The oldest entry is dropped once the list holds more than 32, so it holds at most 33
            // after the Add.
            if (_perkThrows.Count > 32) _perkThrows.RemoveAt(0);
            _perkThrows.Add(new PerkThrow { Obj = obj, By = p, Start = Time.time, End = Time.time + 3f,
                                            Stun = stun > 0f, StunSec = stun, Catch = catch_, Bullseye = bull,
                                            Guided = guided, ThrowDmg = hit });
        }

        // A player grabbed something: settle a tracked throw against its thrower - a
        // successful catch, but only past the flight start (the thrower's own release grab
        // must not count).
        private void PerkOnGrabbed(PlayerAvatar p, PhysGrabObject obj)
        {
            foreach (var t in _perkThrows)
            {
                // Only the first matching live throw with a catch pending is settled, then the
                // method returns.
                if (t.Done || !t.Catch || t.Obj != obj) continue;
                if (Time.time - t.Start < 0.15f) continue; // still the thrower's own release grab
                // Clearing these ends steering and bullseye softening. Marking the throw done lets
                // TickPerks drop it on its next pass, even when the object is not a valuable and
                // the method returns just below.
                t.Catch = false;
                t.Bullseye = 0f;
                t.Guided = false;
                t.Done = true;
                var v = obj.GetComponent<ValuableObject>();
                if (v == null) return;
                // The bonus uses the thrower's stat and the object's current value: 300 at 5%
                // becomes 315. Both the thrower and a different catcher are told.
                float pct = Mathf.Clamp(ClassStats.Get(t.By, "perk.catch"), 0f, 10f);
                float before = Game.Get<float>(v, "dollarValueCurrent");
                if (before <= 0f || pct <= 0f) return;
                Game.SetValuableValue(v, Mathf.Round(before * (1f + pct / 100f)));
                Net.SendNotice(t.By, Notice.Text, 0f, $"Catch! +{pct:0}% value");
                if (p != t.By) Net.SendNotice(p, Notice.Text, 0f, $"Catch! +{pct:0}% value");
                return;
            }
        }

        // Host: resolve flying throws (stun and hurt enemies in passing) and run the magnet perk.
        private void TickPerks(List<PlayerAvatar> players, float now)
        {
            // Walking backwards lets RemoveAt run without skipping the next entry.
            for (int i = _perkThrows.Count - 1; i >= 0; i--)
            {
                var t = _perkThrows[i];
                if (t.Done || t.Obj == null || t.Obj.rb == null || t.By == null || now >= t.End)
                {
                    _perkThrows.RemoveAt(i);
                    continue;
                }
                // Guided throws: bend the flight toward where the thrower faces, over the first
                // frames - a thrown TV lands where it was pointed, not where it flew.
                if (t.Guided && now - t.Start < 0.6f)
                {
                    var v = t.Obj.rb.linearVelocity;
                    var flat = new Vector3(v.x, 0, v.z);
                    Vector3 aim = t.By.transform.forward; aim.y = 0;
                    if (flat.sqrMagnitude > 4f && aim.sqrMagnitude > 0.01f)
                    {
                        var nv = Vector3.RotateTowards(flat, aim.normalized * flat.magnitude, 4f * Mathf.Deg2Rad, 0f);
                        t.Obj.rb.linearVelocity = new Vector3(nv.x, v.y, nv.z);
                    }
                }
                if (!t.Stun && t.ThrowDmg <= 0f) continue;
                // 9 is 3 squared: a throw under 3 units/s hurts no one.
                if (t.Obj.rb.linearVelocity.sqrMagnitude < 9f) continue; // too slow to count
                var pos = t.Obj.transform.position;
                foreach (var eh in Game.LivingEnemies())
                {
                    // Enemies within 1.5 units are hit, but the break means only the first one
                    // found takes the stun and damage. Both are then zeroed, so a throw hits at
                    // most once.
                    if ((eh.transform.position - pos).sqrMagnitude >= 2.25f) continue;
                    if (t.Stun) Game.StunEnemy(eh, t.StunSec);
                    if (t.ThrowDmg > 0f) Game.HurtEnemy(eh, Mathf.RoundToInt(t.ThrowDmg), t.Obj.rb.linearVelocity.normalized);
                    t.Stun = false;
                    t.ThrowDmg = 0f;
                    // A throw still waiting on a catch or bullseye stays tracked after its hit.
                    if (!t.Catch && t.Bullseye <= 0f) t.Done = true; // nothing else waiting on this throw
                    break;
                }
            }
            if (now >= _nextMagnet)
            {
                // The magnet runs every 0.3 s, while the four ticks below are called on every pass
                // and keep their own timing.
                _nextMagnet = now + 0.3f;
                TickMagnet(players);
            }
            TickAttrHost(players, now);
            TickGearHost(players, now);
            TickCursesHost(players, now);
            TickResearchHost(players, now);
        }

        // Magnet perk: loose small valuables ease toward a player in range.
        private void TickMagnet(List<PlayerAvatar> players)
        {
            // The list is built only when someone has the magnet perk; with nobody, the valuables
            // are never scanned.
            List<(PlayerAvatar p, float range)> keepers = null;
            foreach (var p in players)
            {
                if (p == null || !Game.IsAlive(p)) continue;
                float r = Mathf.Clamp(ClassStats.Get(p, "perk.magnet"), 0f, 5f);
                if (r > 0f) (keepers ??= new List<(PlayerAvatar, float)>()).Add((p, r));
            }
            if (keepers == null) return;
            foreach (var entry in Game.Valuables())
            {
                var v = entry.Item1;
                if (v == null) continue;
                string vol = Game.Get<object>(v, "volumeType")?.ToString() ?? "";
                // Only Tiny or Small valuables that nobody holds are pulled.
                if (vol != "Tiny" && vol != "Small") continue; // hand-carried size only
                var phys = v.GetComponent<PhysGrabObject>();
                if (phys == null || phys.rb == null) continue;
                if (phys.playerGrabbing != null && phys.playerGrabbing.Count > 0) continue; // held
                Vector3 pos = v.transform.position;
                foreach (var k in keepers)
                {
                    Vector3 want = k.p.transform.position + Vector3.up * 0.8f;
                    float d = (want - pos).magnitude;
                    // Each valuable follows the first keeper in the list that is within range but
                    // farther than 1 unit. The target point sits 0.8 above the player. At distance
                    // 3 with range 5, it gains 0.9 of velocity toward that point per pass.
                    if (d > k.range || d < 1f) continue;
                    phys.rb.AddForce((want - pos) / d * 0.9f, ForceMode.VelocityChange);
                    break;
                }
            }
        }

        // A bullseye throw in flight softens the loss; the drop guard and careful perks waive
        // it once per level for a grabber.
        private float PerkLossFactor(PhysGrabObject obj)
        {
            if (obj.GetComponent<ValuableObject>() == null) return 1f;
            float f = 1f;
            foreach (var t in _perkThrows)
                if (!t.Done && t.Obj == obj && t.Bullseye > 0f)
                {
                    // Only the first live bullseye throw of this object counts; the stat is capped
                    // at 50, so the factor never drops below 0.5.
                    f *= 1f - t.Bullseye / 100f; // a marked shot barely marks
                    break;
                }
            if (obj.playerGrabbing == null) return f;
            foreach (var g in obj.playerGrabbing)
            {
                var p = g != null ? g.playerAvatar : null;
                if (p == null) continue;
                int key = Game.ActorNumber(p);
                // The && means a charge is spent only by a player who has the stat. Drop guard is
                // tried first, so careful is spent only once drop guard is absent or already used
                // this level. Either one zeroes the whole loss.
                if (ClassStats.Get(p, "perk.drop_guard") > 0f && _dropGuardUsed.Add(key))
                {
                    Net.SendNotice(p, Notice.Text, 0f, "Butterfingers Insurance: no value lost");
                    return 0f;
                }
                if (ClassStats.Get(p, "attr.careful") > 0f && _carefulUsed.Add(key))
                {
                    Net.SendNotice(p, Notice.Text, 0f, "Careful: no value lost");
                    return 0f;
                }
            }
            return f;
        }

        /// <summary>
        /// Counters for one valuable, created on demand by Book and keyed by instance ID in _books.
        /// </summary>
        private sealed class ValueBook
        {
            public float Lost;     // value broken off this object, host lifetime
            public float Restored; // what has come back
            public float Insured;  // of Lost, what the Insurer's cover pays out
        }

        private ValueBook Book(Component v)
        {
            int id = v.GetInstanceID();
            // The book is created on the first lookup, so every caller gets a usable record.
            if (!_books.TryGetValue(id, out var book)) _books[id] = book = new ValueBook();
            return book;
        }

        // Host: note value broken off a valuable and credit it to whoever held it.
        public void OnValueLost(Component detector, float lost)
        {
            // Zero or negative losses, and calls off the host, are ignored.
            if (!Host || detector == null || lost <= 0f) return;
            var v = detector.GetComponent<ValuableObject>() ?? detector.GetComponentInParent<ValuableObject>();
            if (v == null) return;
            var book = Book(v);
            // Lost is added before the insurer coverage runs, so the coverage sees the updated
            // total.
            book.Lost += lost;
            var holder = HolderOf(detector);
            if (holder != null)
            {
                // The first grabber, if there is one, is charged for the breakage in team stats
                // and contracts.
                TeamPlay.HostAdd(Game.ActorNumber(holder), TeamPlay.Ev.Broken, lost);
                ContractHost.HostBroke(Game.ActorNumber(holder));
            }
            InsurerCoverage(v, book, lost);
        }

        // Moves value back up, capped by what broke off and what is still down. Host only.
        private float TryRestore(ValuableObject v, float want, int by = 0)
        {
            if (v == null || want <= 0f) return 0f;
            var book = Book(v);
            // Four limits apply. Example: Lost 100 at 50% with Restored 10 gives 40; with Insured
            // 70 the insured cap gives 100-70-10 = 20; an original of 500 and a current value of
            // 490 give 10. So a request of 30 adds 10.
            float cap = Mathf.Clamp(Plugin.Cfg.RestorerMaxPercent.Value, 0f, 100f) / 100f * book.Lost
                        - book.Restored;
            // Insured loss is filed claims' business, not the Restorer's: the two paths must
            // not both pay out on the same broken piece.
            cap = Mathf.Min(cap, book.Lost - book.Insured - book.Restored);
            float cur = Game.Get<float>(v, "dollarValueCurrent");
            float orig = Game.Get<float>(v, "dollarValueOriginal", cur);
            cap = Mathf.Min(cap, orig - cur);
            float add = Mathf.Min(want, cap);
            // Gains under 1 are dropped entirely and nothing is recorded.
            if (add < 1f) return 0f;
            book.Restored += add;
            TeamPlay.HostAdd(by, TeamPlay.Ev.Restored, add);
            ContractHost.NoteClassEvent(by, "restorer", add);
            Game.SetValuableValue(v, cur + add);
            return add;
        }

        // ---- Restorer, Insurer and Freight: the host's cargo-loss factor ----
        public float ThirdWaveLossFactor(Component detector)
        {
            // The factor scales the loss: below 1 protects, above 1 hurts more.
            if (detector == null) return 1f;
            var phys = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (phys == null) return 1f;
            float f = 1f;
            if (phys.playerGrabbing != null) foreach (var g in phys.playerGrabbing)
            {
                var p = g != null ? g.playerAvatar : null;
                if (p == null) continue;
                string cls = ClassStats.ClassOf(p);
                // Each restorer or insurer grabber cuts the factor by up to 40%: a restorer at 20
                // gives 0.8, and a second one would give 0.64.
                if (cls == "restorer") f *= 1f - Mathf.Clamp(ClassStats.Get(p, "restorer.protect"), 0f, 40f) / 100f;
                if (cls == "insurer") f *= 1f - Mathf.Clamp(ClassStats.Get(p, "insurer.held_guard"), 0f, 40f) / 100f;
            }
            if (_scavenged.TryGetValue(phys.GetInstanceID(), out float mark)) f *= mark;
            // Run curse: Fragile Goods - breakables lose more value.
            if (TeamContracts.CurseNow == "Fragile") f *= 1.25f;
            if (Difficulty.FragileGoods) f *= 1.25f;
            // Penalties stack: 0.8 with both Fragile sources becomes 0.8 × 1.25 × 1.25 = 1.25,
            // before the ascension multiplier.
            f *= Ascension.ValuableDamageMult;
            // Freight Line: anything riding a cart with a Cartwright near lasts longer.
            var impact = Game.Get<Component>(phys, "impactDetector");
            if (impact != null && Game.Get<bool>(impact, "inCart"))
                foreach (var p in Game.Players())
                {
                    // Only the first cartwright with Freight Line within 8 units applies its cut,
                    // and only while the object is in a cart.
                    if (p == null || ClassStats.ClassOf(p) != "cartwright" || !Synergies.Has(p, "freight_line")) continue;
                    if ((p.transform.position - phys.transform.position).sqrMagnitude > 64f) continue;
                    f *= 1f - Mathf.Clamp(Synergies.V("freight_line"), 0f, 40f) / 100f;
                    break;
                }
            // The result is kept between 0 and 3.
            return Mathf.Clamp(f, 0f, 3f);
        }

        private void RefreshHinges()
        {
            if (Time.time < _nextHingeScan) return;
            // A scan runs at most every 3 s; if the search fails, the list becomes empty instead
            // of failing.
            _nextHingeScan = Time.time + 3f;
            try { _hinges = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None); }
            catch { _hinges = Array.Empty<PhysGrabHinge>(); }
        }

        // Host: credit a player for the first entry into each room.
        private void TickEnteredRooms(List<PlayerAvatar> players, float now)
        {
            if (now < _nextRoomCheck) return;
            // Rooms are checked every 0.5 s.
            _nextRoomCheck = now + 0.5f;
            foreach (var p in players)
            {
                var check = p != null ? Game.Get<Component>(p, "RoomVolumeCheck") : null;
                if (check == null) continue;
                var cur = Game.Get<object>(check, "CurrentRooms") as System.Collections.IList;
                if (cur == null) continue;
                foreach (var r in cur)
                {
                    if (!(r is RoomVolume rv) || rv == null) continue;
                    // _entered is shared by all players, so only the first player to enter a room
                    // scores it. The truck's ID is added before it is skipped, so it is never
                    // checked again.
                    if (!_entered.Add(rv.GetInstanceID())) continue; // seen once
                    if (Game.Get<bool>(rv, "Truck")) continue; // the truck is not a room
                    TeamPlay.HostAdd(Game.ActorNumber(p), TeamPlay.Ev.Rooms, 1);
                }
            }
        }

        // ---- room enumeration ------------------

        private static List<RoomVolume> RoomsOf(Component c)
        {
            var keys = new List<RoomVolume>();
            // Both spellings of the member are tried. The result is an empty list when neither
            // resolves.
            var check = Game.Get<Component>(c, "roomVolumeCheck") ?? Game.Get<Component>(c, "RoomVolumeCheck");
            if (check != null && Game.Get<object>(check, "CurrentRooms") is System.Collections.IList cur)
                foreach (var r in cur)
                    if (r is RoomVolume rv && rv != null) keys.Add(rv);
            return keys;
        }

        private static bool LineClear(Vector3 a, Vector3 b)
        {
            var dir = b - a;
            float dist = dir.magnitude;
            if (dist < 0.05f) return true;
            // Layer 2 is Unity's Ignore Raycast layer and is left out. The ray stops 0.05 short of
            // b, so a surface right at the end point does not block.
            var hits = Physics.RaycastAll(a, dir / dist, dist - 0.05f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                var col = h.collider;
                if (col == null) continue;
                var rb = col.attachedRigidbody;
                // Moving bodies, grabbable objects, players and enemies never block; any other
                // collider does.
                if (rb != null && !rb.isKinematic) continue; // dynamic things are going to move
                if (col.GetComponentInParent<PhysGrabObject>() != null) continue; // transient
                if (col.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (col.GetComponentInParent<EnemyRigidbody>() != null) continue;
                return false;
            }
            return true;
        }

        private static PlayerAvatar HolderOf(Component detector)
        {
            var phys = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (phys == null || phys.playerGrabbing == null) return null;
            foreach (var g in phys.playerGrabbing)
                if (g != null && g.playerAvatar != null) return g.playerAvatar;
            return null;
        }

        // Stable handle for an enemy: any of its parts maps to its root object.
        private static int EnemyKey(Component c) => c.transform.root.GetInstanceID();

        private bool StandingStill(PlayerAvatar p)
        {
            int iid = Game.ActorNumber(p);
            var pos = p.transform.position;
            if (!_stillCheck.TryGetValue(iid, out var s))
            {
                // The first call only records a sample and reports false.
                _stillCheck[iid] = (pos, Time.time, false);
                return false;
            }
            // Within 0.5 s of the last sample, the cached answer is returned.
            if (Time.time - s.Item2 < 0.5f) return s.Item3;
            // The position is compared to the one at least 0.5 s earlier, and the sample is then
            // replaced, so each check measures one window.
            bool still = (pos - s.Item1).sqrMagnitude < 0.09f; // under ~0.3 m
            _stillCheck[iid] = (pos, Time.time, still);
            return still;
        }

        // Inside a field's bubble right now on the host?
        public bool InZeroG(Vector3 pos)
        {
            float now = Time.time;
            foreach (var f in _fields)
                if (now < f.End && (f.Pos - pos).sqrMagnitude <= f.Radius * f.Radius) return true;
            return false;
        }

        // Host: remember when an enemy was stunned.
        public void NoteStunned(Component enemyPart)
        {
            // The key is the enemy's root object, so a stun noted from any of its parts lands on
            // one entry.
            if (Host) _stunnedAt[EnemyKey(enemyPart)] = Time.time;
        }

        private void MarkSheep(EnemyHealth eh, float seconds)
        {
            // A new mark overwrites the old one even when it is shorter; the duration is clamped
            // to 0..30 s.
            _sheepUntil[EnemyKey(eh)] = Time.time + Mathf.Clamp(seconds, 0f, 30f);
        }
    }
}
