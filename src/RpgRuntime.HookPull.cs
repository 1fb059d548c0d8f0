/*
 * Builds the local player's class status lines for the on-screen HUD, and plans and runs the
 * grappling-hook pull. ClassifyHook casts the aim ray and decides between reeling in a light item
 * and pulling the player to a surface; for surfaces it fills a Pull plan through PlanStand or
 * PlanCling, which rely on the geometry helpers (IsStatic, StaticRay, PathBlocked, BodyFits,
 * CanStand, LedgeTop). StartPull stores the accepted plan in _pull. TickPull then runs each tick:
 * it walks the player through plan.Points in order, hands wall and ceiling pulls to BeginCling and
 * TickCling, and finishes through EndPull. The ray, sweep and overlap helpers all write into the
 * shared HookHits and HookOverlap buffers, so each one reads its results before the next query
 * reuses them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

// Class HUD lines and the grappling-hook pull.
#pragma warning disable UNT0001
namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // The Head Sense readout (Undertaker), as line specs: one line per dead teammate
        // whose head is within range: name, distance and direction.
        private List<(string text, Color col)> HeadSenseLines(Color col)
        {
            // Throttled: recompute at most every 0.5 s — the lines barely move within that.
            if (Time.unscaledTime - _headLinesAt < 0.5f)
            {
                // Within the half-second window the same cached _headLines list object is
                // returned, so callers copy from it rather than keep it.
                return _headLines;
            }
            _headLinesAt = Time.unscaledTime;

            // A range of zero or less turns the readout off. Resetting the signature to 0 means
            // the next computed signature (at least the seed 17) differs from it, which forces a
            // rebuild once heads are sensed again.
            float range = ClassStat("undertaker.head_sense");
            var local = Game.LocalPlayer();
            if (range <= 0f || local == null || !Game.InLevel())
            {
                _headLines.Clear();
                _headLinesSig = 0;
                return _headLines;
            }
            var heads = new List<(string name, float d, Vector3 p)>();
            // Rolling hash with seed 17 and multiplier 31 over each sensed head. With no heads in
            // range it stays 17, so losing the last head still changes it and clears the list.
            int sig = 17;
            foreach (var player in Game.Players())
            {
                if (player == null || player == local || !Game.Get<bool>(player, "deadSet", false))
                {
                    continue;
                }
                var head = Game.DeathHead(player);
                if (head == null)
                {
                    continue;
                }
                var pos = head.transform.position;
                float d = Vector3.Distance(pos, local.transform.position);
                if (pos.y <= 1000f && d <= range)
                {
                    string name = Game.Get<string>(player, "playerName", "teammate");
                    heads.Add((name, d, pos));
                    sig = sig * 31 + name.GetHashCode();       // name
                    // Rounding means 12.4 m and 12.6 m give 12 and 13. A change of about a metre
                    // therefore forces a rebuild, matching the whole-metre readout.
                    sig = sig * 31 + Mathf.RoundToInt(d);      // 1 m granularity
                    sig = sig * 31 + Direction(pos).GetHashCode(); // direction
                }
            }
            // Rebuild the lines only when the heads, distances or directions changed.
            if (sig == _headLinesSig)
            {
                return _headLines;
            }
            _headLinesSig = sig;
            _headLines.Clear();
            foreach (var (name, d, pos) in heads)
            {
                _headLines.Add(($"Head: {name} {d:0}m {Direction(pos)}", col));
            }
            return _headLines;
        }

        private void NewClassHudLines(List<(string, Color)> lines)
        {
            // The class colour comes from the current class definition; with no current class the
            // colour falls back to white.
            var col = ParseColor(Current?.color ?? "#FFFFFF");
            switch (CurrentId)
            {
                case "herald":
                {
                    // Ten-slot bar with one '|' per 10 inspire, rounded. For example, _inspire 47
                    // gives 4.7, rounded to 5, so the bar is five '|' followed by five '.'
                    // characters.
                    int bars = Mathf.RoundToInt(_inspire / 10f);
                    lines.Add(($"Inspire {_inspire:0}  [{new string('|', bars)}{new string('.', 100 / 10 - bars)}]{(_talking ? "  (speaking)" : "")}", col));
                    break;
                }

                case "mimic":
                {
                    var target = MimicCopy();
                    // _copySlot selects which of the two copy slots is shown; _copyFrom at that
                    // slot names the source in brackets.
                    lines.Add((target != null ? $"Copied: {target.active.name} ({_copyFrom[_copySlot]})" : "Copied: nothing yet - stay near a teammate", col));
                    // 1 - _copySlot picks the other slot (0 to 1, 1 to 0). It is listed only when
                    // the dual stat is positive and that slot holds a class id.
                    if (ClassStat("mimic.dual") > 0 && _copies[1 - _copySlot] != "")
                    {
                        lines.Add(($"Other copy: {Plugin.Db.Get(_copies[1 - _copySlot])?.active.name} ("
                            + $"{KeyName(Plugin.Cfg.MimicSwapKey.Value)} to swap)", col));
                    }
                    break;
                }

                case "gambler":
                {
                    var gambler = _store.Data;
                    // Gamble results are shown only when the stored key equals the run key, a
                    // colon and the current level index. Results saved on another level or run
                    // stay hidden.
                    if (gambler.gambleKey == RunInfo.Key + ":" + RunInfo.LevelIndex)
                    {
                        foreach (string id in gambler.gambleBless)
                        {
                            // Ids that no longer match a blessing are skipped silently; the curse
                            // lookup below does the same.
                            var b = Find(Plugin.Rpg.blessings, id);
                            if (b != null)
                            {
                                lines.Add(("+ " + b.name + ": " + b.desc, new Color(0.55f, 0.95f, 0.6f)));
                            }
                        }
                        var cur = Find(Plugin.Rpg.curses, gambler.gambleCurse);
                        if (cur != null)
                        {
                            lines.Add(("- " + cur.name + ": " + cur.desc, new Color(1f, 0.55f, 0.5f)));
                        }
                    }
                    break;
                }

                case "bloodbound":
                {
                    // The cost is clamped to 0–20 HP, and leech lowers the per-hit price but never
                    // below zero. For example, cost 6 and leech 2 give take 4, shown as "4 HP per
                    // hit, 6 per throw". With leech 0 the two are equal and the single-price text
                    // is used.
                    float cost = Mathf.Clamp(ClassStat("bloodbound.cost"), 0f, 20f);
                    float take = Mathf.Max(0f, cost - ClassStat("bloodbound.leech"));
                    // While a pact is running, its remaining seconds and drain replace the price
                    // line.
                    if (Time.time < _pactEnd)
                    {
                        lines.Add(($"Blood Pact  {_pactEnd - Time.time:0}s  (-{_pactDrain:0.#} HP/s)", col));
                    }
                    else if (cost > 0f)
                    {
                        string price = Mathf.Abs(cost - take) < 0.05f
                            ? $"Blood Price: {cost:0.#} HP per hit / throw"
                            : $"Blood Price: {take:0.#} HP per hit, {cost:0.#} per throw";
                        lines.Add((price, col));
                    }
                    break;
                }

                case "cartwright":
                {
                    if (_cartState != "")
                    {
                        // Only the "stuck" and "no route" states use the reddish colour; every
                        // other non-empty state uses the class colour.
                        bool stuck = _cartState is "stuck" or "no route";
                        lines.Add(("Cart: " + _cartState, stuck ? new Color(1f, 0.55f, 0.45f) : col));
                    }
                    break;
                }

                case "undertaker":
                    lines.AddRange(HeadSenseLines(col));
                    break;
            }
            // Runs for every class after the class-specific lines, followed by the ally-inspire
            // and buff lines.
            ThirdWaveHudLines(lines, col);
            // Item1 and Item2 are the speed and grip percentages from allies; the line appears
            // when either is positive.
            if (_inspireFromAllies.Item1 > 0f || _inspireFromAllies.Item2 > 0f)
            {
                lines.Add(($"Inspired  +{_inspireFromAllies.Item1:0.#}% speed, +{_inspireFromAllies.Item2:0.#}% grip", new Color(1f, 0.75f, 0.55f)));
            }

            // Buffs with an empty Source are not listed. The seconds shown are Until minus the
            // current game time.
            foreach (var b in _buffs)
            {
                if (b.Source != "")
                {
                    lines.Add(($"{b.Source}  {BuffText(b.Speed, b.Grip, b.Guard)}  {b.Until - Time.time:0}s", new Color(0.85f, 0.9f, 1f)));
                }
            }
        }

        // ---- Grappling-hook pull ---------------------------------------------------
        // A hook toss either reels in a light item or pulls the player to a surface; the pull
        // is realised by locomotion (PlayerController.MoveForce).

        private static void HookLog(string msg)
        {
            // Hook tracing is written to the log only while the HookDebug config entry is on.
            if (Plugin.Cfg.HookDebug.Value)
            {
                Plugin.Log.LogInfo($"[hook] {msg}");
            }
        }

        // ---- Surface geometry ------------------------------------------------------

        // A hit that belongs to the world: the level, a prop, a door — anything except you,
        // grabbable items, enemies, players and triggers.
        private static bool IsStatic(Collider c, PlayerAvatar local)
        {
            // Checks run from cheapest to costliest: triggers first, then the player's own body,
            // then moving physics bodies, then component lookups up the parent chain.
            if (c == null || c.isTrigger)
            {
                return false;
            }
            // IsChildOf is also true for the transform itself, so colliders on the player's root
            // object are excluded as well.
            if (c.transform.IsChildOf(local.transform))
            {
                return false;
            }
            // Only non-kinematic bodies are rejected; colliders on kinematic rigidbodies still
            // count as world.
            if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)
            {
                return false;
            }
            if (c.GetComponentInParent<PhysGrabObject>() != null || c.GetComponentInParent<PlayerAvatar>() != null
                || c.GetComponentInParent<EnemyRigidbody>() != null)
            {
                return false;
            }
            return true;
        }

        // The nearest world surface along a ray.
        private static bool StaticRay(Vector3 from, Vector3 dir, float len, PlayerAvatar local, out RaycastHit hit)
        {
            hit = default;
            // Mask -5 sets every layer bit except bit 2, Unity's Ignore Raycast layer.
            // RaycastNonAlloc does not sort its hits, so the loop keeps the nearest hit that
            // passes IsStatic.
            int n = Physics.RaycastNonAlloc(from, dir, HookHits, len, -5, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = HookHits[i];
                if (h.distance < best && IsStatic(h.collider, local))
                {
                    best = h.distance;
                    hit = h;
                    found = true;
                }
            }
            return found;
        }

        // Anything the player's body could not pass through along the way.
        private static bool PathBlocked(Vector3 a, Vector3 b, float radius, PlayerAvatar local)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // A segment shorter than 1 cm counts as clear without casting.
            if (len < 0.01f)
            {
                return false;
            }
            // Hits at distance 0 are sphere-cast overlaps at the start point, so geometry already
            // touching the start does not count as blocking.
            int n = Physics.SphereCastNonAlloc(a, radius, d / len, HookHits, len, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (IsStatic(HookHits[i].collider, local) && HookHits[i].distance > 0f)
                {
                    return true;
                }
            }
            return false;
        }

        // Room for the player's body at `feet`: one capsule overlap from 0.44 m above the feet
        // (knee-high clutter stays out) to 1.6 m.
        private static bool BodyFits(Vector3 feet, PlayerAvatar local)
        {
            // The capsule endpoints are sphere centres. With radius 0.32 the checked volume spans
            // 0.12 m to 1.92 m above the feet.
            Vector3 a = feet + Vector3.up * 0.44f, b = feet + Vector3.up * 1.6f;
            int n = Physics.OverlapCapsuleNonAlloc(a, b, 0.32f, HookOverlap, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (IsStatic(HookOverlap[i], local))
                {
                    return false;
                }
            }
            return true;
        }

        // Standing there in reality: headroom, floor, on the map.
        private static bool CanStand(Vector3 feet, PlayerAvatar local, out string why)
        {
            why = "";
            if (!BodyFits(feet, local))
            {
                why = "no headroom";
                return false;
            }
            // At least 4 probes must land on ground with normal.y above 0.65, which means slopes
            // gentler than about 49°. Each probe ray starts 0.3 m above the feet and reaches 0.4 m
            // below them.
            int floor = 0;
            foreach (var probe in FloorProbes)
            {
                if (StaticRay(feet + probe + Vector3.up * 0.3f, Vector3.down, 0.7f, local, out var g) && g.normal.y > 0.65f)
                {
                    floor++;
                }
            }
            if (floor < 4)
            {
                why = "not enough floor";
                return false;
            }
            // The final NavMesh check accepts a point within 1.2 m of the mesh; without it, floor
            // outside the playable area could pass.
            if (!NavMesh.SamplePosition(feet, out _, 1.2f, NavMesh.AllAreas))
            {
                why = "outside the level";
                return false;
            }
            return true;
        }

        // Is there level around the point at all: a floor below it, on the NavMesh.
        private static bool InsideLevel(Vector3 at, PlayerAvatar local)
        {
            // The floor may lie up to 40 m below, but steeper than 60° (normal.y below 0.5) is
            // rejected. The NavMesh search around the floor point is looser than in CanStand, at
            // 2.5 m.
            if (!StaticRay(at, Vector3.down, 40f, local, out var floor) || floor.normal.y < 0.5f)
            {
                return false;
            }
            return NavMesh.SamplePosition(floor.point, out _, 2.5f, NavMesh.AllAreas);
        }

        // The top of the wall at a lip point: the surface walking up there would land on,
        // found by dropping a ray just behind the lip — or nothing, when the wall is taller than
        // the climb allows.
        private static bool LedgeTop(Vector3 hitPoint, Vector3 face, float climb, PlayerAvatar local,
            out Vector3 top, out string why)
        {
            top = default;
            why = "";
            // face points out of the wall toward the player, so subtracting it moves the probe
            // behind the lip. It is raised to climb + 0.3 m; for example, climb 2 and a hit at y 1
            // place it at y 3.3. Any world geometry in a 0.15 m sphere there means the wall rises
            // past the climb limit.
            Vector3 above = hitPoint - face * WallStandoff + Vector3.up * (climb + 0.3f);
            int clear = Physics.OverlapSphereNonAlloc(above, 0.15f, HookOverlap, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < clear; i++)
            {
                if (IsStatic(HookOverlap[i], local))
                {
                    why = "the wall is too tall to climb";
                    return false;
                }
            }
            // The downward ray is climb + 0.5 long, so it reaches 0.2 m below the hit point. The
            // surface it finds must be walkable (normal.y at least 0.65).
            if (!StaticRay(above, Vector3.down, climb + 0.5f, local, out var g)
                || g.normal.y < 0.65f || g.point.y < hitPoint.y - 0.3f)
            {
                why = "no ledge to stand on above that spot";
                return false;
            }
            top = g.point;
            return true;
        }

        // The stops along a mantle: the grab point below the lip (when coming from below),
        // a point just above the lip, and a point on top of the wall.
        private static void MantlePoints(Pull plan, Vector3 lip, Vector3 face, Vector3 top, bool fromBelow)
        {
            if (fromBelow)
            {
                // Points are appended in travel order, and TickPull visits them in that order. The
                // grab point sits 0.55 m out from the lip and WallStandoff below it; the next
                // point is WallStandoff out and 0.35 m above the lip; the last is just above the
                // top.
                plan.Points.Add(lip + face * 0.55f + Vector3.down * WallStandoff);
            }
            plan.Points.Add(lip + face * WallStandoff + Vector3.up * 0.35f);
            plan.Points.Add(top + Vector3.up * 0.05f);
        }

        // The whole path, sweeping a real radius around the player.
        private static bool PathClear(Vector3 feet, Pull plan, PlayerAvatar local)
        {
            // Each leg is swept from the previous point, starting at the feet, with a 0.25 m
            // sphere raised 0.9 m. The sweep covers roughly 0.65 m to 1.15 m above the path.
            Vector3 from = feet;
            foreach (var p in plan.Points)
            {
                if (PathBlocked(from + Vector3.up * 0.90f, p + Vector3.up * 0.90f, 0.25f, local))
                {
                    return false;
                }
                from = p;
            }
            return true;
        }

        // Ground to stand on where the player aimed, or the top of the wall that was hit.
        private bool PlanStand(PlayerAvatar local, RaycastHit h, float range, Pull plan, out string why)
        {
            why = "";
            Vector3 here = local.transform.position;
            // The aim direction is flattened to horizontal. Under 0.2 m of horizontal offset
            // (squared length 0.04), the player's facing is used instead so the later Normalize
            // has a usable vector.
            Vector3 toward = h.point - here;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.04f)
            {
                toward = local.transform.forward;
            }
            toward.Normalize();
            // The configured climb is clamped to 0.5–6 m; this caps both LedgeTop's probe height
            // and the "too high" limit.
            float climbMax = Mathf.Clamp(Plugin.Cfg.HookMaxClimb.Value, 0.5f, 6f);
            Vector3 top;
            Vector3? lip = null;
            // By default face points back toward the player; the wall branch and the rear-wall
            // search replace it with a real surface normal.
            Vector3 face = -toward;
            if (h.normal.y > 0.65f)
            {
                // Walkable ground was hit, so the aimed point itself is the standing spot. If it
                // is more than 0.4 m above the player, a ray is cast back toward the player from 5
                // cm short of the spot and 0.25 m down, over their horizontal distance. A
                // near-vertical face found that way (|normal.y| below 0.5) supplies the lip.
                top = h.point;
                // Ground above the player: look back toward the player for the wall below it;
                // its edge is the lip to climb over.
                if (top.y > here.y + 0.4f
                    && StaticRay(top - toward * 0.05f + Vector3.down * 0.25f, -toward,
                        Vector3.Distance(new Vector3(here.x, 0f, here.z), new Vector3(top.x, 0f, top.z)),
                        local, out var rear)
                    && Mathf.Abs(rear.normal.y) < 0.5f)
                {
                    face = new Vector3(rear.normal.x, 0f, rear.normal.z).normalized;
                    lip = new Vector3(rear.point.x, top.y, rear.point.z);
                    // If the aimed spot lies less than WallStandoff past the lip, it is moved to
                    // exactly WallStandoff past the lip on the wall's top side.
                    if (Vector3.Dot(top - (lip.Value + (-face) * WallStandoff), -face) < 0f)
                    {
                        top = lip.Value - face * WallStandoff;
                    }
                }
            }
            else
            {
                face = new Vector3(h.normal.x, 0f, h.normal.z);
                if (face.sqrMagnitude < 0.01f)
                {
                    face = -toward;
                }
                face.Normalize();
                // For a wall hit, the standing spot comes entirely from LedgeTop. Its failure
                // reason is passed straight back to the caller.
                if (!LedgeTop(h.point, face, climbMax, local, out top, out why))
                {
                    return false;
                }
                // The lip sits at the hit's horizontal position and the top's height, nudged 2 cm
                // out from the wall.
                lip = new Vector3(h.point.x, top.y, h.point.z) + face * 0.02f;
            }
            // The height limit allows climbMax plus the range. For example, climbMax 2 and range
            // 10 accept a top up to 12 m above the player.
            if (top.y - here.y > climbMax + range)
            {
                why = "too high";
                return false;
            }
            if (Vector3.Distance(here, top) > range + 1.5f)
            {
                why = "too far";
                return false;
            }
            if (!CanStand(top, local, out string floor))
            {
                why = floor;
                return false;
            }
            // Mantle points are added only when the lip is more than 0.3 m above the feet;
            // otherwise the pull is one point 10 cm above the top. The Kind below uses the same
            // test.
            if (lip.HasValue && lip.Value.y > here.y + 0.3f)
            {
                MantlePoints(plan, lip.Value, face, top, true);
            }
            else
            {
                plan.Points.Add(top + Vector3.up * 0.10f);
            }
            if (!PathClear(here, plan, local))
            {
                why = "something is in the way";
                return false;
            }
            // Anchor is the lip when one was found, even for a plain Stand where the lip is low,
            // and otherwise the top.
            plan.Anchor = lip ?? top;
            plan.Kind = (lip.HasValue && lip.Value.y > here.y + 0.3f) ? HookAim.Ledge : HookAim.Floor;
            return true;
        }

        // A hanging spot on a wall or under a ceiling, standing the player off it.
        private bool PlanCling(PlayerAvatar local, RaycastHit h, float range, bool ceiling, Pull plan, out string why)
        {
            why = "";
            Vector3 here = local.transform.position;
            Vector3 away, spot;
            if (ceiling)
            {
                away = Vector3.down;
                // Under a ceiling the hang spot is CeilingDrop straight below the hit, and the
                // outward direction is straight down.
                spot = h.point + Vector3.down * CeilingDrop;
            }
            else
            {
                // Walls use the flattened normal as the outward direction; a normal with almost no
                // horizontal part cannot take a cling.
                away = new Vector3(h.normal.x, 0f, h.normal.z);
                if (away.sqrMagnitude < 0.01f)
                {
                    why = "can't cling there";
                    return false;
                }
                away.Normalize();
                // The wall spot is WallStandoff out from the hit and 1.3 m below it.
                spot = h.point + away * WallStandoff + Vector3.down * 1.30f;
                // Never hang below a floor that is right under the wall spot.
                if (StaticRay(h.point + away * WallStandoff + Vector3.up * 0.1f, Vector3.down,
                        1.5f, local, out var spotDown) && spot.y < spotDown.point.y + 0.05f)
                {
                    // Example: a hit at y 1.0 gives a spot at y -0.3. With floor found at y 0
                    // under the wall spot, the spot is raised to y 0.05.
                    spot.y = spotDown.point.y + 0.05f;
                }
            }
            if (Vector3.Distance(here, spot) > range + 1.5f)
            {
                why = "too far";
                return false;
            }
            if (!BodyFits(spot, local))
            {
                why = "no room to hang there";
                return false;
            }
            // The level check starts 0.5 m above the spot and needs floor somewhere below it
            // within 40 m.
            if (!InsideLevel(spot + Vector3.up * 0.5f, local))
            {
                why = "outside the level";
                return false;
            }
            plan.Points.Add(spot);
            if (!PathClear(here, plan, local))
            {
                why = "something is in the way";
                return false;
            }
            // Face keeps the outward direction; TickCling later builds the kick-off direction from
            // it.
            plan.Anchor = h.point;
            plan.Hand = h.point;
            plan.Face = away;
            plan.Kind = ceiling ? HookAim.Ceiling : HookAim.Wall;
            // A wall whose top is within reach above can be climbed from the cling.
            if (!ceiling && LedgeTop(h.point, away, MantleReach, local, out var top, out _)
                && CanStand(top, local, out _))
            {
                plan.CanMantle = true;
                plan.MantleTop = top;
                plan.MantleLip = new Vector3(h.point.x, top.y, h.point.z) + away * 0.02f;
            }
            return true;
        }

        // ---- Planning, straining, pulling ------------------------------------------

        private bool HookGrounded()
        {
            // With no controller, or no collision controller, the player counts as grounded, so
            // the chain limit does not apply.
            var pc = PlayerController.instance;
            if (pc == null)
            {
                return true;
            }
            var col = pc.CollisionController;
            return col == null || col.Grounded;
        }

        /// <summary>
        /// Copied hooks never chain past 1. Otherwise the config value is added to the floor of the
        /// class stat (clamped 0–3), and the total is clamped to 1–9. For example, MaxChain 2 and a
        /// stat of 1.7 give 3.
        /// </summary>
        private int HookMaxChain(bool copied) =>
            copied ? 1 : Mathf.Clamp(HookCfg.MaxChain.Value + Mathf.FloorToInt(Mathf.Clamp(ClassStat("grappler.hook_chain"), 0f, 3f)), 1, 9);
        /// <summary>
        /// Copied hooks get no class bonus and half the config time; the result is clamped to
        /// 0.25–7.5 s. For example, base 3 s gives 1.5 s copied, or 5 s with a stat of 2.
        /// </summary>
        private float HookClingSeconds(bool copied) =>
            Mathf.Clamp((HookCfg.ClingSeconds.Value + (copied ? 0f : Mathf.Clamp(ClassStat("grappler.cling"), 0f, 3f))) * (copied ? 0.5f : 1f), 0.25f, 7.5f);
        /// <summary>
        /// The class stat is a percentage cut, clamped to 90, so at least a tenth of the config
        /// drain remains; copied hooks pay the full drain. For example, base 10 with stat 40 gives
        /// 6 per second.
        /// </summary>
        private float HookClingDrain(bool copied) =>
            Mathf.Max(0f, HookCfg.ClingStamina.Value * (1f - (copied ? 0f : Mathf.Clamp(ClassStat("grappler.cling_drain"), 0f, 90f)) / 100f));

        // The config's non-hookable surfaces: the name of the collider's own object, its root
        // and its parent, matched against each blocked substring.
        private static bool OnBlockList(Collider c)
        {
            var blocked = HookCfg.Blocked;
            if (blocked.Length == 0 || c == null)
            {
                return false;
            }
            // The names are lowercased, while block entries are compared as stored with ordinal
            // Contains, so only lowercase entries can match. An object with no parent is its own
            // root.
            string own = c.name.ToLowerInvariant();
            string root = c.transform.root != null ? c.transform.root.name.ToLowerInvariant() : "";
            string parent = c.transform.parent != null ? c.transform.parent.name.ToLowerInvariant() : "";
            foreach (string b in blocked)
            {
                if (own.Contains(b) || root.Contains(b) || parent.Contains(b))
                {
                    return true;
                }
            }
            return false;
        }

        // Classifies the aimed point as a hook target — an item to reel in, or a surface
        // to pull the player to. Fills `plan` for surfaces.
        private HookAim ClassifyHook(PlayerAvatar local, float range, bool copied, Pull plan,
            out RaycastHit h, out PhysGrabObject item, out string why)
        {
            // The plan is reset on every call, so a failed or item classification leaves no points
            // behind.
            plan.Reset();
            item = null;
            why = "";
            // The ray reaches 4 m past the range, and at least 12 m. An aim a little beyond range
            // therefore reports "out of range" instead of finding nothing.
            if (!Aim(Mathf.Max(range, 8f) + 4f, out h))
            {
                return HookAim.None;
            }
            if (h.distance > range)
            {
                why = "out of range";
                return HookAim.Invalid;
            }
            var obj = h.collider.GetComponentInParent<PhysGrabObject>();
            if (obj != null)
            {
                // Hinged objects are rejected whether the hinge sits on the object or on a parent.
                if (obj.GetComponent<PhysGrabHinge>() != null || obj.GetComponentInParent<PhysGrabHinge>() != null)
                {
                    why = "a door is in the way";
                    return HookAim.Invalid;
                }
                // A missing rigidbody counts as too heavy. Items above SmallMass pass only when
                // HeadForRetrieval accepts them.
                if (obj.rb == null || (obj.rb.mass > SmallMass && !HeadForRetrieval(local, obj)))
                {
                    why = "too heavy";
                    return HookAim.Invalid;
                }
                item = obj;
                return HookAim.Item;
            }

            // Anything else that is not world geometry (players, enemies, the player's own body,
            // moving bodies) blocks the hook.
            if (!IsStatic(h.collider, local))
            {
                why = "no line of sight";
                return HookAim.Invalid;
            }
            if (OnBlockList(h.collider))
            {
                why = "that surface can't be hooked";
                return HookAim.Invalid;
            }
            // The chain cap applies only while a pull is running or the player is airborne; from
            // the ground with no pull, a surface hook is never refused for chaining.
            if ((_pull != null || !HookGrounded()) && _hookChain >= HookMaxChain(copied))
            {
                why = "touch ground first";
                return HookAim.Invalid;
            }
            string standWhy = "";
            // Surfaces facing mostly downward (normal.y below -0.5) are ceilings. For anything
            // else, standing or mantling is tried first, and a wall cling is the fallback.
            if (h.normal.y < -0.5f)
            {
                if (!PlanCling(local, h, range, true, plan, out why))
                {
                    return HookAim.Invalid;
                }
            }
            else
            {
                if (PlanStand(local, h, range, plan, out standWhy))
                {
                    // Stand and Mantle plans return here, so only clings reach the stamina check
                    // below.
                    return plan.Kind;
                }
                plan.Reset();
                // For walkable ground there is no cling fallback, and the stand failure reason is
                // reported.
                if (h.normal.y > 0.65f)
                {
                    why = standWhy;
                    return HookAim.Invalid;
                }
                if (!PlanCling(local, h, range, false, plan, out why))
                {
                    return HookAim.Invalid;
                }
            }
            // Clinging drains stamina, so a cling needs some stamina up front.
            float drain = HookClingDrain(copied);
            var pc = PlayerController.instance;
            // Stamina defaults to 100 when it can't be read. The player needs at least the
            // per-second drain, and at least 1; for example, a drain of 6 needs 6 stamina.
            if (drain > 0f && pc != null && Game.Get<float>(pc, "EnergyCurrent", 100f) < Mathf.Max(1f, drain))
            {
                why = "not enough stamina to cling";
                return HookAim.Invalid;
            }
            return plan.Kind;
        }

        private void StartPull(PlayerAvatar local, Pull plan, float power, bool copied)
        {
            var pc = PlayerController.instance;
            if (pc == null)
            {
                return;
            }
            // FeetOffset records the vertical gap between the controller's transform and the
            // avatar's.
            plan.FeetOffset = pc.transform.position.y - local.transform.position.y;
            plan.Start = plan.LastProgressAt = Time.time;
            // Example: config speed 12 and power 1.5 give 18 m/s. Power is clamped to 0.5–2 and
            // the result to 4–30 m/s.
            plan.Speed = Mathf.Clamp(Plugin.Cfg.HookPullSpeed.Value * Mathf.Clamp(power, 0.5f, 2f), 4f, 30f);
            // Generous enough for a slow path; a blocked path ends the pull on its own.
            float length = 0f;
            Vector3 from = local.transform.position;
            foreach (var p in plan.Points)
            {
                length += Vector3.Distance(from, p);
                from = p;
            }
            // The timeout is the path length measured from the player, at the chosen speed, times
            // 2.2, plus 1.5 s. For example, 9 m at 18 m/s gives 0.5 × 2.2 + 1.5 = 2.6 s.
            plan.Timeout = length / plan.Speed * 2.2f + 1.5f;
            plan.HealthAtStart = local.playerHealth != null ? Game.Health(local.playerHealth) : 0;
            plan.Phase = PullPhase.Travel;
            bool surface = plan.Kind == HookAim.Wall || plan.Kind == HookAim.Ceiling;
            if (surface)
            {
                plan.ClingSeconds = HookClingSeconds(copied);
                plan.Drain = HookClingDrain(copied);
            }
            // Setting _pull is what makes TickPull drive the player from the next tick on.
            _pull = plan;
            // The effect's lifetime covers the travel timeout plus, for surfaces, the whole cling
            // time.
            HookFx.Send(Game.ActorNumber(local), plan.Anchor, plan.Timeout + (surface ? plan.ClingSeconds : 0f));
            HookLog($"pull started: {plan.Kind}, speed {plan.Speed:0.0} m/s, timeout {plan.Timeout:0.0}s"
                + (surface ? $", cling {plan.ClingSeconds:0.0}s, drain {plan.Drain:0.0}/s" : "") + $", chain {_hookChain}");
        }

        private void TickPull(PlayerAvatar local)
        {
            var pl = _pull;
            if (pl == null)
            {
                return;
            }
            var pc = PlayerController.instance;
            string why = "";
            // The abort checks run in priority order, and the first match names the reason passed
            // to EndPull.
            if (pc == null || !Game.IsAlive(local))
            {
                why = "died";
            }
            else if (Game.Get<bool>(local, "isTumbling", false))
            {
                why = "knocked over / grabbed";
            }
            else if (local.playerHealth != null && Game.Health(local.playerHealth) < pl.HealthAtStart)
            {
                why = "hit";
            }
            else if (!Game.InLevel() || _menuOpen)
            {
                why = "left the level / menu";
            }
            else if (pl.Phase == PullPhase.Travel && Time.time - pl.Start > pl.Timeout)
            {
                why = "took too long";
            }
            if (why != "")
            {
                EndPull(why);
                return;
            }
            if (local.playerHealth != null)
            {
                // The health baseline is refreshed every tick, so only a drop since the previous
                // tick ends the pull, and healing raises the baseline.
                pl.HealthAtStart = Game.Health(local.playerHealth);
            }
            try
            {
                switch (pl.Phase)
                {
                    case PullPhase.Cling:
                        TickCling(local, pl, pc);
                        return;
                    // The kick pushes along KickDir with strength 5 until KickUntil, 0.18 s after
                    // the jump, and then ends the pull.
                    case PullPhase.Kick:
                        if (Time.time >= pl.KickUntil)
                        {
                            EndPull("");
                            return;
                        }
                        pc.MoveForce(pl.KickDir, 5f, 0.12f);
                        return;
                }
                // Travel phase: steer toward the current waypoint, pl.Points[pl.Index].
                var pos = local.transform.position;
                var to = pl.Points[pl.Index] - pos;
                float d = to.magnitude;
                bool final = pl.Index == pl.Points.Count - 1;
                // Arrival radius is 0.3 m at the final point and 0.4 m at intermediate ones.
                // Moving to the next point resets the best distance and the progress clock for the
                // new leg.
                if (d < (final ? 0.3f : 0.4f))
                {
                    if (!final)
                    {
                        pl.Index++;
                        pl.BestDist = float.MaxValue;
                        pl.LastProgressAt = Time.time;
                        return;
                    }
                    // Reaching the end of a wall or ceiling pull starts a cling; Stand and Mantle
                    // pulls end there.
                    if (pl.Kind == HookAim.Wall || pl.Kind == HookAim.Ceiling)
                    {
                        BeginCling(local, pl);
                        return;
                    }
                    EndPull("");
                    return;
                }
                // No progress toward the current point for a while means the path is blocked.
                if (d < pl.BestDist - 0.05f)
                {
                    pl.BestDist = d;
                    pl.LastProgressAt = Time.time;
                }
                else if (Time.time - pl.LastProgressAt > 0.45f)
                {
                    EndPull("blocked");
                    return;
                }
                // Speed ramps from 35% to 100% over the first 0.15 s. It is also capped at 5×
                // (final) or 8× (intermediate) the remaining distance plus 1.2, which slows the
                // approach. For example, at 18 m/s and 1 m from the final point: min(18, 6.2) =
                // 6.2.
                float ramp = Mathf.Clamp01((Time.time - pl.Start) / 0.15f);
                float budget = Mathf.Min(pl.Speed * Mathf.Lerp(0.35f, 1f, ramp), d * (final ? 5f : 8f) + 1.2f);
                // to / d is the unit direction; d is at least 0.3 here, so the division is safe.
                pc.MoveForce(to / d, budget, 0.12f);
                pc.AntiGravity(0.15f);
            }
            catch (Exception ex)
            {
                // Any exception from the controller calls ends the pull, with a warning logged
                // only once.
                Game.WarnOnce("Hook: couldn't move the player (" + ex.GetBaseException().Message + ")");
                EndPull("error");
            }
        }

        // Pinned to the surface: a jump kicks off (or climbs, when a top is in reach),
        // crouching lets go, and the clock runs out on its own.
        private void BeginCling(PlayerAvatar local, Pull pl)
        {
            pl.Phase = PullPhase.Cling;
            pl.ClingStart = Time.time;
            pl.ClingUntil = Time.time + pl.ClingSeconds;
            // When the travel timeout plus the cling time exceeds 8 s, the effect is sent again to
            // cover the cling plus 0.5 s from now.
            if (pl.Timeout + pl.ClingSeconds > 8f)
            {
                HookFx.Send(Game.ActorNumber(local), pl.Anchor, pl.ClingSeconds + 0.5f);
            }
            HookLog($"clinging ({pl.Kind}) for {pl.ClingSeconds:0.0}s" + (pl.CanMantle ? ", a top within reach above" : ""));
        }

        private void TickCling(PlayerAvatar local, Pull pl, PlayerController pc)
        {
            if (Time.time >= pl.ClingUntil)
            {
                EndPull("");
                return;
            }
            if (pl.Drain > 0f)
            {
                // Drain is applied per frame as Drain × deltaTime; for example, 6 per second at 60
                // fps takes 0.1. Stamina is floored at 0, and sprintRechargeTimer is set to the
                // full sprintRechargeTime on every draining tick.
                float left = Game.Get<float>(pc, "EnergyCurrent", 0f) - pl.Drain * Time.deltaTime;
                Game.Set<float>(pc, "EnergyCurrent", Mathf.Max(0f, left));
                Game.Set<float>(pc, "sprintRechargeTimer", Game.Get<float>(pc, "sprintRechargeTime", 1f));
                if (left <= 0f)
                {
                    EndPull("out of stamina");
                    return;
                }
            }
            // Forward input counts only after 0.2 s of clinging, so walking held while arriving
            // does not trigger a climb at once. Jump counts immediately.
            bool jump = HookInput.Jump(), walk = Time.time - pl.ClingStart > 0.2f && HookInput.Forward();
            // When a top is within reach, climbing takes priority over kicking off or letting go.
            if (pl.CanMantle && (jump || walk))
            {
                MantleFromCling(local, pl);
                return;
            }
            if (jump)
            {
                // Jumping from a ceiling simply lets go; only walls have a kick-off.
                if (pl.Kind == HookAim.Ceiling)
                {
                    EndPull("");
                    return;
                }
                pl.Phase = PullPhase.Kick;
                // The kick goes out from the wall and upward by 0.45 per unit out, about 24° above
                // horizontal, and antiGravityTimer is zeroed for it.
                pl.KickDir = (pl.Face * 1f + Vector3.up * 0.45f).normalized;
                pl.KickUntil = Time.time + 0.18f;
                Game.Set<float>(pc, "antiGravityTimer", 0f);
                return;
            }
            if (HookInput.Crouch())
            {
                EndPull("");
                return;
            }
            // While clinging, each tick sends a zero move force and calls AntiGravity(0.15f) in
            // place of the travel push.
            pc.MoveForce(Vector3.zero, 0f, 0.12f);
            pc.AntiGravity(0.15f);
        }
    }
}
