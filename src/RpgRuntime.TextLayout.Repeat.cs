/*
 * Draws the always-on bottom-left HUD card and provides the text-measurement and layout helpers
 * that other IMGUI drawing calls use. DrawHudCard acts only on repaint events. It rebuilds the
 * card layout only when the content signature, font multiplier or compact mode changes, and lifts
 * the card above other canvas UI that AvoidCornerUi finds. It then animates the card's height and
 * hands off to DrawCardAt inside an optionally scaled GUI matrix. NoteHudSize records the style
 * sizes and extra characters the HUD uses, and PrewarmHudFont requests them in the dynamic font
 * atlas. LineH, TextW, FitLines and DigitShape cache their results in dictionaries that are
 * cleared wholesale once they pass a size limit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>Always-on HUD card at the bottom-left corner, drawn on repaint only.</summary>
        private void DrawHudCard(float vw, float vh)
        {
            // Every other event type returns here, so the level-flash, lift and height-animation
            // state advances only on drawn frames.
            if (Event.current.type != EventType.Repaint) return;
            HcData d = _hc;
            // An empty card sets _hudTopY to -1 and resets _hcShownH to -1, so the next card that
            // appears snaps to its full height (see below) instead of growing from a stale value.
            if (d.Message == "" && d.Name == "") { _hudTopY = -1f; _hcShownH = -1f; return; }
            float now = Time.unscaledTime;
            // Layout is considered only when a rebuild is flagged or no layout exists yet. Even
            // then, HcLayout runs only if the signature, the font multiplier (by more than 0.01)
            // or the compact flag actually differs. NoteRows then stamps fade-in times for the
            // rows that have just appeared.
            if (_hudRebuild || _hcLayoutMul < 0f)
            {
                string sig = HcSignature();
                if (sig != _hcSig || Mathf.Abs(_hcLayoutMul - _fontMul) > 0.01f
                    || _hcLayoutCompact != HcCompact)
                { _hcSig = sig; _hcLayoutMul = _fontMul; _hcLayoutCompact = HcCompact; HcLayout(vw); NoteRows(now); }
            }
            // A class switch rebases the remembered level, so a different class's level is not
            // read as a level-up.
            if (d.ClassId != _hcLastClass) { _hcLastClass = d.ClassId; _hcLastLevel = d.LevelNum; }
            // A level above the last one seen starts a 0.9 s flash, e.g. 4 to 5 at now=10 flashes
            // until 10.9. A negative _hcLastLevel suppresses the flash.
            if (d.LevelNum > _hcLastLevel && _hcLastLevel >= 0) _hcLevelFlashUntil = now + 0.9f;
            _hcLastLevel = d.LevelNum;
            AvoidCornerUi(now, vh);
            bool reduced = ReducedMotion;
            // The height snaps on first show or under reduced motion. Otherwise it moves toward
            // the target at max(60, 10×gap) px/s, with the time step capped at 0.1 s. For example,
            // from 100 toward 160 the speed is 600, so a 0.016 s frame moves it 9.6 px.
            if (_hcShownH < 0f || reduced) { _hcShownH = _hcH; }
            else _hcShownH = Mathf.MoveTowards(_hcShownH, _hcH, Mathf.Max(60f, Mathf.Abs(_hcH - _hcShownH) * 10f) * Mathf.Min(0.1f, Time.unscaledDeltaTime));
            Vector2 box = HcAnchor(vh);
            // The user scale is clamped to [1, 1.6] and applied around the card's bottom-left
            // anchor multiplied by _lastUiScale. This keeps that corner fixed while the card grows
            // up and to the right.
            float g = Mathf.Clamp(Plugin.Cfg.HudScale.Value, 1f, 1.6f);
            Matrix4x4 prev = GUI.matrix;
            if (g > 1.001f) GUIUtility.ScaleAroundPivot(new Vector2(g, g), new Vector2(box.x * _lastUiScale, box.y * _lastUiScale));
            // The card extends upward from the anchor. _hudTopY publishes its scaled top edge plus
            // an 8 px margin.
            float x0 = box.x, y0 = box.y - _hcShownH;
            _hcLeftX = box.x; _hudTopY = box.y - (_hcShownH + 8f) * g;
            // The finally block restores the previous GUI.matrix even if drawing throws, so later
            // IMGUI calls are not left scaled.
            try { DrawCardAt(x0, y0, now, reduced); }
            finally { GUI.matrix = prev; }
        }

        private void NoteRows(float now)
        {
            HcData d = _hc;
            // Row slots are 0 for chips, 1 for the identity row (message or name), 2 and 3 both
            // following the name, and 4 for the extra lines. The since-time resets only on an
            // off-to-on change, so a rebuild with the same rows does not replay their fade.
            bool[] want = { d.Chips.Count > 0, d.Message != "" || d.Name != "", d.Name != "", d.Name != "", d.Lines.Count > 0 };
            for (int r = 0; r < want.Length; r++)
            {
                if (want[r] && !_hcRowOn[r]) _hcRowSince[r] = now;
                _hcRowOn[r] = want[r];
            }
        }

        /// <summary>
        /// Fade-in alpha rises linearly over 0.18 s from the row's start time, e.g. 0.09 s after
        /// appearing it is 0.5. Reduced motion forces 1.
        /// </summary>
        private float RowAlpha(int row, float now)
            => ReducedMotion ? 1f : Mathf.Clamp01((now - _hcRowSince[row]) / 0.18f);

        private void DrawCardAt(float x0, float y0, float now, bool reduced)
        {
            HcData d = _hc;
            var frame = new Rect(x0, y0, _hcW, _hcShownH);
            // An opacity at or below 0.01 skips the background fill entirely.
            float op = Mathf.Clamp01(Plugin.Cfg.HudBackgroundOpacity.Value);
            if (op > 0.01f) Fill(frame, new Color(HcBg.r, HcBg.g, HcBg.b, op));
            // The edge is gold when GoldFrame is set, otherwise the class color (stronger when a
            // name exists). A nameless card then takes the accent color regardless, even over
            // gold.
            Color edge = GoldFrame ? new Color(1f, 0.8f, 0.3f, 0.9f) : new Color(d.Col.r, d.Col.g, d.Col.b, d.Name != "" ? 0.85f : 0.4f);
            if (d.Name == "") edge = new Color(Accent.r, Accent.g, Accent.b, 0.6f);
            // The level-up flash decays from 1 to 0 across its 0.9 s window. It lerps the edge up
            // to 80% toward white and thickens the border by up to 1 px.
            float flash = reduced ? 0f : Mathf.Clamp01((_hcLevelFlashUntil - now) / 0.9f);
            if (flash > 0f) edge = Color.Lerp(edge, Color.white, flash * 0.8f);
            Border(frame, edge, flash > 0f ? 2f + flash : 2f);

            // BeginClip makes the frame's top-left the origin for the cached row rects. The
            // finally block guarantees EndClip, including on the message early return.
            GUI.BeginClip(frame);
            try
            {
                // A message replaces every other row; returning here still runs the finally block.
                if (d.Message != "") { ShadowLabel(_hcIdR, d.Message, _hud, d.MessageCol, 2f); return; }
                Color keep = GUI.color;

                // Chips row; run-earned ones show a diamond marker.
                if (_hcChipRects.Count > 0)
                {
                    float ca = RowAlpha(0, now);
                    // The loop is bounded by both the layout rects and the data chips, so a count
                    // mismatch between them cannot index past either list.
                    for (int i = 0; i < _hcChipRects.Count && i < d.Chips.Count; i++)
                    {
                        var (text, c) = d.Chips[i];
                        Rect rr = _hcChipRects[i];
                        Fill(rr, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 0.85f * ca));
                        Border(rr, new Color(c.r, c.g, c.b, 0.8f * ca), 1f);
                        // Only the first RunChips chips get the diamond marker, which is 6 px
                        // times the font multiplier and tinted in the chip color. The plain white
                        // texture is used when the diamond texture is null, and the label rect
                        // then shifts right by HcIconW.
                        if (i < d.RunChips)
                        {
                            float ds = 6f * _fontMul;
                            var dr = new Rect(rr.x + 5f * _fontMul, rr.center.y - ds / 2f, ds, ds);
                            EnsureScanTextures();
                            Color k = GUI.color; GUI.color = new Color(c.r, c.g, c.b, ca);
                            if (_texDiamond != null) GUI.DrawTexture(dr, _texDiamond); else GUI.DrawTexture(dr, _texWhite);
                            GUI.color = k;
                            rr = new Rect(rr.x + HcIconW, rr.y, rr.width - HcIconW, rr.height);
                        }
                        ShadowLabel(rr, text, _smallCenter, new Color(c.r, c.g, c.b, ca), 1f);
                    }
                }

                // Identity row: badge, name, level, then the scrap column on the right.
                Rect id = _hcIdR;
                // The badge is a square no taller than the row and at most 22 px scaled, centered
                // vertically.
                float bd = Mathf.Min(id.height, 22f * _fontMul);
                var badge = new Rect(id.x, id.y + (id.height - bd) / 2f, bd, bd);
                Fill(badge, new Color(d.Col.r, d.Col.g, d.Col.b, 0.9f));
                Border(badge, new Color(0f, 0f, 0f, 0.5f), 1f);
                ShadowLabel(badge, d.Initial, _smallCenter, ClassTheme.Readable(Color.white, d.Col, 4.5f), 1f);
                float nameX = badge.xMax + 8f * _fontMul;
                // cur reserves the scrap column: the text width plus 22 px scaled for the icon and
                // gap. The name is capped so 60 px scaled remain for the level, e.g. xMax 300, cur
                // 60 and nameX 40 give at most 140 at multiplier 1.
                float cur = TextW(d.Scrap, _smallLine) + 22f * _fontMul;
                float nameW = Mathf.Min(TextW(d.Name, _hud), id.xMax - cur - nameX - 60f * _fontMul);
                ShadowLabel(new Rect(nameX, id.y, nameW, id.height), d.Name, _hud, d.ColText, 2f);
                float lvW = TextW(d.Level, _smallLine);
                ShadowLabel(new Rect(nameX + nameW + 8f * _fontMul, id.y + (id.height - LineH(_smallLine)) / 2f + 1f, lvW + 4f, LineH(_smallLine)), d.Level, _smallLine, TextMain, 2f);
                // The currency icon sits at the start of the reserved column, and the scrap text
                // begins 6 px scaled after it.
                float icon = MinTextPx * _fontMul;
                var iconR = new Rect(id.xMax - cur, id.y + (id.height - icon) / 2f, icon, icon);
                var scrapR = new Rect(id.xMax - cur + icon + 6f * _fontMul, id.y, cur - icon - 6f * _fontMul, id.height);
                CurrencyBadge(iconR); ShadowLabel(scrapR, d.Scrap, _smallLine, Scrap.Color, 2f);

                // Thin XP bar in the class color.
                Rect xr = _hcXpR;
                // The XP pulse decays over 0.6 s. The fill brightens by the larger of half the
                // pulse and the level flash, and its width is d.Xp times the bar width.
                float pulse = reduced ? 0f : Mathf.Clamp01((_xpPulseUntil - now) / 0.6f);
                Fill(xr, new Color(0f, 0f, 0f, 0.55f));
                Color fill = Color.Lerp(d.Col, Color.white, Mathf.Max(pulse * 0.5f, flash));
                Fill(new Rect(xr.x, xr.y, xr.width * d.Xp, xr.height), fill);
                Border(xr, new Color(1f, 1f, 1f, 0.12f), 1f);

                // Ability row: ring, key, name and status.
                Rect ab = _hcAbR;
                float lineH = LineH(_smallLine);
                float ringD = ab.height;
                var ringR = new Rect(ab.x, ab.y, ringD, ringD);
                DrawAbilityRing(ringR, d, reduced, now);
                // The code treats AbMode 0 and 2 as the two modes that draw the ability name in
                // the main text color.
                bool ready = d.AbMode == 0, active = d.AbMode == 2;
                // State and Extra are joined with two spaces only when both are non-empty, e.g.
                // "Cooldown" and "x2" give "Cooldown  x2". The status width is capped at half the
                // row.
                string right = (d.State + (d.Extra != "" ? (d.State != "" ? "  " : "") + d.Extra : "")).Trim();
                float statusW = right == "" ? 0f : Mathf.Min(ab.width * 0.5f, TextW(right, _smallRight) + 4f);
                float textY = ab.y + (ab.height - lineH) / 2f;
                // The key box is at least one line height plus 6 wide and at most 35% of the row
                // width.
                float keyW = Mathf.Min(Mathf.Max(lineH + 6f, TextW(d.Key, _smallCenter) + PromptGapTight * _fontMul), ab.width * 0.35f);
                var keyR = new Rect(ringR.xMax + 6f * _fontMul, ab.y + (ab.height - (lineH + 4f)) / 2f, keyW, lineH + 4f);
                Fill(keyR, new Color(0f, 0f, 0f, 0.6f));
                Border(keyR, d.Locked ? new Color(0.5f, 0.52f, 0.56f, 0.8f) : new Color(d.ColText.r, d.ColText.g, d.ColText.b, 0.85f), 1f);
                ShadowLabel(new Rect(keyR.x, keyR.y + 2f, keyR.width, lineH), d.Key, _smallCenter, d.Locked ? HcDim : TextMain, 1f);
                float ncx = keyR.xMax + 6f * _fontMul;
                // The ability name is dropped in compact mode or when 20 px or less would remain
                // for it.
                if (!HcCompact && ab.xMax - statusW - ncx - 6f > 20f)
                    ShadowLabel(new Rect(ncx, textY, ab.xMax - statusW - ncx - 6f, lineH), d.Ability, _smallLine, ready || active ? TextMain : HcDim, 2f);
                if (statusW > 0f)
                    ShadowLabel(new Rect(ab.xMax - statusW, textY, statusW, lineH), right, _smallRight, d.Locked ? HcDim : active ? new Color(0.55f, 0.95f, 0.6f) : TextMain, 2f);

                // Optional extra lines.
                if (_hcLineRects.Count > 0)
                {
                    // Extra lines share row 4's fade alpha, paired index by index with their rects
                    // up to the shorter list.
                    float la = RowAlpha(4, now);
                    for (int i = 0; i < _hcLineRects.Count && i < d.Lines.Count; i++)
                    { var (text, c) = d.Lines[i]; ShadowLabel(_hcLineRects[i], text, _smallLine, new Color(c.r, c.g, c.b, la), 1f); }
                }
                GUI.color = keep;
            }
            finally { GUI.EndClip(); }
        }

        /// <summary>Slide the card out of UI that occupies the bottom-left corner. Inputs: safe area
        /// and every active screen-space root canvas. Rect-transform math only. Lift grows instantly
        /// and only drops after 2s clear.</summary>
        private void AvoidCornerUi(float now, float vh)
        {
            // The canvas scan runs at most once a second; between scans the previous _hcLift stays
            // in effect.
            if (now < _hcNextAvoid) return;
            _hcNextAvoid = now + 1f;
            float sw = Screen.width, sh = Screen.height;
            // toScreen converts card units to screen pixels. It is floored at 0.01 because the
            // result is divided by it below.
            float toScreen = Mathf.Max(0.01f, _lastUiScale);
            float g = Mathf.Clamp(Plugin.Cfg.HudScale.Value, 1f, 1.6f);
            Rect sa = Screen.safeArea;
            // The watched corner region spans from the safe-area left edge to the card's scaled
            // width plus 18 px. Vertically it runs from 18 px above the safe-area bottom through
            // the card's scaled height.
            float wallX = Mathf.Max(0f, sa.x), reach = wallX + (18f + _hcW * g) * toScreen;
            float wallY = Mathf.Max(0f, sa.y) + 18f * toScreen, band = wallY + _hcH * g * toScreen;
            float need = 0f;
            try
            {
                foreach (var cv in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    // Only active, enabled root canvases in a screen-space mode are scanned;
                    // overlay canvases pass no camera.
                    if (cv == null || !cv.isActiveAndEnabled || !cv.isRootCanvas || cv.renderMode == RenderMode.WorldSpace) continue;
                    Camera cam = cv.renderMode == RenderMode.ScreenSpaceOverlay ? null : cv.worldCamera;
                    // The reused _hcRenderers list is refilled for each canvas, including only
                    // active children.
                    cv.GetComponentsInChildren(false, _hcRenderers);
                    foreach (var cr in _hcRenderers)
                    {
                        // Culled renderers and those with inherited alpha below 0.05 do not count
                        // as occupying the corner.
                        if (cr == null || cr.cull || cr.GetInheritedAlpha() < 0.05f) continue;
                        if (cr.transform is not RectTransform rt || !ScreenRect(rt, cam, sw, sh, out Rect rr)) continue;
                        // Elements under 2 px, or wider than 60% or taller than 50% of the screen,
                        // are ignored.
                        if (rr.width < 2f || rr.height < 2f || rr.width > sw * 0.6f || rr.height > sh * 0.5f) continue;
                        // An element counts only if it overlaps the corner horizontally, starts
                        // below 45% of screen height, and reaches above wallY. Its bottom must
                        // also sit within the band raised by the lift found so far, so stacked
                        // elements chain the lift upward.
                        if (rr.xMax < wallX || rr.xMin > reach || rr.yMin > sh * 0.45f || rr.yMax < wallY || rr.yMin > band + need * toScreen) continue;
                        // need is in card units: the element's reach above wallY divided by
                        // toScreen, plus 6. For example, yMax 118, wallY 18 and toScreen 2 give
                        // 56.
                        need = Mathf.Max(need, (rr.yMax - wallY) / toScreen + 6f);
                    }
                }
            }
            catch { return; }
            // The lift is capped at 35% of the view height.
            need = Mathf.Min(need, vh * 0.35f);
            // A higher need applies immediately. A lower one is ignored until 2 s have passed
            // since need last met or exceeded the lift, so a lift of 56 persists for at least 2 s
            // after the covering element disappears.
            if (need >= _hcLift) _hcLiftHighAt = now;
            else if (now - _hcLiftHighAt < 2f) need = _hcLift;
            // The move is logged only when diagnostics are on and the lift changes by more than
            // 0.5.
            if (MathF.Abs(need - _hcLift) > 0.5f && HudDiag) Plugin.Log.LogInfo($"[hud card] moved up {need:0} (other UI in the bottom-left corner)");
            _hcLift = need;
        }

        private static bool HudDiag => Plugin.Cfg.HudDiagnostics.Value;

        private void OnDestroy()
        {
            // Only the component that is currently Instance restores UI input, shuts down UiAudio
            // and clears Instance. The font hook is removed only if it was added.
            _instances--;
            if (Instance == this) { RestoreUiInput(); UiAudio.Shutdown(); }
            if (Instance == this) Instance = null;
            if (_fontHooked) Font.textureRebuilt -= OnFontTextureRebuilt;
        }

        // HUD-font atlas rebuild diagnostics
        private void OnFontTextureRebuilt(Font f)
        {
            // Only rebuilds of the HUD font count. Marking prewarm dirty makes the next
            // PrewarmHudFont request the full set again.
            if (f == null || f != _font) return;
            _diagFontRebuilds++;
            _prewarmDirty = true;
        }

        private void NoteHudSize(GUIStyle st) => NoteHudSize(st, null);

        /// <summary>Track every font size this frame's HUD draws, plus any characters from the text
        /// outside printable ASCII.</summary>
        private void NoteHudSize(GUIStyle st, string text)
        {
            // Sizes are recorded only while _inHud is set and only for positive font sizes; a new
            // (size, style) pair dirties the prewarm.
            if (!_inHud || st.fontSize <= 0) return;
            if (_hudSizes.Add((st.fontSize, st.fontStyle))) _prewarmDirty = true;
            // Character collection stops once more than 512 extra characters are held.
            if (text == null || _hudExtra.Count > 512) return;
            string s = text;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c <= '~' && c >= ' ') continue; // printable ASCII is not tracked here
                // Newlines and characters already in HudChars are not added.
                if (c != '\n' && HudChars.IndexOf(c) < 0 && _hudExtra.Add(c)) _prewarmDirty = true;
            }
        }

        /// <summary>Request every tracked HUD size and character in the font atlas so nothing
        /// rebuilds mid-frame. Triggers: first run, a font assignment, or a new size/character.</summary>
        private void PrewarmHudFont()
        {
            // The rebuild hook is attached once, on the first call.
            if (!_fontHooked) { Font.textureRebuilt += OnFontTextureRebuilt; _fontHooked = true; }
            if (_font != _prewarmedFont)
            {
                _prewarmedFont = _font; _prewarmDirty = true;
                // A new font clears the recorded sizes, because the requested sizes belong to the
                // old font's atlas.
                _hudSizes.Clear(); // sizes travel with the font object
            }
            // Requests are made only for a dynamic font once the styles exist. The dirty flag
            // clears only after these checks pass, so a skipped prewarm stays pending.
            if (!_prewarmDirty || _font == null || !_font.dynamic || !_stylesReady) return;
            _prewarmDirty = false;
            // The fixed base styles are always added, even if no HUD draw reported them yet.
            foreach (GUIStyle s in new[] { _hud, _smallRight, _toast, _h2Center, _small, _smallLine, _promptStyle, _tabStyle })
                if (s != null && s.fontSize > 0) _hudSizes.Add((s.fontSize, s.fontStyle));
            // The cached extra-character string is rebuilt only when its length no longer matches
            // the set's size.
            if (_hudExtra.Count != _hudExtraText.Length) _hudExtraText = new string(new List<char>(_hudExtra).ToArray());
            string set = HudChars + _hudExtraText;
            // Every recorded size and style pair requests the whole character set.
            foreach (var (size, fs) in _hudSizes) _font.RequestCharactersInTexture(set, size, fs);
        }

        /// <summary>The text with every digit 1-9 outside rich-text tags replaced by 0; cached.</summary>
        private string DigitShape(string text)
        {
            // Text with no digit from 1 to 9 is returned as-is and never cached.
            bool has = false;
            foreach (char c in text) if (c >= '1' && c <= '9') { has = true; break; }
            if (!has) return text;
            if (_digitShape.TryGetValue(text, out string hit)) return hit;
            _shapeSb.Clear(); bool tag = false;
            foreach (char c in text)
            {
                // Digits between '<' and '>' stay unchanged, e.g. "Lv 27 <size=14>" becomes "Lv 00
                // <size=14>".
                if (c == '<') tag = true; else if (c == '>') tag = false;
                _shapeSb.Append(!tag && c >= '1' && c <= '9' ? '0' : c);
            }
            string shaped = _shapeSb.ToString();
            // The whole cache is dropped once it exceeds 2000 entries.
            if (_digitShape.Count > 2000) _digitShape.Clear(); // level/HP/XP strings are unbounded
            _digitShape[text] = shaped;
            return shaped;
        }

        private bool _hudHideLogged;

        private bool HudVisible(float now)
        {
            // Having a local player always shows the HUD and re-arms the hide log.
            if (Game.LocalPlayer() != null) { _noPlayerSince = -1f; _hudHideLogged = false; return true; }
            if (_noPlayerSince < 0f) _noPlayerSince = now;
            // Without a player, the last HUD is kept for up to 3 s, and only if _hudLeft holds
            // entries.
            bool keep = now - _noPlayerSince < 3f && _hudLeft.Count > 0;
            // The hide is counted and logged once per absence, and only if first seen hidden
            // within 3.05 s of the player vanishing.
            if (!keep && !_hudHideLogged && now - _noPlayerSince < 3.05f) { _hudHideLogged = true; _diagHides++; if (HudDiag) Plugin.Log.LogInfo("[hud] hidden: no local player"); }
            return keep;
        }

        private bool HudHold(float now)
        {
            // No hold is needed when the run is ready and either a class is set or none was set
            // before. A run that loses its class therefore holds.
            if (RunReady && (Current != null || !_hudHadClass))
            {
                _hudBadSince = -1f; _hudHadClass = Current != null; return false;
            }
            if (_hudBadSince < 0f) { _hudBadSince = now; _diagHolds++; if (HudDiag) Plugin.Log.LogInfo($"[hud] holding the last HUD: run ready {RunReady} (store '{_store.RunKey}' vs run '{RunInfo.Key}'), class {Current?.id ?? "none"}"); }
            // The hold lasts at most 1.5 s from the start of the bad stretch, and only when a
            // previous HUD exists; it is logged once per stretch.
            return now - _hudBadSince < 1.5f && _hudLeft.Count > 0;
        }

        private void NoteRunReload(string why)
        {
            _diagReloads++;
            if (HudDiag) Plugin.Log.LogInfo($"[hud] run data reloaded ({why})");
        }

        private void TickHudDiagnostics()
        {
            if (!HudDiag) return;
            float now = Time.unscaledTime;
            if (now < _diagNext) return;
            // Counters are reported and reset every 10 s while diagnostics are on.
            _diagNext = now + 10f;
            // The theme change count is the ClassTheme.Version difference since the last report,
            // and 0 on the first report.
            int themeChanges = _diagThemeAt < 0 ? 0 : ClassTheme.Version - _diagThemeAt;
            _diagThemeAt = ClassTheme.Version;
            Plugin.Log.LogInfo($"[hud] last 10s: font texture rebuilds {_diagFontRebuilds}, HUD hidden {_diagHides}, held {_diagHolds}, " +
                $"run reloads {_diagReloads}, theme changes {themeChanges}, HUD sizes prewarmed {_hudSizes.Count}");
            _diagFontRebuilds = _diagHides = _diagHolds = _diagReloads = 0;
        }

        // Layout cache: measured line heights, text sizes and fitted styles, cleared together.
        private void ClearLayoutCache()
        { _layoutVersion++; _lineH.Clear(); _textHCache.Clear(); _textWCache.Clear(); _fitLines.Clear(); }

        private float LineH(GUIStyle s)
        {
            // Height is measured on "Ag", rounded up, and cached per style instance. The cache is
            // cleared past 400 entries.
            if (!_lineH.TryGetValue(s, out float v)) { _measure.text = "Ag"; v = Mathf.Ceil(s.CalcSize(_measure).y); if (_lineH.Count > 400) _lineH.Clear(); _lineH[s] = v; }
            return v;
        }
        private float HeaderH => LineH(_h2) + 6f;
        /// <summary>
        /// Buttons are never shorter than 36 px.
        /// </summary>
        private float BtnH => Mathf.Max(36f, LineH(_btn) + PadIn);
        private float GlyphRowH => Mathf.Max(S4, LineH(_tabStyle) + 6f);
        private float PendingBarH => BtnH + 8f + 4f;

        private float TextW(string text, GUIStyle s)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            var k = (s, text);
            if (!_textWCache.TryGetValue(k, out float v))
            { _measure.text = ScaleSizeTags(text); v = Mathf.Ceil(s.CalcSize(_measure).x); if (_textWCache.Count > 2000) _textWCache.Clear(); _textWCache[k] = v; }
            return v;
        }

        /// <summary>
        /// The width and height of the inset rect are clamped at zero, so a large inset on a small
        /// rect gives an empty rect rather than a negative one.
        /// </summary>
        private static Rect Inset(Rect r, float p = 12f) => new(r.x + p, r.y + p, Mathf.Max(0f, r.width - 2f * p), Mathf.Max(0f, r.height - 2f * p));

        /// <summary>How many lines of `s` fit in height `h`, and the (possibly grown or shrunk)
        /// style to draw them in. grow=true only where the box height ignores the text.</summary>
        private (GUIStyle style, float lh, int fit) FitLines(GUIStyle s, int lines, float h, bool grow)
        {
            // The cache key rounds h to a whole pixel, and growth also requires the FitTextToBoxes
            // setting.
            lines = Mathf.Max(1, lines);
            grow &= Plugin.Cfg.FitTextToBoxes.Value;
            var key = (s, lines, Mathf.RoundToInt(h), grow);
            if (_fitLines.TryGetValue(key, out var cached)) return cached;
            GUIStyle use = s;
            if (grow && LineH(s) * lines < h)
            {
                // The growth cap is fontSize times MaxTextGrow clamped to [1, 2]. Sizes are tried
                // from the cap downward, so the largest fitting size wins, e.g. 14 × 1.5 tries 21
                // down to 15.
                int cap = Mathf.RoundToInt(s.fontSize * Mathf.Clamp(Plugin.Cfg.MaxTextGrow.Value, 1f, 2f));
                for (int px = cap; px > s.fontSize; px--)
                { GUIStyle t = Sized(s, px); if (LineH(t) * lines <= h) { use = t; break; } }
            }
            else if (LineH(s) * lines > h)
            {
                // Shrink to whole lines, but never below the readability floor.
                int floorPx = Mathf.CeilToInt(MinReadablePx() / Mathf.Max(0.1f, _lastUiScale));
                // The shrink floor is max(9, readable px divided by UI scale), never above the
                // current size. Shrinking stops at the first fit, or at the floor even if the text
                // is still too tall.
                int minPx = Mathf.Min(s.fontSize, Mathf.Max(9, floorPx));
                for (int px = s.fontSize - 1; px >= minPx; px--)
                { use = Sized(s, px); if (LineH(use) * lines <= h) break; }
            }
            float lh = LineH(use);
            // Whole lines are counted with a 1 px tolerance and clamped to [0, lines], e.g. h 41
            // and lh 14 give floor(42/14) = 3.
            int fit = Mathf.Clamp(Mathf.FloorToInt((h + 1f) / lh), 0, lines);
            var result = (use, lh, fit);
            if (_fitLines.Count > 1000) _fitLines.Clear();
            _fitLines[key] = result;
            return result;
        }

        /// <summary>A section header: the title on the left and an optional note right of it on the
        /// same line, or below it when both do not fit. Returns the height the header occupies.</summary>
        private float SectionHeader(Rect r, string title, string note = null)
        {
            float h = HeaderH;
            ShadowLabel(new Rect(r.x, r.y, r.width, LineH(_h2) + 4f), title, _h2, Accent, 2f);
            if (string.IsNullOrEmpty(note)) return h;
            float titleW = TextW(title, _h2) + 16f;
            float noteW = TextW(note, _smallLine), noteH = LineH(_smallLine);
            // The note sits right of the title with a 16 px gap, bottom-aligned to the title line.
            // If it does not fit, it goes below and the returned height grows by noteH + 4.
            if (titleW + noteW <= r.width)
            { Label(new Rect(r.x + titleW, r.y + LineH(_h2) - noteH, r.width - titleW, noteH + 2f), note, _smallLine); return h; }
            Label(new Rect(r.x, r.y + h - 2f, r.width, noteH + 2f), note, _smallLine);
            return h + noteH + 4f;
        }

        private string ConfirmGlyph()
        {
            // Outside pad mode the prompt is the fixed "CLICK". Pad labels are used only when the
            // prompt device is the pad and it is connected; otherwise the keyboard key label is
            // used.
            if (!_padMode) return "CLICK";
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            return pad ? PadLabel(Plugin.Cfg.PadConfirmButton.Value, Pad.Kind) : KeyLabel(Plugin.Cfg.MenuConfirmKey.Value);
        }

        /// <summary>
        /// The height is a bold title, 4 px, and one small line, plus 8 px and a glyph row when a
        /// hint is shown.
        /// </summary>
        private float PlaceholderH(bool hint) => LineH(_bodyB) + 4f + LineH(_smallLine) + (hint ? 8f + GlyphRowH : 0f);

        private void Placeholder(Rect r, string icon, string title, string desc, string glyph = null, string hint = null, bool glyphEnabled = true)
        {
            Color col = TextMuted;
            // A hint needs both a glyph and text plus the full hinted height. A description needs
            // its own height; both allow 0.5 px of slack.
            bool showHint = !string.IsNullOrEmpty(glyph) && !string.IsNullOrEmpty(hint) && r.height >= PlaceholderH(true) - 0.5f;
            bool showDesc = !string.IsNullOrEmpty(desc) && r.height >= PlaceholderH(false) - 0.5f;
            if (!showDesc) desc = "";
            float blockH = showDesc ? PlaceholderH(showHint) : LineH(_bodyB);
            float hintW = showHint ? GlyphW(glyph) + 8f + TextW(hint, _promptStyle) : 0f;
            float blockW = Mathf.Max(TextW(title, _bodyB), Mathf.Max(TextW(desc, _smallLine), hintW));
            // The icon is 48 px times max(1, 0.8 × multiplier), capped at the text block height.
            float icn = Mathf.Min(48f * Mathf.Max(1f, _fontMul * 0.8f), blockH);
            // The stacked layout is used when the icon, an 8 px gap and the block fit vertically;
            // otherwise the compact side-by-side layout below is used.
            if (r.height >= icn + 8f + blockH)
            {
                float y = r.y + (r.height - (icn + 8f + blockH)) / 2f;
                DrawSlotIcon(new Rect(r.center.x - icn / 2f, y, icn, icn), icon, col);
                y += icn + 8f;
                ShadowLabel(new Rect(r.x, y, r.width, LineH(_bodyB)), title, _bodyCenterB, col, 1f);
                y += LineH(_bodyB) + 4f;
                if (showDesc) ShadowLabel(new Rect(r.x, y, r.width, LineH(_smallLine)), desc, _smallCenter, TextSecondary, 1f);
                y += LineH(_smallLine) + 8f;
                if (showHint) DrawHint(new Rect(r.center.x - hintW / 2f, y, hintW, GlyphRowH), glyph, hint!, glyphEnabled);
                return;
            }
            // Compact: icon beside the text block; the description gives way when it does not fit.
            float iconDia = Mathf.Min(icn, r.height);
            // The compact group is centered horizontally, and its width is capped at the rect.
            float w = Mathf.Min(r.width, iconDia + PadIn + blockW);
            float bx = r.x + (r.width - w) / 2f;
            float by = r.y + (r.height - blockH) / 2f;
            DrawSlotIcon(new Rect(bx, r.y + (r.height - iconDia) / 2f, iconDia, iconDia), icon, col);
            float tx = bx + iconDia + PadIn, tw = r.xMax - tx;
            // The description is dropped when even 70% of its width exceeds the space left beside
            // the icon.
            if (showDesc && TextW(desc, _smallLine) * 0.7f > tw) showDesc = false;
            ShadowLabel(new Rect(tx, by, tw, LineH(_bodyB)), title, _bodyB, col, 1f);
            by += LineH(_bodyB) + 4f;
            if (showDesc) ShadowLabel(new Rect(tx, by, tw, LineH(_smallLine)), desc, _smallLine, TextSecondary, 1f);
            by += LineH(_smallLine) + 8f;
            if (showHint) DrawHint(new Rect(tx, by, Mathf.Min(hintW, tw), GlyphRowH), glyph, hint!, glyphEnabled);
        }

        /// <summary>Centered, always wrapping; same color as the single-line style.</summary>
        private GUIStyle SmallCenterWrap
        {
            get
            {
                // The wrapping copy is recreated only when the _smallCenter instance changes. Its
                // text color is recopied on every call, so color changes follow the single-line
                // style.
                if (_smallCenterWrap == null || _smallCenterWrapFrom != _smallCenter)
                { _smallCenterWrap = new GUIStyle(_smallCenter) { wordWrap = true }; _smallCenterWrapFrom = _smallCenter; }
                _smallCenterWrap.normal.textColor = _smallCenter.normal.textColor;
                return _smallCenterWrap;
            }
        }

        /// <summary>Bordered, centered empty state: icon, title, description and an optional
        /// action button.</summary>
        private void EmptyState(Rect r, string icon, string title, string desc, string actLabel = "", Action act = null)
        {
            Box(r, false, false, true);
            Rect ir = Inset(r, PadIn);
            // The description wraps within at most 620 px times min(multiplier, 1.5).
            float ew = Mathf.Min(ir.width, 620f * Mathf.Min(_fontMul, 1.5f));
            float dH = desc != "" ? TextH(desc, SmallCenterWrap, ew) : 0f;
            float icn = Mathf.Min(48f * Mathf.Max(1f, _fontMul * 0.8f), ir.height * 0.3f);
            // The button block is reserved only when both a label and an action are given.
            float bh = (actLabel != "" && act != null ? BtnH + 16f : 0f);
            float total = icn + 8f + LineH(_bodyB) + 4f + dH + bh;
            // When the full block cannot fit, it falls back to Placeholder on the inset rect
            // without a hint or a button.
            if (total > ir.height) { Placeholder(ir, icon, title.ToUpperInvariant(), desc); return; }
            float y = ir.y + (ir.height - total) / 2f;
            DrawSlotIcon(new Rect(ir.center.x - icn / 2f, y, icn, icn), icon, TextMuted);
            y += icn + 8f;
            ShadowLabel(new Rect(ir.x, y, ir.width, LineH(_bodyB) + 2f), title.ToUpperInvariant(), _bodyCenterB, TextMain, 1f);
            y += LineH(_bodyB) + 4f;
            if (dH > 0f)
            {
                Label(new Rect(ir.center.x - ew / 2f, y, ew, dH + 2f), desc, SmallCenterWrap);
                y += dH;
            }
            if (bh > 0f)
            {
                float bw = BtnW(actLabel, 110f);
                // The button is centered 16 px below the description.
                if (Btn(new Rect(ir.center.x - bw / 2f, y + 16f, bw, BtnH), actLabel, true)) act!();
            }
        }

        private void DrawHint(Rect r, string glyph, string hint, bool enabled)
        {
            // The hint text starts 8 px after the glyph and keeps a width of at least 10 px.
            float gw = GlyphW(glyph);
            DrawGlyph(new Rect(r.x, r.y, gw, r.height), glyph, enabled);
            ShadowLabel(new Rect(r.x + gw + 8f, r.y, Mathf.Max(10f, r.width - gw - 8f), r.height), hint, _promptStyle, enabled ? TextMain : TextMuted, 1f);
        }
    }
}
