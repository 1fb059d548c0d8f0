/*
 * Draws the teammate HUD: health bars over mates in range, edge arrows for off-screen mates who
 * are critical or down, and a capped team list. It also supplies the IMGUI drawing helpers the
 * rest of the partial class uses. Text goes through ScaleSizeTags (size and color tag rewriting),
 * then FitStyle (grow or shrink the font to fit the rect), then ShadowLabel or Label. Each of
 * these steps has a cache keyed on text, style or size; a cache is emptied whole when it passes
 * its cap, and some also when ClassTheme.Version changes. While _probeOn is set, labels go to
 * ProbeText instead of being drawn, and hover and sounds are suppressed. Hover needs Hover calls
 * during the frame and then EndHoverFrame on repaint. Menu sounds try UiAudio first, then game
 * methods found once by reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// HUD side of RepoRPG: the mate triage boxes and the team list, plus the shared IMGUI drawing helpers.
    /// </summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ----------------------------------------------------------------- HUD drawing -----

        // Bars over each mate in range; off-screen mates get an edge arrow only if critical / down.
        private void DrawMateBars(Camera cam, PlayerAvatar local, float vw, float vh)
        {
            // The class stat is added before clamping, so the final range stays within 5 to 120.
            // For example, a config of 30 plus a stat of 10 gives 40, and a config of 200 gives
            // 120.
            float range = Mathf.Clamp(Plugin.Cfg.TriageRange.Value + ClassStat("medic.triage_range"), 5f, 120f);
            // Screen coordinates are divided by this value below, so it is floored at 0.01 to
            // avoid dividing by zero.
            float scale = Mathf.Max(0.01f, _lastUiScale);
            float barW = 70f * _fontMul;
            float barH = 7f * _fontMul;
            float lineH = 18f * _fontMul;
            // Margin in UI units; a projected head within this distance of any border counts as
            // off-screen, and arrow tips stop this far inside the edges.
            float edge = 36f * _fontMul;
            float arrow = 16f * _fontMul;
            Vector3 myPos = local.transform.position;
            CollectKeepClear(vw, vh);
            // Both values are saved because the arrow branch rotates GUI.matrix and changes
            // GUI.color; they are restored after the loop.
            Color prevColor = GUI.color;
            Matrix4x4 prevMatrix = GUI.matrix;
            GUIStyle style = ScanStyle();
            // Mates are drawn in _mateOrder, so later mates paint over earlier ones where their
            // boxes overlap.
            foreach (Mate mate in _mateOrder)
            {
                if (mate.Avatar == null)
                {
                    if (_triageDiagOn)
                        Plugin.Log.LogInfo(string.Format("[triage]   actor {0}: no avatar found", mate.Actor));
                    continue;
                }
                Vector3 pos = MatePos(mate);
                float dist = Vector3.Distance(myPos, pos);
                Color col = HealthColor(mate);
                // The anchor point sits 0.5 above a downed mate and 2.1 above a standing one.
                Vector3 head = pos + Vector3.up * (mate.Down ? 0.5f : 2.1f);
                Vector3 screen = Game.ToScreen(cam, head);
                // Projected screen y counts up from the bottom, but IMGUI counts down from the
                // top. So y is flipped against Screen.height and both axes are divided by scale
                // into the same units as vw and vh. For example, height 1080, screen.y 800 and
                // scale 1.5 give y of about 186.7.
                float x = screen.x / scale;
                float y = (Screen.height - screen.y) / scale;
                // A negative depth means the point is behind the camera, and its projected x and y
                // are mirrored through the screen center.
                bool behind = screen.z < 0f;
                bool offScreen = behind || x < edge || x > vw - edge || y < edge || y > vh - edge;
                if (_triageDiagOn)
                {
                    Plugin.Log.LogInfo(string.Format("[triage]   {0} ({1}): {2}, {3:0}m, screen ({4:0},{5:0}) of {6:0}x{7:0}",
                            mate.Name, mate.Actor, mate.Down ? "down" : string.Format("{0}/{1}", mate.Hp, mate.Max), dist, x, y, vw, vh)
                        + (behind ? " - behind you" : offScreen ? " - off screen (arrow only if critical / down)" : dist > range ? " - out of range" : " - drawn"));
                }
                // No range check applies on this branch, so a critical or downed mate gets an
                // arrow at any distance. Healthy off-screen mates draw nothing.
                if (offScreen)
                {
                    if (Critical(mate) || mate.Down)
                    {
                        // Reflects the mirrored projection back through the center so the arrow
                        // points toward the mate's actual side. With vw 1280, for example, x 300
                        // becomes 980.
                        if (behind)
                        {
                            x = vw - x;
                            y = vh - y;
                        }
                        Vector2 center = new Vector2(vw / 2f, vh / 2f);
                        Vector2 dir = new Vector2(x, y) - center;
                        // Guards against normalizing a zero vector when the point lands on the
                        // center. (0,1) points toward the bottom edge in these y-down coordinates.
                        if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;
                        dir.Normalize();
                        // Each reach is the distance along dir to the inset vertical or horizontal
                        // border, and the smaller one is the border hit first. For vw 1280, vh
                        // 720, edge 36 and dir (0.8,0.6), the reaches are 755 and 540, so the tip
                        // lands at (1072,684), exactly 36 above the bottom.
                        float reachX = (vw / 2f - edge) / Mathf.Max(0.001f, Mathf.Abs(dir.x));
                        float reachY = (vh / 2f - edge) / Mathf.Max(0.001f, Mathf.Abs(dir.y));
                        Vector2 tip = center + dir * Mathf.Min(reachX, reachY);
                        GUI.color = col;
                        // The pivot is multiplied by scale while the triangle rect stays in UI
                        // units. The matrix is put back right after the draw, so only the triangle
                        // is rotated.
                        GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f, tip * scale);
                        GUI.DrawTexture(new Rect(tip.x - arrow * 0.6f, tip.y - arrow * 0.6f, arrow * 1.2f, arrow * 1.2f), _texTri);
                        GUI.matrix = prevMatrix;
                        GUI.color = Color.white;
                        // The label is moved back along dir by 1.6 arrow lengths, toward the
                        // screen center, so it sits inside the arrow. AvoidHud may shift it
                        // further.
                        Rect label = AvoidHud(new Rect(tip.x - 60f * _fontMul - dir.x * arrow * 1.6f, tip.y - lineH / 2f - dir.y * arrow * 1.6f, 120f * _fontMul, lineH), vw, vh);
                        ShadowLabel(label, string.Format("{0}{1} {2:0}m", Mark(mate), mate.Name, dist), style, col, 2f);
                    }
                }
                else if (dist <= range)
                {
                    // The box's bottom edge sits at the projected head point, so the name and bar
                    // stack upward above the mate.
                    Rect box = AvoidHud(new Rect(x - barW / 2f, y - lineH - barH - 2f, barW, lineH + barH + 2f), vw, vh);
                    // The label rect reaches 30 units past each side of the box so names wider
                    // than the bar are not squeezed. A downed mate shows its distance instead of
                    // BarText.
                    ShadowLabel(new Rect(box.x - 30f, box.y, box.width + 60f, lineH),
                        Mark(mate) + (mate.Down ? string.Format("DOWN {0:0}m", dist) : mate.BarText), style, col, 2f);
                    Rect bar = new Rect(box.x, box.y + lineH + 2f, barW, barH);
                    // The dark frame is one unit larger on every side than the bar. The colored
                    // fill then covers Frac(mate) of the bar's width.
                    GUI.color = new Color(0f, 0f, 0f, 0.55f);
                    GUI.DrawTexture(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), Texture2D.whiteTexture);
                    GUI.color = col;
                    GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Frac(mate), bar.height), Texture2D.whiteTexture);
                    GUI.color = prevColor;
                }
            }
            // Final restore, so colors and matrix changed inside the loop do not leak into later
            // HUD drawing.
            GUI.color = prevColor;
            GUI.matrix = prevMatrix;
        }

        // The team overview: everyone's name + health and a health bar, at most 7 rows.
        private void DrawMateList(PlayerAvatar local, float vw, float vh)
        {
            float x = S4;
            // The configured Y is kept between 60 and 200 units above the bottom of the view.
            float top = Mathf.Clamp(Plugin.Cfg.TriageListY.Value, 60f, vh - 200f);
            float y = top;
            float w = 230f * _fontMul;
            float lineH = 20f * _fontMul;
            float barH = 5f * _fontMul;
            Vector3 myPos = local.transform.position;
            Color prevColor = GUI.color;
            Label(new Rect(x, y, w, lineH), "<b>TEAM</b>", _smallLine);
            y += lineH;
            int shown = 0;
            foreach (Mate mate in _mateOrder)
            {
                // The eighth mate triggers a single "+N more" line and ends the loop. With 10
                // mates, for example, there are 7 rows plus "+3 more".
                if (++shown > 7)
                {
                    int more = _mateOrder.Count - 7;
                    // The string is rebuilt only when the overflow count changes, so the text is
                    // not allocated every frame.
                    if (more != _moreN)
                    {
                        _moreN = more;
                        _moreText = string.Format("+{0} more", more);
                    }
                    ShadowLabel(new Rect(x, y, w, lineH), _moreText, _smallLine, new Color(0.82f, 0.84f, 0.86f), 2f);
                    y += lineH;
                    break;
                }
                Color col = HealthColor(mate);
                // Non-down text is reused once it is built. A downed mate's text is rebuilt every
                // call because it includes the live distance.
                if (mate.ListText == "" || mate.Down)
                {
                    mate.ListText = mate.Down
                        ? string.Format("X {0}  DOWN {1:0}m", mate.Name, Vector3.Distance(myPos, MatePos(mate)))
                        : string.Format("{0}{1}  {2}/{3}", Mark(mate), mate.Name, mate.Hp, mate.Max);
                }
                ShadowLabel(new Rect(x, y, w, lineH), mate.ListText, _smallLine, col, 2f);
                y += lineH;
                // Each row's bar spans 60% of the list width, with a dark backing under the
                // colored fraction.
                GUI.color = new Color(0f, 0f, 0f, 0.5f);
                GUI.DrawTexture(new Rect(x, y, w * 0.6f, barH), Texture2D.whiteTexture);
                GUI.color = col;
                GUI.DrawTexture(new Rect(x, y, w * 0.6f * Frac(mate), barH), Texture2D.whiteTexture);
                GUI.color = prevColor;
                y += barH + 4f;
            }
            // Records the area the list covered, from the header down to the last row or overflow
            // line.
            _triageRect = new Rect(x, top, w, y - top);
        }

        // ----------------------------------------------------------------- styles -----

        private static Color Accent => ClassTheme.Cur.Accent;
        /// <summary>
        /// The accent color is moved 35% of the way toward white.
        /// </summary>
        private static Color AccentSoft => Color.Lerp(ClassTheme.Cur.Accent, Color.white, 0.35f);
        private static Color TextMain => ClassTheme.Cur.Text;
        private static Color TextMuted => ClassTheme.Cur.Muted;
        private static Color TextSecondary => ClassTheme.Cur.TextSec;

        // The shadow pass draws the text with its color tags stripped, so it stays one shadow color.
        private string ShadowText(string text)
        {
            // Text without color tags is returned as is and never enters the cache. The cache is
            // emptied once it holds more than 1000 entries.
            if (text.IndexOf("<color", StringComparison.Ordinal) < 0) return text;
            if (_shadowText.TryGetValue(text, out string stripped)) return stripped;
            stripped = ColorTags.Replace(text, "");
            if (_shadowText.Count > 1000) _shadowText.Clear();
            _shadowText[text] = stripped;
            return stripped;
        }

        // A configured OS font first, then the game's own menu font, then any usable game font, then a system font.
        private Font LoadFont()
        {
            // A named font is tried first unless the setting is empty or "auto". An exception from
            // the OS font request is swallowed, so the search falls through to the game fonts.
            string wanted = Plugin.Cfg.UiFont.Value.Trim();
            if (!string.Equals(wanted, "auto", StringComparison.OrdinalIgnoreCase) && wanted.Length > 0)
            {
                try
                {
                    return Font.CreateDynamicFontFromOSFont(wanted, 32);
                }
                catch
                {
                }
            }
            try
            {
                // The TextMeshPro font type is found by name at runtime. If the type or its
                // sourceFontFile property is missing, both game-font passes are skipped.
                Type tmpFont = AccessTools.TypeByName("TMPro.TMP_FontAsset");
                PropertyInfo sourceFile = tmpFont == null ? null : AccessTools.Property(tmpFont, "sourceFontFile");
                if (tmpFont != null && sourceFile != null)
                {
                    Font found = null;
                    string menuFont = VanillaStyle.FontName;
                    // The first pass needs an asset whose name exactly equals the menu font name,
                    // and it is skipped when that name is empty.
                    if (menuFont != "")
                    {
                        foreach (UnityEngine.Object asset in Resources.FindObjectsOfTypeAll(tmpFont))
                        {
                            if (asset != null && asset.name == menuFont)
                            {
                                Font font = sourceFile.GetValue(asset) as Font;
                                if (font != null)
                                {
                                    Plugin.Log.LogInfo("UI font: using the game's menu font '" + menuFont + "' (" + font.name + ").");
                                    return font;
                                }
                            }
                        }
                    }
                    // The second pass takes the first asset whose name contains none of the three
                    // excluded words and that has a usable source font.
                    foreach (UnityEngine.Object asset in Resources.FindObjectsOfTypeAll(tmpFont))
                    {
                        if (asset == null) continue;
                        string name = asset.name ?? "";
                        if (name.IndexOf("Liberation", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("Fallback", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("Emoji", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            Font font = sourceFile.GetValue(asset) as Font;
                            if (font != null)
                            {
                                found = font;
                                Plugin.Log.LogInfo("UI font: using the game's '" + name + "' (" + font.name + ").");
                                break;
                            }
                        }
                    }
                    if (found != null) return found;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Game font lookup failed: " + ex.Message);
            }
            try
            {
                // The list of system fonts is the last step. If this also fails or throws, the
                // method returns null.
                Font system = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Impact", "Arial Black", "Arial" }, 32);
                if (system != null)
                {
                    Plugin.Log.LogInfo("UI font: using a system font (game font not available to the mod).");
                    return system;
                }
            }
            catch
            {
            }
            return null;
        }

        // --------------------------------------------------------------- drawing helpers -----

        private void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _texWhite);
            GUI.color = prev;
            // The covered rect is recorded for the cursor cover only while that feature is on and
            // no probe pass is running.
            if (_cursorCoverOn && !_probeOn) NoteCursorCover(r, c);
        }

        /// <summary>
        /// All four strips lie inside r, so the border does not enlarge the rect. The corners are
        /// painted twice, which darkens them when c is translucent.
        /// </summary>
        private void Border(Rect r, Color c, float t = 2f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        // A flat panel: themed fill + border, an accent strip when selected, and a focus ring in pad mode.
        private void Box(Rect r, bool selected = false, bool hovered = false, bool dim = false)
        {
            ClassTheme.Palette pal = ClassTheme.Cur;
            // Dim wins over selected, and selected wins over hovered, for the fill color.
            Fill(r, dim ? pal.PanelDim : selected ? pal.PanelSel : hovered ? pal.PanelHi : pal.Panel);
            Border(r, selected || hovered ? Accent : pal.Line, selected || hovered ? 2f : 1f);
            if (selected) Fill(new Rect(r.x, r.y, 5f, r.height), Accent);
            // In pad mode, focus is shown as a black outer ring, a white ring inside it and a
            // 3-unit accent border on the rect itself.
            if (hovered && _padMode)
            {
                Border(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), new Color(0f, 0f, 0f, 0.9f), 2f);
                Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Color.white, 2f);
                Border(r, Accent, 3f);
            }
        }

        private void ShadowLabel(Rect r, string text, GUIStyle style, Color color, float offset = 2f)
        {
            // Tags are rescaled before fitting so the measurement uses the final text sizes. A
            // probe pass measures and returns without drawing.
            text = ScaleSizeTags(text);
            style = FitStyle(style, text, r);
            NoteHudSize(style, text);
            bool large = IsLarge(style);
            if (_probeOn)
            {
                ProbeText(r, text, style);
                return;
            }
            // On an accent fill, the text is drawn once in the theme's OnAccent color with no
            // shadow. Its contrast is reported against the accent, not the worst background.
            if (_onFill)
            {
                color = new Color(ClassTheme.Cur.OnAccent.r, ClassTheme.Cur.OnAccent.g, ClassTheme.Cur.OnAccent.b, color.a);
                Color fillPrevColor = style.normal.textColor;
                bool fillPrevRich = style.richText;
                style.richText = true;
                style.normal.textColor = color;
                GUI.Label(r, ShadowText(text), style);
                style.normal.textColor = fillPrevColor;
                style.richText = fillPrevRich;
                // The lower 3:1 contrast target is used for large text and 4.5:1 otherwise.
                ClassTheme.Report(text, WithGuiAlpha(color), Accent, large ? 3f : 4.5f);
                return;
            }
            color = ReadableText(color, large);
            ClassTheme.Report(text, WithGuiAlpha(color), ClassTheme.Cur.WorstBg, large ? 3f : 4.5f);
            Color prevColor = style.normal.textColor;
            bool prevRich = style.richText;
            style.richText = true;
            Color shadow = VanillaStyle.Shadow;
            // The shadow alpha is capped at 0.75 and then multiplied by the text alpha, so the
            // shadow fades with the text.
            style.normal.textColor = new Color(shadow.r, shadow.g, shadow.b, Mathf.Min(shadow.a, 0.75f) * color.a);
            // The offset is capped at 2 and scaled by the game's shadow offset. For example,
            // offset 2 with ShadowOffset 3 gives 3.
            offset = Mathf.Min(offset, 2f) * VanillaStyle.ShadowOffset / 2f;
            // The shadow uses tag-stripped text so color tags do not tint it. The styles are
            // shared, so textColor and richText are restored afterwards.
            GUI.Label(new Rect(r.x + offset, r.y + offset, r.width, r.height), ShadowText(text), style);
            style.normal.textColor = color;
            GUI.Label(r, text, style);
            style.normal.textColor = prevColor;
            style.richText = prevRich;
        }

        private void Label(Rect r, string text, GUIStyle style)
        {
            text = ScaleSizeTags(text);
            GUIStyle fitted = FitStyle(style, text, r);
            NoteHudSize(fitted, text);
            if (_probeOn)
            {
                ProbeText(r, text, fitted);
                return;
            }
            // Contrast is reported only when LogContrast is on. Unlike ShadowLabel, this path
            // never adjusts the color.
            if (Plugin.Cfg.LogContrast.Value)
                ClassTheme.Report(text, WithGuiAlpha(fitted.normal.textColor), ClassTheme.Cur.WorstBg, IsLarge(fitted) ? 3f : 4.5f);
            GUI.Label(r, text, fitted);
        }

        private bool IsLarge(GUIStyle s)
        {
            // The threshold follows the font multiplier. At _fontMul 1 a style counts as large
            // from size 20; at 1.5, RoundToInt(31.5) is 32, so from 31.
            return s.fontSize >= Mathf.RoundToInt(21f * _fontMul) - 1;
        }

        private static Color WithGuiAlpha(Color c)
        {
            // Multiplying by the current GUI alpha makes contrast reports reflect fades applied
            // through GUI.color.
            return new Color(c.r, c.g, c.b, c.a * GUI.color.a);
        }

        private Color ReadableText(Color c, bool large)
        {
            // Readable colors depend on the theme, so the cache resets whenever ClassTheme.Version
            // changes.
            if (_readableVersion != ClassTheme.Version)
            {
                _readable.Clear();
                _readableVersion = ClassTheme.Version;
            }
            // The key uses the opaque color, so alpha variants of one color share an entry. The
            // original alpha is put back on return.
            var key = (new Color(c.r, c.g, c.b, 1f), large);
            if (!_readable.TryGetValue(key, out Color readable))
            {
                readable = ClassTheme.Readable(key.Item1, ClassTheme.Target.WorstBg, large ? 3f : 4.5f);
                if (_readable.Count > 512) _readable.Clear();
                _readable[key] = readable;
            }
            return new Color(readable.r, readable.g, readable.b, c.a);
        }

        // Rescales <size=N> tags by the font multiplier and remaps <color=#...> tags to readable theme colors.
        private string ScaleSizeTags(string text)
        {
            if (_tagVersion != ClassTheme.Version)
            {
                _sizeTagCache.Clear();
                _tagVersion = ClassTheme.Version;
            }
            // Sizes are rescaled only when _fontMul is at least 1.01. Color tags are remapped at
            // any scale.
            bool scaleSizes = _fontMul >= 1.01f && text.IndexOf("<size=", StringComparison.Ordinal) >= 0;
            bool recolor = text.IndexOf("<color=#", StringComparison.Ordinal) >= 0;
            if (!scaleSizes && !recolor) return text;
            // Results are cached by the original text and dropped on a theme change, because
            // remapped colors depend on the palette.
            if (_sizeTagCache.TryGetValue(text, out string result)) return result;
            result = text;
            if (recolor)
            {
                ClassTheme.Palette pal = ClassTheme.Target;
                result = ColorTag.Replace(result, m =>
                {
                    string hex = m.Groups[1].Value.ToLowerInvariant();
                    Color parsed;
                    // Two specific hex values map to the palette's accent text and muted colors.
                    // Any other parseable color is pushed to 4.5:1 against the worst background,
                    // and unparseable text falls back to the main text color.
                    Color shown = hex == "ffb21e" ? pal.AccentText
                        : hex == "9a9ca0" ? pal.Muted
                        : ColorUtility.TryParseHtmlString("#" + hex, out parsed) ? ClassTheme.Readable(parsed, pal.WorstBg, 4.5f)
                        : pal.Text;
                    if (Plugin.Cfg.LogContrast.Value) ClassTheme.Report(text, shown, pal.WorstBg, 4.5f);
                    // The second captured group is kept after the new hex value.
                    return "<color=" + VanillaStyle.Hex(shown) + m.Groups[2].Value + ">";
                });
            }
            if (scaleSizes)
            {
                // Each size is multiplied and rounded; for example, <size=20> at _fontMul 1.25
                // becomes <size=25>.
                result = SizeTag.Replace(result, m =>
                    string.Format("<size={0}>", Mathf.RoundToInt(int.Parse(m.Groups[1].Value) * _fontMul)));
            }
            if (_sizeTagCache.Count > 500) _sizeTagCache.Clear();
            _sizeTagCache[text] = result;
            return result;
        }

        /// <summary>
        /// Drops the fit, tag, shadow-text and layout caches, so following draws measure and
        /// rewrite text again.
        /// </summary>
        private void ClearFitCache()
        {
            _fitCache.Clear();
            _sizeTagCache.Clear();
            _shadowText.Clear();
            ClearLayoutCache();
        }

        private float TextH(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            // The width is rounded for the key, so widths that differ by a fraction share one
            // entry. Empty text returns 0 and measuring uses a width of at least 10.
            var key = (style, text, Mathf.RoundToInt(width));
            if (_textHCache.TryGetValue(key, out float height)) return height;
            _measure.text = ScaleSizeTags(text);
            height = style.CalcHeight(_measure, Mathf.Max(10f, width));
            if (_textHCache.Count > 3000) _textHCache.Clear();
            _textHCache[key] = height;
            return height;
        }

        private GUIStyle Sized(GUIStyle s, int size)
        {
            // Each copy is cached per pair of source style and size, so repeated fits reuse one
            // GUIStyle instead of allocating a new one.
            if (size == s.fontSize) return s;
            if (!_sizedStyles.TryGetValue((s, size), out GUIStyle sized))
            {
                sized = new GUIStyle(s) { fontSize = size };
                _sizedStyles[(s, size)] = sized;
            }
            return sized;
        }

        // Grows wrapped text to fill a tall box (if enabled), otherwise shrinks it down to the readable floor until it fits.
        private GUIStyle FitStyle(GUIStyle s, string text, Rect r)
        {
            // Empty text, a rect narrower than 2 or a style with no explicit font size is returned
            // unchanged.
            if (string.IsNullOrEmpty(text) || r.width < 2f || s.fontSize <= 0) return s;
            // Non-wrapping text is passed through DigitShape before it is measured and used in the
            // cache key.
            if (!s.wordWrap) text = DigitShape(text);
            var key = (s, text, Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
            if (_fitCache.TryGetValue(key, out GUIStyle cached)) return cached;
            _measure.text = text;
            GUIStyle best = s;
            // Growing needs wrapping, the FitTextToBoxes setting and a box at least 2.2 lines
            // tall. Sizes are tried from the largest down, and the first that fits with a 4-unit
            // margin wins. For example, size 16 with MaxTextGrow 1.5 tries 24 down to 17. If none
            // fits, the shrink loop runs.
            if (s.wordWrap && Plugin.Cfg.FitTextToBoxes.Value && r.height >= s.lineHeight * 2.2f)
            {
                for (int size = Mathf.RoundToInt(s.fontSize * Mathf.Clamp(Plugin.Cfg.MaxTextGrow.Value, 1f, 2f)); size > s.fontSize; size--)
                {
                    GUIStyle grown = Sized(s, size);
                    if (grown.CalcHeight(_measure, r.width) <= r.height - 4f)
                    {
                        if (_fitCache.Count > 3000) _fitCache.Clear();
                        _fitCache[key] = grown;
                        return grown;
                    }
                }
            }
            // The readable floor is converted into style units by dividing by the UI scale. For
            // example, MinReadablePx 12 at scale 1.5 gives 8, raised to the hard minimum of 9.
            int minPx = Mathf.CeilToInt(MinReadablePx() / Mathf.Max(0.1f, _lastUiScale));
            // Because the floor never exceeds the current size, the loop runs at least once. If
            // nothing fits, the style at the floor size is returned.
            int floor = Mathf.Min(s.fontSize, Mathf.Max(9, minPx));
            for (int size = s.fontSize; size >= floor; size--)
            {
                GUIStyle sized = Sized(s, size);
                best = sized;
                bool fits;
                if (sized.wordWrap)
                {
                    // Wrapped text only needs to fit in height. Single-line text must fit in width
                    // and may overrun the height by up to 8 units.
                    fits = sized.CalcHeight(_measure, r.width) <= r.height + 1f;
                }
                else
                {
                    Vector2 need = sized.CalcSize(_measure);
                    fits = need.x <= r.width + 1f && need.y <= r.height + 8f;
                }
                if (fits) break;
            }
            if (_fitCache.Count > 3000) _fitCache.Clear();
            _fitCache[key] = best;
            return best;
        }

        private bool Btn(Rect r, string label, bool enabled = true)
        {
            return UBtn(r, label, BtnKind.Secondary, enabled);
        }

        private bool Hover(Rect r)
        {
            // Hover is off during probe passes, and also while a dialog is open for controls drawn
            // outside it.
            if (_probeOn || (_dialogOpen && !_inDialog)) return false;
            // Focus is registered before the mode check, so mouse-mode controls still join the pad
            // focus order.
            bool focused = RegisterFocus(r);
            if (_padMode) return focused;
            bool over = r.Contains(Event.current.mousePosition);
            if (over && Event.current.type == EventType.Repaint)
                _hoverIdThisFrame = Mathf.RoundToInt(r.x) * 131 + Mathf.RoundToInt(r.y) * 7 + Mathf.RoundToInt(r.width);
            return over;
        }

        private bool Clicked(Rect r)
        {
            // The invisible button plays the click sound only for mouse clicks. Pad activation
            // returns true without playing it here.
            bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (clicked) MenuSound(true);
            return clicked || PadActivated(r);
        }

        // Plays the hover sound once when the hovered control changes between repaints.
        private void EndHoverFrame()
        {
            // Runs only on repaint. -1 means nothing was hovered, so moving off every control
            // updates the id silently.
            if (Event.current.type != EventType.Repaint) return;
            if (_hoverIdThisFrame != _hoverId)
            {
                if (_hoverIdThisFrame != -1) MenuSound(false);
                _hoverId = _hoverIdThisFrame;
            }
            _hoverIdThisFrame = -1;
        }

        private void Bar(Rect r, float frac, Color color)
        {
            Fill(r, new Color(0f, 0f, 0f, 0.6f));
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(frac), r.height), color);
            // Divider count is the width divided by 28, rounded and kept between 4 and 30. A width
            // of 280 gives 10 segments and 9 dividers; a width of 50 still gets 4 segments.
            int segments = Mathf.Clamp(Mathf.RoundToInt(r.width / 28f), 4, 30);
            for (int i = 1; i < segments; i++)
                Fill(new Rect(r.x + r.width * i / segments - 1f, r.y, 2f, r.height), new Color(0f, 0f, 0f, 0.55f));
            Border(r, new Color(1f, 1f, 1f, 0.15f), 1f);
        }

        private static void MenuSound(bool click)
        {
            MenuSound(click ? UiSound.Click : UiSound.Hover);
        }

        // Our own UI audio first; otherwise the game's MenuManager hover/click effects, found by reflection.
        private static void MenuSound(UiSound kind)
        {
            if (_probeOn) return;
            // The confirm time is recorded before the sound setting is checked, so the confirm pop
            // still appears with sounds turned off.
            if (kind == UiSound.Confirm) NoteConfirm();
            if (!Plugin.Cfg.UiSounds.Value) return;
            try
            {
                if (UiAudio.Play(kind)) return;
                UiAudio.Fallback++;
                // The flag is set before the lookup, so a failed reflection search is not retried
                // on later sounds.
                if (!_soundLookupDone)
                {
                    _soundLookupDone = true;
                    Type menuManager = AccessTools.TypeByName("MenuManager");
                    if (menuManager != null)
                    {
                        _clickMethod = AccessTools.Method(menuManager, "MenuEffectClick");
                        _hoverMethod = AccessTools.Method(menuManager, "MenuEffectHover");
                        _mmInstance = AccessTools.Field(menuManager, "instance");
                    }
                    if (_clickMethod == null)
                        Game.WarnOnce("UI sounds: the game's menu sounds weren't found; the mod's menus are silent.");
                }
                MethodInfo method = kind == UiSound.Hover ? _hoverMethod : _clickMethod;
                object manager = _mmInstance?.GetValue(null);
                if (method == null || manager == null) return;
                // Arguments are built once per sound kind and reused on later calls. Any exception
                // in this path is swallowed, so a missing sound never stops drawing.
                if (!SoundArgs.TryGetValue(kind, out object[] args))
                {
                    args = BuildArgs(method, kind);
                    SoundArgs[kind] = args;
                }
                if (args != null) method.Invoke(manager, args);
            }
            catch
            {
            }
        }

        // Fills the sound method's parameters: enums pick the first value whose name matches the sound, else defaults.
        private static object[] BuildArgs(MethodInfo method, UiSound kind)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                if (p.ParameterType.IsEnum)
                {
                    // Starts with the enum's first value. Then, for each wanted word in order, it
                    // takes the first enum name containing that word, ignoring case.
                    object value = Enum.GetValues(p.ParameterType).GetValue(0);
                    if (SoundNames.TryGetValue(kind, out string[] wanted))
                    {
                        string[] names = Enum.GetNames(p.ParameterType);
                        foreach (string word in wanted)
                        {
                            string match = Array.Find(names, nm => nm.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (match != null)
                            {
                                value = Enum.Parse(p.ParameterType, match);
                                break;
                            }
                        }
                    }
                    args[i] = value;
                }
                else if (p.HasDefaultValue)
                {
                    // Parameters with defaults get those defaults, other value types get their
                    // zero value and references get null.
                    args[i] = p.DefaultValue;
                }
                else if (p.ParameterType.IsValueType)
                {
                    args[i] = Activator.CreateInstance(p.ParameterType);
                }
                else
                {
                    args[i] = null;
                }
            }
            return args;
        }

        internal static void NoteConfirm()
        {
            RpgRuntime runtime = Instance;
            // The time is recorded only while the menu is open and not probing. DrawConfirmPop
            // reads it.
            if (runtime != null && runtime._menuOpen && !_probeOn)
                runtime._confirmAt = Time.unscaledTime;
        }

        // A short confirm tick that pops in above the menu and fades out.
        private void DrawConfirmPop()
        {
            if (!_menuOpen || Event.current.type != EventType.Repaint) return;
            float age = Time.unscaledTime - _confirmAt;
            if (age < 0f || age > ConfirmPopTime) return;
            bool still = ReducedMotion;
            // Fully visible until 0.35 s, then fades to zero by 0.70 s. For example, at age 0.5
            // the alpha is about 0.57.
            float alpha = 1f - Mathf.Clamp01((age - 0.35f) / 0.35f);
            // Scales from 0.6 to 1 over 0.12 s, with a sine overshoot of up to 0.08 until 0.24 s.
            // At 0.12 s the size is 54×1.08, about 58.
            float pop = still ? 1f : Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(age / 0.12f)) + (age < 0.24f ? 0.08f * Mathf.Sin(age / 0.24f * Mathf.PI) : 0f);
            float bottom = (_tplOn ? _rActions.y : _contentBottom) - PromptGapTight;
            float size = 54f * pop;
            // The rise is added to y, so the icon starts 12 units lower and settles upward over
            // 0.15 s.
            float rise = still ? 0f : (1f - Mathf.Clamp01(age / 0.15f)) * 12f;
            Rect r = new Rect(_menuWin.center.x - size / 2f, bottom - size + rise, size, size);
            Color prev = GUI.color;
            // The finally block restores GUI.color even if an icon draw throws.
            try
            {
                GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
                StatusIcon(r, UiStatus.Available, new Color(StAvail.r, StAvail.g, StAvail.b, 0.95f));
                StatusIcon(Inset(r, size * 0.24f), UiStatus.Equipped, new Color(0.05f, 0.08f, 0.05f, 1f));
                if (!still && _tplOn)
                {
                    float sweep = Mathf.Clamp01(age / 0.35f);
                    Fill(new Rect(_rActions.x, _rActions.y, _rActions.width * sweep, 2f), StAvail);
                }
            }
            finally
            {
                GUI.color = prev;
            }
        }

        private float DetailFade()
        {
            // Returns a 0-to-1 fade over DetailFadeTime since the detail last changed, or full
            // opacity under reduced motion.
            if (ReducedMotion) return 1f;
            return Mathf.Clamp01((Time.unscaledTime - _detailChangedAt) / DetailFadeTime);
        }

        private void DrawIcon(Rect r, string key, Color c)
        {
            // Draws only on repaint and not during probe passes. The tint alpha is multiplied by
            // the current GUI alpha, and the icon keeps its aspect ratio.
            if (Event.current.type != EventType.Repaint || _probeOn) return;
            Texture2D icon = IconOf(key);
            if (icon == null) return;
            Color prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit, true);
            GUI.color = prev;
        }
    }
}
