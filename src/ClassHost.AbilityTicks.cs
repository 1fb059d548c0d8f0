/*
 * Runs the host's side of the class abilities: event handlers react to releases, revives and
 * blasts, and per-frame Tick methods work through lists of pending effects. OnReleased queues
 * thrown objects and floating valuables, and TickThrown and TickFloaters later apply or expire
 * them. Reboot saves a health value and the reviver's actor number per revived actor, and
 * OnRevived reads both and removes them. Fields, beacons and charges work the same way: each loop
 * walks its list backward and removes an entry once its time runs out. The ledger helpers track
 * ability charges and bets for each player, with their per-level counters reset when the level
 * index changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace RepoRPG;

internal sealed partial class ClassHost
{
    // ---------- throw follow-through ----------

    private void OnReleased(PlayerAvatar p, string cls, PhysGrabObject obj)
    {
        if (obj == null || obj.rb == null) return;
        // An object counts as thrown at above 4 m/s; a gentle set-down only reaches the floater
        // step below.
        bool flying = obj.rb.linearVelocity.magnitude > 4f;
        bool isValuable = obj.GetComponent<ValuableObject>() != null;
        // The conveyor value is also the indestructible duration passed on, clamped to at most 5,
        // and only for valuables released at throwing speed.
        float conv = cls == "hauler" ? Mathf.Clamp(ClassStats.Get(p, "hauler.cap_conveyor"), 0f, 5f) : 0f;
        if (conv > 0f && flying && isValuable) obj.OverrideIndestructible(conv);
        PerkOnReleased(p, obj, flying, isValuable);
        // Physicist floaters apply to any released valuable, thrown or not, so this comes before
        // the flying check.
        if (cls == "physicist" && isValuable)
        {
            float ft = Mathf.Clamp(ClassStats.Get(p, "physicist.float_time"), 0f, 8f);
            if (ft > 0f)
                _floats.Add(new Floater
                {
                    Obj = obj,
                    End = Time.time + ft,
                    Guard = Mathf.Clamp(ClassStats.Get(p, "physicist.float_guard"), 0f, 90f)
                });
        }
        if (!flying) return;
        // Tracked throws last at most 3 seconds; TickThrown may end them sooner.
        if (cls == "trickster" || cls == "physicist")
            _thrown.Add(new Thrown { Obj = obj, By = p, Cls = cls, Start = Time.time, End = Time.time + 3f });
        if (cls == "bloodbound")
        {
            float cost = Mathf.Clamp(ClassStats.Get(p, "bloodbound.cost"), 0f, 20f);
            // Transfusion lowers the blood cost but never below zero, and no notice is sent when
            // nothing is owed.
            if (Synergies.Has(p, "transfusion")) cost = Mathf.Max(0f, cost - Synergies.V("transfusion"));
            if (cost > 0f) Net.SendNotice(p, Notice.BloodCost, cost, "");
        }
    }

    private void TickThrown(float now)
    {
        // Walks backward so RemoveAt does not skip the next entry.
        for (int i = _thrown.Count - 1; i >= 0; i--)
        {
            Thrown t = _thrown[i];
            if (t.Obj == null || t.Obj.rb == null || t.By == null) { _thrown.RemoveAt(i); continue; }
            Vector3 pos = t.Obj.transform.position;

            if (t.Cls == "physicist")
            {
                float stun = ClassStats.Get(t.By, "physicist.throw_stun");
                float dmg = ClassStats.Get(t.By, "physicist.throw_damage");
                // Hit radius is 1.5 (2.25 squared) and needs over 3 m/s, so a rolling object no
                // longer stuns.
                if ((stun > 0f || dmg > 0f) && t.Obj.rb.linearVelocity.magnitude > 3f)
                    foreach (EnemyHealth e in Game.LivingEnemies())
                        if ((e.transform.position - pos).sqrMagnitude < 2.25f)
                        {
                            if (stun > 0f) { Game.StunEnemy(e, Mathf.Min(stun, 3f)); ContractHost.NoteClassEvent(t.By, "physicist", 1); }
                            if (dmg > 0f) Game.HurtEnemy(e, Mathf.RoundToInt(Mathf.Min(dmg, 30f)), t.Obj.rb.linearVelocity.normalized);
                            // Only the first enemy hit is affected; setting End to now makes the
                            // expiry check below close the entry on this same pass.
                            t.End = now;
                            break;
                        }
            }

            Vector3 v = t.Obj.rb.linearVelocity;
            // Because && binds before ||, the entry ends when it has slowed under 1.2 m/s after a
            // 0.3 s grace period, or when End is reached.
            if (v.magnitude < 1.2f && now - t.Start > 0.3f || now >= t.End)
            {
                _thrown.RemoveAt(i);
                if (t.Cls != "trickster") continue;
                int n = Game.ActorNumber(t.By);
                // Cooldown is 4 seconds plus lure_cd, never under 0.5; for example lure_cd of -2
                // gives 2 seconds between lures.
                float lcd = Mathf.Max(0.5f, 4f + ClassStats.Get(t.By, "trickster.lure_cd"));
                if (_lureAt.TryGetValue(n, out float prev) && now - prev < lcd) continue;
                // The cooldown is recorded before the radius check, so a zero radius still uses up
                // the cooldown.
                _lureAt[n] = now;
                float radius = Mathf.Clamp(ClassStats.Get(t.By, "trickster.lure_radius"), 0f, 40f);
                if (radius <= 0f) continue;
                Investigate(pos, radius);
                // Removing the player's steps entry clears the false-steps cooldown, so
                // TickFalseSteps may fire again on its next pass.
                if (ClassStats.Get(t.By, "trickster.lure_steps") > 0f) { _stepsAt.Remove(n); _nextSlow = 0f; }
                float tstun = ClassStats.Get(t.By, "trickster.lure_stun");
                if (tstun > 0f)
                    foreach (EnemyHealth e in Game.LivingEnemies())
                        if ((e.transform.position - pos).sqrMagnitude < 4f)
                            Game.StunEnemy(e, Mathf.Min(tstun, 3f));
                Net.SendFx(Fx.Steps, pos, 1f, 0.6f);
            }
        }
    }

    // ---------- voice signals ----------

    private void TickHeraldVoice(List<PlayerAvatar> players)
    {
        foreach (PlayerAvatar p in players)
        {
            if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "herald") continue;
            float radius = Mathf.Clamp(ClassStats.Get(p, "herald.voice_draw"), 0f, 30f);
            if (radius <= 0f) continue;
            // voiceChat and isTalking are read by name through Game.Get, which falls back to null
            // and false, so a player without voice chat is skipped.
            object vc = Game.Get<object>(p, "voiceChat", null);
            if (vc == null || !Game.Get<bool>(vc, "isTalking", false)) continue;
            Investigate(p.transform.position, radius);
        }
    }

    private void TickFalseSteps(List<PlayerAvatar> players, float now)
    {
        foreach (PlayerAvatar p in players)
        {
            if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "trickster") continue;
            // Interval is at least 2 seconds whatever the stat says.
            float every = Mathf.Max(2f, ClassStats.Get(p, "trickster.steps_every"));
            float radius = Mathf.Clamp(ClassStats.Get(p, "trickster.steps_radius"), 0f, 30f);
            float dist = Mathf.Clamp(ClassStats.Get(p, "trickster.steps_dist"), 2f, 30f);
            if (radius <= 0f) continue;
            int n = Game.ActorNumber(p);
            if (_stepsAt.TryGetValue(n, out float at) && now - at < every) continue;
            Vector3 here = p.transform.position;
            bool hunter = false;
            foreach (EnemyHealth e in Game.LivingEnemies())
                if ((e.transform.position - here).sqrMagnitude <= radius * radius) { hunter = true; break; }
            // Steps only play while an enemy is within the radius, and the cooldown is only
            // recorded when they do play.
            if (!hunter) continue;
            _stepsAt[n] = now;
            // The point lies dist units behind the player's facing, and is snapped to the NavMesh
            // if one is within 4 units.
            Vector3 stepsAt = here - p.transform.forward * dist;
            if (NavMesh.SamplePosition(stepsAt, out NavMeshHit snap, 4f, NavMesh.AllAreas)) stepsAt = snap.position;
            // The pull radius adds dist so it still reaches enemies near the player; radius 10 and
            // dist 6 give 16 around a point 6 units behind.
            Investigate(stepsAt, radius + dist);
            Net.SendFx(Fx.Steps, stepsAt, 1f, 0.6f);
            Net.SendNotice(p, Notice.Slip, ClassStats.Get(p, "trickster.slip"), "");
        }
    }

    // ---------- Undertaker skills ----------

    private void Reboot(PlayerAvatar from, Vector3 pos, float radius, float healthPct, bool mass)
    {
        // The incoming position is replaced by the caster's own position.
        pos = from.transform.position;
        // The radius cap is 15 × (1 + area/100) × 1.5: area 0 allows 22.5, area 100 allows 45.
        radius = Mathf.Min(radius, 15f * (1f + Mathf.Clamp(ClassStats.Get(from, "undertaker.reboot_area"), 0f, 100f) / 100f) * 1.5f);
        Vector3 eye = pos + Vector3.up * 1.5f;
        List<PlayerAvatar> heads = new();
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || p == from) continue;
            PlayerDeathHead head = Game.DeathHead(p);
            if (!Game.Get<bool>(p, "deadSet", false) || !Game.Get<bool>(p, "isDisabled", false) ||
                head == null) continue;
            PhysGrabObject grab = Game.Get<PhysGrabObject>(head, "physGrabObject", null);
            if (grab == null) continue;
            Vector3 hp = grab.transform.position;
            // Heads placed above 1000 units of height are ignored.
            if (hp.y > 1000f) continue;
            if ((hp - pos).sqrMagnitude > radius * radius) continue;
            // A head is skipped when the line from eye height hits geometry that is not part of a
            // death head.
            if (Physics.Linecast(eye, hp, out RaycastHit hit,
                LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject"),
                QueryTriggerInteraction.Ignore)
                && hit.collider != null && hit.collider.GetComponentInParent<PlayerDeathHead>() == null) continue;
            heads.Add(p);
        }
        // With no target the ability is refunded, so a wasted cast costs nothing.
        if (heads.Count == 0)
        {
            Net.SendNotice(from, Notice.Text, 0f, "No head in sight");
            Net.SendNotice(from, Notice.RefundAbility, 0f, "");
            return;
        }
        if (!mass)
        {
            // Single mode keeps only the candidate whose avatar is nearest the caster.
            heads.Sort((a, b) => ((a.transform.position - pos).sqrMagnitude)
                .CompareTo((b.transform.position - pos).sqrMagnitude));
            heads.RemoveRange(1, heads.Count - 1);
        }
        foreach (PlayerAvatar p in heads)
        {
            int nb = Game.ActorNumber(p);
            _rebootHealth[nb] = healthPct;
            _rebootBy[nb] = Game.ActorNumber(from);
            // On a failed revive the stored health and reviver are dropped, so a later revive of
            // that actor does not reuse them.
            try { p.Revive(false); }
            catch (Exception e) { _rebootHealth.Remove(nb); _rebootBy.Remove(nb); Game.WarnOnce("Reboot failed: " + e.GetBaseException().Message); }
        }
    }

    public void OnRevived(PlayerAvatar revived)
    {
        if (!Host || revived == null) return;
        int n = Game.ActorNumber(revived);
        // A reboot's stored health is used and removed; ordinary revives start from 0.
        float hp = _rebootHealth.TryGetValue(n, out var r) ? r : 0f;
        _rebootHealth.Remove(n);
        int rebootActor = _rebootBy.TryGetValue(n, out var ra) ? ra : -1;
        _rebootBy.Remove(n);
        if (rebootActor >= 0) ContractHost.NoteClassEvent(rebootActor, "undertaker");

        float guard = 0f, speed = 0f, time = 0f;
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || p == revived || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "undertaker") continue;
            float range = Mathf.Clamp(ClassStats.Get(p, "undertaker.revive_range"), 0f, 30f);
            // An undertaker counts if within revive_range or if it did the reboot, however far
            // away.
            if ((p.transform.position - revived.transform.position).sqrMagnitude > range * range &&
                Game.ActorNumber(p) != rebootActor) continue;
            hp = Mathf.Max(hp, Mathf.Clamp(ClassStats.Get(p, "undertaker.revive_health"), 0f, 80f));
            guard = Mathf.Max(guard, Mathf.Clamp(ClassStats.Get(p, "undertaker.wake_guard"), 0f, 40f));
            speed = Mathf.Max(speed, Mathf.Clamp(ClassStats.Get(p, "undertaker.wake_speed"), 0f, 40f));
            // Each undertaker's buffs are combined by taking the largest; buff time is 10 seconds
            // plus wake_time, so wake_time 5 gives 15 seconds.
            time = Mathf.Max(time, 10f + Mathf.Clamp(ClassStats.Get(p, "undertaker.wake_time"), 0f, 30f));
            float self = ClassStats.Get(p, "undertaker.self_rush");
            if (self > 0f)
                Net.SendAllyBuff(p, new AllyBuff { Speed = Mathf.Min(self, 40f), Duration = 8f, Source = "Rally the Fallen" });
        }
        // Last rites adds its bonus once, from the first qualifying undertaker within 15 units.
        foreach (PlayerAvatar p in Game.Players())
            if (p != null && p != revived && ClassStats.ClassOf(p) == "undertaker" &&
                Synergies.Has(p, "last_rites_protocol") &&
                (p.transform.position - revived.transform.position).sqrMagnitude <= 15f * 15f)
            { hp += Synergies.V("last_rites_protocol"); break; }
        hp = ResearchCrew.ReviveHealthFloor(hp);
        // Nothing is sent when no health, guard or speed would be granted.
        if (hp <= 0f && guard <= 0f && speed <= 0f) return;
        Net.SendAllyBuff(revived, new AllyBuff
        {
            HealthPct = Mathf.Min(hp, 100f),
            Guard = guard,
            Speed = speed,
            Duration = Mathf.Max(time, 1f),
            Source = "Undertaker"
        });
    }

    // ---------- Cartwright carts (host-side; steering stays with the pilot) ----------

    private PlayerAvatar CartPuller(PhysGrabCart cart, out string cls)
    {
        // Returns the first cartwright among the grabbers; when none is found cls may still hold
        // the class of the last grabber checked.
        cls = "";
        PhysGrabObject grab = cart.GetComponent<PhysGrabObject>();
        if (grab == null || grab.playerGrabbing == null || grab.playerGrabbing.Count == 0) return null;
        foreach (PhysGrabber g in grab.playerGrabbing)
        {
            PlayerAvatar pa = g == null ? null : g.playerAvatar;
            if (pa == null) continue;
            cls = ClassStats.ClassOf(pa);
            if (cls == "cartwright") return pa;
        }
        return null;
    }

    private void ScaleCartSpeed()
    {
        // Returns without boosting any cart while CartSteerBoostPatch.Active is set.
        if (CartSteerBoostPatch.Active) return;
        foreach (PhysGrabCart cart in _carts)
            if (cart != null) BoostCart(cart);
    }

    internal void BoostCart(PhysGrabCart cart)
    {
        PlayerAvatar pilot = CartPuller(cart, out _);
        if (pilot == null) return;
        float spd = Mathf.Clamp(ClassStats.Get(pilot, "cartwright.cart_speed"), 0f, 80f);
        if (spd <= 0f) return;
        Rigidbody crb = cart.GetComponent<Rigidbody>();
        if (crb == null) return;
        Vector3 v = crb.linearVelocity;
        Vector3 flat = new(v.x, 0f, v.z);
        // Flat speed under 0.5 m/s is left alone so a standing cart is never pushed.
        if (flat.sqrMagnitude < 0.25f) return; // parked
        // Per call the flat speed grows by spd/100 × fixedDeltaTime × 8; with spd 40 and 0.02 s
        // steps that is ×1.064, up to a cap of 5 × 1.4 = 7 m/s.
        flat *= 1f + spd / 100f * Time.fixedDeltaTime * 8f;
        float cap = 5f * (1f + spd / 100f);
        if (flat.magnitude > cap) flat = flat.normalized * cap;
        // Vertical velocity is kept as it was so gravity and bumps still act.
        crb.linearVelocity = new Vector3(flat.x, v.y, flat.z);
    }

    private void RamCheck(PhysGrabCart cart, PlayerAvatar cartwright)
    {
        float stun = 0f;
        if (cartwright != null)
        {
            stun = ClassStats.Get(cartwright, "cartwright.ram_stun");
        }
        else
        {
            // Without a pilot, the strongest ram_stun among all cartwrights applies, alive or not.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || ClassStats.ClassOf(p) != "cartwright") continue;
                stun = Mathf.Max(stun, ClassStats.Get(p, "cartwright.ram_stun"));
            }
        }
        if (stun <= 0f) return;
        Vector3 here = cart.transform.position;
        foreach (EnemyHealth e in Game.LivingEnemies())
        {
            // Ram reach is about 1.41 units (2 squared).
            if ((e.transform.position - here).sqrMagnitude > 2f) continue;
            int id = e.GetInstanceID();
            // Each enemy can be rammed once per 3 seconds, tracked by instance ID.
            if (_ramAt.TryGetValue(id, out float at) && Time.time - at < 3f) continue;
            _ramAt[id] = Time.time;
            Game.StunEnemy(e, Mathf.Min(stun, 4f));
        }
    }

    /// Guard for a grabbed object in a cart while any Cartwright is near it.
    private float CartGuard(PhysGrabObject obj)
    {
        // Only objects whose impact detector reports inCart get any guard.
        Component detector = Game.Get<Component>(obj, "impactDetector", null);
        if (detector == null || !Game.Get<bool>(detector, "inCart", false)) return 0f;
        // Starts from the pilot's guard, raised by any cartwright within 6 units, then clamped to
        // 0–90.
        float best = PilotGuard(obj);
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || ClassStats.ClassOf(p) != "cartwright") continue;
            if ((p.transform.position - obj.transform.position).sqrMagnitude >= 6f * 6f) continue;
            best = Mathf.Max(best, ClassStats.Get(p, "cartwright.cart_guard"));
        }
        return Mathf.Clamp(best, 0f, 90f);
    }

    // ---------- Physicist fields ----------

    private void TickFields(float now)
    {
        for (int i = _fields.Count - 1; i >= 0; i--)
        {
            Field f = _fields[i];
            if (now >= f.End) { _fields.RemoveAt(i); continue; }
            // Results go into the shared _overlap buffer, so hits beyond its size are dropped.
            int hits = Physics.OverlapSphereNonAlloc(f.Pos, f.Radius, _overlap, GrabMask,
                QueryTriggerInteraction.Ignore);
            // _seen makes sure an object with several colliders is affected once per field per
            // tick.
            _seen.Clear();
            for (int k = 0; k < hits; k++)
            {
                Collider c = _overlap[k];
                if (c == null) continue;
                PhysGrabObject obj = c.GetComponentInParent<PhysGrabObject>();
                if (obj == null || !_seen.Add(obj)) continue;
                if (obj.GetComponentInParent<PlayerAvatar>() != null) continue;
                // These overrides last 0.25 seconds and are renewed each tick, so objects drop
                // back to normal soon after the field ends.
                obj.OverrideZeroGravity(0.25f);
                obj.OverrideDrag(1.5f, 0.25f);
            }
            if (now >= f.NextEnemy)
            {
                // Enemies in the field are stunned for 0.6 seconds once per second, and marked for
                // 1.2 seconds when the field has a vulnerability value.
                f.NextEnemy = now + 1f;
                foreach (EnemyHealth e in Game.LivingEnemies())
                    if ((e.transform.position - f.Pos).sqrMagnitude <= f.Radius * f.Radius)
                    { Game.StunEnemy(e, 0.6f); if (f.Vuln > 0f) HostDirector.Instance?.Mark(e, f.Vuln, 1.2f); }
            }
        }
    }

    private void PullFields()
    {
        foreach (Field f in _fields)
        {
            if (!f.Pull) continue;
            int hits = Physics.OverlapSphereNonAlloc(f.Pos, f.Radius, _overlap, GrabMask,
                QueryTriggerInteraction.Ignore);
            for (int k = 0; k < hits; k++)
            {
                Collider c = _overlap[k];
                Rigidbody rb = c != null ? c.attachedRigidbody : null;
                // Kinematic bodies are skipped because AddForce would not move them.
                if (rb == null || rb.isKinematic) continue;
                if (rb.GetComponentInParent<PlayerAvatar>() != null) continue;
                // Objects are pulled toward a point 1 unit above the center at twice their
                // distance, capped at 6: 2 units away gives 4, 5 units gives 6.
                Vector3 toward = f.Pos + Vector3.up - rb.position;
                rb.AddForce(toward.normalized * Mathf.Min(6f, toward.magnitude * 2f), ForceMode.Acceleration);
            }
        }
    }

    // ---------- Physicist floaters ----------

    private void TickFloaters(float now)
    {
        for (int i = _floats.Count - 1; i >= 0; i--)
        {
            Floater f = _floats[i];
            // A floater ends when its object is gone, its time is up, or anyone grabs it.
            if (f.Obj == null || now >= f.End || HeldByAnyone(f.Obj)) { _floats.RemoveAt(i); continue; }
            f.Obj.OverrideDrag(3f, 0.25f);
        }
    }

    private static bool HeldByAnyone(PhysGrabObject obj)
    {
        return obj.playerGrabbing != null && obj.playerGrabbing.Count > 0;
    }

    // ---------- Lure beacons / sheep ----------

    private void TickBeacons(float now)
    {
        for (int i = _beacons.Count - 1; i >= 0; i--)
        {
            Beacon b = _beacons[i];
            if (now >= b.End)
            {
                // On expiry a bang stuns enemies within 4 units (16 squared).
                if (b.Bang > 0f)
                    foreach (EnemyHealth e in Game.LivingEnemies())
                        if ((e.transform.position - b.Pos).sqrMagnitude < 16f) Game.StunEnemy(e, b.Bang);
                _beacons.RemoveAt(i);
                continue;
            }
            foreach (EnemyHealth e in Game.LivingEnemies())
            {
                if ((e.transform.position - b.Pos).sqrMagnitude >= 2.5f * 2.5f) continue;
                // Reached holds instance IDs, so each enemy scores the lure and contract event
                // once per beacon.
                if (!b.Reached.Add(e.GetInstanceID())) continue;
                TeamPlay.HostAdd(b.Owner, TeamPlay.Ev.Lures);
                ContractHost.NoteClassEvent(b.Owner, "trickster");
                if (b.Sheep) MarkSheep(e, Synergies.V2("lost_sheep"));
            }
            if (now >= b.NextPing)
            {
                // The beacon calls Investigate every 1.5 seconds while it lasts.
                b.NextPing = now + 1.5f;
                Investigate(b.Pos, b.Radius);
            }
        }
    }

    // ---------- Demolitionist bombs ----------

    private void TickCharges(float now)
    {
        for (int i = _charges.Count - 1; i >= 0; i--)
        {
            Charge c = _charges[i];
            // Charges wait here until their detonation time passes.
            if (now < c.At) continue;
            _charges.RemoveAt(i);
            int hit = 0;
            foreach (EnemyHealth e in Game.LivingEnemies())
            {
                Vector3 d = e.transform.position - c.Pos;
                if (d.sqrMagnitude > c.Radius * c.Radius) continue;
                hit++;
                if (c.Stun > 0f) Game.StunEnemy(e, c.Stun);
                // An enemy at the exact center is pushed straight up, because normalizing a
                // near-zero vector gives no direction.
                if (c.Damage > 0) Game.HurtEnemy(e, c.Damage, d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up);
            }
            Net.SendFx(Fx.Boom, c.Pos, c.Radius, 0.5f);
            // The demolitionist contract event needs at least three enemies caught in one blast.
            if (hit >= 3) ContractHost.NoteClassEvent(c.Owner, "demolitionist");
        }
    }

    /// The nearby living Demolitionist with the strongest blast_power, or null.
    public static PlayerAvatar DemolitionistNear(Vector3 pos)
    {
        PlayerAvatar best = null;
        // Starting at -1 lets a demolitionist with zero blast_power still be chosen; on ties the
        // first found wins.
        float bestP = -1f;
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "demolitionist") continue;
            float range = Mathf.Clamp(ClassStats.Get(p, "demolitionist.blast_range"), 0f, 40f);
            if ((p.transform.position - pos).sqrMagnitude > range * range) continue;
            float power = ClassStats.Get(p, "demolitionist.blast_power");
            if (power > bestP) { bestP = power; best = p; }
        }
        return best;
    }

    /// Host-side: a Demolitionist's blast went off.
    public void OnBlast(PlayerAvatar demo, Vector3 pos, float radius)
    {
        if (!Host) return;
        float safe = Mathf.Clamp(ClassStats.Get(demo, "demolitionist.loot_safe"), 0f, 100f);
        if (safe > 0f)
            _zones.Add(new Zone { Pos = pos, Radius = radius * 2.5f + 2f, End = Time.time + 1f, Loot = safe });
        float stun = Mathf.Clamp(ClassStats.Get(demo, "demolitionist.blast_stun"), 0f, 3f);
        if (stun > 0f)
            foreach (EnemyHealth e in Game.LivingEnemies())
                if ((e.transform.position - pos).sqrMagnitude <= (radius * 2f + 1f) * (radius * 2f + 1f))
                    Game.StunEnemy(e, stun);
    }

    // ---------- Quartermaster (host) ----------

    private void TickBatteries(List<PlayerAvatar> players)
    {
        foreach (PlayerAvatar qm in players)
        {
            if (qm == null || !Game.IsAlive(qm) || ClassStats.ClassOf(qm) != "quartermaster") continue;
            // Own-gear rate is recharge × 0.05 plus drain × 0.02: recharge 100 and drain 50 give 5
            // + 1 = 6.
            float rate = Mathf.Clamp(ClassStats.Get(qm, "quartermaster.recharge"), 0f, 300f) * 0.05f +
                         Mathf.Clamp(ClassStats.Get(qm, "quartermaster.drain"), 0f, 90f) * 0.02f;
            float floor = Mathf.Clamp(ClassStats.Get(qm, "quartermaster.min_battery"), 0f, 90f);

            PhysGrabObject owned = HeldBy(qm);
            ItemBattery bat = owned != null ? owned.GetComponent<ItemBattery>() : null;
            if (bat != null && !bat.isUnchargable)
            {
                // Below the floor held gear keeps charging at a higher rate as long as it's held.
                float use = rate;
                // Below min_battery the rate is raised to at least 40.
                if (floor > 0f && bat.batteryLife < floor) use = Mathf.Max(use, 40f);
                if (use > 0f) KeepCharging(bat, qm.gameObject, use);
            }

            float allyRate = Mathf.Clamp(ClassStats.Get(qm, "quartermaster.ally_recharge"), 0f, 200f) * 0.05f;
            if (allyRate <= 0f) continue;
            foreach (PlayerAvatar ally in players)
            {
                if (ally == null || ally == qm) continue;
                // Allies within 5 units (25 squared) have their held battery charged at the ally
                // rate.
                if ((ally.transform.position - qm.transform.position).sqrMagnitude > 25f) continue;
                PhysGrabObject h = HeldBy(ally);
                ItemBattery b = h != null ? h.GetComponent<ItemBattery>() : null;
                if (b != null && !b.isUnchargable) KeepCharging(b, qm.gameObject, allyRate);
            }
        }
    }

    private static void KeepCharging(ItemBattery bat, GameObject charger, float rate)
    {
        // A nearly full battery (99 or more) stops being tracked and is not charged.
        if (bat.batteryLife >= 99f) { ChargeRates.Remove(bat); return; }
        // When the rate changed, the charger list and chargeRate are cleared before ChargeBattery
        // is called again with the new rate.
        if (ChargeRates.TryGetValue(bat, out float prev) && Mathf.Abs(prev - rate) > 0.001f)
        {
            Game.Get<System.Collections.IList>(bat, "chargerList", null)?.Clear();
            Game.Set(bat, "chargeRate", 0f);
        }
        ChargeRates[bat] = rate;
        // The rate table is wiped once it passes 64 entries, so its size stays bounded.
        if (ChargeRates.Count > 64) ChargeRates.Clear();
        // ChargeBattery refreshes a timer; keep holding the timer open.
        bat.ChargeBattery(charger, rate);
        Game.Set(bat, "chargeTimer", 0.25f);
    }

    private static string LedgerId(PlayerAvatar p)
    {
        string id = Game.SteamId(p);
        if (!string.IsNullOrEmpty(id)) return id;
        // Without a Steam ID, multiplayer falls back to an actor key and single player to "local".
        return Game.IsMultiplayer() ? "actor:" + Game.ActorNumber(p) : "local";
    }

    private AbilityLedger LedgerFor(PlayerAvatar p, out string id)
    {
        id = LedgerId(p);
        // Temporary runs get no saved ledger and use an in-memory one keyed by run key and player
        // ID.
        AbilityLedger l = RunStore.IsTempKey(RunInfo.Key) ? null : SaveBook.Ledger(RunInfo.Key, id, Game.Get<string>(p, "playerName", ""));
        string memKey = RunInfo.Key + "|" + id;
        if (l == null && !_memLedgers.TryGetValue(memKey, out l)) _memLedgers[memKey] = l = new AbilityLedger();
        string ledgerId = id;
        bool active = _bets.Any(b => b.Id == ledgerId);
        // A stake left with no active bet for this player is taken as scrap and cleared, so it is
        // charged once.
        if (l.betStake > 0 && !active)
        {
            TakeScrap(id, Game.ActorNumber(p), l.betStake, "Unsettled bet");
            l.betStake = 0;
            SaveBook.MarkDirty();
        }
        // On a new level index the per-level supply and bet counters reset.
        if (l.level != RunInfo.LevelIndex)
        {
            l.level = RunInfo.LevelIndex;
            l.supplyUsed = 0;
            l.supplyBought = 0;
            l.supplied.Clear();
            l.betsUsed = 0;
            SaveBook.MarkDirty();
        }
        return l;
    }

    private static void TakeScrap(string id, int actor, double amount, string reason)
    {
        // Actor-number fallback IDs and empty IDs never lose scrap; "local" does.
        if (id == "" || id.StartsWith("actor:")) return;
        Scrap.HostTakeId(id, actor, amount, reason);
    }

    private static float CopyScale(PlayerAvatar p)
    {
        // Result ranges from 0.1 to 1.
        return Mathf.Clamp(ClassStats.Get(p, "mimic.copy_power"), 10f, 100f) / 100f;
    }

    private static int SupplyCharges(PlayerAvatar p)
    {
        int baseCharges = Plugin.Cfg.ResupplyCharges.Value;
        if (ClassStats.ClassOf(p) == "mimic")
            return Mathf.Max(1, Mathf.FloorToInt(baseCharges * CopyScale(p)));
        // Adding 0.001 keeps a stat like 0.9999 from rounding down to 0; the extra is limited to
        // 0–3.
        return baseCharges + Mathf.Clamp(Mathf.FloorToInt(ClassStats.Get(p, "quartermaster.supply_extra") + 0.001f), 0, 3);
    }

    private static int BetUses(PlayerAvatar p)
    {
        int baseUses = Plugin.Cfg.BetUsesPerLevel.Value;
        if (ClassStats.ClassOf(p) == "mimic") return baseUses;
        // Mimics get only the base bet uses; others add gambler.bet_uses, limited to 0–3.
        return baseUses + Mathf.Clamp(Mathf.FloorToInt(ClassStats.Get(p, "gambler.bet_uses") + 0.001f), 0, 3);
    }

    private int SupplyPrice(AbilityLedger l)
    {
        // -1 means buying with scrap is turned off.
        if (!Plugin.Cfg.ResupplyBuyWithScrap.Value) return -1;
        // Price rises by the step per purchase this level: base 100, step 25 and two buys give
        // 150.
        return Plugin.Cfg.ResupplyScrapPrice.Value + Plugin.Cfg.ResupplyScrapPriceStep.Value * l.supplyBought;
    }
}
