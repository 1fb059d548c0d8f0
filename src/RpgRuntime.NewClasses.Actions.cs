/*
 * Adds the class abilities and their on-screen feedback to the partial runtime class. It also
 * contains the climb that hands off from a hook cling, and the single path that ends a hook pull.
 * Dispatch and Provoke check the aim and the game state locally, then pass their numbers to the
 * host through SendAimed. The host answers with courier notices and ClassHost.Fx events, which
 * become entries in the shared _marks list. Those marks drive the world labels, the fight links,
 * the HUD lines and the Instigator's speed bonus, and they expire through PruneNewClassMarks or
 * are reset by NewClassesReset.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace RepoRPG
{
    partial class RpgRuntime
    {
        void MantleFromCling(PlayerAvatar local, Pull pl)
        {
            // Builds a fresh ledge pull from the lip, face and top that the cling pull already
            // found. It is tested and filled in before it replaces _pull.
            var p = new Pull { Kind = HookAim.Ledge, Anchor = pl.MantleLip };
            MantlePoints(p, pl.MantleLip, pl.Face, pl.MantleTop, false);
            // The path is checked from the player's current position before anything is stored. On
            // refusal, EndPull ends whatever pull _pull still holds, and p is dropped.
            if (!PathClear(local.transform.position, p, local))
            {
                HookLog("climb from cling refused: something is in the way");
                EndPull("blocked");
                return;
            }
            if (PlayerController.instance == null)
            {
                EndPull("error");
                return;
            }
            // The feet offset and the starting health carry over from the cling so the climb is
            // measured the same way.
            p.FeetOffset = pl.FeetOffset;
            p.Start = p.LastProgressAt = Time.time;
            // The climb is never slower than 6. For example, a cling speed of 12 gives 9, and a
            // cling speed of 4 gives 6.
            p.Speed = Mathf.Max(6f, pl.Speed * 0.75f);
            p.Timeout = 3f; // a clinging climb is short
            p.HealthAtStart = pl.HealthAtStart;
            // Replacing _pull here does not go through EndPull, so no closing packet is sent for
            // the cling. The send below announces the climb with its 3 s timeout instead.
            _pull = p;
            HookFx.Send(Game.ActorNumber(local), p.Anchor, p.Timeout);
            HookLog($"climbing up from the cling onto {pl.MantleTop}");
        }
        // Every way a pull reaches its end goes through EndPull: it stops
        // moving the user, tells the other machines the pull is over, and
        // says why.
        void EndPull(string cancelled) { EndPull(cancelled, true); }

        void EndPull(string cancelled, bool sendEnd)
        {
            // _pull is cleared before anything else, so a second call finds null and returns
            // without sending or toasting twice.
            var p = _pull;
            _pull = null;
            if (p == null) return;
            var pc = PlayerController.instance;
            if (pc != null)
            {
                // Zeroing both timers and applying a zero force stops the controller from carrying
                // the player along after the pull. The MoveForce call is wrapped so that a throw
                // cannot skip the packet and log that follow.
                Game.Set(pc, "MoveForceTimer", 0f);
                Game.Set(pc, "antiGravityTimer", 0f);
                try { pc.MoveForce(Vector3.zero, 0f, 0f); } catch { }
            }
            var local = Game.LocalPlayer();
            // `sendEnd = false` skips the closing packet.
            if (local != null && sendEnd)
                HookFx.Send(Game.ActorNumber(local), p.Anchor, 0f);
            // An empty reason means the pull finished normally, so it gets no toast and is logged
            // as "pull ended". Leaving the level or menu is also silent.
            if (cancelled != "" && cancelled != "left the level / menu")
                Toast("Hook: " + cancelled, Color.gray, 3f);
            HookLog(cancelled == "" ? $"pull ended ({p.Kind}, {p.Phase})" : "pull cancelled: " + cancelled);
        }
        // ---- the new classes -------------------------------------------------
        //  ---- Dispatch and Provoke ------------------------------------------

        bool DispatchAction(PlayerAvatar local, float radius, float scale, bool copied)
        {
            // The reach is at least 2 m, and the ray goes 1 m further so a valuable at the edge of
            // the reach is still found. Every refusal returns false, and true means the request
            // went to the host.
            float range = Mathf.Max(2f, radius);
            ValuableObject obj = null;
            if (Aim(range + 1f, out var hit))
                obj = hit.collider.GetComponentInParent<ValuableObject>();
            if (obj == null)
            {
                Toast("Look at a valuable to dispatch it", Color.gray, 3f);
                return false;
            }
            // The size is read as text. A missing value becomes "", which matches no size and is
            // refused as too big.
            string vol = (Game.Get<object>(obj, "volumeType") as object)?.ToString() ?? "";
            bool maySmall = vol == "Tiny" || vol == "Small";
            bool mayMed = vol == "Medium";
            bool mayBig = vol == "Big";
            // A copied Dispatch takes only Tiny and Small. The learned one also takes Medium, and
            // takes Big only when courier.oversize is above zero. Any other size is always
            // refused.
            if (!(copied ? maySmall : (maySmall || mayMed
                || (mayBig && ClassStat("courier.oversize") > 0f))))
            {
                // Only a copied Dispatch aimed at a Medium item gets the specific message. A
                // copied Big gets the generic one.
                Toast(copied && mayMed
                    ? "A copied Dispatch only takes tiny and small items"
                    : "Too big to dispatch", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return false;
            }
            // Without an open extraction only the learned Dispatch with
            // dead drop may go.
            if (!ExtractionOpenHere() && (copied || ClassStat("courier.dead_drop") <= 0f))
            {
                Toast("No open extraction", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return false;
            }
            // The second number is the copy's scale, held between 0.3 and 0.99, so a scale of 1.2
            // sends 0.99 and 0.1 sends 0.3. The learned Dispatch always sends 1.
            SendAimed(ClassHost.Act.Dispatch, local.transform.position,
                new[] { range, copied ? Mathf.Clamp(scale, 0.3f, 0.99f) : 1f }, obj);
            return true;
        }

        static bool ExtractionOpenHere()
        {
            // The extraction counts as open only when the round flag is set, a current point
            // exists, and that point's state reads Active or Warning.
            var rd = RoundDirector.instance;
            if (rd == null || !Game.Get<bool>(rd, "extractionPointActive")) return false;
            var ep = Game.Get<ExtractionPoint>(rd, "extractionPointCurrent");
            if (ep == null) return false;
            string s = Game.Get<object>(ep, "currentState")?.ToString();
            return s == "Active" || s == "Warning";
        }

        bool ProvokeAction(PlayerAvatar local, float radius, float duration, float power,
                           float scale, bool copied)
        {
            string name = copied ? "Mimic copy" : "Instigator";
            // Every early return is false and, as the logs say, uses no cooldown.
            var victim = LookedAtEnemy(local, radius);
            if (victim == null)
            {
                Plugin.Log.LogInfo($"[provoke] {name}: pressed, no monster in the crosshair within {radius:0} m ({ProvokeAimReport(radius)}). No cooldown used.");
                Toast("Look at a monster to provoke it", Color.gray, 3f);
                return false;
            }
            // Keeps the victim for 4 s so DrawFightLinks can draw the debug line to it.
            _provokeDbgTarget = victim;
            _provokeDbgUntil = Time.time + 4f;
            // How far an attacker can come from.
            float range = 15f + (copied ? 0f : Mathf.Clamp(ClassStat("instigator.wide_net"), 0f, 15f));
            // Is there a monster near it that ever attacks? If not, there is nothing to provoke.
            bool anyAttack = false;
            // Counts the other living monsters within range of the victim. "dull" counts those
            // that never attack, and only a monster that can attack sets anyAttack. For example,
            // with a wide_net of 20 the range is 30 m for the learned skill and always 15 m for a
            // copy.
            int near = 0, dull = 0;
            foreach (var e in Game.LivingEnemies())
            {
                if (e == victim) continue;
                if ((e.transform.position - victim.transform.position).sqrMagnitude > range * range) continue;
                near++;
                if (ClassHost.NeverAttacks(e, out _)) dull++;
                else anyAttack = true;
            }
            string victimName = ClassHost.EnemyName(victim);
            if (!anyAttack)
            {
                Plugin.Log.LogInfo($"[provoke] {name}: aimed at {victimName} ({Vector3.Distance(local.transform.position, victim.transform.position):0.#} m); no monster that can fight within {range:0} m of it ({near} near, {dull} of a kind that never attacks). No cooldown used.");
                Toast("No monster nearby to provoke", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return false;
            }
            Plugin.Log.LogInfo($"[provoke] {name}: aimed at {victimName} ({Vector3.Distance(local.transform.position, victim.transform.position):0.#} m), {near - dull} possible attacker(s) within {range:0} m; asking the host{(Game.IsMaster() ? " (this machine)" : "")}.");
            // The host receives the radius, the duration, the power and a 1/0 flag for a copy. A
            // copied duration is scaled and kept at 1 s or more: 8 s at scale 0.5 sends 4 s, and
            // 1.5 s at scale 0.5 sends 1 s.
            SendAimed(ClassHost.Act.Provoke, local.transform.position,
                new[] { radius, Mathf.Max(1f, copied ? duration * scale : duration), power,
                        copied ? 1f : 0f },
                victim);
            return true;
        }

        static string ProvokeAimReport(float range)
        {
            // Used only for the log line when Provoke finds nothing. It reports which monster was
            // closest to the crosshair and why it might have been missed.
            var cam = Camera.main;
            if (cam == null) return "no camera";
            EnemyHealth nearest = null;
            // Starts above any possible angle (at most 180 degrees), so any living monster can
            // become the nearest one.
            float best = 999f;
            foreach (var e in Game.LivingEnemies())
            {
                // The angle is measured to a point 1 m above the monster's origin, and the wall
                // test below uses the same point.
                float a = Vector3.Angle(cam.transform.forward,
                    e.transform.position + Vector3.up - cam.transform.position);
                if (a < best) { best = a; nearest = e; }
            }
            if (nearest == null) return "no living monsters";
            float d = Vector3.Distance(cam.transform.position, nearest.transform.position);
            // Counts as a wall only when the line hits a collider that is not part of this monster
            // and has no rigidbody. Loose physics objects are therefore not reported as blocking.
            bool wall = Physics.Linecast(cam.transform.position,
                nearest.transform.position + Vector3.up, out var hit,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<EnemyHealth>() != nearest
                && hit.collider.attachedRigidbody == null;
            return $"nearest to the crosshair: {ClassHost.EnemyName(nearest)}, {best:0} deg off (needs 12), {d:0} m{(d > range ? " - too far" : "")}{(wall ? ", blocked by " + hit.collider.name : "")}";
        }

        // ---- events ----------------------------------------------------------

        void RefundPart(float pct)
        {
            // 99.9% or more counts as a whole refund. Anything less only shortens a cooldown that
            // is running while charges are below the maximum. For example, a 40 s cooldown with
            // pct 25 ends 10 s sooner.
            if (pct >= 99.9f) { RefundCharge(); return; }
            if (_charges < MaxCharges && _cooldownEnd > Time.time)
                _cooldownEnd -= CooldownSeconds() * Mathf.Clamp(pct, 0, 100f) / 100f;
        }

        void OnCourierNotice(float value, string text)
        {
            // A "pad|count|slots" notice only updates the pad state for the HUD and the pad label,
            // and it shows no popup. A part that fails to parse leaves that count at 0, because
            // TryParse writes 0 on failure.
            if (text.StartsWith("pad|", StringComparison.Ordinal))
            {
                var parts = text.Split('|');
                if (parts.Length >= 3)
                {
                    int.TryParse(parts[1], out _padCount);
                    int.TryParse(parts[2], out _padSlots);
                }
                // The pad's value is floored at zero. _nextHudBuild is then zeroed, alongside the
                // new pad numbers.
                _padValue = Mathf.Max(0f, value);
                _nextHudBuild = 0f;
                return;
            }
            // The text "pad" means the item went to the Drop Pad. Any other text is treated as a
            // delivery toward the haul.
            Notify(PopupKind.Other, text == "pad"
                ? $"Dispatch: on your Drop Pad (${value:N0})"
                : $"Dispatch delivered: ${value:N0} toward the haul",
                CourierCol, "dispatch");
            MenuSound(UiSound.Confirm);
            // Starts a 6 s window in which TickCourierInstigator adds the route_speed bonus.
            if (CurrentId == "courier" && ClassStat("courier.route_speed") > 0f)
                _routeUntil = Time.time + 6f;
        }

        /// <summary>
        /// True while there is anything to draw: a mark, the courier's pad while its timer runs, or
        /// the debug provoke target while debug tools are on.
        /// </summary>
        bool HasNewClassMarks => _marks.Count > 0
            || (CurrentId == "courier" && Time.time < _padUntil)
            || (Plugin.Cfg.DebugTools.Value && Time.time < _provokeDbgUntil);

        enum MarkKind { Countdown, Cancelled, Landed, Fight }

        /// <summary>
        /// One world label. Its position comes from Follow when that is set, and from Pos
        /// otherwise. For fights, Attacker is filled in later by a FightLink event, and End is a
        /// Time.time deadline.
        /// </summary>
        sealed class NewMark
        {
            public MarkKind Kind;
            public Transform Follow; // a fight's monster, else null
            public Transform Attacker;
            public Vector3 Pos;
            public float End;
        }

        /// <summary>
        /// Finds the closest mark of the given kind whose squared distance is within `within`,
        /// inclusive. It returns null when no mark qualifies.
        /// </summary>
        private NewMark NearestMark(MarkKind kind, Vector3 pos, float within)
        {
            NewMark best = null;
            float bd = within * within;
            foreach (var m in _marks)
            {
                if (m.Kind != kind) continue;
                float d = ((m.Follow != null ? m.Follow.position : m.Pos) - pos).sqrMagnitude;
                if (d <= bd) { bd = d; best = m; }
            }
            return best;
        }

        void AddMark(MarkKind kind, Vector3 pos, float seconds, Transform follow = null)
        {
            // Marks are appended in order, so at 24 the oldest one is dropped first. The lifetime
            // is held between 0.2 s and 30 s, so a 45 s fight label ends after 30 s.
            if (_marks.Count >= 24) _marks.RemoveAt(0);
            _marks.Add(new NewMark
            {
                Kind = kind, Pos = pos, Follow = follow,
                End = Time.time + Mathf.Clamp(seconds, 0.2f, 30f),
            });
        }

        void ShowNewClassFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
        {
            switch (fx)
            {
                case ClassHost.Fx.Dispatch:                       // dispatch countdown
                    ClassFx.Show(pos, radius, seconds, CourierCol, 1.5f, false);
                    AddMark(MarkKind.Countdown, pos, seconds);
                    break;
                case ClassHost.Fx.DispatchEnd:                    // landed / cancelled
                    // For DispatchEnd the radius carries the outcome. Below 1.5 the countdown is
                    // cleared, below 0.5 the item was cancelled, and above 1.5 it landed. A radius
                    // between 0.5 and 1.5 only clears the countdown, and exactly 1.5 does nothing.
                    if (radius < 1.5f) // ended: the countdown goes
                    {
                        var cm = NearestMark(MarkKind.Countdown, pos, 2f);
                        if (cm != null) _marks.Remove(cm);
                        ClassFx.EndNear(pos, 1.5f);
                    }
                    if (radius < 0.5f) // cancelled
                    {
                        ClassFx.Show(pos, 1.2f, 0.8f, CancelCol);
                        AddMark(MarkKind.Cancelled, pos, 1.6f);
                    }
                    else if (radius > 1.5f)
                    {
                        ClassFx.Show(pos, 1f, seconds, CourierCol, 0f);
                        AddMark(MarkKind.Landed, pos, seconds);
                    }
                    break;
                case ClassHost.Fx.Pad:                            // drop pad
                    // Only a courier shows the pad. For anyone else, an existing pad ring is
                    // removed and its timer zeroed, which also hides the pad label.
                    if (CurrentId != "courier")
                    {
                        if (_padUntil > 0f) { ClassFx.EndNear(_padPos, 1.5f); _padUntil = 0f; }
                    }
                    else
                    {
                        ClassFx.Show(pos, radius, seconds,
                            new Color(CourierCol.r, CourierCol.g, CourierCol.b, 0.8f), 0f, true);
                        _padPos = pos;
                        _padUntil = Time.time + seconds;
                    }
                    break;
                case ClassHost.Fx.Fight:                          // a fight begins
                {
                    // A fight that has ended removes the nearest fight mark within 4 m of the
                    // event.
                    if (seconds <= 0f) // sentinel: it ended
                    {
                        var m = NearestMark(MarkKind.Fight, pos, 4f);
                        if (m != null) _marks.Remove(m);
                        break;
                    }
                    // The victim is the living monster nearest the event within 3 m, and the label
                    // follows it. The extra 0.5 s is subtracted again when the countdown is drawn.
                    Transform victim = null;
                    float bd = 3f * 3f;
                    foreach (var e in Game.LivingEnemies())
                    {
                        float d = (e.transform.position - pos).sqrMagnitude;
                        if (d < bd) { bd = d; victim = e.transform; }
                    }
                    ClassFx.Show(pos, radius, 0.8f, FightCol, 0f);
                    AddMark(MarkKind.Fight, pos, seconds + 0.5f, victim);
                    break;
                }
                case ClassHost.Fx.FightHit:                       // a strike
                    ClassFx.Show(pos, radius, seconds, FightCol, 0f);
                    break;
                case ClassHost.Fx.FightLink:                      // who struck whom
                {
                    NewMark m = null;
                    // Links the strike to the newest fight mark that has no attacker yet. The
                    // attacker is the monster nearest the strike within 3 m, excluding that
                    // fight's victim.
                    for (int i = _marks.Count - 1; i >= 0; i--)
                        if (_marks[i].Kind == MarkKind.Fight && _marks[i].Attacker == null)
                        { m = _marks[i]; break; }
                    if (m != null)
                    {
                        float bd = 3f * 3f;
                        foreach (var e in Game.LivingEnemies())
                        {
                            if (m.Follow != null && e.transform == m.Follow) continue;
                            float d = (e.transform.position - pos).sqrMagnitude;
                            if (d < bd) { bd = d; m.Attacker = e.transform; }
                        }
                    }
                    break;
                }
            }
        }

        void PruneNewClassMarks(float now)
        {
            // Every mark goes once its time is up, whatever ended it.
            for (int i = _marks.Count - 1; i >= 0; i--)
                if (now >= _marks[i].End) _marks.RemoveAt(i);
        }

        void DrawFightLinks(Func<Vector3, (bool ok, Vector2 p)> screen)
        {
            // Draws only during the repaint pass, because IMGUI raises several events per frame.
            if (Event.current.type != EventType.Repaint) return;
            // Screen points are in unscaled UI units, while the GUI matrix is scaled by k. The
            // rotation pivot is therefore multiplied by k so the line turns about its true start.
            float k = Mathf.Max(0.01f, _lastUiScale);
            float now = Time.time;
            foreach (var m in _marks)
            {
                if (m.Kind != MarkKind.Fight || m.Follow == null || m.Attacker == null) continue;
                var a = screen(m.Attacker.position + Vector3.up * 1.2f);
                var v = screen(m.Follow.position + Vector3.up * 1.2f);
                if (!a.ok || !v.ok) continue;
                var d = v.p - a.p;
                float len = d.magnitude;
                // Links shorter than 8 units are skipped because the pair overlaps on screen.
                if (len < 8f) continue;
                // A dashed red line from who struck toward whom.
                var keep = GUI.matrix;
                GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a.p * k);
                const float dash = 10f, gap = 6f;
                // The dashes move 30 units a second and wrap every 16 units. With a scroll of 4,
                // the first dash starts at -6 and is clipped to 0..4, and the next one covers
                // 10..20.
                float scroll = ReducedMotion ? 0f : (now * 30f) % (dash + gap);
                var col = new Color(FightCol.r, FightCol.g, FightCol.b, 0.85f);
                for (float s = -dash + scroll; s < len; s += dash + gap)
                {
                    float x0 = Mathf.Max(0f, s), x1 = Mathf.Min(len, s + dash);
                    if (x1 > x0)
                        Fill(new Rect(a.p.x + x0, a.p.y - 1.5f, x1 - x0, 3f), col);
                }
                // The matrix is restored after each link so the rotations do not stack.
                GUI.matrix = keep;
            }
            // Debug tools: a line from the crosshair to the last provoked monster.
            if (!Plugin.Cfg.DebugTools.Value) return;
            if (_provokeDbgTarget != null && now < _provokeDbgUntil)
            {
                var p = screen(_provokeDbgTarget.transform.position + Vector3.up);
                if (p.ok)
                {
                    // The screen centre is divided by k to match the scaled drawing space.
                    DebugLine(new Vector2(Screen.width / k / 2f, Screen.height / k / 2f), p.p,
                              Color.white);
                    Border(new Rect(p.p.x - 14f, p.p.y - 14f, 28f, 28f), Color.white, 2f);
                }
            }
            // The host's fight paths.
            ClassHost.Instance?.FightPaths(_dbgPaths);
            foreach (var path in _dbgPaths)
                for (int i = 1; i < path.Length; i++)
                {
                    var a = screen(path[i - 1] + Vector3.up * 0.2f);
                    var v = screen(path[i] + Vector3.up * 0.2f);
                    if (a.ok && v.ok)
                        DebugLine(a.p, v.p, new Color(0.3f, 0.9f, 1f, 0.9f));
                }
        }

        /// <summary>Solid line across the screen space (y-down pixels).</summary>
        void DebugLine(Vector2 a, Vector2 b, Color c)
        {
            var d = b - a;
            float len = d.magnitude;
            // Segments shorter than 1 unit are skipped. Otherwise the line uses the same
            // rotate-about-start method as the fight links, 2 units thick.
            if (len < 1f) return;
            float k = Mathf.Max(0.01f, _lastUiScale);
            var keep = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a * k);
            Fill(new Rect(a.x, a.y - 1f, len, 2f), c);
            GUI.matrix = keep;
        }

        void DrawNewClassMarks(Vector3 me, Action<Vector3, string, Color> label)
        {
            float now = Time.time;
            foreach (var m in _marks)
            {
                // Fight labels sit higher, 2.4 m against 0.9 m, so they clear the monster they
                // follow.
                var at = (m.Follow != null ? m.Follow.position : m.Pos)
                    + Vector3.up * (m.Kind == MarkKind.Fight ? 2.4f : 0.9f);
                switch (m.Kind)
                {
                    case MarkKind.Countdown:
                        label(at, $"Dispatch {Mathf.Max(0f, m.End - now):0}s", CourierCol); break;
                    case MarkKind.Cancelled:
                        label(at, "DISPATCH CANCELLED", CancelCol); break;
                    case MarkKind.Landed:
                        label(at, "Delivered", CourierCol); break;
                    case MarkKind.Fight:
                        // Removes the 0.5 s that AddMark's caller added, so the fight countdown
                        // shows the fight's own time.
                        label(at, $"FIGHT  {Mathf.Max(0f, m.End - 0.5f - now):0}s", FightCol); break;
                }
            }
            // The pad label shows only to the courier, only while the pad is active, and only
            // within 40 m.
            if (CurrentId == "courier" && now < _padUntil
                && (_padPos - me).sqrMagnitude < 40f * 40f)
                label(_padPos + Vector3.up * 0.4f,
                    _padSlots > 0 ? $"Drop Pad {_padCount}/{_padSlots}" : "Drop Pad", CourierCol);
        }

        // ---- HUD lines -------------------------------------------------------

        void CourierInstigatorHudLines(List<(string text, Color col)> lines, Color col)
        {
            switch (CurrentId)
            {
                case "courier":
                    // The pad line appears only when slots are known and a level is loaded. The
                    // value is added only from $1 upwards.
                    if (_padSlots > 0 && Game.InLevel())
                        lines.Add(($"Drop Pad {_padCount}/{_padSlots}" +
                            (_padValue >= 1f ? $"  ·  ${_padValue:N0} toward the haul" : ""), col));
                    break;
                case "instigator":
                {
                    int fights = 0;
                    foreach (var m in _marks)
                        if (m.Kind == MarkKind.Fight) fights++;
                    if (fights > 0)
                        lines.Add(($"{fights} monster fight{(fights == 1 ? "" : "s")} going", col));
                    break;
                }
            }
        }

        void TickCourierInstigator(PlayerAvatar local, string id)
        {
            float now = Time.time;
            if (id == "courier")
            {
                // Bonuses are re-added on every tick while their condition holds. Both are clamped
                // to 0..30, and alt_pace to 0..20.
                if (now < _routeUntil)
                {
                    float r = Mathf.Clamp(ClassStat("courier.route_speed"), 0f, 30f);
                    _stats.AddDyn(Stat.MoveSpeed, r);
                    _stats.AddDyn(Stat.SprintSpeed, r);
                }
                float pace = Mathf.Clamp(ClassStat("courier.alt_pace"), 0f, 20f);
                if (pace > 0f && Game.Get<bool>(local, "isSprinting")
                    && HoldingSmall(local))
                    _stats.AddDyn(Stat.SprintSpeed, pace);
            }
            else if (id == "instigator")
            {
                float withdraw = Mathf.Clamp(ClassStat("instigator.walk_away"), 0f, 30f);
                // Without the walk_away stat the fight check never runs.
                if (withdraw <= 0f) return;
                // The "fight near you" test runs four times a second.
                if (now >= _nextWalkAway)
                {
                    // Between checks, the cached _fightNear keeps the bonus on or off. A fight
                    // counts when its mark lies within 15 m.
                    _nextWalkAway = now + 0.25f;
                    _fightNear = false;
                    var me = local.transform.position;
                    foreach (var m in _marks)
                    {
                        if (m.Kind != MarkKind.Fight) continue;
                        var c = m.Follow != null ? m.Follow.position : m.Pos;
                        if ((c - me).sqrMagnitude <= 15f * 15f) { _fightNear = true; break; }
                    }
                }
                if (_fightNear)
                {
                    _stats.AddDyn(Stat.MoveSpeed, withdraw);
                    _stats.AddDyn(Stat.SprintSpeed, withdraw);
                }
            }
        }

        bool HoldingSmall(PlayerAvatar local)
        {
            var g = local.physGrabber;
            // The grab counts only when the grabber reports grabbed. No held object resets the
            // cache.
            var obj = g != null && Game.Get<bool>(g, "grabbed")
                ? Game.Get<PhysGrabObject>(g, "grabbedPhysGrabObject") : null;
            if (obj == null) { _heldSizeFor = 0; return false; }
            int id = obj.GetInstanceID();
            // The size is read once per held object, keyed by instance id. Despite the name,
            // Medium counts here as well as Tiny and Small.
            if (id != _heldSizeFor)
            {
                _heldSizeFor = id;
                var vol = obj.GetComponent<ValuableObject>();
                string vt = vol != null ? Game.Get<object>(vol, "volumeType")?.ToString() ?? "" : "";
                _heldSmall = vt == "Tiny" || vt == "Small" || vt == "Medium";
            }
            return _heldSmall;
        }

        void NewClassesReset()
        {
            // Clears all pad, route, fight and held-item state, so nothing carries over to the
            // next start.
            _marks.Clear();
            _padCount = _padSlots = 0; _padValue = 0f; _padUntil = 0f;
            _routeUntil = 0f; _fightNear = false;
            _heldSizeFor = 0;
        }

        // ---- abilities -------------------------------------------------------

        static bool Aim(float range, out RaycastHit hit)
        {
            hit = default;
            var cam = Camera.main;
            var local = Game.LocalPlayer();
            if (cam == null) return false;
            // Fills the shared AimHits buffer, so hits beyond its length are lost. The results
            // come back unordered, so the loop keeps the nearest valid hit.
            int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward,
                AimHits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = AimHits[i];
                if (h.collider == null || h.distance >= best) continue;
                // Skips the local player's own colliders so the ray cannot stop on the player's
                // body.
                if (local != null && h.collider.transform.IsChildOf(local.transform)) continue;
                best = h.distance;
                hit = h;
            }
            return best < float.MaxValue;
        }
    }
}
