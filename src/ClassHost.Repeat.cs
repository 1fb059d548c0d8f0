using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG;

internal sealed partial class ClassHost : MonoBehaviour
{
    private const float FitMargin = 0.03f;
    private static Material _vizMat;
    private NavMeshPath _navPath;
    private const float EdgeMargin = 0.3f;
    private const float MaxSlope = 28f;
    private const float MaxStep = 0.3f;
    private const float ArriveDist = 1.6f;
    private float _moverLogAt;
    private static System.Reflection.PropertyInfo _dragProp;
    private static bool _dragLooked;
    private float _clientLogAt;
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
    private float _nextHingeScan;
    private float _nextRoomCheck;
    private float _nextWagon;
    private float _nextCartScan;
    private float _nextMendTick;
    private float _haulCredit;
    private static System.Reflection.FieldInfo _currentHaul;
    private static System.Reflection.FieldInfo _totalHaul;
    private static System.Type _explosionType;
    private static bool _explosionLooked;
    internal static Component LocalTarget;
    private float _drillNext;
    private float _drillScan;
    private static System.Reflection.FieldInfo _epState;
    private static System.Reflection.FieldInfo _epTimer;
    private static System.Reflection.MethodInfo _teleport;
    private float _hitchNext;
    private float _chuteScan;
    private float _chuteNext;

    private void AttrOnHolding(PlayerAvatar p, PhysGrabObject now, bool fresh)
    {
        float steady = Mathf.Clamp(ClassStats.Get(p, "attr.steady"), 0f, 40f);
        if (steady > 0f && ClassStats.ClassOf(p) != "physicist")
        {
            // +10% angular drag per +1.
            now.OverrideAngularDrag(1f + steady / 10f, 0.25f);
        }
        if (fresh)
        {
            float reel = Mathf.Clamp(ClassStats.Get(p, "attr.reel_in"), 0f, 3f);
            if (reel > 0f)
            {
                // Indestructible for a moment after the grab, capped at 3s.
                now.OverrideIndestructible(reel);
            }
        }
    }

    private void TickAttrHost(List<PlayerAvatar> players, float now)
    {
        foreach (PlayerAvatar p in players)
        {
            if (p == null || p.playerHealth == null) continue;
            int sid = Game.ActorNumber(p);
            int hp = Game.Health(p.playerHealth);
            if (_lastHp.TryGetValue(sid, out int prev) && hp < prev
                && ClassStats.Get(p, "attr.porter") > 0f)
            {
                PhysGrabObject held = HeldBy(p);
                if (held != null && held.GetComponent<ValuableObject>() != null)
                    held.OverrideIndestructible(1f);
            }
            _lastHp[sid] = hp;
            float gh = Mathf.Clamp(ClassStats.Get(p, "attr.ghosting"), 0f, 6f);
            if (gh <= 0f || !Game.IsAlive(p)) { _ghostAt.Remove(sid); continue; }
            bool crouched = Game.Get(p, "isCrouching", false) && StandingStill(p);
            _ghostAt.TryGetValue(sid, out (float still, float next) g);
            if (!crouched)
            {
                g.still = 0f;
                _ghostAt[sid] = g;
                continue;
            }
            if (g.still <= 0f) g.still = now;
            if (now - g.still >= 2f && now >= g.next)
            {
                g.next = now + 30f;
                int calmed = 0;
                foreach (EnemyHealth e in Game.LivingEnemies())
                {
                    if ((e.transform.position - p.transform.position).sqrMagnitude > 15f * 15f) continue;
                    CalmEnemy(e, gh, 0f);
                    calmed++;
                }
                if (calmed > 0) Net.SendNotice(p, Notice.Text, 0f, "Ghosting: monsters lost your trail");
            }
            _ghostAt[sid] = g;
        }
    }

    // Where a cart should be: at `at`, stopping within `stop`, or, `hold`, waiting where it is.
    // `spot` makes the goal a place to stand on rather than one to close in on.
    private static FollowTarget GoTo(Vector3 at, float stop, bool spot, string hud) =>
        new FollowTarget { Goal = at, StopDist = stop, Spot = spot, Hud = hud };
    private static FollowTarget HoldWith(string hud) => new FollowTarget { Hold = true, Hud = hud };

