/*
 * The host's side of the third-wave classes: the requests for Echo, Throw (the hummed voice), Mend,
 * Rummage, Policy, Watchpost, Pacify, Yank, Dispatch and Provoke, the timed records they leave
 * (echoes, watchposts, policies, calmed monsters, pending finds) and their per-tick upkeep, which
 * also drives the courier, the monster fights, the herald's voice and the room log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace RepoRPG
{
    internal sealed partial class ClassHost
    {
        /// <summary>
        /// Paired with _throwAt by actor: ThrowVoice writes both, ThrownVoice reads the time from
        /// _throwAt and the spot from here, and every clear or removal drops both together.
        /// </summary>
        private readonly Dictionary<int, Vector3> _throwPos = new Dictionary<int, Vector3>();
        /// <summary>
        /// Gates the quarter-second upkeep in TickThirdWave; zeroing it at level start makes the
        /// first tick run at once.
        /// </summary>
        private float _nextThirdTick;
        private float _nextVoiceTick;

        // ---- requests ----
        // True when the act is a third-wave one (handled here), false to let Handle go on.
        private bool HandleThirdWave(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            // A missing argument becomes the low bound rather than zero, and a present one is
            // clamped: with a = [50], ArgAt(0, 1f, 30f) gives 30 and ArgAt(1, 0f, 30f) gives 0.
            float ArgAt(int i, float lo, float hi) => i < a.Length ? Mathf.Clamp(a[i], lo, hi) : lo;
            // A Mimic forces the flag passed to Dispatch and Provoke to true, whatever the client
            // sent.
            bool mimic = ClassStats.ClassOf(from) == "mimic";
            switch (act)
            {
                // With no arguments the echo gets radius 1, no stun, no doubling and 0 seconds,
                // which StartEcho turns into 4.
                case Act.Echo: StartEcho(from, pos, ArgAt(0, 1f, 30f), ArgAt(1, 0f, 30f), ArgAt(2, 0f, 4f), ArgAt(3, 0f, 1f) > 0.5f); return true;
                case Act.Throw: ThrowVoice(from, pos); return true;
                case Act.Mend: Mend(from, pos, ArgAt(0, 1f, 20f), ArgAt(1, 1f, 100f)); return true;
                // The count is clamped to 1..5 before rounding, so Rummage always gets a whole
                // number in that range.
                case Act.Rummage: Rummage(from, pos, Mathf.RoundToInt(ArgAt(0, 1f, 5f))); return true;
                case Act.Policy: PlacePolicy(from, pos, viewId, ArgAt(0, 1f, 20f), Mathf.RoundToInt(ArgAt(1, 1f, 8f)), ArgAt(2, 0f, 100f), ArgAt(3, 0f, 100f)); return true;
                case Act.Watchpost: PlaceWatchpost(from, pos, ArgAt(0, 1f, 40f), ArgAt(1, 0f, 120f), Mathf.RoundToInt(ArgAt(2, 1f, 5f)), ArgAt(3, 0f, 3f)); return true;
                case Act.Pacify: Pacify(from, viewId, ArgAt(0, 1f, 40f), ArgAt(1, 0f, 30f), ArgAt(2, 0f, 10f), ArgAt(3, 0f, 5f)); return true;
                case Act.Yank: Yank(from, viewId, ArgAt(0, 1f, 60f), ArgAt(1, 0f, 200f), ArgAt(2, 0f, 6f), ArgAt(3, 0f, 50f)); return true;
                // The flag is true for a Mimic or when a second argument is sent below 0.999; with
                // no second argument a non-Mimic gets false.
                case Act.Dispatch: Dispatch(from, viewId, ArgAt(0, 1f, 40f), mimic || (a.Length > 1 && a[1] < 0.999f)); return true;
                case Act.Provoke: Provoke(from, viewId, ArgAt(0, 1f, 40f), ArgAt(1, 1f, 30f), ArgAt(2, 0.1f, 5f), mimic || ArgAt(3, 0f, 1f) > 0.5f); return true;
            }
            // Any other act falls through so the caller can try its own handlers.
            return false;
        }

        // Echo: a thrown sound that keeps pulling monsters to one point for a while.
        private void StartEcho(PlayerAvatar from, Vector3 pos, float radius, float seconds, float stun, bool twice)
        {
            // ArgAt leaves 0 for a missing duration, so 0 means use the default of 4 seconds.
            if (seconds <= 0f) seconds = 4f;
            // Doubling follows the default, so the longest echo is 60 s (30 doubled) and a default
            // one lasts 8 s.
            if (twice) seconds *= 2f;                      // the second echo answers the first
            var e = new Echo { Pos = pos, Radius = radius, End = Time.time + seconds, Stun = stun, Owner = Game.ActorNumber(from) };
            _echoes.Add(e);
            // Monsters are called at once; NextPulse is set one second ahead, so TickEchoes
            // repeats the call from then on, once a second until End.
            Investigate(pos, radius);
            e.NextPulse = Time.time + 1f;
            // The effect gets the final, possibly doubled, duration, so clients show the echo for
            // as long as the host keeps it.
            Net.SendFx(Fx.Echo, pos, radius, seconds);
        }

        // The hummed voice: monsters hear it where it was thrown, not at the Ventriloquist.
        private void ThrowVoice(PlayerAvatar from, Vector3 pos)
        {
            int actor = Game.ActorNumber(from);
            // A per-actor 0.8 s cooldown; calls inside it change neither the stored time nor the
            // point.
            if (_throwAt.TryGetValue(actor, out float at) && Time.time - at < 0.8f) return;
            _throwAt[actor] = Time.time;
            _throwPos[actor] = pos;
            Investigate(pos, 8f);
        }

        // A noise made right beside a humming Ventriloquist is moved to the point the voice was
        // thrown to.
        public Vector3? ThrownVoice(Vector3 at)
        {
            // Returning null tells the caller to keep the noise where it was made.
            if (_throwAt.Count == 0) return null;
            foreach (var kv in _throwAt)
            {
                // A throw counts for 1.5 s after it was made.
                if (Time.time - kv.Value > 1.5f) continue;
                PlayerAvatar p = PlayerOf(kv.Key);
                // 9 is 3 squared: a noise within 3 m of the thrower goes to the thrown point; the
                // first matching actor in dictionary order wins.
                if (p != null && (p.transform.position - at).sqrMagnitude <= 9f && _throwPos.TryGetValue(kv.Key, out var to)) return to;
            }
            return null;
        }

        // Mend: damaged valuables in range win back part of what they lost.
        private void Mend(PlayerAvatar from, Vector3 pos, float radius, float pct)
        {
            // For each valuable in range the loss is scaled by pct: original 1000, current 600,
            // pct 25 asks TryRestore for 100, and only what it reports as paid is counted.
            int actor = Game.ActorNumber(from), n = 0;
            float total = 0f;
            foreach (var (v, _) in Game.Valuables())
            {
                if (v == null || (v.transform.position - pos).sqrMagnitude > radius * radius) continue;
                // If the original value can't be read it defaults to the current one, so the loss
                // is zero and the item is skipped.
                float cur = Game.Get<float>(v, "dollarValueCurrent", 0f), orig = Game.Get<float>(v, "dollarValueOriginal", cur);
                // Losses under $1 are skipped.
                if (orig - cur < 1f) continue;
                float pay = TryRestore(v, (orig - cur) * pct / 100f, actor);
                if (pay <= 0f) continue;
                Book(v).Mended = true;
                total += pay; n++;
            }
            Net.SendNotice(from, Notice.Popup, 0f, n > 0 ? $"Mend: ${total:N0} restored on {n} item{(n == 1 ? "" : "s")}" : "Mend: nothing nearby to restore");
        }

        // Rummage: turns up a few small valuables around the Scavenger, within the level's cap.
        private void Rummage(PlayerAvatar from, Vector3 pos, int count)
        {
            int actor = Game.ActorNumber(from);
            // TryGetValue leaves had at 0 for a player with no finds yet on this level.
            _finds.TryGetValue(actor, out int had);
            // Remaining allowance for the level: with a cap of 6 and 4 already found, a request
            // for 5 becomes 2.
            int room = Mathf.Max(0, Plugin.Cfg.ScavengerFindsPerLevel.Value - had);
            count = Mathf.Min(count, room);
            if (count <= 0) { Net.SendNotice(from, Notice.Text, 0f, "Rummage: nothing left to find on this level"); return; }
            // Config percent plus the salvage stat, clamped to 10..100 and made a factor: 40 + 15
            // gives 0.55.
            float mult = Mathf.Clamp(Plugin.Cfg.ScavengerFindValue.Value + ClassStats.Get(from, "scavenger.salvage"), 10f, 100f) / 100f;
            int found = 0;
            for (int i = 0; i < count; i++)
            {
                // Spread within 1.2 m of the point, snapped to the NavMesh within 2 m when
                // possible, then spawned 0.6 m up.
                Vector2 off = Random.insideUnitCircle * 1.2f;
                Vector3 at = pos + new Vector3(off.x, 0f, off.y);
                if (NavMesh.SamplePosition(at, out var hit, 2f, NavMesh.AllAreas)) at = hit.position;
                GameObject go = FieldResearch.SpawnValuable(at + Vector3.up * 0.6f, "tinyValuables", "smallValuables");
                if (go == null) continue;
                // The value is cut half a second later in TickFinds, once the spawned valuable has
                // set its own value.
                _pendingFinds.Add(new PendingFind { At = Time.time + 0.5f, ValueMult = mult, Go = go });
                found++;
            }
            // Only spawns that succeeded count toward the cap.
            _finds[actor] = had + found;
            Net.SendNotice(from, Notice.Popup, 0f, found > 0 ? $"Rummage: found {found} item{(found == 1 ? "" : "s")}" : "Rummage: found nothing");
        }

        // Policy: insures the aimed valuable (or the nearest ones) for its owner's slots.
        private void PlacePolicy(PlayerAvatar from, Vector3 pos, int viewId, float radius, int slots, float distCut, float quiet)
        {
            int actor = Game.ActorNumber(from), n = 0;
            var picks = new List<ValuableObject>();
            var aimed = Target(from, viewId);
            ValuableObject first = aimed != null ? aimed.GetComponent<ValuableObject>() ?? aimed.GetComponentInParent<ValuableObject>() : null;
            // The aimed valuable is taken first, with 2 m slack over the radius, and counts
            // against the slots.
            if (first != null && (first.transform.position - pos).sqrMagnitude <= (radius + 2f) * (radius + 2f)) picks.Add(first);
            var near = new List<(ValuableObject v, float d)>();
            foreach (var (v, _) in Game.Valuables())
            {
                if (v == null || v == first) continue;
                float d = (v.transform.position - pos).sqrMagnitude;
                if (d <= radius * radius) near.Add((v, d));
            }
            // Sorting by squared distance gives the same order as true distance; the loop below
            // fills the slots left after the aimed pick.
            near.Sort((x, y) => x.d.CompareTo(y.d));
            foreach (var c in near) { if (picks.Count >= slots) break; picks.Add(c.v); }
            // Distance the item must be moved before a payout counts: a config of 10 with distCut
            // 4 needs 6 m, never below 0.
            float required = Mathf.Max(0f, Plugin.Cfg.InsurerPolicyDistance.Value - distCut);
            foreach (var v in picks)
            {
                var obj = v.GetComponent<PhysGrabObject>();
                // An object already insured by anyone is skipped and not counted in n.
                if (obj == null || PolicyOn(obj) != null) continue;
                _policies.Add(new Policy { Obj = obj, Val = v, Owner = actor, Required = required, Quiet = quiet, TaggedAt = Time.time,
                    Last = obj.transform.position, LastValue = Game.Get<float>(v, "dollarValueCurrent", 0f) });
                Net.SendFx(Fx.Policy, obj.transform.position, 0.6f, 2f);
                n++;
            }
            // The owner's oldest policies give way beyond the slots.
            int mine = 0;
            // Walking from the newest end keeps this actor's newest slots policies and drops older
            // ones; picks never exceed slots, so every policy just added survives.
            for (int i = _policies.Count - 1; i >= 0; i--)
                if (_policies[i].Owner == actor && ++mine > slots) _policies.RemoveAt(i);
            Net.SendNotice(from, Notice.Popup, 0f, n > 0 ? $"Policy: {n} valuable{(n == 1 ? "" : "s")} insured" : "Policy: no valuable in reach");
        }

        // An insured valuable destroyed away from any player's hands, after being moved far
        // enough, pays its value toward the haul.
        private void PolicyOnDestroyed(PhysGrabObject obj)
        {
            var pol = PolicyOn(obj);
            if (pol == null) return;
            _policies.Remove(pol);
            // The policy is removed whatever happens; it pays only if moved at least Required, not
            // held in the last 1.5 s, and last seen worth at least $1.
            if (pol.Moved < pol.Required || Time.time - pol.LastHeldAt < 1.5f || pol.LastValue < 1f) return;
            // The credit reaches the game's haul only through AddHaulCredit and BankHaulCredit.
            _haulCredit += pol.LastValue;
            TeamPlay.HostAdd(pol.Owner, TeamPlay.Ev.Restored, pol.LastValue);
            Tell(pol.Owner, $"Policy paid out: ${pol.LastValue:N0} counts toward the haul");
            Plugin.Log.LogInfo($"[insurer] policy on {ItemName(pol.Val)} paid ${pol.LastValue:N0} toward the haul.");
        }

        // Coverage: while an Insurer is alive, part of each lost value comes back as Scrap for the
        // team (more for an insured valuable), never beyond InsurerMaxCover.
        private void InsurerCoverage(ValuableObject v, ValueBook book, float lost)
        {
            PlayerAvatar ins = null;
            foreach (var p in Game.Players())
                if (p != null && Game.IsAlive(p) && ClassStats.ClassOf(p) == "insurer") { ins = p; break; }
            if (ins == null) return;
            var obj = v.GetComponent<PhysGrabObject>();
            float cover = 10f + Mathf.Max(0f, ClassStats.Get(ins, "insurer.power"));
            if (obj != null && PolicyOn(obj) != null) cover *= 2f;
            cover = Mathf.Clamp(cover, 0f, Plugin.Cfg.InsurerMaxCover.Value);
            // Power 15 gives 25 percent, 50 for an insured item, then the config cap: with a cap
            // of 40, a loss of 500 pays 200.
            float pay = lost * cover / 100f;
            if (pay <= 0f) return;
            book.Insured += pay;
            TeamPlay.HostAdd(Game.ActorNumber(ins), TeamPlay.Ev.Restored, pay);
            // Every player gets the full amount as Scrap; it is not split among them.
            foreach (var p in Game.Players()) if (p != null) Scrap.HostGrant(p, Scrap.FromDollars(pay), "Insurance");
        }

        // Watchpost: a post that reports monsters it can see.
        private void PlaceWatchpost(PlayerAvatar from, Vector3 pos, float radius, float seconds, int slots, float flash)
        {
            int actor = Game.ActorNumber(from);
            // ArgAt sends 0 for a missing duration, which becomes 30 s.
            if (seconds <= 0f) seconds = 30f;
            _sensors.Add(new Sensor { Pos = pos, Radius = radius, End = Time.time + seconds, Flash = flash, Owner = actor });
            int mine = 0;
            // Same trim as policies: the owner's newest slots posts stay, so the one just placed
            // always does.
            for (int i = _sensors.Count - 1; i >= 0; i--)
                if (_sensors[i].Owner == actor && ++mine > slots) _sensors.RemoveAt(i);
            Net.SendFx(Fx.Sensor, pos, radius, seconds);
        }

        // Pacify: the aimed monster (and, with Flock, its neighbours) stops seeing and chasing.
        private void Pacify(PlayerAvatar from, int viewId, float range, float seconds, float flock, float drowsy)
        {
            var c = Target(from, viewId);
            EnemyHealth eh = c != null ? c.GetComponentInChildren<EnemyHealth>() ?? c.GetComponentInParent<EnemyHealth>() : null;
            // Fails with no monster found or one farther than range plus 3 m from the player.
            if (!Alive(eh) || (eh.transform.position - from.transform.position).sqrMagnitude > (range + 3f) * (range + 3f))
            { Refuse(from, "Look at a monster to pacify it"); return; }
            // A missing duration (0) becomes 10 s.
            if (seconds <= 0f) seconds = 10f;
            CalmEnemy(eh, seconds, drowsy);
            int n = 1;
            if (flock > 0f)
                foreach (var other in Game.LivingEnemies())
                    if (other != eh && (other.transform.position - eh.transform.position).sqrMagnitude <= flock * flock) { CalmEnemy(other, seconds * 0.5f, drowsy); n++; }
            Net.SendNotice(from, Notice.Popup, 0f, n > 1 ? $"Pacified {EnemyName(eh)} and {n - 1} more ({seconds:0}s)" : $"Pacified {EnemyName(eh)} ({seconds:0}s)");
        }

        // Calms a monster: no sight and no chase for a while; a drowsy one dozes off when it ends.
        private void CalmEnemy(EnemyHealth eh, float seconds, float drowsy)
        {
            if (eh == null || seconds <= 0f) return;
            Enemy en = EnemyOf(eh);
            // The game calls are wrapped so a failure only warns once and the calm is still
            // recorded below.
            try
            {
                EnemyVision vis = en != null ? Game.Get<EnemyVision>(en, "Vision") : null;
                vis?.DisableVision(seconds);
                en?.DisableChase(seconds);
            }
            catch (Exception ex) { Game.WarnOnce("Calming a monster failed: " + ex.GetBaseException().Message); }
            foreach (var p in _pacified)
                if (p.Eh == eh) { p.End = Mathf.Max(p.End, Time.time + seconds); p.Drowsy = Mathf.Max(p.Drowsy, drowsy); return; }
            _pacified.Add(new Pacified { Eh = eh, End = Time.time + seconds, Drowsy = drowsy });
        }

        // A hurt monster wakes from its calm.
        public void OnEnemyHurt(EnemyHealth eh)
        {
            // Removing the record ends the sight block in AllowSighting and skips the drowsy stun,
            // as TickPacified never sees it end.
            for (int i = _pacified.Count - 1; i >= 0; i--) if (_pacified[i].Eh == eh) _pacified.RemoveAt(i);
        }

        // Calmed monsters see nobody; near a Shepherd, monsters need a moment before they react.
        public bool AllowSighting(object vision, PlayerAvatar p)
        {
            // Anything that isn't a component, or no player, is allowed through.
            if (!(vision is Component vc) || p == null) return true;
            int key = EnemyKey(vc);
            float now = Time.time;
            // Matching by EnemyKey makes a vision component anywhere on a calmed monster count.
            foreach (var pc in _pacified) if (pc.Eh != null && now < pc.End && EnemyKey(pc.Eh) == key) return false;
            PlayerAvatar sh = null;
            foreach (var q in Game.Players())
                if (q != null && Game.IsAlive(q) && ClassStats.ClassOf(q) == "shepherd" && (q.transform.position - p.transform.position).sqrMagnitude <= 64f) { sh = q; break; }
            if (sh == null) return true;
            // The config delay is capped at 1.5 s.
            float delay = Mathf.Min(Plugin.Cfg.ShepherdMaxDelay.Value, 1.5f);
            // One key per monster and seen player: the monster key in the high 32 bits, the actor
            // number in the low ones.
            long k = ((long)key << 32) ^ (uint)Game.ActorNumber(p);
            // A missing entry or a gap of over 2 s restarts: looks at 10.0, 10.5 and 11.0 are
            // refused, at 11.5 the monster reacts.
            if (!_calmSeen.TryGetValue(k, out var st) || now - st.Item2 > 2f) st.Item1 = now;   // a fresh look starts the delay
            _calmSeen[k] = (st.Item1, now);
            // Past 256 entries all delays restart from scratch.
            if (_calmSeen.Count > 256) _calmSeen.Clear();
            return now - st.Item1 >= delay;
        }

        // Yank: the hooked small item flies to the Grappler and can't break for a moment.
        private void Yank(PlayerAvatar from, int viewId, float range, float powerPct, float guard, float smallMass)
        {
            var c = Target(from, viewId);
            PhysGrabObject obj = c != null ? c.GetComponentInParent<PhysGrabObject>() : null;
            // Refuses with no rigidbody, mass above smallMass (0.01 tolerance), beyond range plus
            // 2 m, or when anyone holds it.
            if (obj == null || obj.rb == null || obj.rb.mass > smallMass + 0.01f
                || (obj.transform.position - from.transform.position).sqrMagnitude > (range + 2f) * (range + 2f)
                || HeldByAnyone(obj))
            { Refuse(from, "Can't yank that"); return; }
            // Aims 1.2 m above the Grappler's position.
            Vector3 to = from.transform.position + Vector3.up * 1.2f - obj.transform.position;
            // Twice the distance, held to 6..18, scaled by power: 5 m at 50 percent gives 15 m/s;
            // 20 m gives 18, then 27.
            float speed = Mathf.Clamp(to.magnitude * 2f, 6f, 18f) * (1f + powerPct / 100f);
            // The guard is set before the launch, so the flight and landing can't break the item.
            if (guard > 0f) obj.OverrideIndestructible(guard);
            // The extra 1.5 m/s upward adds an arc.
            obj.rb.linearVelocity = to.normalized * speed + Vector3.up * 1.5f;
        }

        // ---- per tick ----
        private void TickThirdWave(List<PlayerAvatar> players, float now)
        {
            // Hinges, courier, fights and rooms run every tick, the herald's voice every 0.5 s,
            // the rest every 0.25 s.
            RefreshHinges();
            TickCourier(players, now);
            TickFights(players, now);
            TickEnteredRooms(players, now);
            if (now >= _nextVoiceTick) { _nextVoiceTick = now + 0.5f; TickHeraldVoice(players); }
            if (now < _nextThirdTick) return;
            _nextThirdTick = now + 0.25f;
            TickEchoes(now);
            TickWatchposts(now);
            TickPolicies(now);
            TickPacified(now);
            TickFinds(now);
        }

        private void TickEchoes(float now)
        {
            // Each upkeep loop walks backwards so RemoveAt doesn't skip the next record.
            for (int i = _echoes.Count - 1; i >= 0; i--)
            {
                Echo e = _echoes[i];
                if (now >= e.End) { _echoes.RemoveAt(i); continue; }
                if (now >= e.NextPulse) { e.NextPulse = now + 1f; Investigate(e.Pos, e.Radius); }
                foreach (EnemyHealth eh in Game.LivingEnemies())
                {
                    // 6.25 is 2.5 squared: only monsters within 2.5 m of the echo point count.
                    if ((eh.transform.position - e.Pos).sqrMagnitude > 6.25f) continue;
                    int key = EnemyKey(eh);
                    // Reached and Stunned are per echo, so each monster credits a lure and takes
                    // the stun at most once per echo.
                    if (e.Reached.Add(key)) TeamPlay.HostAdd(e.Owner, TeamPlay.Ev.Lures);
                    if (e.Stun > 0f && e.Stunned.Add(key)) Game.StunEnemy(eh, e.Stun);
                }
            }
        }

        private void TickWatchposts(float now)
        {
            // _pingedAt is keyed by monster across all posts, so a monster is pinged once per
            // cooldown whichever post sees it.
            float cd = Plugin.Cfg.LookoutPingCooldown.Value;
            for (int i = _sensors.Count - 1; i >= 0; i--)
            {
                Sensor s = _sensors[i];
                if (now >= s.End) { _sensors.RemoveAt(i); continue; }
                if (now < s.NextPing) continue;
                foreach (EnemyHealth eh in Game.LivingEnemies())
                {
                    // Sight is tested to a point 1 m above the monster's position.
                    Vector3 at = eh.transform.position + Vector3.up;
                    if ((at - s.Pos).sqrMagnitude > s.Radius * s.Radius || !LineClear(s.Pos, at)) continue;
                    int key = EnemyKey(eh);
                    if (_pingedAt.TryGetValue(key, out float last) && now - last < cd) continue;
                    _pingedAt[key] = now;
                    s.NextPing = now + cd;
                    Net.SendWatchPing(eh.transform.position, EnemyName(eh));
                    TeamPlay.HostAdd(s.Owner, TeamPlay.Ev.Spotted);
                    if (s.Flash > 0f && !s.Flashed) { s.Flashed = true; Game.StunEnemy(eh, s.Flash); }
                    // One ping per post per check; the flash stuns only the first monster a post
                    // ever pings.
                    break;
                }
            }
        }

        private void TickPolicies(float now)
        {
            for (int i = _policies.Count - 1; i >= 0; i--)
            {
                Policy p = _policies[i];
                // A policy whose object or valuable is gone is dropped here without payout.
                if (p.Obj == null || p.Val == null) { _policies.RemoveAt(i); continue; }
                Vector3 pos = p.Obj.transform.position;
                // Moved sums the path sampled every quarter second, not straight distance: 5 m out
                // and back counts 10.
                p.Moved += Vector3.Distance(pos, p.Last);
                p.Last = pos;
                // Keeps the previous value if the field can't be read.
                p.LastValue = Game.Get<float>(p.Val, "dollarValueCurrent", p.LastValue);
                if (HeldByAnyone(p.Obj)) p.LastHeldAt = now;
                if (now >= p.NextGlow) { p.NextGlow = now + 4f; Net.SendFx(Fx.Policy, pos, 0.5f, 1f); }
            }
        }

        private void TickPacified(float now)
        {
            for (int i = _pacified.Count - 1; i >= 0; i--)
            {
                Pacified p = _pacified[i];
                // Dead monsters are dropped without the drowsy stun.
                if (!Alive(p.Eh)) { _pacified.RemoveAt(i); continue; }
                if (now < p.End) continue;
                _pacified.RemoveAt(i);
                // The doze is capped at 3 s.
                if (p.Drowsy > 0f) Game.StunEnemy(p.Eh, Mathf.Min(p.Drowsy, 3f));
            }
        }

        // A find gets its value once the spawned valuable has set itself up, and breaks easier.
        private void TickFinds(float now)
        {
            for (int i = _pendingFinds.Count - 1; i >= 0; i--)
            {
                PendingFind f = _pendingFinds[i];
                if (f.Go == null) { _pendingFinds.RemoveAt(i); continue; }
                if (now < f.At) continue;
                _pendingFinds.RemoveAt(i);
                var v = f.Go.GetComponent<ValuableObject>();
                if (v == null) continue;
                // Applies the multiplier once: a $200 find at 0.55 becomes $110.
                Game.SetValuableValue(v, Game.Get<float>(v, "dollarValueCurrent", 0f) * f.ValueMult);
                var obj = v.GetComponent<PhysGrabObject>();
                // Stores the fragility factor by instance id, held to 1..3: a config of 150 gives
                // 1.5.
                if (obj != null) _scavenged[obj.GetInstanceID()] = Mathf.Clamp(Plugin.Cfg.ScavengerFragility.Value, 100f, 300f) / 100f;
            }
        }

        // ---- lifecycle ----
        private void ThirdWaveLevelStart()
        {
            // Level start clears the timed records, then the per-level counts; resetting _finds
            // restarts each Scavenger's Rummage allowance.
            ThirdWaveClear();
            FightsLevelStart();
            CourierLevelStart();
            _finds.Clear(); _books.Clear(); _scavenged.Clear(); _entered.Clear(); _enteredAt.Clear();
            _haulCredit = 0f;
            // Zeroed timers make the first upkeep run on the first tick.
            _nextThirdTick = _nextVoiceTick = _nextHingeScan = 0f;
        }

        private void ThirdWaveClear()
        {
            // Clears only timed records and cooldowns; finds, books, fragility and room logs wait
            // for ThirdWaveLevelStart.
            _echoes.Clear(); _sensors.Clear(); _policies.Clear(); _pacified.Clear(); _pendingFinds.Clear();
            _throwAt.Clear(); _throwPos.Clear(); _pingedAt.Clear(); _calmSeen.Clear();
        }

        private void ThirdWavePlayerLeft(int actor)
        {
            // A leaving player's echoes, posts, policies and cooldowns go; monsters they calmed
            // and their pending finds stay.
            _echoes.RemoveAll(e => e.Owner == actor);
            _sensors.RemoveAll(s => s.Owner == actor);
            _policies.RemoveAll(p => p.Owner == actor);
            _throwAt.Remove(actor); _throwPos.Remove(actor); _rechargeAt.Remove(actor);
        }
    }
}
