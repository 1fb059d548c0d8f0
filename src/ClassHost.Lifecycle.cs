/*
 * Runs the host's side of the class abilities: players' ability requests come into Handle, which
 * checks them and either hands them to other handlers or records fields, beacons, charges and
 * other timed state in shared lists. Update runs effects that every client sees each frame, then,
 * on the host only, runs the timed lists on a 0.1-second tick with a slower 1-second pass.
 * FixedUpdate applies the physics that some of that state needs. OnLevelStart settles open bets
 * and clears the per-level state, so nothing from one level carries into the next.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG
{
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, so the component that woke most recently is the one reached through it.
        /// </summary>
        public static ClassHost Instance { get; private set; }

        /// <summary>
        /// Read fresh on each access, so a change of master is seen by the next check.
        /// </summary>
        static bool Host => Game.IsMaster();

        static int GrabMask
        {
            get
            {
                // -1 counts as not yet computed.
                if (_grabMask != -1) return _grabMask;
                var mask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart");
                // If neither layer exists, GetMask gives 0, so -1 is stored and returned; as a
                // mask -1 covers every layer, and the lookup runs again on the next access.
                _grabMask = mask != 0 ? mask : -1;
                return _grabMask;
            }
        }

        /// <summary>
        /// Other code reaches the host through Instance, which is null until this runs.
        /// </summary>
        void Awake() { Instance = this; }

        // --- scene scan ---------------------------------------------------------
        void RefreshScene()
        {
            // Scans the scene at most once every 2 seconds; OnLevelStart sets _nextScene to 0 to
            // force a rescan on the next tick.
            if (Time.time < _nextScene) return;
            _nextScene = Time.time + 2f;
            // Each lookup has its own try, so one failure gives an empty array for that kind
            // instead of a null or a list from the last level.
            try { _carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None); }
            catch { _carts = Array.Empty<PhysGrabCart>(); }
            try { _batteries = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None); }
            catch { _batteries = Array.Empty<ItemBattery>(); }
            try
            {
                var exts = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
                // Only the transforms of extraction points are kept.
                _extractions = new Transform[exts.Length];
                for (var i = 0; i < exts.Length; i++) _extractions[i] = exts[i].transform;
            }
            catch { _extractions = Array.Empty<Transform>(); }
        }

        /// <summary>
        /// Bets are settled while _bets still holds them and only cleared afterwards. The loop runs
        /// from the end so it stays correct if settling removes entries.
        /// </summary>
        public void OnLevelStart()
        {
            // Bets still running when the level changes are settled as lost now rather than left
            // waiting for their deadline.
            if (Host) for (var i = _bets.Count - 1; i >= 0; i--) SettleLost(_bets[i], "The level ended before your bet came in");
            _stateSent.Clear();
            ResetPilots();
            _fields.Clear(); _beacons.Clear(); _charges.Clear(); _floats.Clear(); _thrown.Clear(); _bets.Clear(); _zones.Clear();
            _held.Clear(); _lastCart.Clear(); _stepsAt.Clear(); _lureAt.Clear(); _ramAt.Clear(); _rebootHealth.Clear(); _lastCart.Clear();
            // Zero forces RefreshScene to scan on the next host tick instead of using the last
            // level's carts and batteries.
            _nextScene = 0f;
            // The other level-start hooks run after this class's own lists are cleared.
            ThirdWaveLevelStart();
            PerkLevelStart();
            GearLevelStart();
            CursesLevelStart();
        }

        // --- incoming requests (host side) ---------------------------------------
        public void Handle(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            // A missing argument gives the lower bound and a present one is clamped. For example,
            // with a = {50}, ArgAt(0, 1, 30) gives 30 and ArgAt(1, 0, 60) gives 0.
            float ArgAt(int index, float lo, float hi) => index < a.Length ? Mathf.Clamp(a[index], lo, hi) : lo;

            // CartFollow checks neither distance nor level, and the mimic exception does not apply
            // to it; a[0] above 0.5 means on.
            if (act == Act.CartFollow)
            {
                if (Host && from != null && ClassStats.ClassOf(from) == "cartwright")
                    SetCartFollow(from, a.Length > 0 && a[0] > 0.5f);
                return;
            }
            if (act == Act.CartRecharge)
            {
                // Recharge is checked only for host and sender; HostCartRecharge decides the rest.
                if (Host && from != null) HostCartRecharge(from);
                return;
            }
            if (act == Act.CartWinch || act == Act.RecallCart)
            {
                // Winch and recall also need the sender to be alive in a level. Neither has a
                // class check here.
                if (Host && from != null && Game.InLevel() && Game.IsAlive(from))
                {
                    if (act == Act.CartWinch) HostCartWinch(from, viewId);
                    else HostRecallCart(from);
                }
                return;
            }

            // Research acts are handled on their own and stop here.
            if (act >= Act.ResE1 && act <= Act.ResC4)
            {
                if (Host && from != null)
                {
                    // Depends on the enum order: ResE1..ResE4, then the X acts up to ResX4, then
                    // the C acts up to ResC4.
                    if (act <= Act.ResE4) HandleResearchE(from, act, pos, a, viewId);
                    else if (act <= Act.ResX4) HandleResearchX(from, act, pos, a, viewId);
                    else HandleResearchC(from, act, pos, a, viewId);
                }
                return;
            }

            // Curse acts are handled on their own.
            if (act == Act.CurseThorns || act == Act.CurseMartyr || act == Act.CurseNoise)
            {
                // Curse acts skip the class and distance checks below.
                if (Host && from != null) HandleCurseAct(from, act, pos, a, viewId);
                return;
            }

            // Host-only: clients must never mutate enemies, objects, players or the level directly.
            if (!Host || from == null || !Game.InLevel())
            {
                // Logs which of the three conditions failed, in the order they are tested.
                DiagLog("host: ignored " + act + " (" + (!Host ? "not the host" : from == null ? "unknown player" : "not in a level") + ")");
                // Refuse is sent only when the host knows the sender.
                if (Host && from != null && act != Act.HandOff) Refuse(from, "");   // HandOff has its own reply
                return;
            }
            var cid = ClassStats.ClassOf(from);
            // Acts missing from this table map to null and have no class check. This includes acts
            // that HandleThirdWave may take.
            var need = act switch
            {
                Act.Resupply => "quartermaster", Act.HandOff => "quartermaster", Act.Bet => "gambler",
                Act.CartDrive => "cartwright",
                Act.Rally => "herald", Act.Investigate => "herald",
                Act.Reboot => "undertaker", Act.ZeroG => "physicist", Act.Beacon => "trickster", Act.Breach => "demolitionist",
                Act.Dispatch => "courier", Act.Echo => "ventriloquist", Act.Throw => "ventriloquist",
                Act.Mend => "restorer", Act.Rummage => "scavenger", Act.Policy => "insurer", Act.Watchpost => "lookout",
                Act.Pacify => "shepherd", Act.Yank => "grappler", Act.Provoke => "instigator",
                _ => null };
            // A mimic passes for every listed act except HandOff and Throw. With DebugAnyClass on,
            // only the host's own player skips the check.
            if (need != null && cid != need)
            {
                // A mimic may use any act but HandOff and Throw; DebugAnyClass lets the host's own player use any.
                if (!((cid == "mimic" && act != Act.HandOff && act != Act.Throw)
                    || (DebugAnyClass && from == Game.LocalPlayer())))
                {
                    DiagLog("host: ignored " + act + " from a " + cid);
                    // A HandOff or Throw turned down here gets no Refuse.
                    if (act != Act.HandOff && act != Act.Throw) Refuse(from, "");
                    return;
                }
            }
            // Bet and HandOff are not distance-limited.
            if (act != Act.Bet && act != Act.HandOff
                && (from.transform.position - pos).sqrMagnitude > 40f * 40f)
            {
                // The target point must lie within 40 units of the sender. It is compared as
                // squared distance against 1600, so no square root is needed.
                DiagLog("host: ignored " + act + " - asked from too far away");
                Refuse(from, "");
                return;
            }
            try
            {
                // HandleThirdWave returns true when it has dealt with the act. Whether it returns,
                // falls through or throws, the finally still clears LocalTarget.
                if (HandleThirdWave(from, act, pos, a, viewId)) return;
            }
            finally { LocalTarget = null; }   // a client's target must never leak into the next request
            // Acts not listed here end without effect or reply.
            switch (act)
            {
                case Act.Investigate:
                {
                    // With chorus, the chosen point is used only within chorus + 3 of the sender;
                    // otherwise the noise comes from the sender. For example, V = 5 gives a reach
                    // of 8, squared 64.
                    var at = Synergies.Has(from, "chorus")
                             && (pos - from.transform.position).sqrMagnitude
                                <= (Synergies.V("chorus") + 3f) * (Synergies.V("chorus") + 3f)
                        ? pos : from.transform.position;
                    // Radius is the requested value (1 to 30) capped by herald.voice_draw, at
                    // least 1. For example, a request of 20 with voice_draw 12 gives 12.
                    Investigate(at, Mathf.Min(ArgAt(0, 1f, 30f), Mathf.Max(1f, ClassStats.Get(from, "herald.voice_draw"))));
                    break;
                }
                case Act.Rally:
                    // Argument order is radius, speed, grip, guard, duration, stun, lure.
                    var rr = ArgAt(0, 1f, 25f); var rBuff = ArgAt(1, 0f, 60f); var rGrip = ArgAt(2, 0f, 80f); var rGuard = ArgAt(3, 0f, 40f);
                    var rDur = ArgAt(4, 0f, 20f); var rStun = ArgAt(5, 0f, 4f); var rLure = ArgAt(6, 0f, 25f);
                    foreach (var eh in Game.LivingEnemies())
                        if ((eh.transform.position - pos).sqrMagnitude <= rr * rr && rStun > 0f) Game.StunEnemy(eh, rStun);
                    // The lure reaches farther than the rally itself: rr + rLure.
                    if (rLure > 0f) Investigate(pos, rr + rLure);
                    // Every living player in range gets the buff, the sender included.
                    foreach (var p in Game.Players())
                        if (p != null && Game.IsAlive(p) && (p.transform.position - pos).sqrMagnitude <= rr * rr)
                            Net.SendAllyBuff(p, new AllyBuff { Speed = rBuff, Grip = rGrip, Guard = rGuard, Duration = rDur, Source = "Rally Cry" });
                    break;
                case Act.Reboot:
                    Reboot(from, pos, ArgAt(0, 1f, 40f), ArgAt(1, 0f, 100f), ArgAt(2, 0f, 1f) > 0.5f);
                    break;
                case Act.CartDrive:
                    DiagLog("host: got CartDrive from " + Game.Get<string>(from, "playerName", "?"));
                    StartDrive(from, pos, ArgAt(0, 1f, 20f), ArgAt(1, 1f, 120f), ArgAt(2, 0.5f, 3f), ArgAt(3, 0f, 1f) > 0.5f);
                    break;
                case Act.ZeroG:
                    // End is an absolute time, and Pull is a flag sent as a float. TickFields and
                    // PullFields act on the field afterwards.
                    var f = new Field { Pos = pos, Radius = ArgAt(0, 1f, 15f), End = Time.time + ArgAt(1, 0.5f, 20f), Vuln = ArgAt(2, 0f, 50f), Pull = ArgAt(3, 0f, 1f) > 0.5f };
                    _fields.Add(f);
                    // Effects are sent the remaining seconds, not the absolute end time.
                    Net.SendFx(Fx.ZeroG, pos, f.Radius, f.End - Time.time);
                    break;
                case Act.Beacon:
                {
                    var b = new Beacon { Pos = pos, Radius = ArgAt(0, 1f, 40f), End = Time.time + ArgAt(1, 0.5f, 30f), Bang = ArgAt(2, 0f, 4f) };
                    // The double_act bonuses are added after the clamps, so they can go past 30
                    // seconds and 40 units.
                    if (Synergies.Has(from, "double_act")) { b.End += Synergies.V("double_act"); b.Radius += Synergies.V2("double_act"); }
                    b.Sheep = Synergies.Has(from, "lost_sheep");
                    b.Owner = Game.ActorNumber(from);
                    _beacons.Add(b);
                    // A second, weaker lure offset to the side of the caster's facing.
                    var alt = Mathf.Clamp(ClassStats.Get(from, "trickster.alt_double"), 0f, 10f);
                    if (alt > 0f)
                    {
                        // Facing is flattened. If it is almost vertical, world forward is used, so
                        // the offset is never zero or tilted.
                        var fwd = from.transform.forward; fwd.y = 0f;
                        // Cross(up, forward) is the caster's right. For example, facing +z with
                        // alt 4 puts the lure 4 units along +x.
                        var side = Vector3.Cross(Vector3.up, fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward);
                        var alt2 = pos + side * alt;
                        // Snaps to the navmesh within 3 units; if no point is found, the raw
                        // offset is kept.
                        if (NavMesh.SamplePosition(alt2, out var abMesh, 3f, NavMesh.AllAreas)) alt2 = abMesh.position;
                        // The extra lure has 60% of the radius and the same end time, with no Bang
                        // and no Sheep.
                        _beacons.Add(new Beacon { Pos = alt2, Radius = b.Radius * 0.6f, End = b.End, Owner = b.Owner });
                        Net.SendFx(Fx.Beacon, alt2, 0.9f, b.End - Time.time);
                    }
                    Net.SendFx(Fx.Beacon, pos, 1.2f, b.End - Time.time);
                    break;
                }
                case Act.Breach:
                {
                    // Damage is rounded to whole points. At is the detonation time, 0.5 to 3
                    // seconds ahead.
                    var c = new Charge { Pos = pos, Radius = ArgAt(0, 1f, 12f), Damage = Mathf.RoundToInt(ArgAt(1, 0f, 200f)), Stun = ArgAt(2, 0f, 10f),
                        At = Time.time + ArgAt(3, 0.5f, 3f), Owner = Game.ActorNumber(from) };
                    _charges.Add(c);
                    Net.SendFx(Fx.Breach, pos, c.Radius, c.At - Time.time);
                    break;
                }
                case Act.Resupply:
                    Resupply(from, pos, ArgAt(0, 1f, 25f), ArgAt(1, 0f, 100f));
                    break;
                case Act.Bet:
                    PlaceBet(from, viewId);
                    break;
                case Act.HandOff:
                    // Index -1 is the lowest allowed value after rounding; the second argument is
                    // clamped to 1..12.
                    HandOff(from, viewId, Mathf.RoundToInt(ArgAt(0, -1f, 999f)), ArgAt(1, 1f, 12f));
                    break;
            }
        }

        // --- host simulation -----------------------------------------------------
        void Update()
        {
            // Guard.On gates the whole tick, and an exception goes to Guard.Fail instead of
            // Unity's loop.
            if (!Guard.On("class host")) return;
            try { UpdateMain(); } catch (Exception e) { Guard.Fail("class host", e); }
        }

        void UpdateMain()
        {
            // Nothing runs, not even the shared effects, while a level is loading.
            if (Game.InLevel() && Game.IsLoading()) return;
            // Everything up to the host check runs on every client.
            ClassFx.Tick();                                // effects every client sees, host or not
            try { ThirdWaveFx.TickSound(); GunTuner.Tick(); OverclockWeapons.Tick(); HookFx.Tick(); HookDebugDraw.Tick(); }
            catch (Exception e) { Game.WarnOnce("Class effects: " + e.GetBaseException().Message); }
            TickClientCartLog();
            if (Guard.On("synergies")) try { Synergies.Tick(); } catch (Exception e) { Guard.Fail("synergies", e); }
            // From here on only the host acts, and only inside a level.
            if (!Host || !Game.InLevel()) return;
            var now = Time.time;
            if (now < _nextTick) return;
            // The host simulation runs at most ten times a second.
            _nextTick = now + 0.1f;
            // RefreshScene limits itself to once every 2 seconds.
            RefreshScene();
            var players = Game.Players();
            // Holding is tracked first, so the ticks below see this tick's _held.
            TrackHolding(players);
            TickFields(now);
            TickBeacons(now);
            TickCharges(now);
            TickPlayerSpeeds(players, now);
            TickTeamHealth(players, now);
            TickPilots(now);
            foreach (var cart in _carts)
            {
                if (cart == null) continue;
                var puller = CartPuller(cart, out _);
                if (puller == null) continue;
                var rb = cart.GetComponent<Rigidbody>();
                // Ram checks run only for carts that have a puller and move faster than 1 unit per
                // second (squared speed above 1).
                if (rb != null && rb.linearVelocity.sqrMagnitude > 1f) RamCheck(cart, puller);
            }
            TickFloaters(now);
            TickThrown(now);
            if (Guard.On("perk host")) try { TickPerks(players, now); } catch (Exception e) { Guard.Fail("perk host", e); }
            TickBets(now);
            // Runs from the end so that removals don't skip entries.
            for (var i = _zones.Count - 1; i >= 0; i--) if (now >= _zones[i].End) _zones.RemoveAt(i);
            TickBatteries(players);
            TickThirdWave(players, now);
            if (now >= _nextSlow)
            {
                // Slower work runs about once a second.
                _nextSlow = now + 1f;
                TickFalseSteps(players, now);
                TickCartFollowTargets(players);
                TickAbilityStates(players);
                // The local player is skipped here.
                foreach (var p in players) if (p != null && p != Game.LocalPlayer()) ApplyGrabThrow(Game.ActorNumber(p));
            }
        }

        // --- host physics ---------------------------------------------------------
        void FixedUpdate()
        {
            // Physics runs only on the host, once the level is ready, and only while its guard is
            // on.
            if (!Host || !Game.LevelReady() || !Guard.On("class host physics")) return;
            try { FixedMain(); }
            catch (Exception e) { Guard.Fail("class host physics", e); }
        }

        void FixedMain()
        {
            // Cart speed scaling, pilot driving and field pulls run in this order every physics
            // step.
            ScaleCartSpeed();
            DrivePilots();
            PullFields();
        }

        static PhysGrabObject HeldBy(PlayerAvatar p)
        {
            // Reads the grabber's private state by name with defaults, so a missing grabber or a
            // false grabbed flag gives null.
            var pgr = p.physGrabber;
            if (pgr == null || !Game.Get<bool>(pgr, "grabbed", false)) return null;
            return Game.Get<PhysGrabObject>(pgr, "grabbedPhysGrabObject", null);
        }

        private void TrackHolding(List<PlayerAvatar> players) {
            foreach (var p in players) {
                if (p == null) continue;
                int actor = Game.ActorNumber(p);
                string cls = ClassStats.ClassOf(p);
                var held = HeldBy(p);
                _held.TryGetValue(actor, out var prev);
                // Release is noticed when a player's held object changes, including a direct swap
                // to another object.
                if (prev != null && prev != held) OnReleased(p, cls, prev);
                // The perk grab hook runs only while _perkThrows has entries.
                if (held != null && held != prev && _perkThrows.Count > 0) PerkOnGrabbed(p, held);
                bool fresh = held != prev;
                // Null is stored as well, so a later grab counts as fresh and an old object isn't
                // released again.
                _held[actor] = held;
                if (held == null) continue;
                AttrOnHolding(p, held, fresh);
                GearOnHolding(p, held, fresh);
                TeamPlay.HostHeld(held, actor);
                if (cls == "cartwright") {
                    var cart = held.GetComponent<PhysGrabCart>();
                    // Only a cartwright's grabbed cart is remembered, by actor number.
                    if (cart != null) _lastCart[actor] = cart;
                }
                if (cls == "physicist") {
                    float mass = Mathf.Clamp(ClassStats.Get(p, "physicist.held_mass"), 0f, 80f);
                    // Held mass drops by up to 80%, never below 0.1. For example, massOriginal 10
                    // with 30 gives 7. The override is reapplied on every 0.1-second tick while
                    // the object is held.
                    if (mass > 0f && held.rb != null) held.OverrideMass(Mathf.Max(0.1f, held.massOriginal * (1f - mass / 100f)), 0.25f);
                    float drag = ClassStats.Get(p, "physicist.held_drag");
                    // Angular drag is set to 1 + drag/10, so a drag of 20 gives 3.
                    if (drag > 0f) held.OverrideAngularDrag(1f + drag / 10f, 0.25f);
                }
                float setMass = Mathf.Clamp(ClassStats.Get(p, "set.held_mass"), 0f, 60f);
                // This set bonus affects only valuables and is capped at 60%.
                if (setMass > 0f && held.rb != null && held.GetComponent<ValuableObject>() != null)
                    held.OverrideMass(Mathf.Max(0.1f, held.massOriginal * (1f - setMass / 100f)), 0.25f);
                // Featherweight applies only to haulers and is capped at 50%.
                if (cls == "hauler" && Synergies.Has(p, "featherweight") && held.rb != null)
                    held.OverrideMass(Mathf.Max(0.1f, held.massOriginal * (1f - Mathf.Clamp(Synergies.V("featherweight"), 0f, 50f) / 100f)), 0.25f);
                // Any undertaker with head_guard above zero makes a held death head
                // indestructible, renewed on each tick.
                if (cls == "undertaker" && ClassStats.Get(p, "undertaker.head_guard") > 0f
                    && held.GetComponent<PlayerDeathHead>() != null)
                    held.OverrideIndestructible(0.25f);
            }
        }
    }
}