    /// <summary>
    /// What an auto-following cart should do, given where its Cartwright is: wait at an open
    /// extraction, make way, come for held loot, park beside a still owner, or follow the
    /// owner's walked trail at the follow distance, holding while a monster is on the route.
    /// </summary>
    private FollowTarget FollowGoal(Pilot pl, PlayerAvatar o, Vector3 pos, float now, float follow)
    {
        ModConfig cfg = Plugin.Cfg;
        Vector3 opos = o.transform.position;
        Vector3 ov = PlayerVel(o); ov.y = 0f;
        float ospeed = ov.magnitude;
        Vector3 d = opos - pos; d.y = 0f;
        float dist = d.magnitude;

        RecordTrail(pl, o, opos, pos);

        // How long the owner has been still; it counts after 0.6s.
        if (ospeed < 0.3f) { if (pl.OwnerStillSince < 0f) pl.OwnerStillSince = now; }
        else pl.OwnerStillSince = -1f;
        bool ownerStill = pl.OwnerStillSince >= 0f && now - pl.OwnerStillSince > 0.6f;

        // Waiting at an open extraction for the owner.
        if (cfg.CartWaitAtExtraction.Value && dist <= cfg.CartExtractionWaitRange.Value
            && AtOpenExtraction(pos, 4f + pl.HalfLength))
            return HoldWith("waiting at extraction");

        // Make way: the owner is walking straight at the cart.
        if (cfg.CartMakeWay.Value)
        {
            if (now < pl.YieldUntil) return GoTo(pl.YieldSpot, 0.3f, true, "making way");
            if (ospeed > 1f && dist < follow + 1.5f && dist > 0.1f
                && Vector3.Dot(ov / ospeed, -d / dist) > 0.75f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, ov / ospeed);
                Vector3 a = pos + side * 2.2f, b = pos - side * 2.2f;
                float ca = Clearance(a, out Vector3 sa), cb = Clearance(b, out Vector3 sb);
                if (Mathf.Max(ca, cb) >= pl.HalfWidth + 0.3f)
                {
                    pl.YieldSpot = ca >= cb ? sa : sb;
                    pl.YieldUntil = now + 1.5f;
                    pl.HasPark = false;
                    CartLog(pl, "making way for its Cartwright");
                    return GoTo(pl.YieldSpot, 0.3f, true, "making way");
                }
            }
        }

