/*
 * Drives self-steering carts each frame. TickPilots walks every registered Pilot, and TickPilot
 * decides whether the cart follows its owner, heads for an overdrive target, pauses, backs up or
 * gives up. Plan turns a target into a navmesh corner path that the cart's box fits along.
 * ScanAhead then probes floor, slopes, openings, corners and obstacles on that path and lowers
 * Pilot.SpeedLimit, with the small helpers at the end supplying ground heights and acceleration
 * figures. Per-cart state lives on each Pilot, while _navPath, _rayHits and _sides are shared
 * scratch buffers that each call overwrites.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
namespace RepoRPG
{
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>
        /// Returns an empty string on success, after storing Path, Gate and Index on the Pilot; any
        /// other string is the refusal reason shown to players. PathAt, PlannedFor and Blocked are
        /// reset before any check, so a failed attempt still counts as the latest plan for the
        /// retry timing and target comparison in TickPilot.
        /// </summary>
        private string Plan(Pilot pl, Vector3 target)
        {
            pl.PathAt = Time.time;
            pl.PlannedFor = target;
            pl.Blocked = false;
            NavMeshHit cartHit;
            // Both ends are snapped onto the navmesh: the cart within 3 m, the target within 4 m.
            if (!NavMesh.SamplePosition(pl.Cart.transform.position, out cartHit, 3f, -1))
            {
                return "No safe route (the cart isn't on walkable ground)";
            }
            NavMeshHit targetHit;
            if (!NavMesh.SamplePosition(target, out targetHit, 4f, -1))
            {
                return "No safe route to that spot";
            }
            if (_navPath == null)
            {
                _navPath = new NavMeshPath();
            }
            // A partial path counts as no route, so the cart never settles for the nearest
            // reachable point instead of the asked-for spot.
            if (!NavMesh.CalculatePath(cartHit.position, targetHit.position, -1, _navPath) || _navPath.status != NavMeshPathStatus.PathComplete)
            {
                return "No safe route";
            }
            Vector3[] corners = _navPath.corners;
            // corners[0] is the start point, so fewer than two corners leaves no segment to drive.
            if (corners.Length < 2)
            {
                return "No safe route";
            }
            // Clearance each corner should keep from a navmesh edge. Example: HalfWidth 0.5 and a
            // FitMargin of 0.2 give 0.8, so a corner 0.3 from an edge is pushed 0.5 further out.
            // Corner 0 is skipped because it is the cart's own position.
            float edgeClearance = pl.HalfWidth + FitMargin + 0.1f;
            for (int i = 1; i < corners.Length; i++)
            {
                NavMeshHit edgeHit;
                if (NavMesh.FindClosestEdge(corners[i], out edgeHit, -1) && !(edgeHit.distance >= edgeClearance))
                {
                    // Flat direction away from the edge; when the corner sits on the edge itself
                    // this is near zero, so the edge normal is used instead.
                    Vector3 awayFromEdge = corners[i] - edgeHit.position;
                    awayFromEdge.y = 0f;
                    if (awayFromEdge.sqrMagnitude < 0.0001f)
                    {
                        awayFromEdge = new Vector3(edgeHit.normal.x, 0f, edgeHit.normal.z);
                    }
                    NavMeshHit movedHit;
                    // The corner moves only when WallDist finds nothing toward the edge within its
                    // distance plus 0.6 and the moved point still lands on the navmesh within 0.6;
                    // otherwise it stays put.
                    if (!(WallDist(pl, corners[i], -awayFromEdge.normalized, edgeHit.distance + 0.6f) < edgeHit.distance + 0.6f) && NavMesh.SamplePosition(corners[i] + awayFromEdge.normalized * (edgeClearance - edgeHit.distance), out movedHit, 0.6f, -1))
                    {
                        corners[i] = movedHit.position;
                    }
                }
            }
            // Order matters: corners are pushed off walls first, then CenterThroughOpenings
            // produces the final corner list and its per-corner gate flags, and only that final
            // list is checked for clearance and edges.
            KeepOffWalls(pl, corners);
            Vector3[] path;
            bool[] gate;
            // A non-empty result is a refusal, reported to the probe together with _planGap.
            string fitRefusal = CenterThroughOpenings(pl, corners, out path, out gate);
            if (fitRefusal != "")
            {
                ProbePlanRefused(pl, fitRefusal, _planGap);
                return fitRefusal;
            }
            // Checks the loaded size first; on failure the same route is retried at the empty cart
            // size, so the message tells an oversized load apart from a passage too tight for the
            // cart itself. Widths are trimmed by 0.15 with a floor of 0.2.
            if (!RouteClear(pl, path, Mathf.Max(0.2f, pl.HalfWidth - 0.15f), pl.Height))
            {
                string sizeRefusal = (RouteClear(pl, path, Mathf.Max(0.2f, pl.EmptyHalfWidth - 0.15f), pl.EmptyHeight) ? "Load too big for this route" : "No safe route (too tight for the cart)");
                ProbePlanRefused(pl, sizeRefusal, -1f);
                return sizeRefusal;
            }
            // A non-empty result from EdgeSpotOn rejects the route; this is the last check before
            // the route is kept.
            string edgeRefusal = EdgeSpotOn(pl, path);
            if (edgeRefusal != "")
            {
                ProbePlanRefused(pl, edgeRefusal, -1f);
                return edgeRefusal;
            }
            pl.Path = path;
            pl.Gate = gate;
            // Driving starts at index 1 because corner 0 is where the cart already stands.
            pl.Index = 1;
            return "";
        }

        /// <summary>
        /// Sweeps a thin box along each segment and returns false on the first hit that isn't the
        /// cart, its cargo or something movable. The box is lifted by half the height plus 0.15 so
        /// it rides above the floor, and its half height is trimmed by 0.15; depth is 0.1 because
        /// the sweep supplies the length.
        /// </summary>
        private bool RouteClear(Pilot pl, Vector3[] corners, float halfWidth, float height)
        {
            Vector3 halfExtents = new Vector3(Mathf.Max(0.2f, halfWidth), Mathf.Max(0.2f, height / 2f - 0.15f), 0.1f);
            for (int i = 0; i < corners.Length - 1; i++)
            {
                Vector3 segStart = corners[i] + Vector3.up * (height / 2f + 0.15f);
                Vector3 seg = corners[i + 1] + Vector3.up * (height / 2f + 0.15f) - segStart;
                float segLength = seg.magnitude;
                // Segments shorter than 0.05 are skipped, avoiding a division by a near-zero
                // length.
                if (!(segLength < 0.05f))
                {
                    seg /= segLength;
                    // The box turns only about the vertical axis to follow the segment's flat
                    // heading; a purely vertical segment falls back to world forward.
                    Quaternion orientation = Quaternion.LookRotation((new Vector3(seg.x, 0f, seg.z).sqrMagnitude > 0.0001f) ? new Vector3(seg.x, 0f, seg.z) : Vector3.forward);
                    int hitCount;
                    {
                        hitCount = Physics.BoxCastNonAlloc(segStart, halfExtents, seg, _rayHits, orientation, segLength, -5, QueryTriggerInteraction.Ignore);
                        int j = 0;
                        for (; j < hitCount; j++)
                        {
                            Collider collider = _rayHits[j].collider;
                            // A distance of zero or less means the box already overlapped the
                            // collider when the sweep began; such hits are ignored, so the floor
                            // at a corner or a wall beside the start doesn't fail the route.
                            if (!(collider == null) && !IsSelfOrCargo(pl, collider) && !IsMovable(collider) && !(_rayHits[j].distance <= 0f))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True for things the route and ground checks look past: a collider with a non-kinematic
        /// rigidbody, or one under a PhysGrabObject, PlayerAvatar, EnemyRigidbody or PhysGrabHinge.
        /// A kinematic or bodiless collider counts as fixed only when none of those are found in
        /// its parents.
        /// </summary>
        private static bool IsMovable(Collider c)
        {
            if (!(c.attachedRigidbody != null) || c.attachedRigidbody.isKinematic)
            {
                if (!(c.GetComponentInParent<PhysGrabObject>() != null) && !(c.GetComponentInParent<PlayerAvatar>() != null) && !(c.GetComponentInParent<EnemyRigidbody>() != null))
                {
                    return c.GetComponentInParent<PhysGrabHinge>() != null;
                }
            }
            return true;
        }
        /// <summary>
        /// Runs in two passes because entries can't be removed from _pilots while it is being
        /// enumerated: the first pass ticks each Pilot and collects carts that are gone or flagged
        /// Remove, and the second stops them.
        /// </summary>
        private void TickPilots(float now)
        {
            _pilotGone.Clear();
            foreach (KeyValuePair<PhysGrabCart, Pilot> entry in _pilots)
            {
                Pilot pl = entry.Value;
                // Unity's overloaded equality makes a destroyed cart or rigidbody compare equal to
                // null, so such entries are dropped without ticking.
                if (entry.Key == null || pl.Rb == null)
                {
                    _pilotGone.Add(entry.Key);
                    continue;
                }
                TickPilot(pl, now);
                if (pl.Remove)
                {
                    _pilotGone.Add(entry.Key);
                }
            }
            foreach (PhysGrabCart cart in _pilotGone)
            {
                // A destroyed cart isn't passed to StopPilot; the whole dictionary is swept for
                // dead keys instead.
                if (cart == null)
                {
                    RemoveNullPilots();
                    continue;
                }
                Pilot pilot;
                // StopPilot receives the state last sent for the cart, or an empty string if the
                // entry is already gone.
                StopPilot(cart, _pilots.TryGetValue(cart, out pilot) ? pilot.SentState : "");
            }
        }

        /// <summary>
        /// Collects first and removes afterwards so the key enumeration isn't changed mid-loop.
        /// Destroyed keys are still objects in the dictionary, which is why comparing them with
        /// null finds them.
        /// </summary>
        private void RemoveNullPilots()
        {
            List<PhysGrabCart> deadKeys = new List<PhysGrabCart>();
            foreach (PhysGrabCart key in _pilots.Keys)
            {
                if (key == null)
                {
                    deadKeys.Add(key);
                }
            }
            foreach (PhysGrabCart deadKey in deadKeys)
            {
                _pilots.Remove(deadKey);
            }
        }
        /// <summary>
        /// One control step for a cart, in a fixed order: frozen or inactive cart, fall safety,
        /// load, player grab, pause, then the overdrive or follow goal, replanning, smoothing and
        /// scanning, backing up, and finally progress tracking. Every early return skips the drive
        /// command for this tick.
        /// </summary>
        private void TickPilot(Pilot pl, float now)
        {
            Vector3 position = pl.Cart.transform.position;
            if (pl.Rb.isKinematic || !pl.Cart.gameObject.activeInHierarchy)
            {
                Halt(pl, "waiting");
                return;
            }
            // The fall check keeps running for 2 s after stopping, so a cart that rolls off just
            // after halting is still caught.
            if (pl.Moving || now - pl.StoppedAt < 2f)
            {
                FallFailsafe(pl, position, now);
            }
            if (now >= pl.NextLoad)
            {
                ComputeLoad(pl);
            }
            // A player holding the cart overrides everything. The route and retry counters are
            // cleared, and because ResumeAt is pushed forward on every held tick, the cart stays
            // Paused until 0.5 s after it was last held.
            if (pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0)
            {
                if (now >= pl.NextSafe)
                {
                    pl.NextSafe = now + 0.5f;
                    NoteSafe(pl, position);
                }
                pl.ResumeAt = now + 0.5f;
                ProbeAbort(pl, "interrupted", "grabbed");
                if (pl.State == CartSt.Overdrive)
                {
                    EndOverdrive(pl, "grabbed");
                    // EndOverdrive may flag the pilot for removal, in which case nothing more is
                    // done with it this tick.
                    if (pl.Remove)
                    {
                        return;
                    }
                }
                pl.AwaitOwner = false;
                SetState(pl, CartSt.Paused, "grabbed", "");
                pl.Path = Array.Empty<Vector3>();
                pl.StuckUntil = 0f;
                pl.Reroutes = 0;
                return;
            }
            if (pl.State == CartSt.Paused)
            {
                if (now < pl.ResumeAt)
                {
                    return;
                }
                SetState(pl, CartSt.Idle, "released", "");
            }
            if (now < pl.ResumeAt)
            {
                return;
            }
            Vector3 target;
            if (pl.State == CartSt.Overdrive)
            {
                if (now >= pl.End)
                {
                    EndOverdrive(pl, "time up");
                    return;
                }
                if (pl.Owner == null || !Game.IsAlive(pl.Owner))
                {
                    EndOverdrive(pl, "caster down");
                    return;
                }
                // target holds the flat offset to the overdrive destination here and is reused
                // later as scratch.
                target = pl.Target - position;
                target.y = 0f;
                Vector3 toPathEnd = ((pl.Path.Length != 0) ? (pl.Path[pl.Path.Length - 1] - position) : target);
                toPathEnd.y = 0f;
                // Arrival is either being within ArriveDist plus half the cart length of the
                // target on the flat, or driving the last segment with the path end under 1 m
                // away, so arrival still counts when the planned end sits off the target.
                if (target.magnitude <= ArriveDist + pl.HalfLength || (pl.Path.Length != 0 && pl.Index >= pl.Path.Length - 1 && toPathEnd.magnitude <= 1f))
                {
                    EndOverdrive(pl, "arrived");
                    return;
                }
            }
            else
            {
                PlayerAvatar owner = pl.Owner;
                if (owner == null || !Game.IsAlive(owner))
                {
                    SetState(pl, CartSt.Idle, "Cartwright down", "waiting");
                    return;
                }
                // Follow range comes from the owner's stat, clamped to 0–20 m. A stat of 0 makes
                // any nonzero gap exceed it, so the cart waits as too far.
                float followRange = Mathf.Clamp(ClassStats.Get(owner, "cartwright.follow"), 0f, 20f);
                target = owner.transform.position - position;
                target.y = 0f;
                float ownerDist = target.magnitude;
                // Distance is measured to the cart's centre, so half the cart length is added to
                // keep the configured gap from its end.
                float followDist = Plugin.Cfg.CartFollowDistance.Value + pl.HalfLength;
                pl.OwnerDist = ownerDist;
                if (pl.FollowOff)
                {
                    // With follow off, the cart keeps moving only while FollowOffSpot gives it a
                    // spot to clear to, at 1.5 capped by CartMaxSpeed. Once there is none, it goes
                    // idle and is removed.
                    Vector3? clearSpot = FollowOffSpot(pl, position, now);
                    if (!clearSpot.HasValue)
                    {
                        SetState(pl, CartSt.Idle, "follow off", "follow off");
                        pl.Remove = true;
                        return;
                    }
                    pl.GoalHud = "follow off - clearing the way";
                    pl.Target = clearSpot.Value;
                    pl.BaseSpeed = Mathf.Clamp(1.5f, 0f, Plugin.Cfg.CartMaxSpeed.Value);
                    pl.TopSpeed = 2f;
                }
                else
                {
                    if (pl.AwaitOwner)
                    {
                        // A parked cart wakes only when the owner comes within the follow distance
                        // plus 2 m.
                        if (ownerDist > followDist + 2f)
                        {
                            SetState(pl, CartSt.Idle, "parked", "parked - push it or walk up to it");
                            return;
                        }
                        pl.AwaitOwner = false;
                        CartLog(pl, "its Cartwright walked up: following again");
                    }
                    if (ownerDist > followRange)
                    {
                        SetState(pl, CartSt.Idle, "too far", "waiting (too far)");
                        // Clearing the path and trail means a return to range starts with a fresh
                        // plan.
                        pl.Path = Array.Empty<Vector3>();
                        pl.Trail.Clear();
                        return;
                    }
                    if (pl.State == CartSt.Stuck)
                    {
                        if (now < pl.StuckUntil)
                        {
                            return;
                        }
                        SetState(pl, CartSt.Idle, "trying again", "");
                    }
                    FollowTarget followTarget = FollowGoal(pl, owner, position, now, followDist);
                    pl.GoalHud = followTarget.Hud;
                    // A hold from FollowGoal stops the cart; if it was moving or following, it
                    // drops to Idle with the hold reason.
                    if (followTarget.Hold)
                    {
                        if (pl.Moving || pl.State == CartSt.Following)
                        {
                            SetState(pl, CartSt.Idle, followTarget.Hud, "");
                        }
                        Halt(pl, followTarget.Hud);
                        return;
                    }
                    Vector3 toGoal = followTarget.Goal - position;
                    toGoal.y = 0f;
                    // Gap beyond the goal's own stop distance; it drives both the speed below and
                    // the start/stop decision.
                    float gap = toGoal.magnitude - followTarget.StopDist;
                    float talentMult = CartTalentMult(owner, true);
                    // Top speed is the follow maximum scaled by the owner's sprint reference and
                    // talent multiplier, never above CartMaxSpeed.
                    float topSpeed = Mathf.Min(Plugin.Cfg.CartFollowMaxSpeed.Value * SprintRef(owner) * talentMult, Plugin.Cfg.CartMaxSpeed.Value);
                    float ownerSpeed = PlayerSpeed(owner);
                    float catchUp = Plugin.Cfg.CartFollowCatchUp.Value * talentMult;
                    // When heading for a spot, speed grows with the gap (at least 1.2 while more
                    // than 1 m remains) and is capped at 80% of top speed, or 70% while making
                    // way. Otherwise it matches the owner's speed plus a catch-up term: owner
                    // speed 2, catch-up 0.5 and a 4 m gap give 4, before the cap.
                    pl.BaseSpeed = (followTarget.Spot ? Mathf.Clamp(Mathf.Max(((gap > 1f) ? 1.2f : 0f), catchUp * gap * 1.5f), 0f, topSpeed * ((followTarget.Hud == "making way") ? 0.7f : 0.8f)) : Mathf.Clamp(ownerSpeed + catchUp * gap, 0f, topSpeed));
                    pl.TopSpeed = topSpeed;
                    bool mayStop = followTarget.Spot || ownerSpeed < 0.3f;
                    // Hysteresis stops twitching. A stopped cart stays put until the gap reaches
                    // 0.4 (spot) or 0.6. A moving cart stops only when the gap is at most 0.15,
                    // its speed is below 0.3, and it is heading for a spot or the owner is nearly
                    // still.
                    if (!pl.Moving ? (gap < (followTarget.Spot ? 0.4f : 0.6f)) : (gap <= 0.15f && pl.CurSpeed < 0.3f && mayStop))
                    {
                        Halt(pl, (pl.State == CartSt.Following) ? ((followTarget.Hud != "") ? followTarget.Hud : "following") : HudText(pl));
                        return;
                    }
                    // The target moves only when the goal has shifted more than 1.2 m (1.44
                    // squared) and the last plan is over 0.5 s old, which limits how often a
                    // walking owner forces a replan.
                    if (pl.Path.Length == 0 || ((followTarget.Goal - pl.Target).sqrMagnitude > 1.44f && now - pl.PathAt > 0.5f))
                    {
                        pl.Target = followTarget.Goal;
                    }
                }
            }
            // Holds off while the 3 s wait after a failed plan or the 8 s wait after no progress
            // is running.
            if (now < pl.StuckUntil)
            {
                return;
            }
            // Replans when there is no path, when the route was flagged blocked and the last plan
            // is over 0.5 s old, or, outside overdrive, when the target has drifted more than 1 m
            // from where the path was planned to.
            if (pl.Path.Length == 0 || (pl.Blocked && !(now - pl.PathAt <= 0.5)) || (pl.State != CartSt.Overdrive && !((pl.PlannedFor - pl.Target).sqrMagnitude <= 1f)))
            {
                string refusal = Plan(pl, pl.Target);
                if (refusal != "")
                {
                    pl.Path = Array.Empty<Vector3>();
                    if (pl.State == CartSt.Overdrive)
                    {
                        if (pl.Owner != null)
                        {
                            Net.SendNotice(pl.Owner, Notice.Popup, 0f, refusal);
                        }
                        EndOverdrive(pl, "no route");
                        return;
                    }
                    // The load popup goes out only when the state last sent differs, so the owner
                    // isn't told again on every 3 s retry.
                    bool loadTooBig = refusal.StartsWith("Load too big");
                    if (loadTooBig && pl.SentState != "load too big for this route" && pl.Owner != null)
                    {
                        Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Load too big for this route");
                    }
                    SetState(pl, CartSt.Stuck, "no route: " + refusal, loadTooBig ? "load too big for this route" : "no route");
                    StopWhy(pl, refusal);
                    pl.StuckUntil = now + 3f;
                    return;
                }
            }
            if (pl.Path.Length == 0)
            {
                return;
            }
            SmoothPath(pl, position);
            ScanAhead(pl, position, now);
            if (now < pl.BackUntil)
            {
                // While backing up, target becomes a point half a cart length plus 0.5 m behind
                // and 1.2 m up; GroundY writes its normal back into target. If no floor is found
                // there, backing is cancelled so the cart doesn't reverse off a drop.
                target = position + pl.BackDir * (pl.HalfLength + 0.5f) + Vector3.up * 1.2f;
                if (!GroundY(pl, target, out target).HasValue)
                {
                    pl.BackUntil = 0f;
                }
            }
            // Starting from rest restarts progress tracking, so time spent stopped doesn't count
            // toward being stuck.
            if (!pl.Moving)
            {
                pl.ProgressPos = position;
                pl.ProgressAt = now;
            }
            if (pl.State != CartSt.Overdrive)
            {
                SetState(pl, CartSt.Following, "moving", "");
            }
            pl.Moving = true;
            RamCheck(pl.Cart, pl.Owner);
            ReleaseBrakes(pl);
            SendCartState(pl, HudText(pl));
            target = position - pl.ProgressPos;
            // Moving more than 0.4 m (0.16 squared) counts as progress and clears the reroute
            // count.
            if (target.sqrMagnitude > 0.16f)
            {
                pl.ProgressPos = position;
                pl.ProgressAt = now;
                pl.Reroutes = 0;
            }
            else if (now - pl.ProgressAt > Mathf.Clamp(Plugin.Cfg.CartStuckSeconds.Value, 1f, 10f) && now >= pl.BackUntil && pl.WaitSince < 0f)
            {
                // After CartStuckSeconds (1–10) without progress, with no backup running and no
                // wait for a person, the first two stalls back the cart up for 1 s against the
                // path direction and flag the route for a replan; the third declares it stuck.
                if (pl.Reroutes < 2)
                {
                    pl.Reroutes++;
                    pl.BackUntil = now + 1f;
                    pl.BackDir = -FlatDir(pl, position);
                    pl.Blocked = true;
                    pl.ProgressAt = now;
                    DiagLog($"cart: no progress - backing up and re-routing ({pl.Reroutes}/2)");
                    ProbeBackup(pl);
                }
                else
                {
                    if (pl.Owner != null)
                    {
                        Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Cart stuck");
                    }
                    Net.SendFx(Fx.Beacon, position, 1.2f, 6f);
                    ProbeStop(pl, "no progress (stuck)");
                    ProbeAbort(pl, "failed", "stuck");
                    if (pl.State == CartSt.Overdrive)
                    {
                        EndOverdrive(pl, "stuck");
                        return;
                    }
                    SetState(pl, CartSt.Stuck, "no progress", "stuck");
                    // ProgressAt is pushed 8 s ahead to match the stuck wait, so the stall timer
                    // can't fire again before the cart has tried once more.
                    pl.StuckUntil = now + 8f;
                    pl.Reroutes = 0;
                    pl.ProgressAt = now + 8f;
                    return;
                }
            }
            // The last safe position is recorded at most every 0.5 s.
            if (now >= pl.NextSafe)
            {
                pl.NextSafe = now + 0.5f;
                NoteSafe(pl, position);
            }
        }

        /// <summary>
        /// Returns the flat unit direction toward the current path point, with the index clamped to
        /// the last point. The cart's forward is the fallback when there is no path or the point is
        /// right under the cart.
        /// </summary>
        private Vector3 FlatDir(Pilot pl, Vector3 pos)
        {
            if (pl.Path.Length == 0)
            {
                return pl.Cart.transform.forward;
            }
            Vector3 toPoint = pl.Path[Mathf.Min(pl.Index, pl.Path.Length - 1)] - pos;
            toPoint.y = 0f;
            if (!(toPoint.sqrMagnitude > 0.0001f))
            {
                return pl.Cart.transform.forward;
            }
            return toPoint.normalized;
        }

        /// <summary>
        /// Sets SpeedLimit, a 0–1 fraction of base speed, to the lowest of several limits, each
        /// applied through Limit, with Slow naming the one that won. A missing floor, steep rise,
        /// step or side drop stops the cart outright; otherwise slope, tight spots, openings and
        /// corners slow it. A box cast ahead then handles people, doors, side frames and obstacles.
        /// </summary>
        private void ScanAhead(Pilot pl, Vector3 pos, float now)
        {
            Vector3 dir = SteerDir(pl, pos);
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            VizBegin(pl, pos);
            // Look-ahead grows with speed. Example: HalfLength 0.8 at 2 m/s gives 0.8+0.5+1.0 =
            // 2.3 m, capped by CartProbeMax clamped to 1–6.
            float lookAhead = Mathf.Min(pl.HalfLength + 0.5f + pl.CurSpeed * 0.5f, Mathf.Clamp(Plugin.Cfg.CartProbeMax.Value, 1f, 6f));
            AlongPath(pl, pos, lookAhead, out var p, out var step);
            // Side probes are offset across the path's direction at the probe point, not the
            // cart's heading, so they follow a bend.
            Vector3 pathRight = Vector3.Cross(Vector3.up, step);
            float sideOffset = pl.HalfWidth + 0.1f;
            float limit = 1f;
            float? groundHere = GroundY(pl, pos + Vector3.up * 0.5f, out var normalHere);
            bool edgeAhead = false;
            string why = "";
            // Probes the centre, then left and right at HalfWidth+0.1 off the line; the loop stops
            // at the first problem it finds.
            _sides[0] = 0f;
            _sides[1] = 0f - sideOffset;
            _sides[2] = sideOffset;
            foreach (float offset in _sides)
            {
                Vector3 probe = new Vector3(p.x, pos.y, p.z) + pathRight * offset + Vector3.up * 1.2f;
                float? groundThere = GroundY(pl, probe, out var normalThere);
                if (!groundThere.HasValue)
                {
                    // With no floor under a probe, a wall between the cart and that point means
                    // the gap lies behind the wall rather than being a drop, so the probe is
                    // skipped. The centre probe checks from the cart itself, and side probes from
                    // the path point.
                    Vector3 from = ((offset != 0f) ? (new Vector3(p.x, pos.y, p.z) + Vector3.up * 0.4f) : (pos + Vector3.up * 0.4f));
                    if (WallAt(pl, from, probe + Vector3.down * 0.8f))
                    {
                        VizMark(pl, probe, probe + Vector3.down * 1.2f, Color.blue);
                        continue;
                    }
                    edgeAhead = true;
                    why = $"no floor {((offset == 0f) ? "ahead" : ((offset < 0f) ? "ahead-left" : "ahead-right"))} ({lookAhead:0.0}m)";
                    VizMark(pl, probe, probe + Vector3.down * 2.8f, Color.red);
                    break;
                }
                VizMark(pl, probe, new Vector3(probe.x, groundThere.Value, probe.z), Color.green);
                // Height of the floor at the probe relative to the floor under the cart; 0 when
                // the cart has no floor beneath it.
                float rise = ((groundHere.HasValue && groundThere.HasValue) ? (groundThere.Value - groundHere.Value) : 0f);
                if (offset == 0f)
                {
                    // The centre probe rejects a slope over 28° only when the height also changes
                    // by more than 0.12, and it rejects any rise or fall over 0.3 as a step.
                    if (Vector3.Angle(normalThere, Vector3.up) > MaxSlope && Mathf.Abs(rise) > 0.12f)
                    {
                        edgeAhead = true;
                        why = $"too steep ahead ({Vector3.Angle(normalThere, Vector3.up):0}deg, {rise:+0.00;-0.00}m)";
                        break;
                    }
                    if (!(Mathf.Abs(rise) > MaxStep))
                    {
                        continue;
                    }
                    edgeAhead = true;
                    why = $"step / stairs ahead ({rise:+0.00;-0.00}m)";
                    break;
                }
                // Side probes only reject drops, where the floor is more than 0.3 below the
                // cart's; a rise beside the path is allowed.
                if (0f - rise > MaxStep)
                {
                    edgeAhead = true;
                    why = $"drop {((offset < 0f) ? "left" : "right")} of the path ({0f - rise:0.00}m)";
                    break;
                }
            }
            pl.Slow = "";
            if (edgeAhead)
            {
                limit = 0f;
                pl.Slow = "edge ahead";
                StopWhy(pl, why);
                pl.Blocked = true;
                // Blocked makes TickPilot replan once the last plan is over 0.5 s old, and
                // NoteEdgeSpot records where the edge was.
                NoteEdgeSpot(pl, new Vector3(p.x, pos.y, p.z), why, now);
            }
            else
            {
                if (groundHere.HasValue && Vector3.Angle(normalHere, Vector3.up) > 15f)
                {
                    Limit(pl, ref limit, 0.75f, "slope");
                }
                pl.NearWall = false;
                // Within HalfWidth+0.15 of a navmesh edge the cart slows; NearWall uses the wider
                // band of HalfWidth+0.5.
                if (NavMesh.FindClosestEdge(pos, out var edgeHit, -1))
                {
                    if (edgeHit.distance < pl.HalfWidth + 0.15f)
                    {
                        Limit(pl, ref limit, 0.75f, "tight spot");
                    }
                    pl.NearWall = edgeHit.distance < pl.HalfWidth + 0.5f;
                }
                pl.LineUp = false;
                // Searches from the previous path point onward for a gate flag within 3 m (9
                // squared). A point ahead of the current index beyond 3 m ends the search, while a
                // far previous or current point is just skipped.
                for (int j = Mathf.Max(0, pl.Index - 1); j < pl.Path.Length && j < pl.Gate.Length; j++)
                {
                    if ((pl.Path[j] - pos).sqrMagnitude > 9f)
                    {
                        if (j > pl.Index)
                        {
                            break;
                        }
                    }
                    else if (pl.Gate[j])
                    {
                        pl.LineUp = true;
                        break;
                    }
                }
                if (pl.LineUp)
                {
                    // CartDoorwaySpeed is a percentage clamped to 20–100.
                    Limit(pl, ref limit, Mathf.Clamp(Plugin.Cfg.CartDoorwaySpeed.Value, 20f, 100f) / 100f, "lining up for an opening");
                }
                if (pl.Index < pl.Path.Length - 1 && pl.BaseSpeed > 0.1f)
                {
                    Vector3 toCorner = pl.Path[pl.Index] - pos;
                    toCorner.y = 0f;
                    Vector3 nextLeg = pl.Path[pl.Index + 1] - pl.Path[pl.Index];
                    nextLeg.y = 0f;
                    // Turn angle at the next corner, between the approach and the following
                    // segment; very short segments count as straight.
                    float turnAngle = ((nextLeg.sqrMagnitude > 0.01f && toCorner.sqrMagnitude > 0.0001f) ? Vector3.Angle(toCorner, nextLeg) : 0f);
                    float cornerAngle = Plugin.Cfg.CartCornerAngle.Value;
                    if (turnAngle > cornerAngle)
                    {
                        // Corner speed falls linearly from full speed at CartCornerAngle to
                        // CartCornerMinSpeed percent at 150° and beyond.
                        float cornerFactor = Mathf.Lerp(1f, Mathf.Clamp(Plugin.Cfg.CartCornerMinSpeed.Value, 15f, 100f) / 100f, Mathf.InverseLerp(cornerAngle, 150f, turnAngle));
                        float cornerSpeed = pl.BaseSpeed * cornerFactor;
                        // Speed from which the cart can still brake to the corner speed over the
                        // distance left minus 0.5 m. Example: base 3, factor 0.5, Decel 6 and 1.5
                        // m to go give sqrt(1.5² + 2·6·1) ≈ 3.77. That ratio is above 1, so Limit
                        // ignores it and braking waits until it is needed.
                        float brakeSpeed = Mathf.Sqrt(cornerSpeed * cornerSpeed + 2f * Decel(pl) * Mathf.Max(0f, toCorner.magnitude - 0.5f));
                        Limit(pl, ref limit, brakeSpeed / pl.BaseSpeed, $"corner {turnAngle:0}deg");
                    }
                }
            }
            pl.Door = false;
            // Cast length is the braking distance plus 0.6. Example: 3 m/s with Decel 9 gives
            // 9/18+0.6 = 1.1 m.
            float castLength = pl.CurSpeed * pl.CurSpeed / (2f * Decel(pl)) + 0.6f;
            Vector3 halfExtents = new Vector3(pl.HalfWidth + 0.03f, Mathf.Max(0.2f, pl.Height / 2f - 0.2f), 0.1f);
            // The box starts at the cart's front face, lifted by half the height plus 0.1, with
            // its half height trimmed by 0.2.
            int hitCount = Physics.BoxCastNonAlloc(pos + Vector3.up * (pl.Height / 2f + 0.1f) + dir * pl.HalfLength, halfExtents, dir, _rayHits, Quaternion.LookRotation(dir), castLength, -5, QueryTriggerInteraction.Ignore);
            bool someoneAhead = false;
            bool frameBeside = false;
            float nearest = float.MaxValue;
            for (int l = 0; l < hitCount; l++)
            {
                Collider collider = _rayHits[l].collider;
                // Skips hits present at the start, hits on the cart or its cargo, and surfaces
                // facing nearly straight up.
                if (!(collider == null) && !IsSelfOrCargo(pl, collider) && !(_rayHits[l].distance <= 0f) && !(Vector3.Dot(_rayHits[l].normal, Vector3.up) > Mathf.Cos(MaxSlope * Mathf.Deg2Rad)))
                {
                    PlayerAvatar player = collider.GetComponentInParent<PlayerAvatar>();
                    // In Aggressive mode the owner is ignored, so the cart does not wait for them.
                    if (!(player != null) || pl.Mode != PilotMode.Follow || !(player == pl.Owner))
                    {
                        // People and enemies are never steered around; they stop the cart and run
                        // the waiting timer.
                        if (player != null || collider.GetComponentInParent<EnemyRigidbody>() != null || collider.GetComponentInParent<Enemy>() != null)
                        {
                            someoneAhead = true;
                            continue;
                        }
                        if (collider.GetComponentInParent<PhysGrabHinge>() != null)
                        {
                            pl.Door = true;
                            continue;
                        }
                        float sideDist = Vector3.Dot(_rayHits[l].point - pos, right);
                        // A fixed collider hit well off to one side (more than 55% of HalfWidth
                        // from the centre) counts as a frame beside the cart. Nudge shifts away
                        // from that side by the CartNudge step, staying within two steps either
                        // way, and speed drops to 60%.
                        if (!IsMovable(collider) && Mathf.Abs(sideDist) > pl.HalfWidth * 0.55f)
                        {
                            float nudgeStep = Mathf.Clamp(Plugin.Cfg.CartNudge.Value, 0.05f, 1f);
                            pl.Nudge = Mathf.Clamp(pl.Nudge - Mathf.Sign(sideDist) * nudgeStep, -2f * nudgeStep, 2f * nudgeStep);
                            frameBeside = true;
                            Limit(pl, ref limit, 0.6f, "lining up (frame beside)");
                            VizMark(pl, _rayHits[l].point, _rayHits[l].point + Vector3.up * 0.5f, new Color(1f, 0.6f, 0f));
                            continue;
                        }
                        VizMark(pl, _rayHits[l].point, _rayHits[l].point + Vector3.up * 0.8f, Color.red);
                        // The nearest remaining hit is kept, with its name for the HUD and the
                        // stop reason.
                        if (_rayHits[l].distance < nearest)
                        {
                            nearest = _rayHits[l].distance;
                            pl.BlockName = collider.name;
                        }
                    }
                }
            }
            if (someoneAhead)
            {
                limit = 0f;
                pl.Slow = "waiting for someone in the way";
                if (pl.WaitSince < 0f)
                {
                    pl.WaitSince = now;
                }
                // After 3 s of waiting the route is flagged for a replan, and the timer restarts
                // so this repeats every 3 s rather than every tick.
                if (now - pl.WaitSince > 3f)
                {
                    pl.Blocked = true;
                    pl.WaitSince = now;
                }
            }
            else
            {
                pl.WaitSince = -1f;
            }
            if (pl.Door)
            {
                Limit(pl, ref limit, 0.45f, "pushing a door");
            }
            if (nearest < float.MaxValue)
            {
                // An obstacle closer than 0.3 stops the cart. Beyond that, speed scales with the
                // room left over the braking distance and never drops below 15%. Example: 0.8 m
                // away with a 1.1 m cast gives 0.5/1.1 ≈ 0.45.
                Limit(pl, ref limit, (!(nearest < 0.3f)) ? Mathf.Max(0.15f, Mathf.Clamp01((nearest - 0.3f) / Mathf.Max(0.5f, castLength))) : 0f, $"obstacle {nearest:0.0}m ({pl.BlockName})");
                if (nearest < 0.3f)
                {
                    StopWhy(pl, $"blocked by {pl.BlockName} {nearest:0.00}m ahead");
                }
                // A close obstacle triggers a replan only when the current plan is over 1 s old,
                // so the same obstacle doesn't force a replan every tick.
                if (nearest < 0.5f && now - pl.PathAt > 1f)
                {
                    pl.Blocked = true;
                }
            }
            if (someoneAhead)
            {
                StopWhy(pl, "waiting for someone in the way");
            }
            // The stop reason is cleared only when no edge, person or close obstacle set it this
            // tick.
            if (!edgeAhead && !someoneAhead && !(nearest < 0.3f))
            {
                StopWhy(pl, "");
            }
            pl.SpeedLimit = limit;
            // ProbeContact fires once when grazing begins, not on every tick of it.
            if (frameBeside && !pl.Grazing)
            {
                ProbeContact(pl);
            }
            pl.Grazing = frameBeside;
            ProbeTick(pl, pos, dir, now);
            VizEnd(pl);
        }

        /// <summary>
        /// Casts 2.8 m down and returns the height and normal of the nearest hit that isn't the
        /// cart, its cargo or movable. Returns null when nothing qualifies, leaving the normal
        /// pointing up.
        /// </summary>
        private float? GroundY(Pilot pl, Vector3 from, out Vector3 normal)
        {
            normal = Vector3.up;
            int hitCount = Physics.RaycastNonAlloc(from, Vector3.down, _rayHits, 2.8f, -5, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            float? height = null;
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = _rayHits[i].collider;
                if (!(collider == null) && !IsSelfOrCargo(pl, collider) && !IsMovable(collider) && !(_rayHits[i].distance >= nearest))
                {
                    nearest = _rayHits[i].distance;
                    height = _rayHits[i].point.y;
                    normal = _rayHits[i].normal;
                }
            }
            return height;
        }
        /// <summary>
        /// Only ever lowers the limit; an equal value keeps the earlier reason, so Slow names the
        /// first check that reached the lowest value.
        /// </summary>
        private static void Limit(Pilot pl, ref float limit, float v, string why)
        {
            if (!(v >= limit))
            {
                limit = v;
                pl.Slow = why;
            }
        }
        /// <summary>
        /// Acceleration that reaches top speed in CartAccelTime. Example: TopSpeed 3 and 0.5 s give 6.
        /// Results stay within 1.5–9, and a TopSpeed below 1.5 counts as 1.5.
        /// </summary>
        private static float Accel(Pilot pl)
        {
            return Mathf.Clamp(Mathf.Max(pl.TopSpeed, 1.5f) / Mathf.Max(0.2f, Plugin.Cfg.CartAccelTime.Value), 1.5f, 9f);
        }
        /// <summary>
        /// Braking is 1.5 times acceleration, at most 10; ScanAhead uses it for braking distances.
        /// </summary>
        private static float Decel(Pilot pl)
        {
            return Mathf.Min(Accel(pl) * 1.5f, 10f);
        }
        /// <summary>
        /// Speed factor for cargo: 1 when empty, falling to 1 minus CartLoadPenalty percent (at
        /// most 25) at CartFullLoadMass. Example: a penalty of 20 with half a load gives 0.9.
        /// </summary>
        private static float LoadFactor(Pilot pl)
        {
            return 1f - Mathf.Clamp(Plugin.Cfg.CartLoadPenalty.Value, 0f, 25f) / 100f * Mathf.Clamp01(pl.LoadMass / Mathf.Max(1f, Plugin.Cfg.CartFullLoadMass.Value));
        }
        /// <summary>
        /// Sums the owner's cart-speed and follow-speed stats, plus drive power when following,
        /// each clamped to 0–200, then caps the sum at CartSpeedBonusCap. Example: 30+20+10 = 60
        /// with a cap of 50 gives 1.5. With no owner the result is 1.
        /// </summary>
        private static float CartTalentMult(PlayerAvatar p, bool follow)
        {
            if (p == null)
            {
                return 1f;
            }
            float bonus = Mathf.Clamp(ClassStats.Get(p, "cartwright.cart_speed"), 0f, 200f) + Mathf.Clamp(ClassStats.Get(p, "cartwright.follow_speed"), 0f, 200f);
            if (follow)
            {
                bonus += Mathf.Clamp(ClassStats.Get(p, "cartwright.drive_power"), 0f, 200f);
            }
            return 1f + Mathf.Clamp(bonus, 0f, Plugin.Cfg.CartSpeedBonusCap.Value) / 100f;
        }
    }
}
