/*
 * Runs the host's cart pilots, one Pilot per driven cart, kept in _pilots. A pilot comes from a
 * Cartwright's follow link, refreshed on each TickCartFollowTargets, or from an Overdrive request
 * in StartDrive, which sends the nearest carts toward the closest open extraction point.
 * ComputeLoad measures each cart's footprint and cargo, and the route helpers refuse legs near
 * remembered edges and nudge corners off walls. SetState is the single place where state changes
 * and the per-state fields are cleared. EndOverdrive hands a cart back to a follower, and
 * StopPilot turns it back into an ordinary cart. Debug lines are redrawn per tick between VizBegin
 * and VizEnd, using a small pool of mark lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG
{
    // The host's side of the classes; this part holds the Cartwright's cart pilots.
    internal sealed partial class ClassHost : MonoBehaviour
    {
        // ===== Diagnostic pipeline

        private static bool Diag => Plugin.Cfg.AbilityDiagnostics.Value;
        private static void DiagLog(string msg) { if (Diag) Plugin.Log.LogInfo("[ability] " + msg); }

        // a route that passes a remembered ledge or step (seen at least twice, recently) is refused with the reason
        private string EdgeSpotOn(Pilot pl, Vector3[] path)
        {
            // keep is how many seconds a spot stays valid, clamped to 0..120. reach is the
            // horizontal distance from a leg at which a spot blocks it: the cart's half width plus
            // 0.4 m.
            float t = Time.time, keep = Mathf.Clamp(Plugin.Cfg.CartEdgeMemory.Value, 0f, 120f);
            float reach = pl.HalfWidth + 0.4f;
            foreach (var sp in pl.EdgeSpots)
            {
                if (sp.Count < 2 || t - sp.At > keep) continue;
                for (int k = 0; k < path.Length - 1; k++) // against the path as it is now: a new detour around an old brake no longer counts
                {
                    var pa = path[k]; var pb = path[k + 1];
                    // A spot more than 2 m above or below the lower end of the leg is taken as
                    // another floor. For a leg from y 0 to y 3 and a spot at y 2.5, the gap is
                    // 2.5, so the spot is skipped.
                    if (Mathf.Abs(sp.Pos.y - Mathf.Min(pa.y, pb.y)) > 2f) continue;
                    Vector2 seg = new Vector2(pb.x - pa.x, pb.z - pa.z);
                    Vector2 ap = new Vector2(sp.Pos.x - pa.x, sp.Pos.z - pa.z);
                    // u is the closest point on the leg as a fraction from pa, clamped to 0..1. A
                    // leg shorter than 1 cm counts as the point pa. Example: pa (0,0), pb (4,0),
                    // spot (1,0.5) gives u = 4/16 = 0.25, a closest point of (1,0) and a distance
                    // of 0.5. With a half width of 0.5, reach is 0.9, so the route is refused.
                    float u = seg.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector2.Dot(ap, seg) / seg.sqrMagnitude) : 0f;
                    if ((ap - seg * u).sqrMagnitude <= reach * reach)
                        return sp.Kind.StartsWith("too steep") || sp.Kind.StartsWith("step")
                            ? "No safe route (stairs or a steep slope on the way)" : "No safe route (a ledge on the way)";
                }
            }
            // An empty string means no recent spot lies near any leg.
            return "";
        }

        // a route point still right against a wall gets a little clearance, tangent to its own leg - only when that cannot lead
        // off the mesh or back across the wall and it is nowhere near the goal (the last point stays), and only a few cm (a
        // cart's edge skids along a wall as it is, and stopping short at a door would not be acceptable)
        private void KeepOffWalls(Pilot pl, Vector3[] corners)
        {
            // clr is the clearance wanted on each side: half width plus FitMargin plus 0.1 m.
            // ahead is how far WallDist is asked to look.
            float clr = pl.HalfWidth + FitMargin + 0.1f, ahead = clr + 1.5f;
            // The first and last corners never move, and a path of fewer than three points is left
            // as it is.
            for (int k = 1; k < corners.Length - 1; k++)
            {
                Vector3 cur = corners[k];
                for (int leg = 0; leg < 2; leg++)
                {
                    // The outgoing leg is checked first, then the incoming one. The second check
                    // starts from the point the first check may already have moved.
                    Vector3 dir = leg == 0 ? corners[k + 1] - corners[k] : corners[k] - corners[k - 1];
                    dir.y = 0f;
                    // A leg shorter than 0.1 m gives no usable direction.
                    if (dir.sqrMagnitude < 0.01f) continue;
                    // side is the horizontal right of the leg's direction (up crossed with
                    // forward), so l is measured to the left and r to the right.
                    Vector3 side = Vector3.Cross(Vector3.up, dir.normalized);
                    float l = WallDist(pl, cur, -side, ahead), r = WallDist(pl, cur, side, ahead);
                    // The point moves only when one side is too close and the other has room. The
                    // shift is the smaller of the shortfall and the spare room on the far side.
                    // Example: clr 0.8, l 0.5 and r 2.0 give a shift of min(0.3, 1.2) = 0.3 to the
                    // right.
                    if (l < clr && r > clr) cur += side * Mathf.Min(clr - l, r - clr);
                    else if (r < clr && l > clr) cur -= side * Mathf.Min(clr - r, l - clr);
                }
                // Shifts under 2 cm are dropped.
                if ((cur - corners[k]).sqrMagnitude < 0.0004f) continue;
                // The moved point is kept only if it snaps to the navmesh within 0.4 m and the
                // navmesh ray from the previous corner, possibly already moved, reaches it
                // unbroken. Otherwise the original corner stays.
                if (NavMesh.SamplePosition(cur, out var hit, 0.4f, NavMesh.AllAreas)
                    && !NavMesh.Raycast(corners[k - 1], hit.position, out _, NavMesh.AllAreas))
                    corners[k] = hit.position;
            }
        }

        // what the pilot currently thinks, for the class's WHY IT STOPPED display and the diagnostics
        private void StopWhy(Pilot pl, string why)
        {
            // A repeated reason does nothing, so ProbeStop and the log fire only on a change.
            if (why == pl.StopWhy) return;
            pl.StopWhy = why;
            ProbeStop(pl, why);
            // Setting an empty reason clears it silently. Only a non-empty reason is logged, and
            // only when one of the three debug options is on.
            if (why != "" && (Diag || Plugin.Cfg.CartSpeedLog.Value || Plugin.Cfg.CartDebugDraw.Value))
                Plugin.Log.LogInfo($"[cart stop] {pl.Cart.name} ({pl.State}): {why}");
        }

        /// <summary>
        /// The line is hidden and never saved, and it draws in world coordinates, so its parent's
        /// position is ignored. Every line shares one static material built on first use, with
        /// Unlit/Color as the fallback shader.
        /// </summary>
        private static LineRenderer NewLine(Transform parent, float width)
        {
            var go = new GameObject("line") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            _vizMat ??= new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            lr.material = _vizMat;
            lr.widthMultiplier = width;
            lr.useWorldSpace = true;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }
        private Viz VizFor(Pilot pl)
        {
            // A Viz whose Root was destroyed counts as missing and is rebuilt.
            if (_viz.TryGetValue(pl, out var v) && v.Root != null) return v;
            v = new Viz { Root = new GameObject("RepoRPG cart debug") { hideFlags = HideFlags.HideAndDontSave } };
            v.Foot = NewLine(v.Root.transform, 0.03f);
            v.Path = NewLine(v.Root.transform, 0.04f);
            _viz[pl] = v;
            return v;
        }
        // debug lines: the footprint rectangle, the planned path as drawn, and a segment per agent redirect for the tick
        private void VizBegin(Pilot pl, Vector3 pos)
        {
            // With drawing switched off, any lines this pilot still has are destroyed.
            if (!Plugin.Cfg.CartDebugDraw.Value) { VizClear(pl); return; }
            var v = VizFor(pl);
            // Used counts the marks drawn this tick. VizEnd hides the pooled marks above it, so
            // each tick's VizMark calls must sit between VizBegin and VizEnd.
            v.Used = 0;
            var t = pl.Cart.transform;
            // The footprint uses the flattened forward and right directions. The drawn width
            // includes FitMargin, and five points returning to the first close the rectangle, 5 cm
            // above the ground.
            var fwd = new Vector3(t.forward.x, 0, t.forward.z); var f = fwd.normalized; var s = Vector3.Cross(Vector3.up, f);
            float hw = pl.HalfWidth + FitMargin, hl = pl.HalfLength;
            var up = Vector3.up * 0.05f;
            v.Foot.positionCount = 5;
            v.Foot.SetPositions(new[] { pos + f * hl + s * hw + up, pos + f * hl - s * hw + up, pos - f * hl - s * hw + up, pos - f * hl + s * hw + up, pos + f * hl + s * hw + up });
            v.Foot.startColor = v.Foot.endColor = Color.cyan;
            // The path is redrawn every call, lifted 10 cm.
            v.Path.positionCount = pl.Path.Length;
            for (int k = 0; k < pl.Path.Length; k++)
                v.Path.SetPosition(k, pl.Path[k] + Vector3.up * 0.1f);
            v.Path.startColor = v.Path.endColor = Color.green;
            // Gate may be shorter than Path, so only indices present in both are checked.
            for (int k = 0; k < pl.Path.Length && k < pl.Gate.Length; k++)
                if (pl.Gate[k]) VizMark(pl, pl.Path[k], pl.Path[k] + Vector3.up * 0.8f, Color.yellow); // a narrow gate point, marked once now rather than once per tick
        }
        private void VizMark(Pilot pl, Vector3 a, Vector3 b, Color c)
        {
            if (!Plugin.Cfg.CartDebugDraw.Value) return;
            var v = VizFor(pl);
            if (v.Used >= v.Marks.Count)
            {
                // Past 40 pooled marks, further marks in the tick are dropped.
                if (v.Marks.Count >= 40) return; // a flapping route can make a lot of corrections in a few ticks
                v.Marks.Add(NewLine(v.Root.transform, 0.025f));
            }
            var lr = v.Marks[v.Used++];
            lr.enabled = true;
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startColor = lr.endColor = c;
        }
        private void VizEnd(Pilot pl)
        {
            // Unused marks are only disabled, not destroyed, so the next tick can reuse them.
            if (!_viz.TryGetValue(pl, out var v)) return;
            for (int k = v.Used; k < v.Marks.Count; k++)
                if (v.Marks[k] != null) v.Marks[k].enabled = false;
        }
        private void VizClear(Pilot pl)
        {
            if (_viz.TryGetValue(pl, out var v))
            {
                // Clearing a pilot's lines also calls ProbeForget for it. VizClearAll below does
                // not make that call.
                if (v.Root != null) Destroy(v.Root);
                _viz.Remove(pl);
                ProbeForget(pl);
            }
        }
        private void VizClearAll()
        {
            foreach (var v in _viz.Values) if (v.Root != null) Destroy(v.Root);
            _viz.Clear();
        }
        private void TickCartFollowTargets(List<PlayerAvatar> players)
        {
            // Follow pilots are added or reassigned first; the second pass then decides which
            // pilots are dropped. Both _followOff and _lastCart are keyed by actor number.
            foreach (var pl in players) 
            {
                if (pl == null || ClassStats.ClassOf(pl) != "cartwright" || ClassStats.Get(pl, "cartwright.follow") <= 0f) continue;
                if (_followOff.Contains(Game.ActorNumber(pl)) || !_lastCart.TryGetValue(Game.ActorNumber(pl), out var cart) || cart == null) continue;
                // A cart already piloted for someone else switches to this player and stops
                // waiting, unless it is in Overdrive.
                if (_pilots.TryGetValue(cart, out var existing))
                {
                    // an overdrive keeps its driver until it ends
                    if (existing.State != CartSt.Overdrive && existing.Owner != pl)  
                    { existing.Owner = pl; existing.AwaitOwner = false; CartLog(existing, "follow owner now " + Game.Get<string>(pl, "playerName", "?")); }
                }
                else if (NewPilot(cart, pl) is var np && np != null)
                { _pilots[cart] = np; CartLog(np, "follow on for " + Game.Get<string>(pl, "playerName", "?") + " (Idle until it needs to move)"); }
            }

            // Carts to drop are collected first, because StopPilot removes entries from _pilots,
            // which must not change while it is being enumerated.
            _pilotGone.Clear();
            foreach (var kv in _pilots)
            {
                var pl = kv.Value;
                // An Overdrive pilot is never dropped here; EndOverdrive decides what happens to
                // it.
                if (pl.State == CartSt.Overdrive) continue;
                // An owner who switched follow off gets BeginFollowOff instead of removal.
                if (pl.Owner != null && _followOff.Contains(Game.ActorNumber(pl.Owner))) { BeginFollowOff(pl); continue; }
                // A pilot is dropped when its owner is gone, has left the tick's players, is no
                // longer a Cartwright with follow, or now has a different last cart.
                if (pl.Owner == null || !players.Contains(pl.Owner) || ClassStats.ClassOf(pl.Owner) != "cartwright" || ClassStats.Get(pl.Owner, "cartwright.follow") <= 0f
                    || !_lastCart.TryGetValue(Game.ActorNumber(pl.Owner), out var owned) || owned != kv.Key) _pilotGone.Add(kv.Key);
            }
            // The empty final state is passed on to SendCartState.
            foreach (var c in _pilotGone) StopPilot(c, "");
        }

        private Pilot NewPilot(PhysGrabCart cart, PlayerAvatar owner)
        {
            // A cart without a Rigidbody gets no pilot, and callers skip the null. Progress
            // tracking starts from the cart's current position and time.
            var rb = cart.GetComponent<Rigidbody>();
            if (rb == null) return null;
            var pl = new Pilot { Cart = cart, Rb = rb, Pgo = cart.GetComponent<PhysGrabObject>(), Owner = owner };
            pl.ProgressPos = cart.transform.position; pl.ProgressAt = Time.time;
            ComputeLoad(pl);
            return pl;
        }

        private void ResetPilots()
        {
            foreach (var pl in _pilots.Values)
                if (pl.Cart != null && pl.Rb != null) { if (pl.State == CartSt.Overdrive) EndOverdrive(pl, "level changed"); RestorePhysics(pl); }
            _pilots.Clear();
            VizClearAll();
        }

        // Overdrive: the carts in range (or only the nearest one) head to the extraction point closest to each
        private void StartDrive(PlayerAvatar from, Vector3 pos, float radius, float seconds, float speedMult, bool convoy)
        {
            // RefreshScene runs first so that _carts and _extractions are current.
            RefreshScene();
            DiagLog($"host: Overdrive request from {Game.Get<string>(from, "playerName", "?")} - radius {radius:0.#}m, {seconds:0}s, speed x{speedMult:0.##}, convoy {convoy}, {_carts.Length} cart(s) in the level, {_extractions.Length} extraction point(s)");

            var inRange = new List<PhysGrabCart>();
            foreach (var c in _carts)
                if (c != null && (c.transform.position - pos).sqrMagnitude <= radius * radius) inRange.Add(c);
            if (inRange.Count == 0) { DiagLog("host: refused - no cart in range"); Refuse(from, "No cart nearby"); return; }
            // Carts are sorted nearest first. Without convoy, only the nearest is tried, so if it
            // is held the whole request is refused.
            inRange.Sort((a, b) => { float da = (a.transform.position - pos).sqrMagnitude, db = (b.transform.position - pos).sqrMagnitude; return da.CompareTo(db); });
            if (!convoy) inRange.RemoveRange(1, inRange.Count - 1);

            // why keeps only the first failure reason. That reason goes to the requester only if
            // no cart started.
            string why = ""; int started = 0;
            foreach (var cart in inRange)
            {
                var pgo = cart.GetComponent<PhysGrabObject>();
                if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) { if (why == "") why = "Cart is being held - let go first"; continue; }
                var target = PickExtraction(cart.transform.position);
                if (target == null) { if (why == "") why = "No extraction point found"; continue; }

                Pilot pl;
                if (!_pilots.TryGetValue(cart, out pl)) pl = NewPilot(cart, from); // an existing follow pilot is reused
                if (pl == null) continue;
                // The previous owner, goal and path are saved so that a failed plan on an existing
                // pilot can be undone.
                var prevOwner = pl.Owner; var prevGoal = pl.Target; var prevPath = pl.Path;
                pl.Owner = from;
                // The load is measured again before planning, since Plan is given the pilot with
                // these fresh measures.
                ComputeLoad(pl);
                string fail = Plan(pl, target.Value);
                if (fail != "")
                {
                    DiagLog("host: cart route failed - " + fail);
                    if (why == "") why = fail;
                    if (!_pilots.ContainsKey(cart)) // a fresh pilot is simply dropped
                        continue;
                    // an existing pilot keeps the owner, goal and path it had
                    pl.Owner = prevOwner; pl.Target = prevGoal; pl.Path = prevPath;
                    continue;
                }

                // the path just planned survives the state change
                var reuse = pl.Path;
                // If the cart was already in Overdrive, SetState changes nothing, and the drive
                // simply restarts with a new owner, target, speed and end time.
                SetState(pl, CartSt.Overdrive, "Overdrive by " + Game.Get<string>(from, "playerName", "?"));
                pl.Path = reuse; pl.AwaitOwner = false;
                pl.Target = target.Value;
                // Requested multipliers are clamped to 0.5..3, and the result is capped at
                // CartMaxSpeed. With SprintRef and the talent multiplier both at 1, a configured 4
                // and a requested x5 give 4 × 3 = 12 before the cap.
                pl.BaseSpeed = Mathf.Min(Plugin.Cfg.CartOverdriveSpeed.Value * SprintRef(from) * Mathf.Clamp(speedMult, 0.5f, 3f) * CartTalentMult(from, false), Plugin.Cfg.CartMaxSpeed.Value);
                pl.TopSpeed = pl.BaseSpeed;
                // The drive lasts 5 to 120 seconds.
                pl.End = Time.time + Mathf.Clamp(seconds, 5f, 120f);
                pl.Reroutes = 0; pl.StuckUntil = 0f;
                _pilots[cart] = pl;
                started++;
                DiagLog($"host: Overdrive launched - {pl.Path.Length} path points, load {pl.LoadMass:0.#}kg, {pl.HalfWidth * 2:0.##}m wide x {pl.Height:0.##}m tall");
            }

            if (started == 0) Refuse(from, why == "" ? "No safe route" : why);
        }

        private Vector3? PickExtraction(Vector3 from)
        {
            // best is the nearest open point and any the nearest point of all. If every point is
            // closed, the nearest closed one is used; null comes back only when there are no
            // points.
            Vector3? best = null, any = null;
            float bestD = float.MaxValue, anyD = float.MaxValue;
            foreach (var t in _extractions)
            {
                if (t == null) continue;
                float d = (t.position - from).sqrMagnitude;
                if (d < anyD) { anyD = d; any = t.position; }
                // A point without an ExtractionPoint component counts as open.
                var ep = t.GetComponent<ExtractionPoint>(); // skip locked or finished ones
                if (ep != null)
                {
                    if (Game.Get<bool>(ep, "isLocked", false)) continue;
                    // The state is compared by its text name.
                    string st = Game.Get<object>(ep, "currentState", null)?.ToString() ?? "";
                    if (st == "Complete" || st == "Surplus" || st == "TaxReturn") continue;
                }
                if (d < bestD) { bestD = d; best = t.position; }
            }
            return best ?? any;
        }

        private void StopPilot(PhysGrabCart cart, string finalState)
        {
            // The order matters: end Overdrive, halt through SetState Idle, restore physics, send
            // the final text, then drop the lines and the dictionary entry.
            if (!_pilots.TryGetValue(cart, out var pl)) return;
            if (pl.State == CartSt.Overdrive) EndOverdrive(pl, "stopped");
            SetState(pl, CartSt.Idle, "no longer driven");
            RestorePhysics(pl);
            SendCartState(pl, finalState);
            CartLog(pl, "dropped: a normal cart again");
            VizClear(pl);
            _pilots.Remove(cart);
        }

        private void SetState(Pilot pl, CartSt to, string why, string hud = "")
        {
            var from = pl.State;
            // Fields are cleared only on a real change. A same-state call still runs the halt or
            // HUD step below.
            if (from != to)
            {
                if (from == CartSt.Overdrive)
                {
                    pl.End = 0f; pl.Target = Vector3.zero; pl.PlannedFor = Vector3.zero;
                    pl.Path = System.Array.Empty<Vector3>(); pl.Reroutes = 0; pl.StuckUntil = 0f; pl.BackUntil = 0f;
                    pl.Blocked = false; pl.WaitSince = -1f;
                }
                if (from == CartSt.Stuck) { pl.StuckUntil = 0f; pl.Reroutes = 0; } // a new drive starts its reroutes at zero
                pl.State = to;
            }
            // Any state other than Following or Overdrive halts the cart with the given text, or
            // with HudText if none is given. The moving states only send text when one is passed.
            if (to != CartSt.Following && to != CartSt.Overdrive) Halt(pl, hud != "" ? hud : HudText(pl));
            else if (hud != "") SendCartState(pl, hud);
            if (from != to) CartLog(pl, $"{from} -> {to} ({why})");
        }

        private static string HudText(Pilot pl)
        {
            switch (pl.State)
            {
                // An Idle cart waiting for its owner reads as parked, an owned one as ready, and
                // an unowned one as idle.
                case CartSt.Idle: return pl.AwaitOwner ? "parked - push it or walk up to it" : pl.Owner != null ? "ready to follow" : "idle";
                case CartSt.Following: return pl.GoalHud != "" ? pl.GoalHud : "following";
                case CartSt.Paused: return "paused (held)";
                case CartSt.Overdrive: return "overdrive";
                case CartSt.Stuck: return "stuck";
            }
            return "";
        }

        // an overdrive ends: what it got done, then the cart is an ordinary cart and is handed back to whoever follows it.
        // success (arrival) leaves it parked where it stands for unloading
        private void EndOverdrive(Pilot pl, string why)
        {
            // Nothing happens outside Overdrive.
            if (pl.State != CartSt.Overdrive) return;
            // closes the diagnostics trace for this drive
            ProbeAbort(pl, why == "arrived" || why == "grabbed" || why == "stopped" ? "interrupted" : "failed", "Overdrive ended: " + why);
            var who = pl.Owner;
            bool arrived = why == "arrived";
            // The Cartwright event is credited only for an arrival with cargo as last measured by
            // ComputeLoad.
            if (arrived && pl.Cargo.Count > 0) ContractHost.NoteClassEvent(who, "cartwright", 1f);
            SetState(pl, CartSt.Idle, "Overdrive ended: " + why, arrived ? "parked at extraction" : "overdrive ended (" + why + ")");
            var owner = FollowOwnerOf(pl.Cart);
            // With no follower for the cart, Remove is set and the pilot stays Idle with its
            // Overdrive owner.
            if (owner == null) { pl.Remove = true; return; }
            pl.Owner = owner; pl.FollowOff = false; // a follower back on duty on its own cart
            pl.AwaitOwner = arrived; // parked at the extraction: it waits until pushed or until its owner walks up
            if (owner != who) { pl.SentState = ""; SendCartState(pl, HudText(pl)); } // the new owner gets the state sent afresh
            CartLog(pl, "handed back to the follow passive of " + Game.Get<string>(owner, "playerName", "?") + (arrived ? ", waiting at the extraction" : ""));
        }

        // the alive follower cartwright that has this cart in his follow link
        private PlayerAvatar FollowOwnerOf(PhysGrabCart cart)
        {
            foreach (var kv in _lastCart)
            {
                // The first link to this cart wins, in dictionary order. It counts only if its
                // actor has follow on and is a present Cartwright with follow above zero.
                if (kv.Value != cart || _followOff.Contains(kv.Key)) continue;
                foreach (var p in Game.Players())
                    if (p != null && Game.ActorNumber(p) == kv.Key && ClassStats.ClassOf(p) == "cartwright" && ClassStats.Get(p, "cartwright.follow") > 0f) return p;
            }
            return null;
        }

        private void CartLog(Pilot pl, string what)
        {
            // Any failure while gathering details logs a short line instead, so logging never
            // throws into the caller.
            if (!Diag && !Plugin.Cfg.CartSpeedLog.Value) return;
            try
            {
                var rb = pl.Rb;
                var links = "";
                // links lists every actor number whose last cart is this one, comma separated.
                foreach (var kv in _lastCart) if (kv.Value == pl.Cart) links += (links == "" ? "" : ",") + kv.Key;
                string wheels = "?";
                var cols = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
                // The wheel material's name is read from the first capsule collider, with its
                // instance suffix removed.
                if (cols != null && cols.Count > 0 && cols[0] != null && cols[0].material != null) wheels = cols[0].material.name.Replace(" (Instance)", "");
                var pv = pl.Cart.GetComponent<PhotonView>();
                float nearest = float.MaxValue;
                foreach (var t in _extractions) if (t != null) nearest = Mathf.Min(nearest, Vector3.Distance(t.position, pl.Cart.transform.position));
                Plugin.Log.LogInfo($"[cart state] {pl.Cart.name}: {what}" +
                    $" | state {pl.State}{(pl.AwaitOwner ? " (waiting for its Cartwright)" : "")}" +
                    $", owner {(pl.Owner != null ? Game.Get<string>(pl.Owner, "playerName", "?") : "none")}" +
                    $", follow link from actor(s) [{links}]" +
                    $", game state {Game.Get<object>(pl.Cart, "currentState", null)}" +
                    $", kinematic {rb != null && rb.isKinematic}, mass {(rb != null ? rb.mass : 0):0.#}" +
                    $", drag {(rb != null ? Drag(rb) : -1f):0.##}, constraints {(rb != null ? rb.constraints.ToString() : "?")}" +
                    $", wheels {wheels}, brakes off {pl.BrakesOff}" +
                    $", net owner {(pv != null ? pv.OwnerActorNr.ToString() : "?")}, held {(pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0)}" +
                    $", route {pl.Index}/{pl.Path.Length}, nearest extraction {(nearest < float.MaxValue ? nearest.ToString("0.0") + "m" : "none")}");
            }
            catch (Exception ex) { Plugin.Log.LogInfo($"[cart state] {what} (details failed: {ex.GetBaseException().Message})"); }
        }

        // Recalculates the cart's load for the host simulation: the box's measures out of the colliders
        // wholly with everything aboard and its loading mass out of that cargo's rigidbodies (self weight
        // not included). A recalculation every second is enough to take a new load in.
        private void ComputeLoad(Pilot pl)
        {
            pl.NextLoad = Time.time + 1f;
            var cartTr = pl.Cart.transform;
            // in the cart's frame: the whole figure
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); var max = -min;
            pl.Cart.GetComponentsInChildren(_colBuf);
            foreach (var col in _colBuf)
                if (col != null && col.enabled && !col.isTrigger) AddLocalBounds(col, cartTr, ref min, ref max);
            if (min.x > max.x) { min = new Vector3(-0.6f, 0f, -0.8f); max = new Vector3(0.6f, 1f, 0.8f); }
            // measured with nothing aboard: the gate width to fit through
            float emptyTop = max.y;
            // Half widths are symmetric: the larger of |min.x| and |max.x|. Example: min.x -0.5
            // and max.x 0.7 give 0.7, treated as 1.4 m wide.
            pl.EmptyHalfWidth = Mathf.Max(Mathf.Abs(min.x), Mathf.Abs(max.x));
            pl.EmptyHeight = max.y - min.y;
            pl.Cargo.Clear();
            pl.LoadMass = 0f;
            // A missing list leaves the cart empty, with zero load mass and the empty measures.
            var items = Game.Get<List<PhysGrabObject>>(pl.Cart, "itemsInCart", null);
            if (items != null)
                foreach (var it in items)
                {
                    if (it == null || it.rb == null) continue;
                    if (!InCartBox(pl, it)) continue; // outside the box: not cargo
                    // Aboard items add their mass to the load, and their colliders widen the same
                    // box.
                    pl.Cargo.Add(it); pl.LoadMass += it.rb.mass;
                    it.GetComponentsInChildren(_colBuf);
                    foreach (var col in _colBuf)
                        if (col != null && col.enabled && !col.isTrigger) AddLocalBounds(col, cartTr, ref min, ref max);
                }
            pl.HalfWidth = Mathf.Max(Mathf.Abs(min.x), Mathf.Abs(max.x));
            pl.HalfLength = Mathf.Max(Mathf.Abs(min.z), Mathf.Abs(max.z));
            // Height runs from the lowest point to the top, cargo included.
            pl.Height = Mathf.Max(max.y, emptyTop) - min.y;
        }

        private static bool InCartBox(Pilot pl, PhysGrabObject it)
        {
            var inCart = Game.Get<Transform>(pl.Cart, "inCart", null);
            if (inCart == null || it.rb == null) return true; // the outline is not there to compare: trust the list
            // The item's centre of mass is measured in inCart's local frame, so that transform's
            // scale changes the box size. Example: lp (0.3, 0.7, 0) is out, since 0.7 > 0.6.
            var lp = inCart.InverseTransformPoint(it.rb.worldCenterOfMass);
            const float half = 0.6f; // a box around the cart's inCart point: an item whose centre of mass is inside it is aboard
            return Mathf.Abs(lp.x) <= half && Mathf.Abs(lp.y) <= half && Mathf.Abs(lp.z) <= half;
        }
        private bool IsSelfOrCargo(Pilot pl, Collider c)
        {
            // A null collider counts as the cart's own and is ignored. Cargo membership is as of
            // the last ComputeLoad.
            if (c == null) return true;
            if (c.GetComponentInParent<PhysGrabCart>() == pl.Cart) return true;
            var pgo = c.GetComponentInParent<PhysGrabObject>(); // cargo loaded in this cart
            return pgo != null && pl.Cargo.Contains(pgo);
        }
    }
}