        // Loot assist: holding a valuable and standing about: put the cart in front of the
        // owner. A spot too tight falls through to the ordinary goals below.
        if (cfg.CartLootAssist.Value && ospeed < 1.2f && HoldsValuable(o))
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
                    foreach (Vector3 dir in new[] { f, (f + side * 0.8f).normalized, (f - side * 0.8f).normalized })
                    {
                        Vector3 spot;
                        if (Clearance(opos + dir * reach, out spot) >= pl.HalfWidth + 0.1f
                            && !MonsterNear(spot, 3f, now))
                            return GoTo(spot, 0.25f, true, "coming for your loot");
                    }
                }
            }
        }
        else pl.LootSince = -1f;

        // Parked beside a still owner close by; the spot is picked again only when the owner
        // has moved on.
        if (cfg.CartParkBeside.Value && ownerStill && dist < follow + 4f)
        {
            if (!pl.HasPark || (pl.ParkFor - opos).sqrMagnitude > 2.25f)
                pl.HasPark = PickParkSpot(pl, o, opos, pos, follow, now);
            if (pl.HasPark) return GoTo(pl.ParkSpot, 0.3f, true, "parked beside you");
        }
        else if (!ownerStill) pl.HasPark = false;

        // The usual case: trail-follow at the set distance, or follow the owner directly when
        // the trail point is too close to the cart or farther from the owner than the cart is.
        Vector3 goal = opos; float followDist = follow;
        if (cfg.CartFollowTrail.Value && pl.Trail.Count > 1 && dist > follow + 0.5f)
        {
            goal = TrailPoint(pl, opos, follow);
            followDist = 0.3f;
            Vector3 tt = goal - pos; tt.y = 0f;
            if (tt.magnitude < 0.5f || (goal - opos).sqrMagnitude > (pos - opos).sqrMagnitude)
            { goal = opos; followDist = follow; }
        }

        // Wait for a monster standing on the route rather than driving into it, for a while.
        if (cfg.CartAvoidMonsters.Value && pl.Path.Length > 1 && MonsterOnRoute(pl, pos, now))
        {
            if (pl.DangerSince < 0f)
            {
                pl.DangerSince = now;
                CartLog(pl, "monster near the route: waiting");
            }
            if (now - pl.DangerSince < cfg.CartMonsterWaitMax.Value)
                return HoldWith("waiting (monster near)");
        }
        else pl.DangerSince = -1f;

        return GoTo(goal, followDist, false, "");
    }

    private void SetCartFollow(PlayerAvatar p, bool on)
    {
        int sid = Game.ActorNumber(p);
        bool was = !_followOff.Contains(sid);
        if (on) _followOff.Remove(sid); else _followOff.Add(sid);
        if (was != on)
            DiagLog($"host: {Game.Get(p, "playerName", "?")} turned cart follow {(on ? "on" : "off")}");
        // All of their carts, except one in Overdrive.
        foreach (Pilot pl in _pilots.Values)
        {
            if (pl.Owner != p || pl.State == CartSt.Overdrive) continue;
            if (on) { pl.FollowOff = false; pl.HasOffSpot = false; }
            else BeginFollowOff(pl);
        }
        Net.SendNotice(p, Notice.CartState, 0f, on ? "following" : "follow off");
    }

    private void BeginFollowOff(Pilot pl)
    {
        if (pl.FollowOff) return;
        pl.FollowOff = true;
        pl.HasOffSpot = false;
        pl.FollowOffUntil = Time.time + 6f;
        pl.AwaitOwner = false;
        CartLog(pl, "follow turned off: parking");
    }

    // Where to stop once Follow goes off, or null to just stop here. In a narrow spot the
    // cart first rolls ahead or behind along its own line to one that is not narrow, while
    // its time budget lasts.
    private Vector3? FollowOffSpot(Pilot pl, Vector3 pos, float now)
    {
        Vector3 fwdA = pl.Cart.transform.forward; fwdA.y = 0f;
        if (fwdA.sqrMagnitude < 0.01f) return null;
        fwdA.Normalize();
        if (now > pl.FollowOffUntil) return null;
        if (!InNarrowSpot(pl, pos, fwdA)) return null;
        if (pl.HasOffSpot)
        {
            // Keep the spot once chosen, until the cart is on it.
            return (pl.FollowOffSpot - pos).sqrMagnitude < 0.09f ? null : pl.FollowOffSpot;
        }
        // Along the planned line when there is one, else either way down its own axis.
        Vector3 prefer = pl.Path.Length > 1 && pl.Index < pl.Path.Length ? FlatDir(pl, pos) : fwdA;
        foreach (Vector3 dir in new[] { prefer, -prefer })
            for (float extra = 1.2f; extra <= 3.6f; extra += 0.8f)
                if (NavMesh.SamplePosition(pos + dir * (extra + pl.HalfLength), out NavMeshHit h,
                    0.6f, NavMesh.AllAreas) && !InNarrowSpot(pl, h.position, dir))
                {
                    pl.FollowOffSpot = h.position; pl.HasOffSpot = true;
                    CartLog(pl, $"follow off: rolling {extra + pl.HalfLength:0.0}m out of a narrow spot before parking");
                    return h.position;
                }
        return null;
    }

    // A narrow spot: walls close on both sides, with less than the cart's half width plus
    // half a metre between them on average.
    private bool InNarrowSpot(Pilot pl, Vector3 at, Vector3 fwd)
    {
        SideWalls(pl, at, fwd, 2f, out float lw, out float rw);
        return lw < 2f && rw < 2f && (lw + rw) / 2f < pl.HalfWidth + 0.5f;
    }

    // The walkway: this owner's footsteps, sampled onto the navmesh every 0.75m. Cleared when
    // the owner jumps more than 6m, and trimmed where the cart has caught up.
    private void RecordTrail(Pilot pl, PlayerAvatar o, Vector3 opos, Vector3 cartPos)
    {
        List<Vector3> t = pl.Trail;
        if (t.Count > 0 && (t[t.Count - 1] - opos).sqrMagnitude > 36f) t.Clear();
        if (t.Count == 0 || (t[t.Count - 1] - opos).sqrMagnitude > 0.75f * 0.75f)
        {
            if (NavMesh.SamplePosition(opos, out NavMeshHit h, 1.5f, NavMesh.AllAreas))
                t.Add(h.position);
            if (t.Count > 45) t.RemoveAt(0);
        }
        int c = -1;
        for (int k = 0; k < t.Count - 1; k++)
        {
            Vector3 dd = t[k] - cartPos; dd.y = 0f;
            if (dd.sqrMagnitude < 1.5f * 1.5f) c = k;
        }
        if (c > 0) t.RemoveRange(0, c);
    }

    // The point on the walkway `back` metres upstream of the owner, walking back from them
    // through the samples.
    private static Vector3 TrailPoint(Pilot pl, Vector3 opos, float back)
    {
        List<Vector3> t = pl.Trail;
        float left = back;
        Vector3 at = opos;
        for (int k = t.Count - 1; k >= 0; k--)
        {
            float d = Vector3.Distance(at, t[k]);
            if (d >= left) return Vector3.Lerp(at, t[k], d > 0.001f ? left / d : 0f);
            left -= d;
            at = t[k];
        }
        return t[0];
    }

    // Distance to the nearest navmesh edge at a point (5 when no edge is found, -1 off the
    // mesh); also snaps it onto the mesh.
    private static float Clearance(Vector3 at, out Vector3 snapped)
    {
        snapped = at;
        if (!NavMesh.SamplePosition(at, out NavMeshHit h, 1f, NavMesh.AllAreas)) return -1f;
        snapped = h.position;
        return NavMesh.FindClosestEdge(h.position, out NavMeshHit e, NavMesh.AllAreas) ? e.distance : 5f;
    }

    // A spot beside the owner: the most open of a few candidates around them that is wide
    // enough for the cart, reachable from the owner on the navmesh, and away from monsters.
    private bool PickParkSpot(Pilot pl, PlayerAvatar o, Vector3 opos, Vector3 cartPos,
                              float follow, float now)
    {
        Vector3 fwd = o.transform.forward; fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f) fwd = (opos - cartPos).normalized;
        fwd.Normalize();
        float sideOff = Mathf.Max(ArriveDist, follow * 0.7f);
        float best = float.MinValue; bool any = false;
        foreach (float deg in new[] { 135f, -135f, 100f, -100f, 180f })
        {
            Vector3 dir = Quaternion.Euler(0f, deg, 0f) * fwd;
            Vector3 spot;
            float res = Clearance(opos + dir * sideOff, out spot);
            if (res >= pl.HalfWidth + 0.35f && !NavMesh.Raycast(opos, spot, out _, NavMesh.AllAreas)
                && !MonsterNear(spot, 3.5f, now))
            {
                float score = Mathf.Min(res, 2.5f) * 2f - 0.15f * Vector3.Distance(spot, cartPos)
                    + (deg == 180f ? -0.5f : 0f); // prefer a side spot over right behind
                if (score > best) { best = score; pl.ParkSpot = spot; any = true; }
            }
        }
        pl.ParkFor = opos;
        if (any) CartLog(pl, $"parking spot picked ({Vector3.Distance(pl.ParkSpot, opos):0.0}m from its Cartwright)");
        return any;
    }

    // Living monster positions, refreshed at 4 Hz so the route and parking checks share one scan.
    private List<Vector3> EnemyPositions(float now)
    {
        if (now - _enemyPosAt < 0.25f) return _enemyPos;
        _enemyPosAt = now;
        _enemyPos.Clear();
        try
        {
            foreach (EnemyHealth e in Game.LivingEnemies())
                if (e != null) _enemyPos.Add(e.transform.position);
        }
        catch { }
        return _enemyPos;
    }

    private bool MonsterNear(Vector3 at, float radius, float now)
    {
        foreach (Vector3 ep in EnemyPositions(now))
        {
            if ((ep - at).sqrMagnitude < radius * radius && Mathf.Abs(ep.y - at.y) < 4f)
                return true;
        }
        return false;
    }

    // Is a monster standing on the cart's route over the next eight metres? A monster right
    // at the cart does not count: there the answer is to drive clear rather than wait.
    private bool MonsterOnRoute(Pilot pl, Vector3 pos, float now)
    {
        List<Vector3> enemies = EnemyPositions(now);
        if (enemies.Count == 0) return false;
        float width = Plugin.Cfg.CartMonsterRadius.Value;
        foreach (Vector3 ep in enemies)
        {
            Vector3 d = ep - pos;
            if (d.sqrMagnitude < 2.5f * 2.5f) return false; // drive clear, see above
        }
        float left = 8f;
        Vector3 at = pos;
        for (int k = pl.Index; k < pl.Path.Length && left > 0f; k++)
        {
            Vector3 next = pl.Path[k];
            float seg = Vector3.Distance(at, next);
            float upto = Mathf.Min(seg, left);
            for (float s = 1f; s <= upto + 0.001f; s += 1f)
            {
                Vector3 p = Vector3.MoveTowards(at, next, s);
                if (MonsterNear(p, width, now)) return true;
            }
            left -= seg;
            at = next;
        }
        return false;
    }

    private static bool HoldsValuable(PlayerAvatar o)
    {
        PhysGrabObject held = HeldBy(o);
        return held != null && held.GetComponent<ValuableObject>() != null;
    }

    // A point counts when an open extraction sits within `radius` of it on the same floor.
    private bool AtOpenExtraction(Vector3 pos, float radius)
    {
        foreach (Transform tr in _extractions)
        {
            if (tr == null) continue;
            Vector3 d = tr.position - pos; d.y = 0f;
            if (d.sqrMagnitude > radius * radius || Mathf.Abs(tr.position.y - pos.y) > 3f) continue;
            var ep = tr.GetComponent<ExtractionPoint>();
            if (ep != null)
            {
                if (Game.Get(ep, "isLocked", false)) continue;
                string st = Game.Get<object>(ep, "currentState", null)?.ToString() ?? "";
                if (st == "Complete" || st == "Surplus" || st == "TaxReturn") continue;
            }
            return true;
        }
        return false;
    }

    // A collider's extent in the cart's own frame: the eight corners of its local box, or of
    // its world bounds when the shape is unknown.
    private static void AddLocalBounds(Collider col, Transform cart, ref Vector3 min, ref Vector3 max)
    {
        Bounds b;
        Transform ct = col.transform;
        switch (col)
        {
            case BoxCollider box: b = new(box.center, box.size); break;
            case SphereCollider sph: b = new(sph.center, Vector3.one * sph.radius * 2f); break;
            case CapsuleCollider cap:
                Vector3 s = Vector3.one * cap.radius * 2f;
                s[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                b = new(cap.center, s); break;
            case MeshCollider mesh when mesh.sharedMesh != null: b = mesh.sharedMesh.bounds; break;
            default:
                Bounds w = col.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = w.center + Vector3.Scale(w.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 l = cart.InverseTransformPoint(c);
                    min = Vector3.Min(min, l); max = Vector3.Max(max, l);
                }
                return;
        }
        for (int i = 0; i < 8; i++)
        {
            Vector3 off = b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            Vector3 l = cart.InverseTransformPoint(ct.TransformPoint(off));
            min = Vector3.Min(min, l); max = Vector3.Max(max, l);
        }
    }

    // Distances in metres to the nearest walls left and right of floorPoint, up to `cap`.
    // The cart itself, its cargo, movable objects and triggers are never walls.
    private bool SideWalls(Pilot pl, Vector3 floorPoint, Vector3 fwd, float cap, out float left, out float right)
    {
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        left = WallDist(pl, floorPoint, -side, cap);
        right = WallDist(pl, floorPoint, side, cap);
        return left < cap || right < cap;
    }

    private float WallDist(Pilot pl, Vector3 floorPoint, Vector3 dir, float cap)
    {
        float min = cap;
        foreach (float h in new[] { 0.35f, Mathf.Clamp(pl.Height - 0.15f, 0.5f, 1.6f) })
        {
            int n = Physics.RaycastNonAlloc(floorPoint + Vector3.up * h, dir, _rayHits, cap, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = _rayHits[i].collider;
                if (col == null || IsSelfOrCargo(pl, col) || IsMovable(col)) continue;
                if (_rayHits[i].distance < min) min = _rayHits[i].distance;
            }
        }
        return min;
    }

    // Turns the navmesh corners into the line the cart drives, adding points that centre it
    // between the walls where they close in. Returns why the load cannot fit, or "".
    private string CenterThroughOpenings(Pilot pl, Vector3[] corners, out Vector3[] path, out bool[] gate)
    {
        _centered.Clear();
        _centeredGate.Clear();
        float fit = pl.HalfWidth + FitMargin; // what the load, not the empty bed, has to squeeze through
        float open = pl.HalfWidth + 0.6f;     // cart + 30cm each side before centring
        string why = "";
        _centered.Add(corners[0]);
        _centeredGate.Add(false);
        for (int i = 0; i < corners.Length - 1; i++)
        {
            Vector3 a = corners[i], b = corners[i + 1];
            Vector3 d2 = b - a;
            Vector3 flat = new Vector3(d2.x, 0f, d2.z);
            float flatLen = flat.magnitude;
            if (flatLen < 0.05f) { _centered.Add(b); _centeredGate.Add(false); continue; }
            Vector3 fwd = flat / flatLen;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            bool inGate = false;
            Vector3 gateEnd = a;
            for (float t = 0.4f; t < flatLen - 0.2f; t += 0.4f)
            {
                Vector3 p = Vector3.Lerp(a, b, t / flatLen);
                // Only where walls are close on both sides.
                bool close = SideWalls(pl, p, fwd, 2.5f, out float l, out float r)
                             && l < 2.5f && r < 2.5f && (l + r) / 2f < open;
                if (!close)
                {
                    if (inGate) { AddPoint(gateEnd + fwd * 0.8f, false); inGate = false; }
                    continue;
                }
                Vector3 mid = p + side * ((r - l) / 2f);
                if ((l + r) / 2f < fit && why == "")
                    why = (l + r) / 2f >= pl.EmptyHalfWidth + FitMargin
                        ? "Load too big for this route"
                        : "No safe route (too tight for the cart)";
                if (!inGate)
                {
                    float back = Mathf.Min(1.2f, t - 0.05f); // start easing in, not at the wall
                    if (back > 0.3f) AddPoint(mid - fwd * back, false);
                    inGate = true;
                    AddPoint(mid, true); // the throat: the cart must be centred HERE
                }
                else if ((mid - gateEnd).sqrMagnitude > 2.25f
                         || Mathf.Abs(Vector3.Dot(mid - gateEnd, side)) > 0.15f)
                    AddPoint(mid, true);
                gateEnd = mid;
            }
            if (inGate) AddPoint(gateEnd, true);
            AddPoint(b, false);
        }
        path = _centered.ToArray();
        gate = _centeredGate.ToArray();
        return why;
    }

    // Points closer than 0.2m to the previous one are merged into it, keeping its gate mark.
    private void AddPoint(Vector3 p, bool isGate)
    {
        if (NavMesh.SamplePosition(p, out NavMeshHit h, 0.5f, NavMesh.AllAreas)) p = h.position;
        if (_centered.Count > 0 && (_centered[_centered.Count - 1] - p).sqrMagnitude < 0.2f * 0.2f)
        {
            if (isGate) _centeredGate[_centeredGate.Count - 1] = true;
            return;
        }
        _centered.Add(p);
        _centeredGate.Add(isGate);
    }

    // Is there a wall between the cart's centre line and where one body corner sits, at the
    // probe's height?

    private bool WallAt(Pilot pl, Vector3 center, Vector3 probe)
    {
        Vector3 probeOrigin = new Vector3(center.x, probe.y, center.z);
        Vector3 probeDir = probe - probeOrigin;
        float probeLen = probeDir.magnitude;
        if (probeLen < 0.01f) return false;
        int n = Physics.RaycastNonAlloc(probeOrigin, probeDir / probeLen, _rayHits, probeLen + 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider col = _rayHits[i].collider;
            if (col != null && !IsSelfOrCargo(pl, col) && !IsMovable(col)) return true;
        }
        // The corner can also be buried in scenery that already overlaps at the sample point.
        int n2 = Physics.OverlapSphereNonAlloc(probe, 0.05f, _overlap, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n2; i++)
        {
            Collider col = _overlap[i];
            if (col != null && !IsSelfOrCargo(pl, col) && !IsMovable(col)) return true;
        }
        return false;
    }

    // Why the cart is holding still, logged when the reason changes.
    private void StopWhy(Pilot pl, string why)
    {
        if (why == pl.StopWhy) return;
        pl.StopWhy = why;
        if (why != "" && (Diag || Plugin.Cfg.CartSpeedLog.Value || Plugin.Cfg.CartDebugDraw.Value))
            Plugin.Log.LogInfo($"[cart stop] {pl.Cart.name} ({pl.State}): {why}");
    }

    // -- On-floor debug lines ---------------------------------------------------------

    private static LineRenderer NewLine(Transform parent, float width)
    {
        var go = new GameObject("line");
        go.hideFlags = HideFlags.HideAndDontSave;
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
        if (_viz.TryGetValue(pl, out var v) && v.Root != null) return v;
        v = new Viz
        {
            Root = new GameObject("RepoRPG cart debug") { hideFlags = HideFlags.HideAndDontSave },
        };
        v.Foot = NewLine(v.Root.transform, FitMargin);
        v.Path = NewLine(v.Root.transform, 0.04f);
        _viz[pl] = v;
        return v;
    }
}
