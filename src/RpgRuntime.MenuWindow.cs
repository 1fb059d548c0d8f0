/*
 * Drives the mod's on-screen interface from one MonoBehaviour: opening and closing the menu,
 * keeping the cursor free while it is open, computing the interface scale, and drawing the HUD,
 * toasts and menu window. SetMenuOpen and ForceCloseMenu are the two ways out of the menu, and
 * both put back the cursor lock and visibility captured at open. UiScale is the single source of
 * the scale, and its side value _fontMul sizes the HUD card, toasts and glyph preloading. DrawHud
 * rebuilds the card text on a throttle into a spare list, copies it into the drawn list only when
 * it changed, and draws each layer in its own guarded block so one failure leaves the rest on
 * screen.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Puts the game's own menu hover state back to rest. Types and members are found by name
        /// through Harmony's AccessTools, and the member lookups are cached with ??= so only the
        /// first successful call pays for them; if a name is missing, that step is skipped.
        /// </summary>
        private void EndVanillaHovers()
        {
            try
            {
                // Menu buttons: call their own OnHoverEnd so their visuals return to rest
                // before the mod menu takes over.
                var mbType = AccessTools.TypeByName("MenuButton");
                if (mbType != null)
                {
                    _mbHovering ??= AccessTools.Field(mbType, "hovering");
                    _mbHoverEnd ??= AccessTools.Method(mbType, "OnHoverEnd");
                    // OnHoverEnd gets no arguments if it takes none, otherwise an array of nulls
                    // sized to its parameter list, and reflection passes null as the default for a
                    // value-type parameter. Only buttons whose hovering field reads true are
                    // touched.
                    if (_mbHovering != null && _mbHoverEnd != null)
                        foreach (var b in UnityEngine.Object.FindObjectsByType(mbType, FindObjectsSortMode.None))
                            if (_mbHovering.GetValue(b) is bool h && h)
                                _mbHoverEnd.Invoke(b, _mbHoverEnd.GetParameters().Length == 0 ? null : new object[_mbHoverEnd.GetParameters().Length]);
                }

                // Clear the vanilla hover flag on every MenuElementHover in the menu.
                var mehType = AccessTools.TypeByName("MenuElementHover");
                if (mehType != null)
                {
                    _mehHovering ??= AccessTools.Property(mehType, "isHovering");
                    // The property is written only when it has a setter, and every
                    // MenuElementHover found is set to false whether it was hovering or not.
                    if (_mehHovering != null && _mehHovering.CanWrite)
                        foreach (var el in UnityEngine.Object.FindObjectsByType(mehType, FindObjectsSortMode.None))
                            _mehHovering.SetValue(el, false);
                }
            }
            catch (Exception e)
            {
                // Any reflection failure, including one thrown inside OnHoverEnd, ends the whole
                // pass, but the menu still opens.
                Game.WarnOnce("Couldn't clear the game menu's hover: " + e.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Shuts the menu without asking anything. Unlike SetMenuOpen it never shows the leave
        /// dialog: an open dialog is dropped and its follow-up action cleared, not run.
        /// </summary>
        private void ForceCloseMenu(string why)
        {
            // Returns early only when the menu is closed and _esDisabled is empty; a closed menu
            // with entries left in _esDisabled still reaches RestoreUiInput below.
            if (!_menuOpen && _esDisabled.Count == 0) return;
            if (_dialogOpen)
            {
                // The dialog and every question it could belong to are cleared together, so no
                // stale target or callback survives into the next opening.
                _dialogOpen = false; _dialogAfter = null;
                _salvageAsk = null; _salvageAskBulk = null; _playAsTarget = null;
            }
            if (_menuOpen)
            {
                CancelPending();
                _menuOpen = false;
                _menuClosedFrame = Time.frameCount;
                _rebind = Rebind.None;
                // Restores the cursor state SetMenuOpen captured at open, undoing ForceCursor.
                Cursor.lockState = _cursorLockBefore;
                Cursor.visible = _cursorVisibleBefore;
                Plugin.Log.LogInfo("Mod menu closed: " + why);
            }
            RestoreUiInput();
        }
        /// <summary>
        /// Opens or closes the mod menu, and a repeat of the current state does nothing. A close
        /// can be deferred: with unfinished work it opens the leave dialog and returns, handing
        /// that dialog a callback that tries this same close again.
        /// </summary>
        private void SetMenuOpen(bool open)
        {
            if (open == _menuOpen) return;
            // A blocked open is reported through MenuBlocked and leaves every menu field
            // untouched.
            if (open && !CanOpenMenu(out var openBlock)) { MenuBlocked(openBlock); return; }
            // The palette contrast check runs at most once per session, on the first open with
            // LogContrast on, because nothing here clears _contrastChecked.
            if (open && Plugin.Cfg.LogContrast.Value && !_contrastChecked)
            {
                _contrastChecked = true;
                var bad = ClassTheme.CheckAll();
                foreach (var problem in bad) Plugin.Log.LogWarning("[contrast] " + problem);
                Plugin.Log.LogInfo("[contrast] palette check: " +
                    (bad.Count == 0 ? "every class theme passes" : bad.Count + " failure(s)"));
            }
            // Other dialog kinds are left open here, so _dialogOpen still holds and the check
            // below routes the close through the leave dialog.
            if (!open && _dialogOpen)
            {
                // Closing the menu cancels these dialogs rather than leaving them unanswered.
                if (_dialogKind == DialogKind.PlayAs || _dialogKind == DialogKind.Salvage ||
                    _dialogKind == DialogKind.Compare || _dialogKind == DialogKind.Craft || _dialogKind == DialogKind.HostApply)
                    CloseDialog(DialogChoice.Cancel);
            }
            // With a dialog open, AnyPending or SettingsSync.Unsaved, this path never closes
            // directly.
            if (!open && (_dialogOpen || AnyPending || SettingsSync.Unsaved))
            {
                OpenLeaveDialog(() => SetMenuOpen(false));
                return;
            }
            _menuOpen = open;
            _menuOpenedAt = Time.unscaledTime;
            if (!open) _menuClosedFrame = Time.frameCount;
            else EndVanillaHovers();
            MenuSound(open ? UiSound.Toggle : UiSound.Back);
            _rebind = Rebind.None;
            if (!open) CancelPending();
            _navRepeatAt = 0f;
            if (open)
            {
                // Captured before ForceCursor overrides it, and both close paths restore exactly
                // these two values.
                _cursorLockBefore = Cursor.lockState;
                _cursorVisibleBefore = Cursor.visible;
                // Without a current class, the view falls back to the first class in the database,
                // or to null when it holds none.
                _viewClass = Current ?? (Plugin.Db.Classes.Count > 0 ? Plugin.Db.Classes[0] : null);
                RestoreTabMemory();
                // Without a class and once the run is ready, the tab returns to the first unless
                // the remembered tab is the Guide. The length check keeps TabNames in range.
                if (Current == null && RunReady && _tab < TabNames.Length && TabNames[_tab] != "Guide") _tab = 0;
                MaybeShowGuide();
                ResetClassView(); OpenOnNotice();
                _tabSwitchedAt = -9f;
                // Applied here once, then re-applied each frame by LateUpdate while the menu stays
                // open.
                ForceCursor();
            }
            else
            {
                // Search, number editing, the on-screen keyboard flag, a half-made compare pick
                // and the per-view new marks are all dropped, so the next opening starts without
                // them and keeps only the saved tab memory.
                _searching = false;
                CancelNumEdit();
                _osk = false; _comparePick = null; _newThisView.Clear();
                SaveTabMemory();
                Cursor.lockState = _cursorLockBefore;
                Cursor.visible = _cursorVisibleBefore;
            }
        }

        /// <summary>
        /// Frees the cursor and hides the hardware pointer, leaving DrawSoftwareCursor to draw an
        /// arrow at the mouse position. The lock mode is set right after Game.CursorUnlock, so it
        /// ends as None whatever that call did.
        /// </summary>
        private void ForceCursor()
        {
            Game.CursorUnlock();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Game.MenuCursorHide(true);
        }

        /// <summary>
        /// Perf.Stop sits after the catch, so the timing is recorded even when the guarded block
        /// throws.
        /// </summary>
        private void LateUpdate()
        {
            if (!Guard.On("menu cursor")) return;
            var p = Perf.Start();
            // ScanBlockingUi gets the HUD card's top edge in screen pixels, the layout y times the
            // last scale, or -1 when the HUD is off or its top is unknown.
            try
            {
                // This runs every frame.
                ScanBlockingUi(_hudTopY > 0f && Plugin.Cfg.ShowHud.Value ? _hudTopY * _lastUiScale : -1f);
                // Re-asserted every frame while the menu is open, and skipped only during a
                // transition.
                if (_menuOpen && !_transitioning) ForceCursor();
            }
            catch (Exception e) { Guard.Fail("menu cursor", e); }
            Perf.Stop(Perf.Section.LateUpdate, p);
        }

        // ---- software cursor ----
        private void DrawSoftwareCursor()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (_cursorTex == null) _cursorTex = BuildCursorTexture();
            var mouse = Event.current.mousePosition;
            // The arrow scales with screen height but never drops below 24 pixels: 1080 high gives
            // 27, while 720 high gives 18 and is raised to 24. Its top-left corner, the arrow's
            // tip, sits on the mouse.
            float s = Mathf.Max(24f, Screen.height / 40f);
            GUI.DrawTexture(new Rect(mouse.x, mouse.y, s, s), _cursorTex);
        }

        /// <summary>
        /// Paints a 32x32 arrow pixel by pixel: white fill, black outline, transparent elsewhere.
        /// Texture rows count up from the bottom, so d = 31 - yi measures down from the tip in the
        /// top-left corner, and rows yi 0 to 5 (d 26 and up) stay clear. HideAndDontSave keeps the
        /// texture out of scene saving and asset unloading.
        /// </summary>
        private static Texture2D BuildCursorTexture()
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.filterMode = FilterMode.Bilinear;
            var clear = new Color(0f, 0f, 0f, 0f);
            const float length = 26f, angle = 0.62f; // shaft slope ~32deg
            for (int yi = 0; yi < 32; yi++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float d = (31 - yi); // distance down the shaft from the hot spot
                    // Example: at yi = 21, d = 10 and the sloped edge is at 6.2, so x 0 to 6 are
                    // inside. Of those, x = 0 and x >= 5.0 are outline, leaving x 1 to 4 white.
                    // Below d = 18 the tail edge also narrows the shape.
                    bool inside = d < length && x <= d * angle && (d <= 18 || x <= (length - d) * 1.2f + 6f);
                    bool border = inside && (x == 0 || x >= d * angle - 1.2f || d >= length - 1f || (d > 18 && x > (length - d) * 1.2f + 4.8f));
                    t.SetPixel(x, yi, !inside ? clear : border ? Color.black : Color.white);
                }
            }
            // Uploads the SetPixel changes; without it the painted pixels never reach the GPU.
            t.Apply();
            return t;
        }
        /// <summary>
        /// Returns 1.15 only when the screen is at most 820 high and at most 1440 wide: 1280x800
        /// qualifies, 1920x800 does not.
        /// </summary>
        private static float HandheldBoost()
        {
            return (ScrH <= 820 && ScrW <= 1440) ? 1.15f : 1f;
        }
        // The accessibility text scale, clamped to its allowed range.
        private static float UserTextScale()
        {
            const float minScale = 0.75f, maxScale = 2f;
            // While _probeOn is set, _probeTs replaces the configured scale. Either value is
            // clamped, so 3 reads as 2 and 0.5 as 0.75.
            return Mathf.Clamp(_probeOn ? _probeTs : Plugin.Cfg.UiTextScale.Value, minScale, maxScale);
        }
        // The smallest size, in pixels, a label may be shrunk to.
        private float MinReadablePx()
        {
            const float floor = 14f;
            // The 14-pixel floor grows on screens taller than 1080 and on small screens, and
            // shrinks with a text scale under 1, but never grows with one above 1. Example:
            // 1280x800 at scale 0.75 gives 14 x 1 x 1.15 x 0.75, about 12.1; 3840x2160 at scale
            // 1.5 gives 28.
            return floor * Mathf.Max(1f, ScrH / 1080f) * HandheldBoost() * Mathf.Min(1f, UserTextScale());
        }
        /// <summary>
        /// raw is the scale the text asks for, and v is the smallest of raw, width over 1100 and
        /// height over 700, so the layout always fits. ScrH and ScrW are floored at 1 before
        /// dividing.
        /// </summary>
        private float UiScale()
        {
            float sh = Mathf.Max(1, ScrH), sw = Mathf.Max(1, ScrW);
            float user = UserTextScale();
            float raw = Mathf.Max(sh / VH, 840f / VH) * HandheldBoost() * user;
            const float referenceUiScale = 1100f, ratio = 700f;
            // Example: if raw were 2 and a 1100-wide screen made the width term 1, then v is 1 and
            // _fontMul is 2, so sizes multiplied by _fontMul grow back toward raw, up to the 2.5
            // cap, while the layout stays at 1.
            var v = Mathf.Min(new[] { raw, sw / referenceUiScale, sh / ratio });
            // How much of the applied scale the screen-fit step removed.
            _fontMul = Mathf.Clamp(raw / v, 1f, 2.5f);
            // The settings are read every frame, and a change to either flushes the fit
            // cache, so it takes effect live.
            bool fit = Plugin.Cfg.FitTextToBoxes.Value;
            var grow = Plugin.Cfg.MaxTextGrow.Value;

            // The tolerances stop float jitter from flushing the fit cache every frame. Only a
            // real change to the scale, either setting or _fontMul records the new values and
            // clears the cache.
            if (Mathf.Abs(v - _lastUiScale) > 0.001f || fit != _lastFit ||
                Mathf.Abs(grow - _lastGrow) > 0.001f || Mathf.Abs(_fontMul - _lastFontMul) > 0.01f)
            {
                _lastUiScale = v; _lastFit = fit; _lastGrow = grow; _lastFontMul = _fontMul;
                ClearFitCache();
            }
            return v;
        }

        private void OnApplicationFocus(bool focused)
        {
            // _held is emptied whenever the window loses focus, so nothing recorded in it carries
            // across.
            if (!focused) _held.Clear();
        }

        /// <summary>
        /// Draws the HUD layers in a fixed back-to-front order, each in its own try, so a throwing
        /// layer is logged and the rest still draw. HudTrace.Section is set to each layer's name
        /// before its call.
        /// </summary>
        private void DrawHud(float vw, float vh)
        {
            // Everything here runs on the Repaint pass only - layout and repaint run the
            // immediate-mode code twice per frame.
            if (Event.current.type != EventType.Repaint) return;
            float now = Time.unscaledTime;
            if (!HudVisible(now)) { ClassBlockDiag("not drawn: no local player for a while"); ContractsDiag(false, "HUD hidden (no local player)", Rect.zero, null); return; }

            bool down = LocalDown();
            // While downed only a reduced set draws, so nothing crowds the death text.
            if (down)
            {
                // While downed, the rebuild flag follows a fixed 0.3-second cadence and ignores
                // _hudForce and HudHold. Only the death line, RPG HUD, call-outs, banner and team
                // panel draw.
                _hudRebuild = now >= _nextHudBuild;
                if (_hudRebuild) _nextHudBuild = now + 0.3f;
                HudTrace.Section = "death";
                try { DrawDownLine(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
                HudTrace.Section = "rpg hud";
                try { DrawRpgHud(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
                HudTrace.Section = "world marks";
                // The same key gates the group in Guard.On and is handed to Guard.Fail on an
                // exception.
                if (Guard.On("team hud"))
                    try { DrawCallOuts(vw, vh); DrawBanner(vw, vh); }
                    catch (Exception e) { Guard.Fail("team hud", e); }
                HudTrace.Section = "team panel";
                try { DrawTeamPanel(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
                return;
            }

            // World-space first - names should sit behind the card.
            var mark0 = Perf.Start();
            HudTrace.Section = "nameplates";
            try { DrawNameplates(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            Perf.Stop(Perf.Section.GuiNameplates, mark0);

            // Text is rebuilt at most every 0.15 seconds, or every 0.3 with ReducedEffects, and
            // not while HudHold holds it; _hudForce overrides both the timer and the hold.
            _hudRebuild = _hudForce || (now >= _nextHudBuild && !HudHold(now));
            if (_hudRebuild) _nextHudBuild = now + (Plugin.Cfg.ReducedEffects.Value ? 0.3f : 0.15f);

            PrewarmHudFont();

            HudTrace.Section = "card";
            var markC = Perf.Start();
            try
            {
                // lines is the drawn list and _hudLeftNext a scratch list. Building into the
                // scratch list means a rebuild that yields no lines leaves the previous text on
                // screen unless the rebuild was forced.
                var lines = _hudLeft;
                if (_hudRebuild)
                {
                    BuildHudLines(_hudLeftNext);
                    if (_hudLeftNext.Count > 0 || _hudForce)
                    {
                        // Copy only when the text actually changed, so the draw list keeps
                        // its capacity.
                        if (!SameLines(_hudLeftNext, lines))
                        {
                            lines.Clear();
                            lines.AddRange(_hudLeftNext);
                        }
                    }
                    _hudForce = false; TraceHud(lines);
                }

                // In the lobby menu the card is cleared instead of drawn.
                if (Game.InLobbyMenu())
                {
                    // _hudTopY = -1 marks the card top as unknown, which LateUpdate passes on as
                    // no HUD edge.
                    _hc.Clear(); _hudTopY = -1f;
                }
                else
                {
                    if (_hudRebuild || (_hc.Name == "" && _hc.Message == "")) BuildHudCard();
                    // Requested before DrawHudCard, so the font texture already holds every
                    // character at its fitted size.
                    RequestBlockGlyphs(lines);
                    DrawHudCard(vw, vh);
                }
                // Reported on every pass, but ClassBlockDiag only logs when this text changes.
                ClassBlockDiag(lines.Count == 0 ? "not drawn: no lines yet" : $"drawn ({lines.Count} lines)");
            }
            catch (Exception e) { UiDiag.Error(e); ClassBlockDiag("not drawn: error (see above)"); }
            Perf.Stop(Perf.Section.GuiCard, markC);

            var markS = Perf.Start();
            HudTrace.Section = "scan markers";
            try { DrawScanMarkers(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            Perf.Stop(Perf.Section.GuiScan, markS);

            var markH = Perf.Start();
            HudTrace.Section = "team health";
            try { DrawTeamHealth(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            Perf.Stop(Perf.Section.GuiTeamHealth, markH);

            var markW = Perf.Start();
            HudTrace.Section = "third wave";
            try { DrawThirdWaveHud(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            Perf.Stop(Perf.Section.GuiThirdWave, markW);
            HudTrace.Section = "cart charger";
            try { DrawCartCharger(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            HudTrace.Section = "research prompts";
            try { DrawResearchPrompts(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            // The three research HUDs, drawn only while research is on.
            HudTrace.Section = "research hud";
            // The three share one try, so an exception in the first skips the other two for that
            // frame.
            try { if (Research.On) { DrawResearchHudE(vw, vh); DrawResearchHudX(vw, vh); DrawResearchHudC(vw, vh); } }
            catch (Exception e) { UiDiag.Error(e); }

            var markE = Perf.Start();
            HudTrace.Section = "elements";
            // DrawElementHeld is skipped for the frame if DrawElementIcons throws.
            try { DrawElementIcons(vw, vh); DrawElementHeld(vw, vh); }
            catch (Exception e) { UiDiag.Error(e); }
            Perf.Stop(Perf.Section.GuiElements, markE);

            HudTrace.Section = "rpg hud";
            try { DrawRpgHud(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
            HudTrace.Section = "cart debug";
            if (Plugin.Cfg.CartDebugDraw.Value) try { DrawCartDebug(vw); } catch (Exception e) { UiDiag.Error(e); }
            HudTrace.Section = "world marks";
            var markWd = Perf.Start();
            if (Guard.On("team hud"))
                try
                {
                    DrawSynergyLines(vw, vh);
                    DrawCallOuts(vw, vh);
                    DrawWorldMarks(vw, vh);
                    DrawBossMarkers(vw, vh);
                    DrawBanner(vw, vh);
                }
                catch (Exception e) { Guard.Fail("team hud", e); }
            Perf.Stop(Perf.Section.GuiWorld, markWd);
            HudTrace.Section = "bet marks";
            try { DrawBetMarks(); } catch (Exception e) { UiDiag.Error(e); }
            HudTrace.Section = "team panel";
            try { DrawTeamPanel(vw, vh); } catch (Exception e) { UiDiag.Error(e); }
        }
        /// <summary>
        /// Preloads every HUD line into a dynamic font's texture. _diagFontRebuilds is compared
        /// before and after each pass; if it moved, the texture was rebuilt mid-load, so the lines
        /// are requested once more and the event is counted for ClassBlockDiag. At most two passes
        /// run.
        /// </summary>
        private void RequestBlockGlyphs(List<(string, Color)> lines)
        {
            if (_font == null || !_font.dynamic) return;
            // The size and style the card draws its lines with.
            var rect = new Rect(0f, 0f, 420f * _fontMul, 26f * _fontMul);
            // Loaded a second time if the first load rebuilt the font texture.
            for (int pass = 0; pass < 2; pass++)
            {
                int grew = _diagFontRebuilds;
                foreach (var item in lines)
                {
                    // FitStyle gives the size and style the line will be drawn at, so the request
                    // matches the glyphs the card uses.
                    var s = FitStyle(_hud, item.Item1, rect);
                    _font.RequestCharactersInTexture(item.Item1, s.fontSize, s.fontStyle);
                }
                if (_diagFontRebuilds == grew) return;
                _classBlockRebuilds++;
            }
        }
        /// <summary>
        /// Logs only while HudDiag is on. A pending rebuild count is logged and reset on any call,
        /// but the state line is written only when it differs from the last, so a steady state logs
        /// once.
        /// </summary>
        private void ClassBlockDiag(string state)
        {
            if (!HudDiag) return;
            if (_classBlockRebuilds > 0)
            {
                Plugin.Log.LogInfo(string.Format("[hud class block] frame {0}: the font texture rebuilt while its text was being loaded ({1}x) - loaded again before drawing",
                    Time.frameCount, _classBlockRebuilds));
                _classBlockRebuilds = 0;
            }
            if (state == _classBlockDiag) return; // logs transitions, not every frame
            _classBlockDiag = state;
            Plugin.Log.LogInfo(string.Format("[hud class block] frame {0}: {1} (menu open {2}, ShowHud {3}, run ready {4}, class {5}, in level {6})",
                Time.frameCount, state, _menuOpen, Plugin.Cfg.ShowHud.Value, RunReady, Current?.id ?? "none", Game.InLevel()));
        }
        private void BuildHudLines(List<(string, Color)> lines)
        {
            lines.Clear();
            // Until the run is ready only the loading line shows. With no class or progress, a
            // prompt appears only while the game's class pick is open, and otherwise the list
            // stays empty.
            if (!RunReady) { lines.Add(("Loading your progress...", Accent)); }
            else if (Current == null || CurrentProgress == null)
            {
                // Offer to pick a class from the main game menu instead of making the
                // player find the mod menu first.
                if (Game.ClassPickOpen())
                    lines.Add((Pad.Connected ? "Choose your class - " + MenuPrompt : "Choose your class - press " + MenuPrompt, Color.white));
            }
            else
            {
                var p = CurrentProgress;
                int pts = Leveling.AvailablePoints(p);
                // The header always comes first, in the class colour. Example: level 4 with 2
                // points gives the class name followed by "  LV 4   (2 PTS)" after the capitals
                // pass.
                lines.Add((Current.name + "  Lv " + p.level + (pts > 0 ? "   (" + pts + " pts)" : ""), ParseColor(Current.color)));
                // Gated and guarded apart from the header, so a failure here still leaves the
                // header line.
                if (Guard.On("HUD class lines"))
                    try
                    {
                        BuildClassLines(lines);
                        string uns = UnspentText();
                        // Goes to index 2, after the header and ability line; with only the header
                        // present it lands at index 1. An empty string adds nothing.
                        if (uns != "") lines.Insert(Mathf.Min(2, lines.Count), (uns, new Color(1f, 0.82f, 0.35f)));
                    }
                    catch (Exception e) { Guard.Fail("HUD class lines", e); }
            }
            // The HUD shows its lines in capitals.
            for (int i = 0; i < lines.Count; i++)
                lines[i] = (lines[i].Item1.ToUpperInvariant(), lines[i].Item2);
        }
        /// <summary>
        /// Appends the ability line, the enemy-sense line, signature lines and one line per scan
        /// hit, in that order.
        /// </summary>
        private void BuildClassLines(List<(string, Color)> lines)
        {
            string abilityState;
            // An active buff outranks a cooldown, which outranks READY; outside a level a ready
            // ability shows "levels only".
            if (BuffRemaining > 0f) abilityState = $"ACTIVE {BuffRemaining:0.0}s";
            else if (CooldownRemaining > 0f) abilityState = $"{CooldownRemaining:0}s";
            else abilityState = Game.InLevel() ? "READY" : "levels only";
            if (MaxCharges > 1)
            {
                abilityState += $"  x{Charges}/{MaxCharges}";
                // The recharge timer shows only while some but not all charges remain and
                // _cooldownEnd is set. Example: 1 of 3 charges with _cooldownEnd 4.2 seconds past
                // Time.time appends "  x1/3 (+1 in 4s)".
                if (Charges < MaxCharges && Charges > 0 && _cooldownEnd > 0f)
                    abilityState += $" (+1 in {Mathf.Max(0f, _cooldownEnd - Time.time):0}s)";
            }
            abilityState += AbilityLimitText();
            // The line greys whenever a cooldown runs, even while charges remain.
            lines.Add(("[" + AbilityPrompt + "] " + ActiveName() + ": " + abilityState, CooldownRemaining > 0f ? Color.gray : Color.white));
            // Shown only in a level with a positive EnemySense stat. The stat doubles as the
            // radius in the empty message, and the count picks "enemy" or "enemies".
            if (_stats[Stat.EnemySense] > 0f && Game.InLevel())
                lines.Add((_senseCount == 0 ? $"No enemies within {_stats[Stat.EnemySense]:0}m" :
                    $"! {_senseCount} enem{(_senseCount == 1 ? "y" : "ies")} nearby - closest {_senseNearest:0}m",
                    _senseCount == 0 ? new Color(0.6f, 0.8f, 0.6f) : new Color(1f, 0.45f, 0.35f)));
            SignatureHudLines(lines);
            // One line per scan hit: its value, distance and direction.
            foreach (var (sPos, sValue, sDist) in _scanHits)
            {
                // Example: a hit worth 12500 at 18.4 m straight ahead reads "$12,500  18m ahead";
                // N0 groups digits by the current culture.
                lines.Add(($"${sValue:N0}  {sDist:0}m {Direction(sPos)}", new Color(1f, 0.85f, 0.4f)));
            }
        }
        /// <summary>
        /// Names the flat direction from the main camera to target in eight 45-degree sectors,
        /// adding (above) or (below) past a 2.5-unit height gap. Returns "" with no main camera,
        /// and "here" when the flattened distance squared is under 0.5.
        /// </summary>
        private static string Direction(Vector3 target)
        {
            var cam = Camera.main; if (cam == null) return "";
            var toIt = target - cam.transform.position;
            string vert = toIt.y > 2.5f ? " (above)" : toIt.y < -2.5f ? " (below)" : "";
            var fwd = cam.transform.forward;
            fwd.y = 0f; toIt.y = 0f;
            if (toIt.sqrMagnitude < 0.5f) return "here" + vert;
            float angle = Vector3.SignedAngle(fwd, toIt, Vector3.up); // -180..180, 0 = where you face
            string[] sides = { "ahead", "ahead-right", "right", "behind-right", "behind", "behind-left", "left", "ahead-left" };
            // Adding 360 and taking % 360 maps the signed angle to 0..360, and % 8 folds a rounded
            // 8 back to 0. Example: -10 gives 350 / 45 = 7.78, which rounds to 8 and becomes 0,
            // "ahead"; -90 gives 270 / 45 = 6, "left".
            int idx = Mathf.RoundToInt(((angle + 360f) % 360f) / 45f) % 8;
            return sides[idx] + vert;
        }
        /// <summary>
        /// Removes expired toasts, then draws the rest in list order from the top. Inside the menu
        /// the stack sits above the prompt strip; in play it starts at y = 90 and grows down.
        /// </summary>
        private void DrawToasts(float vw)
        {
            if (_toasts.Count == 0 || (Event.current.type != EventType.Repaint)) return;
            var now = Time.unscaledTime;
            // Lifetimes run in unscaled time: a toast is a UI acknowledgement, not world time.
            for (int i = _toasts.Count - 1; i >= 0; i--) if (_toasts[i].Item3 < now) _toasts.RemoveAt(i);
            float h = 34f * _fontMul;
            // The stack top is placed so its last row ends 8 pixels above the prompt strip; each
            // row takes h plus a 4-pixel gap.
            float y = _menuOpen ? _menuWin.yMax - _promptStripH - 8f - _toasts.Count * (h + 4f) : 90f;
            foreach (var (text, color, expireAt, born) in _toasts)
            {
                // Example: 0.25 seconds before expiry a toast draws at alpha 0.5, and with more
                // than 0.5 seconds left it is fully opaque.
                float a = Mathf.Clamp01((expireAt - now) / 0.5f); // fade out over the last 0.5s
                // Inside the open menu toasts are boxed so they read over the dimmed screen;
                // in play they are drawn as bare text.
                if (_menuOpen)
                {
                    // A new toast starts 10 pixels low and settles over 0.15 seconds. The pop is
                    // subtracted again after drawing, so only this toast moves; ReducedMotion
                    // turns it off.
                    float pop = ReducedMotion ? 0f : (1f - Mathf.Clamp01((now - born) / 0.15f)) * 10f;
                    y += pop; // new toasts pop in and settle
                    _measure.text = text;
                    // The box fits the text plus 40 pixels of padding, capped at the menu width
                    // minus 40.
                    float w = Mathf.Min(_menuWin.width - 40f, _toast.CalcSize(_measure).x + 40f);
                    var box = new Rect(_menuWin.center.x - w / 2f, y, w, h);
                    // Backed with the current theme's panel colour.
                    var toastBg = ClassTheme.Cur.Panel;
                    toastBg.a = a;
                    Fill(box, toastBg);
                    Border(box, new Color(Accent.r, Accent.g, Accent.b, a), 2f);
                    ShadowLabel(box, text, _toast, new Color(color.r, color.g, color.b, a), 2f);
                    y += h + 4f - pop;
                }
                else { ShadowLabel(new Rect(0f, y, vw, h), text, _toast, new Color(color.r, color.g, color.b, a), 3f); y += h; }
            }
        }
        #region Menu
        private void DrawMenu(float vw, float vh)
        {
            // The window is at most 1480 by 820, centred, with 20 pixels of margin each side on
            // smaller views. Example: a 1280x720 view gives a 1240x680 window at (20, 20).
            float w = Mathf.Min(1480f, vw - 40f);
            float h = Mathf.Min(820f, vh - 40f);
            var win = new Rect((vw - w) / 2f, (vh - h) / 2f, w, h);
            var pal = ClassTheme.Cur;
            // Full-screen dimmer gives the menu presence - frames the window without
            // hiding the game behind it.
            Fill(new Rect(0, 0, vw, vh), pal.Bg);
            // Panel is a notch above the screen tone, and the thin top strip carries the
            // accent.
            Fill(win, Color.Lerp(pal.Bg, pal.Panel, 0.35f));
            Fill(new Rect(win.x, win.y, win.width, 3f), Accent);
            Border(win, pal.Line, 1f);

            // Content stops above the prompt strip.
            _contentBottom = win.yMax - PromptStripHeight(win) - 10f;

            // While a dialog is open the menu beneath takes no input.
            GUI.enabled = !_dialogOpen;

            // Stored for this frame's drawing; DrawToasts also reads it to place its boxes.
            _menuWin = win;
            DrawNavBars(win);

            // An out-of-range tab falls back to the first, so TabNames[_tab] stays in range.
            if (_tab >= TabNames.Length) _tab = 0;
            // Lay the regions out for the current tab before drawing.
            LayoutTemplate(win, TabNames[_tab]);

            // The context strip.
            ProbeRegion("Context bar", _rCtx);
            DrawContextBar(_rCtx);

            // Spans the window inside its 1-pixel border, from the main region's top down to
            // _contentBottom.
            var scrollableArea = new Rect(win.x + 1f, _rMain.y, win.width - 2f, _contentBottom - _rMain.y);

            // The finally still draws the tab transition when a content region throws, and the
            // exception propagates afterwards.
            try
            {
                // With the template on, _tip is cleared each frame and the detail panel, action
                // bar and class tip draw too; otherwise the content draws alone.
                if (_tplOn) _tip = default;
                bool reachable = _tplOn;
                ProbeRegion(reachable ? "Content" : "Content (wide)", _rContent);
                DrawMenuContent(win, w, h);
                if (reachable) { ProbeRegion("Detail panel", _rDetail); DrawDetailPanel(_rDetail); }
                if (reachable) { ProbeRegion("Action bar", _rActions); DrawActionBar(_rActions); }
                if (reachable) { ProbeRegion(string.Empty, default); DrawClassTip(_menuWin); }
                ProbeRegion(string.Empty, default);
            }
            finally
            {
                // The switch tween, clipped to the content panel.
                DrawTabTransition(scrollableArea);
            }
        }
        #endregion
    }
}
