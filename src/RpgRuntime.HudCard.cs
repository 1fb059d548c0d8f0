/*
 * Lays out and paints the class card in the bottom-left corner, builds its key-hint rows, lifts it
 * above other interface in that corner, and arms a probe that records what the interface draws.
 * DrawHudCard reads the card data in _hc and re-runs HcLayout only when the text signature, font
 * multiplier or compact flag changes. It then eases the shown height toward the laid-out height
 * and hands the card-local rects to DrawCardAt. The rects HcLayout fills are shared state that
 * DrawCardAt and DrawHudKeys read back. AvoidCornerUi sets _hcLift at most once a second, and
 * HcAnchor subtracts it, so the card moves rather than overlaps. HudProbeBegin and HudProbeEnd
 * bracket a repaint to switch HudTrace recording on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Stacks the card's rows top to bottom from y = pad, storing each row's card-local rect and
    /// the total height _hcH. DrawCardAt relies on a row whose rect is Rect.zero being skipped, so
    /// every branch must either set its rect or zero it.
    /// </summary>
    void HcLayout(float vw)
    {
        var d = _hc;
        float pad = HcPad, gap = HcGap;
        // The width is 380 scaled by the font multiplier, kept between 260 and 38% of the view,
        // but never below 260. At multiplier 1 with vw 800 the cap is max(260, 304) = 304, so the
        // width is 304. With vw 1920 it stays 380.
        _hcW = Mathf.Clamp(380f * _fontMul, 260f, Mathf.Max(260f, vw * 0.38f));
        float inner = _hcW - 2 * pad;
        float y = pad;
        // These lists are reused on every rebuild, so they are emptied first; otherwise stale
        // rects from the previous layout would be drawn again.
        _hcChipRects.Clear();
        _hcLineRects.Clear();

        // Confirm/status: full width, top.
        if (d.Message != "")
        {
            float h = LineH(_hud!) + 4f;
            _hcIdR = new Rect(pad, y, inner, h); y += h;
            // A message replaces every row, so all other rects are zeroed and the key rects
            // cleared. The card then holds only the message line in _hcIdR plus padding.
            _hcChipsR = _hcXpR = _hcAbR = _hcLinesR = _hcKeysR = Rect.zero; _hcKeyRects.Clear();
            _hcH = y + pad; _hcEmpty = false;
            return;
        }

        if (d.Chips.Count > 0)
        {
            float rowH = LineH(_smallCenter!) + 4f;
            float cx = 0f, chipsTop = y;
            int i = 0;
            foreach (var (ct, _) in d.Chips)
            {
                // A chip's width is its text width plus 14 * _fontMul of padding, plus
                // HcIconW for the first RunChips chips, which get a diamond. The width is capped
                // at the full row. The i++ keeps the chip index in step with the foreach.
                float w = Mathf.Min(inner, TextW(ct, _smallCenter!) + 14f * _fontMul + (i++ < d.RunChips ? HcIconW : 0f));
                // A chip wraps only when it is not first on its row (cx > 0), so an over-wide chip
                // still gets a row to itself. With inner 300, cx 200 and w 120, the chip starts a
                // new row rowH + 4 lower.
                if (cx > 0 && cx + w > inner) { cx = 0; y += rowH + 4f; }
                _hcChipRects.Add(new Rect(pad + cx, y, w, rowH));
                cx += w + 5f * _fontMul;
            }
            // y still points at the top of the last chip row, so adding rowH gives the strip's
            // bottom.
            y += rowH;
            _hcChipsR = new Rect(pad, chipsTop, inner, y - chipsTop);
            y += gap;
        }
        else { _hcChipsR = Rect.zero; }

        var cfg = Plugin.Cfg;
        // afterMul holds the gap just added below the last row. A later section or the final step
        // subtracts it, so no trailing gap builds up below the bottom row.
        float afterMul = 0f;
        if (cfg.HudIdentity.Value || cfg.HudScrap.Value)
        {
            float h = Mathf.Max(LineH(_hud!), 22f * _fontMul);
            _hcIdR = new Rect(pad, y, inner, h); y += h;
            // The identity row is followed by gap * 0.6 rather than the plain gap.
            afterMul = gap * 0.6f; y += afterMul;
        }
        else { _hcIdR = Rect.zero; }
        // The XP bar is at least 5 units tall however small the font multiplier is.
        if (cfg.HudXpBar.Value) { float h = Mathf.Max(5f, 6f * _fontMul); _hcXpR = new Rect(pad, y, inner, h); y += h; afterMul = gap; y += afterMul; } else { _hcXpR = Rect.zero; }
        // The ability row adds no gap of its own, so afterMul is reset to 0.
        if (cfg.HudAbility.Value) { float h = Mathf.Max(LineH(_smallLine!) + PromptGapTight, 30f * _fontMul); _hcAbR = new Rect(pad, y, inner, h); y += h; afterMul = 0; } else { _hcAbR = Rect.zero; }
        if (d.Keys.Count > 0)
        {
            // The previous trailing gap is taken back, and gap * 0.6 is added only when an
            // identity, XP or ability row sits above. A chip strip alone keeps its own gap.
            y -= afterMul;
            if (_hcIdR.height > 0 || _hcXpR.height > 0 || _hcAbR.height > 0) y += gap * 0.6f;
            // LayoutHudKeys also sets _hcKeysR and _hcKeyRects, which DrawCardAt uses to decide
            // whether to draw keys.
            y += LayoutHudKeys(d.Keys, pad, y, inner);
            afterMul = 0;
        } else { _hcKeysR = Rect.zero; _hcKeyRects.Clear(); }
        if (d.Lines.Count > 0)
        {
            y -= afterMul; afterMul = 0;
            if (_hcIdR.height > 0 || _hcXpR.height > 0 || _hcAbR.height > 0 || _hcKeysR.height > 0) y += gap * 0.6f;
            float lh = LineH(_smallLine!);
            float top = y;
            foreach (var _ in d.Lines) { _hcLineRects.Add(new Rect(pad, y, inner, lh)); y += lh; }
            _hcLinesR = new Rect(pad, top, inner, y - top);
        } else { _hcLinesR = Rect.zero; }
        // Removes whatever trailing gap is left after the last row.
        y -= afterMul;
        // If the only visible row is the chip strip, drop its trailing gap.
        if (_hcChipsR.height > 0 && _hcIdR.height <= 0 && _hcXpR.height <= 0 && _hcAbR.height <= 0 && _hcKeysR.height <= 0 && _hcLinesR.height <= 0) { y -= gap; }
        // _hcH includes the bottom padding, and DrawHudCard animates toward it.
        _hcH = y + pad;
        // The card counts as empty when nothing was stacked beyond the top padding; the 0.5
        // tolerance absorbs float error.
        _hcEmpty = y <= pad + 0.5f;
    }

    /// <summary>
    /// Returns the card's bottom-left point in GUI units. Safe-area offsets are in pixels, so they
    /// are divided by _lastUiScale. Unity's safe area measures y from the bottom while GUI y runs
    /// from the top, hence vh - bottom. With vh 1080, no inset and _hcLift 40, the y is 1080 - 18 -
    /// 40 = 1022.
    /// </summary>
    Vector2 HcAnchor(float vh)
    {
        // The bottom-left corner, on the screen's safe-area inset.
        float s = Mathf.Max(0.01f, _lastUiScale);
        var sa = Screen.safeArea;
        float left = Mathf.Max(0f, sa.x) / s, bottom = Mathf.Max(0f, sa.y) / s;
        const float Inset = 18f;
        return new Vector2(left + Inset, vh - bottom - Inset - _hcLift);
    }
    /// <summary>
    /// Runs only on Repaint events. It rebuilds the layout when needed, tracks level-ups for the
    /// frame flash, lifts the card clear of corner UI, eases the height, applies the HUD scale
    /// around the anchor, and restores the GUI matrix afterwards.
    /// </summary>
    void DrawHudCard(float vw, float vh)
    {
        if (Event.current.type != EventType.Repaint) return;
        var d = _hc;
        // With nothing to show, both values are set to -1. The next time the card appears, its
        // height snaps instead of animating up from a stale value.
        if ((d.Message == "" && d.Name == "") || !HudVis.Card) { _hudTopY = -1f; _hcShownH = -1f; return; }
        float now = Time.unscaledTime;
        // _hcLayoutMul starts negative, which forces the first layout even when no rebuild is
        // flagged.
        if (_hudRebuild || _hcLayoutMul < 0f)
        {
            // Layout is text-driven: only the strings and a font multiplier change the geometry.
            string sig = HcSignature();
            if (sig != _hcSig || Mathf.Abs(_hcLayoutMul - _fontMul) > 0.01f || _hcLayoutCompact != HcCompact)
            {
                _hcSig = sig; _hcLayoutMul = _fontMul;
                _hcLayoutCompact = HcCompact;
                HcLayout(vw);
                // NoteRows reads the fresh rects, so it must run after HcLayout.
                NoteRows(now);
            }
        }
        if (_hcEmpty && d.Message == "") { _hudTopY = -1f; _hcShownH = -1f; return; }
        // A class change re-bases the remembered level, so switching to a higher-level class does
        // not trigger the level-up flash.
        if (d.ClassId != _hcLastClass) { _hcLastClass = d.ClassId; _hcLastLevel = d.LevelNum; }
        // The frame flashes for 0.9 s only on a real rise from a known level (_hcLastLevel >= 0).
        if (d.LevelNum > _hcLastLevel && _hcLastLevel >= 0) _hcLevelFlashUntil = now + 0.9f;
        _hcLastLevel = d.LevelNum;
        AvoidCornerUi(now, vh);
        bool reduced = ReducedMotion;
        // The height snaps on first show or in reduced-motion mode. Otherwise it moves at max(60,
        // 10 × remaining distance) units per second, with the frame step capped at 0.1 s. From 100
        // toward 200 at dt 0.016, that is 1000 × 0.016 = 16 units this frame.
        if (_hcShownH < 0 || reduced)
            _hcShownH = _hcH;
        else
            _hcShownH = Mathf.MoveTowards(_hcShownH, _hcH, Mathf.Max(60f, Mathf.Abs(_hcH - _hcShownH) * 10f) * Mathf.Min(0.1f, Time.unscaledDeltaTime));

        var anchor = HcAnchor(vh);
        // The HUD scale is limited to 1–1.6; at 1 no matrix change is applied.
        float hs = Mathf.Clamp(Plugin.Cfg.HudScale.Value, 1f, 1.6f);
        var saved = GUI.matrix;
        // The pivot is in screen pixels, so the anchor is multiplied back by _lastUiScale. Scaling
        // then grows the card up and right while its bottom-left corner stays put.
        if (hs > 1.001f) GUIUtility.ScaleAroundPivot(new Vector2(hs, hs), new Vector2(anchor.x * _lastUiScale, anchor.y * _lastUiScale));
        // The card grows upward from the anchor, so its top is the anchor minus the shown height.
        float x0 = anchor.x, y0 = anchor.y - _hcShownH;
        _hcLeftX = anchor.x;
        // _hudTopY is the scaled top of the card plus an 8-unit margin.
        _hudTopY = anchor.y - (_hcShownH + 8f) * hs;
        // The finally block restores the matrix even if drawing throws, so later GUI drawing is
        // not left scaled.
        try { DrawCardAt(x0, y0, now, reduced); } finally { GUI.matrix = saved; }
    }

    /// <summary>Notes which rows are on, stamping when each one appeared (for the short fade). Called only when the layout rebuilds, which is when rows actually get switched on or off.</summary>
    void NoteRows(float now)
    {
        var d = _hc;
        bool[] on = { d.Chips.Count > 0, d.Message != "" || _hcIdR.height > 0f, _hcXpR.height > 0f, _hcAbR.height > 0f, d.Lines.Count > 0 };
        for (int i = 0; i < on.Length; i++)
        {
            if (on[i] && !_hcRowOn[i]) _hcRowSince[i] = now;
            _hcRowOn[i] = on[i];
        }
    }

    /// <summary>Alpha for one row: 1 once it has been on a moment, 0 at the instant it appears.</summary>
    float RowAlpha(int row, float now) => ReducedMotion ? 1f : Mathf.Clamp01((now - _hcRowSince[row]) / 0.18f);

    /// <summary>
    /// Draws the card with its top-left corner at <paramref name="x0"/>,<paramref name="y0"/>, in
    /// whatever GUI space the caller is currently in. Split out of <see cref="DrawHudCard"/>.
    /// </summary>
    void DrawCardAt(float x0, float y0, float now, bool reduced)
    {
        var d = _hc;
        var r = new Rect(x0, y0, _hcW, _hcShownH);
        // The trace area is 4 units larger than the card on every side.
        HudTrace.Area("card", new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8));
        // Background fill, then outline on top.
        float opacity = Mathf.Clamp01(Plugin.Cfg.HudBackgroundOpacity.Value);
        // Near-zero opacity skips the fill entirely.
        if (opacity > 0.01f) Fill(r, new Color(HcBg.r, HcBg.g, HcBg.b, opacity));
        // The frame is gold when GoldFrame is set, otherwise the class colour, fainter when the
        // card has no name. The next line overrides both with the accent colour when there is no
        // name.
        var city = GoldFrame ? new Color(1f, 0.80f, 0.26f, 0.9f) : new Color(d.Col.r, d.Col.g, d.Col.b, d.Name != "" ? 0.85f : 0.4f);
        if (d.Name == "") city = new Color(Accent.r, Accent.g, Accent.b, 0.6f);
        // Just-levelled-up: the frame brightens; skipped in reduced-motion mode.
        float flash = reduced ? 0f : Mathf.Clamp01((_hcLevelFlashUntil - now) / 0.9f);
        // The flash fades linearly over 0.9 s. With 0.45 s left, flash is 0.5, the colour moves
        // 40% toward white, and the border is 2.5 thick.
        if (flash > 0f) city = Color.Lerp(city, Color.white, flash * 0.8f);
        Border(r, city, flash > 0f ? 2f + flash : 2f);

        // Everything below is laid out in card-local rects computed in HcLayout, clipped to the card.
        GUI.BeginClip(r);
        try
        {
            // Returning here still runs GUI.EndClip through the finally block.
            if (d.Message != "") { ShadowLabel(_hcIdR, d.Message, _hud!, d.MessageCol, 2f); return; } // confirm/status: full width, top, replaces every row
            var savedColor = GUI.color;

            if (_hcChipRects.Count > 0)
            {
                var chipsR = _hcChipsR;
                float a = RowAlpha(0, now);
                for (int i = 0; i < _hcChipRects.Count && i < d.Chips.Count; i++)
                {
                    var (ct, cc) = d.Chips[i];
                    var rr = _hcChipRects[i];
                    // Each chip is filled with its colour at a quarter brightness, and its alpha
                    // follows the chip row's fade-in.
                    Fill(rr, new Color(cc.r * 0.25f, cc.g * 0.25f, cc.b * 0.25f, 0.85f * a));
                    Border(rr, new Color(cc.r, cc.g, cc.b, 0.8f * a));
                    // Diamond ornament at left of each chip
                    if (i < d.RunChips)
                    {
                        // The diamond is a 6 * _fontMul square, 5 * _fontMul in from the chip's
                        // left edge and centred vertically.
                        var iconR = new Rect(rr.x + 5 * _fontMul, rr.center.y - (6f * _fontMul) / 2f, 6f * _fontMul, 6f * _fontMul);
                        EnsureScanTextures();
                        var prev = GUI.color;
                        GUI.color = new Color(cc.r, cc.g, cc.b, a);
                        // Falls back to the plain white texture when the diamond texture is
                        // unavailable.
                        if (_texDiamond != null) GUI.DrawTexture(iconR, _texDiamond);
                        else GUI.DrawTexture(iconR, _texWhite!);
                        GUI.color = prev;
                        // The label rect is shifted past the icon by HcIconW, the same width
                        // HcLayout added for run chips.
                        rr = new Rect(rr.x + HcIconW, rr.y, rr.width - HcIconW, rr.height);
                    }
                    ShadowLabel(rr, ct, _smallCenter!, new Color(cc.r, cc.g, cc.b, a), 1f);
                }
            }

            if (_hcIdR.height > 0) // identity + scrap on one row
            {
                var idR = _hcIdR;
                bool showIdentity = Plugin.Cfg.HudIdentity.Value;
                bool showScrap = Plugin.Cfg.HudScrap.Value;
                // scw is the width reserved at the row's right end for the scrap text plus its
                // glyph and spacing; it is zero when scrap is hidden.
                float scw = showScrap ? (TextW(d.Scrap, _smallLine!) + (22f * _fontMul)) : 0f; // scrap text plus its icon and gap
                if (showIdentity)
                {
                    // The initial's square has side min(row height, 22 * _fontMul) and is centred
                    // vertically in the row.
                    var initR = new Rect(idR.x, idR.y + (idR.height - Mathf.Min(idR.height, 22f * _fontMul)) / 2f, Mathf.Min(idR.height, 22f * _fontMul), Mathf.Min(idR.height, 22f * _fontMul));
                    Fill(initR, new Color(d.Col.r, d.Col.g, d.Col.b, 0.9f));
                    Border(initR, new Color(0f, 0f, 0f, 0.5f));
                    // The letter colour is picked for contrast against the class-coloured fill.
                    ShadowLabel(initR, d.Initial, _smallCenter!, ClassTheme.Readable(Color.white, d.Col), 1f);
                    float tx = initR.xMax + 8 * _fontMul;
                    // The name is cut short so it ends before the reserved scrap width and a
                    // further 60 * _fontMul.
                    float nameW = Mathf.Min(TextW(d.Name, _hud!), idR.xMax - scw - tx - 60f * _fontMul); // leave room for the scrap label
                    var nameR = new Rect(tx, idR.y, nameW, idR.height);
                    ShadowLabel(nameR, d.Name, _hud!, d.ColText, 2f);
                    float lvW = TextW(d.Level, _smallLine!);
                    var lvR = new Rect(tx + nameW + 8 * _fontMul, idR.y + (idR.height - LineH(_smallLine!)) / 2f + 1, lvW + 4, LineH(_smallLine!));
                    ShadowLabel(lvR, d.Level, _smallLine!, TextMain, 2f);
                }
                if (showScrap)
                {
                    // Without identity, the rect is narrowed to scw so that xMax - scw equals the
                    // row's left edge, and scrap sits at the left.
                    if (!showIdentity) idR = new Rect(idR.x, idR.y, scw, idR.height);
                    float glyphPx = MinTextPx * _fontMul;
                    // The scrap text starts after the glyph square plus 6 * _fontMul of spacing.
                    var textR = new Rect(idR.xMax - scw + glyphPx + 6 * _fontMul, idR.y, scw - glyphPx - 6 * _fontMul, idR.height);
                    CurrencyBadge(new Rect(idR.xMax - scw, idR.y + (idR.height - glyphPx) / 2f, glyphPx, glyphPx));
                    ShadowLabel(textR, d.Scrap, _smallLine!, Scrap.Color, 2f);
                }
            }

            if (_hcXpR.height > 0)
            {
                var xpR = _hcXpR;
                // xpPulse falls from 1 to 0 as _xpPulseUntil approaches, divided by 0.6.
                float xpPulse = reduced ? 0f : Mathf.Clamp01((_xpPulseUntil - now) / 0.6f);
                Fill(xpR, new Color(0f, 0f, 0f, 0.55f));
                // The bar lightens by the larger of half the XP pulse and the level flash.
                var fill = Color.Lerp(d.Col, Color.white, Mathf.Max(xpPulse * 0.5f, flash));
                // The fill width is proportional to d.Xp: 0.25 on a 300-wide bar fills 75.
                Fill(new Rect(xpR.x, xpR.y, xpR.width * d.Xp, xpR.height), fill);
                Border(xpR, new Color(1f, 1f, 1f, 0.15f));
            }

            if (_hcAbR.height > 0)
            {
                // Ability row: ring, key chip, ability name, and a right-aligned state note.
                var abR = _hcAbR;
                float lvlH = LineH(_smallLine!);
                // The ring is a square whose side is the ability row's height.
                float ring = abR.height;
                var cr = new Rect(abR.x, abR.y, ring, ring);
                DrawAbilityRing(cr, d, reduced, now);
                bool ready = d.AbMode == 0, meta = d.AbMode == 2;
                // State and extra are joined with two spaces only when both are non-empty. For
                // example, "ready" and "x2" give "ready  x2", and an empty state leaves only "x2".
                string stTx = (d.State + (d.Extra != "" ? (d.State != "" ? "  " : "") + d.Extra : "")).Trim();
                // The note may take at most a 0.3 share of the row, and none when there is
                // no text.
                float noteW = stTx == "" ? 0f : Mathf.Min(abR.width * 0.3f, TextW(stTx, _smallRight!) + 4);
                float midL = abR.y + (abR.height - lvlH) / 2f;
                float chipH = lvlH + 4f;
                float srcX = cr.xMax + 6 * _fontMul; // key chip, after the ring, clamped to its column
                // The key chip is at least one line height plus 6 wide and at most 0.35 of
                // the row.
                float chipW = Mathf.Min(Mathf.Max(lvlH + 6, TextW(d.Key, _smallCenter!) + PromptGapTight * _fontMul), abR.width * 0.35f);
                var chipR = new Rect(srcX, abR.y + (abR.height - chipH) / 2f, chipW, chipH);
                Fill(chipR, new Color(0f, 0f, 0f, ReducedMotion ? 0.6f : 0.45f));
                Border(chipR, d.Locked ? new Color(0.5f, 0.52f, 0.56f, 0.8f) : new Color(d.ColText.r, d.ColText.g, d.ColText.b, 0.85f));
                ShadowLabel(new Rect(chipR.x, chipR.y + 2, chipR.width, lvlH), d.Key, _smallCenter!, d.Locked ? HcDim : TextMain, 1f);
                float srcAfterKeyX = chipR.xMax + 6 * _fontMul;
                // The ability name is drawn only outside compact mode, when enabled, and when more
                // than 20 units remain between the key chip and the state note.
                if (!HcCompact && Plugin.Cfg.HudAbilityName.Value && (abR.xMax - noteW) - srcAfterKeyX - 6f > 20f)
                    ShadowLabel(new Rect(srcAfterKeyX, midL, (abR.xMax - noteW) - srcAfterKeyX - 6f, lvlH), d.Ability, _smallLine!, ready || meta ? TextMain : HcDim, 2f);
                if (noteW > 0f) ShadowLabel(new Rect(abR.xMax - noteW, midL, noteW, lvlH), stTx, _smallRight!, d.Locked ? HcDim : meta ? new Color(0.55f, 0.95f, 0.6f) : TextMain, 2f);
            }

            // Mod-key rows: each tool/ability the class actually grants, lit while live.
            if (_hcKeyRects.Count > 0) DrawHudKeys(d.Keys, 1f);

            // Generic lines (time-stop, Vulture's Sight, ...): one row per line.
            if (_hcLineRects.Count > 0)
            {
                float a = RowAlpha(4, now);
                // Both counts bound the loop, so a rect list and line list of different lengths
                // never index past either one.
                for (int li = 0; li < _hcLineRects.Count && li < d.Lines.Count; li++)
                {
                    var (lt, lc) = d.Lines[li];
                    ShadowLabel(_hcLineRects[li], lt, _smallLine!, new Color(lc.r, lc.g, lc.b, a), 1f);
                }
            }
            GUI.color = savedColor;
        }
        finally { GUI.EndClip(); }
    }

    /// <summary>
    /// Lifts the card clear of whatever other UI the game is currently drawing in that corner
    /// (player health, inventory bar, a merchant panel, ...): the card moves instead of hiding it.
    /// </summary>
    void AvoidCornerUi(float now, float vh)
    {
        if (now < _hcNextAvoid) return;
        _hcNextAvoid = now + 1f; // once a second is plenty
        float sw = Screen.width, sh = Screen.height;
        float scale = Mathf.Max(0.01f, _lastUiScale);
        float fscale = Mathf.Clamp(Plugin.Cfg.HudScale.Value, 1f, 1.6f);
        // Same inset as HcAnchor.
        var sa = Screen.safeArea;
        float left = Mathf.Max(0f, sa.x);
        // These bounds give the card's footprint in screen pixels, measured like the safe area
        // from the bottom edge. The width and height are scaled by the HUD scale and the UI scale.
        float right = left + (18f + _hcW * fscale) * scale;
        float bottom = Mathf.Max(0f, sa.y) + 18f * scale;
        float top = bottom + _hcH * fscale * scale;
        float need = 0f;
        try
        {
            foreach (var cv in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Nested canvases are skipped because the root's children already include their
                // renderers. World-space canvases are skipped because they are not screen overlay
                // UI.
                if (cv == null || !cv.isActiveAndEnabled || !cv.isRootCanvas || cv.renderMode == RenderMode.WorldSpace) continue;
                // Overlay canvases are passed a null camera; camera-space canvases use their world
                // camera.
                var cam = cv.renderMode == RenderMode.ScreenSpaceOverlay ? null : cv.worldCamera;
                // Renderers are gathered into the reused _hcRenderers list; inactive children are left
                // out.
                cv.GetComponentsInChildren<CanvasRenderer>(false, _hcRenderers);
                foreach (var crd in _hcRenderers)
                {
                    // Culled or almost fully transparent elements do not push the card.
                    if (crd == null || crd.cull || crd.GetInheritedAlpha() < 0.05f) continue;
                    if (crd.transform is not RectTransform rt) continue;
                    if (!ScreenRect(rt, cam, sw, sh, out var rr)) continue;
                    if (rr.width < 2f || rr.height < 2f) continue;
                    if (rr.width > sw * 0.6f || rr.height > sh * 0.5f) continue; // full-screen showcases / darken overlays
                    if (rr.xMax < left || rr.xMin > right || rr.yMin > sh * 0.45f || rr.yMax < bottom) continue; // only the bottom-left corner
                    // Elements starting above the card's current lifted top are ignored, because
                    // they no longer overlap it.
                    if (rr.yMin > top + need * scale) continue; // already inside the lifted corner
                    // need is converted back to GUI units and given 6 units of margin. An element
                    // reaching pixel 300 with bottom 18 at scale 1 needs a lift of 288.
                    need = Mathf.Max(need, (rr.yMax - bottom) / scale + 6f);
                }
            }
        }
        catch { return; }
        // The lift is capped at 0.35 of the view height.
        need = Mathf.Min(need, vh * 0.35f); // never shove it off screen
        // Raising the lift applies at once. Lowering it waits until 2 s have passed since the last
        // high reading, which holds the card steady while corner UI blinks.
        if (need >= _hcLift) _hcLiftHighAt = now;
        else if (now - _hcLiftHighAt < 2f) need = _hcLift; // hold briefly so the card doesn't flicker
        // Logs only when the lift changes by more than half a unit and diagnostics are on.
        if (Mathf.Abs(need - _hcLift) > 0.5f && HudDiag) Plugin.Log.LogInfo($"[hud card] moved up {need:0} (other UI in the bottom-left corner)");
        _hcLift = need;
    }

    /// <summary>The label for a key: the pad chord when a pad is connected, else the keyboard key.</summary>
    static string KeyGlyph(KeyCode key, string chord)
    {
        if (Pad.Connected && !string.IsNullOrWhiteSpace(chord))
        {
            // The chord is split on '+', and each part is trimmed and lower-cased. D-pad
            // directions get fixed labels; every other part goes through PadLabel for the
            // connected pad kind. For example, "up" becomes "D-UP".
            var parts = chord.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim().ToLowerInvariant();
                parts[i] = p switch { "up" => "D-UP", "down" => "D-DOWN", "left" => "D-LEFT", "right" => "D-RIGHT", _ => PadLabel(p, Pad.Kind) };
            }
            return string.Join("+", parts);
        }
        // Without a pad, an unbound key shows "-".
        return key == KeyCode.None ? "-" : KeyLabel(key);
    }

    /// <summary>
    /// Appends a key row taken from _hcKeyPool, growing the pool to the needed index, so rows are
    /// reused across rebuilds. Every field is reset. A key with no keyboard binding and no pad
    /// starts greyed as "unbound". The row is returned so the caller can set its state.
    /// </summary>
    HcKey AddKey(List<HcKey> into, KeyCode key, string chord, string label)
    {
        int i = into.Count;
        while (_hcKeyPool.Count <= i) _hcKeyPool.Add(new HcKey());
        var k = _hcKeyPool[i]; // reused: overwrite every field so nothing from last card survives
        k.Glyph = KeyGlyph(key, chord); k.Label = label; k.State = ""; k.On = false; k.Usable = true; k.HasState = false;
        if (key == KeyCode.None && !Pad.Connected) { k.Usable = false; k.State = "unbound"; }
        into.Add(k);
        return k;
    }

    /// <summary>
    /// Keeps the first reason only: a key already unusable, such as "unbound", keeps its earlier
    /// state text.
    /// </summary>
    static void Grey(HcKey k, string why) { if (!k.Usable) return; k.Usable = false; k.State = why; }

    /// <summary>
    /// One sign per tool the local class actually has: a class without a tool has no sign, and
    /// cartwright reads ON/OFF. Empty when nothing is granted.
    /// </summary>
    void BuildHudKeys(List<HcKey> into)
    {
        into.Clear();
        var cfg = Plugin.Cfg;
        // Disabled hints or no current class leave the list empty, and HcLayout then drops the key
        // rows.
        if (!cfg.HudExtraKeys.Value || Current == null) return;
        bool inLevel = Game.InLevel();
        switch (Current.id)
        {
            case "cartwright":
            {
                var k = AddKey(into, cfg.CartFollowKey.Value, cfg.PadCartFollowButton.Value, "Cart follow");
                // Cartwright always gets a row; an unlearned skill shows it greyed instead of
                // hiding it.
                if (ClassStat("cartwright.follow") <= 0f) { Grey(k, "not learned"); break; }
                if (k.Usable) { k.HasState = true; k.On = _cartFollowOn; k.State = _cartFollowOn ? "ON" : "OFF"; }
                break;
            }
            case "herald":
            {
                var k = AddKey(into, cfg.HumKey.Value, cfg.PadHumButton.Value, "Hum");
                if (k.Usable && HumHeld()) { k.HasState = true; k.On = true; k.State = "humming"; }
                break;
            }
            case "ventriloquist":
            {
                // Each of these classes adds no row at all when its stat is not above zero.
                if (ClassStat("ventriloquist.throw_dist") <= 0f) break;
                var k = AddKey(into, cfg.HumKey.Value, cfg.PadHumButton.Value, "Throw voice");
                if (!inLevel) { Grey(k, "levels only"); break; }
                if (k.Usable && HumHeld()) { k.HasState = true; k.On = true; k.State = "throwing"; }
                break;
            }
            case "quartermaster":
            {
                if (ClassStat("quartermaster.handoff") <= 0f) break;
                var k = AddKey(into, cfg.HandOffKey.Value, cfg.PadHandOffButton.Value, "Hand off");
                if (!inLevel) { Grey(k, "levels only"); break; }
                // Hand off stays greyed unless an item is currently held.
                if (Game.HeldComponent<PhysGrabObject>() == null) Grey(k, "hold an item");
                break;
            }
            case "mimic":
            {
                if (ClassStat("mimic.dual") <= 0f) break;
                var k = AddKey(into, cfg.MimicSwapKey.Value, cfg.PadMimicSwapButton.Value, "Swap copy");
                // The other copy is the slot opposite _copySlot, out of the two in _copies.
                string other = _copies[1 - _copySlot];
                if (other == "") { Grey(k, "no 2nd copy"); break; }
                // The state shows the other copy's active ability name, or nothing if the lookup
                // returns null.
                if (k.Usable) { k.HasState = true; k.State = Plugin.Db.Get(other)?.active.name ?? ""; }
                break;
            }
        }
    }

    /// <summary>Whether the hum key is held: never while a menu is open, and the keyboard key only while chat is closed.</summary>
    bool HumHeld()
        => !_menuOpen && (_held.Contains(Plugin.Cfg.HumKey.Value) && !ChatOpen.Value() || (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadHumButton.Value)));

    /// <summary>A key's readable line: "LABEL: state", uppercase like the rest of the HUD; empty in the compact layout.</summary>
    string KeyText(HcKey k, bool compact)
        => compact ? "" : (k.Label + (k.State != "" ? ": " + k.State : "")).ToUpperInvariant();

    /// <summary>
    /// Lays the mod-key rows out at (<paramref name="pad"/>, <paramref name="y"/>) inside the card
    /// and returns the height they add.
    /// </summary>
    float LayoutHudKeys(List<HcKey> keys, float pad, float y, float inner)
    {
        _hcKeyRects.Clear();
        if (keys.Count == 0) { _hcKeysR = Rect.zero; return 0f; }
        bool compact = HcCompact;
        float lh = LineH(_smallLine!), rowH = lh + 4f, add = 0f, top = y;
        foreach (var k in keys)
        {
            // In compact mode a key only reserves a 9 * _fontMul square, and only when it has a
            // state. Otherwise it reserves its full "LABEL: STATE" text width.
            float chip = Mathf.Max(lh + 6, TextW(k.Glyph, _smallCenter!) + PromptGapTight * _fontMul), pip = compact ? (k.HasState ? (9f) * _fontMul : 0f) : TextW(KeyText(k, false), _smallLine!) + 4f;
            float w = Mathf.Min(inner, chip + (6f) * _fontMul + pip);
            // As with chips, a key wraps only when it is not first on its row, with 3 extra units
            // between rows.
            if (add > 0 && add + w > inner) { add = 0; y += rowH + 3f; }
            _hcKeyRects.Add(new Rect(pad + add, y, w, rowH));
            // The next key starts PadIn * _fontMul after this one.
            add += w + PadIn * _fontMul;
        }
        y += rowH;
        _hcKeysR = new Rect(pad, top, inner, y - top);
        return y - top;
    }

    /// <summary>
    /// Draws the mod keys: the bound key on its own small chip first, then either a lit or dim
    /// square (compact layout) or the tool's name and state.
    /// </summary>
    void DrawHudKeys(List<HcKey> keys, float alpha)
    {
        bool compact = HcCompact;
        float lh = LineH(_smallLine!);
        for (int i = 0; i < _hcKeyRects.Count && i < keys.Count; i++)
        {
            var k = keys[i];
            var r = _hcKeyRects[i];
            var col = k.Usable ? TextMain : HcDim;
            col.a *= alpha;
            // The chip width repeats LayoutHudKeys' formula, clipped to the laid-out rect, so the
            // text after it lines up with the space reserved.
            float chipW = Mathf.Min(r.width, Mathf.Max(lh + 6, TextW(k.Glyph, _smallCenter!) + PromptGapTight * _fontMul));
            var chipR = new Rect(r.x, r.y, chipW, r.height);
            Fill(chipR, new Color(0, 0, 0, 0.6f * alpha));
            Border(chipR, k.Usable ? new Color(_hc.ColText.r, _hc.ColText.g, _hc.ColText.b, 0.7f * alpha) : new Color(0.5f, 0.52f, 0.56f, 0.7f * alpha));
            ShadowLabel(new Rect(chipR.x, chipR.y + 2, chipR.width, lh), k.Glyph, _smallCenter!, col, 1f);
            float tx = chipR.xMax + (6 * _fontMul);
            if (compact)
            {
                if (k.HasState) // lit square when on, dim square when off
                {
                    var pip = new Rect(tx, r.y + (r.height - (7f) * _fontMul) / 2f, 7f * _fontMul, 7f * _fontMul);
                    // The square's colour shows whether the key is on.
                    Fill(pip, k.On ? new Color(0.55f, 0.95f, 0.6f, alpha) : new Color(0.55f, 0.56f, 0.6f, alpha));
                }
            }
            else if (r.xMax - tx >= PadIn)
            {
                // The state colour checks in order: unusable is dim, on is lit, a stateful "OFF"
                // is orange-toned, and anything else uses the main text colour.
                var active = !k.Usable ? HcDim : k.HasState && k.On ? new Color(0.55f, 0.95f, 0.6f) : k.HasState && k.State == "OFF" ? new Color(1f, 0.65f, 0.4f) : TextMain;
                active.a *= alpha;
                // The tool's name next to the key chip, then its state note.
                string name = k.Label.ToUpperInvariant() + (k.State != "" ? ":" : "");
                float nameW = TextW(name, _smallLine!);
                ShadowLabel(new Rect(tx, r.y + 2, Mathf.Min(nameW + 2, r.xMax - tx), lh), name, _smallLine!, col, 1f);
                // The state text is drawn only if at least 6 units remain after the name.
                if (k.State != "" && tx + nameW + 6f < r.xMax) ShadowLabel(new Rect(tx + nameW + 5f, r.y + 2, r.xMax - (tx + nameW + 5f), lh), k.State.ToUpperInvariant(), _smallLine!, active, 1f);
            }
        }
    }

    /// <summary>
    /// Onscreen readout of the cart-follow debug lines. Shown for a second after the last tick
    /// writes one. Dark background, rows from the top.
    /// </summary>
    void DrawCartDebug(float vw)
    {
        if (Event.current.type != EventType.Repaint) return;
        // The readout shows only while lines exist and within 1 s of the last write; it uses
        // scaled Time.time.
        if (ClassHost.DebugLines.Count == 0 || Time.time - ClassHost.DebugLinesAt > 1f) return;
        float lh = LineH(_smallLine!);
        float y = 60f;
        float w = Mathf.Min(vw * 0.5f, 720f * _fontMul);
        // The dark backing is sized to the line count plus 8 units.
        Fill(new Rect(16f, y - 4f, w, ClassHost.DebugLines.Count * lh + 8f), new Color(0, 0, 0, 0.55f));
        foreach (var ln in ClassHost.DebugLines)
        {
            // Lines starting with "STOP" are tinted red.
            ShadowLabel(new Rect(22f, y, w - PadIn, lh + 2f), ln, _smallLine!, ln.StartsWith("STOP") ? new Color(1f, 0.5f, 0.4f) : TextMain, 1f);
            y += lh;
        }
    }

    // ---------------- HUD probe ----------------

    void StartHudProbe(float delay, bool forLayout)
    {
        // Arming stores an unscaled time; HudProbeBegin starts recording on the first repaint at
        // or after it.
        _hpArmAt = Time.unscaledTime + delay;
        _hpForLayout = forLayout;
        // Layout checks arm silently, with no toast.
        if (!forLayout) Toast($"HUD probe in {delay:0} s - the HUD as it is then is recorded", Accent, 3f);
        Plugin.Log.LogInfo($"[hud probe] armed: {delay:0.#} s{(forLayout ? " (layout check)" : "")}.");
    }

    void HudProbeBegin()
    {
        // Recording waits until the armed time on a repaint and never starts while a menu is open.
        if (_hpArmAt < 0f || Event.current.type != EventType.Repaint) return;
        if (_menuOpen || Time.unscaledTime < _hpArmAt) return;
        // Disarming here makes each arm record exactly one frame.
        _hpArmAt = -1f;
        HudTrace.Items.Clear();
        HudTrace.Areas.Clear();
        HudTrace.Section = "";
        HudTrace.Recording = true;
    }

    void HudProbeEnd()
    {
        if (HudTrace.Recording)
        {
            HudTrace.Recording = false;
            HudTrace.Section = "";
            // A failed report is logged as a warning, so the rest of the GUI pass still runs.
            try { WriteHudProbe(); }
            catch (Exception e) { Plugin.Log.LogWarning("[hud probe] report failed: " + e.Message); }
        }
        // The overlay stays on repaints until _hpShowUntil.
        if (Time.unscaledTime < _hpShowUntil && Event.current.type == EventType.Repaint) DrawHudProbeOverlay();
    }

    // True when a label's colour is close to the class colour and not nearly transparent.
    static bool Themed(Color c, Color cls)
        => c.a >= 0.15f && Mathf.Abs(c.r - cls.r) + Mathf.Abs(c.g - cls.g) + Mathf.Abs(c.b - cls.b) < 0.18f;
}
