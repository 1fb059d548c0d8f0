/*
 * Handles this runtime's keyboard input and its whole IMGUI pass. Each OnGUI event first goes
 * through ReadKeyEvents, which sends a fresh key press down a fixed priority chain: number box,
 * search box, bind capture, chat guard, menu toggle, notices, tabs, undo, menu keys, ability,
 * class keys. Ability presses are only queued there and run later by HandleInput. DrawGui then
 * paints the HUD layer and the fading menu under one scaled GUI matrix, and puts the matrix back
 * before drawing the cursor. The same class also renders the attribute radar into a cached CPU
 * texture, draws boss tags for tier-3+ elites found by a half-second scan, and resets HUD rebuild
 * state when a class change is confirmed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using RepoRPG.Classes;
using FontStyle = UnityEngine.FontStyle;
using FilterMode = UnityEngine.FilterMode;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Invoked last by RaiseClassChanged with the new class, or null when the class is cleared; an
    /// exception from any subscriber is reported through Guard.Fail rather than thrown to the
    /// caller.
    /// </summary>
    public static event System.Action<ClassDef> ClassChanged;

    /// <summary>
    /// Every class-confirmation step logs under one "[class confirm]" prefix, so the numbered steps
    /// such as 6 and 7 below can be followed together.
    /// </summary>
    internal static void ClassTrace(string msg)
    {
        Plugin.Log.LogInfo($"[class confirm] {msg}");
    }

    /// <summary>
    /// Order matters: the change is traced, then HUD state is reset so the next draw rebuilds
    /// against the new class, then starter gear is checked, and only then are listeners told.
    /// </summary>
    private void RaiseClassChanged(ClassDef before, ClassDef now, string why)
    {
        ClassTrace($"6 class set locally: {before?.id ?? "none"} -> {now?.id ?? "none"} ({why}); level " +
                   $"{CurrentProgress?.level.ToString() ?? "-"}");
        _hudForce = true;
        _hudBadSince = -1f; // a confirmed class change is never a "lingering" mismatch
        _hudHadClass = now != null; // real class transition: the next draw is authoritative
        // A build time of zero is already in the past, so the very next draw rebuilds the HUD.
        _nextHudBuild = 0f;
        // Arms TraceHud for one report: "" stands for "no class expected" and any id for "a class
        // expected"; TraceHud sets it back to "-".
        _hudTraceClass = now?.id ?? "";
        // A newly chosen class gets its starter items if they aren't here yet.
        if (now != null) PatchGuard.Run("class starter", EnsureStarterGear);
        try { ClassChanged?.Invoke(now); }
        catch (System.Exception e) { Guard.Fail("class changed listeners", e); }
    }

    /// <summary>
    /// Logs just the first HUD rebuild after an announced change and checks its heading against the
    /// class that is current now.
    /// </summary>
    private void TraceHud(List<(string Text, Color Tint)> lines)
    {
        if (_hudTraceClass == "-") return; // nothing announced since the last build
        var c = _hudTraceClass;
        _hudTraceClass = "-";
        var head = lines.Count > 0 ? lines[0].Text : "(nothing)";
        // With no class expected the match only requires Current to be null; otherwise the first
        // line must start with the uppercased class name, e.g. a class named "Medic" needs a
        // heading beginning "MEDIC".
        var match = c == "" ? Current == null : Current != null && head.StartsWith(Current.name.ToUpperInvariant());
        ClassTrace("7 HUD rebuilt: '" + head + "'" + (lines.Count > 1 ? $" / '{lines[1].Text}'" : "")
                   + (match ? "" : " - DOESN'T MATCH the class"));
    }

    /// <summary>
    /// Stays true for up to two frames after the menu closes, e.g. closed on frame 100 it still
    /// reports open through frame 102.
    /// </summary>
    public static bool MenuOpen => Instance != null && (Instance._menuOpen || Time.frameCount <= Instance._menuClosedFrame + 2);

    /// <summary>
    /// Expiry and start time use unscaled time, so pausing or a changed time scale does not stretch
    /// a toast. The list holds six at most and drops the oldest first.
    /// </summary>
    public void Toast(string text, Color color, float seconds = 3f)
    {
        _toasts.Add((text.ToUpperInvariant(), color, Time.unscaledTime + seconds, Time.unscaledTime));
        if (_toasts.Count > 6) _toasts.RemoveAt(0);
    }

    // --- Use ability diagnostics --
    private static void AbilityDiag(string msg)
    {
        // Logs when AbilityDiagnostics is on, or when DebugTools is on and this client is the
        // master.
        if (Plugin.Cfg.AbilityDiagnostics.Value || (Plugin.Cfg.DebugTools.Value && Game.IsMaster()))
            Plugin.Log.LogInfo($"[ability] {msg}");
    }

    // ---------------------------------------------------------------- key input ----
    private void HandleInput()
    {
        // The flag is set by ReadKeyEvents during OnGUI and cleared before the attempt, so an
        // attempt that throws is not retried on every later frame.
        if (_abilityKeyQueued)
        {
            _abilityKeyQueued = false;
            AbilityDiag("ability key: trying the ability");
            TryUseActive();
        }
        RunQueuedClassKey();
        HandlePad();

        // The cursor is only held while the menu is fully open; during a transition it is left
        // alone.
        if (_menuOpen && !_transitioning)
        {
            ForceCursor(); // hold the cursor against anything relocking it
            HideMapWhileMenu();
        }
    }

    // Chat must never see the mod's keys; a failing check counts as "chat closed".
    internal static bool ChatIsOpen()
    {
        // Any exception from the chat probe counts as "closed".
        try { return ChatOpen.Value(); }
        catch { return false; }
    }

    /// <summary>
    /// Runs at the start of every OnGUI event. A KeyUp only removes the key from the held set, so
    /// the next KeyDown of that key counts as a fresh press.
    /// </summary>
    private void ReadKeyEvents()
    {
        var e = Event.current;
        if (!e.isKey) return;
        if (e.type == EventType.KeyUp)
        {
            _held.Remove(e.keyCode);
            return;
        }

        // The menu's number box gets its keys first.
        if (NumEditKey(e)) return;
        // A catalogue search box likewise: its keystrokes must not reach the
        // menu's tab keys, class bind or drop confirmation.
        if (SearchKey(e)) return;

        // OS key repeat re-sends KeyDown for a held key; treat a press of a key
        // that is already held and was acted on recently as that same press.
        if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
        // Example: a press at t=10.0 acts; an OS repeat at t=10.5 finds the key held and 0.5 <
        // 1.1, so it is dropped. Because the timestamp is refreshed on every repeat, a long hold
        // stays suppressed until its KeyUp arrives.
        float now = Time.unscaledTime;
        bool repeat = _held.Contains(e.keyCode) && _keyDownAt.TryGetValue(e.keyCode, out float was) && now - was < 1.1f;
        _keyDownAt[e.keyCode] = now;
        if (repeat) return;
        _held.Add(e.keyCode);
        if (e.keyCode == Plugin.Cfg.AbilityKey.Value)
            AbilityDiag($"key {e.keyCode} pressed (menu open {_menuOpen}, chat open {ChatOpen.Value()})");

        // The key-bind grab is first: while a bind is armed the next key is the bind.
        if (_menuOpen && CaptureKey(e.keyCode)) { e.Use(); return; }

        // While the in-game chat window is open, leave ALL input to the game.
        if (ChatOpen.Value())
        {
            // Logged once per setting of _toldChatBlocks; the key is neither acted on nor Used, so
            // the game's chat receives it.
            if (e.keyCode == Plugin.Cfg.MenuKey.Value && !_toldChatBlocks)
            {
                _toldChatBlocks = true;
                Plugin.Log.LogInfo("[menu] the menu key was ignored: the game's chat is open (typing).");
            }
            return;
        }

        if (e.keyCode == Plugin.Cfg.MenuKey.Value)
        {
            SetMenuOpen(!_menuOpen);
            return; // no e.Use()
        }

        // Works whether or not the menu is open, but is blocked by a dialog; the event is consumed
        // only while the menu is open.
        if (e.keyCode == Plugin.Cfg.NoticeCycleKey.Value && e.keyCode != KeyCode.None && !_dialogOpen)
        {
            CycleNotice();
            if (_menuOpen) e.Use();
            return;
        }

        if (SearchShortcutKey(e)) { e.Use(); return; }

        // Tab switching whenever the menu owns the keyboard.
        if (_menuOpen && TabNumberKey(e.keyCode)) { e.Use(); return; }

        // Undo is skipped while a dialog is showing or a key rebind is armed, so that key can
        // reach those instead.
        if (_menuOpen && e.keyCode == Plugin.Cfg.MenuUndoKey.Value && !_dialogOpen && _rebind == Rebind.None)
        {
            UndoLast();
            e.Use();
            return;
        }

        if (_menuOpen && IsMenuKey(e.keyCode))
        {
            OnMenuKey(e.keyCode, e.shift);
            e.Use();
            return;
        }

        // Only a bool is set, so several presses before the next Update collapse into one ability
        // attempt.
        if (e.keyCode == Plugin.Cfg.AbilityKey.Value && !_menuOpen)
        {
            // Consumed by HandleInput (Update).
            _abilityKeyQueued = true;
            return;
        }

        // Class keys stay off whenever the menu is open.
        if (!_menuOpen) OnClassKey(e.keyCode);
    }

    /// <summary>
    /// Key events are handled entirely by ReadKeyEvents and draw nothing. Mouse moves, and a click
    /// that dismissed a notice while the menu is closed, also end the pass before any drawing.
    /// </summary>
    private void OnGUI()
    {
        ReadKeyEvents();
        if (Event.current.isKey) return;
        // Mouse moves draw nothing.
        if (Event.current.type == EventType.MouseMove) return;
        if (!_menuOpen && NoticeMouseDismiss(Event.current)) return;
        UiDiag.OnGuiPass();
        // An exception escaping OnGUI would leave the matrix pushed and the
        // in-menu game state live: contain it and force-close the menu, which
        // releases every piece of in-menu state at once.
        try { DrawGui(); }
        catch (System.Exception e)
        {
            UiDiag.Error(e);
            // DrawGui may have thrown between setting the scaled matrix or tint and restoring
            // them, so GUI state is reset to defaults here by hand.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.enabled = true;
            _inHud = false;
            _inDialog = false;
            if (_menuOpen)
            {
                try { ForceCloseMenu("an error in the menu"); }
                catch
                {
                    // Tear down by hand.
                    _menuOpen = false;
                    // Puts back the cursor lock and visibility saved before the menu opened.
                    Cursor.lockState = _cursorLockBefore;
                    Cursor.visible = _cursorVisibleBefore;
                    RestoreUiInput();
                }
            }
        }
    }

    /// <summary>
    /// Drawing order: focus and cursor-cover passes begin, styles and theme are prepared, then
    /// everything is drawn under a scale matrix in back-to-front order (HUD layer, notices, popups,
    /// toasts, then the menu and its overlays). Each secondary HUD piece has its own try, so one
    /// failing widget does not blank the others.
    /// </summary>
    private void DrawGui()
    {
        BeginFocusPass();
        SettingsSync.Record = false;
        BeginCursorCover();
        // Scale UI for high resolutions (the game ships tiny IMGUI text).
        float scale = UiScale();
        EnsureStyles();
        // The theme follows the class viewed in the menu, else the current class.
        var menuViewing = _menuOpen;
        var tc = menuViewing && _viewClass != null ? _viewClass : Current;
        // The theme colour comes from the class being viewed in the menu, or the current class;
        // the second argument is true when the menu is closed or ReducedMotion is on.
        ClassTheme.Update(tc != null ? ThemeColorFor(tc) : null, !menuViewing || ReducedMotion);
        // Styles are recoloured only when the theme's FrameVersion changes, not on every GUI
        // event.
        if (_paletteApplied != ClassTheme.FrameVersion)
        {
            _paletteApplied = ClassTheme.FrameVersion;
            ApplyPaletteToStyles();
        }
        // Repaint happens once per frame, so the font prewarm and HUD diagnostics run once per
        // frame rather than once per event.
        if (Event.current.type == EventType.Repaint)
        {
            PrewarmHudFont();
            TickHudDiagnostics();
        }
        var oldMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

        float vw = Screen.width / scale;
        float vh = Screen.height / scale;
        GUI.depth = -10;

        // The HUD never paints while the game's loading screen is up in a level.
        bool drawHud = Plugin.Cfg.ShowHud.Value && !_menuOpen && (!Game.InLevel() || !Game.IsLoading());
        if (!drawHud && Event.current.type == EventType.Repaint)
        {
            ContractsDiag(false, _menuOpen ? "menu open" : "ShowHud off");
            ClassBlockDiag(_menuOpen ? "not drawn: mod menu open" : "not drawn: ShowHud off");
        }
        // _inHud marks the HUD layer whenever the menu is closed, even if the HUD itself is not
        // drawn.
        _inHud = !_menuOpen;
        if (drawHud) DrawHud(vw, vh);

        try { DrawMenuHint(vw, vh); } catch (System.Exception e) { UiDiag.Error(e); }
        try { DrawLobbyBanner(vw, vh); } catch (System.Exception e) { UiDiag.Error(e); }
        try { DrawLobbyRoster(vw, vh); } catch (System.Exception e) { UiDiag.Error(e); }
        if (!_menuOpen) DrawHealFeedback(); else _healGlow = 0f;

        // DrawNotices returns the bottom edge of the notices it drew; popups anchor below it when
        // it is positive, else at the HUD's top edge when the HUD is drawn and a local player
        // exists, else at -1.
        var noticeBottom = -1f;
        try { noticeBottom = DrawNotices(vw, vh); } catch (System.Exception e) { UiDiag.Error(e); }
        try { if (drawHud) DrawRunSummaryCard(vw, vh); } catch (System.Exception e) { UiDiag.Error(e); }
        DrawPopups(vw, vh, noticeBottom > 0f ? noticeBottom : drawHud && Game.LocalPlayer() != null ? _hudTopY : -1f);
        if (!_menuOpen) DrawToasts(vw);

        if (!_menuOpen && Guard.On("highlights card"))
        {
            try { DrawHighlightsCard(vw, vh); }
            catch (System.Exception e)
            {
                // Guard.Fail records the failure and the card data is dropped.
                Guard.Fail("highlights card", e);
                _card = null;
            }
        }
        _inHud = false;

        // The menu fades in over ~140 ms and slides into place.
        if (_menuOpen)
        {
            // Example: 70 ms after opening, fade is 0.5, so alpha is 0.5 and the menu sits
            // (0.5)²·14 = 3.5 virtual units lower. The shift eases out to zero at 140 ms, and
            // ReducedEffects skips it.
            float fade = Plugin.Cfg.ReducedEffects.Value ? 1f :
                Mathf.Clamp01((Time.unscaledTime - _menuOpenedAt) / 0.14f);
            var oldColor = GUI.color;
            if (fade < 1f)
            {
                GUI.color = new Color(1f, 1f, 1f, fade);
                GUI.matrix *= Matrix4x4.Translate(new Vector3(0f, (1f - fade) * (1f - fade) * 14f, 0f));
            }
            DrawMenu(vw, vh);
            // GUI.enabled is reset so the overlays drawn after the menu (leave dialog, pad hints,
            // toasts, confirm pop) stay clickable, and being drawn later they paint on top.
            GUI.enabled = true;
            DrawLeaveDialog(_menuWin);
            DrawPadHints(_menuWin);
            DrawToasts(vw);
            DrawConfirmPop();
            // Only the tint is restored here; the slide translation is undone when the original
            // matrix is put back below.
            GUI.color = oldColor;
            if (LayoutCheckRunning) LayoutCheckStep();
        }

        EndHoverFrame();
        EndFocusPass();
        GUI.matrix = oldMatrix;
        // Both cursors are drawn after the matrix is restored, so they use raw screen pixels; the
        // game cursor is skipped while the software cursor shows.
        if (_menuOpen && !_padMode)
        {
            DrawSoftwareCursor();
            return;
        }
        DrawGameCursorOnTop();
    }

    // ---------------------------------------------------------------- attribute radar ----
    // Spent attribute points per category as a radar chart, with the lists beside it.
    private void DrawAttrRadar(Rect r, RunSave run)
    {
        int n = AttrCategories.Length;
        var defs = new List<AttributeDef>[n];
        var now = new float[n];
        var aft = new float[n];
        var nowPts = new int[n];
        var aftPts = new int[n];
        bool any = false;
        bool pending = false;
        for (int i = 0; i < n; i++)
        {
            defs[i] = new List<AttributeDef>();
            foreach (var d in Plugin.Rpg.attributes)
                if (d.category == AttrCategories[i])
                    defs[i].Add(d);
            foreach (var d in defs[i])
            {
                nowPts[i] += AttrPts(run, d.id);
                aftPts[i] += AttrPtsAfter(run, d.id);
            }
            // A category with no attributes divides by 1, so it gives 0 instead of NaN.
            int div = Mathf.Max(1, defs[i].Count);
            now[i] = (float)nowPts[i] / div;
            aft[i] = (float)aftPts[i] / div;
            if (aftPts[i] > 0) any = true;
            if (aftPts[i] != nowPts[i]) pending = true;
        }
        float scale = 0f;
        for (int i = 0; i < n; i++) scale = Mathf.Max(scale, Mathf.Max(now[i], aft[i]));
        // Example: largest average 7.5 gives top 10; averages all below 5 give top 5.
        float top = Mathf.Max(5f, Mathf.Ceil(scale / 5f) * 5f);

        // Totals line under the chart.
        string totals = "<color=#9a9ca0>SPENT</color>  ";
        for (int i = 0; i < n; i++)
            totals += (i > 0 ? "   ·   " : "") + $"<b>{AttrCategories[i]}</b> {nowPts[i]}" +
                      (aftPts[i] != nowPts[i] ? $" <color=#73ff66>→ {aftPts[i]}</color>" : "");
        var tl = LineH(_smallLine);
        Label(new Rect(r.x, r.yMax - tl, r.width, tl + 2f), totals, _smallLine);

        float marks = LineH(_smallLine);
        float chartH = r.height - tl - 4f;
        // The list columns are as wide as their longest entry needs.
        float cellW = 0f;
        foreach (var list in defs)
            foreach (var d in list)
                cellW = Mathf.Max(cellW, TextW(ShortAttr(d.name) + " 20", _smallLine) + 8f);
        foreach (var name in AttrCategories)
            cellW = Mathf.Max(cellW, TextW(name.ToUpperInvariant() + " 100", _smallLine) + 8f);
        // The list area gets at most 62% of the width and is split into three equal columns; the
        // chart takes what is left, minus an 8-unit gap.
        float listAreaW = Mathf.Min(r.width * 0.62f, 3f * cellW);
        float listW = listAreaW / 3f;
        float catLabelW = 0f;
        foreach (var name in AttrCategories) catLabelW = Mathf.Max(catLabelW, TextW(name, _smallLine));
        float chartAreaW = r.width - listAreaW - 8f;
        // The radius also leaves room for the axis labels.
        float chartR = Mathf.Max(20f, Mathf.Min(chartH / 2f - marks - 2f,
            chartAreaW / 2f - catLabelW / 2f - 4f));
        var center = new Vector2(r.x + chartAreaW / 2f, r.y + chartH / 2f + marks / 3f);
        float scl = Mathf.Max(1f, _lastUiScale); // canvas size tracks the UI zoom
        // Pixel size follows the UI zoom (never below 1), e.g. radius 60 at zoom 1.5 gives
        // (128)·1.5 = 192 px, clamped to 32–512.
        int size = Mathf.Clamp(Mathf.CeilToInt((2f * chartR + 8f) * scl), 32, 512);
        // Cache key covers everything the texture depends on.
        var acc = Accent;
        // Averages enter the key multiplied by 10 and rounded, so changes smaller than about 0.05
        // per category reuse the cached texture.
        int key = size * 7 + Mathf.RoundToInt(top) * 131 + acc.GetHashCode();
        for (int i = 0; i < n; i++) { key = key * 31 + Mathf.RoundToInt(now[i] * 10f) * 17 + Mathf.RoundToInt(aft[i] * 10f); }
        if (_radarTex == null || key != _radarKey)
        {
            _radarKey = key;
            BuildRadarTex(size, n, now, aft, top, acc, pending);
        }
        _radarRect = new Rect(center.x - chartR - 4f, center.y - chartR - 4f, 2f * chartR + 8f, 2f * chartR + 8f);
        // The texture is only drawn on Repaint; the rect is recomputed on every event.
        if (_radarTex != null && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(_radarRect, _radarTex);

        for (int i = 0; i < n; i++)
        {
            // Angles match BuildRadarTex's vertices, so label i sits at axis i. A label goes right
            // of the point, left of it, or centred when the direction's x is within ±0.25, and is
            // then clamped inside the chart area.
            float ang = (-90f + i * 360f / n) * Mathf.Deg2Rad; // first axis straight up
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            var a0 = center + dir * (chartR + 4f);
            var lbl = AttrCategories[i];
            float lw = TextW(lbl, _smallLine) + 2f;
            float x = dir.x > 0.25f ? a0.x + 2f : dir.x < -0.25f ? a0.x - lw - 2f : a0.x - lw / 2f;
            float y = dir.y > 0.25f ? a0.y : dir.y < -0.25f ? a0.y - marks : a0.y - marks / 2f;
            x = Mathf.Clamp(x, r.x, r.x + chartAreaW - lw);
            y = Mathf.Clamp(y, r.y, r.y + chartH - marks);
            Label(new Rect(x, y, lw, marks + 2f), aftPts[i] > 0 ? $"<b>{lbl}</b>" : $"<color=#9a9ca0>{lbl}</color>", _smallLine);
        }

        // Hint in the middle while nothing is spent.
        if (!any)
        {
            string hint = "Spend points to shape your build";
            var hw = Mathf.Min(chartAreaW, TextW(hint, _smallLine) + 4f);
            // A dark plate keeps the hint readable on the chart around it.
            Fill(new Rect(center.x - hw / 2f - 4f, center.y - marks / 2f - 2f, hw + 8f, marks + 4f),
                new Color(0f, 0f, 0f, 0.55f));
            Label(new Rect(center.x - hw / 2f, center.y - marks / 2f, hw, marks + 2f),
                "<color=#9a9ca0>" + hint + "</color>", _smallLine);
        }

        // One column per category, as many rows as the height allows.
        float textX = r.xMax - listAreaW;
        // Rows fit under the one heading line, e.g. chartH 200 and line height 20 give 10 - 1 = 9
        // attribute rows per column; any further attributes are not listed.
        int maxRows = Mathf.Max(1, Mathf.FloorToInt(chartH / marks) - 1);
        for (int i = 0; i < n; i++)
        {
            float cx2 = textX + i * listW;
            float cy = r.y;
            Label(new Rect(cx2, cy, listW, marks + 2f),
                $"<color=#ffb21e><b>{AttrCategories[i].ToUpperInvariant()}</b></color> {nowPts[i]}", _smallLine);
            cy += marks;
            int shown = 0;
            foreach (var d in defs[i])
            {
                if (shown >= maxRows) break;
                int p = AttrPts(run, d.id), q = AttrPtsAfter(run, d.id);
                // Pending changes show as "3→5"; attributes with no points after pending changes
                // are greyed.
                string tag = q != p ? $"{p}<color=#73ff66>→{q}</color>" : $"{p}";
                string line = q > 0
                    ? $"{ShortAttr(d.name)} {tag}"
                    : $"<color=#9a9ca0>{ShortAttr(d.name)} {tag}</color>";
                Label(new Rect(cx2, cy, listW, marks + 2f), line, _smallLine);
                cy += marks;
                shown++;
            }
        }
    }

    // Draws the radar into a CPU canvas (grid + axes + filled now-value polygon
    // with the green pending outline on top), one pass.
    private void BuildRadarTex(int size, int n,
        float[] now, float[] aft, float scale, Color acc, bool pending)
    {
        if (_radarTex == null || _radarTex.width != size)
        {
            if (_radarTex != null) Destroy(_radarTex);
            _radarTex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
        }
        var px = new Color32[size * size];
        // A 3-pixel margin keeps the thickest strokes on the canvas.
        float R = size / 2f - 3f;
        float cx = size / 2f, cy = size / 2f;
        // Vertices are computed with y growing downward, like the GUI labels; Plot converts that
        // to texture rows.
        Vector2 V(int r, float frac)
        {
            float ang = (-90f + r * 360f / n) * Mathf.Deg2Rad;
            return new Vector2(cx + Mathf.Cos(ang) * R * frac, cy + Mathf.Sin(ang) * R * frac);
        }
        // Pixels off the canvas are ignored. Colour blends over what is already there by the
        // source alpha, and the stored alpha keeps the larger of the two.
        void Plot(int x, int y, Color32 col)
        {
            if (x < 0 || y < 0 || x >= size || y >= size) return;
            int i = (size - 1 - y) * size + x; // DrawTexture puts row 0 at the top
            var dst = px[i];
            float a = col.a / 255f;
            px[i] = new Color32(
                (byte)(col.r * a + dst.r * (1 - a)),
                (byte)(col.g * a + dst.g * (1 - a)),
                (byte)(col.b * a + dst.b * (1 - a)),
                (byte)Mathf.Max(dst.a, col.a));
        }
        // Samples about 1.5 points per pixel of length and stamps a square of side 2·ext+1 at each
        // one, e.g. w=2 gives ext 1 and a 3×3 stamp. Overlapping stamps blend again, so
        // translucent lines come out denser than their alpha alone.
        void Line(Vector2 a, Vector2 b, Color32 col, float w)
        {
            float len = (b - a).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(len * 1.5f));
            int ext = Mathf.Max(0, Mathf.RoundToInt(w / 2f));
            for (int s = 0; s <= steps; s++)
            {
                var p = Vector2.Lerp(a, b, s / (float)steps);
                for (int dx = -ext; dx <= ext; dx++)
                    for (int dy = -ext; dy <= ext; dy++)
                        Plot(Mathf.RoundToInt(p.x) + dx, Mathf.RoundToInt(p.y) + dy, col);
            }
        }
        // Even-odd scanline fill of a polygon.
        void FillPoly(Vector2[] pts, Color32 col)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var p in pts) { minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y); }
            var cross = new List<float>();
            for (int y = Mathf.Max(0, Mathf.FloorToInt(minY)); y <= Mathf.Min(size - 1, Mathf.CeilToInt(maxY)); y++)
            {
                cross.Clear();
                float yy = y + 0.5f;
                for (int i = 0; i < pts.Length; i++)
                {
                    var p0 = pts[i]; var p1 = pts[(i + 1) % pts.Length];
                    if ((p0.y <= yy && p1.y > yy) || (p1.y <= yy && p0.y > yy))
                        cross.Add(p0.x + (yy - p0.y) / (p1.y - p0.y) * (p1.x - p0.x));
                }
                cross.Sort();
                for (int i = 0; i + 1 < cross.Count; i += 2)
                    for (int x = Mathf.Max(0, Mathf.CeilToInt(cross[i])); x <= Mathf.Min(size - 1, Mathf.FloorToInt(cross[i + 1])); x++)
                        Plot(x, y, col);
            }
        }
        // Stroke width scales with the canvas, e.g. 320 px gives 2 px; below 160 px it stays at 1.
        float lw = Mathf.Max(1f, size / 160f);
        var grid = new Color32(255, 255, 255, 60);
        // Four rings at 25/50/75/100% of the scale, with the outer ring drawn brighter.
        for (int ring = 1; ring <= 4; ring++) // grid rings at 25/50/75/100%
            for (int i = 0; i < n; i++)
                Line(V(i, ring / 4f), V((i + 1) % n, ring / 4f), ring == 4 ? new Color32(255, 255, 255, 110) : grid, lw);
        for (int i = 0; i < n; i++)
            Line(new Vector2(cx, cy), V(i, 1f), new Color32(255, 255, 255, 45), lw); // axes
        var nowPts = new Vector2[n];
        // Each vertex sits at its value's fraction of the scale, e.g. 7.5 of 10 lands at 75% of
        // the radius.
        for (int i = 0; i < n; i++) nowPts[i] = V(i, Mathf.Clamp01(now[i] / scale));
        var a = (Color32)acc;
        FillPoly(nowPts, new Color32(a.r, a.g, a.b, 120)); // filled now-value area
        for (int i = 0; i < n; i++)
            Line(nowPts[i], nowPts[(i + 1) % n], new Color32(a.r, a.g, a.b, 255), lw * 2f);
        if (pending)
        {
            var afterPts = new Vector2[n];
            for (int i = 0; i < n; i++) afterPts[i] = V(i, Mathf.Clamp01(aft[i] / scale));
            FillPoly(afterPts, new Color32(115, 255, 102, 45));
            for (int i = 0; i < n; i++)
                Line(afterPts[i], afterPts[(i + 1) % n], new Color32(115, 255, 102, 230), lw * 1.5f);
        }
        for (int i = 0; i < n; i++)
        {
            var p = nowPts[i];
            // A zero-length line stamps a single square, which serves as a dot.
            Line(p, p, new Color32(255, 255, 255, 230), lw * 2.5f); // vertex marker
        }
        _radarTex.SetPixels32(px);
        // The texture was created without mipmaps, so none are generated here.
        _radarTex.Apply(false);
    }

    // ---------------------------------------------------------------- boss markers ----
    // Living top-tier elites get a name tag with distance and a health bar,
    // read from the game's own in-memory state.

    private void ScanBosses(float now)
    {
        if (now < _bossScanAt) return;
        _bossScanAt = now + 0.5f;
        _bossMarks.RemoveAll(b => b.Eh == null || !b.Eh.gameObject.activeInHierarchy || Game.Get(b.Eh, "dead", false));
        // No top-tier elite known at all: skip the enemy sweep.
        bool anyBoss = false;
        foreach (var kv in Elites.All)
            if (kv.Value.Tier >= 3) { anyBoss = true; break; }
        if (!anyBoss) { _bossMarks.Clear(); return; }
        foreach (var eh in Game.LivingEnemies())
        {
            if (!Elites.TryGet(eh, out var info) || info.Tier < 3) continue;
            int vid = Elites.ViewId(eh);
            // Marks are keyed by view id, so an enemy already tracked is not added twice.
            if (!_bossMarks.Exists(b => b.ViewId == vid))
                _bossMarks.Add(new BossMark { Eh = eh, ViewId = vid, Name = Bosses.NameFor(vid) });
        }
    }

    // Body centre for the marker; falls back to the body.
    private static Vector3 BossCenter(EnemyHealth eh)
    {
        // Uses the enemy's CenterTransform when both it and the enemy component are found;
        // otherwise it takes a point one unit above the EnemyHealth transform.
        var enemy = Game.Get<Component>(eh, "enemy", null);
        var center = enemy != null ? Game.Get<Transform>(enemy, "CenterTransform", null) : null;
        return center != null ? center.position : eh.transform.position + Vector3.up;
    }

    /// <summary>
    /// Marks are cleared when the option is off or outside a level. The ground-ring effect fires
    /// once a second in any event, while tags and bars are drawn only on Repaint.
    /// </summary>
    private void DrawBossMarkers(float vw, float vh)
    {
        if (!Plugin.Cfg.BossMarker.Value || !Game.InLevel()) { _bossMarks.Clear(); return; }
        float now = Time.unscaledTime;
        ScanBosses(now);
        if (_bossMarks.Count == 0) return;
        // Health refreshes at ~5 Hz, the ring pulse fires once a second.
        bool hpTick = Event.current.type == EventType.Repaint && now >= _bossHpAt;
        bool ringPulse = now >= _bossRingAt;
        if (hpTick) _bossHpAt = now + 0.2f;
        if (ringPulse) _bossRingAt = now + 1f;
        // Non-Repaint events go on only when a ring pulse is due, so the pulse does not wait for
        // the next Repaint.
        if (Event.current.type != EventType.Repaint && !ringPulse) return;
        var cam = Camera.main;
        if (cam == null) return;
        float range = Mathf.Clamp(Plugin.Cfg.BossMarkerRange.Value, 10f, 200f);
        float scl = Mathf.Max(0.01f, _lastUiScale);
        float marksH = LineH(_smallCenter) + 2f;
        float barH = 5f * _fontMul;

        foreach (var b in _bossMarks)
        {
            if (b.Eh == null) continue;
            var center = BossCenter(b.Eh);
            if (ringPulse)
            {
                var feet = (b.Eh.transform).position;
                // The ring is placed at whichever is lower, the feet or the body centre.
                ClassFx.Show(new Vector3(center.x, Mathf.Min(feet.y, center.y), center.z),
                    1.6f, 1.1f, BossGold, 1f);
            }
            if (Event.current.type != EventType.Repaint) continue; // GUI work is Repaint-only
            if (hpTick)
            {
                int mx = Game.Get(b.Eh, "health", 0);
                int cur = Game.Get(b.Eh, "healthCurrent", 0);
                // A maximum of zero shows a full bar rather than dividing by zero.
                b.Health = mx > 0 ? Mathf.Clamp01(cur / (float)mx) : 1f;
            }

            float dist = Vector3.Distance(cam.transform.position, center);
            if (dist > range) continue;
            var sc = Game.ToScreen(cam, center + Vector3.up * 1.4f);
            // A non-positive depth means the point is behind the camera.
            if (sc.z <= 0f) continue;
            // Screen y runs upward from the bottom, so it is flipped and divided by the UI scale,
            // e.g. height 1440, y 1000 at scale 2 gives sy = 220.
            float sx = sc.x / scl, sy = (Screen.height - sc.y) / scl;
            if (sx < 0f || sx > vw || sy < 0f || sy > vh) continue;

            string tag = $"BOSS  {b.Name}  {dist:0}m";
            _measure.text = tag;
            float tagW = Mathf.Max(_smallCenter.CalcSize(_measure).x + 14f, 120f * _fontMul);
            var tr = new Rect(sx - tagW / 2f, sy - marksH - barH - 4f, tagW, marksH);
            // Tags are skipped over the top-right region, and also wherever they would overlap a
            // showing banner.
            if (tr.xMax > vw * 0.6f && tr.y < vh * 0.3f) continue; // top-right HUD card
            bool overlap = false;
            if (BannerShowing)
                overlap = tr.Overlaps(BannerRect(vw, vh));
            if (overlap) continue;
            // Full opacity up to 85% of the range, then a linear fade to zero at the edge, e.g.
            // range 100 and distance 92.5 give 0.5.
            float prox = 1f - Mathf.Clamp01((dist - range * 0.85f) / (range * 0.15f));

            ShadowLabel(tr, tag, _smallCenter,
                new Color(BossGold.r, BossGold.g, BossGold.b, prox), 2f);
            var bar = new Rect(tr.x + 6f, tr.yMax + 2f, tagW - 12f, barH);
            Fill(bar, new Color(BossBarBg.r, BossBarBg.g, BossBarBg.b, BossBarBg.a * prox));
            Fill(new Rect(bar.x, bar.y, bar.width * b.Health, barH),
                new Color(BossBar.r, BossBar.g, BossBar.b, BossBar.a * prox));
        }
    }
}
