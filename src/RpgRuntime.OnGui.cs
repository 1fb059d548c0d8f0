/*
 * Runs the mod's per-frame IMGUI layer. OnGUI first reads the raw key events, passing each KeyDown
 * through the edit boxes, chat, remapping, menu, ability and class keys in turn. DrawGui then
 * scales the whole GUI and draws the HUD, notices, popups, toasts and, when open, the menu with
 * its fade-in. The ability key is only queued during OnGUI and is acted on later by HandleInput.
 * While the menu is open, SyncUiInputBlock switches off the game's UI event systems and
 * RestoreUiInput turns the same ones back on. DrawAttrRadar draws from a texture that
 * BuildRadarTex rebuilds only when its inputs change, and ScanBosses feeds DrawBossMarkers a
 * throttled list of boss-tier elites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Receives the new class, which is null when the class is cleared; it is raised only from
        /// RaiseClassChanged.
        /// </summary>
        public static event Action<ClassDef> ClassChanged;
        internal static void ClassTrace(string msg)
        {
            Plugin.Log.LogInfo("[class confirm] " + msg);
        }
        /// <summary>The single broadcast point for a local class change: it is traced, the HUD
        /// is forced to rebuild, the class starter gear is ensured and the listeners are told.</summary>
        private void RaiseClassChanged(ClassDef before, ClassDef now, string why)
        {
            // The numbered "6" and "7" prefixes pair this log line with the one TraceHud writes
            // after the HUD rebuild that follows it.
            ClassTrace("6 class set locally: " + (before?.id ?? "none") + " -> " + (now?.id ?? "none")
                       + " (" + why + "); level " + (CurrentProgress?.level.ToString() ?? "-"));
            _hudForce = true;
            _hudBadSince = -1f;
            // Remember that a class just arrived to keep showing it until the new text lands.
            _hudHadClass = now != null;
            // Zeroing the next build time makes a HUD rebuild due at once, without waiting for the
            // usual interval.
            _nextHudBuild = 0f;
            // Arms TraceHud for one report: "" means the class was cleared, and any other value is
            // the id of the new class.
            _hudTraceClass = now?.id ?? "";
            // Starter gear is ensured only when a class was set, not when it was cleared.
            if (now != null) PatchGuard.Run("class starter", EnsureStarterGear);
            // Guarded: a throwing listener must never break the caller.
            try { ClassChanged?.Invoke(now); }
            catch (Exception e) { Guard.Fail("class changed listeners", e); }
        }
        private void TraceHud(List<(string text, Color col)> lines)
        {
            // "-" means no class change is waiting to be traced, so only the first HUD rebuild
            // after a change is logged.
            if (_hudTraceClass == "-") return;
            string asked = _hudTraceClass;
            // Disarms the trace before logging, so later rebuilds stay silent until the next class
            // change.
            _hudTraceClass = "-";
            string first = lines.Count > 0 ? lines[0].text : "(nothing)";
            // After a clear, the HUD agrees when no class is current. Otherwise the first line
            // must start with the class name in upper case: a current class "Medic" needs a first
            // line such as "MEDIC ...".
            bool agrees = asked == "" ? Current == null : Current != null && first.StartsWith(Current.name.ToUpperInvariant());
            ClassTrace("7 HUD rebuilt: '" + first + "'"
                       + (lines.Count > 1 ? " / '" + lines[1].text + "'" : "")
                       + (agrees ? "" : " - DOESN'T MATCH the class"));
        }

        /// <summary>True while the menu is open, and for two frames after it closes.</summary>
        public static bool MenuOpen =>
            Instance != null && (Instance._menuOpen || Time.frameCount <= Instance._menuClosedFrame + 2);

        public void Toast(string text, Color color, float seconds = 3f)
        {
            // Each entry holds the upper-cased text, the colour, its expiry time and its start
            // time, all measured in unscaled time so a paused time scale does not freeze toasts.
            _toasts.Add((text.ToUpperInvariant(), color, Time.unscaledTime + seconds, Time.unscaledTime));
            // Caps the queue at six: adding a seventh toast drops the oldest one.
            if (_toasts.Count > 6) _toasts.RemoveAt(0);
        }

        /// <summary>Logs an ability diagnostic when the diagnostics (or, for the host, the debug tools) are on.</summary>
        private static void AbilityDiag(string msg)
        {
            // Outside the diagnostics setting, only the host (master client) with debug tools on
            // gets these lines.
            if (Plugin.Cfg.AbilityDiagnostics.Value || (Plugin.Cfg.DebugTools.Value && Game.IsMaster()))
                Plugin.Log.LogInfo("[ability] " + msg);
        }

        private void HandleInput()
        {
            // OnGUI only sets this flag, and the ability is used here; the flag is cleared first
            // so one press fires at most once.
            if (_abilityKeyQueued) { _abilityKeyQueued = false; AbilityDiag("ability key: trying the ability"); TryUseActive(); }
            RunQueuedClassKey();
            HandlePad();
            // Keep the cursor free while our menu is open, but not during a transition.
            if (_menuOpen && !_transitioning) { ForceCursor(); HideMapWhileMenu(); }
        }

        /// <summary>True while the game's own chat is open so typed keys go to it rather than a
        /// menu. A failure must read as "chat closed" (the safe direction: the shortcuts keep working).</summary>
        internal static bool ChatIsOpen()
        {
            // Any exception from the chat probe falls through to false, so the shortcuts stay
            // live.
            try { return ChatOpen.Value(); }
            catch { return false; }
        }

        private void ReadKeyEvents()
        {
            Event e = Event.current;
            // Only key events are read here; mouse and repaint events pass through to drawing.
            if (!e.isKey) return;
            // Remember which keys are held, so an auto-repeated KeyDown is ignored (below).
            if (e.type == EventType.KeyUp) { _held.Remove(e.keyCode); return; }
            if (NumEditKey(e)) return;       // typing into a stat tally box
            if (SearchKey(e)) return;        // typing into the class library search box
            // The edit boxes above get first pick of the event, including KeyUp and KeyCode.None
            // character events, before this filter applies.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            float now = Time.unscaledTime;
            // A KeyDown for a key still held, within 1.1 s of its previous KeyDown, is ignored.
            // The time is updated even when a KeyDown is ignored, so OS auto-repeat (say every
            // 0.03 s) keeps being ignored for as long as the key is held down.
            bool menuChord = _held.Contains(e.keyCode) && _keyDownAt.TryGetValue(e.keyCode, out float prev)
                             && now - prev < 1.1f;
            _keyDownAt[e.keyCode] = now;
            if (menuChord) return;

            // Marked as held only after the repeat check, so the first KeyDown after a KeyUp
            // always passes through.
            _held.Add(e.keyCode);

            if (e.keyCode == Plugin.Cfg.AbilityKey.Value)
                AbilityDiag($"key {e.keyCode} pressed (menu open {_menuOpen}, chat open {ChatOpen.Value()})");
            // Remapping an action takes the key itself before anything else acts on it (below),
            // so the key can be anything - including the menu's own key.
            if (_menuOpen && CaptureKey(e.keyCode)) { e.Use(); return; }
            // The whole mod's own keys yield to the game's chat while it is open.
            if (ChatOpen.Value())
            {
                // The log flag is never cleared here, so the chat notice is written at most once.
                if (e.keyCode == Plugin.Cfg.MenuKey.Value && !_toldChatBlocks)
                { _toldChatBlocks = true; Plugin.Log.LogInfo("[menu] the menu key was ignored: the game's chat is open (typing)."); }
                return; // consumed nothing, so the game keeps the key
            }
            // The menu key toggles the menu and is handled ahead of every menu-only shortcut
            // below.
            if (e.keyCode == Plugin.Cfg.MenuKey.Value) { SetMenuOpen(!_menuOpen); return; }
            // The notice cycle key, unless a dialog is up.
            if (e.keyCode == Plugin.Cfg.NoticeCycleKey.Value && e.keyCode != KeyCode.None && !_dialogOpen)
            { CycleNotice(); if (_menuOpen) e.Use(); return; }
            // Each handled key is marked used (e.Use) so IMGUI controls drawn later in this pass
            // do not act on it again.
            if (SearchShortcutKey(e)) { e.Use(); return; }
            if (_menuOpen && TabNumberKey(e.keyCode)) { e.Use(); return; }
            if (_menuOpen && e.keyCode == Plugin.Cfg.MenuUndoKey.Value && !_dialogOpen && _rebind == Rebind.None)
            { UndoLast(); e.Use(); return; }
            // The ability and class keys below are reached only when no menu shortcut took the
            // key.
            if (_menuOpen && IsMenuKey(e.keyCode)) { OnMenuKey(e.keyCode, e.shift); e.Use(); return; }
            // The ability key only queues the ability here; HandleInput runs it outside the GUI
            // pass.
            if (e.keyCode == Plugin.Cfg.AbilityKey.Value && !_menuOpen) { _abilityKeyQueued = true; return; }
            if (!_menuOpen) OnClassKey(e.keyCode);
        }

        void OnGUI()
        {
            // Runs on every OnGUI event before any early return, so no key event is missed.
            ReadKeyEvents();
            // Key events are handled above; nothing draws on them.
            if (Event.current.isKey) return;
            // Mouse moves carry nothing to draw.
            if (Event.current.type == EventType.MouseMove) return;
            // With the menu shut, a click that dismisses a notice ends the pass.
            if (!_menuOpen && NoticeMouseDismiss(Event.current)) return;
            // Everything from here on runs inside the guard, so a drawing exception cannot leave
            // the GUI scaled, tinted or disabled for the next event.
            UiDiag.OnGuiPass();
            Perf.Mark _gp = Perf.Start();
            try
            {
                DrawGui();
            }
            catch (Exception e)
            {
                UiDiag.Error(e);
                // Reset GL/IMGUI state so Exit/Cancel still work
                // after a partial-draw exception.
                GUI.matrix = Matrix4x4.identity;
                // Clears any fade tint left by the menu's pop-in.
                GUI.color = Color.white;
                GUI.enabled = true;
                // Drawing flags are cleared too, so the next pass does not believe it is still
                // inside the HUD or a dialog.
                _inHud = false;
                _inDialog = false;
                if (_menuOpen)
                {
                    // The menu itself blew up: close it for real, or a stuck menu takes the
                    // player's whole game with it.
                    try { ForceCloseMenu("an error in the menu"); }
                    catch { _menuOpen = false; Cursor.lockState = _cursorLockBefore; Cursor.visible = _cursorVisibleBefore; RestoreUiInput(); }
                }
            }
            // Stopped outside the try, so the timing is recorded even after an exception.
            Perf.Stop(Perf.Section.Gui, _gp);
        }

        private void DrawGui()
        {
            BeginFocusPass();
            SettingsSync.Record = false;
            BeginCursorCover();
            // The scale s is applied as one GUI matrix below, so all layout uses virtual units: at
            // s = 1.5 on a 1920×1080 screen the GUI lays out in 1280×720.
            float s = UiScale();
            EnsureStyles();
            // With the menu open the theme follows the class being viewed; otherwise it follows
            // the current class, and with neither the theme gets null.
            ClassDef styleFor = _menuOpen && _viewClass != null ? _viewClass : Current;
            // Theme the styles after the class on view: the menu's selection, else the current class.
            ClassTheme.Update(
                styleFor != null ? ThemeColorFor(styleFor) : null,
                !_menuOpen || ReducedMotion);
            // Styles are recoloured only when the theme's frame version changes, not on every GUI
            // event.
            if (_paletteApplied != ClassTheme.FrameVersion)
            {
                _paletteApplied = ClassTheme.FrameVersion;
                ApplyPaletteToStyles();
            }
            // Once per repaint, before anything below draws.
            if (Event.current.type == EventType.Repaint)
            {
                PrewarmHudFont();
                TickHudDiagnostics();
            }
            Matrix4x4 prev = GUI.matrix;
            // Scale the whole GUI uniformly.
            GUI.matrix = Matrix4x4.TRS(
                Vector3.zero,
                Quaternion.identity,
                new Vector3(s, s, 1f));
            float vw = Screen.width / s;
            float vh = Screen.height / s;
            GUI.depth = -10;

            // The HUD is hidden while the menu is open, and while a level is loading.
            bool drawHud = Plugin.Cfg.ShowHud.Value && !_menuOpen && (!Game.InLevel() || !Game.IsLoading());
            if (!drawHud && Event.current.type == EventType.Repaint)
            { ContractsDiag(false, _menuOpen ? "menu open" : "ShowHud off", Rect.zero); ClassBlockDiag(_menuOpen ? "not drawn: mod menu open" : "not drawn: ShowHud off"); }
            // The HUD flag stays set through the notices, popups and toasts, and is cleared before
            // the menu draws.
            _inHud = !_menuOpen;
            HudProbeBegin();
            if (drawHud)
            {
                Perf.Mark _gh = Perf.Start();
                DrawHud(vw, vh);
                Perf.Stop(Perf.Section.GuiHud, _gh);
            }
            // Each widget in its own guard, so one failing can't take the others down.
            HudTrace.Section = "menu hint"; try { DrawMenuHint(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            HudTrace.Section = "lobby banner"; try { DrawLobbyBanner(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            HudTrace.Section = "lobby roster"; try { DrawLobbyRoster(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            // With the menu open, the heal glow is zeroed instead of drawn, so it does not flash
            // when the menu closes.
            HudTrace.Section = "heal feedback"; if (!_menuOpen) DrawHealFeedback(); else _healGlow = 0f;
            // -1 means no notice was drawn; DrawNotices returns the notices' top edge otherwise.
            float _noticeTop = -1f;
            Perf.Mark _gn = Perf.Start();
            HudTrace.Section = "notices"; try { _noticeTop = DrawNotices(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            Perf.Stop(Perf.Section.GuiNotices, _gn);
            HudTrace.Section = "run summary"; try { if (drawHud) DrawRunSummaryCard(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            // Popups keep clear of our notices, or else of the top of the HUD.
            HudTrace.Section = "popups";
            // Popups are placed above the notices' top edge when any notices are shown, else above
            // the HUD top (only when the HUD and a local player exist), else with -1, which means
            // no limit.
            DrawPopups(vw, vh, _noticeTop > 0f ? _noticeTop :
                (drawHud && Game.LocalPlayer() != null ? _hudTopY : -1f));
            // Toasts are drawn here only with the menu shut; the menu branch draws them again
            // after the menu so they sit above it.
            HudTrace.Section = "toasts"; if (!_menuOpen) DrawToasts(vw); // menu draws its own copy below
            HudTrace.Section = "highlights";
            if (!_menuOpen && Guard.On("highlights card"))
            {
                // Guarded: an exception here would skip the matrix/_inHud restore below.
                try { DrawHighlightsCard(vw, vh); }
                catch (Exception e) { Guard.Fail("highlights card", e); _card = null; }
            }
            HudTrace.Section = "";
            _inHud = false;
            if (_menuOpen)
            {
                // The menu eases in: a fade plus a short rise that shrinks to nothing.
                float popIn = Plugin.Cfg.ReducedEffects.Value ? 1f
                              : Mathf.Clamp01((Time.unscaledTime - _menuOpenedAt) / 0.14f);
                Color prevColor = GUI.color;
                if (popIn < 1f)
                {
                    GUI.color = new Color(1f, 1f, 1f, popIn);
                    // Multiplied onto the scaled matrix, so the rise is in virtual units and is
                    // undone along with the scale at the matrix restore below.
                    GUI.matrix *= Matrix4x4.Translate(new Vector3(0f, (1f - popIn) * (1f - popIn) * 14f, 0f));
                }
                Perf.Mark _gm = Perf.Start();
                DrawMenu(vw, vh);
                Perf.Stop(Perf.Section.GuiMenu, _gm);
                GUI.enabled = true; // restore before the exit dialog so its buttons aren't left disabled
                DrawLeaveDialog(_menuWin);
                DrawPadHints(_menuWin);
                DrawToasts(vw);
                DrawConfirmPop();
                // Restores the colour saved before the fade, so the fade does not tint the cursor
                // drawn afterwards.
                GUI.color = prevColor;
                if (LayoutCheckRunning) LayoutCheckStep();
            }
            EndHoverFrame();
            EndFocusPass();
            HudProbeEnd();
            // The scale is undone before the cursor is drawn, so the cursor is placed in real
            // screen pixels.
            GUI.matrix = prev;
            // With the menu open (and no pad) the cursor is a software one drawn here;
            // otherwise the game's cursor is drawn on top.
            if (_menuOpen && !_padMode) DrawSoftwareCursor();
            else DrawGameCursorOnTop();
        }

        private void SyncUiInputBlock()
        {
            // Only with our menu open, and not during a transition.
            if (_menuOpen && !_transitioning)
            {
                // Switch off the game's UI event systems (scene objects only) so its UI can't be
                // hovered or clicked through the menu; re-scanned twice a second.
                if (Time.unscaledTime < _esNextScan) return;
                // Rescans every 0.5 s so event systems created after the menu opened are also
                // caught.
                _esNextScan = Time.unscaledTime + 0.5f;
                // The type is looked up by name once; if that assembly is not loaded the lookup
                // gives null and nothing is ever disabled.
                if (!_esLooked) { _esLooked = true; _esType = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI"); }
                if (_esType == null) return;
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(_esType)) // includes DontDestroyOnLoad objects
                {
                    Behaviour b = o as Behaviour;
                    // Only systems this code switched off are recorded, so the restore leaves
                    // alone any that were already disabled.
                    if (b != null && b.enabled && b.gameObject.scene.IsValid()) { b.enabled = false; _esDisabled.Add(b); } // skip editor/asset objects
                }
            }
            else if (_esDisabled.Count > 0) RestoreUiInput();
        }

        private void RestoreUiInput()
        {
            // The Unity bool conversion skips behaviours destroyed since they were disabled, for
            // example by a scene change.
            foreach (Behaviour b in _esDisabled) if ((bool)b) b.enabled = true;
            _esDisabled.Clear();
            // A zeroed scan time makes the next menu opening scan at once instead of waiting out
            // the old interval.
            _esNextScan = 0f;
        }

        /// <summary>
        /// Draws, inside card rect r, the category radar on the left, a column of stats per
        /// category on the right, and a spent-points footnote along the bottom.
        /// </summary>
        private void DrawAttrRadar(Rect r, RunSave run)
        {
            int n = AttrCategories.Length;
            float[] now = new float[n], aft = new float[n];
            int[] spentNow = new int[n], spentAfter = new int[n];
            List<AttributeDef>[] list = new List<AttributeDef>[n];
            bool pending = false, spent = false;
            for (int c = 0; c < n; c++)
            {
                list[c] = new List<AttributeDef>();
                // Attributes are grouped by exact category match; an attribute whose category is
                // not listed is left out of every axis.
                foreach (AttributeDef a in Plugin.Rpg.attributes) if (a.category == AttrCategories[c]) list[c].Add(a);
                foreach (AttributeDef a in list[c]) { spentNow[c] += AttrPts(run, a.id); spentAfter[c] += AttrPtsAfter(run, a.id); }
                // Each axis shows the mean points per attribute in its category: 4, 2 and 0 points
                // over three attributes give 6 / 3 = 2. An empty category divides by 1, not 0.
                int div = Mathf.Max(1, list[c].Count);
                now[c] = (float)spentNow[c] / div;
                aft[c] = (float)spentAfter[c] / div;
                if (spentAfter[c] > 0) spent = true;
                // Pending means a queued but unconfirmed change exists in some category; it makes
                // the green overlay get drawn.
                if (spentAfter[c] != spentNow[c]) pending = true;
            }

            // Auto scale to the next multiple of 5 (at least 5), over both the spent and the
            // pending values, so the two polygons share the same axes.
            float peak = 0f;
            for (int c = 0; c < n; c++) peak = Mathf.Max(peak, Mathf.Max(now[c], aft[c]));
            // Peaks of 0 or 4 give a scale of 5, 7.3 gives ceil(1.46) × 5 = 10, and exactly 10
            // stays 10.
            float scale = Mathf.Max(5f, Mathf.Ceil(peak / 5f) * 5f);

            // Spent per category, a footnote along the bottom of the card
            string spentLine = "<color=#9a9ca0>SPENT</color>  ";
            for (int c = 0; c < n; c++)
                spentLine += (c > 0 ? "   ·   " : "") + $"<b>{AttrCategories[c]}</b> {spentNow[c]}"
                             + (spentAfter[c] != spentNow[c] ? $" <color=#73ff66>→ {spentAfter[c]}</color>" : "");
            float lh = LineH(_smallLine);
            Label(new Rect(r.x, r.yMax - lh, r.width, lh + 2f), spentLine, _smallLine);

            // Three even columns share the strip with the radar.
            float colW = 0f;
            Rect strip0 = new Rect(r.x, r.y, r.width, r.height - lh - 4f);
            foreach (List<AttributeDef> li in list)
                foreach (AttributeDef a in li) colW = Mathf.Max(colW, TextW(ShortAttr(a.name) + " 20", _smallLine) + 8f);
            foreach (string c in AttrCategories) colW = Mathf.Max(colW, TextW(c.ToUpperInvariant() + " 100", _smallLine) + 8f);
            // The columns together never take more than 62% of the card width, so the radar always
            // keeps at least 38%.
            float cols = Mathf.Min(strip0.width * 0.62f, 3f * colW);
            colW = cols / 3f;

            // Radar radius: room for a label row above and below and half the widest
            // label at the sides, never below 20.
            float lw = 0f;
            for (int c = 0; c < n; c++) lw = Mathf.Max(lw, TextW(AttrCategories[c], _smallLine));
            float strip = r.width - cols - 8f;
            // With a strip height of 120, lh 18, strip width 200 and widest label 40, radius =
            // min(60 − 20, 100 − 24) = 40. A tiny card still gets 20.
            float radius = Mathf.Max(20f, Mathf.Min(strip0.height / 2f - lh - 2f, strip / 2f - lw / 2f - 4f));
            // The centre sits lh/3 below the strip's middle, which leaves the label above the top
            // spoke a little more room.
            Vector2 cen = new Vector2(r.x + strip / 2f, r.y + strip0.height / 2f + lh / 3f);

            float gui = Mathf.Max(1f, _lastUiScale);
            // The texture is sized in real pixels (diameter plus margin, times the UI scale) so it
            // is not blurred when drawn scaled, and it is clamped to 32..512.
            int size = Mathf.Clamp(Mathf.CeilToInt((2f * radius + 8f) * gui), 32, 512);
            Color acc = Accent;
            // The cache key changes with texture size, scale, accent and each axis value to 0.1,
            // so hovering and redraws reuse the same texture until one of these changes.
            int key = size * 7 + Mathf.RoundToInt(scale) * 131 + acc.GetHashCode();
            for (int c = 0; c < n; c++) key = key * 31 + Mathf.RoundToInt(now[c] * 10) * 17 + Mathf.RoundToInt(aft[c] * 10);
            if (_radarTex == null || key != _radarKey)
            {
                _radarKey = key;
                BuildRadarTex(size, n, now, aft, scale, acc, pending);
            }
            _radarRect = new Rect(cen.x - radius - 4f, cen.y - radius - 4f, 2f * radius + 8f, 2f * radius + 8f);
            // The texture is blitted only on Repaint; layout and input passes just refresh the
            // rect.
            if (_radarTex != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(_radarRect, _radarTex);

            // Category labels (upper colour while that group has points), just outside
            // the chart at the spoke tips.
            for (int c = 0; c < n; c++)
            {
                // Spoke 0 points straight up and the rest go clockwise on screen, matching the
                // angles BuildRadarTex uses.
                float a = (-90f + c * 360f / n) * Mathf.Deg2Rad;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Vector2 tip = cen + d * (radius + 4f);
                string cat = AttrCategories[c];
                float wTag = TextW(cat, _smallLine) + 2f;
                // Anchored AWAY from the chart: the box starts just past the tip along the
                // spoke, centred on the cardinals, and pulls back in near the card's edges so
                // the labels never hang out of the strip they belong to.
                float lx = d.x >  0.25f ? tip.x + 2f : d.x < -0.25f ? tip.x - wTag - 2f : tip.x - wTag / 2f;
                float ly = d.y >  0.25f ? tip.y      : d.y < -0.25f ? tip.y - lh         : tip.y - lh / 2f;
                // Clamped so a label never leaves the radar strip into the columns or outside the
                // card.
                lx = Mathf.Clamp(lx, r.x, r.x + strip - wTag);
                ly = Mathf.Clamp(ly, r.y, r.y + strip0.height - lh);
                Label(new Rect(lx, ly, wTag, lh + 2f),
                    spentAfter[c] > 0 ? "<b>" + cat + "</b>" : "<color=#9a9ca0>" + cat + "</color>", _smallLine);
            }

            // A faint hint only in the empty case; with points the polygon speaks for itself.
            if (!spent)
            {
                // One line, with the dim scrim that lets it read over the polygon's fan.
                float hw = Mathf.Min(strip, TextW("Spend points to shape your build", _smallLine) + 4f);
                // Centred on the chart's middle; the scrim is 4 wider at each side and 2 taller at
                // each edge than the text.
                Fill(new Rect(cen.x - hw / 2f - 4f, cen.y - lh / 2f - 2f, hw + 8f, lh + 4f), new Color(0f, 0f, 0f, 0.55f));
                Label(new Rect(cen.x - hw / 2f, cen.y - lh / 2f, hw, lh + 2f), "<color=#9a9ca0>Spend points to shape your build</color>", _smallLine);
            }

            // Category columns with the individual stats (game colours)
            float cx = r.xMax - cols;
            // What fits under the category header and above the footnote, one less for
            // breathing room: whole rows only, or the last lines get cut off mid-letter.
            int rows = Mathf.Max(1, Mathf.FloorToInt(strip0.height / lh) - 1);
            for (int col = 0; col < n; col++)
            {
                float xx = cx + col * colW, yy = r.y;
                Label(new Rect(xx, yy, colW, lh + 2f),
                    $"<color=#ffb21e><b>{AttrCategories[col].ToUpperInvariant()}</b></color> {spentNow[col]}", _smallLine);
                yy += lh;
                int shown = 0;
                foreach (AttributeDef a in list[col])
                {
                    if (shown >= rows) break;
                    // Each stat shows its current value and, if a change is pending, a green arrow
                    // to the new one. Stats with no points after the pending change are dimmed.
                    int i = AttrPts(run, a.id), j = AttrPtsAfter(run, a.id);
                    string val = j != i ? $"{i}<color=#73ff66>→{j}</color>" : $"{i}";
                    string txt = j > 0 ? ShortAttr(a.name) + " " + val : $"<color=#9a9ca0>{ShortAttr(a.name)} {val}</color>";
                    Label(new Rect(xx, yy, colW, lh + 2f), txt, _smallLine);
                    yy += lh;
                    shown++;
                }
            }
        }

        private void BuildRadarTex(int size, int n, float[] now, float[] aft, float scale, Color acc, bool pending)
        {
            // The texture is recreated only when its size changes; otherwise its pixels are
            // overwritten in place, and the old one is destroyed so texture memory is not leaked.
            if (_radarTex == null || _radarTex.width != size)
            {
                if (_radarTex != null) UnityEngine.Object.Destroy(_radarTex);
                _radarTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                _radarTex.filterMode = FilterMode.Bilinear;
                _radarTex.wrapMode = TextureWrapMode.Clamp;
            }
            // A fresh array starts fully transparent, so every rebuild begins from a clear canvas.
            Color32[] px = new Color32[size * size];
            List<float> xs = new(); List<bool> cross = new();
            // 3px margin so the outline survives the bilinear filtering when the
            // texture is up-scaled.
            float R = size / 2f - 3f, cx = size / 2f, cy = size / 2f;
            // Line half-width grows with texture size: 1 up to 160 px, 2 at 320.
            float w = Mathf.Max(1f, size / 160f);
            Color32 grid = new Color32(255, 255, 255, 60);
            // Reference grid: 4 rings (the outer one brighter) + spokes
            for (int ring = 1; ring <= 4; ring++)
                for (int i = 0; i < n; i++)
                    Seg(Pt(i, ring / 4f), Pt((i + 1) % n, ring / 4f), ring == 4 ? new Color32(255, 255, 255, 110) : grid, w);
            for (int i = 0; i < n; i++)
                Seg(new Vector2(cx, cy), Pt(i, 1f), new Color32(255, 255, 255, 45), w);

            Vector2[] pts = new Vector2[n];
            // Values above the scale are pinned at the outer ring by Clamp01, and negative ones at
            // the centre.
            for (int i = 0; i < n; i++) pts[i] = Pt(i, Mathf.Clamp01(now[i] / scale));
            Color32 ac = acc;
            Color32 fill = new Color32(ac.r, ac.g, ac.b, 120);
            // Drawn in this order, with each pixel overwritten rather than blended: fill, outline,
            // pending overlay, and the vertex dots last, on top.
            FillPoly(pts, fill);
            for (int i = 0; i < n; i++) Seg(pts[i], pts[(i + 1) % n], new Color32(ac.r, ac.g, ac.b, 255), w * 2f);

            // Pending values: a green outline + soft fill over the real polygon.
            if (pending)
            {
                Vector2[] hp = new Vector2[n];
                for (int i = 0; i < n; i++) hp[i] = Pt(i, Mathf.Clamp01(aft[i] / scale));
                // The pending fill replaces, rather than blends over, the spent fill's pixels
                // wherever the two overlap.
                FillPoly(hp, new Color32(115, 255, 102, 45));
                for (int i = 0; i < n; i++) Seg(hp[i], hp[(i + 1) % n], new Color32(115, 255, 102, 230), w * 1.5f);
            }

            // A white dot on each vertex of the spent polygon
            for (int i = 0; i < n; i++)
            {
                Vector2 q = pts[i];
                Dot(q, new Color32(255, 255, 255, 230), w * 2.5f);
            }
            _radarTex.SetPixels32(px);
            // Uploads without mipmaps, matching the texture created without them.
            _radarTex.Apply(false);

            Vector2 Pt(int i, float f)
            {
                float a = (-90f + i * 360f / n) * Mathf.Deg2Rad;
                // Texture rows count upward while GUI y counts downward, so subtracting the sine
                // keeps spoke i at the same screen angle as its label.
                return new Vector2(cx + Mathf.Cos(a) * R * f, cy - Mathf.Sin(a) * R * f);
            }
            void Seg(Vector2 a, Vector2 b2, Color32 c, float wd)
            {
                // One dot per pixel of length (the ceiling of the distance, at least 1) leaves no
                // gaps in the line; both end points are drawn.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b2)));
                for (int s = 0; s <= steps; s++) Dot(Vector2.Lerp(a, b2, s / (float)steps), c, wd);
            }
            void Dot(Vector2 p, Color32 c, float wd)
            {
                // Paints a filled disc of radius ceil(wd) by overwriting pixels; any part outside
                // the texture is skipped.
                int rr = Mathf.CeilToInt(wd), x0 = Mathf.FloorToInt(p.x - wd), x1 = Mathf.CeilToInt(p.x + wd);
                int y0 = Mathf.FloorToInt(p.y - wd), y1 = Mathf.CeilToInt(p.y + wd);
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
                {
                    if (x < 0 || x >= size || y < 0 || y >= size) continue;
                    if ((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y) <= rr * rr) px[y * size + x] = c;
                }
            }
            void FillPoly(Vector2[] pl, Color32 c)
            {
                for (int y = 0; y < size; y++)
                {
                    // Sampling at the pixel row's centre keeps an edge from being counted twice at
                    // a shared vertex height.
                    float py = y + 0.5f;
                    // Scratch buffers reused every line: the card redraws during menu animations
                    // and hover, and this used to allocate two lists per scanline
                    xs.Clear(); cross.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 pa = pl[i], pb = pl[(i + 1) % n];
                        // The half-open test counts an edge only when it crosses the sample line,
                        // so a horizontal edge adds no crossing.
                        if ((pa.y <= py) != (pb.y <= py)) { float t = (py - pa.y) / (pb.y - pa.y); xs.Add(pa.x + t * (pb.x - pa.x)); cross.Add(t < 0.5f); }
                    }
                    // Sorted crossings are paired as spans in even-odd order; for a convex or
                    // star-shaped polygon that gives one span per row.
                    xs.Sort();
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                    {
                        int x0 = Mathf.Max(0, Mathf.CeilToInt(xs[k])), x1 = Mathf.Min(size - 1, Mathf.FloorToInt(xs[k + 1]));
                        for (int x = x0; x <= x1; x++)
                        {
                            float f = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                            // Pixels outside the circle of radius R are left untouched, so fills
                            // never spill past the outer ring into the margin.
                            if (f <= R * R) px[y * size + x] = c;
                        }
                    }
                }
            }
        }

        // ===== Boss markers: every SUPERBOSS, through walls =====
        private void ScanBosses(float now)
        {
            // Runs at most twice a second; calls in between return straight away.
            if (now < _bossScanAt) return;
            _bossScanAt = now + 0.5f; // 2/s
            // Drop marks whose enemy is gone, inactive or dead; with no boss-tier elite
            // left at all, clear every mark.
            _bossMarks.RemoveAll(b => b.Eh == null || !b.Eh.gameObject.activeInHierarchy
                                      || Game.Get<bool>(b.Eh, "dead", false));
            bool anyBoss = false;
            foreach (var kv in Elites.All) if (kv.Value.Tier >= 3) { anyBoss = true; break; }
            // Elites of tier 3 or higher count as bosses; when none are known the list is emptied
            // without walking the living enemies.
            if (!anyBoss) { _bossMarks.Clear(); return; }
            foreach (EnemyHealth eh in Game.LivingEnemies())
            {
                if (!Elites.TryGet(eh, out Elites.Info info) || info.Tier < 3) continue;
                int id = Elites.ViewId(eh);
                // Marks are keyed by view id, so an enemy already marked is not added a second
                // time.
                if (_bossMarks.Exists(b => b.ViewId == id)) continue;
                _bossMarks.Add(new BossMark { Eh = eh, ViewId = id, Name = Bosses.NameFor(id) });
            }
        }

        private static Vector3 BossCenter(EnemyHealth eh)
        {
            Component e = Game.Get<Component>(eh, "enemy", null);
            Transform t = e != null ? Game.Get<Transform>(e, "CenterTransform", null) : null;
            // When the enemy has no centre transform, the point falls back to one unit above its
            // root position.
            return t != null ? t.position : eh.transform.position + Vector3.up;
        }

        private void DrawBossMarkers(float vw, float vh)
        {
            // With the setting off or outside a level, all marks are dropped, so a fresh scan
            // rebuilds them later.
            if (!Plugin.Cfg.BossMarker.Value || !Game.InLevel()) { _bossMarks.Clear(); return; }
            float now = Time.unscaledTime;
            ScanBosses(now);
            if (_bossMarks.Count == 0) return;
            bool redrawHp = now >= _bossHpAt && Event.current.type == EventType.Repaint;
            bool redrawRing = now >= _bossRingAt;
            // Health is re-read five times a second and the ground ring is re-shown once a second,
            // rather than on every repaint.
            if (redrawHp) _bossHpAt = now + 0.2f;     // 5/s
            if (redrawRing) _bossRingAt = now + 1f;
            // On a non-Repaint event only a due ring has anything to do; otherwise the projection
            // is skipped for that event.
            if (Event.current.type != EventType.Repaint && !redrawRing)
                return; // nothing will draw: skip the per-boss projection this frame
            Camera cam = Camera.main;
            if (cam == null) return;
            // The configured range is kept within 10..200 m.
            float range = Mathf.Clamp(Plugin.Cfg.BossMarkerRange.Value, 10f, 200f);
            float gui = Mathf.Max(0.01f, _lastUiScale);
            float lineH = LineH(_smallCenter) + 2f;
            float barH = 5f * _fontMul;
            foreach (BossMark b in _bossMarks)
            {
                if (b.Eh == null) continue;
                Vector3 c = BossCenter(b.Eh);
                if (redrawRing)
                {
                    Vector3 g = b.Eh.transform.position; // ground contact, not the head
                    // The ring is placed at the lower of the foot and centre heights, so it sits
                    // on the ground.
                    ClassFx.Show(new Vector3(c.x, Mathf.Min(g.y, c.y), c.z), 1.6f, 1.1f, BossGold, 1f);
                }
                if (Event.current.type != EventType.Repaint) continue;
                if (redrawHp)
                {
                    int maxHp = Game.Get<int>(b.Eh, "health", 0), cur = Game.Get<int>(b.Eh, "healthCurrent", 0);
                    // A max health of 0 shows a full bar instead of dividing by zero.
                    b.Health = maxHp > 0 ? Mathf.Clamp01(cur / (float)maxHp) : 1f;
                }
                float dist = Vector3.Distance(cam.transform.position, c);
                if (dist > range) continue; // out of range: stay silent
                // The anchor is 1.4 m above the centre, so the label sits over the boss.
                Vector3 sp = Game.ToScreen(cam, c + Vector3.up * 1.4f);
                if (sp.z <= 0f) continue; // behind the camera
                // Screen y counts up from the bottom; flipping it and dividing by the UI scale
                // converts to the GUI's virtual units.
                float px = sp.x / gui, py = (Screen.height - sp.y) / gui;
                if (px < 0 || px > vw || py < 0 || py > vh) continue; // off screen this frame
                // Name and distance, with a health bar under them.
                string txt = $"BOSS  {b.Name}  {dist:0}m";
                _measure.text = txt;
                // The label is the text width plus 14, but never narrower than 120 scaled by the
                // font multiplier, so the bar under it keeps a usable width.
                float w = Mathf.Max(_smallCenter.CalcSize(_measure).x + 14f, 120f * _fontMul);
                Rect lab = new Rect(px - w / 2f, py - lineH - barH - 4f, w, lineH);
                if (lab.xMax > vw * 0.6f && lab.y < vh * 0.3f) continue; // the run card's corner: stay clear of it
                if (BannerShowing && lab.Overlaps(BannerRect(vw, vh))) continue; // level banner's corner: stay clear of it
                // The marker fades over the last 15% of range: with range 100, a boss at 85 m or
                // closer draws fully, one at 92.5 m at half alpha, one at 100 m at zero.
                float fade = 1f - Mathf.Clamp01((dist - range * 0.85f) / (range * 0.15f)); // fade near the edge
                ShadowLabel(lab, txt, _smallCenter, new Color(BossGold.r, BossGold.g, BossGold.b, fade), 2f);
                Rect bar = new Rect(lab.x + 6f, lab.yMax + 2f, w - 12f, barH);
                Fill(bar, new Color(BossBarBg.r, BossBarBg.g, BossBarBg.b, BossBarBg.a * fade));
                // The health bar's fill width is the stored health fraction, so it changes only at
                // the five-per-second health refresh.
                Fill(new Rect(bar.x, bar.y, bar.width * b.Health, barH),
                    new Color(BossBar.r, BossBar.g, BossBar.b, BossBar.a * fade));
            }
        }
    }
}
