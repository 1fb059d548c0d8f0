/*
 * Runs the mod's in-game menu and HUD: opening and closing the menu, holding back the game's own
 * UI input and hover state while it is open, keeping the cursor unlocked, and drawing HUD lines,
 * toasts and the menu window. SetMenuOpen and ForceCloseMenu flip _menuOpen and put back the
 * cursor state saved at open. SyncUiInputBlock disables EventSystem behaviours while the menu is
 * open and no transition runs, and RestoreUiInput re-enables just those recorded in _esDisabled.
 * UiScale derives the layout scale and _fontMul that HUD, toast and menu sizes are multiplied by.
 * DrawHud rebuilds its lines on a timer and keeps the last lines when a rebuild yields none.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection.Emit;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;
using UnityEngine.InputSystem.UI;
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using BepInEx.Bootstrap;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Scans at most once per half second of unscaled time, so EventSystems that appear later
        /// are still caught without an object search every frame.
        /// </summary>
        private void SyncUiInputBlock()
        {
            // Once the menu closes or a transition starts, the else branch turns the recorded
            // behaviours back on.
            if (_menuOpen && !_transitioning)
            {
                if (Time.unscaledTime < _esNextScan) return;
                _esNextScan = Time.unscaledTime + 0.5f;
                // The lookup runs once; _esLooked is set even when the type is not found, so a
                // failed lookup is not retried.
                if (!_esLooked) { _esLooked = true; _esType = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI"); }
                if (_esType == null) return;
                // FindObjectsOfTypeAll also returns inactive objects and assets, which is why the
                // scene check below is needed.
                foreach (var o in Resources.FindObjectsOfTypeAll(_esType))
                {
                    var b = o as Behaviour;
                    // Already-disabled behaviours are skipped so they are never recorded and later
                    // switched on; scene.IsValid filters out prefabs and assets that live in no
                    // scene.
                    if (b == null || !b.enabled || !b.gameObject.scene.IsValid()) continue;
                    b.enabled = false;
                    _esDisabled.Add(b);
                }
            }
            else if (_esDisabled.Count > 0) RestoreUiInput();
        }
        /// <summary>
        /// The Unity bool check on each entry skips behaviours destroyed since they were disabled;
        /// zeroing _esNextScan lets the next open scan at once.
        /// </summary>
        private void RestoreUiInput()
        {
            foreach (var b in _esDisabled) if (b) b.enabled = true;
            _esDisabled.Clear();
            _esNextScan = 0f;
        }
        /// <summary>
        /// Finds the game's menu types by name through reflection: buttons whose hovering field is
        /// true get OnHoverEnd, called with a null-filled argument array sized to its parameter
        /// count, and MenuElementHover objects get isHovering set false when writable. Any
        /// reflection failure is logged once.
        /// </summary>
        private void EndVanillaHovers()
        {
            try
            {
                var mb = AccessTools.TypeByName("MenuButton");
                if (mb != null)
                {
                    // Members are cached once found; a member that is not found stays null and is
                    // looked up again on the next call.
                    if (_mbHovering == null) _mbHovering = AccessTools.Field(mb, "hovering");
                    if (_mbHoverEnd == null) _mbHoverEnd = AccessTools.Method(mb, "OnHoverEnd");
                    if (_mbHovering != null && _mbHoverEnd != null)
                        foreach (var o in UnityEngine.Object.FindObjectsByType(mb, FindObjectsSortMode.None))
                            if (_mbHovering.GetValue(o) is bool h && h)
                                _mbHoverEnd.Invoke(o, _mbHoverEnd.GetParameters().Length == 0 ? null : new object[_mbHoverEnd.GetParameters().Length]);
                }
                var meh = AccessTools.TypeByName("MenuElementHover");
                if (meh != null)
                {
                    if (_mehHovering == null) _mehHovering = AccessTools.Property(meh, "isHovering");
                    if (_mehHovering != null && _mehHovering.CanWrite)
                        foreach (var o in UnityEngine.Object.FindObjectsByType(meh, FindObjectsSortMode.None))
                            _mehHovering.SetValue(o, false);
                }
            }
            catch (Exception ex) { Game.WarnOnce("Couldn't clear the game menu's hover: " + ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Closes without the leave dialog, sound or tab-memory save that SetMenuOpen(false) uses.
        /// It returns early only when the menu is closed and nothing is left disabled.
        /// </summary>
        private void ForceCloseMenu(string why)
        {
            if (!_menuOpen && _esDisabled.Count == 0) return;
            // The open dialog and its pending callbacks are dropped without being run.
            if (_dialogOpen) { _dialogOpen = false; _dialogAfter = null; _salvageAsk = null; _salvageAskBulk = null; _playAsTarget = null; }
            if (_menuOpen)
            {
                CancelPending();
                _menuOpen = false;
                _menuClosedFrame = Time.frameCount;
                _rebind = Rebind.None;
                Cursor.lockState = _cursorLockBefore;
                Cursor.visible = _cursorVisibleBefore;
                Plugin.Log.LogInfo("Mod menu closed: " + why);
            }
            // Runs even when the menu was already closed, so EventSystems left disabled are
            // switched back on.
            RestoreUiInput();
        }
        /// <summary>
        /// Does nothing when the state is unchanged. Opening can be refused by CanOpenMenu; closing
        /// with unsaved or pending work is turned into the leave dialog, whose callback calls this
        /// again.
        /// </summary>
        private void SetMenuOpen(bool open)
        {
            if (open == _menuOpen) return;
            string reason;
            if (open && !CanOpenMenu(out reason)) { MenuBlocked(reason); return; }
            // _contrastChecked limits the palette check to the first open with the option on.
            if (open && Plugin.Cfg.LogContrast.Value && !_contrastChecked)
            {
                _contrastChecked = true;
                var bad = ClassTheme.CheckAll();
                foreach (var b in bad) Plugin.Log.LogWarning("[contrast] " + b);
                Plugin.Log.LogInfo("[contrast] palette check: " + (bad.Count == 0 ? "every class theme passes" : bad.Count + " failure(s)"));
            }
            if (!open && _dialogOpen)
            {
                // These dialog kinds are simply cancelled; any other open dialog still makes the
                // check below show the leave dialog.
                if (_dialogKind == DialogKind.PlayAs || _dialogKind == DialogKind.Salvage || _dialogKind == DialogKind.Compare || _dialogKind == DialogKind.Craft || _dialogKind == DialogKind.HostApply)
                {
                    CloseDialog(DialogChoice.Cancel);
                }
            }
            if (!open && (_dialogOpen || AnyPending || SettingsSync.Unsaved))
                { OpenLeaveDialog(() => SetMenuOpen(false)); return; }
            _menuOpen = open;
            _menuOpenedAt = Time.unscaledTime;
            // On open the game's own button highlights are cleared so none stay lit under the mod
            // menu.
            if (!open) _menuClosedFrame = Time.frameCount; else EndVanillaHovers();
            MenuSound(open ? UiSound.Open : UiSound.Close);
            _rebind = Rebind.None;
            if (!open) CancelPending();
            _navRepeatAt = 0f;
            if (open)
            {
                // The cursor state is saved before ForceCursor changes it, so closing can put it
                // back.
                _cursorLockBefore = Cursor.lockState;
                _cursorVisibleBefore = Cursor.visible;
                // Falls back to the first class in the database, or null when there are none.
                _viewClass = Current ?? (Plugin.Db.Classes.Count > 0 ? Plugin.Db.Classes[0] : null);
                RestoreTabMemory();
                // With no class picked in a ready run, the restored tab resets to the first unless
                // it is Guide; the length check keeps TabNames from being indexed out of range.
                if (Current == null && RunReady && _tab < TabNames.Length && TabNames[_tab] != "Guide") _tab = 0;
                MaybeShowGuide();
                ResetClassView();
                OpenOnNotice();
                _tabSwitchedAt = -9f;
                ForceCursor();
            }
            else
            {
                // Closing drops transient input state: search, numeric edit, on-screen keyboard
                // and the compare pick.
                _searching = false;
                CancelNumEdit();
                _osk = false;
                _comparePick = null;
                _newThisView.Clear();
                SaveTabMemory();
                Cursor.lockState = _cursorLockBefore;
                Cursor.visible = _cursorVisibleBefore;
            }
        }
        /// <summary>
        /// Leaves the cursor unlocked but hides the hardware cursor; DrawSoftwareCursor draws one
        /// of its own.
        /// </summary>
        private void ForceCursor()
        {
            Game.CursorUnlock();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Game.MenuCursorHide(true);
        }
        /// <summary>
        /// LateUpdate runs after Update in Unity, so re-forcing the cursor here overrides changes
        /// made earlier in the frame. Errors disable this through Guard.
        /// </summary>
        private void LateUpdate()
        {
            if (!Guard.On("menu cursor")) return;
            try
            {
                // Passes the HUD top in screen pixels, or -1 when no top is recorded or the HUD is
                // switched off.
                ScanBlockingUi(_hudTopY > 0f && Plugin.Cfg.ShowHud.Value ? _hudTopY * _lastUiScale : -1f);
                if (_menuOpen && !_transitioning)
                    ForceCursor();
            }
            catch (Exception e) { Guard.Fail("menu cursor", e); }
        }
        /// <summary>
        /// Draws only on Repaint; the size grows with screen height but never drops below 24 px,
        /// e.g. 1080 high gives 27 px and 720 high gives 24.
        /// </summary>
        private void DrawSoftwareCursor()
        {
                if (Event.current.type != EventType.Repaint) return;
                if (_cursorTex == null) _cursorTex = BuildCursorTexture();
                var m = Event.current.mousePosition;
                float size = Mathf.Max(24f, Screen.height / 40f);
                GUI.DrawTexture(new Rect(m.x, m.y, size, size), _cursorTex);

        }
        /// <summary>
        /// Builds a 32x32 arrow with a white body, black outline and transparent surround;
        /// HideAndDontSave keeps it hidden and unsaved.
        /// </summary>
        private static Texture2D BuildCursorTexture()
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Texture rows count from the bottom, so r = 31 - y counts rows from the top
                    // where the arrow's tip sits.
                    int r = 31 - y;
                    // Below row 18 the second limit narrows the body into a tail; at r = 10 the
                    // body spans x 0..6, since 10 * 0.62 = 6.2.
                    bool body = r < 26 && x <= r * 0.62f && (r <= 18 || x <= (26 - r) * 1.2f + 6);
                    bool edge = body && (x == 0 || x >= r * 0.62f - 1.2f || r >= 25 ||
                        (r > 18 && x > (26 - r) * 1.2f + 4.8f));
                    t.SetPixel(x, y, !body ? clear : edge ? Color.black : Color.white);
                }
            // Apply uploads the SetPixel writes; without it the texture would draw with none of
            // them.
            t.Apply();
            return t;
        }


        // ---- HUD (top-right, compact) ----
        /// A small screen (at most 1440 wide and 820 tall): run the interface bigger.
        private static float HandheldBoost() { return ScrH <= 820 && ScrW <= 1440 ? 1.15f : 1f; }
        /// <summary>
        /// A probe value replaces the configured one while probing is on; either is held to
        /// 0.75..2.
        /// </summary>
        private static float UserTextScale() { return Mathf.Clamp(_probeOn ? _probeTs : Plugin.Cfg.UiTextScale.Value, 0.75f, 2f); }
        private float MinReadablePx()
        {
            // Grows with screen height above 1080 (1440 high gives x1.33) and with the handheld
            // boost, but the user text scale can only shrink it, never enlarge it.
            return MinTextPx * Mathf.Max(1f, ScrH / 1080f) * HandheldBoost() * Mathf.Min(1f, UserTextScale());
        }
        private float UiScale()
        {
            float h = Mathf.Max(1, ScrH), w = Mathf.Max(1, ScrW);
            float fill = Mathf.Max(h / VH, 0.93333334f) * HandheldBoost() * UserTextScale();
            // The layout scale is capped by width over 1100 and height over 700 so the window
            // fits; _fontMul then restores text size lost to that cap, e.g. fill 1.2 with scale
            // 0.8 gives 1.5, at most 2.5.
            float scale = Mathf.Min(fill, w / 1100f, h / 700f);
            _fontMul = Mathf.Clamp(fill / scale, 1f, 2.5f);
            var fit = Plugin.Cfg.FitTextToBoxes.Value;
            var grow = Plugin.Cfg.MaxTextGrow.Value;
            // Cached text fits depend on scale, fit option, grow limit and font multiplier, so a
            // change in any one clears them.
            if (Mathf.Abs(scale - _lastUiScale) > 0.001f || fit != _lastFit || Mathf.Abs(grow - _lastGrow) > 0.001f
                || Mathf.Abs(_fontMul - _lastFontMul) > 0.01f)
            {
                _lastUiScale = scale; _lastFit = fit; _lastGrow = grow; _lastFontMul = _fontMul;
                ClearFitCache();
            }
            return scale;
        }
        /// <summary>Keys held when the game loses focus never report their release: forget them.</summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused) _held.Clear();
        }

        /// <summary>
        /// Draws only on Repaint and hides when there is no local player. While the local player is
        /// down, a short set is drawn with a 0.3 s rebuild timer and the method returns early.
        /// </summary>
        private void DrawHud(float vw, float vh)
        {
            if (Event.current.type != EventType.Repaint) return;
            float now = Time.unscaledTime;
            if (!HudVisible(now)) { ClassBlockDiag("not drawn: no local player for a while"); ContractsDiag(false, "HUD hidden (no local player)", Rect.zero, null); return; }
            if (LocalDown())
            {
                _hudRebuild = now >= _nextHudBuild;
                if (_hudRebuild) _nextHudBuild = now + 0.3f;
                try { DrawDownLine(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
                try { DrawRpgHud(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
                if (Guard.On("team hud")) try { DrawCallOuts(vw, vh); DrawBanner(vw, vh); }
                    catch (Exception e) { Guard.Fail("team hud", e); }
                try { DrawTeamPanel(vw, vh); } catch (Exception e)
                    { UiDiag.Error(e); }
                return;
            }
            try { DrawNameplates(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            // && binds tighter than ||, so _hudForce rebuilds even while HudHold holds; otherwise
            // rebuilds wait for the timer.
            _hudRebuild = _hudForce || now >= _nextHudBuild && !HudHold(now);
            if (_hudRebuild) _nextHudBuild = now + (Plugin.Cfg.ReducedEffects.Value ? 0.3f : 0.15f);
            PrewarmHudFont();
            try
            {
                var lines = _hudLeft;
                if (_hudRebuild)
                {
                    // Lines are built into a spare list and copied only when different; an empty
                    // build leaves the shown lines in place unless forced.
                    BuildHudLines(_hudLeftNext);
                    if (_hudLeftNext.Count > 0 || _hudForce)
                    {
                        if (!SameLines(_hudLeftNext, lines)) { lines.Clear(); lines.AddRange(_hudLeftNext); }
                    }
                    _hudForce = false;
                    TraceHud(lines);
                }
                // In the lobby menu the card is cleared and _hudTopY goes to -1, which LateUpdate
                // then passes to ScanBlockingUi.
                if (Game.InLobbyMenu()) { _hc.Clear(); _hudTopY = -1f; }
                else
                {
                    if (_hudRebuild || (_hc.Name == "" && _hc.Message == "")) BuildHudCard();
                    // Glyphs are loaded before DrawHudCard so its text is in the font texture when
                    // drawn.
                    RequestBlockGlyphs(lines);
                    DrawHudCard(vw, vh);
                }
                ClassBlockDiag(lines.Count == 0 ? "not drawn: no lines yet" : $"drawn ({lines.Count} lines)");
            }
            catch (Exception e) { UiDiag.Error(e); ClassBlockDiag("not drawn: error (see above)"); }
            // Each part sits in its own try so a failure in one still lets the rest draw.
            try { DrawScanMarkers(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            try { DrawTeamHealth(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            try { DrawThirdWaveHud(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            try { DrawCartCharger(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            try { DrawResearchPrompts(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            try { if (Research.On) { DrawResearchHudE(vw, vh); DrawResearchHudX(vw, vh); DrawResearchHudC(vw, vh); } } catch (Exception e) { UiDiag.Error(e); }
            try { DrawElementIcons(vw, vh); DrawElementHeld(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            try { DrawRpgHud(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            if (Guard.On("team hud")) try { DrawSynergyLines(vw, vh); DrawCallOuts(vw, vh); DrawWorldMarks(vw, vh); DrawBossMarkers(vw, vh); DrawBanner(vw, vh); } catch (Exception e) { Guard.Fail("team hud", e); }
            try { DrawBetMarks(); } catch (Exception e) { UiDiag.Error(e); }
            try { DrawTeamPanel(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
        }


        /// <summary>
        /// Only dynamic fonts take character requests. Each line is fitted into a 420x26 box scaled
        /// by _fontMul, and its characters are requested at that fitted size and style.
        /// </summary>
        private void RequestBlockGlyphs(List<(string, Color)> lines)
        {
            if (_font == null || !_font.dynamic) return;
            float maxW = 420 * _fontMul, boxH = 26 * _fontMul;
            // Requesting characters can rebuild the font texture and drop glyphs loaded before:
            // if it rebuilt, ask once more so the font is never caught empty.
            for (int pass = 0; pass < 2; pass++)
            {
                int before = _diagFontRebuilds;
                foreach (var line in lines)
                {
                    var txt = line.Item1;
                    var st = FitStyle(_hud, txt, new Rect(0, 0, maxW, boxH));
                    _font.RequestCharactersInTexture(txt, st.fontSize, st.fontStyle);
                }
                // An unchanged rebuild counter means the texture held; otherwise the rebuild is
                // counted for ClassBlockDiag and a second pass runs.
                if (_diagFontRebuilds == before) break;
                _classBlockRebuilds++;
            }
        }
        /// <summary>
        /// Logs only with HudDiag on: any rebuild count gathered since last time, then the state,
        /// only when it differs from the previous one, so a state repeated every frame is logged
        /// once.
        /// </summary>
        private void ClassBlockDiag(string state)
        {
            if (!HudDiag) return;
            if (_classBlockRebuilds > 0)
            {
                Plugin.Log.LogInfo($"[hud class block] frame {Time.frameCount}: the font texture rebuilt while its text was being loaded ({_classBlockRebuilds}x) - loaded again before drawing");
                _classBlockRebuilds = 0;
            }
            if (state == _classBlockDiag) return;
            _classBlockDiag = state;
            Plugin.Log.LogInfo($"[hud class block] frame {Time.frameCount}: {state} (menu open {_menuOpen}, ShowHud {Plugin.Cfg.ShowHud.Value}, run ready {RunReady}, class {Current?.id ?? "none"}, in level {Game.InLevel()})");
        }

        /// <summary>
        /// Yields one loading line before the run is ready, a class prompt or nothing when no class
        /// is picked, otherwise the class lines; everything ends upper-cased with invariant rules.
        /// </summary>
        private void BuildHudLines(List<(string, Color)> lines)
        {
            lines.Clear();
            if (!RunReady) lines.Add(("Loading your progress...", Accent));
            else if (Current == null || CurrentProgress == null)
            {
                if (Game.ClassPickOpen()) lines.Add((Pad.Connected ? "Choose your class - " + MenuPrompt : "Choose your class - press " + MenuPrompt, Color.white));
            }
            else
            {
                var pr = CurrentProgress;
                lines.Add(($"{Current.name}  Lv {pr.level}" + (Leveling.AvailablePoints(pr) > 0 ? $"   ({Leveling.AvailablePoints(pr)} pts)" : ""),
                           ParseColor(Current.color)));
                if (Guard.On("HUD class lines"))
                    try
                    {
                        BuildClassLines(lines);
                        string unspent = UnspentText();
                        // The unspent note goes at index 2, after the class and ability lines, or
                        // at the end when fewer exist; it is skipped if BuildClassLines threw.
                        if (unspent != "") lines.Insert(Mathf.Min(2, lines.Count), (unspent, new Color(1f, 0.82f, 0.35f)));
                    }
                    catch (Exception e) { Guard.Fail("HUD class lines", e); }
            }
            for (int i = 0; i < lines.Count; i++)
                lines[i] = (lines[i].Item1.ToUpperInvariant(), lines[i].Item2);
        }

        private void BuildClassLines(List<(string, Color)> lines)
        {
            string status;
            // An active buff outranks cooldown, and cooldown outranks the ready text.
            if (BuffRemaining > 0) status = $"ACTIVE {BuffRemaining:0.0}s";
            else if (CooldownRemaining > 0) status = $"{CooldownRemaining:0}s";
            else status = Game.InLevel() ? "READY" : "levels only";
            if (MaxCharges > 1)
            {
                status += "  x" + Charges + "/" + MaxCharges;
                // With 1 of 3 charges and the cooldown ending 12.4 s away the suffix reads "  x1/3
                // (+1 in 12s)".
                if (Charges < MaxCharges && Charges > 0 && _cooldownEnd > 0)
                    status += $" (+1 in {Mathf.Max(0, _cooldownEnd - Time.time):0}s)";
            }
            status += AbilityLimitText();
            lines.Add(($"[{AbilityPrompt}] {ActiveName()}: {status}",
                       CooldownRemaining > 0 ? Color.gray : Color.white));
            // Shown only with a positive sense range inside a level; the word takes "y" for one
            // enemy and "ies" otherwise.
            if (_stats[Stat.EnemySense] > 0 && Game.InLevel())
                lines.Add((_senseCount == 0
                              ? $"No enemies within {_stats[Stat.EnemySense]:0}m"
                              : $"! {_senseCount} enem{(_senseCount == 1 ? "y" : "ies")} nearby - closest {_senseNearest:0}m",
                           _senseCount == 0 ? new Color(0.6f, 0.8f, 0.6f) : new Color(1f, 0.45f, 0.35f)));
            SignatureHudLines(lines);
            foreach (var (pos, total, dist) in _scanHits)
            {
                // Each scan hit shows a dollar total with thousands separators, its distance and
                // its direction from the camera.
                lines.Add(($"${total:N0}  {dist:0}m {Direction(pos)}", new Color(1f, 0.85f, 0.4f)));
            }
        }

        // Which way a point sits from the camera, in eight points, plus above/below.
        private static string Direction(Vector3 target)
        {
            var cam = Camera.main;
            // With no main camera the direction is an empty string.
            if (cam == null) return "";
            Vector3 to = target - cam.transform.position;
            // More than 2.5 units of height difference adds "above" or "below".
            string height = to.y > 2.5f ? " (above)" : to.y < -2.5f ? " (below)" : "";
            Vector3 fwd = cam.transform.forward; fwd.y = 0f;
            to.y = 0f;
            // Under about 0.71 horizontal units (square root of 0.5) the target counts as "here".
            if (to.sqrMagnitude < 0.5f) return "here" + height;
            float angle = Vector3.SignedAngle(fwd, to, Vector3.up);
            string[] dirs = { "ahead", "ahead-right", "right", "behind-right",
                "behind", "behind-left", "left", "ahead-left" };
            // SignedAngle about Vector3.up is positive to the right; 30 degrees gives index 1,
            // "ahead-right", and -100 gives 260 / 45 = 5.78, rounded to 6, "left".
            int i = Mathf.RoundToInt((angle + 360f) % 360f / 45f) % 8;
            return dirs[i] + height;
        }

        private void DrawToasts(float vw)
        {
            if (_toasts.Count == 0 || Event.current.type != EventType.Repaint) return;
            float now = Time.unscaledTime;
            // Expired toasts are removed back to front so the remaining indices stay valid.
            for (int i = _toasts.Count - 1; i >= 0; i--) if (_toasts[i].Item3 < now) _toasts.RemoveAt(i);
            float lh = 34 * _fontMul;
            // Under the menu: a toast that lands while it is open is what reports that the change
            // was applied, so it must be seen where the player is already looking.
            float y = _menuOpen ? _menuWin.yMax - _promptStripH - 8 - _toasts.Count * (lh + 4) : 90f;
            foreach (var (text, col, until, born) in _toasts)
            {
                // Fades over the last half second; 0.25 s left gives alpha 0.5.
                float a = Mathf.Clamp01((until - now) / 0.5f);
                if (_menuOpen)
                {
                    // New toasts drop in from 10 px lower, settling over 0.15 s unless reduced
                    // motion is on.
                    float wobble = ReducedMotion ? 0f : (1 - Mathf.Clamp01((now - born) / 0.15f)) * 10f;
                    y += wobble;
                    _measure.text = text;
                    // Width is the text plus 40 px padding, capped at the window width minus 40.
                    float w = Mathf.Min(_menuWin.width - 40, _toast.CalcSize(_measure).x + 40);
                    var box = new Rect(_menuWin.center.x - w / 2, y, w, lh);
                    var bg = ClassTheme.Cur.Panel; bg.a = a;
                    Fill(box, bg);
                    Border(box, new Color(Accent.r, Accent.g, Accent.b, a), 2);
                    ShadowLabel(box, text, _toast, new Color(col.r, col.g, col.b, a), 2);
                    // The wobble is taken back out so the next toast's slot is unaffected.
                    y += lh + 4 - wobble;
                }
                else
                {
                    ShadowLabel(new Rect(0, y, vw, lh), text, _toast, new Color(col.r, col.g, col.b, a), 3f);
                    y += lh;
                }
            }
        }

        // ---- in-game menu window (drawn over the game's own menu) ----
        private void DrawMenu(float vw, float vh)
        {
            // The window is at most 1480x820, keeps a 20 px margin per side and is centred.
            float w = Mathf.Min(1480f, vw - 40), h = Mathf.Min(820f, vh - 40);
            var win = new Rect((vw - w) / 2, (vh - h) / 2, w, h);
            var t = ClassTheme.Cur;
            Fill(new Rect(0, 0, vw, vh), t.Bg);
            Fill(win, Color.Lerp(t.Bg, t.Panel, 0.35f));
            Fill(new Rect(win.x, win.y, win.width, 3), Accent);
            Border(win, t.Line, 1f);
            _contentBottom = win.yMax - PromptStripHeight(win) - 10;
            // With a dialog open, GUI.enabled false makes controls drawn after this line inert.
            GUI.enabled = !_dialogOpen;
            _menuWin = win;
            DrawNavBars(win);
            // An out-of-range tab falls back to the first.
            if (_tab >= TabNames.Length) _tab = 0;
            LayoutTemplate(win, TabNames[_tab]);
            ProbeRegion("Context bar", _rCtx);
            DrawContextBar(_rCtx);
            var area = new Rect(win.x + 1, _rMain.y, win.width - 2, _contentBottom - _rMain.y);
            // The tab transition sits in finally so it still draws when the content throws.
            try
            {
                if (_tplOn) _tip = default(ClassTip);
                ProbeRegion(_tplOn ? "Content" : "Content (wide)", _rContent);
                DrawMenuContent(win, w, h);
                if (_tplOn)
                {
                    ProbeRegion("Detail panel", _rDetail);
                    DrawDetailPanel(_rDetail);
                    ProbeRegion("Action bar", _rActions);
                    DrawActionBar(_rActions);
                    ProbeRegion("", default(Rect));
                    DrawClassTip(_menuWin);
                }
                ProbeRegion("", default(Rect));
            }
            finally { DrawTabTransition(area); }
        }
    }
}
