using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG
{
    // Class HUD lines, and the grappling hook: aim at a wall, ledge, or a small item and pull yourself there (or the item to you).
    // Walls can be gripped: the player hangs at a standoff from the wall, can kick off, or climb onto the ledge above.
    // The motion uses the game's own player controller: hover (MoveForce + AntiGravity), cling (hover in place + wall kick-off).
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private void NewClassHudLines(List<(string, Color)> lines)
        {
            Color ours = ParseColor(Current?.color ?? "#FFFFFF");
            switch (CurrentId)
            {
                case "herald":
                    int notes = Mathf.RoundToInt(_inspire / 10f);
                    lines.Add(($"Inspire {_inspire:0}  [{new string('|', notes)}{new string('.', 10 - notes)}]" + (_talking ? "  (speaking)" : ""), ours));
                    break;
                case "mimic":
                    ClassDef copy = MimicCopy();
                    lines.Add((copy != null ? "Copied: " + copy.active.name + " (" + _copyFrom[_copySlot] + ")" : "Copied: nothing yet - stay near a teammate", ours));
                    if (ClassStat("mimic.dual") > 0f && _copies[1 - _copySlot] != "")
                        lines.Add(("Other copy: " + Plugin.Db.Get(_copies[1 - _copySlot])?.active.name + " (" + KeyName(Plugin.Cfg.MimicSwapKey.Value) + " to swap)", ours));
                    break;
                case "gambler":
                    RunSave s = _store.Data;
                    bool mine = s.gambleKey == RunInfo.Key + ":" + RunInfo.LevelIndex;
                    if (mine)
                    {
                        foreach (string id in s.gambleBless)
                            if (Find(Plugin.Rpg.blessings, id) is PerkDef b)
                                lines.Add(("+ " + b.name + ": " + b.desc, new Color(0.55f, 0.95f, 0.6f)));
                        PerkDef curse = Find(Plugin.Rpg.curses, s.gambleCurse);
                        if (curse != null)
                            lines.Add(("- " + curse.name + ": " + curse.desc, new Color(1f, 0.55f, 0.5f)));
                    }
                    break;
                case "bloodbound":
                    float spendRate = Mathf.Max(0f, ClassStat("bloodbound.cost") - ClassStat("bloodbound.leech"));
                    if (Time.time < _pactEnd)
                        lines.Add(($"Blood Pact  {_pactEnd - Time.time:0}s  (-{_pactDrain:0.#} HP/s)", ours));
                    else if (spendRate > 0f)
                        lines.Add(($"Blood Price: {spendRate:0.#} HP per hit / throw", ours));
                    break;
                case "cartwright":
                    if (_cartState != "")
                        lines.Add(("Cart: " + _cartState, _cartState == "stuck" || _cartState == "no route" ? new Color(1f, 0.55f, 0.45f) : ours));
                    break;
                case "undertaker":
                    lines.AddRange(HeadSenseLines(ours));
                    break;
            }
            ThirdWaveHudLines(lines, ours);
            if (_inspireFromAllies.Item1 > 0f || _inspireFromAllies.Item2 > 0f)
                lines.Add(($"Inspired  +{_inspireFromAllies.Item1:0.#}% speed, +{_inspireFromAllies.Item2:0.#}% grip", new Color(1f, 0.75f, 0.55f)));
            foreach (TimedBuff buff in _buffs)
            {
                if (buff.Source == "") continue;
                lines.Add(($"{buff.Source}  {BuffText(buff.Speed, buff.Grip, buff.Guard)}  {buff.Until - Time.time:0}s", new Color(0.85f, 0.90f, 1f)));
            }
        }

        private static void HookLog(string msg)
        {
            if (Plugin.Cfg.HookDebug.Value) Plugin.Log.LogInfo("[hook] " + msg);
        }

        // A hook anchors anywhere there is level geometry (walls) or when aimed at a small object!
        private static bool IsStatic(Collider c, PlayerAvatar local)
        {
            if (c == null || c.isTrigger) return false;
            if (c.transform.IsChildOf(local.transform)) return false;
            if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) return false;
            if (c.GetComponentInParent<PhysGrabObject>() != null) return false;
            if (c.GetComponentInParent<PlayerAvatar>() != null) return false;
            if (c.GetComponentInParent<EnemyRigidbody>() != null) return false;
            return true;
        }

        private static bool StaticRay(Vector3 from, Vector3 dir, float len, PlayerAvatar local, out RaycastHit hit)
        {
            hit = default;
            int n = Physics.RaycastNonAlloc(from, dir, HookHits, len, ~4, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = HookHits[i];
                if (h.distance >= best || !IsStatic(h.collider, local)) continue;
                best = h.distance; hit = h; found = true;
            }
            return found;
        }

        private static bool PathBlocked(Vector3 a, Vector3 b, float radius, PlayerAvatar local)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return false;
            int n = Physics.SphereCastNonAlloc(a, radius, d / len, HookHits, len, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (IsStatic(HookHits[i].collider, local) && HookHits[i].distance > 0f) return true;
            return false;
        }

        private static bool BodyFits(Vector3 feet, PlayerAvatar local)
        {
            int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * 0.44f, feet + Vector3.up * 1.60f, 0.32f, HookOverlap, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (IsStatic(HookOverlap[i], local)) return false;
            return true;
        }

        private static bool CanStand(Vector3 feet, PlayerAvatar local, out string why)
        {
            why = "";

            // You don't fit there right now
            if (!BodyFits(feet, local))
            {
                why = "no headroom";
                return false;
            }

            // Check 4 points under the body for walkable floor.
            int support = 0;
            foreach (Vector3 o in FloorProbes)
                if (StaticRay(feet + o + Vector3.up * 0.3f, Vector3.down, 0.7f, local, out var g) && g.normal.y > 0.65f) support++;
            if (support < 4)
            {
                why = "not enough floor";
                return false;
            }

            // You also need the game's navmesh level under your feet...
            if (!NavMesh.SamplePosition(feet, out _, 1.2f, NavMesh.AllAreas))
            {
                why = "outside the level";
                return false;
            }
            return true;
        }

        // true when the floor right under `at` is walkable level geometry
        private static bool InsideLevel(Vector3 at, PlayerAvatar local)
        {
            if (!StaticRay(at, Vector3.down, 40f, local, out var g) || g.normal.y < 0.5f) return false;
            return NavMesh.SamplePosition(g.point, out _, 2.5f, NavMesh.AllAreas);
        }

        // For a wall: find the top of the ledge above where the body comes up against it, and make sure
        // the wall isn't too tall to climb there.
        private static bool LedgeTop(Vector3 hitPoint, Vector3 face, float climb, PlayerAvatar local, out Vector3 top, out string why)
        {
            top = default;
            why = "";
            Vector3 probe = hitPoint - face * WallStandoff + Vector3.up * (climb + 0.3f);
            int n = Physics.OverlapSphereNonAlloc(probe, 0.15f, HookOverlap, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (IsStatic(HookOverlap[i], local)) { why = "the wall is too tall to climb"; return false; }
            if (!StaticRay(probe, Vector3.down, climb + 0.5f, local, out var g) || g.normal.y < 0.65f || g.point.y < hitPoint.y - 0.3f)
            { why = "no ledge to stand on above that spot"; return false; }
            top = g.point;
            return true;
        }

        private static void MantlePoints(Pull plan, Vector3 lip, Vector3 face, Vector3 top, bool fromBelow)
        {
            if (fromBelow) plan.Points.Add(lip + face * 0.55f + Vector3.down * WallStandoff);
            plan.Points.Add(lip + face * WallStandoff + Vector3.up * 0.35f);
            plan.Points.Add(top + Vector3.up * 0.05f);
        }

        private static bool PathClear(Vector3 feet, Pull plan, PlayerAvatar local)
        {
            Vector3 from = feet;
            foreach (Vector3 p in plan.Points)
            {
                if (PathBlocked(from + Vector3.up * 0.9f, p + Vector3.up * 0.9f, 0.25f, local)) return false;
                from = p;
            }
            return true;
        }

        // Works out where the player will end up for a surface they're aiming at. A wall with walkable, climbable ground
        // above it becomes a ledge to climb onto. Anything that can't work returns false, with `why` saying which.
        private bool PlanStand(PlayerAvatar local, RaycastHit h, float range, Pull plan, out string why)
        {
            why = "";
            Vector3 from = local.transform.position;
            Vector3 toward = h.point - from;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.04f) toward = local.transform.forward;
            toward.Normalize();

            float maxClimb = Mathf.Clamp(Plugin.Cfg.HookMaxClimb.Value, 0.5f, 6f);

            Vector3 top;
            Vector3? wallHit = null;
            Vector3 face = -toward;

            if (h.normal.y > 0.65f) // Aimed at walkable ground
            {
                top = h.point;
                if (top.y > from.y + 0.4f
                    && StaticRay(top - toward * 0.05f + Vector3.down * 0.25f, -toward, Vector3.Distance(new Vector3(from.x, 0, from.z), new Vector3(top.x, 0, top.z)), local, out var edge)
                    && Mathf.Abs(edge.normal.y) < 0.5f)
                {
                    // The player grabs the vertical face where the ledge drops away, so they climb along the wall face
                    // and then step up onto the top, at least a standoff back from the edge.
                    face = new Vector3(edge.normal.x, 0, edge.normal.z).normalized;
                    wallHit = new Vector3(edge.point.x, top.y, edge.point.z);
                    if (Vector3.Dot(top - (wallHit.Value + -face * WallStandoff), -face) < 0f)
                        top = wallHit.Value - face * WallStandoff;
                }
            }
            else
            {
                face = new Vector3(h.normal.x, 0, h.normal.z);
                if (face.sqrMagnitude < 0.01f) face = -toward;
                face.Normalize();
                if (!LedgeTop(h.point, face, maxClimb, local, out top, out why)) return false;
                wallHit = new Vector3(h.point.x, top.y, h.point.z) + face * 0.02f;
            }

            if (top.y - from.y > maxClimb + range) { why = "too high"; return false; }
            if (Vector3.Distance(from, top) > range + 1.5f) { why = "too far"; return false; }
            if (!CanStand(top, local, out string standWhy)) { why = standWhy; return false; }

            if (wallHit.HasValue && wallHit.Value.y > from.y + 0.3f)
                MantlePoints(plan, wallHit.Value, face, top, true);
            else
                plan.Points.Add(top + Vector3.up * 0.1f);

            if (!PathClear(from, plan, local)) { why = "something is in the way"; return false; }
            plan.Anchor = wallHit ?? top;
            plan.Kind = wallHit.HasValue && wallHit.Value.y > from.y + 0.3f ? HookAim.Ledge : HookAim.Standable;
            return true;
        }

        // Plans a cling for a wall or a ceiling. false means the point is out of reach, the body wouldn't fit there, the way
        // is blocked, or the spot is outside the level - with `why` saying which.
        private bool PlanCling(PlayerAvatar local, RaycastHit h, float range, bool ceiling, Pull plan, out string why)
        {
            why = "";
            Vector3 from = local.transform.position;

            Vector3 face;
            Vector3 c;
            if (ceiling)
            {
                // Hang straight below where the rope hit, CeilingDrop below the strike point.
                face = Vector3.down;
                c = h.point + Vector3.down * CeilingDrop;
            }
            else
            {
                face = new Vector3(h.normal.x, 0f, h.normal.z);
                if (face.sqrMagnitude < 0.01f) { why = "can't cling there"; return false; }
                face.Normalize();
                // Stand off the wall so the body rests outside it, 1.3m below the strike point.
                c = h.point + face * WallStandoff + Vector3.down * 1.3f;
                // If there's floor close below the standoff, raise the cling so it rests on it instead of sinking into it.
                if (StaticRay(h.point + face * WallStandoff + Vector3.up * 0.1f, Vector3.down, 1.5f, local, out var floor)
                    && c.y < floor.point.y + 0.05f) c.y = floor.point.y + 0.05f;
            }

            if (Vector3.Distance(from, c) > range + 1.5f) { why = "too far"; return false; }
            if (!BodyFits(c, local)) { why = "no room to hang there"; return false; }
            if (!InsideLevel(c + Vector3.up * 0.5f, local)) { why = "outside the level"; return false; }

            plan.Points.Add(c);
            if (!PathClear(from, plan, local)) { why = "something is in the way"; return false; }

            plan.Anchor = h.point;       // The rope end point - where the link visually comes to a stop
            plan.Hand = h.point;
            plan.Face = face;             // Facing out from the surface.
            plan.Kind = ceiling ? HookAim.Ceiling : HookAim.Wall;

            // A wall whose ledge is close above can be climbed onto straight off the grip.
            if (!ceiling && LedgeTop(h.point, face, MantleReach, local, out Vector3 top, out string topWhy) && CanStand(top, local, out _))
            {
                plan.CanMantle = true;
                plan.MantleTop = top;
                plan.MantleLip = new Vector3(h.point.x, top.y, h.point.z) + face * 0.02f;
            }
            return true;
        }

        private bool HookGrounded()
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null) return true; // mostly available by the time the local player is in a level
            PlayerCollisionController cc = pc.CollisionController;
            return cc == null || cc.Grounded;
        }

        // how many hooks this player may chain before touching ground again
        private int HookMaxChain(bool copied) => copied ? 1 : Mathf.Clamp(HookCfg.MaxChain.Value + Mathf.FloorToInt(Mathf.Clamp(ClassStat("grappler.hook_chain"), 0f, 3f)), 1, 9);

        // how long a cling lasts and what it costs this player
        private float HookClingSeconds(bool copied) { float s = HookCfg.ClingSeconds.Value + (copied ? 0f : Mathf.Clamp(ClassStat("grappler.cling"), 0f, 3f)); return Mathf.Clamp(copied ? s * 0.5f : s, 0.25f, 7.5f); }
        private float HookClingDrain(bool copied) { float cut = copied ? 0f : Mathf.Clamp(ClassStat("grappler.cling_drain"), 0f, 90f); return Mathf.Max(0f, HookCfg.ClingStamina.Value * (1f - cut / 100f)); }

        private static bool OnBlockList(Collider c)
        {
            string[] block = HookCfg.Blocked;
            if (block.Length == 0 || c == null) return false;
            string[] names = { c.name.ToLowerInvariant(),   (c.transform.root != null ? c.transform.root.name : "").ToLowerInvariant(),
                               (c.transform.parent != null ? c.transform.parent.name : "").ToLowerInvariant() };
            foreach (string b in block)
                foreach (string n in names)
                    if (n.Contains(b)) return true;
            return false;
        }

        private HookAim ClassifyHook(PlayerAvatar local, float range, bool copied, Pull plan, out RaycastHit h, out PhysGrabObject item, out string why)
        {
            plan.Reset(); item = null; why = "";
            if (!Aim(Mathf.Max(range, 8f) + 4f, out h)) return HookAim.None;
            if (h.distance > range) { why = "out of range"; return HookAim.Invalid; }
            PhysGrabObject obj = h.collider.GetComponentInParent<PhysGrabObject>();
            if (obj != null)
            {
                if (obj.GetComponent<PhysGrabHinge>() != null || obj.GetComponentInParent<PhysGrabHinge>() != null) { why = "a door is in the way"; return HookAim.Invalid; }
                if (obj.rb == null || (obj.rb.mass > SmallMass && !HeadForRetrieval(local, obj))) { why = "too heavy"; return HookAim.Invalid; }
                item = obj;
                return HookAim.Item;
            }
            if (!IsStatic(h.collider, local)) { why = "no line of sight"; return HookAim.Invalid; }
            if (OnBlockList(h.collider)) { why = "that surface can't be hooked"; return HookAim.Invalid; }
            // Hooking again while pulling or in the air chains lines, up to this player's chain limit.
            if ((_pull != null || !HookGrounded()) && _hookChain >= HookMaxChain(copied)) { why = "touch ground first"; return HookAim.Invalid; }
            string whyStand = "";
            if (h.normal.y < -0.5f) // An undersurface has nothing to stand on, so it's looked straight for a cling underneath.
            {
                if (!PlanCling(local, h, range, true, plan, out why)) return HookAim.Invalid;
            }
            else
            {
                if (PlanStand(local, h, range, plan, out whyStand)) return plan.Kind;
                plan.Reset();
                if (h.normal.y > 0.65f) // Looks at the ground but can't take the route, which is more helpful info than why a cling wouldn't work.
                { why = whyStand; return HookAim.Invalid; }
                if (!PlanCling(local, h, range, false, plan, out why)) return HookAim.Invalid;
            }
            // Aimed at a surface you can't stand on but could hang from. Climbing onto a ledge costs nothing, but clinging
            // drains stamina, so planning a cling you can't afford is refused instead of letting the player grab and then
            // collapse onto the ground.
            float drainPerSecond = HookClingDrain(copied);
            PlayerController pc = PlayerController.instance;
            if (drainPerSecond > 0f && pc != null && Game.Get<float>(pc, "EnergyCurrent", 100f) < Mathf.Max(1f, drainPerSecond)) { why = "not enough stamina to cling"; return HookAim.Invalid; }
            return plan.Kind;
        }

        private void StartPull(PlayerAvatar local, Pull plan, float power, bool copied)
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;
            plan.FeetOffset = pc.transform.position.y - local.transform.position.y;
            plan.Start = plan.LastProgressAt = Time.time;
            plan.Speed = Mathf.Clamp(Plugin.Cfg.HookPullSpeed.Value * Mathf.Clamp(power, 0.5f, 2f), 4f, 30f);
            float length = 0f;
            Vector3 prev = local.transform.position;
            foreach (Vector3 p in plan.Points) { length += Vector3.Distance(prev, p); prev = p; }
            plan.Timeout = length / plan.Speed * 2.2f + 1.5f;
            plan.HealthAtStart = local.playerHealth != null ? Game.Health(local.playerHealth) : 0;
            plan.Phase = PullPhase.Travel;
            bool clings = plan.Kind == HookAim.Wall || plan.Kind == HookAim.Ceiling;
            if (clings)
            {
                plan.ClingSeconds = HookClingSeconds(copied);
                plan.Drain = HookClingDrain(copied);
            }
            _pull = plan;
            // How long the rope lasts is derived from how far it reaches and how fast it pulls. A cling holds the line
            // through the whole grip, so that much is allowed for too.
            HookFx.Send(Game.ActorNumber(local), plan.Anchor, plan.Timeout + (clings ? plan.ClingSeconds : 0f));
            HookLog($"pull started: {plan.Kind}, speed {plan.Speed:0.0} m/s, timeout {plan.Timeout:0.0}s{(clings ? $", cling {plan.ClingSeconds:0.0}s, drain {plan.Drain:0.0}/s" : "")}, chain {_hookChain}");
        }

        private void TickPull(PlayerAvatar local)
        {
            Pull pl = _pull;
            if (pl == null) return;
            PlayerController pc = PlayerController.instance;
            string cancel = "";
            if (pc == null || !Game.IsAlive(local)) cancel = "died";
            else if (Game.Get<bool>(local, "isTumbling", false)) cancel = "knocked over / grabbed";
            else if (local.playerHealth != null && Game.Health(local.playerHealth) < pl.HealthAtStart) cancel = "hit";
            else if (!Game.InLevel() || _menuOpen) cancel = "left the level / menu";
            else if (pl.Phase == PullPhase.Travel && Time.time - pl.Start > pl.Timeout) cancel = "took too long";
            if (cancel != "") { EndPull(cancel); return; }
            // track health from here on, so only a fresh hit cancels the pull
            if (local.playerHealth != null) pl.HealthAtStart = Game.Health(local.playerHealth);

            try
            {
                switch (pl.Phase)
                {
                    case PullPhase.Cling:
                        TickCling(local, pl, pc);
                        break;
                    case PullPhase.Kick:
                        if (Time.time >= pl.KickUntil) { EndPull(""); break; }
                        pc.MoveForce(pl.KickDir, 5f, 0.12f);
                        break;
                    default:
                        Vector3 pos = local.transform.position;
                        Vector3 to = pl.Points[pl.Index] - pos;
                        float dist = to.magnitude;
                        bool isLast = pl.Index == pl.Points.Count - 1;
                        if (dist < (isLast ? 0.3f : 0.4f))
                        {
                            if (!isLast) { pl.Index++; pl.BestDist = float.MaxValue; pl.LastProgressAt = Time.time; break; }
                            if (pl.Kind == HookAim.Wall || pl.Kind == HookAim.Ceiling) { BeginCling(local, pl); break; }
                            EndPull("");
                            break;
                        }
                        if (dist < pl.BestDist - 0.05f) { pl.BestDist = dist; pl.LastProgressAt = Time.time; }
                        else if (Time.time - pl.LastProgressAt > 0.45f) { EndPull("blocked"); break; }
                        float ramp = Mathf.Clamp01((Time.time - pl.Start) / 0.15f);
                        float want = Mathf.Min(pl.Speed * Mathf.Lerp(0.35f, 1f, ramp), dist * (isLast ? 5f : 8f) + 1.2f);
                        pc.MoveForce(to / dist, want, 0.12f);
                        pc.AntiGravity(0.15f);
                        break;
                }
            }
            catch (Exception e)
            {
                Game.WarnOnce("Hook: couldn't move the player (" + e.GetBaseException().Message + ")");
                EndPull("error");
            }
        }

        private void BeginCling(PlayerAvatar local, Pull pl)
        {
            pl.Phase = PullPhase.Cling;
            pl.ClingStart = Time.time;
            pl.ClingUntil = Time.time + pl.ClingSeconds;
            if (pl.Timeout + pl.ClingSeconds > 8f) HookFx.Send(Game.ActorNumber(local), pl.Anchor, pl.ClingSeconds + 0.5f); // renew the rope's useful life for the grip
            HookLog($"clinging ({pl.Kind}) for {pl.ClingSeconds:0.0}s{(pl.CanMantle ? ", a top within reach above" : "")}");
        }

        private void TickCling(PlayerAvatar local, Pull pl, PlayerController pc)
        {
            if (Time.time >= pl.ClingUntil) { EndPull(""); return; }
            if (pl.Drain > 0f)
            {
                float stamina = Game.Get<float>(pc, "EnergyCurrent", 0f) - pl.Drain * Time.deltaTime;
                Game.Set<float>(pc, "EnergyCurrent", Mathf.Max(0f, stamina));
                Game.Set<float>(pc, "sprintRechargeTimer", Game.Get<float>(pc, "sprintRechargeTime", 1f));
                if (stamina <= 0f) { EndPull("out of stamina"); return; }
            }
            bool jump = HookInput.Jump();
            bool pull = Time.time - pl.ClingStart > 0.2f && HookInput.Forward();
            if (pl.CanMantle && (jump || pull)) { MantleFromCling(local, pl); return; }
            // Jump while hanging: kick off the wall away from it, up abit - or just let go where there's nothing to kick
            // against (a ceiling). Crouch lets go as well.
            if (jump)
            {
                if (pl.Kind == HookAim.Ceiling) { EndPull(""); return; }
                pl.Phase = PullPhase.Kick;
                pl.KickDir = (pl.Face * 1f + Vector3.up * 0.45f).normalized;
                pl.KickUntil = Time.time + 0.18f;
                Game.Set<float>(pc, "antiGravityTimer", 0f);
                return;
            }
            if (HookInput.Crouch()) { EndPull(""); return; }
            pc.MoveForce(Vector3.zero, 0f, 0.12f);
            pc.AntiGravity(0.15f);
        }

        private void MantleFromCling(PlayerAvatar local, Pull pl)
        {
            Pull up = new Pull { Kind = HookAim.Ledge, Anchor = pl.MantleLip };
            MantlePoints(up, pl.MantleLip, pl.Face, pl.MantleTop, false);
            Vector3 at = local.transform.position;
            if (!PathClear(at, up, local)) { HookLog("climb from cling refused: something is in the way"); EndPull("blocked"); return; }
            PlayerController pc = PlayerController.instance;
            if (pc == null) { EndPull("error"); return; }
            up.FeetOffset = pl.FeetOffset;
            up.Start = up.LastProgressAt = Time.time;
            up.Speed = Mathf.Max(6f, pl.Speed * 0.75f);
            up.Timeout = 3f;
            up.HealthAtStart = pl.HealthAtStart;
            _pull = up;
            HookFx.Send(Game.ActorNumber(local), up.Anchor, up.Timeout);
            HookLog($"climbing up from the cling onto {pl.MantleTop}");
        }

        // cancelled: "" = it went to plan (no message), anything else = a short note to the player.
        private void EndPull(string cancelled) => EndPull(cancelled, true);
        private void EndPull(string cancelled, bool sendEnd)
        {
            Pull pl = _pull;
            _pull = null;
            if (pl == null) return;
            PlayerController pc = PlayerController.instance;
            if (pc != null)
            {
                Game.Set<float>(pc, "MoveForceTimer", 0f);
                Game.Set<float>(pc, "antiGravityTimer", 0f);
                try { pc.MoveForce(Vector3.zero, 0f, 0f); } catch { }
            }
            PlayerAvatar local = Game.LocalPlayer();
            if (local != null && sendEnd) HookFx.Send(Game.ActorNumber(local), pl.Anchor, 0f);
            if (cancelled != "" && cancelled != "left the level / menu")
                Toast("Hook: " + cancelled, Color.gray, 3f);
            HookLog(cancelled == "" ? $"pull ended ({pl.Kind}, {pl.Phase})" : "pull cancelled: " + cancelled);
        }
    }
}
