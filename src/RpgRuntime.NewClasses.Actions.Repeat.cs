/*
 * Client side of the Courier and Instigator actions, their marks and their speed bonuses, plus the
 * switch for the third-wave class actions. An action first checks the aim and the conditions on
 * this machine. If a check fails it shows a toast and returns false; otherwise it sends the action
 * through SendAimed or Net.SendClassAction. Effects reported back arrive in ShowNewClassFx, which
 * adds timed entries to the shared _marks list. The draw methods label and link those marks, and
 * PruneNewClassMarks removes them once their end time passes. TickCourierInstigator reads the same
 * marks and timers each frame, and NewClassesReset clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    /// <summary>
    /// Where the Courier's Pad effect was last shown; used to end that ring and to place the Drop
    /// Pad label.
    /// </summary>
    Vector3 _padPos;
#nullable disable

    // ——— the Courier and the Instigator ———

    bool DispatchAction(PlayerAvatar local, float radius, float scale, bool copied)
    {
        // Reach is at least 2 m and the aim ray goes 1 m further, so a radius of 1.5 gives a 3 m
        // ray.
        float reach = Mathf.Max(2f, radius);
        // The valuable is found by walking up from the hit collider, so aiming at a child collider
        // of the item still finds it.
        var item = Aim(reach + 1f, out var hit) ? hit.collider.GetComponentInParent<ValuableObject>() : null;
        if (item == null) { Toast("Look at a valuable to dispatch it", Color.gray, 3f); return false; }
        // The size is read by field name and compared as its enum text; a missing value becomes ""
        // and matches no size, so the item is refused.
        string volume = Game.Get<object>(item, "volumeType", null)?.ToString() ?? "";
        bool small = volume == "Tiny" || volume == "Small";
        bool medium = volume == "Medium";
        bool big = volume == "Big";
        // Because && binds before ||, a Big item passes only with courier.oversize above 0; a copy
        // takes only Tiny and Small items.
        if (!(copied ? small : small || medium || big && ClassStat("courier.oversize") > 0f))
        {
            // The copy-specific message appears only for a copied Medium item; a copied Big item
            // gets "Too big".
            Toast(copied && medium ? "A copied Dispatch only takes tiny and small items" : "Too big to dispatch",
                  Color.gray, 3f);
            MenuSound(UiSound.Error);
            return false;
        }
        // With no open extraction, only the own kit with courier.dead_drop above 0 goes ahead; a
        // copy is always refused here.
        if (!ExtractionOpenHere())
        {
            if (copied || ClassStat("courier.dead_drop") <= 0f)
            {
                Toast("No open extraction", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return false;
            }
        }
        // The second value is the copy scale clamped to 0.30–0.99, so a copy at scale 1.2 sends
        // 0.99; the own kit sends 1.
        SendAimed(ClassHost.Act.Dispatch, local.transform.position,
                  new[] { reach, copied ? Mathf.Clamp(scale, 0.30f, 0.99f) : 1f }, item);
        return true;
    }

    static bool ExtractionOpenHere()
    {
        // True only when the director reports an active point, a current point exists and its
        // state text is Active or Warning.
        var director = RoundDirector.instance;
        if (director == null || !Game.Get<bool>(director, "extractionPointActive", false)) return false;
        var point = Game.Get<ExtractionPoint>(director, "extractionPointCurrent", null);
        if (point == null) return false;
        string state = Game.Get<object>(point, "currentState", null)?.ToString() ?? "";
        return state == "Active" || state == "Warning";
    }

    bool ProvokeAction(PlayerAvatar local, float radius, float duration, float power, float scale, bool copied)
    {
        // Used only to tell the two sources apart in the log.
        string kit = copied ? "Mimic copy" : "Instigator";
        var target = LookedAtEnemy(local, radius);
        if (target == null)
        {
            // A miss costs nothing, and the log says why it missed.
            Plugin.Log.LogInfo($"[provoke] {kit}: pressed, no monster in the crosshair within " +
                               $"{radius:0} m ({ProvokeAimReport(radius)}). No cooldown used.");
            Toast("Look at a monster to provoke it", Color.gray, 3f);
            return false;
        }
        // The target is kept for 4 s so the debug overlay in DrawFightLinks can point at it.
        _provokeDbgTarget = target;
        _provokeDbgUntil = Time.time + 4f;
        // Search radius around the target: a copy uses 15 m; the own kit adds instigator.wide_net
        // clamped to 0–15, giving 15–30 m.
        float wide = 15f + (copied ? 0f : Mathf.Clamp(ClassStat("instigator.wide_net"), 0f, 15f));

        // With no monster nearby that can attack, use is refused with no cooldown and the reason.
        bool attackable = false;
        int living = 0, pacified = 0;
        // Counts every other living enemy near the target; any one that can attack makes the
        // action possible, and those that never attack are counted separately for the log.
        foreach (var e in Game.LivingEnemies())
        {
            if (e == target) continue;
            // Squared distances avoid a square root; with wide at 20 the limit is 400.
            if ((e.transform.position - target.transform.position).sqrMagnitude > wide * wide) continue;
            living++;
            if (ClassHost.NeverAttacks(e, out _)) pacified++;
            else attackable = true;
        }
        string name = ClassHost.EnemyName(target);
        if (!attackable)
        {
            Plugin.Log.LogInfo($"[provoke] {kit}: aimed at {name} " +
                $"({Vector3.Distance(local.transform.position, target.transform.position):0.#} m); no monster that can fight " +
                $"within {wide:0} m of it ({living} near, {pacified} of a kind that never attacks). No cooldown used.");
            Toast("No monster nearby to provoke", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return false;
        }
        // The message says what will happen and who is asked.
        Plugin.Log.LogInfo($"[provoke] {kit}: aimed at {name} " +
            $"({Vector3.Distance(local.transform.position, target.transform.position):0.#} m), {living - pacified} " +
            $"possible attacker(s) within {wide:0} m; asking the host{(Game.IsMaster() ? " (this machine)" : "")}.");
        // Values: radius, duration (a copy's is scaled, and both kits get at least 1 s), power,
        // and 1 for a copy or 0 for the own kit. A copy with duration 8 and scale 0.5 sends 4;
        // with duration 1.5 it sends 1.
        SendAimed(ClassHost.Act.Provoke, local.transform.position,
                  new[] { radius, Mathf.Max(1f, copied ? duration * scale : duration), power,
                          copied ? 1f : 0f }, target);
        return true;
    }

    /// <summary>
    /// Why an Instigator click had nothing to aim at — the nearest monster to the crosshair,
    /// how far off it was and whether something was in the way.
    /// </summary>
    static string ProvokeAimReport(float range)
    {
        // Takes the enemy at the smallest angle from the view, ignoring range and walls, then
        // reports its distance and whether it is blocked, using the same tests as LookedAtEnemy.
        var cam = Camera.main;
        if (cam == null) return "no camera";
        EnemyHealth aimed = null;
        // 999 is above any possible angle (180 at most), so the first living enemy is always
        // taken.
        float bestAngle = 999f;
        foreach (var e in Game.LivingEnemies())
        {
            float angle = Vector3.Angle(cam.transform.forward, (e.transform.position + Vector3.up) - cam.transform.position);
            if (angle < bestAngle) { bestAngle = angle; aimed = e; }
        }
        if (aimed == null) return "no living monsters";
        float dist = Vector3.Distance(cam.transform.position, aimed.transform.position);
        // A hit counts as blocking only when it is not part of the aimed enemy and has no
        // rigidbody, so loose props in the line are ignored.
        bool blocked = Physics.Linecast(cam.transform.position, aimed.transform.position + Vector3.up, out var wall,
                                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                       && wall.collider.GetComponentInParent<EnemyHealth>() != aimed
                       && wall.collider.attachedRigidbody == null;
        return $"nearest to the crosshair: {ClassHost.EnemyName(aimed)}, {bestAngle:0} deg off (needs 12), {dist:0} m" +
               (dist > range ? " - too far" : "") + (blocked ? ", blocked by " + wall.collider.name : "");
    }

    /// <summary>Give back pct% of a full cooldown; 100% refunds a charge.</summary>
    void RefundPart(float pct)
    {
        // At 99.9% or more a whole charge comes back. Otherwise nothing happens when charges are
        // full or no cooldown is running, and the end time moves earlier: 25% of a 30 s cooldown
        // ends it 7.5 s sooner.
        if (pct >= 99.9f) { RefundCharge(); return; }
        if (_charges >= MaxCharges || _cooldownEnd <= Time.time) return;
        _cooldownEnd -= CooldownSeconds() * (Mathf.Clamp(pct, 0f, 100f) / 100f);
    }

    void OnCourierNotice(float value, string text)
    {
        // Pad updates carry no popup; the counts change only when all three parts are present, and
        // a part that fails to parse sets its field to 0.
        if (text.StartsWith("pad|", StringComparison.Ordinal))
        {
            // "pad|N|slots": the pad's count and slots for the HUD
            var p = text.Split('|');
            if (p.Length >= 3) { int.TryParse(p[1], out _padCount); int.TryParse(p[2], out _padSlots); }
            _padValue = Mathf.Max(0f, value);
            _nextHudBuild = 0f;
            return;
        }
        // The text "pad" means the item went to the Drop Pad; any other text is a delivery toward
        // the haul.
        Notify(PopupKind.Other,
               text == "pad" ? $"Dispatch: on your Drop Pad (${value:N0})"
                             : $"Dispatch delivered: ${value:N0} toward the haul",
               CourierCol, "dispatch");
        MenuSound(UiSound.Confirm);
        // Starts the 6 s window that TickCourierInstigator reads to add the route speed bonus.
        if (CurrentId == "courier" && ClassStat("courier.route_speed") > 0f) _routeUntil = Time.time + 6f;
    }

    /// <summary>Whether there is anything to draw: class marks, the Courier's Drop Pad,
    /// or the Provoke debug target.</summary>
    bool HasNewClassMarks => _marks.Count > 0
        || (CurrentId == "courier" && Time.time < _padUntil)
        || (Plugin.Cfg.DebugTools.Value && Time.time < _provokeDbgUntil);

    /// <summary>
    /// The search starts at within², so only marks in range qualify; with &lt;=, a later mark at
    /// the same distance replaces an earlier one. Marks that follow a transform are measured from
    /// its current position.
    /// </summary>
    NewMark NearestMark(MarkKind kind, Vector3 pos, float within)
    {
        NewMark best = null;
        float bestSqr = within * within;
        foreach (var m in _marks)
        {
            if (m.Kind != kind) continue;
            float d = ((m.Follow != null ? (Vector3)m.Follow.position : m.Pos) - pos).sqrMagnitude;
            if (d <= bestSqr) { bestSqr = d; best = m; }
        }
        return best;
    }

    void AddMark(MarkKind kind, Vector3 pos, float seconds, Transform follow = null)
    {
        // Marks are appended, so index 0 is the oldest and is dropped to keep at most 24; each
        // lifetime is clamped to 0.2–30 s.
        if (_marks.Count >= 24) _marks.RemoveAt(0);
        _marks.Add(new NewMark { Kind = kind, Pos = pos, Follow = follow,
                                  End = Time.time + Mathf.Clamp(seconds, 0.2f, 30f) });
    }

    /// <summary>Draws a Courier or Instigator effect and keeps the matching mark.</summary>
    void ShowNewClassFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
    {
        switch (fx)
        {
            case ClassHost.Fx.Dispatch:
                ClassFx.Show(pos, radius, seconds, CourierCol, 1.5f);
                AddMark(MarkKind.Countdown, pos, seconds);
                break;

            // The radius carries the outcome. Below 1.5 the nearest countdown within 2 m and its
            // ring end; below 0.5 a cancel mark is also shown; above 1.5 a Landed mark is added
            // and the countdown is left to expire on its own. At exactly 1.5 nothing happens.
            case ClassHost.Fx.DispatchEnd:
                if (radius < 1.5f)
                {
                    var m = NearestMark(MarkKind.Countdown, pos, 2f);
                    if (m != null) _marks.Remove(m);
                    ClassFx.EndNear(pos, 1.5f);
                }
                if (radius < 0.5f)
                {
                    ClassFx.Show(pos, 1.2f, 0.8f, CancelCol, 0f);
                    AddMark(MarkKind.Cancelled, pos, 1.6f);
                }
                else if (radius > 1.5f)
                {
                    ClassFx.Show(pos, 1f, seconds, CourierCol, 0f);
                    AddMark(MarkKind.Landed, pos, seconds);
                }
                break;

            case ClassHost.Fx.Pad:
                // On a client that is not the Courier, a Pad effect only ends a pad ring still
                // drawn.
                if (CurrentId != "courier")
                {
                    // not the Courier's: any Pad fx still drawn ends
                    if (_padUntil > 0f) { ClassFx.EndNear(_padPos, 1.5f); _padUntil = 0f; }
                }
                else
                {
                    ClassFx.Show(pos, radius, seconds, new Color(CourierCol.r, CourierCol.g, CourierCol.b, 0.8f), 0f);
                    _padPos = pos;
                    _padUntil = Time.time + seconds;
                }
                break;

            case ClassHost.Fx.Fight:
                // A duration of 0 or less ends the fight: the nearest fight mark within 4 m is
                // removed.
                if (seconds <= 0f) { var m = NearestMark(MarkKind.Fight, pos, 4f); if (m != null) _marks.Remove(m); break; }
                // the mark follows the nearest living enemy within 3 m
                Transform cling = null;
                // 9 is 3 m squared. The mark lives 0.5 s past the fight, and DrawNewClassMarks
                // takes that 0.5 s off its countdown.
                float bestD = 9f;
                foreach (var e in Game.LivingEnemies())
                {
                    float d = (e.transform.position - pos).sqrMagnitude;
                    if (d < bestD) { bestD = d; cling = e.transform; }
                }
                ClassFx.Show(pos, radius, 0.8f, FightCol, 0f);
                AddMark(MarkKind.Fight, pos, seconds + 0.5f, follow: cling);
                break;

            case ClassHost.Fx.FightHit:
                // a hit: the ring flares in the fight colour
                ClassFx.Show(pos, radius, seconds, FightCol, 0f);
                break;

            case ClassHost.Fx.FightLink:                             // late join: who's fighting whom
                NewMark fm = null;
                // Walks backwards to pick the newest fight mark that has no attacker yet, then
                // links it to the nearest enemy within 3 m that is not the one the mark follows.
                for (int i = _marks.Count - 1; i >= 0; i--)
                    if (_marks[i].Kind == MarkKind.Fight && _marks[i].Attacker == null) { fm = _marks[i]; break; }
                if (fm != null)
                {
                    float bestF = 9f;
                    foreach (var e in Game.LivingEnemies())
                    {
                        if (fm.Follow != null && e.transform == fm.Follow) continue;
                        float d = (e.transform.position - pos).sqrMagnitude;
                        if (d < bestF) { bestF = d; fm.Attacker = e.transform; }
                    }
                }
                break;
        }
    }

    void PruneNewClassMarks(float now)
    {
        // Removing from the end means a removal never shifts an entry that is still to be checked.
        for (int i = _marks.Count - 1; i >= 0; i--)
            if (now >= _marks[i].End) _marks.RemoveAt(i);
    }

    /// <summary>Dashed lines between each provoked monster and the monster fighting it.
    /// With debug tools on, also a line to the monster Provoke last asked about and the fight paths.</summary>
    void DrawFightLinks(Func<Vector3, (bool ok, Vector2 pt)> screen)
    {
        // OnGUI runs once per event type, and only Repaint draws; other events return here.
        if (Event.current.type != EventType.Repaint) return;
        // Screen points arrive in UI-scaled units, so the rotation pivot is multiplied back by the
        // scale; the floor of 0.01 keeps it from collapsing to zero.
        float scale = Mathf.Max(0.01f, _lastUiScale);
        float now = Time.time;
        foreach (var m in _marks)
        {
            if (m.Kind != MarkKind.Fight || m.Follow == null || m.Attacker == null) continue;
            var (okA, a) = screen(m.Attacker.position + Vector3.up * 1.2f);
            var (okC, c) = screen(m.Follow.position + Vector3.up * 1.2f);
            // skip when either end is off screen
            if (!okA || !okC) continue;
            var d = c - a; float len = d.magnitude;
            // Links shorter than 8 units are skipped as too short to read.
            if (len < 8f) continue;
            // The line is drawn along x after rotating the GUI matrix, so the matrix is saved here
            // and restored after each link.
            var old = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a * scale);
            float seg = 10f, gap = 6f;
            bool strobe = !ReducedMotion;
            // Dashes are 10 long with 6 gaps, a 16 period. The offset moves at 30 per second
            // within it and stays at 0 with reduced motion. Starting at -seg+shift lets a partial
            // dash enter at the start: with shift 4 the first piece spans 0–4, then 10–20.
            float shift = strobe ? (now * 30f) % (seg + gap) : 0f;
            var col = new Color(FightCol.r, FightCol.g, FightCol.b, 0.85f);
            for (float x = -seg + shift; x < len; x += seg + gap)
            {
                float x0 = Mathf.Max(0f, x), x1 = Mathf.Min(len, x + seg);
                if (x1 > x0) Fill(new Rect(a.x + x0, a.y - 1.5f, x1 - x0, 3f), col);
            }
            GUI.matrix = old;
        }
        // The rest is debug drawing only.
        if (!Plugin.Cfg.DebugTools.Value) return;
        if (_provokeDbgTarget != null && now < _provokeDbgUntil)
        {
            var (okP, p) = screen(_provokeDbgTarget.transform.position + Vector3.up);
            if (okP)
            {
                // a line from the crosshair to the monster Provoke last asked about
                DebugLine(new Vector2(Screen.width / scale / 2f, Screen.height / scale / 2f), p, Color.white);
                Border(new Rect(p.x - 14f, p.y - 14f, 28f, 28f), Color.white, 2f);
            }
        }
        // FightPaths fills _dbgPaths. Each path is drawn segment by segment 0.2 m above the
        // ground, and a segment is skipped when either end is off screen.
        ClassHost.Instance?.FightPaths(_dbgPaths);
        foreach (var path in _dbgPaths)
            for (int i = 1; i < path.Length; i++)
            {
                var (o0, a) = screen(path[i - 1] + Vector3.up * 0.2f);
                var (o1, b) = screen(path[i] + Vector3.up * 0.2f);
                if (o0 && o1) DebugLine(a, b, new Color(0.3f, 0.9f, 1f, 0.9f));
            }
    }

    void DebugLine(Vector2 a, Vector2 b, Color c)
    {
        var d = b - a; float len = d.magnitude;
        // Segments under 1 unit are skipped; the line is a 2-unit rectangle laid along x and
        // rotated about its start.
        if (len < 1f) return;
        float scale = Mathf.Max(0.01f, _lastUiScale);
        var old = GUI.matrix;
        GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a * scale);
        Fill(new Rect(a.x, a.y - 1f, len, 2f), c);
        GUI.matrix = old;
    }

    /// <summary>Labels over the class marks and the Courier's Drop Pad.</summary>
    void DrawNewClassMarks(Vector3 me, Action<Vector3, string, Color> label)
    {
        float now = Time.time;
        foreach (var m in _marks)
        {
            // Fight labels sit 2.4 m up, over the followed monster; the others sit 0.9 m up.
            var p = (m.Follow != null ? (Vector3)m.Follow.position : m.Pos) + Vector3.up * (m.Kind == MarkKind.Fight ? 2.4f : 0.9f);
            switch (m.Kind)
            {
                case MarkKind.Countdown:
                    label(p, $"Dispatch {Mathf.Max(0f, m.End - now):0}s", CourierCol);
                    break;
                case MarkKind.Cancelled:
                    label(p, "DISPATCH CANCELLED", CancelCol);
                    break;
                case MarkKind.Landed:
                    label(p, "Delivered", CourierCol);
                    break;
                case MarkKind.Fight:
                    // Subtracts the 0.5 s of padding added when the fight mark was created.
                    label(p, $"FIGHT  {Mathf.Max(0f, m.End - 0.5f - now):0}s", FightCol);
                    break;
            }
        }
        // The Drop Pad label shows only within 40 m and while the pad effect lasts.
        if (CurrentId == "courier" && now < _padUntil && (_padPos - me).sqrMagnitude < 40f * 40f)
            label(_padPos + Vector3.up * 0.4f,
                  _padSlots > 0 ? $"Drop Pad {_padCount}/{_padSlots}" : "Drop Pad", CourierCol);
    }

    void CourierInstigatorHudLines(List<(string text, Color col)> lines, Color col)
    {
        switch (CurrentId)
        {
            case "courier":
                // Shown only once a pad update has given a slot count, and only in a level; the
                // value is added once it reaches 1.
                if (_padSlots > 0 && Game.InLevel())
                    lines.Add(($"Drop Pad {_padCount}/{_padSlots}" +
                                (_padValue >= 1 ? $"  ·  ${_padValue:N0} toward the haul" : ""), col));
                break;
            case "instigator":
                int fights = 0;
                // Each fight mark counts as one fight.
                foreach (var m in _marks) if (m.Kind == MarkKind.Fight) fights++;
                if (fights > 0) lines.Add(($"{fights} monster fight{(fights == 1 ? "" : "s")} going", col));
                break;
        }
    }

    /// <summary>Whether the held item is a Tiny, Small or Medium valuable.</summary>
    bool HoldingSmall(PlayerAvatar local)
    {
        var grabber = local.physGrabber;
        var obj = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                  ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
        // The size is cached by the held object's instance id, so the valuable's size is read
        // again only when the held object changes; 0 marks nothing held.
        if (obj == null) { _heldSizeFor = 0; return false; }
        int id = obj.GetInstanceID();
        if (id == _heldSizeFor) return _heldSmall;
        _heldSizeFor = id;
        var valuable = obj.GetComponent<ValuableObject>();
        string volume = valuable != null ? Game.Get<object>(valuable, "volumeType", null)?.ToString() ?? ""
                                                : "";
        // Medium counts as small here, unlike a copied Dispatch.
        _heldSmall = volume == "Tiny" || volume == "Small" || volume == "Medium";
        return _heldSmall;
    }

    /// <summary>Per-frame speed bonuses for the Courier and the Instigator.</summary>
    void TickCourierInstigator(PlayerAvatar local, string id)
    {
        float now = Time.time;
        if (id == "courier")
        {
            if (now < _routeUntil)
            {
                // The route bonus, clamped to 0–30, adds to both walking and sprinting while the
                // window from OnCourierNotice is open.
                float route = Mathf.Clamp(ClassStat("courier.route_speed"), 0f, 30f);
                _stats.AddDyn(Stat.MoveSpeed, route);
                _stats.AddDyn(Stat.SprintSpeed, route);
            }
            float alt = Mathf.Clamp(ClassStat("courier.alt_pace"), 0f, 20f);
            // The alternate pace adds only to sprinting, and only while sprinting with a Tiny,
            // Small or Medium valuable held.
            if (alt > 0f && Game.Get<bool>(local, "isSprinting", false) && HoldingSmall(local))
                _stats.AddDyn(Stat.SprintSpeed, alt);
        }
        else if (id == "instigator")
        {
            // walk away: extra speed while a fight is within 15 m, re-checked every quarter second
            float wa = Mathf.Clamp(ClassStat("instigator.walk_away"), 0f, 30f);
            // Without the walk_away stat there is no scan and no bonus.
            if (wa <= 0f) return;
            if (now >= _nextWalkAway)
            {
                // The scan runs at most every 0.25 s; between scans the last result in _fightNear
                // keeps the bonus on or off.
                _nextWalkAway = now + 0.25f;
                _fightNear = false;
                var me = local.transform.position;
                foreach (var m in _marks)
                    if (m.Kind == MarkKind.Fight &&
                        ((m.Follow != null ? (Vector3)m.Follow.position : m.Pos) - me).sqrMagnitude <= 15f * 15f)
                    {
                        _fightNear = true;
                        break;
                    }
            }
            if (_fightNear)
            {
                _stats.AddDyn(Stat.MoveSpeed, wa);
                _stats.AddDyn(Stat.SprintSpeed, wa);
            }
        }
    }

    void NewClassesReset()
    {
        // Clears the marks and the pad, route, fight and held-item state.
        _marks.Clear();
        _padCount = 0; _padSlots = 0; _padValue = 0; _padUntil = 0;
        _routeUntil = 0; _fightNear = false; _heldSizeFor = 0;
    }

    /// <summary>
    /// The nearest hit under the crosshair within range, ignoring the local player's own colliders.
    /// </summary>
    static bool Aim(float range, out RaycastHit hit)
    {
        hit = default;
        var cam = Camera.main;
        var me = Game.LocalPlayer();
        if (cam == null) return false;
        // The hits are not sorted by distance, so the loop keeps the closest one that does not
        // belong to the local player; hits past the length of AimHits are dropped.
        int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, AimHits, range,
                                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            var h = AimHits[i];
            if (h.collider == null || h.distance >= best) continue;
            if (me != null && h.collider.transform.IsChildOf(me.transform)) continue;
            best = h.distance; hit = h; found = true;
        }
        return found;
    }

    bool ThirdWaveAction(PlayerAvatar local, ActiveDef active, ActionDef act, float power, float duration,
                         float radius, float scale, bool copied)
    {
        var p = local.transform.position;
        var cam = Camera.main;
        // Falls back to the avatar's facing when there is no main camera.
        var fwd = cam != null ? cam.transform.forward : local.transform.forward;
        switch (act.type)
        {
            case "Echo":
            {
                // The cast point comes from ClassHost.ThrowPoint; a copy's reach is cut by the copy scale.
                float reach = copied ? 10f * scale : Mathf.Max(6f, ClassStat("ventriloquist.throw_dist"));
                var cast = ClassHost.ThrowPoint(p, fwd, reach);
                Net.SendClassAction(ClassHost.Act.Echo, cast,
                                    new[] { radius * (copied ? scale : 1f), duration * (copied ? scale : 1f),
                                            ClassStat("ventriloquist.echo_stun"),
                                            ClassStat("ventriloquist.double_echo") }, 0);
                return true;
            }
            case "Mend":
                // The mend amount is act.value times power, clamped to 1–100.
                Net.SendClassAction(ClassHost.Act.Mend, p, new[] { radius, Mathf.Clamp(act.value * power, 1f, 100f) }, 0);
                return true;
            case "Rummage":
                // A rummage is running while _rummageEnd is above 0, and only one can run at a
                // time.
                if (_rummageEnd > 0f) { Toast("Already rummaging", Color.gray, 3f); return false; }
                // rummage_speed is a percentage, capped at 60, taken off the configured time: 10 s
                // with 30 gives 7 s, and never under 1 s.
                float speed = 1f - Mathf.Clamp(ClassStat("scavenger.rummage_speed"), 0f, 60f) / 100f;
                _rummageStart = Time.time;
                _rummageEnd = Time.time + Mathf.Max(1f, Plugin.Cfg.RummageSeconds.Value * speed);
                _rummagePos = p;
                _rummageCount = Mathf.Clamp(act.value * power, 1f, 5f);
                return true;
            case "Policy":
            {
                // The item can be null when nothing valuable is aimed at; the action is sent
                // either way.
                var item = Aim(Mathf.Max(2f, radius), out var hit) ? hit.collider.GetComponentInParent<ValuableObject>() : null;
                float wanted = copied ? 1f : act.value + ClassStat("insurer.policy_slots");
                SendAimed(ClassHost.Act.Policy, p,
                          new[] { radius, wanted, ClassStat("insurer.policy_dist"),
                                  ClassStat("insurer.policy_quiet") }, item);
                return true;
            }
            case "Watchpost":
            {
                // Placed on the surface at the crosshair; anything that moves is refused.
                if (!Aim(6f, out var wp) || wp.collider.attachedRigidbody != null &&
                    !wp.collider.attachedRigidbody.isKinematic)
                {
                    Toast("Aim at a wall or floor to place the Watchpost", Color.gray, 3f);
                    return false;
                }
                float wanted = copied ? 1f : act.value + ClassStat("lookout.watch_slots");
                // The post is set 0.1 m off the surface along its normal.
                Net.SendClassAction(ClassHost.Act.Watchpost, wp.point + wp.normal * 0.1f,
                                    new[] { radius, duration, wanted,
                                            ClassStat("lookout.flash") }, 0);
                return true;
            }
            case "Overclock":
            {
                var grabber = local.physGrabber;
                var held = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                           ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
                if (held == null || !OverclockWeapons.Supported(held, out var weapon))
                {
                    Toast("No supported weapon held", Color.gray, 3f);
                    MenuSound(UiSound.Error);
                    return false;
                }
                // Fire rate is act.value times power, capped at 100; damage is three quarters of
                // it, capped at 60, so 100 gives +60.
                float fire = Mathf.Clamp(act.value * power, 0f, 100f);
                Net.SendGunState(Game.ActorNumber(local), duration, fire, Mathf.Clamp(fire * 0.75f, 0f, 60f));
                Plugin.Log.LogInfo(
                    $"[overclock] on for {duration:0.#}s: +{fire:0}% fire rate, +{Mathf.Clamp(fire * 0.75f, 0f, 60f):0}% gun damage, no battery; held {held.name}: {weapon}{(copied ? " (Mimic copy)" : "")}.");
                return true;
            }
            case "Pacify":
            {
                // A tight cone and enemy line of sight: the Shepherd marks what it looks at.
                var target = LookedAtEnemy(local, radius);
                if (target == null) { Toast("Look at a monster to pacify it", Color.gray, 3f); return false; }
                SendAimed(ClassHost.Act.Pacify, p,
                          new[] { radius, duration, ClassStat("shepherd.flock"),
                                  ClassStat("shepherd.drowsy") }, target);
                return true;
            }
            case "Hook":
                // A copy's hook radius is scaled by the copy scale.
                return Hook(local, copied ? radius * scale : radius, power, copied);
            case "Dispatch":                                             // Courier Essence
                return DispatchAction(local, radius, scale, copied);
            case "Provoke":                                              // Instigator Essence
                return ProvokeAction(local, radius, duration, power, scale, copied);
        }
        // Any other action type does nothing and returns false.
        return false;
    }

    /// <summary>
    /// Sends a class action aimed at a target, with the target set as the local target while it is sent.
    /// </summary>
    static void SendAimed(ClassHost.Act act, Vector3 pos, float[] values, Component target)
    {
        // The target is set only for the send, and finally clears it even if the send throws.
        ClassHost.LocalTarget = target;
        try { Net.SendClassAction(act, pos, values, ClassHost.ViewId(target)); }
        finally { ClassHost.LocalTarget = null; }
    }

    /// <summary>The living enemy nearest the crosshair, within 12 degrees and range, with nothing in the way.</summary>
    static EnemyHealth LookedAtEnemy(PlayerAvatar local, float range)
    {
        var cam = Camera.main;
        if (cam == null) return null;
        var origin = cam.transform.position;
        EnemyHealth best = null;
        // Starting at 12 admits only enemies within 12 degrees; each one accepted narrows the
        // limit, so the closest to the crosshair wins.
        float bestAngle = 12f;
        foreach (var e in Game.LivingEnemies())
        {
            var to = (e.transform.position + Vector3.up) - origin;
            // Range is measured to a point 1 m above the enemy's origin, the same point used for
            // the angle and the wall test.
            if (to.sqrMagnitude > range * range) continue;
            float a = Vector3.Angle(cam.transform.forward, to);
            if (a > bestAngle) continue;
            if (Physics.Linecast(origin, e.transform.position + Vector3.up, out var wall,
                                 Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && wall.collider.GetComponentInParent<EnemyHealth>() != e
                && wall.collider.attachedRigidbody == null)
                continue;
            bestAngle = a; best = e;
        }
        return best;
    }
    /// <summary>
    /// The configured base plus grappler.heavy, which is clamped to 0–10.
    /// </summary>
    float SmallMass => Plugin.Cfg.GrapplerSmallMass.Value + Mathf.Clamp(ClassStat("grappler.heavy"), 0f, 10f);
}
