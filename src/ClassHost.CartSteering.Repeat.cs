/*
 * Drives each host-side cart pilot once per tick with a per-cart state machine. TickPilot handles
 * several things in turn: being grabbed or paused, overdrive runs to a set target, following its
 * Cartwright owner, route planning, and a no-progress watchdog. ScanAhead probes the floor and
 * casts a box ahead to fold every hazard into one SpeedLimit fraction, and Limit keeps the
 * smallest fraction and its reason. TickPlayerSpeeds must run before steering each tick, because
 * follow speeds read its smoothed player speeds and sprint peaks. Halt is the common stop path
 * that zeroes speed and sends the cart state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RepoRPG {
    internal sealed partial class ClassHost : MonoBehaviour {
        /// <summary>
        /// Per-tick update for one cart. Each early return leaves later steps (planning, scanning,
        /// progress tracking) for a later tick, so the order of checks decides which condition
        /// wins.
        /// </summary>
        private void TickPilot(Pilot pl, float now) {
            Vector3 pos = pl.Cart.transform.position;
            if (pl.Rb.isKinematic || !pl.Cart.gameObject.activeInHierarchy) {
                Halt(pl, "waiting");
                return;
            }
            // The fall failsafe runs while moving and for 2 s after a stop; StoppedAt is only
            // stamped by Halt when a moving cart stops.
            if (pl.Moving || now - pl.StoppedAt < 2f) {
                FallFailsafe(pl, pos, now);
            }
            if (now >= pl.NextLoad) {
                ComputeLoad(pl);
            }
            // A player holding the cart pauses it, drops its path and resets stuck and reroute
            // counters. ResumeAt keeps being pushed 0.5 s ahead, so driving resumes half a second
            // after the last grab.
            if (pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0) {
                if (now >= pl.NextSafe) {
                    pl.NextSafe = now + 0.5f;
                    NoteSafe(pl, pos);
                }
                pl.ResumeAt = now + 0.5f;
                if (pl.State == CartSt.Overdrive) {
                    EndOverdrive(pl, "grabbed");
                    // EndOverdrive can mark the pilot for removal; nothing else may touch it after
                    // that.
                    if (pl.Remove) {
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
            if (pl.State == CartSt.Paused) {
                if (now < pl.ResumeAt) {
                    return;
                }
                SetState(pl, CartSt.Idle, "released", "");
            }
            if (now < pl.ResumeAt) {
                return;
            }
            if (pl.State == CartSt.Overdrive) {
                // Overdrive ends on timeout, owner death, or arrival. Arrival is within ArriveDist
                // plus half the cart length of the target, or on the last waypoint within 1 m of
                // the path end.
                if (now >= pl.End) {
                    EndOverdrive(pl, "time up");
                    return;
                }
                if (pl.Owner == null || !Game.IsAlive(pl.Owner)) {
                    EndOverdrive(pl, "caster down");
                    return;
                }
                Vector3 target = pl.Target - pos;
                target.y = 0f;
                Vector3 dest = (pl.Path.Length != 0) ? (pl.Path[pl.Path.Length - 1] - pos) : target;
                dest.y = 0f;
                if (target.magnitude <= ArriveDist + pl.HalfLength || (pl.Path.Length != 0 && pl.Index >= pl.Path.Length - 1 && dest.magnitude <= 1f)) {
                    EndOverdrive(pl, "arrived");
                    return;
                }
            } else {
                PlayerAvatar owner = pl.Owner;
                if (owner == null || !Game.IsAlive(owner)) {
                    SetState(pl, CartSt.Idle, "Cartwright down", "waiting");
                    return;
                }
                // The follow range stat is clamped to 0..20 m, so a zero stat leaves the cart
                // waiting "too far" whenever the owner has moved at all.
                float range = Mathf.Clamp(ClassStats.Get(owner, "cartwright.follow"), 0f, 20f);
                Vector3 to = owner.transform.position - pos;
                to.y = 0f;
                float ownerDist = to.magnitude;
                float keep = Plugin.Cfg.CartFollowDistance.Value + pl.HalfLength;
                pl.OwnerDist = ownerDist;
                // With follow switched off the cart drives slowly (1.5 base, 2 top) to a parking
                // spot. If FollowOffSpot finds none, the pilot is flagged for removal.
                if (pl.FollowOff) {
                    Vector3? parkAt = FollowOffSpot(pl, pos, now);
                    if (!parkAt.HasValue) {
                        SetState(pl, CartSt.Idle, "follow off", "follow off");
                        pl.Remove = true;
                        return;
                    }
                    pl.GoalHud = "follow off - clearing the way";
                    pl.Target = parkAt.Value;
                    pl.BaseSpeed = Mathf.Clamp(1.5f, 0f, Plugin.Cfg.CartMaxSpeed.Value);
                    pl.TopSpeed = 2f;
                } else {
                    if (pl.AwaitOwner) {
                        // A parked cart waits until the owner comes within the keep distance plus
                        // 2 m before it follows again.
                        if (ownerDist > keep + 2f) {
                            SetState(pl, CartSt.Idle, "parked", "parked - push it or walk up to it");
                            return;
                        }
                        pl.AwaitOwner = false;
                        CartLog(pl, "its Cartwright walked up: following again");
                    }
                    if (ownerDist > range) {
                        SetState(pl, CartSt.Idle, "too far", "waiting (too far)");
                        pl.Path = Array.Empty<Vector3>();
                        pl.Trail.Clear();
                        return;
                    }
                    // A stuck cart sits out its StuckUntil window, then drops back to Idle and
                    // tries a new route.
                    if (pl.State == CartSt.Stuck) {
                        if (now < pl.StuckUntil) {
                            return;
                        }
                        SetState(pl, CartSt.Idle, "trying again", "");
                    }
                    FollowTarget ft = FollowGoal(pl, owner, pos, now, keep);
                    pl.GoalHud = ft.Hud;
                    // A Hold goal stops the cart. The state only drops to Idle if it was actually
                    // moving or following, which avoids resending state every tick.
                    if (ft.Hold) {
                        if (pl.Moving || pl.State == CartSt.Following) {
                            SetState(pl, CartSt.Idle, ft.Hud, "");
                        }
                        Halt(pl, ft.Hud);
                        return;
                    }
                    Vector3 toGoal = ft.Goal - pos;
                    toGoal.y = 0f;
                    float remaining = toGoal.magnitude - ft.StopDist;
                    float talent = CartTalentMult(owner, true);
                    float fTop = Mathf.Min(Plugin.Cfg.CartFollowMaxSpeed.Value * SprintRef(owner) * talent, Plugin.Cfg.CartMaxSpeed.Value);
                    float ownerSpeed = PlayerSpeed(owner);
                    float catchUp = Plugin.Cfg.CartFollowCatchUp.Value * talent;
                    // Spot goals use a gentle speed: at least 1.2 when more than 1 m remains,
                    // capped at 70% or 80% of top speed. Otherwise the cart matches owner speed
                    // plus catch-up. Example: owner at 3 m/s, catch-up 0.5, 2 m remaining gives 3
                    // + 0.5*2 = 4, clamped to fTop.
                    pl.BaseSpeed = ft.Spot
                        ? Mathf.Clamp(Mathf.Max(remaining > 1f ? 1.2f : 0f, catchUp * remaining * 1.5f), 0f, fTop * ((ft.Hud == "making way") ? 0.7f : 0.8f))
                        : Mathf.Clamp(ownerSpeed + catchUp * remaining, 0f, fTop);
                    pl.TopSpeed = fTop;
                    bool matchSpeed = ft.Spot || ownerSpeed < 0.3f;
                    // Stopping uses hysteresis. An idle cart stays put while under 0.4 m (spot) or
                    // 0.6 m of the goal. A moving cart halts only at 0.15 m, below 0.3 m/s, and
                    // when heading to a spot or the owner is nearly still.
                    if (!pl.Moving ? (remaining < (ft.Spot ? 0.4f : 0.6f)) : (remaining <= 0.15f && pl.CurSpeed < 0.3f && matchSpeed)) {
                        Halt(pl, (pl.State == CartSt.Following) ? ((ft.Hud != "") ? ft.Hud : "following") : HudText(pl));
                        return;
                    }
                    // The target only moves once the goal has shifted more than 1.2 m (1.44 is 1.2
                    // squared) and the last plan is over 0.5 s old, so small owner movements do
                    // not cause a replan every tick.
                    if (pl.Path.Length == 0 || ((ft.Goal - pl.Target).sqrMagnitude > 1.44f && now - pl.PathAt > 0.5f)) {
                        pl.Target = ft.Goal;
                    }
                }
            }
            if (now < pl.StuckUntil) {
                return;
            }
            // Replan when there is no path, when flagged blocked (at most every 0.5 s), or,
            // outside overdrive, when the target has moved over 1 m from what the path was planned
            // for.
            if (pl.Path.Length == 0 || (pl.Blocked && now - pl.PathAt > 0.5f) || (pl.State != CartSt.Overdrive && (pl.PlannedFor - pl.Target).sqrMagnitude > 1f)) {
                // Plan returns an empty string on success; any other text is the reason no route
                // was found.
                string why = Plan(pl, pl.Target);
                if (why != "") {
                    pl.Path = Array.Empty<Vector3>();
                    if (pl.State == CartSt.Overdrive) {
                        if (pl.Owner != null) {
                            Net.SendNotice(pl.Owner, Notice.Popup, 0f, why);
                        }
                        EndOverdrive(pl, "no route");
                        return;
                    }
                    bool big = why.StartsWith("Load too big");
                    // The "load too big" popup is skipped while SentState already holds that text,
                    // so a cart stuck for that reason does not repeat the popup on every retry.
                    if (big && pl.SentState != "load too big for this route" && pl.Owner != null) {
                        Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Load too big for this route");
                    }
                    SetState(pl, CartSt.Stuck, "no route: " + why, big ? "load too big for this route" : "no route");
                    StopWhy(pl, why);
                    // After a failed plan the cart waits 3 s before the next attempt.
                    pl.StuckUntil = now + 3f;
                    return;
                }
            }
            if (pl.Path.Length == 0) {
                return;
            }
            SmoothPath(pl, pos);
            ScanAhead(pl, pos, now);
            // A back-up phase is cancelled early if there is no floor behind the cart, measured
            // half a metre past its rear.
            if (now < pl.BackUntil && !GroundY(pl, pos + pl.BackDir * (pl.HalfLength + 0.5f) + UnityEngine.Vector3.up * 1.2f, out _).HasValue) {
                pl.BackUntil = 0f;
            }
            // A stopped cart restarts its progress clock here, so time spent standing still does
            // not count toward the stuck watchdog.
            if (!pl.Moving) {
                pl.ProgressPos = pos;
                pl.ProgressAt = now;
            }
            if (pl.State != CartSt.Overdrive) {
                SetState(pl, CartSt.Following, "moving", "");
            }
            pl.Moving = true;
            RamCheck(pl.Cart, pl.Owner);
            ReleaseBrakes(pl);
            SendCartState(pl, HudText(pl));
            // Moving more than 0.4 m (0.16 is 0.4 squared) counts as progress and clears the
            // reroute count.
            if ((pos - pl.ProgressPos).sqrMagnitude > 0.16f) {
                pl.ProgressPos = pos;
                pl.ProgressAt = now;
                pl.Reroutes = 0;
            } else if (now - pl.ProgressAt > 3f && now >= pl.BackUntil && pl.WaitSince < 0f) {
                if (pl.Reroutes < 2) {
                    pl.Reroutes++;
                    pl.BackUntil = now + 1f;
                    pl.BackDir = -FlatDir(pl, pos);
                    pl.Blocked = true;
                    pl.ProgressAt = now;
                    DiagLog(string.Format("cart: no progress - backing up and re-routing ({0}/2)", pl.Reroutes));
                } else {
                    if (pl.Owner != null) {
                        Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Cart stuck");
                    }
                    Net.SendFx(Fx.Beacon, pos, 1.2f, 6f);
                    if (pl.State == CartSt.Overdrive) {
                        EndOverdrive(pl, "stuck");
                        return;
                    }
                    SetState(pl, CartSt.Stuck, "no progress", "stuck");
                    pl.StuckUntil = now + 8f;
                    pl.Reroutes = 0;
                    pl.ProgressAt = now + 8f;
                    return;
                }
            }
            // Records a safe position every 0.5 s while driving, as is also done while grabbed.
            if (now >= pl.NextSafe) {
                pl.NextSafe = now + 0.5f;
                NoteSafe(pl, pos);
            }
        }

        /// <summary>
        /// Flat unit direction from the cart to its current waypoint, with the index clamped to the
        /// last point. Falls back to the cart's forward when there is no path or the waypoint is
        /// under 1 cm away.
        /// </summary>
        private Vector3 FlatDir(Pilot pl, Vector3 pos) {
            if (pl.Path.Length == 0) {
                return pl.Cart.transform.forward;
            }
            Vector3 to = pl.Path[Mathf.Min(pl.Index, pl.Path.Length - 1)] - pos;
            to.y = 0f;
            if (!(to.sqrMagnitude > 0.0001f)) {
                return pl.Cart.transform.forward;
            }
            return to.normalized;
        }

        /// <summary>
        /// Sets SpeedLimit, a 0..1 fraction of base speed, plus the Slow reason. It also sets the
        /// Door, LineUp, Nudge and Blocked flags that steering and TickPilot read.
        /// </summary>
        private void ScanAhead(Pilot pl, Vector3 pos, float now) {
            Vector3 fwd = SteerDir(pl, pos);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            VizBegin(pl, pos);
            float drive = pl.CurSpeed;
            // The probe distance grows with speed. Example: half length 0.6 at 2 m/s gives 0.6 +
            // 0.5 + 1.0 = 2.1 m ahead.
            float look = pl.HalfLength + 0.5f + drive * 0.5f;
            float width = pl.HalfWidth + 0.1f;
            float limit = 1f;
            float? eyeFloor = GroundY(pl, pos + UnityEngine.Vector3.up * 0.5f, out Vector3 eyeNormal);
            bool trap = false;
            string trapWhy = "";
            _sides[0] = 0f;
            _sides[1] = -width;
            _sides[2] = width;
            // Three floor probes, centre then left and right at half width plus 0.1 m, each cast
            // down from 1.2 m up. The first hazard found stops the loop.
            foreach (float side in _sides) {
                Vector3 probe = pos + fwd * look + right * side + UnityEngine.Vector3.up * 1.2f;
                float? floor = GroundY(pl, probe, out Vector3 normal);
                if (floor == null) {
                    // A missing floor on a side probe is forgiven when a wall stands there, since
                    // the probe simply landed inside it.
                    if (side != 0f && WallAt(pl, pos + fwd * look + UnityEngine.Vector3.up * 0.4f, probe + UnityEngine.Vector3.down * 0.8f)) {
                        VizMark(pl, probe, probe + UnityEngine.Vector3.down * 1.2f, UnityEngine.Color.blue);
                        continue;
                    }
                    trap = true;
                    trapWhy = string.Format("no floor {0} ({1:0.0}m)", side == 0f ? "ahead" : (side < 0f ? "ahead-left" : "ahead-right"), look);
                    VizMark(pl, probe, probe + UnityEngine.Vector3.down * 2.8f, UnityEngine.Color.red);
                    break;
                }
                VizMark(pl, probe, new UnityEngine.Vector3(probe.x, floor.Value, probe.z), UnityEngine.Color.green);
                // drop is the probed floor height minus the floor under the cart. It is treated as
                // 0 when the cart's own floor ray hit nothing, so negative means lower ground
                // ahead.
                float drop = eyeFloor.HasValue ? floor.Value - eyeFloor.Value : 0f;
                if (side == 0f) {
                    // The centre probe traps on a slope steeper than MaxSlope with more than 0.12
                    // m of height change, or on any step up or down beyond MaxStep. Side probes
                    // only trap on a drop downward.
                    if (UnityEngine.Vector3.Angle(normal, UnityEngine.Vector3.up) > MaxSlope && UnityEngine.Mathf.Abs(drop) > 0.12f) {
                        trap = true;
                        trapWhy = string.Format("too steep ahead ({0:0}deg, {1:+0.00;-0.00}m)", UnityEngine.Vector3.Angle(normal, UnityEngine.Vector3.up), drop);
                        break;
                    }
                    if (UnityEngine.Mathf.Abs(drop) > MaxStep) {
                        trap = true;
                        trapWhy = string.Format("step / stairs ahead ({0:+0.00;-0.00}m)", drop);
                        break;
                    }
                    continue;
                }
                if (-drop > MaxStep) {
                    trap = true;
                    trapWhy = string.Format("drop {0} of the path ({1:0.00}m)", side < 0f ? "left" : "right", -drop);
                    break;
                }
            }
            pl.Slow = "";
            // Any trap forces a full stop and marks the path blocked so TickPilot replans.
            if (trap) {
                limit = 0f;
                pl.Slow = "edge ahead";
                StopWhy(pl, trapWhy);
                pl.Blocked = true;
            } else {
                if (eyeFloor.HasValue && UnityEngine.Vector3.Angle(eyeNormal, UnityEngine.Vector3.up) > 15f) {
                    Limit(pl, ref limit, 0.75f, "slope");
                }
                if (UnityEngine.AI.NavMesh.FindClosestEdge(pos, out UnityEngine.AI.NavMeshHit edge, -1) && edge.distance < pl.HalfWidth + 0.15f) {
                    Limit(pl, ref limit, 0.75f, "tight spot");
                }
                pl.LineUp = false;
                // Looks for a gate point within 3 m (9 is 3 squared), starting one waypoint behind
                // the index. Far points at or behind the index are skipped, and the scan stops at
                // the first far point ahead.
                for (int gi = Mathf.Max(0, pl.Index - 1); gi < pl.Path.Length && gi < pl.Gate.Length; gi++) {
                    if ((pl.Path[gi] - pos).sqrMagnitude > 9f) {
                        if (gi <= pl.Index) {
                            continue;
                        }
                        break;
                    }
                    if (pl.Gate[gi]) {
                        pl.LineUp = true;
                        break;
                    }
                }
                if (pl.LineUp) {
                    // Doorway speed is a percentage clamped to 20..100.
                    Limit(pl, ref limit, Mathf.Clamp(Plugin.Cfg.CartDoorwaySpeed.Value, 20f, 100f) / 100f, "lining up for an opening");
                }
                if (pl.Index < pl.Path.Length - 1 && pl.BaseSpeed > 0.1f) {
                    Vector3 to = pl.Path[pl.Index] - pos;
                    to.y = 0f;
                    Vector3 nxt = pl.Path[pl.Index + 1] - pl.Path[pl.Index];
                    nxt.y = 0f;
                    float bend = nxt.sqrMagnitude > 0.01f && to.sqrMagnitude > 0.0001f ? Vector3.Angle(to, nxt) : 0f;
                    float cornerAt = Plugin.Cfg.CartCornerAngle.Value;
                    if (bend > cornerAt) {
                        // Corner speed falls from full base speed at the configured angle to the
                        // minimum percentage (clamped 15..100) at 150 degrees.
                        float safeT = Mathf.Lerp(1f, Mathf.Clamp(Plugin.Cfg.CartCornerMinSpeed.Value, 15f, 100f) / 100f, Mathf.InverseLerp(cornerAt, 150f, bend));
                        float corner = pl.BaseSpeed * safeT;
                        // Allows the speed from which the cart can still brake to corner speed
                        // before the corner, keeping 0.5 m spare: v = sqrt(c^2 + 2*a*d). Example:
                        // base 4, corner 2, decel 6, 2.5 m to the waypoint gives sqrt(4 + 24) ≈
                        // 5.3, a ratio above 1, so no limit. At 0.5 m the ratio is 0.5.
                        float atAngle = Mathf.Sqrt(corner * corner + 2f * Decel(pl) * Mathf.Max(0f, to.magnitude - 0.5f));
                        Limit(pl, ref limit, atAngle / pl.BaseSpeed, string.Format("corner {0:0}deg", bend));
                    }
                }
            }
            pl.Door = false;
            // Braking distance at the current speed plus 0.6 m; this is also the length of the box
            // cast.
            float stopDist = pl.CurSpeed * pl.CurSpeed / (2f * Decel(pl)) + 0.6f;
            Vector3 halfWide = new UnityEngine.Vector3(pl.HalfWidth + 0.03f, UnityEngine.Mathf.Max(0.2f, pl.Height / 2f - 0.2f), 0.1f);
            // The box starts at the front face, at mid height, and is as wide as the cart. The
            // layer mask -5 has every bit set except bit 2.
            int n = Physics.BoxCastNonAlloc(pos + UnityEngine.Vector3.up * (pl.Height / 2f + 0.1f) + fwd * pl.HalfLength, halfWide, fwd, _rayHits, UnityEngine.Quaternion.LookRotation(fwd), stopDist, -5, QueryTriggerInteraction.Ignore);
            bool ahead = false;
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++) {
                Collider c = _rayHits[i].collider;
                // Hits are skipped when they are the cart or its cargo, boxes already overlapping
                // at the start (distance 0), or surfaces flat enough to drive on. The constant
                // converts degrees to radians.
                if (c == null || IsSelfOrCargo(pl, c) || _rayHits[i].distance <= 0f || Vector3.Dot(_rayHits[i].normal, Vector3.up) > Mathf.Cos(MaxSlope * 0.017453292f)) {
                    continue;
                }
                PlayerAvatar grabber = c.GetComponentInParent<PlayerAvatar>();
                // In mode 0 the owner's own body is not treated as a blocker.
                if (grabber != null && pl.Mode == 0 && grabber == pl.Owner) {
                    continue;
                }
                if (grabber != null || c.GetComponentInParent<EnemyRigidbody>() != null || c.GetComponentInParent<Enemy>() != null) {
                    ahead = true;
                } else if (c.GetComponentInParent<PhysGrabHinge>() != null) {
                    pl.Door = true;
                } else {
                    float side = Vector3.Dot(_rayHits[i].point - pos, right);
                    // A fixed object well off to one side, beyond 55% of the half width, is
                    // treated as a door frame. Nudge shifts 0.25 away from it, within ±0.5, and
                    // the cart slows to 60% instead of stopping.
                    if (!IsMovable(c) && Mathf.Abs(side) > pl.HalfWidth * 0.55f) {
                        pl.Nudge = Mathf.Clamp(pl.Nudge - Mathf.Sign(side) * 0.25f, -0.5f, 0.5f);
                        Limit(pl, ref limit, 0.6f, "lining up (frame beside)");
                        VizMark(pl, _rayHits[i].point, _rayHits[i].point + UnityEngine.Vector3.up * 0.5f, new UnityEngine.Color(1f, 0.6f, 0f));
                    } else {
                        VizMark(pl, _rayHits[i].point, _rayHits[i].point + UnityEngine.Vector3.up * 0.8f, UnityEngine.Color.red);
                        if (_rayHits[i].distance < nearest) {
                            nearest = _rayHits[i].distance;
                            pl.BlockName = c.name;
                        }
                    }
                }
            }
            // A person or enemy ahead stops the cart. After 3 s of waiting it flags Blocked to
            // force a replan, then restarts the wait timer.
            if (ahead) {
                limit = 0f;
                pl.Slow = "waiting for someone in the way";
                if (pl.WaitSince < 0f) {
                    pl.WaitSince = now;
                }
                if (now - pl.WaitSince > 3f) {
                    pl.Blocked = true;
                    pl.WaitSince = now;
                }
            } else {
                // WaitSince of -1 means "not waiting"; the progress watchdog in TickPilot checks
                // this.
                pl.WaitSince = -1f;
            }
            if (pl.Door) {
                Limit(pl, ref limit, 0.45f, "pushing a door");
            }
            if (nearest < float.MaxValue) {
                // Speed scales with clearance beyond 0.3 m over the braking distance (at least
                // 0.5), with a floor of 0.15. Under 0.3 m it is a full stop. Example: 1.3 m clear,
                // stopDist 2 gives 0.5.
                Limit(pl, ref limit, (nearest >= 0.3f) ? UnityEngine.Mathf.Max(0.15f, UnityEngine.Mathf.Clamp01((nearest - 0.3f) / UnityEngine.Mathf.Max(0.5f, stopDist))) : 0f, string.Format("obstacle {0:0.0}m ({1})", nearest, pl.BlockName));
                if (nearest < 0.3f) {
                    StopWhy(pl, string.Format("blocked by {0} {1:0.00}m ahead", pl.BlockName, nearest));
                }
                // Within 0.5 m of an obstacle the path is flagged blocked, but only when the
                // current plan is over 1 s old.
                if (nearest < 0.5f && now - pl.PathAt > 1f) {
                    pl.Blocked = true;
                }
            }
            if (ahead) {
                StopWhy(pl, "waiting for someone in the way");
            }
            // The stop reason is cleared only when nothing is stopping the cart.
            if (!trap && !ahead && nearest >= 0.3f) {
                StopWhy(pl, "");
            }
            pl.SpeedLimit = limit;
            VizEnd(pl);
        }

        /// <summary>
        /// Casts 2.8 m straight down and returns the nearest hit height, skipping the cart, its
        /// cargo and movable objects. Returns null when nothing solid is found; the normal then
        /// stays straight up.
        /// </summary>
        private float? GroundY(Pilot pl, Vector3 from, out Vector3 normal) {
            normal = UnityEngine.Vector3.up;
            int count = Physics.RaycastNonAlloc(from, UnityEngine.Vector3.down, _rayHits, 2.8f, -5, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            float? fy = default;
            for (int i = 0; i < count; i++) {
                Collider c = _rayHits[i].collider;
                if (c != null && !IsSelfOrCargo(pl, c) && !IsMovable(c) && _rayHits[i].distance < nearest) {
                    nearest = _rayHits[i].distance;
                    fy = _rayHits[i].point.y;
                    normal = _rayHits[i].normal;
                }
            }
            return fy;
        }
        /// <summary>
        /// Keeps the strictest limit. Its reason replaces pl.Slow only when the new value is
        /// strictly lower, so the first of several equal limits names the cause.
        /// </summary>
        private static void Limit(Pilot pl, ref float limit, float v, string why) {
            if (v >= limit) {
                return;
            }
            limit = v;
            pl.Slow = why;
        }
        /// <summary>
        /// Acceleration is top speed (at least 1.5) over the configured ramp time (at least 0.2 s),
        /// clamped to 1.5..9. Example: top 4 with 1 s gives 4.
        /// </summary>
        private static float Accel(Pilot pl) {
            return Mathf.Clamp(Mathf.Max(pl.TopSpeed, 1.5f) / Mathf.Max(0.2f, Plugin.Cfg.CartAccelTime.Value), 1.5f, 9f);
        }
        /// <summary>
        /// Braking is 1.5 times acceleration, capped at 10.
        /// </summary>
        private static float Decel(Pilot pl) {
            return Mathf.Min(Accel(pl) * 1.5f, 10f);
        }
        /// <summary>
        /// Speed multiplier for carried mass: the penalty percent (0..25) scales with the load
        /// fraction. Example: 20% penalty, 50 of 100 full mass gives 1 - 0.2*0.5 = 0.9.
        /// </summary>
        private static float LoadFactor(Pilot pl) {
            return 1f - Mathf.Clamp(Plugin.Cfg.CartLoadPenalty.Value, 0f, 25f) / 100f * Mathf.Clamp01(pl.LoadMass / Mathf.Max(1f, Plugin.Cfg.CartFullLoadMass.Value));
        }
        /// <summary>
        /// Percent speed bonus from talent stats, each clamped to 0..200. Drive power only counts
        /// when following. The total is capped by config; example: 30 + 20 gives 1.5 if the cap is
        /// at least 50.
        /// </summary>
        private static float CartTalentMult(PlayerAvatar p, bool follow) {
            if (p == null) {
                return 1f;
            }
            float bonus = Mathf.Clamp(ClassStats.Get(p, "cartwright.cart_speed"), 0f, 200f) + Mathf.Clamp(ClassStats.Get(p, "cartwright.follow_speed"), 0f, 200f);
            if (follow) {
                bonus += Mathf.Clamp(ClassStats.Get(p, "cartwright.drive_power"), 0f, 200f);
            }
            return 1f + Mathf.Clamp(bonus, 0f, Plugin.Cfg.CartSpeedBonusCap.Value) / 100f;
        }
        /// <summary>
        /// Tracks each player's horizontal speed from position deltas, keyed by actor number. The
        /// first sighting only seeds the record, with Peak at the configured sprint speed.
        /// </summary>
        private void TickPlayerSpeeds(List<PlayerAvatar> players, float now) {
            foreach (PlayerAvatar p in players) {
                if (p == null) {
                    continue;
                }
                int actor = Game.ActorNumber(p);
                Vector3 pos = p.transform.position;
                if (!this._movers.TryGetValue(actor, out Mover m)) {
                    this._movers[actor] = new Mover { Pos = pos, At = now, Peak = Plugin.Cfg.CartSprintSpeed.Value };
                    continue;
                }
                float dt = now - m.At;
                // Samples under 0.05 s apart are ignored, letting position build up for a steadier
                // estimate.
                if (dt < 0.05f) {
                    continue;
                }
                { UnityEngine.Vector3 d0 = pos - m.Pos;
                m.Pos = pos;
                m.At = now;
                // Gaps over 0.5 s, vertical speed over 2.5 m/s, or horizontal speed over 15 m/s
                // are treated as teleports or falls. Position still updates, but speed does not.
                if (dt <= 0.5f && UnityEngine.Mathf.Abs(d0.y) / dt <= 2.5f) {
                    d0.y = 0f;
                    float inst = d0.magnitude / dt;
                    if (!(inst > 15f)) {
                        m.Speed = UnityEngine.Mathf.Lerp(m.Speed, inst, 0.5f);
                        m.Vel = UnityEngine.Vector3.Lerp(m.Vel, d0 / dt, 0.5f);
                        float cap = Plugin.Cfg.CartSprintSpeed.Value;
                        // Peak eases toward the configured sprint speed at 0.05 m/s per second.
                        // Smoothed speed can push it up to 1.8 times that speed, so the sprint
                        // reference adapts to what the player really does.
                        m.Peak = UnityEngine.Mathf.Max(UnityEngine.Mathf.MoveTowards(m.Peak, cap, 0.05f * dt), UnityEngine.Mathf.Min(m.Speed, cap * 1.8f));
                    }
                } }
            }
            if (Plugin.Cfg.CartSpeedLog.Value && now >= this._moverLogAt) {
                this._moverLogAt = now + 2f;
                List<string> desc = new List<string>();
                foreach (PlayerAvatar p in players) {
                    if (p != null && this._movers.TryGetValue(Game.ActorNumber(p), out Mover m)) {
                        desc.Add(string.Format("{0} {1:0.0} m/s (sprint seen {2:0.0})", Game.Get<string>(p, "playerName", "?"), m.Speed, m.Peak));
                    }
                }
                Plugin.Log.LogInfo("[cart speed] players: " + string.Join(", ", desc.ToArray()));
            }
        }
        /// <summary>
        /// Returns 0 for a player not seen yet.
        /// </summary>
        private float PlayerSpeed(PlayerAvatar p) {
            return _movers.TryGetValue(Game.ActorNumber(p), out Mover m) ? m.Speed : 0f;
        }
        /// <summary>
        /// Returns a zero vector for a player not seen yet.
        /// </summary>
        private UnityEngine.Vector3 PlayerVel(PlayerAvatar p) {
            return _movers.TryGetValue(Game.ActorNumber(p), out Mover m) ? m.Vel : UnityEngine.Vector3.zero;
        }
        /// <summary>
        /// Sprint reference for follow top speed: the observed peak clamped to 60%..180% of the
        /// configured sprint speed, or the configured value when the player is unknown.
        /// </summary>
        private float SprintRef(PlayerAvatar p) {
            float cap = Plugin.Cfg.CartSprintSpeed.Value;
            return (p == null || !this._movers.TryGetValue(Game.ActorNumber(p), out Mover m)) ? cap : UnityEngine.Mathf.Clamp(m.Peak, cap * 0.6f, cap * 1.8f);
        }
        /// <summary>
        /// Skips the current waypoint when the next one can be reached directly. This is refused at
        /// the last point, at or next to a gate, beyond 15 m (225 is 15 squared), when the NavMesh
        /// ray is blocked, when the midpoint is near a NavMesh edge, or when RouteClear fails. It
        /// advances at most one waypoint per call.
        /// </summary>
        private void SmoothPath(Pilot pl, Vector3 pos) {
            if (pl.Index >= pl.Path.Length - 1) {
                return;
            }
            if ((pl.Index < pl.Gate.Length && pl.Gate[pl.Index]) || (pl.Index + 1 < pl.Gate.Length && pl.Gate[pl.Index + 1])) {
                return;
            }
            Vector3 target = pl.Path[pl.Index + 1];
            if ((target - pos).sqrMagnitude > 225f) {
                return;
            }
            if (!NavMesh.SamplePosition(pos, out NavMeshHit from, 1.5f, -1)) {
                return;
            }
            if (NavMesh.Raycast(from.position, target, out NavMeshHit _, -1)) {
                return;
            }
            if (NavMesh.FindClosestEdge((from.position + target) * 0.5f, out NavMeshHit edge, -1) && edge.distance < pl.HalfWidth + 0.3f) {
                return;
            }
            _leg[0] = from.position;
            _leg[1] = target;
            if (RouteClear(pl, _leg, pl.HalfWidth + 0.03f, pl.Height)) {
                pl.Index++;
            }
        }
        /// <summary>
        /// Steers toward a point a set distance along the path. The distance is 0.7 m when lining
        /// up, else 1 m plus a quarter of speed, up to 2.5 m. Example: at 2 m/s, look 1.5 m, with
        /// the first waypoint 1 m away, the aim is 0.5 m along the next leg.
        /// </summary>
        private Vector3 SteerDir(Pilot pl, Vector3 pos) {
            float look = pl.LineUp ? 0.7f : UnityEngine.Mathf.Clamp(1f + pl.CurSpeed * 0.25f, 1f, 2.5f);
            UnityEngine.Vector3 start = new UnityEngine.Vector3(pos.x, 0f, pos.z);
            for (int i = pl.Index; i < pl.Path.Length; i++) {
                UnityEngine.Vector3 wp = new UnityEngine.Vector3(pl.Path[i].x, 0f, pl.Path[i].z);
                float dist = (wp - start).magnitude;
                // The last waypoint is always used as the aim even when closer than the look
                // distance, so the cart keeps pointing at the path end.
                if (dist >= look || i == pl.Path.Length - 1) {
                    UnityEngine.Vector3 d = (dist > 0.0001f ? start + (wp - start) * UnityEngine.Mathf.Min(1f, look / dist) : wp) - new UnityEngine.Vector3(pos.x, 0f, pos.z);
                    if (!(d.sqrMagnitude > 0.0001f)) {
                        return pl.Cart.transform.forward;
                    }
                    return d.normalized;
                }
                look -= dist;
                start = wp;
            }
            // Reached only when Index is past the end of the path.
            return FlatDir(pl, pos);
        }
        /// <summary>
        /// Stops the cart and hands physics back through RestorePhysics. StoppedAt is stamped only
        /// on a moving-to-stopped change, which opens TickPilot's 2 s fall-check window.
        /// </summary>
        private void Halt(Pilot pl, string state) {
            if (pl.Moving) {
                pl.StoppedAt = UnityEngine.Time.time;
            }
            pl.Moving = false;
            pl.CurSpeed = 0f;
            pl.Boost = 0f;
            pl.SpeedLimit = 0f;
            RestorePhysics(pl);
            SendCartState(pl, state);
        }
    }
}
