/*
 * Draws the mod's screen layer with Unity's immediate-mode GUI: teammate health for healer roles,
 * and the drawing and input helpers the menus share. DrawTeamHealth checks class, level and how
 * fresh the host's health data is, re-sorts the mate order when flagged, then hands off to
 * DrawMateBars and DrawMateList, which both walk _mateOrder. Text passes through ScaleSizeTags,
 * FitStyle and ReadableText, and each keeps a dictionary cache that is wiped when it grows past a
 * limit or when ClassTheme.Version changes. Boxes and bars are built from tinted texture fills.
 * Hover, Clicked and EndHoverFrame track the hovered control across one repaint and play menu
 * sounds through MenuSound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG;

// everything drawn to the screen and every click. skin colours come from ClassTheme.
internal sealed partial class RpgRuntime {

    // teammate health. a medic, or a mimic with the triage perk, sees bars over
    // teammates that are close and a list of the whole team. critical or downed
    // teammates off screen get an arrow at the screen's edge instead.
    // with triage debugging on, why nothing is drawn is logged every few seconds.
    private void DrawTeamHealth(float vw, float vh) {
        // reset first so every early return leaves no list rect; only DrawMateList sets it again.
        _triageRect = Rect.zero;
        // diagnostics run only on Repaint, since OnGUI also runs for layout and input events, and
        // at most once every 3 seconds through _triageDiagAt.
        bool diag = Plugin.Cfg.TriageDebug.Value && Event.current.type == EventType.Repaint
                    && Time.unscaledTime >= _triageDiagAt;
        // only the logging is skipped when diag is off; the interpolated message is still built at
        // each call.
        void Why(string s) { if (diag) Plugin.Log.LogInfo("[triage] " + s); }
        if (diag) { _triageDiagAt = Time.unscaledTime + 3f; _triageDiag.Clear(); }

        if (!SeesTeamHealth) {
            Why($"1 activation: off - class '{CurrentId}' (Medic, or Mimic with mimic.triage {ClassStat("mimic.triage"):0.#})");
            return;
        }
        if (!Game.InLevel()) { Why("1 activation: not in a level"); return; }
        if (_mates.Count == 0) {
            Why($"3 health data: nothing from the host yet (last message {Time.unscaledTime - _matesAt:0.0}s ago; solo = no teammates)");
            return;
        }
        // data older than 6 seconds counts as stale and nothing is drawn, so frozen health never
        // shows; e.g. last message at 100.0s and now 106.5s gives 6.5 > 6 and returns.
        if (Time.unscaledTime - _matesAt > 6f) {
            Why($"3 health data: stale ({Time.unscaledTime - _matesAt:0.0}s since the host's last update)");
            return;
        }

        // refreshed before any avatar is read; mates still without an Avatar are skipped by the
        // bars and placed at zero by MatePos.
        RefreshMateAvatars(false);
        Camera cam = Camera.main;
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null) { Why("2 creation: no local player"); return; }
        // the avatar count is for this log line only; the range shown uses the same clamp as
        // DrawMateBars, e.g. config 30 plus stat 10 gives 40m.
        if (diag) {
            int avatars = 0;
            foreach (Mate m in _mates.Values) if (m.Avatar != null) avatars++;
            Why($"ok: {_mates.Count} teammate(s) from the host, {avatars} avatar(s) found, "
                + $"bars {(Plugin.Cfg.TriageBars.Value ? "on" : "OFF in Controls")}, "
                + $"list {(Plugin.Cfg.TriageList.Value ? "on" : "off")}, "
                + $"camera {(cam == null ? "MISSING" : cam.name + (cam.targetTexture != null ? $" (renders {cam.targetTexture.width}x{cam.targetTexture.height}, screen {Screen.width}x{Screen.height})" : ""))}, "
                + $"range {Mathf.Clamp(Plugin.Cfg.TriageRange.Value + ClassStat("medic.triage_range"), 5f, 120f):0}m");
        }
        // carries the diag decision into DrawMateBars so the per-mate lines are logged on the same
        // repaint as the summary.
        _triageDiagOn = diag;
        // the sort reruns only when _mateOrderDirty is set: downed mates first, then ascending
        // health fraction, e.g. 0.8, down, 0.3 becomes down, 0.3, 0.8.
        if (_mateOrderDirty) {
            _mateOrderDirty = false;
            _mateOrder.Clear();
            _mateOrder.AddRange(_mates.Values);
            _mateOrder.Sort((a, b) => {
                if (a.Down == b.Down) return Frac(a).CompareTo(Frac(b)); // most hurt first
                return a.Down ? -1 : 1;
            });
        }

        EnsureScanTextures();
        // the bars need a camera to project positions; the list does not, so it still draws
        // without one.
        if (Plugin.Cfg.TriageBars.Value && cam != null) DrawMateBars(cam, local, vw, vh);
        if (Plugin.Cfg.TriageList.Value) DrawMateList(local, vw, vh);
    }

    /// <summary>
    /// world position used for both distance and projection: zero without an avatar, the death head
    /// when downed and one exists, else the avatar itself.
    /// </summary>
    Vector3 MatePos(Mate m) {
        PlayerAvatar a = m.Avatar;
        if (a == null) return Vector3.zero;
        PlayerDeathHead head = m.Down ? Game.DeathHead(a) : null;
        return head != null ? head.transform.position : a.transform.position;
    }

    private void DrawMateBars(Camera cam, PlayerAvatar local, float vw, float vh) {
        // the smaller of the triage range (config plus medic.triage_range, clamped 5..120) and the
        // performance range (clamped 10..120); e.g. 50+20=70 against 40 gives 40m.
        float range = Mathf.Min(Mathf.Clamp(Plugin.Cfg.TriageRange.Value + ClassStat("medic.triage_range"), 5f, 120f),
                                Mathf.Clamp(Plugin.Cfg.PerfBarRange.Value, 10f, 120f));
        // floored at 0.01 because px and py are divided by it.
        float s = Mathf.Max(0.01f, _lastUiScale);
        // every size grows with _fontMul; margin is both the inset that counts as off screen and
        // where arrows are placed.
        float fullW = 70f * _fontMul, barH = 7f * _fontMul, lineH = 18f * _fontMul, margin = 36f * _fontMul, ptr = 16f * _fontMul;
        Vector3 localPos = local.transform.position;
        CollectKeepClear(vw, vh);
        // colour and matrix are saved so the arrow's rotation and the tints can be undone per mate
        // and after the loop.
        Color oldC = GUI.color;
        Matrix4x4 oldM = GUI.matrix;
        GUIStyle tiny = ScanStyle();

        foreach (Mate m in _mateOrder) {
            if (m.Avatar == null) { if (_triageDiagOn) Plugin.Log.LogInfo($"[triage]   actor {m.Actor}: no avatar found"); continue; }
            Vector3 pos = MatePos(m);
            float dist = Vector3.Distance(localPos, pos);
            Color col = HealthColor(m);
            // the label anchor sits 0.5 above a downed mate's position and 2.1 above a standing
            // one's.
            Vector3 headPos = pos + Vector3.up * (m.Down ? 0.5f : 2.1f);
            Vector3 sp = Game.ToScreen(cam, headPos);
            // e.g. Screen.height 1080, sp.y 800 and s 1.5 give py = 280 / 1.5 ≈ 187.
            float px = sp.x / s, py = (Screen.height - sp.y) / s; // flip Y (screen->GUI), divide by uiScale
            bool behind = sp.z < 0f;
            // anything behind the camera or within margin of an edge is off; such mates never get
            // a bar, even in range.
            bool off = behind || px < margin || px > vw - margin || py < margin || py > vh - margin;

            if (_triageDiagOn) Plugin.Log.LogInfo($"[triage]   {m.Name} ({m.Actor}): "
                + $"{(m.Down ? "down" : $"{m.Hp}/{m.Max}")}, {dist:0}m, screen ({px:0},{py:0}) of {vw:0}x{vh:0}"
                + (behind ? " - behind you" : off ? " - off screen (arrow only if critical / down)" : dist > range ? " - out of range" : " - drawn"));

            if (off) {
                // off screen: an arrow pointing FROM HERE at them - only for the critical and the downed
                if (!Critical(m) && !m.Down) continue;
                // a point behind the camera is mirrored through the screen centre so the arrow
                // points the right way; e.g. vw 1280 and px 300 becomes 980.
                if (behind) { px = vw - px; py = vh - py; }
                Vector2 center = new Vector2(vw / 2f, vh / 2f);
                Vector2 dir = new Vector2(px, py) - center;
                // a point at the exact centre has no direction, so it falls back to up.
                if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;
                dir.Normalize();
                // kx and ky are how far along dir the inset edges lie; the smaller is where the
                // ray leaves the inset box, e.g. 1280x720, margin 36, dir (1,0): kx 604, ky huge,
                // ep (1244,360).
                float kx = (vw / 2f - margin) / Mathf.Max(0.001f, Mathf.Abs(dir.x));
                float ky = (vh / 2f - margin) / Mathf.Max(0.001f, Mathf.Abs(dir.y));
                Vector2 ep = center + dir * Mathf.Min(kx, ky);
                GUI.color = col;
                // the pivot is passed as ep * s, in unscaled pixels, while the rect below is in
                // scaled GUI units.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f, ep * s);
                GUI.DrawTexture(new Rect(ep.x - ptr * 0.6f, ep.y - ptr * 0.6f, ptr * 1.2f, ptr * 1.2f), _texTri);
                // the matrix is restored before the label so the text is not rotated.
                GUI.matrix = oldM;
                GUI.color = Color.white;
                // the label is pulled back toward the centre by 1.6 arrow sizes along dir, then
                // moved off the HUD by AvoidHud.
                Rect at = AvoidHud(new Rect(ep.x - 60f * _fontMul - dir.x * ptr * 1.6f, ep.y - lineH / 2f - dir.y * ptr * 1.6f,
                                 120f * _fontMul, lineH), vw, vh);
                ShadowLabel(at, Mark(m) + m.Name + " " + dist.ToString("0") + "m", tiny, col, 2f);
                continue;
            }

            // far away: no bar
            if (dist > range) continue;

            // one rect covers the text line, a 2-unit gap and the bar, centred on px and ending
            // above py.
            Rect bar = AvoidHud(new Rect(px - fullW / 2f, py - lineH - barH - 2f, fullW, lineH + barH + 2f), vw, vh);
            ShadowLabel(new Rect(bar.x - 30f, bar.y, bar.width + 60f, lineH),
                Mark(m) + (m.Down ? "DOWN " + dist.ToString("0") + "m" : m.BarText), tiny, col, 2f);
            Rect b = new Rect(bar.x, bar.y + lineH + 2f, fullW, barH);
            // a dark outline one unit wider on each side, drawn before the fill so the empty part
            // shows dark.
            GUI.color = new Color(0f, 0f, 0f, 0.55f); GUI.DrawTexture(new Rect(b.x - 1f, b.y - 1f, b.width + 2f, b.height + 2f), Texture2D.whiteTexture);
            // fill width is the bar width times Frac, e.g. 70 * 0.4 = 28.
            GUI.color = col; GUI.DrawTexture(new Rect(b.x, b.y, b.width * Frac(m), b.height), Texture2D.whiteTexture);
            GUI.color = oldC;
        }
        GUI.color = oldC; GUI.matrix = oldM;
    }

    // a team list at the left: name, health and a mini bar per mate, the rest as "+N more"
    private void DrawMateList(PlayerAvatar local, float vw, float vh) {
        // Y is clamped to 60..vh-200 to keep the list on screen, e.g. vh 720 with 650 configured
        // draws at 520.
        float x = S4, y = Mathf.Clamp(Plugin.Cfg.TriageListY.Value, 60f, vh - 200f), w = 230f * _fontMul, line = 20f * _fontMul, barH = 5f * _fontMul;
        Vector3 lp = local.transform.position;
        Color oldC = GUI.color;

        Label(new Rect(x, y, w, line), "<b>TEAM</b>", _smallLine);
        y += line;
        int drawn = 0;
        foreach (Mate m in _mateOrder) {
            // the first 7 mates are listed; the 8th iteration writes "+N more" with N = count - 7
            // (10 mates gives "+3 more"), rebuilding the string only when N changes.
            if (++drawn > 7) {
                int more = _mateOrder.Count - 7;
                if (more != _moreN) { _moreN = more; _moreText = $"+{more} more"; }
                ShadowLabel(new Rect(x, y, w, line), _moreText, _smallLine, new Color(0.82f, 0.84f, 0.86f), 2f);
                y += line;
                break;
            }
            Color col = HealthColor(m);
            // ListText is cached: rebuilt when empty, and every frame for downed mates because
            // their distance changes.
            if (m.ListText == "" || m.Down)
                m.ListText = m.Down ? "X " + m.Name + "  DOWN " + Vector3.Distance(lp, MatePos(m)).ToString("0") + "m"
                                    : Mark(m) + m.Name + "  " + m.Hp + "/" + m.Max;
            ShadowLabel(new Rect(x, y, w, line), m.ListText, _smallLine, col, 2f);
            y += line;
            GUI.color = new Color(0f, 0f, 0f, 0.5f); GUI.DrawTexture(new Rect(x, y, w * 0.6f, barH), Texture2D.whiteTexture);
            GUI.color = col; GUI.DrawTexture(new Rect(x, y, w * 0.6f * Frac(m), barH), Texture2D.whiteTexture);
            GUI.color = oldC;
            y += barH + 4f;
        }
        // the rect runs from the clamped Y to where drawing ended.
        float top = Mathf.Clamp(Plugin.Cfg.TriageListY.Value, 60f, vh - 200f);
        _triageRect = new Rect(x, top, w, y - top);
    }

    // ---- drawing -- color, text, boxes ------
    static Color Accent => ClassTheme.Cur.Accent;
    /// <summary>
    /// the accent mixed 35% toward white.
    /// </summary>
    static Color AccentSoft => Color.Lerp(ClassTheme.Cur.Accent, Color.white, 0.35f);
    static Color TextMain => ClassTheme.Cur.Text;
    static Color TextMuted => ClassTheme.Cur.Muted;
    static Color TextSecondary => ClassTheme.Cur.TextSec;

    // the shadow copy is drawn without colour tags, so it stays one dark colour
    string ShadowText(string text) {
        // text without a colour tag comes back as is; other text is stripped once and cached, and
        // the cache is dropped whole past 1000 entries.
        if (text.IndexOf("<color", StringComparison.Ordinal) < 0) return text;
        if (_shadowText.TryGetValue(text, out string plain)) return plain;
        plain = ColorTags.Replace(text, "");
        if (_shadowText.Count > 1000) _shadowText.Clear();
        _shadowText[text] = plain;
        return plain;
    }

    // the UI font: the configured OS font, else the game's own menu font (a TMP asset,
    // found by reflection), else any game font that isn't a fallback, else a system font
    Font LoadFont() {
        string want = Plugin.Cfg.UiFont.Value.Trim();
        // "auto" (any case) or a blank setting skips the OS font; a failed lookup falls through to
        // the game's fonts.
        if (!string.Equals(want, "auto", StringComparison.OrdinalIgnoreCase) && want.Length > 0) {
            try { return Font.CreateDynamicFontFromOSFont(want, 32); } catch { }
        }
        try {
            // the TMP type is found by name at runtime; if it or sourceFontFile is absent, both
            // passes are skipped.
            Type tmpFont = AccessTools.TypeByName("TMPro.TMP_FontAsset");
            PropertyInfo source = tmpFont == null ? null : AccessTools.Property(tmpFont, "sourceFontFile");
            if (tmpFont != null && source != null) {
                Font found = null;
                string menu = VanillaStyle.FontName;
                // first pass: an asset named exactly VanillaStyle.FontName, when that name is not
                // empty.
                if (menu != "") {
                    foreach (UnityEngine.Object asset in Resources.FindObjectsOfTypeAll(tmpFont)) {
                        if (asset != null && asset.name == menu && source.GetValue(asset) is Font f && f != null) {
                            Plugin.Log.LogInfo("UI font: using the game's menu font '" + menu + "' (" + f.name + ").");
                            return f;
                        }
                    }
                }
                // second pass: the first asset whose name contains none of Liberation, Fallback or
                // Emoji, ignoring case.
                foreach (UnityEngine.Object asset in Resources.FindObjectsOfTypeAll(tmpFont)) {
                    if (asset == null) continue;
                    string name = asset.name ?? "";
                    if (name.IndexOf("Liberation", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Fallback", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Emoji", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (source.GetValue(asset) is Font f && f != null) {
                        found = f;
                        Plugin.Log.LogInfo("UI font: using the game's '" + name + "' (" + f.name + ").");
                        break;
                    }
                }
                if (found != null) return found;
            }
        } catch (Exception e) {
            Plugin.Log.LogDebug("Game font lookup failed: " + e.Message);
        }
        try {
            // the first of these OS fonts that is present is used; if all fail, null is returned
            // and callers must cope with no font.
            Font sys = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Impact", "Arial Black", "Arial" }, 32);
            if (sys != null) {
                Plugin.Log.LogInfo("UI font: using a system font (game font not available to the mod).");
                return sys;
            }
        } catch { }
        return null;
    }

    private void Fill(Rect r, Color c) {
        // sub-half-unit rects and colours nearly invisible under GUI.color are skipped, e.g. alpha
        // 0.5 * 0.005 = 0.0025; they are also left out of HudTrace and cursor cover.
        if (r.width < 0.5f || r.height < 0.5f || c.a * GUI.color.a < 0.004f) return;
        if (HudTrace.Recording) HudTrace.Note("fill", r, c, "");
        Color oldC = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, _texWhite);
        GUI.color = oldC;
        if (_cursorCoverOn && !_probeOn) NoteCursorCover(r, c);
    }

    /// <summary>
    /// four strips of thickness t inside r; the corners overlap, so a translucent colour shows
    /// darker there.
    /// </summary>
    void Border(Rect r, Color c, float t = 2f) {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    void Box(Rect r, bool selected = false, bool hovered = false, bool muted = false) {
        ClassTheme.Palette p = ClassTheme.Cur;
        // fill priority is dim, then selected, then hovered, then plain.
        Fill(r, muted ? p.PanelDim : selected ? p.PanelSel : hovered ? p.PanelHi : p.Panel);
        bool lit = selected || hovered;
        Border(r, lit ? Accent : p.Line, lit ? 2f : 1f);
        // a selected box also gets a 5-unit accent stripe down its left edge.
        if (selected) Fill(new Rect(r.x, r.y, 5f, r.height), Accent);
        if (hovered && _padMode) {
            // pad focus: a dark, a white and an accent ring, so it reads on any background
            Border(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), new Color(0f, 0f, 0f, 0.9f), 2f);
            Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Color.white, 2f);
            Border(r, Accent, 3f);
        }
    }

    // text with the game's drop shadow, sized to fit its box and made readable on the theme.
    // on a fill it takes the theme's on-accent colour and no shadow.
    void ShadowLabel(Rect r, string text, GUIStyle style, Color color, float offset = 2f) {
        if (string.IsNullOrWhiteSpace(text) || r.width < 0.5f || r.height < 0.5f) return;
        if (HudTrace.Recording) HudTrace.Note("text", r, color, text);
        // tags are rewritten before fitting so FitStyle measures the string that is actually
        // drawn.
        text = ScaleSizeTags(text);
        style = FitStyle(style, text, r);
        NoteHudSize(style, text);
        bool large = IsLarge(style);
        // probe mode measures and returns without drawing.
        if (_probeOn) { ProbeText(r, text, style); return; }
        if (_onFill) {
            // on a fill the caller's alpha is kept but the rgb is replaced, and the contrast
            // report checks it against the accent.
            color = new Color(ClassTheme.Cur.OnAccent.r, ClassTheme.Cur.OnAccent.g, ClassTheme.Cur.OnAccent.b, color.a);
            Color fillOldC = style.normal.textColor;
            bool fillOldRich = style.richText;
            style.richText = true;
            style.normal.textColor = color;
            GUI.Label(r, ShadowText(text), style);
            style.normal.textColor = fillOldC;
            style.richText = fillOldRich;
            // 3 and 4.5 are the usual contrast ratios for large and normal text.
            ClassTheme.Report(text, WithGuiAlpha(color), Accent, large ? 3f : 4.5f);
            return;
        }
        color = ReadableText(color, large);
        ClassTheme.Report(text, WithGuiAlpha(color), ClassTheme.Cur.WorstBg, large ? 3f : 4.5f);
        Color oldC = style.normal.textColor;
        bool oldRich = style.richText;
        style.richText = true;
        Color shadow = VanillaStyle.Shadow;
        // shadow alpha is capped at 0.75 and scaled by the text's alpha, so fading text fades its
        // shadow too.
        style.normal.textColor = new Color(shadow.r, shadow.g, shadow.b, Mathf.Min(shadow.a, 0.75f) * color.a);
        // offset is capped at 2 then scaled by VanillaStyle.ShadowOffset / 2, e.g. ShadowOffset 3
        // gives a 3-unit shadow.
        offset = Mathf.Min(offset, 2f) * VanillaStyle.ShadowOffset / 2f;
        // the shadow gets the tag-free text so colour tags cannot override its dark colour.
        GUI.Label(new Rect(r.x + offset, r.y + offset, r.width, r.height), ShadowText(text), style);
        style.normal.textColor = color;
        GUI.Label(r, text, style);
        // the style's colour and richText are put back because the same style objects are shared
        // across calls.
        style.normal.textColor = oldC;
        style.richText = oldRich;
    }

    /// <summary>
    /// plain text: no shadow and no colour adjustment; contrast is only reported when LogContrast
    /// is on.
    /// </summary>
    void Label(Rect r, string text, GUIStyle style) {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (HudTrace.Recording) HudTrace.Note("text", r, style.normal.textColor, text);
        text = ScaleSizeTags(text);
        GUIStyle fit = FitStyle(style, text, r);
        NoteHudSize(fit, text);
        if (_probeOn) { ProbeText(r, text, fit); return; }
        if (Plugin.Cfg.LogContrast.Value)
            ClassTheme.Report(text, WithGuiAlpha(fit.normal.textColor), ClassTheme.Cur.WorstBg, IsLarge(fit) ? 3f : 4.5f);
        GUI.Label(r, text, fit);
    }

    /// <summary>
    /// large when the size is within one of 21 * _fontMul, e.g. _fontMul 1.2 rounds to 25, so 24
    /// and up count.
    /// </summary>
    bool IsLarge(GUIStyle s) => s.fontSize >= Mathf.RoundToInt(21f * _fontMul) - 1;

    /// <summary>
    /// GUI.color's alpha multiplies whatever is drawn, so the reported colour includes it.
    /// </summary>
    static Color WithGuiAlpha(Color c) => new Color(c.r, c.g, c.b, c.a * GUI.color.a);

    // a text colour nudged until it reads on the theme's worst background; cached per theme
    Color ReadableText(Color c, bool large) {
        // cached colours belong to one theme version and are dropped when it changes.
        if (_readableVersion != ClassTheme.Version) {
            _readable.Clear();
            _readableVersion = ClassTheme.Version;
        }
        // the key ignores alpha so every alpha shares one entry; the caller's alpha is put back on
        // return.
        var key = (new Color(c.r, c.g, c.b, 1f), large);
        if (!_readable.TryGetValue(key, out Color readable)) {
            readable = ClassTheme.Readable(key.Item1, ClassTheme.Target.WorstBg, large ? 3f : 4.5f);
            if (_readable.Count > 512) _readable.Clear();
            _readable[key] = readable;
        }
        return new Color(readable.r, readable.g, readable.b, c.a);
    }

    // colour tags become the theme's readable colours (the mod's gold and grey map to the
    // theme's accent text and muted), size tags grow with the font scale; cached per theme
    string ScaleSizeTags(string text) {
        if (_tagVersion != ClassTheme.Version) {
            _sizeTagCache.Clear();
            _tagVersion = ClassTheme.Version;
        }
        // size tags are rewritten only when _fontMul is at least 1.01; colour tags always are.
        bool sizes = _fontMul >= 1.01f && text.IndexOf("<size=", StringComparison.Ordinal) >= 0;
        bool colors = text.IndexOf("<color=#", StringComparison.Ordinal) >= 0;
        if (!sizes && !colors) return text;
        if (_sizeTagCache.TryGetValue(text, out string done)) return done;
        done = text;
        if (colors) {
            ClassTheme.Palette pal = ClassTheme.Target;
            // the two listed hex codes map to palette colours, other valid hex is made readable on
            // WorstBg, and unparsable hex becomes pal.Text; group 2 is kept after the new hex.
            done = ColorTag.Replace(done, m => {
                string hex = m.Groups[1].Value.ToLowerInvariant();
                Color c = hex == "ffb21e" ? pal.AccentText
                        : hex == "9a9ca0" ? pal.Muted
                        : ColorUtility.TryParseHtmlString("#" + hex, out Color parsed) ? ClassTheme.Readable(parsed, pal.WorstBg, 4.5f)
                        : pal.Text;
                if (Plugin.Cfg.LogContrast.Value) ClassTheme.Report(text, c, pal.WorstBg, 4.5f);
                return "<color=" + VanillaStyle.Hex(c) + m.Groups[2].Value + ">";
            });
        }
        if (sizes)
            done = SizeTag.Replace(done, m => $"<size={Mathf.RoundToInt(int.Parse(m.Groups[1].Value) * _fontMul)}>");
        if (_sizeTagCache.Count > 500) _sizeTagCache.Clear();
        _sizeTagCache[text] = done;
        return done;
    }

    void ClearFitCache() {
        _fitCache.Clear();
        _sizeTagCache.Clear();
        _shadowText.Clear();
        ClearLayoutCache();
    }

    float TextH(string text, GUIStyle style, float width) {
        if (string.IsNullOrEmpty(text)) return 0f;
        // width is rounded to whole units for the key; the measured width is floored at 10.
        var key = (style, text, Mathf.RoundToInt(width));
        if (_textHCache.TryGetValue(key, out float h)) return h;
        _measure.text = ScaleSizeTags(text);
        h = style.CalcHeight(_measure, Mathf.Max(10f, width));
        if (_textHCache.Count > 3000) _textHCache.Clear();
        _textHCache[key] = h;
        return h;
    }

    /// <summary>
    /// one copy per style and size, never evicted; asking for the style's own size returns the
    /// original.
    /// </summary>
    GUIStyle Sized(GUIStyle s, int size) {
        if (size == s.fontSize) return s;
        if (!_sizedStyles.TryGetValue((s, size), out GUIStyle sized)) {
            sized = new GUIStyle(s) { fontSize = size };
            _sizedStyles[(s, size)] = sized;
        }
        return sized;
    }

    // picks the font size for a box: roomy wrapped boxes may grow their text while it
    // still fits, everything else shrinks until it fits - never below a readable size
    GUIStyle FitStyle(GUIStyle s, string text, Rect r) {
        // empty text, a box under 2 wide, or a style with no explicit size (0) comes back
        // unchanged.
        if (string.IsNullOrEmpty(text) || r.width < 2f || s.fontSize <= 0) return s;
        // DigitShape is applied only to non-wrapping text, and the result is part of the cache
        // key.
        if (!s.wordWrap) text = DigitShape(text);
        var key = (s, text, Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
        if (_fitCache.TryGetValue(key, out GUIStyle cached)) return cached;
        _measure.text = text;
        GUIStyle fit = s;
        // growth is only tried for wrapped text in a box at least 2.2 lines tall, from fontSize
        // times the grow factor (clamped 1..2) downward, e.g. 14 at 1.5 tries 21..15; the first to
        // fit with 4 units spare wins.
        if (s.wordWrap && Plugin.Cfg.FitTextToBoxes.Value && r.height >= s.lineHeight * 2.2f) {
            for (int size = Mathf.RoundToInt(s.fontSize * Mathf.Clamp(Plugin.Cfg.MaxTextGrow.Value, 1f, 2f)); size > s.fontSize; size--) {
                GUIStyle big = Sized(s, size);
                if (big.CalcHeight(_measure, r.width) <= r.height - 4f) {
                    if (_fitCache.Count > 3000) _fitCache.Clear();
                    _fitCache[key] = big;
                    return big;
                }
            }
        }
        // the floor is MinReadablePx over the UI scale, at least 9 and never above the style's
        // size; e.g. 12 at scale 0.8 gives 15, so a 14 style cannot shrink. If nothing fits, the
        // floor size is used anyway.
        int readable = Mathf.CeilToInt(MinReadablePx() / Mathf.Max(0.1f, _lastUiScale));
        int floor = Mathf.Min(s.fontSize, Mathf.Max(9, readable));
        for (int size = s.fontSize; size >= floor; size--) {
            fit = Sized(s, size);
            bool fits;
            if (fit.wordWrap) {
                fits = fit.CalcHeight(_measure, r.width) <= r.height + 1f;
            } else {
                Vector2 sz = fit.CalcSize(_measure);
                // single-line text gets 1 unit of slack in width and 8 in height.
                fits = sz.x <= r.width + 1f && sz.y <= r.height + 8f;
            }
            if (fits) break;
        }
        if (_fitCache.Count > 3000) _fitCache.Clear();
        _fitCache[key] = fit;
        return fit;
    }

    bool Btn(Rect r, string label, bool enabled = true) => UBtn(r, label, BtnKind.Secondary, enabled);

    // mouse over (or pad focus on) a control; nothing is hovered behind an open dialog
    bool Hover(Rect r) {
        // probe mode hovers nothing, nor does anything outside an open dialog.
        if (_probeOn || (_dialogOpen && !_inDialog)) return false;
        bool focused = RegisterFocus(r);
        // on a pad, hover is focus and the mouse is ignored.
        if (_padMode) return focused;
        bool over = r.Contains(Event.current.mousePosition);
        if (over && Event.current.type == EventType.Repaint)
            _hoverIdThisFrame = Mathf.RoundToInt(r.x) * 131 + Mathf.RoundToInt(r.y) * 7 + Mathf.RoundToInt(r.width);
        return over;
    }

    bool Clicked(Rect r) {
        // an invisible button catches the mouse click; a pad activation also counts but plays no
        // sound here.
        bool hit = GUI.Button(r, GUIContent.none, GUIStyle.none);
        if (hit) MenuSound(true);
        return hit || PadActivated(r);
    }

    // once per repaint: moving onto a new control plays the hover sound
    void EndHoverFrame() {
        // must run after every control has drawn in the repaint; a sound plays only when hover
        // lands on a new control, not when it leaves to nothing (-1).
        if (Event.current.type != EventType.Repaint) return;
        if (_hoverIdThisFrame != _hoverId) {
            if (_hoverIdThisFrame != -1) MenuSound(false);
            _hoverId = _hoverIdThisFrame;
        }
        _hoverIdThisFrame = -1;
    }

    // a segmented progress bar
    void Bar(Rect r, float frac, Color color) {
        Fill(r, new Color(0f, 0f, 0f, 0.6f));
        Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(frac), r.height), color);
        // about one segment per 28 units, clamped 4..30; e.g. 200 wide gives 7 segments and 6
        // dividers.
        int segments = Mathf.Clamp(Mathf.RoundToInt(r.width / 28f), 4, 30);
        for (int i = 1; i < segments; i++)
            Fill(new Rect(r.x + r.width * i / segments - 1f, r.y, 2f, r.height), new Color(0f, 0f, 0f, 0.55f));
        Border(r, new Color(1f, 1f, 1f, 0.15f), 1f);
    }

    static void MenuSound(bool click) => MenuSound(click ? UiSound.Click : UiSound.Hover);

    // the mod's own UI audio first; else the game's menu sounds, looked up once by
    // reflection (missing = silent, one warning)
    static void MenuSound(UiSound kind) {
        if (_probeOn) return;
        // confirms are noted even when UI sounds are off.
        if (kind == UiSound.Confirm) NoteConfirm();
        if (!Plugin.Cfg.UiSounds.Value) return;
        try {
            if (UiAudio.Play(kind)) return;
            UiAudio.Fallback++;
            // the lookup runs once; a missing MenuManager leaves the methods null and later calls
            // return quietly.
            if (!_soundLookupDone) {
                _soundLookupDone = true;
                Type menuManager = AccessTools.TypeByName("MenuManager");
                if (menuManager != null) {
                    _clickMethod = AccessTools.Method(menuManager, "MenuEffectClick");
                    _hoverMethod = AccessTools.Method(menuManager, "MenuEffectHover");
                    _mmInstance = AccessTools.Field(menuManager, "instance");
                }
                if (_clickMethod == null) Game.WarnOnce("UI sounds: the game's menu sounds weren't found; the mod's menus are silent.");
            }
            MethodInfo method = kind == UiSound.Hover ? _hoverMethod : _clickMethod;
            // the instance is read from the static field on every call.
            object instance = _mmInstance?.GetValue(null);
            if (method == null || instance == null) return;
            // arguments are built once per kind and cached, a null result included, in which case
            // that kind never invokes.
            if (!SoundArgs.TryGetValue(kind, out object[] args)) {
                args = BuildArgs(method, kind);
                SoundArgs[kind] = args;
            }
            if (args != null) method.Invoke(instance, args);
        } catch { }
    }
}
