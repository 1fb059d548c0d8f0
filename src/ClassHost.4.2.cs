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
        public static ClassHost Instance { get; private set; }

        static bool Host => Game.IsMaster();

        static int GrabMask
        {
            get
            {
                if (_grabMask != -1) return _grabMask;
                var mask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart");
                _grabMask = mask != 0 ? mask : -1;
                return _grabMask;
            }
        }

        void Awake() { Instance = this; }

        // --- scene scan ---------------------------------------------------------
        void RefreshScene()
        {
            if (Time.time < _nextScene) return;
            _nextScene = Time.time + 2f;
            try { _carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None); }
            catch { _carts = Array.Empty<PhysGrabCart>(); }
            try { _batteries = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None); }
            catch { _batteries = Array.Empty<ItemBattery>(); }
            try
            {
                var exts = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
                _extractions = new Transform[exts.Length];
                for (var i = 0; i < exts.Length; i++) _extractions[i] = exts[i].transform;
            }
            catch { _extractions = Array.Empty<Transform>(); }
        }

        public void OnLevelStart()
        {
            // Bets still running when the level changes are settled as lost now rather than left
            // waiting for their deadline.
            if (Host) for (var i = _bets.Count - 1; i >= 0; i--) SettleLost(_bets[i], "The level ended before your bet came in");
            _stateSent.Clear();
            ResetPilots();
            _fields.Clear(); _beacons.Clear(); _charges.Clear(); _floats.Clear(); _thrown.Clear(); _bets.Clear(); _zones.Clear();
            _held.Clear(); _lastCart.Clear(); _stepsAt.Clear(); _lureAt.Clear(); _ramAt.Clear(); _rebootHealth.Clear(); _lastCart.Clear();
            _nextScene = 0f;
            ThirdWaveLevelStart();
            PerkLevelStart();
            GearLevelStart();
            CursesLevelStart();
        }

        // --- incoming requests (host side) ---------------------------------------
        public void Handle(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            float A(int aa, float lo, float hi) => aa < a.Length ? Mathf.Clamp(a[aa], lo, hi) : lo;

            if (act == Act.CartFollow)
            {
                if (Host && from != null && ClassStats.ClassOf(from) == "cartwright")
                    SetCartFollow(from, a.Length > 0 && a[0] > 0.5f);
                return;
            }
            if (act == Act.CartRecharge)
            {
                if (Host && from != null) HostCartRecharge(from);
                return;
            }
            if (act == Act.CartWinch || act == Act.RecallCart)
            {
                if (Host && from != null && Game.InLevel() && Game.IsAlive(from))
                {
                    if (act == Act.CartWinch) HostCartWinch(from, viewId);
                    else HostRecallCart(from);
                }
                return;
            }

            // Research acts are handled on their own and stop here.
            if (act >= Act.Brace && act <= Act.Provoke)
            {
                if (Host && from != null)
                {
                    if (act <= Act.Pull) HandleResearchE(from, act, pos, a, viewId);
                    else if (act <= Act.Roil) HandleResearchX(from, act, pos, a, viewId);
                    else HandleResearchC(from, act, pos, a, viewId);
                }
                return;
            }

            // Curse acts are handled on their own.
            if (act == Act.CurseThorns || act == Act.CurseMartyr || act == Act.CurseNoise)
            {
                if (Host && from != null) HandleCurseAct(from, act, pos, a, viewId);
                return;
            }

            // Host-only: clients must never mutate enemies, objects, players or the level directly.
            if (!Host || from == null || !Game.InLevel())
            {
                DiagLog("host: ignored " + act + " (" + (!Host ? "not the host" : from == null ? "unknown player" : "not in a level") + ")");
                if (Host && from != null && act != Act.HandOff) Refuse(from, "");   // HandOff has its own reply
                return;
            }
            var cid = ClassStats.ClassOf(from);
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
            if (need != null && cid != need)
            {
                // A mimic may use any act but HandOff and Throw; DebugAnyClass lets the host's own player use any.
                if (!((cid == "mimic" && act != Act.HandOff && act != Act.Throw)
                    || (DebugAnyClass && from == Game.LocalPlayer())))
                {
                    DiagLog("host: ignored " + act + " from a " + cid);
                    if (act != Act.HandOff && act != Act.Throw) Refuse(from, "");
                    return;
                }
            }
            // Bet and HandOff are not distance-limited.
            if (act != Act.Bet && act != Act.HandOff
                && (from.transform.position - pos).sqrMagnitude > 40f * 40f)
            {
                DiagLog("host: ignored " + act + " - asked from too far away");
                Refuse(from, "");
                return;
            }
            try
            {
                if (HandleThirdWave(from, act, pos, a, viewId)) return;
            }
            finally { LocalTarget = null; }   // a client's target must never leak into the next request
            switch (act)
            {
                case Act.Investigate:
                {
                    var at = Synergies.Has(from, "chorus")
                             && (pos - from.transform.position).sqrMagnitude
                                <= (Synergies.V("chorus") + 3f) * (Synergies.V("chorus") + 3f)
                        ? pos : from.transform.position;
                    Investigate(at, Mathf.Min(A(0, 1f, 30f), Mathf.Max(1f, ClassStats.Get(from, "herald.voice_draw"))));
                    break;
                }
                case Act.Rally:
                    var rr = A(0, 1f, 25f); var rBuff = A(1, 0f, 60f); var rGrip = A(2, 0f, 80f); var rGuard = A(3, 0f, 40f);
                    var rDur = A(4, 0f, 20f); var rStun = A(5, 0f, 4f); var rLure = A(6, 0f, 25f);
                    foreach (var eh in Game.LivingEnemies())
                        if ((eh.transform.position - pos).sqrMagnitude <= rr * rr && rStun > 0f) Game.StunEnemy(eh, rStun);
                    if (rLure > 0f) Investigate(pos, rr + rLure);
                    foreach (var p in Game.Players())
                        if (p != null && Game.IsAlive(p) && (p.transform.position - pos).sqrMagnitude <= rr * rr)
                            Net.SendAllyBuff(p, new AllyBuff { Speed = rBuff, Grip = rGrip, Guard = rGuard, Duration = rDur, Source = "Rally Cry" });
                    break;
                case Act.Reboot:
                    Reboot(from, pos, A(0, 1f, 40f), A(1, 0f, 100f), A(2, 0f, 1f) > 0.5f);
                    break;
                case Act.CartDrive:
                    DiagLog("host: got CartDrive from " + Game.Get<string>(from, "playerName", "?"));
                    StartDrive(from, pos, A(0, 1f, 20f), A(1, 1f, 120f), A(2, 0.5f, 3f), A(3, 0f, 1f) > 0.5f);
                    break;
                case Act.ZeroG:
                    var f = new Field { Pos = pos, Radius = A(0, 1f, 15f), End = Time.time + A(1, 0.5f, 20f), Vuln = A(2, 0f, 50f), Pull = A(3, 0f, 1f) > 0.5f };
                    _fields.Add(f);
                    Net.SendFx(Fx.ZeroG, pos, f.Radius, f.End - Time.time);
                    break;
                case Act.Beacon:
                {
                    var b = new Beacon { Pos = pos, Radius = A(0, 1f, 40f), End = Time.time + A(1, 0.5f, 30f), Bang = A(2, 0f, 4f) };
                    if (Synergies.Has(from, "double_act")) { b.End += Synergies.V("double_act"); b.Radius += Synergies.V2("double_act"); }
                    b.Sheep = Synergies.Has(from, "lost_sheep");
                    b.Owner = Game.ActorNumber(from);
                    _beacons.Add(b);
                    // A second, weaker lure offset to the side of the caster's facing.
                    var alt = Mathf.Clamp(ClassStats.Get(from, "trickster.alt_double"), 0f, 10f);
                    if (alt > 0f)
                    {
                        var fwd = from.transform.forward; fwd.y = 0f;
                        var side = Vector3.Cross(Vector3.up, fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward);
                        var alt2 = pos + side * alt;
                        if (NavMesh.SamplePosition(alt2, out var abMesh, 3f, NavMesh.AllAreas)) alt2 = abMesh.position;
                        _beacons.Add(new Beacon { Pos = alt2, Radius = b.Radius * 0.6f, End = b.End, Owner = b.Owner });
                        Net.SendFx(Fx.Beacon, alt2, 0.9f, b.End - Time.time);
                    }
                    Net.SendFx(Fx.Beacon, pos, 1.2f, b.End - Time.time);
                    break;
                }
                case Act.Breach:
                {
                    var c = new Charge { Pos = pos, Radius = A(0, 1f, 12f), Damage = Mathf.RoundToInt(A(1, 0f, 200f)), Stun = A(2, 0f, 10f),
                        At = Time.time + A(3, 0.5f, 3f), Owner = Game.ActorNumber(from) };
                    _charges.Add(c);
                    Net.SendFx(Fx.Breach, pos, c.Radius, c.At - Time.time);
                    break;
                }
                case Act.Resupply:
                    Resupply(from, pos, A(0, 1f, 25f), A(1, 0f, 100f));
                    break;
                case Act.Bet:
                    PlaceBet(from, viewId);
                    break;
                case Act.HandOff:
                    HandOff(from, viewId, Mathf.RoundToInt(A(0, -1f, 999f)), A(1, 1f, 12f));
                    break;
            }
        }

        // --- host simulation -----------------------------------------------------
        void Update()
        {
            if (!Guard.On("class host")) return;
            try { UpdateMain(); } catch (Exception e) { Guard.Fail("class host", e); }
        }

        void UpdateMain()
        {
            if (Game.InLevel() && Game.IsLoading()) return;
            ClassFx.Tick();                                // effects every client sees, host or not
            try { ThirdWaveFx.TickSound(); GunTuner.Tick(); OverclockWeapons.Tick(); HookFx.Tick(); HookDebugDraw.Tick(); }
            catch (Exception e) { Game.WarnOnce("Class effects: " + e.GetBaseException().Message); }
            TickClientCartLog();
            if (Guard.On("synergies")) try { Synergies.Tick(); } catch (Exception e) { Guard.Fail("synergies", e); }
            if (!Host || !Game.InLevel()) return;
            var now = Time.time;
            if (now < _nextTick) return;
            _nextTick = now + 0.1f;
            RefreshScene();
            var players = Game.Players();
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
                if (rb != null && rb.linearVelocity.sqrMagnitude > 1f) RamCheck(cart, puller);
            }
            TickFloaters(now);
            TickThrown(now);
            if (Guard.On("perk host")) try { TickPerks(players, now); } catch (Exception e) { Guard.Fail("perk host", e); }
            TickBets(now);
            for (var i = _zones.Count - 1; i >= 0; i--) if (now >= _zones[i].End) _zones.RemoveAt(i);
            TickBatteries(players);
            TickThirdWave(players, now);
            if (now >= _nextSlow)
            {
                _nextSlow = now + 1f;
                TickFalseSteps(players, now);
                TickCartFollowTargets(players);
                TickAbilityStates(players);
                foreach (var p in players) if (p != null && p != Game.LocalPlayer()) ApplyGrabThrow(Game.ActorNumber(p));
            }
        }

        void TickClientCartLog()
        {
            if (!Plugin.Cfg.CartSpeedLog.Value || Host || !Game.InLevel() || Time.time < _clientLogAt) return;
            _clientLogAt = Time.time + 0.5f;
            RefreshScene();
            foreach (var cart in _carts)
            {
                if (cart == null) continue;
                var now = cart.transform.position;
                if (_seenCarts.TryGetValue(cart, out var before) && Time.time - before.At > 0.01f)
                {
                    var d = now - before.Pos; d.y = 0f;
                    var meters = d.magnitude / (Time.time - before.At);
                    if (meters > 0.3f) Plugin.Log.LogInfo($"[cart speed] client view: {cart.name} moving {meters:0.00} m/s");
                }
                _seenCarts[cart] = (now, Time.time);
            }
        }

        // --- cart driving ---------------------------------------------------------
        void DrivePilots()
        {
            var dt = Time.fixedDeltaTime;
            foreach (var pr in _pilots)
            {
                var pl = pr.Value;
                if (pr.Key == null || pl.Rb == null || !pl.Moving || pl.Rb.isKinematic) continue;
                if (pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0) continue;   // a player has hold of it
                var pos = pl.Cart.transform.position;
                Vector3 dir;
                float want;
                if (Time.time < pl.BackUntil)
                {
                    dir = pl.BackDir;
                    want = 0.8f;
                }
                else
                {
                    if (pl.Path.Length == 0) continue;
                    while (pl.Index < pl.Path.Length - 1
                           && new Vector3(pl.Path[pl.Index].x - pos.x, 0f, pl.Path[pl.Index].z - pos.z).sqrMagnitude < 0.8f)
                        pl.Index++;
                    dir = SteerDir(pl, pos);
                    if (Mathf.Abs(pl.Nudge) > 0.01f) dir = (dir + Vector3.Cross(Vector3.up, dir) * pl.Nudge).normalized;
                    pl.Nudge = Mathf.MoveTowards(pl.Nudge, 0f, 1.5f * dt);
                    want = pl.BaseSpeed * LoadFactor(pl) * pl.SpeedLimit;
                    if (pl.Mode == PilotMode.Overdrive)
                    {
                        // Ease off in time to stop at the end of the path.
                        var left = pl.Path[pl.Path.Length - 1] - pos; left.y = 0f;
                        want = Mathf.Min(want, Mathf.Sqrt(0.25f + 2f * Decel(pl) * Mathf.Max(0f, left.magnitude - ArriveDist)));
                    }
                }
                want = Mathf.Min(want, Plugin.Cfg.CartMaxSpeed.Value);
                pl.CurSpeed = Mathf.MoveTowards(pl.CurSpeed, want, (want > pl.CurSpeed ? Accel(pl) : Decel(pl)) * dt);
                var vel = pl.Rb.linearVelocity;
                var flat = new Vector3(vel.x, 0f, vel.z);
                var along = Vector3.Dot(flat, dir);
                pl.Actual = along;
                // Boost makes up for what friction and load take off the commanded speed.
                if (pl.SpeedLimit > 0.2f && Time.time >= pl.BackUntil && pl.CurSpeed > 0.5f)
                    pl.Boost = Mathf.Clamp(pl.Boost + (pl.CurSpeed - along) * 4f * dt, 0f, 0.6f * pl.CurSpeed + 0.5f);
                else
                    pl.Boost = Mathf.MoveTowards(pl.Boost, 0f, 4f * dt);
                var sent = dir * (pl.CurSpeed + pl.Boost);
                var next = Vector3.MoveTowards(flat, sent, (Accel(pl) * 2f + 15f) * dt);
                pl.LastDv = (next - flat).magnitude / dt;
                pl.Rb.linearVelocity = new Vector3(next.x, Mathf.Min(vel.y, 1.5f), next.z);
                if (next.sqrMagnitude > 0.05f && Time.time >= pl.BackUntil)
                {
                    var turn = Vector3.SignedAngle(pl.Cart.transform.forward, next, Vector3.up);
                    pl.Rb.angularVelocity = new Vector3(0f, Mathf.Clamp(turn * Mathf.Deg2Rad * 3f, -2.5f, 2.5f), 0f);
                }
                // Carry the loose load along with the cart.
                var carry = Mathf.Lerp(0.35f, 0.6f, Mathf.InverseLerp(2f, 7f, next.magnitude));
                foreach (var o in pl.Cargo)
                {
                    if (o == null || o.rb == null || o.rb.isKinematic) continue;
                    if (o.playerGrabbing != null && o.playerGrabbing.Count > 0) continue;
                    if (!InCartBox(pl, o)) continue;
                    var ov = o.rb.linearVelocity;
                    var ot = Vector3.Lerp(new Vector3(ov.x, 0f, ov.z), new Vector3(next.x, 0f, next.z), carry);
                    o.rb.linearVelocity = new Vector3(ot.x, Mathf.Clamp(ov.y, -6f, 0.8f), ot.z);
                }
                if ((Plugin.Cfg.CartSpeedLog.Value || Diag) && Time.time >= pl.LogAt) LogPilot(pl, want, sent.magnitude);
            }
        }

        static float Drag(Rigidbody rb)
        {
            if (!_dragLooked)
            {
                _dragLooked = true;
                _dragProp = typeof(Rigidbody).GetProperty("linearDamping") ?? typeof(Rigidbody).GetProperty("drag");
            }
            try { return _dragProp != null ? Convert.ToSingle(_dragProp.GetValue(rb)) : -1f; }
            catch { return -1f; }
        }

        void LogPilot(Pilot pl, float want, float commanded)
        {
            pl.LogAt = Time.time + 0.5f;
            var wheels = "?";
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (caps != null && caps.Count > 0 && caps[0] != null && caps[0].material != null)
                wheels = caps[0].material.name.Replace(" (Instance)", "");
            var mass = pl.Rb.mass;
            var slow = pl.Slow != "" ? " [" + pl.Slow + "]" : "";
            var owner = pl.Mode == default(PilotMode) && pl.Owner != null
                ? $"; Cartwright {pl.OwnerDist:0.0}m away at {PlayerSpeed(pl.Owner):0.0} m/s, sprint {SprintRef(pl.Owner):0.0}"
                : $"; sprint ref {SprintRef(pl.Owner):0.0}";
            Plugin.Log.LogInfo(
                $"[cart speed] {pl.Mode} {pl.Cart.name}: target {pl.BaseSpeed:0.00} (top {pl.Top:0.00}) x load {LoadFactor(pl):0.00} x limit {pl.SpeedLimit:0.00}"
                + $"{slow} = want {want:0.00}; ramped {pl.CurSpeed:0.00} + boost {pl.Boost:0.00} = sent {commanded:0.00}; "
                + $"actual {pl.Actual:0.00} m/s; dv {pl.LastDv:0.0} m/s2 (force ~{mass * pl.LastDv:0} N); accel {Accel(pl):0.0}/decel {Decel(pl):0.0}; "
                + $"cart mass {mass:0.#} + load {pl.LoadMass:0.#} ({pl.Cargo.Count} items); drag {Drag(pl.Rb):0.##}; wheels {wheels}; brakes off {pl.BrakesOff}"
                + owner
                + $"; path {pl.Index}/{pl.Path.Length}");
        }

        void ReleaseBrakes(Pilot pl)
        {
            if (pl.BrakesOff) return;
            pl.BrakesOff = true;
            var slip = Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialSlippery", null);
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (slip != null && caps != null) foreach (var c in caps) if (c != null) c.material = slip;
        }

        void RestorePhysics(Pilot pl)
        {
            if (pl.Rb == null) return;
            if (pl.BrakesOff)
            {
                pl.BrakesOff = false;
                var state = Game.Get<object>(pl.Cart, "currentState", null)?.ToString() ?? "Locked";
                PhysicsMaterial m = state == "Locked" ? Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialNormal", null)
                    : state == "Dragged" ? Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialALilSlippery", null)
                    : Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialSlippery", null);
                var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
                if (m != null && caps != null) foreach (var c in caps) if (c != null) c.material = m;
            }
        }

        // --- Drive safety: remember where the ground is, and save a car that slides off the world -------
        void NoteSafe(Pilot pl, Vector3 pos)
        {
            // Only genuinely grounded, level spots count - an edge or an in-air moment is never a respawn target.
            if (Mathf.Abs(pl.Rb.linearVelocity.y) > 1f) return;
            if (!NavMesh.SamplePosition(pos, out var nav, 1f, NavMesh.AllAreas)) return;   // not on walkable ground
            if (GroundY(pl, pos + Vector3.up * 0.5f, out _) == null) return;                // nothing under us: we are at an edge
            pl.LastSafe = nav.position;
            pl.HasSafe = true;
        }

        void FallFailsafe(Pilot pl, Vector3 pos, float now)
        {
            if (!pl.HasSafe) return;
            // Two ways to be "fallen": a quick drop (y well below the ground we had, while sinking), or
            // being far below the level.
            var fell = (pos.y < pl.LastSafe.y - 6f && pl.Rb.linearVelocity.y < -2f) || pos.y < -60f;
            if (!fell) return;
            var back = pl.LastSafe + Vector3.up * 0.4f;
            // Carry the load along: remember each item's offset from the cart and put it back the same way.
            var cargo = new List<(PhysGrabObject o, Vector3 off)>();
            foreach (var o in pl.Cargo) if (o != null) cargo.Add((o, o.transform.position - pos));
            try
            {
                pl.Pgo?.Teleport(back, Quaternion.Euler(0f, pl.Cart.transform.eulerAngles.y, 0f));
                pl.Rb.linearVelocity = Vector3.zero;
                foreach (var (o, off) in cargo)
                {
                    o.Teleport(back + off + Vector3.up * 0.2f, o.transform.rotation);
                    if (o.rb != null) o.rb.linearVelocity = Vector3.zero;
                }
            }
            catch (Exception e) { Game.WarnOnce("Cart recovery failed: " + e.GetBaseException().Message); }
            Halt(pl, "recovered");
            pl.Path = Array.Empty<Vector3>();
            pl.ResumeAt = now + 1f;
            if (pl.Owner != null) Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Your cart fell - brought it back with its load");
        }

        // --- Cartwright cart state: sent to the owner only when it changes ---
        void SendCartState(Pilot pl, string state)
        {
            if (state == pl.SentState || pl.Owner == null) return;
            pl.SentState = state;
            Net.SendNotice(pl.Owner, Notice.CartState, 0f, state);
        }

        /// <summary>Guard, in percent, for an object riding in the cargo of a moving pilot: the owner's
        /// cart guard, at least 50 and at most 90. Objects outside such cargo get 0.</summary>
        float PilotGuard(PhysGrabObject obj)
        {
            foreach (var pr in _pilots)
            {
                var pl = pr.Value;
                if (!pl.Moving || !pl.Cargo.Contains(obj)) continue;
                var guard = pl.Owner != null ? ClassStats.Get(pl.Owner, "cartwright.cart_guard") : 0f;
                return Mathf.Clamp(Mathf.Max(guard, 50f), 0f, 90f);
            }
            return 0f;
        }

        // --- host physics ---------------------------------------------------------
        void FixedUpdate()
        {
            if (!Host || !Game.LevelReady() || !Guard.On("class host physics")) return;
            try { FixedMain(); }
            catch (Exception e) { Guard.Fail("class host physics", e); }
        }

        void FixedMain()
        {
            ScaleCartSpeed();
            DrivePilots();
            PullFields();
        }

        static PhysGrabObject HeldBy(PlayerAvatar p)
        {
            var pgr = p.physGrabber;
            if (pgr == null || !Game.Get<bool>(pgr, "grabbed", false)) return null;
            return Game.Get<PhysGrabObject>(pgr, "grabbedPhysGrabObject", null);
        }
    }
}
