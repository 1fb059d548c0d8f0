/*
 * Keeps a dynamic HUD font's texture filled with every glyph and size the HUD has drawn, caches
 * measured line heights, widths and fitted font sizes, and uses them to lay out placeholders and
 * empty panels. Draw code calls NoteHudSize during the HUD pass, PrewarmHudFont then requests the
 * collected set, and a font texture rebuild marks that set dirty again. ClearLayoutCache must run
 * after a resize, because every cached measurement depends on the font scale. Market state becomes
 * a once-per-level notice and a cached, scrollable report. The menu hint throttles its page and
 * badge checks and shares the page result with the lobby banner, while CanOpenMenu gates the menu
 * on level state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // --- HUD font pre-warm -------------------------------------------------------------------------
        private void OnFontTextureRebuilt(Font f)
        {
            // Only rebuilds of the HUD's own font matter; the event is global and also fires for
            // every other font.
            if (f == null || f != _font)
            {
                return;
            }

            // The count feeds the ten-second diagnostics line, and the dirty flag makes the next
            // PrewarmHudFont request the whole set again, since a rebuilt texture need not hold
            // what was requested before.
            _diagFontRebuilds++;
            _prewarmDirty = true;
        }

        // Record a label the HUD draws at this size so the font texture can be rebuilt for it
        private void NoteHudSize(GUIStyle st)
        {
            // Records the size only; the null text skips glyph collection in the overload below.
            NoteHudSize(st, null);
        }

        // Record the glyphs too. Characters outside the basic set are kept for the rest of the session,
        // so they are requested along with the rest the next time the font is pre-warmed
        private void NoteHudSize(GUIStyle st, string text)
        {
            // Only labels drawn during the HUD pass are recorded, and a size of 0 means the font's
            // default size, which is not tracked.
            if (!_inHud || st.fontSize <= 0)
            {
                return;
            }

            // Sizes are keyed by size and style; Add returns true only for a new pair, so a label
            // drawn every frame does not dirty the pre-warm again.
            if (_hudSizes.Add((st.fontSize, st.fontStyle)))
            {
                _prewarmDirty = true;
            }

            // Glyph collection stops once more than 512 extra characters are stored, which caps
            // the string requested on every pre-warm.
            if (text == null || _hudExtra.Count > 512)
            {
                return;
            }

            foreach (char c in text)
            {
                // Printable ASCII from 32 to 126 is skipped here, and anything else other than a
                // newline that is not already in HudChars is added once. For example "Lv 5 ★" adds
                // only the star, and only the first time.
                if (c > 126 || c < 32)
                {
                    if (c != '\n' && HudChars.IndexOf(c) < 0 && _hudExtra.Add(c))
                    {
                        _prewarmDirty = true;
                    }
                }
            }
        }

        // The HUD font's texture is dynamic, so a glyph that is not in it yet is drawn a frame late. Ask for
        // every glyph and size the HUD has used this session, once, whenever that set has changed
        private void PrewarmHudFont()
        {
            if (!_fontHooked)
            {
                // The global event is subscribed once for the life of this behaviour; _fontHooked
                // keeps later calls from adding the handler again.
                Font.textureRebuilt += OnFontTextureRebuilt;
                _fontHooked = true;
            }

            // A new font invalidates the recorded sizes, which belonged to the old one, but the
            // extra glyphs are kept and requested for the new font.
            if (_font != _prewarmedFont)
            {
                _prewarmedFont = _font;
                _prewarmDirty = true;
                _hudSizes.Clear();
            }

            // Nothing is requested for a static font, before the styles exist or when nothing
            // changed; the flag stays set in those cases, so the work happens once they clear.
            if (!_prewarmDirty || _font == null || !_font.dynamic || !_stylesReady)
            {
                return;
            }

            // The flag is cleared before requesting, so a rebuild reported after this point marks
            // the set dirty again for the next call.
            _prewarmDirty = false;
            // The fixed HUD styles are always added, so their sizes are warmed even before any
            // label at that size has been noted.
            foreach (GUIStyle st in new[] { _hud, _smallRight, _toast, _h2Center, _small, _smallLine, _promptStyle, _tabStyle })
            {
                if (st != null && st.fontSize > 0)
                {
                    _hudSizes.Add((st.fontSize, st.fontStyle));
                }
            }

            // The cached string is rebuilt only when its length no longer matches the set's count,
            // which happens after NoteHudSize added characters.
            if (_hudExtra.Count != _hudExtraText.Length)
            {
                _hudExtraText = new string(new List<char>(_hudExtra).ToArray());
            }

            // Every recorded size and style gets the full string, so the cost is sizes times
            // characters: 8 sizes and 120 characters request 960 glyphs.
            string chars = HudChars + _hudExtraText;
            foreach ((int size, FontStyle style) in _hudSizes)
            {
                _font.RequestCharactersInTexture(chars, size, style);
            }
        }

        // --- Digit shapes ------------------------------------------------------------------------------
        // The digits 1-9 outside rich text tags become 0, so a label keeps the same shape while its number
        // changes. The result is cached per text
        private string DigitShape(string text)
        {
            // Text without any digit from 1 to 9 is returned unchanged and never enters the cache;
            // 0 already has the target shape.
            bool any = false;
            foreach (char c in text)
            {
                if (c >= '1' && c <= '9')
                {
                    any = true;
                    break;
                }
            }

            if (!any)
            {
                return text;
            }

            // Shaped strings are cached by the original text, so every distinct number value costs
            // one entry.
            if (_digitShape.TryGetValue(text, out string shaped))
            {
                return shaped;
            }

            _shapeSb.Clear();
            // tag is true between '<' and '>', so digits inside rich text tags keep their value:
            // "Lv 12 <size=14>x" becomes "Lv 00 <size=14>x".
            bool tag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    tag = true;
                }
                else if (c == '>')
                {
                    tag = false;
                }

                _shapeSb.Append(!tag && c >= '1' && c <= '9' ? '0' : c);
            }

            shaped = _shapeSb.ToString();
            // The cache is emptied as a whole past 2000 entries rather than trimmed, and entries
            // are rebuilt on demand.
            if (_digitShape.Count > 2000)
            {
                _digitShape.Clear();
            }

            _digitShape[text] = shaped;
            return shaped;
        }

        // --- Persistent HUD ----------------------------------------------------------------------------
        private bool _hudHideLogged;

        // A level change wipes the local player, so the HUD does not come back at that instant. Keep it
        // up for a moment instead of blinking
        private bool HudVisible(float now)
        {
            // The local player is not there before the lobby loads and is rebuilt by every level change,
            // so the HUD is held through the rebuild rather than blinking
            if (Game.LocalPlayer() != null)
            {
                // -1 marks "player present"; the absence timer starts on the first frame without a
                // player.
                _noPlayerSince = -1f;
                _hudHideLogged = false;
                return true;
            }

            if (_noPlayerSince < 0f)
            {
                _noPlayerSince = now;
            }

            // The HUD is held for up to three seconds, and only when earlier frames left HUD
            // content in _hudLeft. Example: the player is gone at t=10; at t=11 the HUD stays, and
            // from t=13 it hides.
            bool hold = now - _noPlayerSince < 3f && _hudLeft.Count > 0;
            // An absence is counted and logged once, within its first 3.05 seconds, so a long wait
            // without a player adds one count instead of one per frame.
            if (!hold && !_hudHideLogged && now - _noPlayerSince < 3.05f)
            {
                _hudHideLogged = true;
                _diagHides++;
                if (HudDiag)
                {
                    Plugin.Log.LogInfo("[hud] hidden: no local player");
                }
            }

            return hold;
        }

        private bool HudHold(float now)
        {
            // Hold the last HUD for a moment while the run is not ready or the class has just gone
            bool frozen = !RunReady || (Current == null && _hudHadClass);
            // _hudHadClass changes only while not frozen, so losing a class the player had counts
            // as frozen, while never having had one does not.
            if (!frozen)
            {
                // Leaving the bad state resets the timer, so the next bad spell gets its own 1.5
                // seconds and its own log line.
                _hudBadSince = -1f;
                _hudHadClass = Current != null;
                return false;
            }

            // The first frame of a bad spell is counted and logged once; later frames of the same
            // spell only compare times.
            if (_hudBadSince < 0f)
            {
                _hudBadSince = now;
                _diagHolds++;
                if (HudDiag)
                {
                    Plugin.Log.LogInfo(string.Format("[hud] holding the last HUD: run ready {0} (store '{1}' vs run '{2}'), class {3}", RunReady, _store.RunKey, RunInfo.Key, Current?.id ?? "none"));
                }
            }

            // The hold lasts 1.5 seconds and needs earlier HUD content; after that false is
            // returned even if the state is still bad.
            return now - _hudBadSince < 1.5f && _hudLeft.Count > 0;
        }

        private void NoteRunReload(string why)
        {
            // Nothing is reloaded here; the reload is counted for the diagnostics line and logged
            // when diagnostics are on.
            _diagReloads++;
            if (HudDiag)
            {
                Plugin.Log.LogInfo("[hud] run data reloaded (" + why + ")");
            }
        }

        // Logged every ten seconds while HUD diagnostics are on: how often the font texture rebuilds,
        // the HUD hides or holds, and the run data reloads
        private void TickHudDiagnostics()
        {
            if (!HudDiag)
            {
                return;
            }

            // Unscaled time keeps the ten-second window in real time even when the game's time
            // scale is changed.
            float now = Time.unscaledTime;
            if (now < _diagNext)
            {
                return;
            }

            _diagNext = now + 10f;
            // Theme changes are the difference in ClassTheme.Version between reports, and a
            // negative baseline means no earlier sample, so the first report shows 0. Example:
            // version 7, then 10, reports 3.
            int themeChanges = _diagThemeAt < 0 ? 0 : ClassTheme.Version - _diagThemeAt;
            _diagThemeAt = ClassTheme.Version;
            Plugin.Log.LogInfo(string.Format("[hud] last 10s: font texture rebuilds {0}, HUD hidden {1}, held {2}, ", _diagFontRebuilds, _diagHides, _diagHolds) + string.Format("run reloads {0}, theme changes {1}, HUD sizes prewarmed {2}", _diagReloads, themeChanges, _hudSizes.Count));
            // Counters reset after each report, so each line covers only its own ten seconds; the
            // theme baseline already moved above.
            _diagFontRebuilds = _diagHides = _diagHolds = _diagReloads = 0;
        }

        // --- Layout / text measurement -------------------------------------------------------------------
        // Invalidate every layout-derived cache after a resize. Line heights and measured widths depend
        // on the font scale, which changes on a resize
        private void ClearLayoutCache()
        {
            // Besides the version counter, the four caches are emptied and refill lazily on the
            // next measurement at the new scale.
            _layoutVersion++;
            _lineH.Clear();
            _textHCache.Clear();
            _textWCache.Clear();
            _fitLines.Clear();
        }

        private float LineH(GUIStyle s)
        {
            if (!_lineH.TryGetValue(s, out float h))
            {
                // "Ag" has a tall capital and a descender, so the measured height spans a full
                // line; the shared _measure content is reused instead of allocating one per call.
                _measure.text = "Ag";
                // Rounded up to whole pixels, so rows stacked by these heights land on pixel
                // boundaries.
                h = Mathf.Ceil(s.CalcSize(_measure).y);
                // Keyed by style instance, so each distinct sized style gets its own entry; the
                // map is emptied past 400.
                if (_lineH.Count > 400)
                {
                    _lineH.Clear();
                }

                _lineH[s] = h;
            }

            return h;
        }

        private float HeaderH => LineH(_h2) + 6f;

        /// <summary>
        /// Buttons are at least 36 pixels tall, growing with the button font's line height plus
        /// PadIn.
        /// </summary>
        private float BtnH => Mathf.Max(36f, LineH(_btn) + PadIn);

        private float GlyphRowH => Mathf.Max(S4, LineH(_tabStyle) + 6f);

        private float PendingBarH => BtnH + 8f + 4f;

        private float TextW(string text, GUIStyle s)
        {
            // Widths are cached per style and text
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty text measures 0 without touching the cache.
                return 0f;
            }

            var key = (s, text);
            if (!_textWCache.TryGetValue(key, out float w))
            {
                // The text goes through ScaleSizeTags before measuring, but the key is the raw
                // text, so a cached width stays until ClearLayoutCache empties the cache.
                _measure.text = ScaleSizeTags(text);
                // Rounded up to whole pixels, like LineH.
                w = Mathf.Ceil(s.CalcSize(_measure).x);
                if (_textWCache.Count > 2000)
                {
                    _textWCache.Clear();
                }

                _textWCache[key] = w;
            }

            return w;
        }

        // --- Placeholder helpers --------------------------------------------------------------------------
        private static Rect Inset(Rect r, float p = 12f) => new Rect(r.x + p, r.y + p, Mathf.Max(0f, r.width - 2f * p), Mathf.Max(0f, r.height - 2f * p));

        // Picks a font size so the given number of lines fits the height: grown up to the configured limit
        // when allowed, shrunk down to a readable floor otherwise. Returns the style, its line height and how
        // many lines fit
        private (GUIStyle, float, int) FitLines(GUIStyle s, int lines, float h, bool grow)
        {
            // Zero or negative line counts are treated as one line.
            lines = Mathf.Max(1, lines);
            // Growing needs both the caller's request and the FitTextToBoxes setting; the combined
            // flag is part of the key, so toggling the setting never returns a result computed
            // under the other value.
            bool grew = grow && Plugin.Cfg.FitTextToBoxes.Value;
            // The height is rounded for the key, so 58.6 and 59.4 share one entry keyed 59.
            var key = (s, lines, Mathf.RoundToInt(h), grew);
            if (_fitLines.TryGetValue(key, out var hit))
            {
                return hit;
            }

            GUIStyle fs = s;
            // Growing starts only when the lines leave room at the base size, and the search takes
            // the first size that fits from the largest allowed downward. Base 14 with MaxTextGrow
            // 1.5 tries 21, 20 and so on down to 15; if none fits, the base style stays.
            if (grew && LineH(s) * lines < h)
            {
                int top = Mathf.RoundToInt(s.fontSize * Mathf.Clamp(Plugin.Cfg.MaxTextGrow.Value, 1f, 2f));
                for (int size = top; size > s.fontSize; size--)
                {
                    GUIStyle cand = Sized(s, size);
                    if (LineH(cand) * lines <= h)
                    {
                        fs = cand;
                        break;
                    }
                }
            }
            else if (LineH(s) * lines > h)
            {
                // The floor is the smallest readable size at the current UI scale; below it rows are cut
                // instead of shrunk
                int floor = Mathf.Min(s.fontSize, Mathf.Max(9, Mathf.CeilToInt(MinReadablePx() / Mathf.Max(0.1f, _lastUiScale))));
                // If no size down to the floor fits, fs ends at the floor size, the last one
                // tried, and the row count below drops the lines that do not fit.
                for (int size = s.fontSize - 1; size >= floor; size--)
                {
                    fs = Sized(s, size);
                    if (LineH(fs) * lines <= h)
                    {
                        break;
                    }
                }
            }

            float fh = LineH(fs);
            // The extra pixel absorbs rounding: a height of 59 with line height 20 gives floor(60
            // / 20) = 3, so four requested lines show three. The count never exceeds the request.
            int fit = Mathf.Clamp(Mathf.FloorToInt((h + 1f) / fh), 0, lines);
            var result = (fs, fh, fit);
            // Emptied as a whole past 1000 entries.
            if (_fitLines.Count > 1000)
            {
                _fitLines.Clear();
            }

            _fitLines[key] = result;
            return result;
        }

        private float SectionHeader(Rect r, string title, string note = null)
        {
            // Returns the height used, so callers can place content below: one header row, or more
            // when the note needs its own line.
            float rowH = HeaderH;
            ShadowLabel(new Rect(r.x, r.y, r.width, LineH(_h2) + 4f), title, _h2, Accent, 2f);
            if (string.IsNullOrEmpty(note))
            {
                return rowH;
            }

            // The 16 pixels are the gap between the title and a note placed beside it.
            float titleW = TextW(title, _h2) + 16f;
            float noteW = TextW(note, _smallLine);
            float noteH = LineH(_smallLine);

            // A note that does not fit beside the title gets a row of its own
            if (titleW + noteW <= r.width)
            {
                // The note's bottom is aligned with the bottom of the title's line, so the smaller
                // text sits on the title's lower edge.
                Label(new Rect(r.x + titleW, r.y + LineH(_h2) - noteH, r.width - titleW, noteH + 2f), note, _smallLine);
                return rowH;
            }

            // Drawn 2 pixels into the header row's bottom margin; the returned height grows by the
            // note line plus 4 pixels.
            Label(new Rect(r.x, r.y + rowH - 2f, r.width, noteH + 2f), note, _smallLine);
            return rowH + noteH + 4f;
        }

        /// <summary>
        /// In pad mode the keyboard confirm key is shown when the last prompt device was not the
        /// pad or no pad is connected, otherwise the pad's confirm button for its kind; outside pad
        /// mode the text is CLICK.
        /// </summary>
        private string ConfirmGlyph()
            => _padMode ? (_promptDevice != NavDevice.Pad || !Pad.Connected ? KeyLabel(Plugin.Cfg.MenuConfirmKey.Value) : PadLabel(Plugin.Cfg.PadConfirmButton.Value, Pad.Kind)) : "CLICK";

        /// <summary>
        /// Bold title, 4-pixel gap, one small line, and with a hint an 8-pixel gap plus a glyph
        /// row; Placeholder compares box heights against this to decide what fits.
        /// </summary>
        private float PlaceholderH(bool hint) => LineH(_bodyB) + 4f + LineH(_smallLine) + (hint ? 8f + GlyphRowH : 0f);

        private void Placeholder(Rect r, string icon, string title, string desc, string glyph = null, string hint = null, bool glyphEnabled = true)
        {
            Color c = TextMuted;
            // The hint and the description each appear only when the box is tall enough for the
            // stacked layout that includes them, with 0.5 pixels of slack for float error; a hint
            // also needs both glyph and text.
            bool withHint = !string.IsNullOrEmpty(glyph) && !string.IsNullOrEmpty(hint) && r.height >= PlaceholderH(true) - 0.5f;
            bool withDesc = !string.IsNullOrEmpty(desc) && r.height >= PlaceholderH(false) - 0.5f;
            // Blanking desc keeps it out of the width measurement below.
            if (!withDesc)
            {
                desc = "";
            }

            float bodyH = withDesc ? PlaceholderH(withHint) : LineH(_bodyB);
            // The hint's width is the glyph, an 8-pixel gap, then the prompt text.
            float hintW = withHint ? GlyphW(glyph) + 8f + TextW(hint, _promptStyle) : 0f;
            float maxW = Mathf.Max(TextW(title, _bodyB), Mathf.Max(TextW(desc, _smallLine), hintW));
            // The icon slot is 48 pixels, scaled by 0.8 times the font multiplier once that
            // exceeds 1.25, and never taller than the text block: a multiplier of 1.5 gives 57.6.
            float slot = Mathf.Min(48f * Mathf.Max(1f, _fontMul * 0.8f), bodyH);
            // Tall boxes get a centred column of icon, title, description and hint. Example:
            // height 200, slot 48 and text block 60 put the icon 42 pixels below the top.
            if (r.height >= slot + 8f + bodyH)
            {
                float by = r.y + (r.height - (slot + 8f + bodyH)) / 2f;
                DrawSlotIcon(new Rect(r.center.x - slot / 2f, by, slot, slot), icon, c);
                by += slot + 8f;
                ShadowLabel(new Rect(r.x, by, r.width, LineH(_bodyB)), title, _bodyCenterB, c, 1f);
                by += LineH(_bodyB) + 4f;
                if (withDesc)
                {
                    ShadowLabel(new Rect(r.x, by, r.width, LineH(_smallLine)), desc, _smallCenter, TextSecondary, 1f);
                }

                by += LineH(_smallLine) + 8f;
                if (withHint)
                {
                    DrawHint(new Rect(r.center.x - hintW / 2f, by, hintW, GlyphRowH), glyph, hint, glyphEnabled);
                }

                // The column ends here; shorter boxes fall through to the side-by-side layout.
                return;
            }

            // Side by side, the icon is as tall as the slot or the box, whichever is smaller, and
            // icon plus text are centred horizontally as one unit no wider than the box.
            float h = Mathf.Min(slot, r.height);
            float w = Mathf.Min(r.width, h + PadIn + maxW);
            float x = r.x + (r.width - w) / 2f;
            float y = r.y + (r.height - bodyH) / 2f;
            // The icon is centred on the box's height, while the text block starts from its own
            // centred y.
            DrawSlotIcon(new Rect(x, r.y + (r.height - h) / 2f, h, h), icon, c);
            float tx = x + h + PadIn;
            // The text runs from right of the icon to the box's right edge, not to the edge of the
            // centred unit.
            float tw = r.xMax - tx;

            // A description too wide for the space beside the icon is left out
            if (withDesc && TextW(desc, _smallLine) * 0.7f > tw)
            {
                withDesc = false;
            }

            ShadowLabel(new Rect(tx, y, tw, LineH(_bodyB)), title, _bodyB, c, 1f);
            y += LineH(_bodyB) + 4f;
            if (withDesc)
            {
                ShadowLabel(new Rect(tx, y, tw, LineH(_smallLine)), desc, _smallLine, TextSecondary, 1f);
            }

            y += LineH(_smallLine) + 8f;
            if (withHint)
            {
                // The hint is clipped to the width left for the text.
                DrawHint(new Rect(tx, y, Mathf.Min(hintW, tw), GlyphRowH), glyph, hint, glyphEnabled);
            }
        }

        private GUIStyle SmallCenterWrap
        {
            get
            {
                // The wrapped copy is made once and remade only when _smallCenter is replaced by
                // another instance, compared by reference.
                if (_smallCenterWrap == null || _smallCenterWrapFrom != _smallCenter)
                {
                    _smallCenterWrap = new GUIStyle(_smallCenter) { wordWrap = true };
                    _smallCenterWrapFrom = _smallCenter;
                }

                // Read fresh on every fetch. Copying it once would leave a stale color behind
                // whenever the source color changes
                _smallCenterWrap.normal.textColor = _smallCenter.normal.textColor;
                return _smallCenterWrap;
            }
        }

        // A panel with nothing to show still shows what the panel is for, with an icon, a title, a line of
        // text and an optional button, instead of a bare box
        private void EmptyState(Rect r, string icon, string title, string desc, string actLabel = "", Action act = null)
        {
            Box(r, false, false, true);
            // Content is inset by PadIn on every side.
            Rect c = Inset(r, PadIn);
            // The description width is capped at 620 pixels times the font multiplier, itself
            // capped at 1.5, so long text wraps into a column even on wide panels.
            float textW = Mathf.Min(c.width, 620f * Mathf.Min(_fontMul, 1.5f));
            // Measured wrapped at that width; an empty description takes no height.
            float descH = desc != "" ? TextH(desc, SmallCenterWrap, textW) : 0f;
            float slot = Mathf.Min(48f * Mathf.Max(1f, _fontMul * 0.8f), c.height * 0.3f);
            // The button row and its 16-pixel gap count only when both a label and an action are
            // given.
            float btn = actLabel != "" && act != null ? BtnH + 16f : 0f;
            // The full stack: icon, 8-pixel gap, title, 4-pixel gap, description, button row.
            // Example: slot 48, title 20, description 36 and button row 52 make 168.
            float total = slot + 8f + LineH(_bodyB) + 4f + descH + btn;
            if (total > c.height)
            {
                // Too small for the full layout, so it collapses back to the compact placeholder rather than
                // spilling outside the box
                Placeholder(c, icon, title.ToUpperInvariant(), desc);
                return;
            }

            // The stack is centred vertically in the inset box.
            float y = c.y + (c.height - total) / 2f;
            DrawSlotIcon(new Rect(c.center.x - slot / 2f, y, slot, slot), icon, TextMuted);
            y += slot + 8f;
            ShadowLabel(new Rect(c.x, y, c.width, LineH(_bodyB) + 2f), title.ToUpperInvariant(), _bodyCenterB, TextMain, 1f);
            y += LineH(_bodyB) + 4f;
            if (descH > 0f)
            {
                Label(new Rect(c.center.x - textW / 2f, y, textW, descH + 2f), desc, SmallCenterWrap);
                y += descH;
            }

            if (btn > 0f)
            {
                float bw = BtnW(actLabel, 110f);
                // The button sits 16 pixels below the description, and the action runs on the
                // frame Btn reports a press.
                if (Btn(new Rect(c.center.x - bw / 2f, y + 16f, bw, BtnH), actLabel, true))
                {
                    act();
                }
            }
        }

        private void DrawHint(Rect r, string glyph, string hint, bool enabled)
        {
            // The glyph keeps its measured width, and the label gets the rest after an 8-pixel
            // gap, never less than 10 pixels; a disabled hint draws its label muted.
            float gw = GlyphW(glyph);
            DrawGlyph(new Rect(r.x, r.y, gw, r.height), glyph, enabled);
            ShadowLabel(new Rect(r.x + gw + 8f, r.y, Mathf.Max(10f, r.width - gw - 8f), r.height), hint, _promptStyle, enabled ? TextMain : TextMuted, 1f);
        }

        // Slot icons are a few flat rectangles on a ten-unit grid scaled to the slot
        private void DrawSlotIcon(Rect r, string id, Color c)
        {
            // The slot is a dark fill with a border in the icon colour at 55% of its alpha.
            Fill(r, new Color(0f, 0f, 0f, 0.35f));
            Border(r, new Color(c.r, c.g, c.b, c.a * 0.55f), Mathf.Max(1f, r.width / 24f));
            // One grid unit is a tenth of the slot width, and Px turns grid coordinates into
            // pixels: a 50-pixel slot gives 5 pixels per unit, so Px(2.2, 2.2, 1, 1) fills a 5 by
            // 5 square 11 pixels in from the corner.
            float u = r.width / 10f;
            void Px(float x, float y, float w, float h, Color col) => Fill(new Rect(r.x + x * u, r.y + y * u, w * u, h * u), col);
            // The near-opaque face colour is drawn over earlier rectangles to cut details into
            // them, so face rectangles come after the shapes they cut.
            Color face = new Color(0f, 0f, 0f, 0.8f);
            switch (id)
            {
                case "weapon":
                    Px(3.2f, 1.6f, 3.6f, 2.2f, c);
                    Px(4.4f, 3.8f, 1.2f, 3f, c);
                    Px(3f, 6.6f, 4f, 0.9f, c);
                    Px(4.5f, 7.5f, 1f, 1.3f, c);
                    break;
                case "plating":
                    Px(2.4f, 1.8f, 5.2f, 3.6f, c);
                    Px(3f, 5.4f, 4f, 1.3f, c);
                    Px(3.8f, 6.7f, 2.4f, 1f, c);
                    Px(4.5f, 7.7f, 1f, 0.6f, c);
                    Px(4.6f, 2.6f, 0.8f, 4f, face);
                    break;
                case "servos":
                    Px(2.9f, 2.9f, 4.2f, 4.2f, c);
                    Px(4.3f, 1.5f, 1.4f, 1.6f, c);
                    Px(4.3f, 6.9f, 1.4f, 1.6f, c);
                    Px(1.5f, 4.3f, 1.6f, 1.4f, c);
                    Px(6.9f, 4.3f, 1.6f, 1.4f, c);
                    Px(4.2f, 4.2f, 1.6f, 1.6f, face);
                    break;
                case "core":
                    Px(4.3f, 1.6f, 1.4f, 1.2f, c);
                    Px(3.3f, 2.8f, 3.4f, 1.4f, c);
                    Px(2.1f, 4.2f, 5.8f, 1.6f, c);
                    Px(3.3f, 5.8f, 3.4f, 1.4f, c);
                    Px(4.3f, 7.2f, 1.4f, 1.2f, c);
                    break;
                case "list":
                    // Four rows 1.6 units apart, each a small square followed by a bar.
                    for (int i = 0; i < 4; i++)
                    {
                        Px(2.2f, 2.2f + i * 1.6f, 1f, 1f, c);
                        Px(3.8f, 2.3f + i * 1.6f, 4f, 0.8f, c);
                    }

                    break;
                // Any other id, including null, draws this shape.
                default:
                    Px(1.8f, 3f, 6.4f, 5f, c);
                    Px(1.8f, 2f, 6.4f, 1f, c);
                    Px(1.8f, 4.8f, 6.4f, 0.6f, face);
                    Px(4.4f, 3f, 1.2f, 5f, face);
                    break;
            }
        }
        // --- Market reporting ----------------------------------------------------------------------------
        // Drops the cached market text and run details so both are rebuilt
        public void OnMarketChanged()
        {
            // DrawShopMarket compares the stored sequence with Market.Cur.Seq, so -1 forces a
            // mismatch on its next draw unless the current sequence is -1 itself.
            _marketTextSeq = -1;
            _runDetailsFor = "";
        }

        // One market report per level, posted once a shop level has finished loading
        private void TickMarketReport()
        {
            // Checked in order: market on, in a shop level, done loading, not yet reported for
            // this level index, and a market that has rolled at least once, as Seq 0 means it has
            // not.
            if (!Market.On || !Game.InShopLevel() || Game.IsLoading() || _marketReportLevel == RunInfo.LevelIndex || Market.Cur.Seq == 0)
            {
                return;
            }

            // The level index is stored before posting, so later frames of the same level skip the
            // report.
            _marketReportLevel = RunInfo.LevelIndex;
            string evt = Market.EventText(true);
            // Only category indexes 0 to 7 have names; any value outside that range leaves the
            // line out.
            string req = Market.Cur.ReqCat >= 0 && Market.Cur.ReqCat < 8 ? "In demand: " + Market.Names[Market.Cur.ReqCat] : "";
            // The notice stacks the top three movers, the event and the request, each on its own
            // line when present, then a pointer to the full report.
            Notify(PopupKind.Other, "MARKET REPORT: " + Market.Movers(3) + (evt != "" ? "\n" + evt : "") + (req != "" ? "\n" + req : "") + "\n<color=#9a9ca0>Shop tab > Market for every price</color>", new Color(0.95f, 0.85f, 0.45f), "market");
        }

        private void DrawShopMarket(Rect area)
        {
            // The text is rebuilt only when the market's sequence changes or the cached text is
            // empty, so a normal repaint draws the stored string.
            if (_marketTextSeq != Market.Cur.Seq || _marketText == "")
            {
                _marketTextSeq = Market.Cur.Seq;
                _marketText = BuildMarketText();
            }

            Box(area, false, false, true);
            Rect b = Inset(area, PadIn);
            // Measured at the scroll view's inner width; the content is at least nearly the
            // viewport's height so short reports still fill it, and only the top 40 pixels, or
            // less for a short text, become a focus target.
            float w = ScrollW(b);
            float h = TextH(_marketText, _body, w);
            _marketScroll = BeginScroll(ScrollMarket, b, _marketScroll, new Rect(0f, 0f, w, Mathf.Max(h + 4f, b.height - 2f)));
            Label(new Rect(0f, 0f, w, h + 2f), _marketText, _body);

            // The top of the text is registered as a focus target
            RegisterFocus(new Rect(0f, 0f, w, Mathf.Min(h, 40f)));
            EndScroll();
        }

        private static string BuildMarketText()
        {
            var m = Market.Cur;
            var sb = new StringBuilder();
            // The header and legend are fixed; everything after comes from Market.Cur.
            sb.Append("<b>THE MARKET</b>  <color=#9a9ca0>Valuables are worth more or less by category. What the team extracts gets cheaper, what nobody brings gets dearer, and prices drift back toward normal. Prices change between levels only, so a level's haul goal never moves.</color>\n\n");
            sb.Append("<b>Since last level:</b> " + Market.Movers(4) + "\n");
            string evt = Market.EventText(true);
            if (evt != "")
            {
                sb.Append("<color=#ffd75a><b>Event:</b> " + evt + "</color>\n");
            }

            string req = Market.RequestText();
            if (req != "")
            {
                sb.Append("<color=#99e6ff><b>Request:</b> " + req + "</color>\n");
            }

            sb.Append('\n');
            // One row per category, eight in all, matching Market.Names.
            for (int i = 0; i < 8; i++)
            {
                float cur = Market.CatMult(i);
                float prev = m.Prev[i];
                // pct compares the current multiplier with normal, while since compares the stored
                // multiplier with last level's: CatMult 1.25 reads +25%, and Mult 1.10 over Prev
                // 1.00 reads rising +10%. Prev is floored at 0.01, so a zero entry cannot divide
                // by zero.
                int pct = Mathf.RoundToInt((cur - 1f) * 100f);
                int since = Mathf.RoundToInt((m.Mult[i] / Mathf.Max(0.01f, prev) - 1f) * 100f);
                string trend = since > 0 ? $"<color=#73ff66>rising +{since}%</color>" : since < 0 ? $"<color=#ff8a7a>falling {since}%</color>" : "<color=#9a9ca0>steady</color>";
                string pctText = pct == 0 ? "normal" : $"{(pct > 0 ? "+" : "")}{pct}%";
                sb.Append($"<b>{Market.Names[i]}</b>  x{cur:0.00} ({pctText})  {trend}\n");
            }

            // Shop items whose price moved with the team's buying, split into dearer and cheaper
            var dearer = new StringBuilder();
            var cheaper = new StringBuilder();
            // The loop stops at the shorter of the two arrays, so lengths that differ never index
            // out of range.
            for (int i = 0; i < m.DemandKeys.Length && i < m.DemandMult.Length; i++)
            {
                float f = m.DemandMult[i];
                // Factors at or below 0.01 are skipped, and so are those within 2.5% of normal:
                // 1.02 is left out, 1.03 shows as +3%, and 0.80 as -20%.
                if (f <= 0.01f || Mathf.Abs(f - 1f) < 0.025f)
                {
                    continue;
                }

                string name = DemandName(m.DemandKeys[i]);
                StringBuilder sbX = f > 1f ? dearer : cheaper;
                // A comma goes before an entry only when its own list already has text; increases
                // get a + sign, and decreases carry the minus of the number itself.
                sbX.Append(dearer.Length > 0 && f > 1f || cheaper.Length > 0 && f < 1f ? ", " : "").Append($"{name} {(f > 1f ? "+" : "")}{Mathf.RoundToInt((f - 1f) * 100f)}%");
            }

            // The whole section is left out when no item qualified.
            if (dearer.Length > 0 || cheaper.Length > 0)
            {
                sb.Append("\n<b>SHOP DEMAND</b>  <color=#9a9ca0>What the team buys a lot costs more; what nobody buys goes on sale.</color>\n");
                if (dearer.Length > 0)
                {
                    sb.Append($"<color=#ff8a7a>Dearer:</color> {dearer}\n");
                }

                if (cheaper.Length > 0)
                {
                    sb.Append($"<color=#73ff66>On sale:</color> {cheaper}\n");
                }
            }

            return sb.ToString();
        }

        private static string DemandName(string key)
        {
            // "gear3" becomes the name of rarity 3 followed by " gear"; "gear" with no number
            // after it falls through to the checks below.
            if (key.StartsWith("gear", StringComparison.Ordinal) && int.TryParse(key.Substring(4), out int tier))
            {
                return Gear.Rarity(tier).name + " gear";
            }

            switch (key)
            {
                case "unique":
                    return "Uniques";
                case "module":
                    return "Modules";
                case "crate":
                    return "Mystery Crates";
                case "premium":
                    return "Premium Crates";
            }

            // Consumable keys are "cons:" plus the item id, found by a linear scan of the shop's
            // consumables.
            if (key.StartsWith("cons:", StringComparison.Ordinal))
            {
                foreach (ConsumableDef d in ShopX.Consumables)
                {
                    if ("cons:" + d.id == key)
                    {
                        return d.name;
                    }
                }
            }

            // An unknown key is shown as is rather than dropped.
            return key;
        }

        // The market line for the run details. Empty while the market is off or has not rolled yet
        private static string MarketDetailsLine()
        {
            if (!Market.On || Market.Cur.Seq == 0)
            {
                return "";
            }

            string evt = Market.EventText(false);
            string req = Market.RequestText();
            // Unlike the level notice, the event text is requested with false and gets its own
            // coloured line.
            return "Market: " + Market.Movers(3) + (evt != "" ? "\n<color=#ffd75a>" + evt + "</color>" : "") + (req != "" ? "\n" + req : "");
        }

        // --- Always-visible menu hint ------------------------------------------------------------------
        private bool MenuHintVisible()
        {
            // Cheap checks come first: the setting, then whether this add-on's menu or a dialog is
            // already open.
            if (!Plugin.Cfg.ShowMenuHint.Value || _menuOpen || _dialogOpen)
            {
                return false;
            }

            bool inLobby = Game.ClassPickOpen();
            // In a level the hint needs its own setting, a ready level and a living local player;
            // in the lobby only the class picker must be open.
            bool inLevel = Plugin.Cfg.MenuHintInLevels.Value && Game.LevelReady() && Game.IsAlive(Game.LocalPlayer());
            if (!inLobby && !inLevel)
            {
                return false;
            }

            // No hint while chat is open
            if (ChatOpen.Value())
            {
                return false;
            }

            // The hint is hidden while a vanilla menu page is up, except in the lobby menu when only the
            // lobby page is up
            if (Time.unscaledTime >= _nextHintPageCheck)
            {
                // The page check runs at most four times a second, and its result stays in
                // _hintPageOk, which DrawLobbyBanner also reads.
                _nextHintPageCheck = Time.unscaledTime + 0.25f;
                // In the lobby menu the hint shows when only the lobby page is up or no vanilla
                // page is; everywhere else any vanilla page hides it.
                _hintPageOk = inLobby && Game.InLobbyMenu() ? Game.LobbyPageOnly() || !VanillaPageUp() : !VanillaPageUp();
            }

            return _hintPageOk;
        }

        private static bool VanillaPageUp()
        {
            try
            {
                // The page is read by field name through Game.Get, with null as the default.
                MenuManager mm = MenuManager.instance;
                return mm != null && Game.Get<object>(mm, "currentMenuPage", null) != null;
            }
            catch
            {
                // Any failure while reading the menu counts as no page, so the hint stays up
                // instead of the exception reaching the draw pass.
                return false;
            }
        }

        private void DrawMenuHint(float vw, float vh)
        {
            // A dark pill keeps the hint readable over the backdrop. In the lobby menu it sits at the top of
            // the screen, elsewhere at the bottom
            if (Event.current.type != EventType.Repaint || !MenuHintVisible())
            {
                return;
            }

            // A dot marks unseen gear or active notices, checked twice a second
            if (Time.unscaledTime >= _nextHintDotCheck)
            {
                _nextHintDotCheck = Time.unscaledTime + 0.5f;
                bool dot = false;
                if (RunReady)
                {
                    // SeedSeen runs before the scan; the inventory is checked only while run data
                    // is ready, and the scan stops at the first unseen uid.
                    SeedSeen();
                    foreach (GearItem g in _store.Data.inventory)
                    {
                        if (!_seenGear.Contains(g.uid))
                        {
                            dot = true;
                            break;
                        }
                    }
                }

                // Any active notice also lights the dot, even with all gear seen.
                _hintDot = dot || Notices.Active.Count > 0;

                // Important notices show as a count instead of the dot
                _hintCount = Notices.ImportantCount;
            }

            // The glyph and the measured width only change when the key, the label or the font scale does,
            // so both are cached instead of being re-measured on every repaint
            string glyph = MenuPrompt;
            string label = Current == null ? "Choose your class" : "RepoRPG Menu";
            string key = glyph + "|" + label + "|" + _fontMul;
            if (key != _hintKey)
            {
                _hintKey = key;
                _hintGlyph = glyph;
                _hintLabel = label.ToUpperInvariant();
                // The pill's width is the glyph text, 16 pixels, an 8-pixel gap, the label in the
                // HUD style, and 14 pixels.
                _hintW = TextW(_hintGlyph, _tabStyle) + 16f + 8f + TextW(_hintLabel, _hud) + 14f;
            }
            string gl = _hintGlyph;
            string txt = _hintLabel;

            // The bar is as tall as the glyph row or the HUD line, whichever is larger, plus 8
            // pixels.
            float barH = Mathf.Max(GlyphRowH, LineH(_hud)) + 8f;
            float w = _hintW;
            float x = (vw - w) / 2f;
            // 18 pixels below the top in the lobby menu, otherwise 18 pixels above the bottom
            // edge.
            float y = Game.InLobbyMenu() ? 18f : vh - barH - 18f;
            // The traced area reaches 16 pixels past the pill on each side.
            HudTrace.Area("menu hint", new Rect(x - 16f, y - 16f, w + 32f, barH + 32f));
            Rect box = new Rect(x, y, w, barH);
            Fill(box, new Color(0f, 0f, 0f, 0.45f));
            Border(box, new Color(Accent.r, Accent.g, Accent.b, 0.6f), 1f);
            float gw = TextW(_hintGlyph, _tabStyle) + PadIn;
            Rect gr = new Rect(box.x + 6f, y + (barH - GlyphRowH) / 2f, gw, GlyphRowH);
            DrawGlyph(gr, gl, true);
            ShadowLabel(new Rect(gr.xMax + 8f, y, box.xMax - gr.xMax - 8f, barH), txt, _hud, Current == null ? Color.white : TextMain, 2f);

            if (_hintCount > 0)
            {
                string num = _hintCount.ToString();
                float bw = Mathf.Max(18f, TextW(num, _small) + 8f);
                float bh = LineH(_small);
                // The count badge is centred on the pill's top-right corner and is at least 18
                // pixels wide; a count replaces the dot rather than adding to it.
                Rect bb = new Rect(box.xMax - bw / 2f - 2f, y - bh / 2f, bw, bh);
                Fill(bb, NoticeVoteCol);
                Border(bb, Color.black, 1f);
                BadgeText(bb, num);
            }
            else if (_hintDot)
            {
                // The dot is an 8-pixel square overlapping the top-right corner.
                Fill(new Rect(box.xMax - 6f, y - 3f, 8f, 8f), new Color(1f, 0.7f, 0.12f));
            }
        }

        // The lobby banner sits at the top of the screen, just under the menu hint
        private void DrawLobbyBanner(float vw, float vh)
        {
            // Like the hint, drawn only on repaint events and never under this add-on's menu or a
            // dialog.
            if (Event.current.type != EventType.Repaint || _menuOpen || _dialogOpen)
            {
                return;
            }

            bool inLobby = Game.InLobbyMenu();
            if (!inLobby)
            {
                return;
            }

            // Reuses the page result MenuHintVisible last stored, and also passes when only the
            // lobby page is up.
            if (inLobby ? !_hintPageOk && !Game.LobbyPageOnly() : VanillaPageUp())
            {
                return;
            }

            // An empty banner string means there is nothing to show.
            string text = PlayerScaling.Banner();
            if (text == "")
            {
                return;
            }

            // Measured again only when the text or the font scale changes
            float w = Mathf.Min(vw - 40f, 900f);
            if (text != _bannerShown || _bannerMul != _fontMul)
            {
                _bannerShown = text;
                _bannerMul = _fontMul;
                // The banner is the text's width plus S4, capped at w, and its height is the text
                // wrapped at the inner width plus 8 pixels.
                _bannerW = Mathf.Min(w, TextW(text, _small) + S4);
                _bannerH = TextH(text, _small, _bannerW - S4) + 8f;
            }
            float barH = Mathf.Max(GlyphRowH, LineH(_hud)) + 8f;
            // The same bar height formula as the hint puts the banner 6 pixels below a hint pill
            // drawn 18 pixels from the top.
            float y = 18f + barH + 6f;
            Rect box = new Rect((vw - _bannerW) / 2f, y, _bannerW, _bannerH);
            Fill(box, new Color(0f, 0f, 0f, 0.5f));
            ShadowLabel(new Rect(box.x + PadIn, box.y + 4f, box.width - S4, box.height - 8f), text, _small, TextMain, 2f);
        }
        /// <summary>
        /// True only while the menu is open and no level change is under way, so the menu stops
        /// blocking the game during transitions.
        /// </summary>
        public static bool MenuBlocksGame => MenuOpen && !_transitioning;

        private bool CanOpenMenu(out string why)
        {
            // why stays empty on success; each refusal sets a short reason, checked in order:
            // transition, level loading, level no longer in its main state.
            why = "";
            // TickTransition is called first, so the flag read next is the one it leaves.
            TickTransition();
            if (_transitioning)
            {
                why = "a level is changing";
                return false;
            }

            if (Game.InLevel() && Game.IsLoading())
            {
                why = "the level is loading";
                return false;
            }

            // The menu does not open once the level has left its main state
            try
            {
                GameDirector gd = GameDirector.instance;
                // The director is consulted only inside a level, and any state other than Main
                // refuses.
                if (Game.InLevel() && gd != null && gd.currentState != GameDirector.gameState.Main)
                {
                    why = "the level is ending";
                    return false;
                }
            }
            catch
            {
                // No director outside a level, which is exactly where opening is allowed
            }

            return true;
        }
    }
}
