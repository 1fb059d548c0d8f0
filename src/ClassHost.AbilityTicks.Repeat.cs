/*
 * Runs host-side class effects on props, carts, batteries, enemies and revived players. Release
 * handling queues props into _thrown and _floats, and the Tick methods walk those lists and the
 * _fields, _beacons and _charges lists, applying effects and dropping finished entries; they loop
 * backwards so RemoveAt never skips an entry. Dictionaries keyed by actor number or enemy instance
 * ID (_lureAt, _stepsAt, _ramAt) hold last-trigger times for cooldowns. _rebootHealth and
 * _rebootBy carry a reboot's health and rebooter from Reboot until OnRevived reads and removes
 * them. Stat values come from ClassStats.Get and are clamped where they are used.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG {
    // Host-side world effects: cart speed and ram, battery charging, mass reduction, indestructible
    // carry, reboot, lures, false steps, fields and charges.
    internal sealed partial class ClassHost : MonoBehaviour {
        // A release while moving fast is a throw, not a laydown.
        private void OnReleased(PlayerAvatar p, string cls, PhysGrabObject obj) {
            if (obj == null || obj.rb == null) return;
            // A release above 4 m/s is a throw; only throws get past the early return further
            // down.
            bool fast = obj.rb.linearVelocity.magnitude > 4f;
            bool valuable = obj.GetComponent<ValuableObject>() != null;
            // Non-haulers get 0, which skips the indestructible override; for haulers the stat is
            // held to 0..5.
            float conveyor = cls == "hauler" ? Mathf.Clamp(ClassStats.Get(p, "hauler.cap_conveyor"), 0f, 5f) : 0f;
            if (conveyor > 0f && fast && valuable) obj.OverrideIndestructible(conveyor);
            // Perk handlers receive the same fast and valuable flags, so they share this method's
            // throw test.
            PerkOnReleased(p, obj, fast, valuable);
            // Floating applies to any valuable release, slow or fast; for example, a float_time of
            // 10 is cut to 8, so the entry ends 8 s from now.
            if (cls == "physicist" && valuable) {
                float ft = Mathf.Clamp(ClassStats.Get(p, "physicist.float_time"), 0f, 8f);
                if (ft > 0f) _floats.Add(new Floater { Obj = obj, End = Time.time + ft,
                    Guard = Mathf.Clamp(ClassStats.Get(p, "physicist.float_guard"), 0f, 90f) });
            }
            if (!fast) return;
            // Tracked for at most 3 s; Start gives TickThrown a 0.3 s grace before a slow prop
            // counts as landed.
            if (cls == "trickster" || cls == "physicist")
                _thrown.Add(new Thrown { Obj = obj, By = p, Cls = cls, Start = Time.time, End = Time.time + 3f });
            if (cls == "bloodbound") {
                float cost = Mathf.Clamp(ClassStats.Get(p, "bloodbound.cost"), 0f, 20f);
                // Transfusion lowers the cost, floored at zero: cost 12 and bonus 5 give 7, while
                // cost 3 and bonus 5 give 0, and then no notice is sent.
                if (Synergies.Has(p, "transfusion")) cost = Mathf.Max(0f, cost - Synergies.V("transfusion"));
                if (cost > 0f) Net.SendNotice(p, Notice.BloodCost, cost, "");
            }
        }

        // Thrown props: poll the rigidbody for the flight hit and the landing lure.
        private void TickThrown(float now) {
            for (int i = _thrown.Count - 1; i >= 0; i--) {
                var t = _thrown[i];
                // Entries whose prop, rigidbody or thrower is gone are dropped.
                if (t.Obj == null || t.Obj.rb == null || t.By == null) { _thrown.RemoveAt(i); continue; }
                Vector3 pos = t.Obj.transform.position;
                if (t.Cls == "physicist") {
                    float stun = ClassStats.Get(t.By, "physicist.throw_stun");
                    float dmg = ClassStats.Get(t.By, "physicist.throw_damage");
                    // The flight hit needs the prop still above 3 m/s; the 2.25 square threshold
                    // is a 1.5 m reach.
                    if ((stun > 0f || dmg > 0f) && t.Obj.rb.linearVelocity.magnitude > 3f) {
                        foreach (var e in Game.LivingEnemies()) {
                            if ((e.transform.position - pos).sqrMagnitude < 2.25f) {
                                if (stun > 0f) { Game.StunEnemy(e, Mathf.Min(stun, 3f)); ContractHost.NoteClassEvent(t.By, "physicist", 1f); }
                                // Damage is capped at 30 before rounding and pushes along the
                                // prop's flight direction.
                                if (dmg > 0f) Game.HurtEnemy(e, Mathf.RoundToInt(Mathf.Min(dmg, 30f)), t.Obj.rb.linearVelocity.normalized);
                                // Setting End to now makes the removal test below fire this same
                                // tick, so a throw hits at most one enemy once.
                                t.End = now; // once
                                break;
                            }
                        }
                    }
                }
                // The entry ends once the prop slows below 1.2 m/s after the 0.3 s grace, or when
                // its 3 s run out; until then the landing step is skipped.
                if (t.Obj.rb.linearVelocity.magnitude < 1.2f && now - t.Start > 0.3f || now >= t.End)
                    _thrown.RemoveAt(i);
                else continue;
                // The trickster's throw lands: enemies investigate the spot.
                if (t.Cls == "trickster") {
                    int actor = Game.ActorNumber(t.By);
                    // The cooldown is 4 s plus lure_cd, floored at 0.5 s: lure_cd -2 gives 2 s,
                    // and -5 gives 0.5 s. A lure on cooldown is dropped, not deferred.
                    float cd = Mathf.Max(0.5f, 4f + ClassStats.Get(t.By, "trickster.lure_cd"));
                    if (_lureAt.TryGetValue(actor, out var last) && now - last < cd) continue;
                    // The time is stamped before the radius check, so a zero radius still spends
                    // the cooldown.
                    _lureAt[actor] = now;
                    float r = Mathf.Clamp(ClassStats.Get(t.By, "trickster.lure_radius"), 0f, 40f);
                    if (r <= 0f) continue;
                    Investigate(pos, r);
                    // Clearing this trickster's _stepsAt entry lets TickFalseSteps fire again
                    // without waiting; _nextSlow is reset as well.
                    if (ClassStats.Get(t.By, "trickster.lure_steps") > 0f) { _stepsAt.Remove(actor); _nextSlow = 0f; }
                    float stun = ClassStats.Get(t.By, "trickster.lure_stun");
                    // Enemies within 2 m (square 4) are stunned for at most 3 s.
                    if (stun > 0f) foreach (var e in Game.LivingEnemies())
                        if ((e.transform.position - pos).sqrMagnitude < 4f) Game.StunEnemy(e, Mathf.Min(stun, 3f));
                    Net.SendFx(Fx.Steps, pos, 1f, 0.6f);
                }
            }
        }

        // A talking herald draws enemies to its voice.
        private void TickHeraldVoice(List<PlayerAvatar> players) {
            foreach (var p in players) {
                if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "herald") continue;
                float radius = Mathf.Clamp(ClassStats.Get(p, "herald.voice_draw"), 0f, 30f);
                if (radius <= 0f) continue;
                // The voice object and its isTalking flag are read through Game.Get; a missing
                // voice skips the player.
                object voice = Game.Get<object>(p, "voiceChat");
                if (voice == null || !Game.Get<bool>(voice, "isTalking")) continue;
                Investigate(p.transform.position, radius);
            }
        }

        // Near an enemy, a trickster sets false footsteps down behind, on a cooldown.
        private void TickFalseSteps(List<PlayerAvatar> players, float now) {
            foreach (var p in players) {
                if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "trickster") continue;
                // Steps come at most every 2 s, and land 2 to 30 m behind the player.
                float every = Mathf.Max(2f, ClassStats.Get(p, "trickster.steps_every"));
                float radius = Mathf.Clamp(ClassStats.Get(p, "trickster.steps_radius"), 0f, 30f);
                float dist = Mathf.Clamp(ClassStats.Get(p, "trickster.steps_dist"), 2f, 30f);
                if (radius <= 0f) continue;
                int actor = Game.ActorNumber(p);
                // The cooldown is per actor and is stamped only when a step is actually placed.
                if (_stepsAt.TryGetValue(actor, out var last) && now - last < every) continue;
                Vector3 pos = p.transform.position;
                bool near = false;
                foreach (var e in Game.LivingEnemies())
                    if ((e.transform.position - pos).sqrMagnitude <= radius * radius) { near = true; break; }
                // False steps are set down only while some living enemy is inside radius.
                if (!near) continue;
                _stepsAt[actor] = now;
                // The point lies behind the player, against the facing direction.
                Vector3 at = pos - p.transform.forward * dist;
                // Snaps to the nearest navmesh point within 4 m; if none is found the raw point is
                // used.
                if (UnityEngine.AI.NavMesh.SamplePosition(at, out var hit, 4f, UnityEngine.AI.NavMesh.AllAreas))
                    at = hit.position;
                // The draw radius grows by dist so it reaches back past the player: radius 10 and
                // dist 5 give 15.
                Investigate(at, radius + dist);
                Net.SendFx(Fx.Steps, at, 1f, 0.6f);
                Net.SendNotice(p, Notice.Slip, ClassStats.Get(p, "trickster.slip"), "");
            }
        }

        /// <summary>
        /// Revives dead players whose heads lie in range and in line of sight of the undertaker:
        /// the nearest one, or all of them when mass is true.
        /// </summary>
        private void Reboot(PlayerAvatar from, Vector3 pos, float radius, float healthPct, bool mass) {
            // The pos argument is overwritten, so callers cannot move the centre.
            pos = from.transform.position; // the reboot is centred on the undertaker
            // Reach is capped at 1.5x the 15m base, grown by reboot_area.
            radius = Mathf.Min(radius, 15f * (1f + Mathf.Clamp(ClassStats.Get(from, "undertaker.reboot_area"), 0f, 100f) / 100f) * 1.5f);
            // The sight line starts 1.5 m above the undertaker's position.
            Vector3 aim = pos + Vector3.up * 1.5f;
            var found = new List<PlayerAvatar>();
            foreach (var p in Game.Players()) {
                if (p == null || p == from) continue;
                var head = Game.DeathHead(p);
                // A candidate must be both deadSet and isDisabled and have a death head.
                if (!Game.Get<bool>(p, "deadSet") || !Game.Get<bool>(p, "isDisabled") || head == null) continue;
                var obj = Game.Get<PhysGrabObject>(head, "physGrabObject");
                if (obj == null) continue;
                var hp = obj.transform.position;
                if (hp.y > 1000f) continue; // parked far away
                if ((hp - pos).sqrMagnitude > radius * radius) continue;
                // A wall between the undertaker and the head blocks the reboot; the head's own
                // collider doesn't count as a wall.
                if (Physics.Linecast(aim, hp, out var hit, LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject"), QueryTriggerInteraction.Ignore)
                    && hit.collider != null && hit.collider.GetComponentInParent<PlayerDeathHead>() == null) continue;
                found.Add(p);
            }
            // With no candidate the player is told so and the ability is refunded.
            if (found.Count == 0) {
                Net.SendNotice(from, Notice.Text, 0, "No head in sight");
                Net.SendNotice(from, Notice.RefundAbility, 0, "");
                return;
            }
            // Sq compares the players' own transform positions to pos, and only the closest is
            // kept.
            if (!mass) { found.Sort((a, b) => Sq(a, b)); found.RemoveRange(1, found.Count - 1); }
            int Sq(PlayerAvatar a, PlayerAvatar b)
                => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude);
            foreach (var p in found) {
                int actor = Game.ActorNumber(p);
                // Health and rebooter are stored before Revive for OnRevived to consume; if Revive
                // throws, both entries are removed so a later revive does not inherit them.
                _rebootHealth[actor] = healthPct;
                _rebootBy[actor] = Game.ActorNumber(from);
                try { p.Revive(false); }
                catch (System.Exception e) { _rebootHealth.Remove(actor); _rebootBy.Remove(actor); Game.WarnOnce("Reboot failed: " + e.GetBaseException().Message); }
            }
        }

        /// <summary>
        /// Builds the revived player's wake buff from a pending reboot and from undertakers nearby,
        /// and credits the rebooter's contract.
        /// </summary>
        public void OnRevived(PlayerAvatar revived) {
            if (!Host || revived == null) return;
            int actor = Game.ActorNumber(revived);
            float pct = _rebootHealth.TryGetValue(actor, out var r) ? r : 0;
            _rebootHealth.Remove(actor);
            // -1 marks a revive that did not come from Reboot.
            int rebooter = _rebootBy.TryGetValue(actor, out var by) ? by : -1;
            _rebootBy.Remove(actor);
            if (rebooter >= 0) ContractHost.NoteClassEvent(rebooter, "undertaker", 1f);
            float guard = 0f, speed = 0f, time = 0f;
            foreach (var p in Game.Players()) {
                if (p == null || p == revived || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "undertaker") continue;
                float range = Mathf.Clamp(ClassStats.Get(p, "undertaker.revive_range"), 0f, 30f);
                // The rebooter always counts as near, whatever its revive_range.
                bool near = ((p.transform.position - revived.transform.position).sqrMagnitude <= range * range)
                    || Game.ActorNumber(p) == rebooter;
                if (!near) continue;
                // Nearby undertakers do not stack: each value takes the highest among them.
                pct = Mathf.Max(pct, Mathf.Clamp(ClassStats.Get(p, "undertaker.revive_health"), 0f, 80f));
                guard = Mathf.Max(guard, Mathf.Clamp(ClassStats.Get(p, "undertaker.wake_guard"), 0f, 40f));
                speed = Mathf.Max(speed, Mathf.Clamp(ClassStats.Get(p, "undertaker.wake_speed"), 0f, 40f));
                // Duration is 10 s plus wake_time, from 10 to 40 s; with no undertaker near, it
                // stays 0 and is raised to 1 s below.
                time = Mathf.Max(time, 10f + Mathf.Clamp(ClassStats.Get(p, "undertaker.wake_time"), 0f, 30f));
                float rush = ClassStats.Get(p, "undertaker.self_rush");
                // Rally the Fallen is an 8 s speed buff for the undertaker itself, capped at 40.
                if (rush > 0f) Net.SendAllyBuff(p, new AllyBuff { Speed = Mathf.Min(rush, 40f), Duration = 8f, Source = "Rally the Fallen" });
            }
            // Last Rites Protocol: the first undertaker with it within 15m adds its bonus.
            foreach (var p in Game.Players())
                if (p != null && p != revived && ClassStats.ClassOf(p) == "undertaker" && Synergies.Has(p, "last_rites_protocol")
                    && (p.transform.position - revived.transform.position).sqrMagnitude <= 225f) {
                    pct += Synergies.V("last_rites_protocol"); break;
                }
            // ResearchCrew may raise pct to its floor.
            pct = ResearchCrew.ReviveHealthFloor(pct);
            // No buff is sent when there is nothing to grant.
            if (pct <= 0f && guard <= 0f && speed <= 0f) return;
            Net.SendAllyBuff(revived, new AllyBuff { HealthPct = Mathf.Min(pct, 100f), Guard = guard, Speed = speed, Duration = Mathf.Max(time, 1f), Source = "Undertaker" });
        }

        // The first cartwright among the cart's grabbers.
        private PlayerAvatar CartPuller(PhysGrabCart cart, out string cls) {
            // cls ends up as the class of the last grabber checked, so a null return can still
            // leave a non-cartwright class in it.
            cls = "";
            var obj = cart.GetComponent<PhysGrabObject>();
            if (obj == null || obj.playerGrabbing == null || obj.playerGrabbing.Count == 0) return null;
            foreach (var g in obj.playerGrabbing) {
                var p = g == null ? null : g.playerAvatar;
                if (p == null) continue;
                cls = ClassStats.ClassOf(p);
                if (cls == "cartwright") return p;
            }
            return null;
        }

        // Boosts every cart unless the steering patch already does it.
        private void ScaleCartSpeed() {
            // When the steering patch is active, carts are boosted there instead of here.
            if (CartSteerBoostPatch.Active) return;
            foreach (var cart in _carts) if (cart != null) BoostCart(cart);
        }

        internal void BoostCart(PhysGrabCart cart) {
            var p = CartPuller(cart, out var cls);
            if (p == null) return;
            float bonus = Mathf.Clamp(ClassStats.Get(p, "cartwright.cart_speed"), 0f, 80f);
            if (bonus <= 0f) return;
            var rb = cart.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 v = rb.linearVelocity;
            Vector3 horiz = new Vector3(v.x, 0f, v.z);
            // Not rolling: no push from a standstill.
            if (horiz.sqrMagnitude < 0.25f) return;
            // Speed grows per physics step: bonus 50 with a 0.02 s step gives a factor of 1 + 0.5
            // × 0.02 × 8 = 1.08.
            horiz *= 1f + bonus / 100f * Time.fixedDeltaTime * 8f;
            // Bonus 50 caps horizontal speed at 7.5 m/s; vertical velocity is passed through
            // untouched.
            float cap = 5f * (1f + bonus / 100f);
            if (horiz.magnitude > cap) horiz = horiz.normalized * cap;
            rb.linearVelocity = new Vector3(horiz.x, v.y, horiz.z);
        }

        // Enemies close to a cart are stunned, once per 3 s each. Without a puller, the strongest
        // cartwright's perk counts.
        private void RamCheck(PhysGrabCart cart, PlayerAvatar cartwright) {
            float stun = 0;
            // A pulling cartwright's own ram_stun is used; without one, the highest value among
            // all cartwrights applies.
            if (cartwright != null) stun = ClassStats.Get(cartwright, "cartwright.ram_stun");
            else foreach (var c in Game.Players())
                if (c != null && ClassStats.ClassOf(c) == "cartwright") stun = Mathf.Max(stun, ClassStats.Get(c, "cartwright.ram_stun"));
            if (stun <= 0f) return;
            Vector3 pos = cart.transform.position;
            float now = Time.time;
            foreach (var e in Game.LivingEnemies()) {
                // Square 2 means enemies within about 1.41 m of the cart.
                if ((e.transform.position - pos).sqrMagnitude > 2f) continue;
                int key = e.GetInstanceID();
                // Cooldown is per enemy instance, across all carts.
                if (_ramAt.TryGetValue(key, out var last) && now - last < 3f) continue;
                _ramAt[key] = now;
                // Stun is capped at 4 s.
                Game.StunEnemy(e, Mathf.Min(stun, 4f));
            }
        }

        // Cargo in a cart gets a damage cut: the pilot's guard, or a cartwright's within 6m.
        private float CartGuard(PhysGrabObject obj) {
            var det = Game.Get<Component>(obj, "impactDetector");
            // Only cargo whose impact detector reports inCart is guarded.
            if (det == null || !Game.Get<bool>(det, "inCart")) return 0f;
            float g = PilotGuard(obj);
            foreach (var p in Game.Players())
                if (p != null && ClassStats.ClassOf(p) == "cartwright") {
                    // Square 36 is a 6 m reach; the highest cart_guard among nearby cartwrights,
                    // or the pilot's guard, wins.
                    if ((p.transform.position - obj.transform.position).sqrMagnitude < 36f)
                        g = Mathf.Max(g, ClassStats.Get(p, "cartwright.cart_guard"));
                }
            // The cut is held to 0..90.
            return Mathf.Clamp(g, 0f, 90f);
        }

        // Fields float the props inside them and stun and mark enemies, until they expire.
        private void TickFields(float now) {
            for (int i = _fields.Count - 1; i >= 0; i--) {
                var f = _fields[i];
                if (now >= f.End) { _fields.RemoveAt(i); continue; }
                // Hits fill the shared _overlap buffer, so n is limited by its length.
                int n = Physics.OverlapSphereNonAlloc(f.Pos, f.Radius, _overlap, GrabMask, QueryTriggerInteraction.Ignore);
                // _seen makes a prop with several colliders get handled once per field.
                _seen.Clear();
                for (int j = 0; j < n; j++) {
                    var c = _overlap[j];
                    if (c == null) continue;
                    var obj = c.GetComponentInParent<PhysGrabObject>();
                    if (obj == null || !_seen.Add(obj)) continue;
                    // Player bodies are never floated.
                    if (obj.GetComponentInParent<PlayerAvatar>() != null) continue;
                    // These short overrides are renewed on every tick while the prop stays inside.
                    obj.OverrideZeroGravity(0.25f);
                    obj.OverrideDrag(1.5f, 0.25f);
                }
                // The enemy pulse runs every 0.4 s and stuns for 0.6 s, so enemies that stay
                // inside remain stunned.
                if (now >= f.NextEnemy) {
                    f.NextEnemy = now + 0.4f;
                    foreach (var e in Game.LivingEnemies()) {
                        if ((e.transform.position - f.Pos).sqrMagnitude > f.Radius * f.Radius) continue;
                        Game.StunEnemy(e, 0.6f);
                        if (f.Vuln > 0f) HostDirector.Instance?.Mark(e, f.Vuln, 1f);
                    }
                }
            }
        }

        // Gravity well: nudge nearby free props toward the field centre.
        private void PullFields() {
            // Only fields flagged Pull act here.
            foreach (var f in _fields) {
                if (!f.Pull) continue;
                int n = Physics.OverlapSphereNonAlloc(f.Pos, f.Radius, _overlap, GrabMask, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < n; j++) {
                    var rb = _overlap[j] != null ? _overlap[j].attachedRigidbody : null;
                    if (rb == null || rb.isKinematic || rb.GetComponentInParent<PlayerAvatar>() != null) continue;
                    // The pull aims 1 m above the field centre.
                    Vector3 d = (f.Pos + Vector3.up) - rb.position;
                    // Acceleration is twice the distance, capped at 6: 2 m away gives 4, and 5 m
                    // gives 6.
                    rb.AddForce(d.normalized * Mathf.Min(6f, d.magnitude * 2f), ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// Keeps released valuables floating with extra drag until their time runs out or someone
        /// grabs them.
        /// </summary>
        private void TickFloaters(float now) {
            for (int i = _floats.Count - 1; i >= 0; i--) {
                var f = _floats[i];
                // A grab ends the float for good.
                if (f.Obj == null || now >= f.End || HeldByAnyone(f.Obj)) { _floats.RemoveAt(i); continue; }
                f.Obj.OverrideDrag(3f, 0.25f);
            }
        }

        private static bool HeldByAnyone(PhysGrabObject obj)
            => obj.playerGrabbing != null && obj.playerGrabbing.Count > 0;

        // Beacons: each enemy reaching one counts once as a lure; they ping until the time is up,
        // then may bang.
        private void TickBeacons(float now) {
            for (int i = _beacons.Count - 1; i >= 0; i--) {
                var b = _beacons[i];
                if (now >= b.End) {
                    // On expiry, enemies within 4 m (square 16) are stunned for Bang seconds.
                    if (b.Bang > 0f) foreach (var e in Game.LivingEnemies())
                        if ((e.transform.position - b.Pos).sqrMagnitude < 16f) Game.StunEnemy(e, b.Bang);
                    _beacons.RemoveAt(i);
                    continue;
                }
                foreach (var e in Game.LivingEnemies()) {
                    // An enemy counts as arriving within 2.5 m (square 6.25).
                    if ((e.transform.position - b.Pos).sqrMagnitude >= 6.25f) continue;
                    // Reached holds instance IDs, so each enemy counts once per beacon.
                    if (!b.Reached.Add(e.GetInstanceID())) continue;
                    TeamPlay.HostAdd(b.Owner, TeamPlay.Ev.Lures, 1f); // at reach, not at planting
                    ContractHost.NoteClassEvent(b.Owner, "trickster", 1f);
                    if (b.Sheep) MarkSheep(e, Synergies.V2("lost_sheep"));
                }
                // Enemies are drawn to the beacon every 1.5 s.
                if (now >= b.NextPing) { b.NextPing = now + 1.5f; Investigate(b.Pos, b.Radius); }
            }
        }

        // --- Demolitionist ---
        private void TickCharges(float now) {
            for (int i = _charges.Count - 1; i >= 0; i--) {
                var c = _charges[i];
                // Charges not yet due stay queued.
                if (now < c.At) continue;
                _charges.RemoveAt(i);
                int hit = 0;
                foreach (var e in Game.LivingEnemies()) {
                    Vector3 d = e.transform.position - c.Pos;
                    if (d.sqrMagnitude > c.Radius * c.Radius) continue;
                    hit++;
                    if (c.Stun > 0f) Game.StunEnemy(e, c.Stun);
                    // An enemy at the exact centre is pushed straight up.
                    if (c.Damage > 0) Game.HurtEnemy(e, c.Damage, d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up);
                }
                Net.SendFx(Fx.Boom, c.Pos, c.Radius, 0.5f);
                // Only a blast hitting three or more enemies counts for the contract.
                if (hit >= 3) ContractHost.NoteClassEvent(c.Owner, "demolitionist", 1f);
            }
        }

        // Strongest demolitionist whose blast could plausibly have reached pos.
        public static PlayerAvatar DemolitionistNear(Vector3 pos) {
            PlayerAvatar best = null;
            // Starting at -1 lets a demolitionist with power 0 still be chosen.
            float bestPower = -1f;
            foreach (var p in Game.Players()) {
                if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "demolitionist") continue;
                float r = Mathf.Clamp(ClassStats.Get(p, "demolitionist.blast_range"), 0f, 40f);
                if ((p.transform.position - pos).sqrMagnitude > r * r) continue;
                float power = ClassStats.Get(p, "demolitionist.blast_power");
                if (power > bestPower) { bestPower = power; best = p; }
            }
            return best;
        }

        // Blast extras: the loot-safe zone and the blast stun.
        public void OnBlast(PlayerAvatar demo, Vector3 pos, float radius) {
            if (!Host) return;
            float loot = Mathf.Clamp(ClassStats.Get(demo, "demolitionist.loot_safe"), 0f, 100f);
            // The zone lasts 1 s with radius 2.5r + 2: a 4 m blast gives 12 m.
            if (loot > 0f) _zones.Add(new Zone { Pos = pos, Radius = radius * 2.5f + 2f, End = Time.time + 1f, Loot = loot });
            float stun = Mathf.Clamp(ClassStats.Get(demo, "demolitionist.blast_stun"), 0f, 3f);
            // The stun reaches 2r + 1, and is capped at 3 s.
            if (stun > 0f) foreach (var e in Game.LivingEnemies())
                if ((e.transform.position - pos).sqrMagnitude <= (radius * 2f + 1f) * (radius * 2f + 1f)) Game.StunEnemy(e, stun);
        }

        /// <summary>
        /// Charges each quartermaster's held battery, and batteries held by players within 5 m.
        /// </summary>
        private void TickBatteries(List<PlayerAvatar> players) {
            foreach (var p in players) {
                if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "quartermaster") continue;
                // recharge 100 and drain 50 give 100 × 0.05 + 50 × 0.02 = 6.
                float rate = Mathf.Clamp(ClassStats.Get(p, "quartermaster.recharge"), 0f, 300f) * 0.05f
                           + Mathf.Clamp(ClassStats.Get(p, "quartermaster.drain"), 0f, 90f) * 0.02f;
                float min = Mathf.Clamp(ClassStats.Get(p, "quartermaster.min_battery"), 0f, 90f);
                var held = HeldBy(p);
                var bat = held != null ? held.GetComponent<ItemBattery>() : null;
                if (bat != null && !bat.isUnchargable) {
                    float r = rate;
                    // Below the floor, charge fast.
                    if (min > 0f && bat.batteryLife < min) r = Mathf.Max(r, 40f);
                    if (r > 0f) KeepCharging(bat, p.gameObject, r);
                }
                float ally = Mathf.Clamp(ClassStats.Get(p, "quartermaster.ally_recharge"), 0f, 200f) * 0.05f;
                if (ally <= 0f) continue;
                foreach (var o in players) {
                    // Square 25 is a 5 m reach; the quartermaster is named as the charger.
                    if (o == null || o == p || (o.transform.position - p.transform.position).sqrMagnitude > 25f) continue;
                    var oh = HeldBy(o);
                    var ob = oh != null ? oh.GetComponent<ItemBattery>() : null;
                    if (ob != null && !ob.isUnchargable) KeepCharging(ob, p.gameObject, ally);
                }
            }
        }

        // A changed rate resets the battery's chargers so the new one takes over.
        private static void KeepCharging(ItemBattery bat, GameObject charger, float rate) {
            // At 99 or more, charging stops and the battery is no longer tracked.
            if (bat.batteryLife >= 99f) { ChargeRates.Remove(bat); return; }
            // A different rate clears the battery's chargers and charge rate so this call's rate
            // replaces the old one.
            if (ChargeRates.TryGetValue(bat, out var old) && Mathf.Abs(old - rate) > 0.001f) {
                Game.Get<System.Collections.IList>(bat, "chargerList")?.Clear();
                Game.Set<float>(bat, "chargeRate", 0f);
            }
            ChargeRates[bat] = rate;
            // Past 64 tracked batteries, every tracked rate is dropped.
            if (ChargeRates.Count > 64) ChargeRates.Clear();
            bat.ChargeBattery(charger, rate);
            // chargeTimer is set after each charge call.
            Game.Set<float>(bat, "chargeTimer", 0.25f);
        }
    }
}
