/*
 * Decides, on the host, how each player's stats change play and where each owner's cart should go.
 * Stat passives run from a holding hook and from a per-tick sweep. That sweep compares each
 * player's health with the value seen last tick and times how long they have stayed crouched and
 * still. For carts, FollowGoal is the per-tick decision: it records the owner's trail, checks its
 * cases in a fixed priority order, and returns a FollowTarget built by GoTo or HoldWith.
 * Clearance, SideWalls and WallDist are the shared NavMesh and physics probes, and
 * CenterThroughOpenings fills the shared _centered and _centeredGate lists through AddPoint, so
 * those lists only hold the plan just built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RepoRPG
{
    // Host-side class logic: per-player passives (steady hands, reel-in, porter, ghosting)
    // and the party carts that follow their owners. Covers trail following, making way,
    // parking beside the owner, waiting out monsters and open extractions, and the fit
    // check that centres a route through tight openings against the level's walls.
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>
        /// Extra half-width the route planner adds on top of the cart's own; a channel whose
        /// average side distance is below HalfWidth plus this fails the fit check.
        /// </summary>
        private const float FitMargin = 0.03f;
        private static Material _vizMat;
        private NavMeshPath _navPath;
        private const float EdgeMargin = 0.3f;
        private const float MaxSlope = 28f;
        private const float MaxStep = 0.3f;
        /// <summary>
        /// Used both as the shortest parking distance from the owner and as the ceiling for the
        /// upper wall-probe height in WallDist.
        /// </summary>
        private const float ArriveDist = 1.6f;
        private float _moverLogAt;
        private static PropertyInfo _dragProp;
        private static bool _dragLooked;
        private float _clientLogAt;
        private static bool _reportMoved;
        private float _debugLinesAt;
        private float _nextScene;
        private float _nextTick;
        private float _nextSlow;
        internal static bool DebugAnyClass;
        private int _teamHealthSig;
        private float _teamHealthNext;
        private float _teamHealthFull;
        private float _nextCourierTick;
        private const float PadRadius = 1f;
        private Vector3 _padPos;
        private bool _padLooked;
        private bool _padFound;
        private float _nextPadFx;
        private float _padCredit;
        private float _padBonus;
        private float _nextPadTick;
        private float _curseLevelStart;
        private float _nextCurseTick;
        private float _nextFightTick;
        private static BrawlFile _brawl;
        private float _nextGearTick;
        private float _nextMagnet;
        public const float MendExtraPct = 25f;
        private float _nextHingeScan;
        private const float FreshRoomSeconds = 45f;
        private float _nextRoomCheck;
        private float _nextWagon;
        private float _nextCartScan;
        private float _nextMendTick;
        private float _haulCredit;
        private static FieldInfo _currentHaul;
        private static FieldInfo _totalHaul;
        private static Type _explosionType;
        private static bool _explosionLooked;
        internal static Component LocalTarget;
        private float _drillNext;
        private float _drillScan;
        private static FieldInfo _epState;
        private static FieldInfo _epTimer;
        private static MethodInfo _teleport;
        private float _hitchNext;
        private float _chuteScan;
        private float _chuteNext;

        // A player is holding an object: the stat passives that act on the held object.
        private void AttrOnHolding(PlayerAvatar p, PhysGrabObject now, bool fresh)
        {
            // Steady hands: extra angular drag on whatever is held, scaled by the stat.
            float st = Mathf.Clamp(ClassStats.Get(p, "attr.steady"), 0f, 40f);
            // The stat is clamped to 0-40, so the drag passed on runs from 1 to 5; for example, a
            // stat of 20 gives 1 + 20/10 = 3.
            if (st > 0f && ClassStats.ClassOf(p) != "physicist") // the Physicist is left out
                now.OverrideAngularDrag(1f + st / 10f, 0.25f);
            // Reel-in (boon): a fresh grab is briefly indestructible.
            if (fresh)
            {
                // Only a fresh grab gets this, so holding on does not renew it; the clamped stat,
                // at most 3, is the value handed to OverrideIndestructible.
                float re = Mathf.Clamp(ClassStats.Get(p, "attr.reel_in"), 0f, 3f);
                if (re > 0f) now.OverrideIndestructible(re);
            }
        }

        // Per-tick runtime traits for every player: Porter's shrug (taking damage while
        // carrying a valuable makes the valuable briefly indestructible) and Ghosting (standing
        // still crouched for two seconds calms nearby monsters, and can do so again thirty
        // seconds later). Both host-driven - damage and the enemy AI are host-side.
        private void TickAttrHost(List<PlayerAvatar> players, float now)
        {
            // Cooldown between two Ghosting triggers. It is set the moment the trigger fires, even
            // when no monster is in range, so a crouch with nobody near still spends it.
            float calmFor = 30f;
            foreach (PlayerAvatar p in players)
            {
                if (p == null || p.playerHealth == null) continue;
                // Both _lastHp and _ghostAt are keyed by this actor number.
                int n = Game.ActorNumber(p);
                int hp = Game.Health(p.playerHealth);
                // A hit is a drop from the health stored on the previous tick; a player's first
                // tick only records a baseline, and healing never triggers the shrug.
                if (_lastHp.TryGetValue(n, out int had) && hp < had)
                {
                    // the porter shrug: a hit protects the valuable being carried
                    if (ClassStats.Get(p, "attr.porter") > 0f)
                    {
                        PhysGrabObject held = HeldBy(p);
                        if (held != null && held.GetComponent<ValuableObject>() != null)
                            held.OverrideIndestructible(1f);
                    }
                }
                // Stored after the comparison on every tick, so the next tick compares against
                // this value.
                _lastHp[n] = hp;
                float g = Mathf.Clamp(ClassStats.Get(p, "attr.ghosting"), 0f, 6f);
                // Players without the stat, or dead ones, lose their record, so their stillness
                // clock starts fresh when they qualify again.
                if (g <= 0f || !Game.IsAlive(p)) { _ghostAt.Remove(n); continue; }
                bool still = Game.Get<bool>(p, "isCrouching", false) && StandingStill(p);
                // A missing entry reads as the default (0, 0): since 0 means the stillness clock
                // is not running, and redone 0 means no cooldown is pending.
                _ghostAt.TryGetValue(n, out (float since, float redone) st);
                // Moving or standing up resets only the clock; the cooldown in redone is kept.
                if (!still) { st.since = 0f; _ghostAt[n] = st; continue; }
                if (st.since <= 0f) st.since = now;               // stillness clock starts
                // Example: crouched still from 10.0 s, the trigger fires at 12.0 s and sets redone
                // to 42.0 s; staying crouched keeps since at 10.0, so the next trigger comes at
                // 42.0 s.
                if (now - st.since >= 2f && now >= st.redone)     // ...after two seconds, and not within the cooldown
                {
                    st.redone = now + calmFor;
                    int count = 0;
                    // 225 is a squared distance, so monsters within 15 m (measured in 3D) are
                    // calmed, each with the clamped ghosting stat.
                    foreach (EnemyHealth m in Game.LivingEnemies())
                        if ((m.transform.position - p.transform.position).sqrMagnitude <= 225f) { CalmEnemy(m, g, 0f); count++; }
                    if (count > 0) Net.SendNotice(p, Notice.Text, 0f, "Ghosting: monsters lost your trail");
                }
                _ghostAt[n] = st;
            }
        }

        /// <summary>
        /// Builds a move order: drive to at and stop within stop. Spot is true for FollowGoal's
        /// fixed-spot orders (making way, loot, parking) and false for plain following; hud is the
        /// status text.
        /// </summary>
        private static ClassHost.FollowTarget GoTo(Vector3 at, float stop, bool spot, string hud)
        {
            return new ClassHost.FollowTarget { Goal = at, StopDist = stop, Spot = spot, Hud = hud };
        }

        /// <summary>
        /// Builds an order with Hold set and no goal; FollowGoal uses it for both of its waiting
        /// cases.
        /// </summary>
        private static ClassHost.FollowTarget HoldWith(string hud)
        {
            return new ClassHost.FollowTarget { Hold = true, Hud = hud };
        }

        // Where a following cart should go this tick: hold at an open extraction, step aside
        // when its owner walks straight at it, come to the owner holding a valuable, park
        // beside an owner who has stopped, otherwise chase a point on the owner's trail -
        // unless a monster sits on the route ahead.
        private ClassHost.FollowTarget FollowGoal(ClassHost.Pilot pl, PlayerAvatar o, Vector3 pos, float now, float follow)
        {
            ModConfig cfg = Plugin.Cfg;
            Vector3 opos = o.transform.position;
            // Only the horizontal part of the owner's velocity counts, so jumping or falling does
            // not read as walking.
            Vector3 vel = PlayerVel(o);
            vel.y = 0f;
            float speed = vel.magnitude;
            Vector3 toOwner = opos - pos;
            toOwner.y = 0f;
            float gap = toOwner.magnitude;
            // The trail is recorded before any early return, so it keeps growing while the cart
            // holds, yields or parks.
            RecordTrail(pl, o, opos, pos);
            // Below 0.3 m/s the owner starts or keeps the stillness clock; any faster movement
            // clears it to -1.
            if (speed < 0.3f)
            {
                if (pl.OwnerStillSince < 0f) pl.OwnerStillSince = now;
            }
            else pl.OwnerStillSince = -1f;
            // Example: the owner stops at 5.0 s and settled turns true after 5.6 s; parking is
            // only considered from then on.
            bool settled = pl.OwnerStillSince >= 0f && now - pl.OwnerStillSince > 0.6f;

            // Checked first, so an open extraction near the cart overrides every other case while
            // the owner is within the configured range; the search radius grows with the cart's
            // half-length.
            if (cfg.CartWaitAtExtraction.Value && gap <= cfg.CartExtractionWaitRange.Value
                && AtOpenExtraction(pos, 4f + pl.HalfLength))
                return HoldWith("waiting at extraction");

            if (cfg.CartMakeWay.Value)
            {
                // While a yield is active the cart keeps heading for the stored spot, so it does
                // not pick a side anew each tick during its 1.5 s.
                if (now < pl.YieldUntil) return GoTo(pl.YieldSpot, 0.3f, true, "making way");
                // the owner is walking straight at the cart: roll to the roomier side
                if (speed > 1f && gap < follow + 1.5f && gap > 0.1f
                    && Vector3.Dot(vel / speed, -toOwner / gap) > 0.75f)
                {
                    // A dot above 0.75 means the owner's heading points within about 41 degrees of
                    // the cart; side is the horizontal right-hand perpendicular of that heading.
                    Vector3 side = Vector3.Cross(Vector3.up, vel / speed);
                    float rightRoom = Clearance(pos + side * 2.2f, out Vector3 rightSpot);
                    float leftRoom = Clearance(pos - side * 2.2f, out Vector3 leftSpot);
                    // Both probes sit 2.2 m to each side. The roomier one is used only if it
                    // clears half-width plus 0.3 m; otherwise the cart does not yield and falls
                    // through to the later checks.
                    if (Mathf.Max(rightRoom, leftRoom) >= pl.HalfWidth + 0.3f)
                    {
                        pl.YieldSpot = rightRoom >= leftRoom ? rightSpot : leftSpot;
                        pl.YieldUntil = now + 1.5f;
                        // Dropping the park spot means a fresh one is chosen once the owner
                        // settles again.
                        pl.HasPark = false;
                        CartLog(pl, "making way for its Cartwright");
                        return GoTo(pl.YieldSpot, 0.3f, true, "making way");
                    }
                }
            }

            // Loot assist needs the owner under 1.2 m/s and holding a valuable for more than 0.5
            // s; going faster or letting go resets LootSince.
            if (cfg.CartLootAssist.Value && speed < 1.2f && HoldsValuable(o))
            {
                if (pl.LootSince < 0f) pl.LootSince = now;
                if (now - pl.LootSince > 0.5f)
                {
                    Vector3 f = o.transform.forward;
                    f.y = 0f;
                    if (f.sqrMagnitude > 0.01f)
                    {
                        f.Normalize();
                        Vector3 side = Vector3.Cross(Vector3.up, f);
                        float reach = 0.9f + pl.HalfLength;
                        // Tries straight ahead first, then about 39 degrees to either side (side
                        // weighted 0.8), at a reach that leaves room for the cart's length. The
                        // first probe with room and no monster within 3 m wins.
                        foreach (Vector3 dir in new[] { f, (f + side * 0.8f).normalized, (f - side * 0.8f).normalized })
                        {
                            if (Clearance(opos + dir * reach, out Vector3 spot) >= pl.HalfWidth + 0.1f
                                && !MonsterNear(spot, 3f, now))
                                return GoTo(spot, 0.25f, true, "coming for your loot");
                        }
                    }
                }
            }
            else pl.LootSince = -1f;

            // If the owner has settled but is more than follow + 4 m away, the park spot is kept
            // but not used, and the cart chases instead.
            if (cfg.CartParkBeside.Value && settled && gap < follow + 4f)
            {
                // A new spot is picked when there is none or the owner has moved over 1.5 m from
                // where the last pick was made; a failed pick leaves HasPark false, so the next
                // tick tries again.
                if (!pl.HasPark || (pl.ParkFor - opos).sqrMagnitude > 1.5f * 1.5f)
                    pl.HasPark = PickParkSpot(pl, o, opos, pos, follow, now);
                if (pl.HasPark) return GoTo(pl.ParkSpot, 0.3f, true, "parked beside you");
            }
            else if (!settled) pl.HasPark = false;

            Vector3 goal = opos;
            float stop = follow;
            // Trail chasing starts only once the cart is more than half a metre past the follow
            // distance and the trail has two or more points; otherwise the goal stays the owner,
            // with follow as the stop distance.
            if (cfg.CartFollowTrail.Value && pl.Trail.Count > 1 && gap > follow + 0.5f)
            {
                goal = TrailPoint(pl, opos, follow);
                stop = 0.3f;
                Vector3 toGoal = goal - pos;
                toGoal.y = 0f;
                // the trail point is right here or further from the owner than the cart: go straight for them
                if (toGoal.magnitude < 0.5f || (goal - opos).sqrMagnitude > (pos - opos).sqrMagnitude)
                {
                    goal = opos;
                    stop = follow;
                }
            }

            // The monster check needs a route with at least two points and applies only to this
            // final chase; the earlier holds and spot orders skip it.
            if (cfg.CartAvoidMonsters.Value && pl.Path.Length > 1 && MonsterOnRoute(pl, pos, now))
            {
                if (pl.DangerSince < 0f)
                {
                    pl.DangerSince = now;
                    CartLog(pl, "monster near the route: waiting");
                }
                // After CartMonsterWaitMax seconds the cart moves on with the monster still there.
                // DangerSince stays set, so it does not wait again until the route has been clear
                // once.
                if (now - pl.DangerSince < cfg.CartMonsterWaitMax.Value) return HoldWith("waiting (monster near)");
            }
            else pl.DangerSince = -1f;

            return GoTo(goal, stop, false, "");
        }

        // Host: a player flipped their cart-follow option. Turning follow off parks that
        // player's carts (rolling out of a narrow spot first); turning it on resumes
        // following. Carts in overdrive are left alone. Answers with the cartstate notice:
        // following / follow off.
        private void SetCartFollow(PlayerAvatar p, bool on)
        {
            // _followOff holds the actor numbers of players with follow switched off; wasOn makes
            // the log fire only on a real change, while the notice is sent every time.
            int n = Game.ActorNumber(p);
            bool wasOn = !_followOff.Contains(n);
            if (on) _followOff.Remove(n); else _followOff.Add(n);
            if (wasOn != on) DiagLog("host: " + Game.Get<string>(p, "playerName", "?") + " turned cart follow " + (on ? "on" : "off"));
            foreach (ClassHost.Pilot pl in _pilots.Values)
            {
                // Only this player's carts are touched, matched by avatar reference.
                if (pl.Owner != p || pl.State == ClassHost.CartSt.Overdrive) continue;
                // Turning follow back on also forgets any roll-out spot, so a later switch-off
                // picks a new one.
                if (on) { pl.FollowOff = false; pl.HasOffSpot = false; }
                else BeginFollowOff(pl);
            }
            if (on) Net.SendNotice(p, Notice.CartState, 0f, "following");
            else Net.SendNotice(p, Notice.CartState, 0f, "follow off");
        }

        // The cart's follow just turned off. If it sits in a narrow bay it first rolls
        // out of it (see FollowOffSpot), for at most six seconds, then parks.
        private void BeginFollowOff(ClassHost.Pilot pl)
        {
            // A repeated off request returns here, so it does not push the six-second deadline
            // back.
            if (pl.FollowOff) return;
            pl.FollowOff = true;
            pl.HasOffSpot = false;
            pl.FollowOffUntil = Time.time + 6f; // deadline for the narrow-spot roll-out
            pl.AwaitOwner = false;
            CartLog(pl, "follow turned off: parking");
        }
        // Where a cart whose follow was just turned off should roll before it parks: null
        // when it isn't in a narrow spot, the roll-out deadline has passed or it has reached
        // the chosen spot. Otherwise a point 1.2-3.6 m past its half-length along its route
        // (or backwards), where it is no longer wedged in; the choice is remembered until
        // the cart gets there.
        private Vector3? FollowOffSpot(ClassHost.Pilot pl, Vector3 pos, float now)
        {
            Vector3 fwd = pl.Cart.transform.forward;
            fwd.y = 0f;
            // A cart with no usable horizontal heading gets no roll-out spot.
            if (fwd.sqrMagnitude < 0.01f) { return null; }
            fwd.Normalize();
            // Past the deadline the roll-out is dropped even if the cart is still wedged.
            if (now > pl.FollowOffUntil) { return null; }
            if (!InNarrowSpot(pl, pos, fwd))
            {
                return null;
            }
            // Once chosen, the spot is reused until the cart is within 0.3 m. After that null
            // comes back while HasOffSpot stays set, so no second spot is picked during this
            // follow-off.
            if (pl.HasOffSpot)
            {
                if ((pl.FollowOffSpot - pos).sqrMagnitude >= 0.3f * 0.3f)
                {
                    return pl.FollowOffSpot;
                }
                return null;
            }
            // Uses the current route's direction when a route is loaded and the waypoint index is
            // in range, otherwise the cart's own heading; that way and the reverse are both tried.
            Vector3 d = pl.Path.Length > 1 && pl.Index < pl.Path.Length ? FlatDir(pl, pos) : fwd;
            foreach (Vector3 cand in new[] { d, -d })
            {
                // Distances start at 1.2 m past the half-length and grow in 0.8 m steps up to 3.6
                // m. The first NavMesh point within 0.6 m that is not itself narrow is kept; with
                // half-length 0.8 the nearest candidate is 2.0 m out.
                for (float dd = 1.2f; dd <= 3.6f; dd += 0.8f)
                {
                    if (!NavMesh.SamplePosition(pos + cand * (dd + pl.HalfLength), out NavMeshHit nh,
                            0.6f, -1)) continue;
                    if (!InNarrowSpot(pl, nh.position, cand))
                    {
                        pl.FollowOffSpot = nh.position;
                        pl.HasOffSpot = true;
                        CartLog(pl, $"follow off: rolling {dd + pl.HalfLength:0.0}m out of a narrow spot before parking");
                        return nh.position;
                    }
                }
            }
            return null;
        }

        // "In a narrow bay": within ~2 m of walls on both sides along its own axis, and
        // the open channel between them is actually tight (its half-width plus 0.5 m),
        // not just two far-off walls that happen to straddle it.
        private bool InNarrowSpot(ClassHost.Pilot pl, Vector3 at, Vector3 fwd)
        {
            // Example with half-width 0.6: walls at 0.8 and 1.2 m average 1.0, under 1.1, so the
            // spot is narrow; walls at 1.9 and 1.9 m average 1.9, so it is not.
            SideWalls(pl, at, fwd, 2f, out float l, out float r);
            return l < 2f && r < 2f && (l + r) / 2f < pl.HalfWidth + 0.5f;
        }

        // Host - every tick: keep a trail of footprints where this player has walked (one
        // every 0.75 m, snapped to the NavMesh, at most 45), so the cart can follow their
        // route instead of cutting corners. A jump of more than 6 m starts a new trail;
        // points the cart has already reached are dropped.
        private void RecordTrail(ClassHost.Pilot pl, PlayerAvatar o, Vector3 opos, Vector3 cartPos)
        {
            // The pilot's own list is changed in place; FollowGoal and TrailPoint read it
            // afterwards.
            List<Vector3> trail = pl.Trail;
            if (trail.Count > 0 && (trail[trail.Count - 1] - opos).sqrMagnitude > 36f) trail.Clear(); // respawned
            if (trail.Count == 0 || (trail[trail.Count - 1] - opos).sqrMagnitude > 0.75f * 0.75f)
            {
                // If the owner is more than 1.5 m from any NavMesh, no footprint is added, and the
                // spacing test runs again next tick.
                if (NavMesh.SamplePosition(opos, out NavMeshHit th, 1.5f, -1)) // footprints on the floor
                    trail.Add(th.position);
                // Keeps the 45 newest footprints by dropping the oldest.
                if (trail.Count > 45) trail.RemoveAt(0);
            }
            // drop the points already at (or behind) the cart
            int consume = -1;
            // Scans all but the newest point. consume ends as the last index within 1.5 m of the
            // cart horizontally, and the entries before it are removed, so that point becomes the
            // trail's start.
            for (int i = 0; i < trail.Count - 1; i++)
            {
                Vector3 d = trail[i] - cartPos; d.y = 0f;
                if (d.sqrMagnitude < 1.5f * 1.5f) consume = i;
            }
            if (consume > 0) trail.RemoveRange(0, consume);
        }

        // The point on the trail the cart should chase: walk back from their position until the
        // remaining length is `back`, so it always sits roughly `back` behind wherever they've been.
        private static Vector3 TrailPoint(ClassHost.Pilot pl, Vector3 opos, float back)
        {
            // Expects a non-empty trail; FollowGoal only calls it with at least two points.
            List<Vector3> trail = pl.Trail;
            float need = back;
            Vector3 cur = opos;
            // Example: footprints 1 m and 3 m behind the owner on a line, back 2. The first
            // segment uses 1 m and leaves 1 m; the 2 m segment is then split halfway, landing 2 m
            // back.
            for (int i = trail.Count - 1; i >= 0; i--)
            {
                float seg = Vector3.Distance(cur, trail[i]);
                if (seg >= need) return Vector3.Lerp(cur, trail[i], seg > 0.001f ? need / seg : 0f);
                need -= seg; cur = trail[i];
            }
            // If the whole trail is shorter than back, the oldest footprint is the goal.
            return trail[0];
        }


        // Room around a spot: -1 if the spot is off the floor, 5 if no NavMesh edge was
        // found, otherwise the distance to the nearest NavMesh edge (big = open floor).
        private static float Clearance(Vector3 at, out Vector3 snapped)
        {
            // snapped keeps the input point when the floor sample fails, so callers always get a
            // value.
            snapped = at;
            if (!NavMesh.SamplePosition(at, out NavMeshHit h, 1f, -1)) return -1f;
            snapped = h.position;
            if (!NavMesh.FindClosestEdge(h.position, out NavMeshHit e, -1)) return 5f;
            // A result of -1 fails every room test in this file, since each compares against a
            // positive half-width margin.
            return e.distance;
        }

        // Pick where the cart should park: a spot on the open floor beside or behind the
        // player, with room for the cart, a clear NavMesh line from the player and no
        // monster close by. Used once the owner has stood still for a moment.
        private bool PickParkSpot(ClassHost.Pilot pl, PlayerAvatar o, Vector3 opos, Vector3 cartPos,
            float follow, float now)
        {
            Vector3 f = o.transform.forward;
            f.y = 0f;
            // Falls back to the direction from the cart to the owner when the owner's facing has
            // no horizontal part.
            if (f.sqrMagnitude < 0.01f) f = (opos - cartPos).normalized;
            f.Normalize();
            // Example: follow 3 gives max(1.6, 2.1) = 2.1 m from the owner; follow 2 gives the 1.6
            // m floor.
            float dist = Mathf.Max(ArriveDist, follow * 0.7f);
            float best = float.MinValue;
            bool found = false;
            // Candidates are the owner's facing turned by 135, -135, 100, -100 and 180 degrees
            // about the vertical, so behind and to either side.
            foreach (float yaw in new[] { 135f, -135f, 100f, -100f, 180f })
            {
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * f;
                Vector3 cand = opos + dir * dist;
                float c = Clearance(cand, out Vector3 snap);
                if (c < pl.HalfWidth + 0.35f) continue;                        // too tight for the cart to fit
                if (NavMesh.Raycast(opos, snap, out _, -1)) continue;          // no clear line
                if (MonsterNear(snap, 3.5f, now)) continue;                    // no monster standing right there
                // Example: clearance 2.0 and 3 m from the cart scores 2.0 * 2 - 0.45 = 3.55;
                // clearance above 2.5 adds nothing more.
                float score = Mathf.Min(c, 2.5f) * 2f
                    - 0.15f * Vector3.Distance(snap, cartPos)                  // prefer a short detour
                    + (yaw == 180f ? -0.5f : 0f);                              // slight preference for the side, not straight behind
                if (score > best) { best = score; pl.ParkSpot = snap; found = true; }
            }
            // ParkFor is updated even when nothing fits, and ParkSpot is written only by a
            // candidate that passes.
            pl.ParkFor = opos;
            if (found) CartLog(pl, $"parking spot picked ({Vector3.Distance(pl.ParkSpot, opos):0.0}m from its Cartwright)");
            return found;
        }

        // Enemy positions, refreshed at most every 0.25 s: the cart's monster checks ask "is there a monster within X of this point" many times per tick, so one scan serves them all.
        private List<Vector3> EnemyPositions(float now)
        {
            // Within 0.25 s of the last scan the same list instance is returned; it is refilled in
            // place on the next scan.
            if (now - _enemyPosAt < 0.25f) return _enemyPos;
            _enemyPosAt = now;
            _enemyPos.Clear();
            // An exception during the scan is swallowed, leaving the positions gathered before it.
            try { foreach (EnemyHealth m in Game.LivingEnemies()) if (m != null) _enemyPos.Add(m.transform.position); }
            catch { }
            return _enemyPos;
        }

        // Is there a live monster inside `radius` of a point, on roughly the same floor?
        private bool MonsterNear(Vector3 at, float radius, float now)
        {
            foreach (Vector3 mp in EnemyPositions(now))
                if ((mp - at).sqrMagnitude < radius * radius && Mathf.Abs(mp.y - at.y) < 4f) return true;
            return false;
        }

        // Is a monster sitting on the cart's own route ahead? Cheap by design -
        // EnemyPositions is the shared per-0.25 s snapshot. Returns false when a monster
        // is already within 2.5 m of the cart.
        private bool MonsterOnRoute(ClassHost.Pilot pl, Vector3 pos, float now)
        {
            var enemies = EnemyPositions(now);
            if (enemies.Count == 0) return false;
            // hold is the configured radius tested around each sample point along the route.
            float hold = Plugin.Cfg.CartMonsterRadius.Value;
            foreach (Vector3 m in enemies) // one already beside the cart: don't hold
            {
                Vector3 d = m - pos;
                if (d.sqrMagnitude < 2.5f * 2.5f) return false;
            }
            // Walk the cart's own route waypoint by waypoint, 8 m ahead, sampling every
            // metre along each leg, so a monster standing between two waypoints far apart
            // still counts. Straight-line on purpose, no extra path query needed.
            float look = 8f;
            Vector3 prev = pos;
            // Example: legs of 3 m then 10 m. The first leg is sampled at 1, 2 and 3 m and look
            // drops to 5; the second is sampled at 1-5 m and look goes to -5, ending the walk. A
            // leg under 1 m gets no sample but still uses up look.
            for (int i = pl.Index; i < pl.Path.Length && look > 0f; i++)
            {
                Vector3 wp = pl.Path[i];
                float leg = Vector3.Distance(prev, wp);
                float horizon = Mathf.Min(leg, look);
                for (float dd = 1f; dd <= horizon + 0.001f; dd += 1f)
                    if (MonsterNear(Vector3.MoveTowards(prev, wp, dd), hold, now)) return true;
                look -= leg;
                prev = wp;
            }
            return false;
        }

        // Is the owner carrying a valuable right now?
        private static bool HoldsValuable(PlayerAvatar o)
        {
            PhysGrabObject h = HeldBy(o);
            return h != null && h.GetComponent<ValuableObject>() != null;
        }

        // Is `pos` near an extraction point that is actually *open* right now (not locked
        // and not already completed)? Treat a finished one as not there.
        private bool AtOpenExtraction(Vector3 pos, float radius)
        {
            // A match is within radius horizontally and 3 m vertically; the first open match
            // returns true, and a transform without an ExtractionPoint counts as open.
            foreach (Transform t in _extractions)
            {
                if (t == null) continue;
                Vector3 d = t.position - pos; d.y = 0f;
                if (d.sqrMagnitude > radius * radius || Mathf.Abs(t.position.y - pos.y) > 3f) continue;
                ExtractionPoint ep = t.GetComponent<ExtractionPoint>();
                if (ep != null)
                {
                    if (Game.Get<bool>(ep, "isLocked", false)) continue;
                    // The state is read by name and compared as text; a missing value becomes an
                    // empty string and counts as open.
                    string st = Game.Get<object>(ep, "currentState", null)?.ToString() ?? "";
                    if (st == "Complete" || st == "Surplus" || st == "TaxReturn") continue;
                }
                return true;
            }
            return false;
        }

        // Grow a cart-local min/max box by one collider's bounds.
        private static void AddLocalBounds(Collider col, Transform cart, ref Vector3 min, ref Vector3 max)
        {
            // Use the collider's own shape for the simple analytic kinds (and a mesh's own
            // bounds); anything else falls back to its world bounds.
            Bounds b;
            // Analytic shapes are mapped corner by corner from the collider's transform into cart
            // space; for example, a capsule of radius 0.5 and height 2 along Y gives a 1 x 2 x 1
            // box.
            if (col is BoxCollider box) b = new Bounds(box.center, box.size);
            else if (col is SphereCollider sph) b = new Bounds(sph.center, Vector3.one * sph.radius * 2f);
            else if (col is CapsuleCollider cap) { var s = Vector3.one * cap.radius * 2f; s[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f); b = new Bounds(cap.center, s); }
            else if (col is MeshCollider mc && mc.sharedMesh != null) b = mc.sharedMesh.bounds;
            else
            {
                // The fallback maps the eight corners of the world-axis box into cart space; that
                // box can be larger than the shape when the collider is rotated. min and max are
                // only ever widened, so the caller seeds them.
                Bounds w = col.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = w.center + Vector3.Scale(w.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = cart.InverseTransformPoint(c);
                    min = Vector3.Min(min, local); max = Vector3.Max(max, local);
                }
                return;
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 local = cart.InverseTransformPoint(col.transform.TransformPoint(corner));
                min = Vector3.Min(min, local); max = Vector3.Max(max, local);
            }
        }

        // Walls +- the cart's side, measured at the cart's tyre line AND roughly its own height:
        // a low lip is a floor you can drive on, a lintel above it is not.
        // Returns whether anything was closer than `cap` (else cap).
        private bool SideWalls(ClassHost.Pilot pl, Vector3 floorPoint, Vector3 fwd, float cap,
            out float left, out float right)
        {
            // side is the right-hand horizontal perpendicular of fwd; left is probed along its
            // negative.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            left = WallDist(pl, floorPoint, -side, cap);
            right = WallDist(pl, floorPoint, side, cap);
            return left < cap || right < cap;
        }

        // One side: the nearest real wall (not our own cart or its cargo, nothing movable)
        // along `dir`, sideways. Probed at the cart's tyre line AND its own height,
        // whichever reads nearer.
        private float WallDist(ClassHost.Pilot pl, Vector3 floorPoint, Vector3 dir, float cap)
        {
            float best = cap;
            // Two probe heights: 0.35 m, and the cart's height minus 0.15 m clamped to 0.5-1.6 m;
            // the nearer hit of the two is kept.
            float[] heights = { 0.35f, Mathf.Clamp(pl.Height - 0.15f, 0.5f, 1.6f) };
            foreach (float hy in heights)
            {
                Vector3 src = floorPoint + Vector3.up * hy;
                // Hits beyond cap are not returned, so best stays at cap when nothing counts.
                // RaycastNonAlloc results are unordered, so every hit is scanned for the minimum.
                int n = Physics.RaycastNonAlloc(src, dir, _rayHits, cap, -5, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = _rayHits[i].collider;
                    if (c == null) continue;
                    if (IsSelfOrCargo(pl, c)) continue;
                    if (IsMovable(c)) continue;
                    if (_rayHits[i].distance < best) best = _rayHits[i].distance;
                }
            }
            return best;
        }

        // The 2x2 rule. Walks every leg of the route in small steps and measures the walls on
        // both sides. Where the channel is tight, the route is moved onto the centre of the
        // opening (with a lead-in so the cart enters square) and those points are marked as
        // gates. Returns why the cart can't fit, or "" when it can.
        private string CenterThroughOpenings(ClassHost.Pilot pl, Vector3[] corners, out Vector3[] path, out bool[] gate)
        {
            // The shared lists are cleared here, so AddPoint's merge rule only sees points of this
            // plan; corners must hold at least one point.
            _centered.Clear();
            _centeredGate.Clear();
            // _planGap stays -1 unless a spot too tight for the cart is met; it then holds that
            // spot's full width, l + r.
            _planGap = -1f;
            // Example with half-width 0.6: the cart needs an average side distance of 0.63 m, and
            // anything under 1.2 m is treated as a tight stretch to centre.
            float need = pl.HalfWidth + FitMargin;        // channel the cart needs (2x2 rule + fit margin)
            float wantClear = pl.HalfWidth + 0.6f;        // how much clearance counts as "open" at all
            string err = "";
            _centered.Add(corners[0]);
            _centeredGate.Add(false);

            // Sweep each straight leg with a ~0.4 m step and a ~2.5 m side window. Contiguous
            // opening = this leg's bit of a door/branch; the lead-in / lead-out around it wants
            // a little more room than bare minimum (so the cart enters square, not scraping).
            for (int i = 0; i < corners.Length - 1; i++)
            {
                Vector3 a = corners[i], b = corners[i + 1];
                Vector3 d = b - a;
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                float len = flat.magnitude;
                // Legs with almost no horizontal length are not swept; their end point is added
                // raw, without NavMesh snapping or merging.
                if (len < 0.05f) { _centered.Add(b); _centeredGate.Add(false); continue; }
                Vector3 fwd = flat / len;

                bool inOpen = false;
                Vector3 openStart = a;

                // Samples start 0.4 m in and stop 0.2 m short of the end, so a 2 m leg is probed
                // at 0.4, 0.8, 1.2 and 1.6 m.
                for (float t = 0.4f; t < len - 0.2f; t += 0.4f)
                {
                    Vector3 pt = Vector3.Lerp(a, b, t / len);
                    SideWalls(pl, pt, fwd, 2.5f, out float l, out float r);
                    // Nothing within 2.5 m on one side means open ground even if the other side is
                    // close. Leaving a tight stretch adds a lead-out point 0.8 m past its last
                    // centre.
                    bool clearSides = l >= 2.5f || r >= 2.5f;
                    if (clearSides || (l + r) / 2f >= wantClear)
                    {
                        if (inOpen)
                        {
                            AddPoint(openStart + fwd * 0.8f, false);
                            inOpen = false;
                        }
                        continue;
                    }
                    // Shifts the sample toward the farther wall by half the difference. Example:
                    // left 0.4 and right 1.0 move it 0.3 m right, leaving 0.7 m on each side.
                    Vector3 mid = pt + Vector3.Cross(Vector3.up, fwd) * ((r - l) / 2f);
                    if ((l + r) / 2f < need && err == "") _planGap = l + r;
                    // Only the first failure is reported. If an empty cart would fit the gap, the
                    // load is too wide; otherwise the cart itself is.
                    if ((l + r) / 2f < need && err == "")
                        err = (l + r) / 2f >= pl.EmptyHalfWidth + FitMargin
                            ? "Load too big for this route" : "No safe route (too tight for the cart)";
                    if (!inOpen)
                    {
                        // leading edge of this bit: back up the standoff (not past the leg's start)
                        float back = Mathf.Min(Mathf.Clamp(Plugin.Cfg.CartLeadIn.Value, 0.3f, 3f), t - 0.05f);
                        // Example: lead-in set to 2 at the third sample (t = 1.2) backs up 1.15 m.
                        // At the first sample (t = 0.4) it can be at most 0.35 m, and a lead-in
                        // point is added only above 0.3 m.
                        if (back > 0.3f) AddPoint(mid - fwd * back, false);
                        inOpen = true;
                        AddPoint(mid, true);
                    }
                    else
                    {
                        // keep it chained: a solid new centreline point if we've drifted, else coast
                        if ((mid - openStart).sqrMagnitude > 1.5f * 1.5f ||
                            Mathf.Abs(Vector3.Dot(mid - openStart, Vector3.Cross(Vector3.up, fwd))) > 0.15f)
                            AddPoint(mid, true);
                    }
                    // openStart becomes this sample's centre, so the drift test above compares
                    // neighbouring samples.
                    openStart = mid;
                }
                // A tight stretch that runs to the leg's end is closed with its last centre as a
                // gate before the corner point.
                if (inOpen) AddPoint(openStart, true);
                AddPoint(b, false);
            }

            // ToArray copies, so later plans that reuse the shared lists do not change the
            // returned arrays.
            path = _centered.ToArray();
            gate = _centeredGate.ToArray();
            return err;
        }

        // Snap a planned point onto the navmesh; fold it into the previous point if it barely
        // moved; OR gate-ness in: once a door/branch region is committed, its points stay gates.
        private void AddPoint(Vector3 p, bool isGate)
        {
            // Snaps within 0.5 m; a point farther from the NavMesh is kept as given.
            if (NavMesh.SamplePosition(p, out NavMeshHit snap, 0.5f, -1)) p = snap.position;
            if (_centered.Count > 0 && (_centered[_centered.Count - 1] - p).sqrMagnitude < 0.2f * 0.2f)
            {
                // A merge keeps the earlier point's position but can upgrade it to a gate, never
                // downgrade it.
                if (isGate) _centeredGate[_centeredGate.Count - 1] = true;
                return;
            }
            _centered.Add(p);
            _centeredGate.Add(isGate);
        }

        // Is there a fixed wall between the cart's centre line (at the probe's height) and
        // the probe point, or at the probe point itself? The cart, its cargo and movable
        // things don't count.
        private bool WallAt(ClassHost.Pilot pl, Vector3 center, Vector3 probe)
        {
            // The ray starts on the centre's vertical line at the probe's own height, so it runs
            // level.
            Vector3 origin = new Vector3(center.x, probe.y, center.z);
            Vector3 to = probe - origin;
            float d = to.magnitude;
            if (d < 0.01f) return false;
            // The ray reaches 5 cm past the probe, and a 5 cm sphere at the probe is tested as
            // well.
            int hits = Physics.RaycastNonAlloc(origin, to / d, _rayHits, d + 0.05f, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider c = _rayHits[i].collider;
                if (c != null && !IsSelfOrCargo(pl, c) && !IsMovable(c)) return true;
            }
            int ov = Physics.OverlapSphereNonAlloc(probe, 0.05f, _overlap, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < ov; i++)
                if (_overlap[i] != null && !IsSelfOrCargo(pl, _overlap[i]) && !IsMovable(_overlap[i])) return true;
            return false;
        }

        // Map a distance along the current route onto world space (the path polyline) instead
        // of a straight-line offset, since the route can bend away from the cart's heading.
        // Also returns the tangent of the route at the point it lands on.
        private void AlongPath(ClassHost.Pilot pl, Vector3 pos, float dist, out Vector3 point, out Vector3 tangent)
        {
            // Heights are dropped while walking, and the result takes the cart's own height.
            Vector3 cp = new Vector3(pos.x, 0f, pos.z);
            // The starting tangent comes from FlatDir and is replaced only by a segment of
            // non-zero length.
            tangent = FlatDir(pl, pos);
            // Example: next waypoint 3 m away, the one after 2 m further, dist 4. 3 m is used on
            // the first leg and the point lands 1 m along the second, with that leg's direction as
            // tangent. Past the last waypoint it continues straight along the final tangent.
            for (int i = pl.Index; i < pl.Path.Length; i++)
            {
                Vector3 next = new Vector3(pl.Path[i].x, 0f, pl.Path[i].z);
                Vector3 seg = next - cp;
                float sl = seg.magnitude;
                if (sl > 0.0001f) tangent = seg / sl;
                if (sl >= dist) { point = cp + tangent * dist; point.y = pos.y; return; }
                dist -= sl; cp = next;
            }
            point = cp + tangent * dist; point.y = pos.y;
        }

        // Edge memory: one vote per distinct episode at a spot (repeat calls within 0.4 s
        // don't count again). Spots older than the memory window expire here; at most 12
        // are kept.
        private void NoteEdgeSpot(ClassHost.Pilot pl, Vector3 at, string why, float now)
        {
            // Each entry holds position, last time, reason and vote count, in the pilot's own
            // list.
            List<(Vector3 pos, float at, string why, int n)> spots = pl.EdgeSpots;
            float mem = Mathf.Clamp(Plugin.Cfg.CartEdgeMemory.Value, 0f, 120f);
            // Expiry runs before the disabled check, so a memory of 0 also empties the list.
            spots.RemoveAll(e => now - e.at > mem);
            if (mem <= 0f) return;
            // Spots within 1 m count as the same place. A repeat within 0.4 s is ignored;
            // otherwise the entry moves to the new position and time and gains a vote.
            for (int i = 0; i < spots.Count; i++)
                if ((spots[i].pos - at).sqrMagnitude <= 1f)
                {
                    if (now - spots[i].at < 0.4f) return;
                    spots[i] = (at, now, why, spots[i].n + 1);
                    return;
                }
            spots.Add((at, now, why, 1));
            // A 13th entry pushes out the first in the list, which is the earliest added, not
            // necessarily the least recently seen.
            if (spots.Count > 12) spots.RemoveAt(0);
        }
    }
}
