/*
 * Derives each class tab's colors from one class color and keeps the UI's current palette moving
 * toward it. Update is meant to be called every frame. When the class color or the game's style
 * version changes, it builds a new Target with Build, then either snaps Cur to it or eases Cur
 * there over a quarter second. It bumps Version on each new target and FrameVersion on every
 * change to Cur. Build composes tinted panels, then uses Readable and OnFill to pick text colors
 * that meet WCAG 2.x contrast against those panels, with Ratio and Luminance doing the measuring.
 * CheckAll audits every class palette up front, while Report logs weak pairs found at draw time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

/// <summary>
/// The color set for a class tab. Everything here is computed from ONE input — the class's own color
/// (class_types.json) — so each tab has its own accent while backgrounds, borders and reading colors stay
/// uniform and contrast-audited.
///
/// Colors are locked to a target (right after a class switch), then fade to a newly hovered/selected class.
/// The fade is a Lerp computed from the target color each frame, so there is nothing to restore on deselect.
/// </summary>
static class ClassTheme
{
    public const float TextRatio = 4.5f;    // WCAG 2.x; normal text
    public const float LargeRatio = 3f;  // large text (16px bold up) and small UI glyphs

    /// <summary>
    /// Fade length in seconds of unscaled time, so a fade still runs while the game's time scale is
    /// slowed or zero.
    /// </summary>
    const float Fade = 0.25f;

    /// <summary>The palette in effect right now — what the UI renders from this frame.</summary>
    public static Palette Cur { get; private set; }
    /// <summary>The palette being faded toward.</summary>
    public static Palette Target { get; private set; }
    /// <summary>Bumps when Cur's VALUES change — caches keyed by (version, sample) recompute on it.</summary>
    public static int Version { get; private set; }
    /// <summary>Bumps every frame the palette moves, including mid-fade — per-frame Texts write on it.</summary>
    public static int FrameVersion { get; private set; }

    static Palette _from;
    static float _fadeStart = -99f;
    /// <summary>
    /// No real key can equal this, since every key contains "|", so the first Update always builds
    /// a palette.
    /// </summary>
    static string _key = "\0";
    static bool _fading;

    /// <summary>
    /// Cur, Target and _from all start as the neutral palette, so the UI has colors before any
    /// Update and the first fade starts from neutral.
    /// </summary>
    static ClassTheme()
    {
        Palette neutral = Build(null);
        _from = Target = Cur = neutral;
    }

    /// <summary>
    /// A changed class color STARTS a fade but does not wait for it; callers pass instant=true so the palette
    /// holds exactly the composition it measured. With reduced effects on, changes snap too.
    /// </summary>
    public static void Update(string classColorHex, bool instant = false)
    {
        // The game's style version is part of the key, so a change in the game's own colors
        // rebuilds the palette even when the class color is unchanged.
        string key = classColorHex + "|" + VanillaStyle.Version;
        if (key != _key)
        {
            _key = key;
            // An empty, null or unparsable hex leaves this null, which Build turns into the
            // neutral tab.
            Color? classAccent = null;
            if (!string.IsNullOrEmpty(classColorHex) && ColorUtility.TryParseHtmlString(classColorHex, out Color parsed))
                classAccent = parsed;
            // The fade starts from whatever is on screen, including a half-finished fade, so
            // switching classes quickly never makes the colors jump.
            _from = Cur;
            Target = Build(classAccent);
            Version++;
            _fadeStart = Time.unscaledTime;
            // Decided now, not inside the fade: a snap must happen the instant the change arrives.
            _fading = !instant && !Plugin.Cfg.ReducedEffects.Value;
            if (!_fading) { Cur = Target; FrameVersion++; }
        }
        if (_fading)
        {
            // t runs from 0 to 1 over the fade; 0.0625 s in, t = 0.25 and the smoothstep gives
            // 0.25 × 0.25 × 2.5 ≈ 0.156, so the change eases in and out.
            float t = Mathf.Clamp01((Time.unscaledTime - _fadeStart) / Fade);
            t = t * t * (3f - 2f * t); // smoothstep
            Cur = Lerp(_from, Target, t);
            FrameVersion++;
            // At t = 1 the Lerp above has just set Cur to exactly Target, so stopping here leaves
            // the final palette in place.
            if (t >= 1f) _fading = false;
        }
    }

    // -- The palette --------------------------------------------------------------------------

    /// <summary>
    /// Everything one class tab paints with.
    /// </summary>
    public struct Palette
    {
        public Color Bg;
        public Color Panel;
        public Color PanelHi;
        public Color PanelSel;
        public Color PanelDim;
        public Color Accent;
        /// <summary>The accent adjusted to be readable as text on the panels.</summary>
        public Color AccentText;
        /// <summary>Text drawn ON Accent fills — chosen by measured contrast, never assumed.</summary>
        public Color OnAccent;
        public Color Text;
        public Color TextSec;
        public Color Muted;
        public Color Line;
        /// <summary>Worst-case background for text sitting in any panel state.</summary>
        public Color WorstBg => Lighter(Lighter(Panel, PanelHi), PanelSel);
    }

    /// <summary>
    /// The compositions. classAccent is the class's color straight from the data; null builds the pure
    /// neutral tab. Hues are never invented: the tints carry the class hue at low saturation, and the raw
    /// color is used at full strength for the accent. As TEXT it is adjusted until it reads on the panels.
    /// </summary>
    public static Palette Build(Color? classAccent)
    {
        Color accent = classAccent ?? NeutralAccent();
        // Forced opaque so the accent fill and the text colors derived from it are measured as
        // they are drawn.
        accent.a = 1f;
        Color.RGBToHSV(accent, out float h, out float s, out float v);
        // Tint saturation is 0.04 for the neutral tab, otherwise 45% of the class color's
        // saturation. For s = 0.8, t = 0.36, so Bg uses 0.36, Panel 0.324 and PanelDim 0.216.
        // Brightness values stay the same for every class.
        float t = classAccent == null ? 0.04f : Mathf.Min(0.45f, s * 0.45f);

        var p = new Palette
        {
            Bg = Hsv(h, t, 0.075f),
            Panel = Hsv(h, t * 0.9f, 0.135f),
            PanelHi = Hsv(h, t * 0.9f, 0.175f),
            PanelDim = Hsv(h, t * 0.6f, 0.100f),
            Accent = accent,
            Line = new Color(1f, 1f, 1f, 0.10f),
        };
        // The selected panel is the panel pushed 20% toward the accent; Color.Lerp also mixes
        // alpha, so it is reset to opaque.
        p.PanelSel = Color.Lerp(p.Panel, accent, 0.20f); p.PanelSel.a = 1f;

        // All reading colors are fitted against one background: whichever of panel, hovered and
        // selected panel has the highest luminance.
        Color worst = p.WorstBg;
        p.Text = Readable(new Color(0.95f, 0.95f, 0.93f), worst, TextRatio);
        p.TextSec = Readable(new Color(0.78f, 0.79f, 0.81f), worst, TextRatio);
        p.Muted = Readable(new Color(0.64f, 0.65f, 0.68f), worst, TextRatio);
        p.AccentText = Readable(accent, worst, TextRatio);
        // Chosen against the raw accent fill rather than the panels, since this text sits on the
        // accent itself.
        p.OnAccent = OnFill(accent);
        return p;
    }

    static bool _warnedAccent;

    /// <summary>
    /// The accent for a tab with no class selected. Normally this is the game's own accent, read from its
    /// menus. It is distrusted when it is not orange-yellow, and the game's orange is used instead.
    /// </summary>
    static Color NeutralAccent()
    {
        Color own = VanillaStyle.Accent;
        Color.RGBToHSV(own, out float h, out float s, out float v);
        // hue in degrees
        float deg = h * 360f;
        // Accepted only with hue 25–55 degrees, saturation at least 0.5 and value at least 0.7.
        // GameOrange itself is about 39.5 degrees, saturation 0.88 and value 1, so it passes the
        // same test.
        if (deg >= 25f && deg <= 55f && s >= 0.5f && v >= 0.7f) return own;
        // Logged only once per session, although the static constructor and every neutral rebuild
        // reach this line.
        if (!_warnedAccent)
        {
            _warnedAccent = true;
            Plugin.Log.LogInfo($"UI: the accent read from the game's menus ({VanillaStyle.Hex(own)}) isn't its " +
                $"orange-yellow; the neutral theme uses {VanillaStyle.Hex(GameOrange)} instead.");
        }
        return GameOrange;
    }

    /// <summary>
    /// The game's orange emphasis color, used when the accent read from the menus can't be trusted.
    /// </summary>
    static readonly Color GameOrange = new(1f, 0.7f, 0.12f);

    // -- Color math (sRGB luminance / WCAG 2.x ratio) -------------------------------------------------

    static float Channel(float c) => c <= 0.03928f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Relative luminance from the linearized channels, from 0 for black to 1 for white; alpha is
    /// ignored.
    /// </summary>
    public static float Luminance(Color c) =>
        0.2126f * Channel(c.r) + 0.7152f * Channel(c.g) + 0.0722f * Channel(c.b);

    /// <summary>fg drawn over bg, at fg's own alpha.</summary>
    public static float Ratio(Color fg, Color bg)
    {
        bg.a = 1f;
        // A translucent fg is first blended over the opaque bg, so 50% white over black is
        // measured as the mid-gray actually seen.
        if (fg.a < 1f) fg = Color.Lerp(bg, new Color(fg.r, fg.g, fg.b, 1f), fg.a);
        float a = Luminance(fg), b = Luminance(bg);
        // The lighter luminance goes on top, so argument order doesn't matter. White on black
        // gives 1.05 / 0.05 = 21, the maximum, and equal colors give 1.
        if (a < b) (a, b) = (b, a);
        return (a + .05f) / (b + .05f);
    }

    /// <summary>
    /// Returns fg if it reaches min:1; otherwise steps the SAME hue toward white or black (the direction
    /// lighter/darker than the background points) until it does. Only if no step reaches it is a fixed
    /// near-white or near-black returned.
    /// </summary>
    public static Color Readable(Color fg, Color bg, float min = 4.5f)
    {
        if (Ratio(fg, bg) >= min) return fg;
        var src = new Color(fg.r, fg.g, fg.b, 1f);
        // Backgrounds with luminance under 0.18 push the text toward white; all others push it
        // toward black.
        bool towardWhite = Luminance(bg) < 0.18f;
        Color target = towardWhite ? Color.white : Color.black;
        // Twenty 5% steps; the first that passes is returned, so as much of the original hue is
        // kept as the ratio allows.
        for (int i = 1; i <= 20; i++)
        {
            Color c = Color.Lerp(src, target, i / 20f);
            c.a = fg.a;
            if (Ratio(new Color(c.r, c.g, c.b, 1f), bg) >= min) return c;
        }
        return towardWhite ? new Color(0.95f, 0.95f, 0.93f, fg.a) : new Color(0.05f, 0.05f, 0.06f, fg.a);
    }

    /// <summary>Text for drawing ON this fill — whichever of near-black/near-white reads better.</summary>
    public static Color OnFill(Color fill)
    {
        var dark = new Color(0.06f, 0.06f, 0.07f);
        var light = new Color(0.97f, 0.97f, 0.95f);
        // On a tie the dark text wins.
        return Ratio(dark, fill) >= Ratio(light, fill) ? dark : light;
    }

    /// <summary>
    /// Returns the higher-luminance color, keeping a on a tie.
    /// </summary>
    static Color Lighter(Color a, Color b) => Luminance(a) >= Luminance(b) ? a : b;

    static Color Hsv(float h, float s, float v)
    {
        // Saturation and value are clamped to 0–1; hue is passed through as given.
        var c = Color.HSVToRGB(h, Mathf.Clamp01(s), Mathf.Clamp01(v));
        c.a = 1f;
        return c;
    }

    /// <summary>
    /// Every field blends linearly except OnAccent, which switches at the midpoint. That keeps it
    /// one of the two colors OnFill chose, never a gray between them. Mid-fade colors are not
    /// re-checked for contrast.
    /// </summary>
    static Palette Lerp(Palette a, Palette b, float t) => new()
    {
        Bg = Color.Lerp(a.Bg, b.Bg, t),
        Panel = Color.Lerp(a.Panel, b.Panel, t),
        PanelHi = Color.Lerp(a.PanelHi, b.PanelHi, t),
        PanelSel = Color.Lerp(a.PanelSel, b.PanelSel, t),
        PanelDim = Color.Lerp(a.PanelDim, b.PanelDim, t),
        Accent = Color.Lerp(a.Accent, b.Accent, t),
        AccentText = Color.Lerp(a.AccentText, b.AccentText, t),
        OnAccent = t < .5f ? a.OnAccent : b.OnAccent,
        Text = Color.Lerp(a.Text, b.Text, t),
        TextSec = Color.Lerp(a.TextSec, b.TextSec, t),
        Muted = Color.Lerp(a.Muted, b.Muted, t),
        Line = Color.Lerp(a.Line, b.Line, t),
    };

    // -- Audit --------------------------------------------------------------------------------

    /// <summary>
    /// Audits EVERY class palette plus the neutral one, and returns the failures — empty means every
    /// palette reading pair on every tab is at or above 4.5:1.
    /// </summary>
    public static List<string> CheckAll()
    {
        var failures = new List<string>();
        // The neutral palette is checked first. Classes whose color doesn't parse are skipped,
        // here and in the class-name pass below.
        var palettes = new List<(string Name, Color? Accent)> { ("neutral", null) };
        foreach (var c in Plugin.Db.Classes)
            if (ColorUtility.TryParseHtmlString(c.color, out Color col)) palettes.Add((c.name, col));

        foreach (var (name, accent) in palettes)
        {
            Palette p = Build(accent);
            var bgs = new[] { ("background", p.Bg), ("panel", p.Panel), ("hovered panel", p.PanelHi),
                ("selected panel", p.PanelSel), ("locked panel", p.PanelDim) };
            var txts = new[] { ("text", p.Text), ("secondary text", p.TextSec), ("muted text", p.Muted),
                ("accent text", p.AccentText) };
            // Each of the 4 reading colors is measured on each of the 5 backgrounds, 20 pairs per
            // palette, at the 4.5:1 bar.
            foreach (var (bgName, bg) in bgs)
                foreach (var (fgName, fg) in txts)
                {
                    float r = Ratio(fg, bg);
                    if (r < TextRatio) failures.Add($"{name}: {fgName} on {bgName} is {r:0.00}:1");
                }
            float onf = Ratio(p.OnAccent, p.Accent);
            if (onf < TextRatio) failures.Add($"{name}: text on the accent fill is {onf:0.00}:1");

            // Class names are audited at the 3:1 bar against the worst-case panel.
            foreach (var other in Plugin.Db.Classes)
            {
                if (!ColorUtility.TryParseHtmlString(other.color, out Color oc)) continue;
                // Each class color first goes through Readable at 3:1, so this check fails only
                // when even Readable's fixed fallback color falls short.
                float r = Ratio(Readable(oc, p.WorstBg, LargeRatio), p.WorstBg);
                if (r < LargeRatio) failures.Add($"{name}: class name {other.name} is {r:0.00}:1");
            }
        }
        return failures;
    }

    static HashSet<string> _logged = new();

    /// <summary>When contrast logging is on, logs once per text and color any text whose contrast against its
    /// background is below the required ratio.</summary>
    public static void Report(string text, Color fg, Color bg, float min)
    {
        if (!Plugin.Cfg.LogContrast.Value) return;
        float got = Ratio(fg, bg);
        if (got >= min) return;
        // Texts are cut to 60 characters for both the message and the dedupe key, so long texts
        // that share a start and a color log once.
        string sample = text.Length > 60 ? text.Substring(0, 60) : text;
        string key = sample + VanillaStyle.Hex(fg);
        // The key is the text sample plus the fg hex, without bg. Once more than 2000 keys are
        // stored, nothing further is logged.
        if (_logged.Count > 2000 || !_logged.Add(key)) return;
        Plugin.Log.LogWarning($"Contrast {got:0.00}:1 (needs {min:0.#}:1): \"{sample}\" {VanillaStyle.Hex(fg)} on {VanillaStyle.Hex(bg)}");
    }
}
