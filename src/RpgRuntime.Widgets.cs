/*
 * Draws the custom menu's small visual pieces and runs its layout self-check. Status marks and
 * section symbols are built once as white coverage masks by sampling shape predicates over a unit
 * square. They are cached in static tables and tinted through GUI.color at draw time, always
 * putting the caller's colour back. Chips, chip rows, buttons and cards combine these marks with
 * Fill, Border and ShadowLabel, and the marks only paint during Repaint events. StartLayoutCheck
 * arms the check and LayoutCheckStep advances it once per Repaint frame; while it draws, the
 * shared _probeOn flag makes ScrW/ScrH report the tested size and mutes symbols and confirm
 * timing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
internal sealed partial class RpgRuntime : MonoBehaviour
{
    // Build the args for a call to a game or MenuLib sound method, filling any
    // classifier/mode parameter (an enum) with its first value rather than null.
    // Handing a method an enum it doesn't accept makes the whole call throw, so a
    // sound that otherwise loads fine comes out as silence.
    static object[] BuildArgs(System.Reflection.MethodInfo m, UiSound kind)
    {
        // Each parameter is filled in this order: an enum gets a matched or first member, then a
        // declared default, then the zero value of a value type, then null; the array always has
        // one slot per parameter, so the invoked method sees a matching arity.
        var ps = m.GetParameters();
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            var q = ps[i];
            if (q.ParameterType.IsEnum)
            {
                // The first declared member is the fallback, so an enum with no name matching the
                // sound's words still gets a valid value.
                object pick = Enum.GetValues(q.ParameterType).GetValue(0);
                // SoundNames gives candidate words for the sound, tried in order; the first word
                // found as a case-insensitive substring of any member name wins. For example, with
                // words {"deny","error"} and a member "MenuError", "deny" misses and "error" picks
                // MenuError.
                if (SoundNames.TryGetValue(kind, out var words))
                {
                    var names = Enum.GetNames(q.ParameterType);
                    foreach (var w in words)
                    {
                        var hit = Array.Find(names, n => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                        // Enum.Parse on the matched name yields a boxed value of the parameter's
                        // own enum type, which is what Invoke needs.
                        if (hit != null) { pick = Enum.Parse(q.ParameterType, hit); break; }
                    }
                }
                args[i] = pick;
            }
            else if (q.HasDefaultValue) args[i] = q.DefaultValue;
            else if (q.ParameterType.IsValueType) args[i] = Activator.CreateInstance(q.ParameterType);
            else args[i] = null;
        }
        return args;
    }

    /// <summary>
    /// Stamps the time a confirm happened, which starts DrawConfirmPop's animation. Nothing is
    /// stamped with no instance, with the menu closed, or while the layout check is drawing, so
    /// probe-driven clicks never start a pop.
    /// </summary>
    internal static void NoteConfirm() { var r = Instance; if (r != null && r._menuOpen && !_probeOn) r._confirmAt = Time.unscaledTime; }

    // The confirm response: a status mark pops in above the action row and fades
    // out, so any button reads as having landed.
    void DrawConfirmPop()
    {
        if (!_menuOpen || Event.current.type != EventType.Repaint) return;
        float age = Time.unscaledTime - _confirmAt;
        // A _confirmAt later than the clock, or an age past ConfirmPopTime, draws nothing.
        if (age < 0f || age > ConfirmPopTime) return;

        // Alpha holds at 1 until age reaches 0.35, then falls linearly to 0 at twice
        // 0.35; at age 1.5×0.35 it is 1 − 0.5 = 0.5.
        float a = 1f - Mathf.Clamp01((age - 0.35f) / 0.35f);
        // Scale grows from 0.6 to 1 over 0.12s. For the first 0.24s a half-sine
        // bounce is added on top, peaking at +0.08 at 0.12s. Reduced motion pins the scale at 1.
        float s = ReducedMotion ? 1f
            : Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(age / 0.12f)) + (age < 0.24f ? 0.08f * Mathf.Sin(age / 0.24f * Mathf.PI) : 0f);
        // The mark's bottom edge sits PromptGapTight above the action row when _tplOn, otherwise
        // above _contentBottom.
        float by = (_tplOn ? _rActions.y : _contentBottom) - PromptGapTight;
        float sz = 54f * s;
        // The mark starts 12 px lower and slides up to rest over 0.15s; at 0.075s it is still
        // 6 px low.
        float rise = ReducedMotion ? 0f : (1f - Mathf.Clamp01(age / 0.15f)) * 12f;
        // Centred on the menu window horizontally; width and height both follow the animated size.
        var r = new Rect(_menuWin.center.x - sz / 2f, by - sz + rise, sz, sz);

        // The caller's colour is saved and restored in finally, so a throw mid-draw cannot leave
        // the whole GUI faded.
        var col = GUI.color;
        try
        {
            GUI.color = new Color(col.r, col.g, col.b, col.a * a);
            StatusIcon(r, UiStatus.Available, new Color(StAvail.r, StAvail.g, StAvail.b, 0.95f));
            // Available -> confirmed turns into a check (backed by its own wash, so the
            // mark reads against whatever the button sits on).
            StatusIcon(Inset(r, sz * 0.24f), UiStatus.Equipped, new Color(0.05f, 0.08f, 0.05f, 1f));
            if (!ReducedMotion && _tplOn)
            {
                // A 2px bar grows along the top of the action row and reaches full width exactly
                // when age hits 0.35, the moment the fade begins.
                float fill = Mathf.Clamp01(age / 0.35f);
                Fill(new Rect(_rActions.x, _rActions.y, _rActions.width * fill, 2f), StAvail);
            }
        }
        finally
        {
            GUI.color = col;
        }
    }

    // 0..1 progress through the selection change. Drives the detail panel's cross-fade
    // and lift. Reduced motion lands it at once: a changed panel on the next frame,
    // with no half-faded ghost of the old one.
    float DetailFade()
    {
        // Called every frame. Halfway through DetailFadeTime after a change it returns 0.5, and
        // the clamp keeps it at 1 once the window has passed.
        if (ReducedMotion) return 1f;
        return Mathf.Clamp01((Time.unscaledTime - _detailChangedAt) / DetailFadeTime);
    }

    // ---------- pictorial icons: quick-glance symbols beside labels and headings ----------
    // Small flat shapes tinted in a single colour, so the eye finds a section before
    // reading its name. Drawn from predicates, so no image assets are needed.
    void DrawIcon(Rect r, string key, Color c)
    {
        // Skipped outside Repaint and during the layout check, so the probe never builds textures
        // or draws symbols.
        if (Event.current.type != EventType.Repaint || _probeOn) return;
        var icon = IconOf(key);
        // A key with no symbol draws nothing, and the caller's layout is unaffected.
        if (icon == null) return;
        // While HudTrace is recording, each drawn symbol is noted with its rect, colour and key.
        if (HudTrace.Recording) HudTrace.Note("icon", r, c, key);
        var col = GUI.color;
        // The tint's alpha is multiplied by the current GUI alpha, so a symbol fades along with
        // its surroundings.
        GUI.color = new Color(c.r, c.g, c.b, c.a * col.a);
        // ScaleToFit keeps the square mask undistorted inside a non-square rect; the final true
        // enables alpha blending.
        GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit, true);
        GUI.color = col;
    }

    // One flat white mask per symbol, cached; tinted at draw time, so a symbol costs
    // one texture for every colour it ever appears in.
    static Texture2D IconOf(string key)
    {
        // A cached mask is returned as is, so each key's texture is built only once; it is shared
        // by every colour the key is drawn in.
        if (IconTex.TryGetValue(key, out var tex)) return tex;
        // Keys without a symbol return null and are not cached, so each such call checks IconKeys
        // again.
        if (!HasIcon(key)) return null;
        const int n = 40;
        // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene
        // unloads.
        tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[n * n];
        for (int py = 0; py < n; py++)
            for (int px_ = 0; px_ < n; px_++)
            {
                int hits = 0;
                for (int a = 0; a < 3; a++)
                    for (int b = 0; b < 3; b++)
                    {
                        // Each pixel tests a 3×3 grid of sub-points at the centres of its thirds,
                        // mapped into the unit square with y counted down from 1 across rows.
                        float x = (px_ + (b + 0.5f) / 3f) / n, y = 1f - (py + (a + 0.5f) / 3f) / n;
                        if (InIcon(key, x, y)) hits++;
                    }
                // Coverage becomes alpha: 6 of 9 sub-points inside gives 255·6/9 = 170, and all 9
                // gives 255, which gives smooth edges without image assets.
                px[py * n + px_] = new Color32(255, 255, 255, (byte)(255 * hits / 9));
            }
        tex.SetPixels32(px);
        // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, so the pixels
        // cannot be read or changed afterwards.
        tex.Apply(false, true);
        IconTex[key] = tex;
        return tex;
    }

    // Whether a heading has a symbol; a heading without one is simply skipped.
    static bool HasIcon(string key)
    {
        return IconKeys.Contains(key);
    }

    // ---------- UI icon shapes: predicates over the unit square, sampled at 40px ----------
    static bool Ring(float x, float y, float cx, float cy, float r0, float r1)
    {
        // True in the annulus between radii r0 and r1 inclusive around (cx,cy).
        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        return d >= r0 && d <= r1;
    }
    static bool Disc(float x, float y, float cx, float cy, float r) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
    static bool InBox(float x, float y, float x0, float y0, float x1, float y1) => x >= x0 && x <= x1 && y >= y0 && y <= y1;
    /// <summary>
    /// A hollow rectangle: the box minus the same box inset by t on every side.
    /// </summary>
    static bool InFrame(float x, float y, float x0, float y0, float x1, float y1, float t)
        => InBox(x, y, x0, y0, x1, y1) && !InBox(x, y, x0 + t, y0 + t, x1 - t, y1 - t);
    /// <summary>
    /// A capsule: every point within w of the segment, so the ends come out rounded.
    /// </summary>
    static bool InCapsule(float x, float y, float ax, float ay, float bx, float by, float w)
        => SegDist(x, y, ax, ay, bx, by) <= w;

    // Filled where the shape lives, in unit space (origin bottom-left, matching InShape's).
    static bool InIcon(string key, float x, float y)
    {
        // Lower-casing makes the match case-insensitive; multi-word keys are matched literally. In
        // the shapes below && binds tighter than ||, so "monster" is the triangle minus its inner
        // triangle, or the dot. "stealth" is (ring or band) with a wide strike gap cut out, then
        // the thin strike drawn back in.
        switch (key.ToLowerInvariant())
        {
            // carrying: a box with a load lifted above it.
            case "carry": return InBox(x, y, 0.12f, 0.4f, 0.88f, 0.9f) && !InBox(x, y, 0.12f, 0.58f, 0.88f, 0.62f)
                || InFrame(x, y, 0.32f, 0.14f, 0.68f, 0.44f, 0.08f);
            // throwing: a path with an arrowhead.
            case "throw": return InCapsule(x, y, 0.16f, 0.84f, 0.7f, 0.3f, 0.07f)
                || InPoly(new[] { new Vector2(0.86f, 0.14f), new Vector2(0.86f, 0.5f), new Vector2(0.5f, 0.14f) }, x, y);
            // stealth: a ring and band struck through.
            case "stealth": return (Ring(x, y, 0.5f, 0.5f, 0.12f, 0.2f)
                || Mathf.Abs(y - 0.5f) <= 0.3f - 0.75f * (x - 0.5f) * (x - 0.5f) * 2.2f
                    && Mathf.Abs(y - 0.5f) >= 0.22f - 0.75f * (x - 0.5f) * (x - 0.5f) * 2.2f && x > 0.08f && x < 0.92f)
                && !InCapsule(x, y, 0.15f, 0.88f, 0.85f, 0.12f, 0.1f)
                || InCapsule(x, y, 0.15f, 0.88f, 0.85f, 0.12f, 0.05f);
            // aid: a cross.
            case "support": return InBox(x, y, 0.38f, 0.1f, 0.62f, 0.9f) || InBox(x, y, 0.1f, 0.38f, 0.9f, 0.62f);
            // gather: an open ring with a mark at its centre.
            case "loot": return Ring(x, y, 0.5f, 0.5f, 0.32f, 0.44f) || InBox(x, y, 0.44f, 0.28f, 0.56f, 0.72f);
            // hostile: a warning triangle.
            case "monster": return InPoly(WarnPts, x, y) && !InPoly(WarnIn, x, y) || Disc(x, y, 0.5f, 0.64f, 0.08f);
            // exposure: a ring around a mark.
            case "risk": return Ring(x, y, 0.5f, 0.5f, 0.36f, 0.46f) || InBox(x, y, 0.44f, 0.24f, 0.56f, 0.58f) || Disc(x, y, 0.5f, 0.72f, 0.07f);
            // energy: a bolt.
            case "ability": return InPoly(BoltPts, x, y);
            // travel: bars.
            case "mobility": return InBox(x, y, 0.3f, 0.2f, 0.92f, 0.3f) || InBox(x, y, 0.08f, 0.45f, 0.8f, 0.55f)
                || InBox(x, y, 0.3f, 0.7f, 0.92f, 0.8f);
            // assembly: a flag on a pole.
            case "lobby": return InBox(x, y, 0.16f, 0.08f, 0.26f, 0.94f) || InPoly(FlagPts, x, y);
            // form: a panel with its top bar.
            case "interface": return InFrame(x, y, 0.08f, 0.14f, 0.92f, 0.86f, 0.08f) || InBox(x, y, 0.08f, 0.14f, 0.92f, 0.32f);
            // readout: corner brackets.
            case "hud": return InBox(x, y, 0.08f, 0.1f, 0.36f, 0.18f) || InBox(x, y, 0.08f, 0.1f, 0.16f, 0.38f)
                || InBox(x, y, 0.64f, 0.1f, 0.92f, 0.18f) || InBox(x, y, 0.84f, 0.1f, 0.92f, 0.38f)
                || InBox(x, y, 0.08f, 0.82f, 0.36f, 0.9f) || InBox(x, y, 0.08f, 0.62f, 0.16f, 0.9f)
                || InBox(x, y, 0.64f, 0.82f, 0.92f, 0.9f) || InBox(x, y, 0.84f, 0.62f, 0.92f, 0.9f);
            // speed: an arc with a needle.
            case "performance": return (Ring(x, y, 0.5f, 0.6f, 0.3f, 0.4f) && y < 0.62f)
                || (Mathf.Abs((x - 0.5f) * 0.6f + (y - 0.6f) * 0.8f) < 0.05f && y < 0.62f && y > 0.28f && x > 0.5f)
                || InBox(x, y, 0.44f, 0.56f, 0.56f, 0.68f);
            // three-dimensional: a marker over a ring.
            case "in-world": return Ring(x, y, 0.5f, 0.38f, 0.12f, 0.26f) || (y > 0.5f && y < 0.94f
                && Mathf.Abs(x - 0.5f) <= (0.94f - y) * 0.5f && Mathf.Abs(x - 0.5f) <= 0.22f);
            // notice: a panel with text lines.
            case "panels & notices": return InFrame(x, y, 0.08f, 0.1f, 0.92f, 0.44f, 0.08f)
                || InBox(x, y, 0.08f, 0.56f, 0.92f, 0.66f) || InBox(x, y, 0.08f, 0.78f, 0.7f, 0.88f);
            // attention: an exclamation mark.
            case "action needed": return Disc(x, y, 0.5f, 0.86f, 0.08f)
                || (y >= 0.2f && y <= 0.76f && Mathf.Abs(x - 0.5f) <= 0.14f + (y - 0.2f) * 0.42f
                    && (y >= 0.3f || Mathf.Abs(x - 0.5f) <= 0.16f)) || Disc(x, y, 0.5f, 0.16f, 0.07f);
            // accessibility: a figure with arms out.
            case "accessibility": return Disc(x, y, 0.5f, 0.5f, 0.13f)
                || Mathf.Abs(y - 0.5f) <= 0.28f - (x - 0.5f) * (x - 0.5f) * 1.6f
                    && Mathf.Abs(y - 0.5f) >= 0.2f - (x - 0.5f) * (x - 0.5f) * 1.6f && x > 0.06f && x < 0.94f;
            // sound: a speaker with waves.
            case "audio": return InPoly(SpeakerPts, x, y) || Ring(x, y, 0.55f, 0.5f, 0.24f, 0.32f) && x > 0.66f;
            // control: levers.
            case "gameplay": return (InBox(x, y, 0.1f, 0.3f, 0.9f, 0.9f) && !InBox(x, y, 0.1f, 0.44f, 0.9f, 0.5f))
                || InBox(x, y, 0.06f, 0.16f, 0.94f, 0.3f);
            // authority: a crown.
            case "host settings": return InPoly(CrownPts, x, y);
            // alert: a framed note.
            case "notifications": return InFrame(x, y, 0.08f, 0.14f, 0.92f, 0.7f, 0.09f)
                || InPoly(new[] { new Vector2(0.24f, 0.66f), new Vector2(0.48f, 0.66f), new Vector2(0.22f, 0.9f) }, x, y);
            // keyboard: keys.
            case "keyboard": return InFrame(x, y, 0.04f, 0.24f, 0.96f, 0.78f, 0.07f)
                || (InBox(x, y, 0.16f, 0.36f, 0.84f, 0.66f) && Mathf.Repeat(x - 0.16f, 0.17f) < 0.11f && Mathf.Repeat(y - 0.36f, 0.12f) < 0.07f)
                || InBox(x, y, 0.28f, 0.6f, 0.72f, 0.66f);
            // pad: a body with two grips.
            case "controller": return (InBox(x, y, 0.2f, 0.3f, 0.8f, 0.72f) || Disc(x, y, 0.22f, 0.55f, 0.18f)
                || Disc(x, y, 0.78f, 0.55f, 0.18f))
                && !InBox(x, y, 0.17f, 0.46f, 0.37f, 0.52f) && !InBox(x, y, 0.24f, 0.39f, 0.3f, 0.59f)
                && !Disc(x, y, 0.7f, 0.45f, 0.045f) && !Disc(x, y, 0.8f, 0.55f, 0.045f);
            // A key listed in IconKeys but not handled here would build a fully transparent mask.
            default: return false;
        }
    }

    /// <summary>
    /// Role-named aliases over the style fields, so drawing code asks for a role rather than a
    /// particular style object.
    /// </summary>
    GUIStyle StTitle  { get => _title; }
    GUIStyle StSection { get => _h2; }
    GUIStyle StCard    { get => _bodyB; }
    GUIStyle StBody    { get => _body; }
    GUIStyle StMeta    { get => _smallLine; }
    GUIStyle StMetaWrap { get => _small; }   // wrapping metadata copy
    GUIStyle StMetaB   { get => _metaB; }
    /// <summary>
    /// The wrapping copy is rebuilt whenever _h2 is replaced, for example by a style rebuild at a
    /// new scale. Its text colour is re-synced on every read, so a colour change on _h2 shows up
    /// without a rebuild.
    /// </summary>
    GUIStyle H2Wrap    { get { if (_h2Wrap == null || _h2WrapFrom != _h2) { _h2Wrap = new GUIStyle(_h2) { wordWrap = true }; _h2WrapFrom = _h2; } _h2Wrap.normal.textColor = _h2.normal.textColor; return _h2Wrap; } }

    /// <summary>
    /// Selected and Cursed read the current theme and curse palette at call time; any unlisted
    /// value falls through to StDev.
    /// </summary>
    static Color StatusColor(UiStatus s) => s switch
    {
        UiStatus.Available => StAvail,
        UiStatus.Pending => StPend,
        UiStatus.Selected => ClassTheme.Cur.AccentText,
        UiStatus.Locked => StLock,
        UiStatus.Maxed => StMax,
        UiStatus.Equipped => StEquip,
        UiStatus.New => StNew,
        UiStatus.Cursed => Cursed.Text,
        _ => StDev,
    };

    /// <summary>
    /// Unlisted values read "In development", matching StDev and the striped default shape.
    /// </summary>
    static string StatusName(UiStatus s) => s switch
    {
        UiStatus.Available => "Available",
        UiStatus.Pending => "Pending",
        UiStatus.Selected => "Selected",
        UiStatus.Locked => "Locked",
        UiStatus.Maxed => "Maxed",
        UiStatus.Equipped => "Equipped",
        UiStatus.New => "New",
        UiStatus.Cursed => "Cursed",
        _ => "In development",
    };

    // ---- status icons ---------------------------------------------------
    // One tinted flat shape per UiStatus, overlaid on every chip so the colour never
    // carries the state alone. Sampled 48x48 at 4x4 sub-pixels; fill is white so the
    // draw colour tints it. 16, the sub-sample count, is the partial-coverage divisor.
    static Texture2D StatusTex(UiStatus s)
    {
        // Lazily allocated nine-slot cache indexed by the status's integer value, so every
        // UiStatus value must lie in 0..8.
        if (_statusTex == null) _statusTex = new Texture2D[9];
        int k = (int)s;
        if (_statusTex[k] != null) return _statusTex[k];
        var tex = new Texture2D(ShapeN, ShapeN, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[48 * 48];
        for (int y = 0; y < ShapeN; y++)
            for (int x = 0; x < ShapeN; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        // 4×4 sub-samples per pixel at quarter centres; v runs down from 1 across
                        // rows, like IconOf's sampling.
                        float u = (x + (sx + 0.5f) / 4f) / 48f;
                        float v = 1f - (y + (sy + 0.5f) / 4f) / 48f;
                        if (InShape(s, u, v)) hits++;
                    }
                px[y * ShapeN + x] = new Color32(255, 255, 255, (byte)(255 * hits / 16));
            }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        // Cached per status, so each shape is rasterised once for the whole session.
        _statusTex[k] = tex;
        return tex;
    }

    // `maxed` as drawn: a five-point star.
    static Vector2[] MakeStar()
    {
        // Points alternate between radius 0.47 (even i, the tips) and 0.2 (odd i, the notches).
        // Each point is π/5 further round than the last, starting at −π/2, about a centre at (0.5,
        // 0.53).
        var p = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float ang = -Mathf.PI / 2f + i * Mathf.PI / 5f;
            float r = i % 2 == 0 ? 0.47f : 0.2f;
            p[i] = new Vector2(0.5f + r * Mathf.Cos(ang), 0.53f + r * Mathf.Sin(ang));
        }
        return p;
    }

    // Even-odd point-in-polygon, unit coordinates.
    static bool InPoly(Vector2[] p, float x, float y)
    {
        // Casts a ray to the right and flips inside for each edge it crosses. An edge counts only
        // if it straddles y, which also rules out horizontal edges and their zero divisor. For the
        // square (0,0)-(1,1) and the point (0.5,0.5), only the right edge, crossing at x=1,
        // counts, so the point is inside.
        bool inside = false;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            if ((p[i].y > y) != (p[j].y > y) &&
                x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                inside = !inside;
        return inside;
    }

    // Distance from (x,y) to the segment (ax,ay)-(bx,by), unit coordinates.
    static float SegDist(float x, float y, float ax, float ay, float bx, float by)
    {
        float abx = bx - ax, aby = by - ay;
        // t projects the point onto the segment's line and is clamped to 0..1, so points beyond an
        // end measure to that endpoint. For (0,0)-(1,0) and the point (2,1), t clamps to 1 and the
        // distance is √2 ≈ 1.414.
        float t = Mathf.Clamp01(((x - ax) * abx + (y - ay) * aby) / (abx * abx + aby * aby));
        float dx = ax + t * abx - x, dy = ay + t * aby - y;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    // Predicates over the unit square (y up). Thresholds are shape-native fractions
    // of the side, so every variant is identical whatever its pill size.
    static bool InShape(UiStatus s, float x, float y)
    {
        // cx, cy recentre on the middle of the square; r is the distance from the centre, shared
        // by the round shapes.
        float cx = x - 0.5f, cy = y - 0.5f;
        float r = Mathf.Sqrt(cx * cx + cy * cy);
        switch (s)
        {
            case UiStatus.Available: return r <= 0.38f;
            // A ring between radii 0.29 and 0.40, with its x ≥ 0.5 half filled solid: a half-full
            // circle.
            case UiStatus.Pending: return (r <= 0.40f && r >= 0.29f) || (r <= 0.40f && x >= 0.5f);
            // |cx|+|cy| ≤ 0.44 is a diamond whose corners lie 0.44 from the centre.
            case UiStatus.Selected: return Mathf.Abs(cx) + Mathf.Abs(cy) <= 0.44f;
            case UiStatus.Locked:
                {
                    // The lock body is a rectangle with a small rectangular keyhole cut from it.
                    if (x >= 0.18f && x <= 0.82f && y >= 0.44f && y <= 0.92f) return !(x >= 0.45f && x <= 0.55f && y >= 0.58f && y <= 0.76f);
                    // The shackle is the band between radii 0.15 and 0.26 around (0.5, 0.44), kept
                    // on the y ≤ 0.44 side of the body.
                    float ux = x - 0.5f, uy = y - 0.44f, sh = Mathf.Sqrt(ux * ux + uy * uy);
                    return y <= 0.44f && sh >= 0.15f && sh <= 0.26f;
                }
            case UiStatus.Maxed: return InPoly(StarPts, x, y);
            // A check mark made of two capsule strokes of half-width 0.095 that meet at (0.40,
            // 0.78).
            case UiStatus.Equipped: return SegDist(x, y, 0.14f, 0.52f, 0.40f, 0.78f) <= 0.095f || SegDist(x, y, 0.40f, 0.78f, 0.88f, 0.24f) <= 0.095f;
            case UiStatus.New: return InPoly(SparklePts, x, y);
            // A triangle with a bar and a dot cut out of it; outside the triangle is always empty.
            case UiStatus.Cursed: { if (!InPoly(TriPts, x, y)) return false; bool gt = x >= 0.45f && x <= 0.55f && y >= 0.22f && y <= 0.5f, dt = x >= 0.45f && x <= 0.55f && y >= 0.56f && y <= 0.66f; return !(gt || dt); }
            default:
                {   // in development: a frame with diagonal stripes
                    // A 0.08 margin stays empty on every side.
                    if (x < 0.08f || x > 0.92f || y < 0.08f || y > 0.92f) return false;
                    // A 0.10-thick border band is always filled.
                    bool edge = x < 0.18f || x > 0.82f || y < 0.18f || y > 0.82f;
                    // Stripes run along x+y: w = (x+y)/0.26, and a fractional part under 0.38 is
                    // ink. At x+y = 0.3, w ≈ 1.154 and its fraction 0.154 is filled.
                    float w = (x + y) / 0.26f;
                    return edge || (w - Mathf.Floor(w)) < 0.38f;
                }
        }
    }

    // Small tinted shape, keeping the caller's alpha.
    void StatusIcon(Rect r, UiStatus s, Color? tint = null)
    {
        // Draws nothing outside Repaint, so it can be called from any GUI event without side
        // effects.
        if (Event.current.type != EventType.Repaint) return;
        var col = GUI.color;
        // With no tint given, the status's own colour is used; ChipRaw passes the chip colour
        // instead.
        var c = tint ?? StatusColor(s);
        GUI.color = new Color(c.r, c.g, c.b, c.a * col.a);
        // The texture is built on first use for this status and cached, so later draws only tint
        // and blit it.
        GUI.DrawTexture(r, StatusTex(s), ScaleMode.ScaleToFit, true);
        GUI.color = col;
    }

    // ---- chips / pills --------------------------------------------------
    // A status chip is a tint plus a mark plus a word, so states differ in more
    // than hue. Chips are atomic, so a wrapping row never splits one.
    float ChipH { get => LineH(_metaB) + 4f; }
    // Icon is a square the pill's height; shared by draw and ChipRow's wrap measure.
    float ChipW(string label, bool icon = true) => TextW(label, _metaB) + (icon ? (ChipH - 4f + 4f) : 0f) + 16f;

    // Status chip: mark plus word; an empty label uses the status's name.
    float Chip(float x, float y, UiStatus s, string label = "") { if (label == "") label = StatusName(s); return ChipRaw(x, y, label, StatusColor(s), s); }

    // Free-colour pill: word only, no status mark.
    float Chip(float x, float y, string label, Color color) => ChipRaw(x, y, label, color, null);

    /// <summary>
    /// Returns the chip's width so callers can advance x. The layers are drawn in order: wash,
    /// border, optional mark, then label.
    /// </summary>
    float ChipRaw(float x, float y, string label, Color color, UiStatus? s)
    {
        float h = ChipH;
        float w = ChipW(label, s.HasValue);
        var r = new Rect(x, y, w, h);
        // The same colour drawn at 10% alpha for the fill and 85% for the border ties the wash to
        // the outline.
        Fill(r, new Color(color.r, color.g, color.b, 0.10f));
        Border(r, new Color(color.r, color.g, color.b, 0.85f), 1f);
        float pad = x + 8f;
        if (s.HasValue)
        {
            // The mark is a square h−6 high with a 3px inset, so it sits centred vertically. With
            // the 4px gap it uses ChipH−2 of the ChipH slot ChipW reserved, which leaves 2px of
            // slack.
            float ic = h - 6f;
            StatusIcon(new Rect(pad, r.y + 3f, ic, ic), s.Value, color);
            pad += ic + 4f;
        }
        // The label fills what is left, stopping 4px short of the right edge.
        ShadowLabel(new Rect(pad, r.y + 1f, r.xMax - pad - 4f, h - 2f), label, _metaB, color, 1f);
        return w;
    }

    // Draws a row of (status, label) chips that wrap onto further rows when the
    // panel is narrow. Returns the height it used. Label "" = the status's name.
    float ChipRow(Rect r, List<(UiStatus s, string label)> chips)
    {
        float x = r.x, y = r.y, h = ChipH;
        foreach (var (s, label) in chips)
        {
            // Measures with the status name when the label is empty, so the wrap decision uses the
            // same width Chip draws.
            float w = ChipW(label == "" ? StatusName(s) : label);
            // Wraps only if the row already holds a chip. A chip wider than the whole row
            // therefore sits alone on its own row and never produces an empty one. With a 200px
            // row, chips of 120 and 100 wrap the second, since 124 + 100 > 200.
            if (x > r.x && x + w > r.xMax) { x = r.x; y += h + 4f; }
            x += Chip(x, y, s, label) + 4f;
        }
        // Height runs to the bottom of the last row: two rows give 2h+4, and an empty list gives
        // 0.
        return chips.Count > 0 ? y + h - r.y : 0f;
    }

    // ---- buttons / tabs / pills ----------------------------------------
    bool UBtn(Rect r, string label, BtnKind kind, bool enabled = true)
    {
        bool hot = Hover(r);
        var pal = ClassTheme.Cur;   // re-resolved per draw: buttons are defined once but the class is not
        // Danger buttons are edged in DangerCol and all others in Accent; Primary ignores the edge
        // and fills with Accent.
        var edge = kind == BtnKind.Danger ? DangerCol : Accent;
        // A disabled control never lights up on hover, but a pad focus frame still marks it.
        bool on = hot && enabled;
        if (!enabled) { Fill(r, pal.PanelDim); Border(r, pal.Line, 1f); }
        else if (kind == BtnKind.Primary)
        {
            // Primary stays the class colour.
            Fill(r, on ? Color.Lerp(Accent, Color.white, 0.18f) : Accent);
        }
        else
        {
            Fill(r, on ? pal.PanelHi : pal.Panel);
            Border(r, new Color(edge.r, edge.g, edge.b, on ? 1f : 0.8f), on ? 2f : 1f);
        }
        // The focus frames sit outside the button's rect (4px and 2px out), so they never cover
        // its fill or label.
        if (hot && _padMode)
        {
            // Pad focus: a dark and a white frame, so focus does not rest on colour alone.
            Border(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), new Color(0, 0, 0, 0.9f), 2f);
            Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Color.white, 2f);
        }
        string tx = label.ToUpperInvariant();
        // The "> " prefix is added on hover, which is why BtnW measures with it.
        if (on) tx = "> " + tx;
        // A hovered control gives a light side-to-side push, so focus is non-colour.
        // Reduced Effects holds it still.
        float wob = on && !Plugin.Cfg.ReducedEffects.Value ? Mathf.Sin(Time.unscaledTime * 18f) * 1.2f : 0f;
        var labelRect = new Rect(r.x + wob, r.y, r.width, r.height);
        // Primary text carries a dark edge/shadow so it stays readable across the brights.
        if (enabled && kind == BtnKind.Primary) { _onFill = true; ShadowLabel(labelRect, tx, _btn, TextMain, 2f); _onFill = false; }
        else { var c = !enabled ? TextMuted : (kind == BtnKind.Danger ? DangerCol : ClassTheme.Cur.AccentText); ShadowLabel(labelRect, tx, _btn, c, 2f); }
        // A disabled button still takes the click so it cannot fall through to anything
        // underneath. It plays the error sound, reports the refusal to pad handling, and always
        // returns false.
        if (!enabled) { if (GUI.Button(r, GUIContent.none, GUIStyle.none)) MenuSound(RpgRuntime.UiSound.Error); PadRefused(r); return false; }
        // An invisible button over the same rect captures the click after the visuals are drawn.
        bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
        if (clicked) MenuSound(true);
        // Pad activation also counts as a press; only a mouse click plays the confirm sound here.
        return clicked || PadActivated(r);
    }

    // Width for a button: its label plus inset, never under the 110px floor.
    // UBtn uppercases and prefixes its label at draw time, so measure that.
    float BtnW(string label, float min = 110f) => Mathf.Max(min, TextW("> " + label.ToUpperInvariant(), _btn) + S4);

    // The base card plus an optional 4px colour edge down its left side.
    void Card(Rect r, bool selected = false, bool hovered = false, bool dim = false, Color? edge = null)
    {
        // The edge is drawn after Box, so it paints over the card's own left border.
        Box(r, selected, hovered, dim);
        if (edge.HasValue) Fill(new Rect(r.x, r.y, 4f, r.height), edge.Value);
    }

    // Screen size, or the probed size while the layout check is drawing.
    static int ScrW { get => _probeOn ? _probeW : Screen.width; }
    /// <summary>
    /// Like ScrW, it reports the probe height while the check draws, so layout code sizes itself to
    /// the tested screen.
    /// </summary>
    static int ScrH { get => _probeOn ? _probeH : Screen.height; }

    /// <summary>
    /// Set to "Running..." when the check starts; it is not changed while the steps run.
    /// </summary>
    public string LayoutCheckSummary { get; private set; }
    /// <summary>
    /// _lcStep doubles as the run flag: negative means idle, and 0 up to combos−1 is the next
    /// combination.
    /// </summary>
    bool LayoutCheckRunning { get => _lcStep >= 0; }

    void StartLayoutCheck()
    {
        // Ignored with the menu closed or while a run is active, so a second start cannot wipe
        // results mid-run.
        if (!_menuOpen || LayoutCheckRunning) return;
        _lcIssues.Clear();
        _lcSeen.Clear();
        _lcByKind.Clear();
        _lcTexts = 0;
        // Arms the run; from here LayoutCheckStep advances one combination per Repaint frame.
        _lcStep = 0;
        LayoutCheckSummary = "Running...";
        Plugin.Log.LogInfo($"[layout] check started: {TabNames.Length} tabs x {CheckSizes.Length} sizes x {CheckScales.Length} text scales.");
    }

    void LayoutCheckStep()
    {
        // Drawing only happens at Repaint, so a check advances one combination per frame.
        if (!LayoutCheckRunning || !_menuOpen || Event.current.type != EventType.Repaint)
        {
            // Closing the menu mid-run ends the check as abandoned instead of leaving it armed.
            if (LayoutCheckRunning && !_menuOpen) FinishLayoutCheck(abandoned: true);
            return;
        }
        // Readings are taken against a stable surface; wait out an open dialog.
        if (_dialogOpen) return;

        // One step covers one size-and-scale pair and draws every tab inside it.
        int combos = CheckSizes.Length * CheckScales.Length;
        // The index is size-major: step / scales picks the size and step % scales the scale. With
        // 3 scales, step 7 is size 2 at scale 1.
        var (w, h, name) = CheckSizes[_lcStep / CheckScales.Length];
        float ts = CheckScales[_lcStep % CheckScales.Length];

        // Everything the probe changes is saved first and restored in finally.
        int savedTab = _tab;
        var savedMatrix = GUI.matrix;
        var savedColor = GUI.color;
        bool savedEnabled = GUI.enabled;
        // From here ScrW/ScrH report the tested size, and symbols and confirm stamps are muted.
        _probeOn = true; _probeW = w; _probeH = h;
        _probeTs = ts;
        _lcSize = name; _lcScale = ts;
        try
        {
            // Exceptions are contained inside the loop so one bad tab cannot abort
            // the rest with the probe still on.
            float uiScale = UiScale();
            EnsureStyles();
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1f));
            GUI.color = new Color(1f, 1f, 1f, 0f);   // full-screen blockers draw invisibly
            // Layout runs in unscaled units: a 1920px width at uiScale 1.5 gives 1280.
            float lw = w / uiScale, lh = h / uiScale;
            for (int tab = 0; tab < TabNames.Length; tab++)
            {
                _tab = tab;
                _lcTab = TabNames[tab];
                _lcRegion = "";              // overlay build phases have no declared region
                // Scroll and region records are cleared per tab, so each tab's readings stand
                // alone.
                _lcScrolls.Clear();
                _lcRegions.Clear();
                // CheckRegions inspects the full logical screen after the tab has drawn. A throw
                // is recorded as an "error" issue and the loop moves on to the next tab.
                try { DrawMenu(lw, lh); CheckRegions(new Rect(0, 0, lw, lh)); }
                catch (Exception ex) { LcIssue("error", $"drawing failed: {ex.GetType().Name}: {ex.Message}"); }
                finally { _lcScrolls.Clear(); _currentScrollId = 0; }
            }
        }
        finally
        {
            // The probe is switched off before anything else is restored, even if setup throws.
            _probeOn = false;
            _tab = savedTab;
            _lcRegion = "";
            GUI.matrix = savedMatrix;
            GUI.color = savedColor;
            GUI.enabled = savedEnabled;
            // Recomputing the scale and styles against the real screen puts the live menu back at
            // its own size.
            UiScale();
            EnsureStyles();   // restore styles for the live scale factor
        }

        // Advances to the next combination after every completed step; the run finishes once all
        // combinations are done.
        _lcStep++;
        if (_lcStep >= combos) FinishLayoutCheck(abandoned: false);
    }
}
}
