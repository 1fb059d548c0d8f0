/*
 * Measures each player's horizontal speed and recent sprint from position samples, and uses them
 * to drive host-controlled carts along nav-mesh paths, one physics step at a time.
 * TickPlayerSpeeds fills _movers, which PlayerSpeed, PlayerVel and SprintRef read. DrivePilots
 * reads each Pilot's path, index, speed limit and nudge, then sets the rigidbody's velocity and
 * turn rate and pulls cargo along with it. Halt, ReleaseBrakes and RestorePhysics swap the wheel
 * collider materials around driving. NoteSafe records ground that FallFailsafe teleports a fallen
 * cart and its load back to. The Probe methods run only when the doorway report or debug drawing
 * is on; they track passages through narrow openings in _passing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoRPG
{
    partial class ClassHost
    {
        /// <summary>
        /// Keyed by actor number. A player's first sighting only seeds an entry. After that, each
        /// measurement needs samples at least 0.05 s apart. For example, 0.6 m of horizontal travel
        /// over 0.1 s gives raw 6 m/s, and a smoothed Speed of 4 becomes 5.
        /// </summary>
        private void TickPlayerSpeeds(List<PlayerAvatar> players, float now)
        {
            foreach (var p in players)
            {
                if (p == null) continue;
                int actor = Game.ActorNumber(p);
                var at = p.transform.position;

                // Peak starts at the configured sprint speed, so SprintRef returns the plain
                // configured value until real sprints are seen.
                if (!_movers.TryGetValue(actor, out var m))
                {
                    _movers[actor] = new Mover { Pos = at, At = now, Peak = Plugin.Cfg.CartSprintSpeed.Value };
                    continue;
                }
                float dt = now - m.At;
                // The old sample is kept untouched, so several short frames add up into one
                // measurement.
                if (dt < 0.05f) continue;

                var delta = at - m.Pos;
                // The sample is replaced before the rejection checks below, so a rejected jump is
                // not carried into the next measurement.
                m.Pos = at;
                m.At = now;
                // REPO moves players by teleport sometimes; a huge single-frame jump is not a sprint.
                if (dt > 0.5f || Mathf.Abs(delta.y) / dt > 2.5f) continue;
                delta.y = 0f;
                float raw = delta.magnitude / dt;
                // A horizontal speed above 15 m/s is discarded as a position jump rather than
                // running.
                if (raw > 15f) continue;

                // Each accepted sample moves the average halfway, so one outlier only shifts it by
                // half its difference.
                m.Speed = Mathf.Lerp(m.Speed, raw, 0.5f);
                m.Vel = Vector3.Lerp(m.Vel, delta / dt, 0.5f);
                // Peak decays slowly toward the configured sprint speed and never drops below the
                // measured speed (capped at 1.8x the configured sprint speed).
                float base_ = Plugin.Cfg.CartSprintSpeed.Value;
                // With a sprint speed of 6 and dt 0.1: a Peak of 8 decays to 7.995. A measured
                // Speed of 12 lifts Peak only to the cap of 10.8.
                m.Peak = Mathf.Max(Mathf.MoveTowards(m.Peak, base_, 0.05f * dt), Mathf.Min(m.Speed, base_ * 1.8f));
            }

            // Throttled to one line every 2 seconds through _moverLogAt.
            if (Plugin.Cfg.CartSpeedLog.Value && now >= _moverLogAt)
            {
                _moverLogAt = now + 2f;
                var parts = new List<string>();
                foreach (var p in players)
                {
                    if (p == null || !_movers.TryGetValue(Game.ActorNumber(p), out var m)) continue;
                    parts.Add($"{Game.Get<string>(p, "playerName", "?")} {m.Speed:0.0} m/s (sprint seen {m.Peak:0.0})");
                }
                Plugin.Log.LogInfo("[cart speed] players: " + string.Join(", ", parts));
            }
        }

        /// <summary>
        /// Players who have never been sampled read as standing still.
        /// </summary>
        private float PlayerSpeed(PlayerAvatar p) => _movers.TryGetValue(Game.ActorNumber(p), out var m) ? m.Speed : 0f;
        private Vector3 PlayerVel(PlayerAvatar p) => _movers.TryGetValue(Game.ActorNumber(p), out var m) ? m.Vel : Vector3.zero;

        // The player's recent sprint, clamped so one odd frame can't make the cart chase or creep.
        private float SprintRef(PlayerAvatar p)
        {
            float baseSpeed = Plugin.Cfg.CartSprintSpeed.Value;
            if (p == null || !_movers.TryGetValue(Game.ActorNumber(p), out var m)) return baseSpeed;
            // With a sprint speed of 6, the result always lies between 3.6 and 10.8.
            return Mathf.Clamp(m.Peak, baseSpeed * 0.6f, baseSpeed * 1.8f);
        }

        // Drop the current path point when the cart can head straight for the next one: close enough,
        // open on the nav mesh, not hugging a mesh edge, and clear for the cart's hull. Gate points stay.
        private void SmoothPath(Pilot pl, Vector3 pos)
        {
            // There must be a point after the current one. The final point is never skipped.
            if (pl.Index >= pl.Path.Length - 1) return;
            // The Gate array may be shorter than Path. Indices past its end count as not a gate.
            if ((pl.Index < pl.Gate.Length && pl.Gate[pl.Index]) ||
                (pl.Index + 1 < pl.Gate.Length && pl.Gate[pl.Index + 1])) return;
            var next = pl.Path[pl.Index + 1];
            // 225 is 15 m squared, measured in full 3D.
            if ((next - pos).sqrMagnitude > 225f) return;
            // Snaps the cart onto the nav mesh within 1.5 m. If the cart is off the mesh, the
            // point is kept.
            if (!NavMesh.SamplePosition(pos, out var here, 1.5f, NavMesh.AllAreas)) return;
            // NavMesh.Raycast returns true when the straight line hits a mesh boundary, so the
            // current point stays.
            if (NavMesh.Raycast(here.position, next, out _, NavMesh.AllAreas)) return;
            // Checks the edge nearest the midpoint of the shortcut. An edge closer than half the
            // cart width plus 0.3 m keeps the point.
            if (NavMesh.FindClosestEdge((here.position + next) * 0.5f, out var edge, NavMesh.AllAreas) &&
                edge.distance < pl.HalfWidth + 0.3f) return;
            // _leg is a shared two-point buffer, filled here only for the RouteClear check.
            _leg[0] = here.position;
            _leg[1] = next;
            if (!RouteClear(pl, _leg, pl.HalfWidth + FitMargin, pl.Height)) return;
            // Skips at most one point per call.
            pl.Index++;
        }

        /// <summary>
        /// Walks the path from Index in the horizontal plane, spending the look distance along each
        /// segment. For example, with look 2 and the next point 0.5 m away, 1.5 m remains. If the
        /// point after that is 3 m further, the aim lands halfway along that segment. As a side
        /// effect it stores LookAt, which the debug drawing uses.
        /// </summary>
        private Vector3 SteerDir(Pilot pl, Vector3 pos)
        {
            var cfg = Plugin.Cfg;
            float lookMin = Mathf.Clamp(cfg.CartLookMin.Value, 0.3f, 3f);
            // lookMax is clamped so it is never below lookMin.
            float lookMax = Mathf.Clamp(cfg.CartLookMax.Value, lookMin, 5f);
            // Speed scales the look-ahead. Joining a player (LineUp) uses the tight look-ahead instead.
            float look = pl.LineUp
                ? Mathf.Clamp(cfg.CartLookTight.Value, 0.2f, 2f)
                : Mathf.Clamp(lookMin + pl.CurSpeed * 0.25f, lookMin, lookMax);
            // Near a wall, the look-ahead drops to the tight value, but never below lookMin.
            if (pl.NearWall && !pl.LineUp)
                look = Mathf.Min(look, Mathf.Max(Mathf.Clamp(cfg.CartLookTight.Value, 0.2f, 2f), lookMin));
            // Horizontal distance everywhere, so steps and slopes don't shorten the look-ahead.
            var pos2 = new Vector3(pos.x, 0f, pos.z);
            for (int i = pl.Index; i < pl.Path.Length; i++)
            {
                var pt = new Vector3(pl.Path[i].x, 0f, pl.Path[i].z);
                float d = (pt - pos2).magnitude;
                // The last point is never consumed, so the final stretch always aims inside it or
                // at it.
                if (d < look && i != pl.Path.Length - 1) { look -= d; pos2 = pt; continue; }
                // Where the look distance falls *inside* this segment, not at its far end - otherwise the
                // looking point snaps from node to node and the cart is yanked between node directions.
                var aim = d > 0.0001f ? pos2 + (pt - pos2) * Mathf.Min(1f, look / d) : pt;
                // The looking point is kept at the cart's own height.
                pl.LookAt = new Vector3(aim.x, pos.y, aim.z);
                var flat = aim - new Vector3(pos.x, 0f, pos.z);
                // When the aim sits right on the cart, the cart keeps its current facing.
                return flat.sqrMagnitude > 0.0001f ? flat.normalized : pl.Cart.transform.forward;
            }
            // Reached only when Index is at or past the end of Path. That includes an empty path,
            // where the loop never runs.
            return FlatDir(pl, pos);        // already past the routed end - keep facing the way we took
        }

        // Just stop, and say why. Also used when there is nowhere to drive to at all.
        private void Halt(Pilot pl, string state)
        {
            // StoppedAt is only written on the change from moving to stopped, so repeated Halt
            // calls do not push it later.
            if (pl.Moving) pl.StoppedAt = Time.time;            // for the throttle in Tick
            pl.Moving = false;
            pl.CurSpeed = 0f;
            pl.Boost = 0f;
            pl.SpeedLimit = 0f;
            // Brakes come back before the state is reported. SendCartState sends nothing if the
            // state is unchanged.
            RestorePhysics(pl);
            SendCartState(pl, state);
        }

        // Drive each moving cart along its path by setting its rigidbody velocity directly.
        private void DrivePilots()
        {
            // Uses the fixed step length, so this method belongs in the physics update. Kinematic,
            // held, or stopped carts are left alone.
            float dt = Time.fixedDeltaTime;
            foreach (var kv in _pilots)
            {
                var pl = kv.Value;
                if (kv.Key == null || pl.Rb == null || !pl.Moving || pl.Rb.isKinematic) continue;
                // Someone is holding it: leave it to them.
                if (pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0) continue;
                var pos = pl.Cart.transform.position;

                Vector3 steer;
                float target;
                if (Time.time < pl.BackUntil)
                {
                    // Backing up to give a doorway or corner room.
                    steer = pl.BackDir;
                    // While backing up, the path, nudge and end-of-route braking are all ignored.
                    // The fixed 0.8 m/s still passes through the max-speed cap below.
                    target = 0.8f;
                }
                else
                {
                // With no path, the cart gets no velocity command at all and keeps whatever
                // physics gives it.
                if (pl.Path.Length == 0) continue;
                // 0.8 is a squared radius, about 0.89 m horizontally.
                while (pl.Index < pl.Path.Length - 1 &&
                    (new Vector3(pl.Path[pl.Index].x - pos.x, 0, pl.Path[pl.Index].z - pos.z)).sqrMagnitude < 0.8f)
                    pl.Index++;             // that point is under the cart - aim at the next one

                steer = SteerDir(pl, pos);
                // The sideways part of a nudge is a steering offset, ramped back to zero.
                if (Mathf.Abs(pl.Nudge) > 0.01f)
                    steer = (steer + Vector3.Cross(Vector3.up, steer) * pl.Nudge).normalized;
                // Fades at 1.5 per second, so a nudge of 0.5 is gone in a third of a second.
                pl.Nudge = Mathf.MoveTowards(pl.Nudge, 0f, 1.5f * dt);
                // Halt sets SpeedLimit to 0, which makes the target 0.
                target = pl.BaseSpeed * LoadFactor(pl) * pl.SpeedLimit;
                if (pl.Mode == PilotMode.Overdrive)     // slow down in time to stop at the end
                {
                    var toEnd = pl.Path[pl.Path.Length - 1] - pos; toEnd.y = 0;
                    // Caps speed so braking at Decel reaches 0.5 m/s at ArriveDist from the end.
                    // With a decel of 4 and 3 m left, the cap is sqrt(0.25 + 24), about 4.92 m/s.
                    target = Mathf.Min(target, Mathf.Sqrt(0.25f + 2f * Decel(pl) * Mathf.Max(0f, toEnd.magnitude - ArriveDist)));
                }
                }

                target = Mathf.Min(target, Plugin.Cfg.CartMaxSpeed.Value);
                // Speeding up uses Accel and slowing down uses Decel. The ramped value never
                // overshoots the target.
                pl.CurSpeed = Mathf.MoveTowards(pl.CurSpeed, target, (target > pl.CurSpeed ? Accel(pl) : Decel(pl)) * dt);

                var v = pl.Rb.linearVelocity;
                var flatV = new Vector3(v.x, 0, v.z);
                // Actual is the horizontal velocity projected on the heading. It is negative if
                // the cart slides backwards.
                pl.Actual = Vector3.Dot(flatV, steer);

                // A load that drags on the ground slows the cart below target. Close the gap with a
                // little more speed, up to 60% of the commanded speed plus 0.5 m/s.
                if (pl.SpeedLimit > 0.2f && Time.time >= pl.BackUntil && pl.CurSpeed > 0.5f)
                    pl.Boost = Mathf.Clamp(pl.Boost + (pl.CurSpeed - pl.Actual) * 4f * dt, 0f, 0.6f * pl.CurSpeed + 0.5f);
                else
                    pl.Boost = Mathf.MoveTowards(pl.Boost, 0f, 4f * dt);

                var want = steer * (pl.CurSpeed + pl.Boost);
                // Requested velocity change this step, and the rate it amounts to.
                var v0 = v;
                // Limits the change per step to (2·Accel + 15)·dt. With an accel of 3 and dt 0.02,
                // that is 0.42 m/s per step.
                var goal = Vector3.MoveTowards(flatV, want, (Accel(pl) * 2f + 15f) * dt);
                // LastDv only feeds the speed log and its force estimate.
                pl.LastDv = (goal - flatV).magnitude / dt;
                // Upward vertical speed is capped at 1.5 m/s. Falling speed passes through
                // unchanged.
                pl.Rb.linearVelocity = new Vector3(goal.x, Mathf.Min(v.y, 1.5f), goal.z);

                // Turn at a fixed rate toward the velocity just applied, not while backing up.
                if (goal.sqrMagnitude > 0.05f && Time.time >= pl.BackUntil)
                {
                    float yaw = Vector3.SignedAngle(pl.Cart.transform.forward, goal, Vector3.up);
                    // Angle in degrees, converted to radians and tripled, then limited to ±2.5
                    // rad/s. For example, 30° off gives about 1.57 rad/s. Pitch and roll spin are
                    // zeroed.
                    pl.Rb.angularVelocity = new Vector3(0f, Mathf.Clamp(yaw * Mathf.Deg2Rad * 3f, -2.5f, 2.5f), 0f);
                }

                // Carry the cargo along with the cart instead of leaving it on its old momentum.
                const float maxDrop = 6f;
                // Grip rises from 0.35 at 2 m/s or less to 0.6 at 7 m/s or more. At 4.5 m/s it is
                // 0.475.
                float loadGrip = Mathf.Lerp(0.35f, 0.6f, Mathf.InverseLerp(2f, 7f, goal.magnitude));
                foreach (var o in pl.Cargo)
                {
                    // Only loose, non-kinematic items inside the cart's box are pulled along.
                    if (o == null || o.rb == null || o.rb.isKinematic) continue;
                    if (o.playerGrabbing != null && o.playerGrabbing.Count > 0) continue;   // in hand - let it go
                    if (!InCartBox(pl, o)) continue;
                    var ov = o.rb.linearVelocity;
                    // Each step moves the item's horizontal velocity that fraction of the way
                    // toward the cart's.
                    var ovh = Vector3.Lerp(new Vector3(ov.x, 0, ov.z), new Vector3(goal.x, 0, goal.z), loadGrip);
                    // Gravity is the one thing the cargo should keep.
                    o.rb.linearVelocity = new Vector3(ovh.x, Mathf.Clamp(ov.y, -maxDrop, 0.8f), ovh.z);
                }

                // LogAt limits this to one line per cart every 0.5 s.
                if (Plugin.Cfg.CartSpeedLog.Value || Diag)
                {
                    if (Time.time >= pl.LogAt) LogPilot(pl, target, want.magnitude);
                }
            }
        }

        // Rigidbody drag under either property name (`linearDamping` or `drag`), looked up once by
        // reflection; -1 when it cannot be read.
        private static float Drag(Rigidbody rb)
        {
            // The lookup happens only once. If neither property exists, every call returns -1.
            if (!_dragLooked)
            {
                _dragLooked = true;
                _dragProp = typeof(Rigidbody).GetProperty("linearDamping") ??
                    typeof(Rigidbody).GetProperty("drag");
            }
            try
            {
                return _dragProp != null ? Convert.ToSingle(_dragProp.GetValue(rb)) : -1f;
            }
            catch { return -1f; }
        }

        private void LogPilot(Pilot pl, float want, float commanded)
        {
            pl.LogAt = Time.time + 0.5f;
            string surface = "?";           // the material on the cart's capsule colliders
            // The surface name comes from the first capsule collider only.
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (caps != null && caps.Count > 0 && caps[0] != null && caps[0].material != null)
                surface = caps[0].material.name.Replace(" (Instance)", "");
            // The force estimate uses only the cart body's mass, not the load.
            float totalMass = pl.Rb.mass;
            string sprint = pl.Mode == PilotMode.Follow && pl.Owner != null
                ? $"; Cartwright {pl.OwnerDist:0.0}m away at {PlayerSpeed(pl.Owner):0.0} m/s, sprint {SprintRef(pl.Owner):0.0}"
                : $"; sprint ref {SprintRef(pl.Owner):0.0}";
            Plugin.Log.LogInfo($"[cart speed] {pl.Mode} {pl.Cart.name}: target {pl.BaseSpeed:0.00} (top {pl.TopSpeed:0.00}) x load {LoadFactor(pl):0.00} x limit {pl.SpeedLimit:0.00}"
                + (pl.Slow != "" ? $" [{pl.Slow}]" : "")
                + $" = want {want:0.00}; ramped {pl.CurSpeed:0.00} + boost {pl.Boost:0.00} = sent {commanded:0.00}; "
                + $"actual {pl.Actual:0.00} m/s; dv {pl.LastDv:0.0} m/s2 (force ~{totalMass * pl.LastDv:0} N); "
                + $"accel {Accel(pl):0.0}/decel {Decel(pl):0.0}; "
                + $"cart mass {totalMass:0.#} + load {pl.LoadMass:0.#} ({pl.Cargo.Count} items); "
                + $"drag {Drag(pl.Rb):0.##}; wheels {surface}; brakes off {pl.BrakesOff}"
                + sprint
                + $"; path {pl.Index}/{pl.Path.Length}");
        }

        // Clients drive no carts; log how fast each cart is seen moving from here instead.
        private void TickClientCartLog()
        {
            // Runs only on non-host clients inside a level, at most every 0.5 s.
            if (!Plugin.Cfg.CartSpeedLog.Value || Host || !Game.InLevel() || Time.time < _clientLogAt) return;
            _clientLogAt = Time.time + 0.5f;
            RefreshScene();
            foreach (var cart in _carts)
            {
                if (cart == null) continue;
                var at = cart.transform.position;
                // A cart's first sighting only records a sample. Speeds of 0.3 m/s or less are not
                // logged.
                if (_seenCarts.TryGetValue(cart, out var seen) && Time.time - seen.Item2 > 0.01f)
                {
                    var delta = at - seen.Item1;
                    delta.y = 0f;
                    float speed = delta.magnitude / (Time.time - seen.Item2);
                    if (speed > 0.3f)
                        Plugin.Log.LogInfo($"[cart speed] client view: {cart.name} moving {speed:0.00} m/s");
                }
                _seenCarts[cart] = (at, Time.time);
            }
        }

        // Put the cart's slippery material on its wheel colliders so they don't brake against the drive.
        private void ReleaseBrakes(Pilot pl)
        {
            // The flag is set even when the materials cannot be found, so a failed swap is not
            // retried until RestorePhysics clears it.
            if (pl.BrakesOff) return;
            pl.BrakesOff = true;
            var slippery = Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialSlippery", null);
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (slippery == null || caps == null) return;
            foreach (var c in caps)
                if (c != null) c.material = slippery;
        }

        // Give the wheel colliders back the material that matches the cart's own state.
        private void RestorePhysics(Pilot pl)
        {
            // Without a rigidbody, the flag is left set.
            if (pl.Rb == null) return;
            if (!pl.BrakesOff) return;
            pl.BrakesOff = false;
            // The cart's state is compared by name, and a missing state counts as Locked. Locked
            // gets the normal material, Dragged the slightly slippery one, and any other state the
            // slippery one.
            string state = Game.Get<object>(pl.Cart, "currentState", null)?.ToString() ?? "Locked";
            var mat = state == "Locked" ? Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialNormal", null)
                : state == "Dragged" ? Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialALilSlippery", null)
                : Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialSlippery", null);
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (mat == null || caps == null) return;
            foreach (var c in caps)
                if (c != null) c.material = mat;
        }

        // Remember the last spot the cart stood on solid, navigable ground.
        private void NoteSafe(Pilot pl, Vector3 pos)
        {
            // Only counts when vertical speed is at most 1 m/s, nav mesh lies within 1 m, and
            // GroundY finds ground from 0.5 m up.
            if (Mathf.Abs(pl.Rb.linearVelocity.y) > 1f) return;
            if (!NavMesh.SamplePosition(pos, out var hit, 1f, NavMesh.AllAreas)) return;
            if (GroundY(pl, pos + Vector3.up * 0.5f, out _) == null) return;
            // Stores the nav-mesh point, not the cart's own position.
            pl.LastSafe = hit.position;
            pl.HasSafe = true;
        }

        // A cart that fell well below its last safe spot (or out of the level) is put back there with its load.
        private void FallFailsafe(Pilot pl, Vector3 pos, float now)
        {
            if (!pl.HasSafe) return;
            // With a safe spot at height 10, a cart at 3.5 falling at 3 m/s counts as fallen.
            // Anything below -60 counts regardless of speed.
            bool fell = (pos.y < pl.LastSafe.y - 6f && pl.Rb.linearVelocity.y < -2f) || pos.y < -60f;
            if (!fell) return;
            var to = pl.LastSafe + Vector3.up * 0.4f;
            // Item offsets are taken before any teleport, so the load keeps its layout around the
            // cart, raised 0.2 m.
            var load = new List<(PhysGrabObject obj, Vector3 offset)>();
            foreach (var o in pl.Cargo)
                if (o != null) load.Add((o, o.transform.position - pos));
            try
            {
                // Only the cart's yaw is kept; pitch and roll are reset.
                pl.Pgo?.Teleport(to, Quaternion.Euler(0f, pl.Cart.transform.eulerAngles.y, 0f));
                pl.Rb.linearVelocity = Vector3.zero;
                foreach (var (obj, offset) in load)
                {
                    obj.Teleport(to + offset + Vector3.up * 0.2f, obj.transform.rotation);
                    if (obj.rb != null) obj.rb.linearVelocity = Vector3.zero;
                }
            }
            catch (Exception e)
            {
                // The warning fires only once. Halt, the path reset and the notice still happen
                // after a failure.
                Game.WarnOnce("Cart recovery failed: " + e.GetBaseException().Message);
            }
            Halt(pl, "recovered");
            // Clearing the path and setting ResumeAt one second ahead keeps the cart still until a
            // new route is made.
            pl.Path = Array.Empty<Vector3>();
            pl.ResumeAt = now + 1f;
            if (pl.Owner != null)
                Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Your cart fell - brought it back with its load");
        }

        private void SendCartState(Pilot pl, string state)
        {
            // Repeats of the same state are dropped. SentState does not change when there is no
            // owner.
            if (state == pl.SentState || pl.Owner == null) return;
            pl.SentState = state;
            Net.SendNotice(pl.Owner, Notice.CartState, 0f, state);
        }

        // Guard value for an item riding in a moving driven cart: the owner's cart guard stat, at least 50
        // and at most 90; 0 for anything else.
        private float PilotGuard(PhysGrabObject obj)
        {
            // The first moving pilot carrying the item decides. A stat of 30 gives 50, and 120
            // gives 90.
            foreach (var kv in _pilots)
            {
                var pl = kv.Value;
                if (pl.Moving && pl.Cargo.Contains(obj))
                {
                    float guard = pl.Owner != null ? ClassStats.Get(pl.Owner, "cartwright.cart_guard") : 0f;
                    return Mathf.Clamp(Mathf.Max(guard, 50f), 0f, 90f);
                }
            }
            return 0f;
        }

        private static bool ProbeOn => Plugin.Cfg.CartDoorwayReport.Value || Plugin.Cfg.CartDebugDraw.Value;

        private static string LevelName()
        {
            try
            {
                // Any exception, or a missing level, gives "?".
                return (Game.Get<object>(RunManager.instance, "levelCurrent", null) as UnityEngine.Object)?.name?.Replace("Level - ", "") ?? "?";
            }
            catch { return "?"; }
        }

        // Groups a stop reason into the category used in the doorway report.
        private static string Category(string why)
        {
            // The checks run in order. For example, "stuck, too tight" maps to clearance, not
            // stuck detection, because the clearance check comes first.
            if (why.StartsWith("no floor") || why.StartsWith("too steep") || why.StartsWith("step") || why.StartsWith("drop"))
                return "edge check";
            if (why.StartsWith("blocked by")) return "obstacle";
            if (why.StartsWith("waiting")) return "waiting for someone";
            if (why.Contains("too tight") || why.StartsWith("Load too big")) return "clearance";
            if (why.StartsWith("No safe route") || why.StartsWith("no route")) return "route failure";
            if (why.StartsWith("stuck") || why.StartsWith("no progress")) return "stuck detection";
            return "other";
        }

        // Tracks the cart through narrow openings (ahead of it or where it stands) and reports each
        // passage; with debug drawing on, also marks the looking point, heading, side walls and hull width.
        private void ProbeTick(Pilot pl, Vector3 pos, Vector3 dir, float now)
        {
            // Turning both options off drops any open passage without reporting it.
            if (!ProbeOn) { _passing.Remove(pl); return; }
            const float cap = 2.5f;
            float cartW = 2f * pl.HalfWidth;
            // A 1.0 m wide cart treats any opening under 2.2 m as narrow.
            float needW = cartW + 1.2f;                  // 60 cm to either wall
            var fwd = pos + dir * (pl.HalfLength + 0.2f);
            float gapF = Gap(pl, fwd, dir, cap, out float lF, out float rF);
            // Where the cart sits is measured too.
            float gapH = Gap(pl, pos, dir, cap, out float lH, out float rH);
            bool atCart = gapH < needW, ahead = gapF < needW;
            // The gap is the smaller of the narrow measurements. It stays at float.MaxValue only
            // when neither is narrow.
            float gap = Mathf.Min(atCart ? gapH : float.MaxValue, ahead ? gapF : float.MaxValue);

            if (Plugin.Cfg.CartDebugDraw.Value)
            {
                var lift = Vector3.up * 0.3f;
                // The magenta post marks the looking point chosen by SteerDir.
                VizMark(pl, pl.LookAt + Vector3.up * 0.05f, pl.LookAt + Vector3.up * 1.2f, Color.magenta);
                // Heading, with any nudge applied.
                var wantDir = dir;
                if (Mathf.Abs(pl.Nudge) > 0.01f)
                    wantDir = (dir + Vector3.Cross(Vector3.up, dir) * pl.Nudge).normalized;
                VizMark(pl, pos + lift, pos + lift + wantDir * 1.6f, Color.white);
                var cross = Vector3.Cross(Vector3.up, dir);
                // Wall rays are solid while the front is narrow and faded otherwise.
                if (lF < cap) VizMark(pl, fwd + Vector3.up * 0.35f, fwd + Vector3.up * 0.35f - cross * lF, ahead ? new Color(0.3f, 0.5f, 1f) : new Color(0.3f, 0.5f, 1f, 0.35f));
                if (rF < cap) VizMark(pl, fwd + Vector3.up * 0.35f, fwd + Vector3.up * 0.35f + cross * rF, ahead ? new Color(0.3f, 0.5f, 1f) : new Color(0.3f, 0.5f, 1f, 0.35f));
                // The hull width across the front of the cart.
                float half = pl.HalfWidth + FitMargin;
                var hc = pos + dir * pl.HalfLength + Vector3.up * 0.15f;
                VizMark(pl, hc - cross * half, hc + cross * half, new Color(1f, 0.6f, 0f));
                // The text is shared across all carts and refreshed at most every 0.2 s, so
                // whichever cart draws first after that interval fills it.
                if (now >= _debugLinesAt)
                {
                    DebugText(pl, gap, cartW);
                }
            }

            _passing.TryGetValue(pl, out var ps);
            // A gap of more than 2 s between ticks closes the open passage before anything else.
            if (ps != null && now - ps.LastTick > 2f)
            {
                EndPassage(pl, "interrupted", "stopped driving");              // resumed after a gap - the doorway moment is over
                ps = null;
            }
            if (ps != null)
            {
                // Each tick adds at most 0.2 s, so pauses do not inflate the passage time.
                ps.Seconds += Mathf.Min(0.2f, now - ps.LastTick);
                ps.LastTick = now;
            }

            if (ahead || atCart)
            {
                _wideTicks[pl] = 0;
                if (ps == null)
                {
                    // The passage records the cart's state and speed at the moment it entered the
                    // opening.
                    _passing[pl] = ps = new Passage {
                        Level = LevelName(),
                        Mode = pl.State == CartSt.Overdrive ? "overdrive" : "follow",
                        Loaded = pl.Cargo.Count > 0,
                        LoadMass = pl.LoadMass,
                        CartW = cartW,
                        EmptyW = 2f * pl.EmptyHalfWidth,
                        Start = now, LastTick = now, SpeedIn = pl.CurSpeed,
                    };
                }
                ps.MinGap = Mathf.Min(ps.MinGap, gap);
                ps.CartW = Mathf.Max(ps.CartW, cartW);
                ps.LastNarrow = now;
                // Seconds only counts driving ticks, so waiting elsewhere does not hit this limit.
                if (ps.Seconds > 20f)
                    EndPassage(pl, "failed", "20s of driving without getting through");
                return;
            }

            if (ps == null) return;
            // Three wide ticks in a row close the passage. The outcome is "stopped" if any stops
            // happened, else "grazed" if any contacts, else "clean".
            int wide = (_wideTicks.TryGetValue(pl, out int w0) ? w0 : 0) + 1;
            _wideTicks[pl] = wide;                                              // debounce: a pop can clip the near ray for a frame
            if (wide >= 3)
                EndPassage(pl, ps.Stops > 0 ? "stopped" : ps.Contacts > 0 ? "grazed" : "clean", "");
        }

        // Width between the side walls at a point, or float.MaxValue when either wall is beyond `cap`.
        private float Gap(Pilot pl, Vector3 at, Vector3 fwd, float cap, out float l, out float r)
        {
            SideWalls(pl, at, fwd, cap, out l, out r);
            // When either wall is past cap, the point counts as open ground.
            return l < cap && r < cap ? l + r : float.MaxValue;
        }

        private void DebugText(Pilot pl, float gap, float cartW)
        {
            _debugLinesAt = Time.time + 0.2f;
            // DebugLinesAt stamps when the lines were written, separate from the private refresh
            // timer.
            DebugLinesAt = Time.time;
            DebugLines.Clear();
            DebugLines.Add($"CART {pl.Cart.name}  {pl.State}  {pl.CurSpeed:0.0} m/s (want {pl.BaseSpeed * pl.SpeedLimit:0.0})  route {pl.Index}/{pl.Path.Length}");
            DebugLines.Add($"width {cartW:0.00}m (empty {2f * pl.EmptyHalfWidth:0.00})  height {pl.Height:0.00}  load {pl.LoadMass:0}  nudge {pl.Nudge:+0.00;-0.00}  line-up {pl.LineUp}");
            // Clearance is negative when the opening is narrower than the cart.
            DebugLines.Add(gap < float.MaxValue ? $"OPENING {gap:0.00}m  clearance {(gap - cartW):+0.00;-0.00}m" : "open ground");
            if (pl.Slow != "") DebugLines.Add("slowed: " + pl.Slow);
            if (pl.StopWhy != "") DebugLines.Add("STOP: " + Category(pl.StopWhy) + " - " + pl.StopWhy);
            if (_passing.TryGetValue(pl, out var ps))
                DebugLines.Add($"passage: {ps.Seconds:0.0}s  stops {ps.Stops}  grazes {ps.Contacts}  back-ups {ps.Backups}");
        }

        // One stop, logged with its reason and counted against the current passage.
        private void ProbeStop(Pilot pl, string why)
        {
            // Stops with an empty reason are not counted or logged.
            if (!ProbeOn || why == "") return;
            string cat = Category(why);
            _passing.TryGetValue(pl, out var ps);
            if (ps != null)
            {
                // Waiting for someone is counted apart and is not treated as a stop.
                if (cat == "waiting for someone") ps.Waits++; else { ps.Stops++; ps.Reasons.Add(cat); }
            }
            // The detail reports the narrowest opening seen in the current passage, not just the
            // one at this moment.
            var detail = ps != null && ps.MinGap < float.MaxValue
                ? $"opening {ps.MinGap:0.00}m vs cart {2f * pl.HalfWidth:0.00}m (clearance {(ps.MinGap - 2f * pl.HalfWidth):+0.00;-0.00}m)"
                : $"open ground, cart {2f * pl.HalfWidth:0.00}m";
            Plugin.Log.LogInfo("[cart doorway] stop (" + cat + "): " + why + " | " + detail +
                $" | {(pl.State == CartSt.Overdrive ? "overdrive" : "follow")}, {(pl.Cargo.Count > 0 ? $"loaded ({pl.LoadMass:0})" : "empty")}, {LevelName()}");
        }

        private void ProbeContact(Pilot pl)
        {
            // Only counted when a passage is open.
            if (_passing.TryGetValue(pl, out var ps)) ps.Contacts++;
        }
        private void ProbeBackup(Pilot pl)
        {
            if (!ProbeOn) return;
            // A back-up counts as a stop too, under stuck detection. The log line is written even
            // with no passage open.
            if (_passing.TryGetValue(pl, out var ps)) { ps.Backups++; ps.Stops++; ps.Reasons.Add("stuck detection"); }
            Plugin.Log.LogInfo($"[cart doorway] no progress: backing up and re-routing ({pl.Reroutes}/2)" +
                (ps != null ? $" in an opening {ps.MinGap:0.00}m wide (cart {2f * pl.HalfWidth:0.00}m)" : ""));
        }
        private void ProbeAbort(Pilot pl, string outcome, string why)
        {
            // Does nothing unless a passage is open, so repeated aborts are harmless.
            if (!_passing.ContainsKey(pl)) return;
            EndPassage(pl, outcome, why);
        }
    }
}
