using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace RepoRPG;

/// <summary>
/// The in-game menu toolkit: drawn icons and status shapes, style shortcuts,
/// chips, buttons, cards, and the layout check.
/// </summary>
internal sealed partial class RpgRuntime : MonoBehaviour
{
    private enum BtnKind { Normal, Primary, Danger }

    // Icon textures: drawn procedurally on first use (40x40, 3x3 samples per
    // pixel). Coverage becomes alpha, so each icon takes the tint it is drawn with.
    private static Texture2D IconOf(string key)
    {
        if (IconTex.TryGetValue(key, out Texture2D icon))
            return icon;
        if (!HasIcon(key))
            return null;
        const int ISz = 40; // icons author on a 40x40 grid
        icon = new Texture2D(ISz, ISz, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        const int Grid = 3; // 3x3 jittered samples per pixel: antialiased curves
        var px = new Color32[ISz * ISz];
        for (int r = 0; r < ISz; r++)
            for (int c = 0; c < ISz; c++)
            {
                int hits = 0;
                for (int i = 0; i < Grid; i++)
                    for (int j = 0; j < Grid; j++)
                    {
                        float x = (c + (j + 0.5f) / Grid) / ISz;
                        float y = 1f - (r + (i + 0.5f) / Grid) / ISz; // canvas y grows down, texture y grows up
                        if (InIcon(key, x, y))
                            hits++;
                    }
                byte a = (byte)(255 * hits / (Grid * Grid));
                px[r * ISz + c] = new Color32(255, 255, 255, a);
            }
        icon.SetPixels32(px);
        icon.Apply(false, true);
        IconTex[key] = icon;
        return icon;
    }

    private static bool HasIcon(string key) => IconKeys.Contains(key);

    private static bool Ring(float x, float y, float cx, float cy, float r0, float r1)
    {
        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        return d >= r0 && d <= r1;
    }

    private static bool Disc(float x, float y, float cx, float cy, float r) =>
        (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

    private static bool InBox(float x, float y, float x0, float y0, float x1, float y1) => x >= x0 && x <= x1 && y >= y0 && y <= y1;

    private static bool InFrame(float x, float y, float x0, float y0, float x1, float y1, float t) =>
        InBox(x, y, x0, y0, x1, y1) && !InBox(x, y, x0 + t, y0 + t, x1 - t, y1 - t);

    private static bool InCapsule(float x, float y, float ax, float ay, float bx, float by, float w) =>
        SegDist(x, y, ax, ay, bx, by) <= w;

    private static bool InIcon(string key, float x, float y)
    {
        switch (key.ToLowerInvariant())
        {
            case "carry": // box with flaps and tape
                return InBox(x, y, 0.12f, 0.40f, 0.88f, 0.90f) && !InBox(x, y, 0.12f, 0.58f, 0.88f, 0.62f)
                    || InFrame(x, y, 0.32f, 0.14f, 0.68f, 0.44f, 0.08f);
            case "throw": // arrow
                return InCapsule(x, y, 0.16f, 0.84f, 0.70f, 0.30f, 0.07f)
                    || InPoly(new[] { new Vector2(0.86f, 0.14f), new Vector2(0.86f, 0.50f), new Vector2(0.50f, 0.14f) }, x, y);
            case "stealth": // eye with a slash
                return (Ring(x, y, 0.50f, 0.50f, 0.12f, 0.20f) || Mathf.Abs(y - 0.50f) <= (0.30f - 0.75f * (x - 0.50f) * (x - 0.50f) * 2.2f) && Mathf.Abs(y - 0.50f) >= (0.22f - 0.75f * (x - 0.50f) * (x - 0.50f) * 2.2f) && x > 0.08f && x < 0.92f)
                    && !InCapsule(x, y, 0.15f, 0.88f, 0.85f, 0.12f, 0.10f)
                    || InCapsule(x, y, 0.15f, 0.88f, 0.85f, 0.12f, 0.05f);
            case "support": // plus cross
                return InBox(x, y, 0.38f, 0.10f, 0.62f, 0.90f) || InBox(x, y, 0.10f, 0.38f, 0.90f, 0.62f);
            case "loot": // coin: ring with a bar
                return Ring(x, y, 0.50f, 0.50f, 0.32f, 0.44f) || InBox(x, y, 0.44f, 0.28f, 0.56f, 0.72f);
            case "monster": // warning triangle
                return InPoly(WarnPts, x, y) && !InPoly(WarnIn, x, y) || Disc(x, y, 0.50f, 0.64f, 0.08f);
            case "risk": // ring with an exclamation mark
                return Ring(x, y, 0.50f, 0.50f, 0.36f, 0.46f) || InBox(x, y, 0.44f, 0.24f, 0.56f, 0.58f) || Disc(x, y, 0.50f, 0.72f, 0.07f);
            case "ability": // bolt
                return InPoly(BoltPts, x, y);
            case "mobility": // three bars
                return InBox(x, y, 0.30f, 0.20f, 0.92f, 0.30f) || InBox(x, y, 0.08f, 0.45f, 0.80f, 0.55f) || InBox(x, y, 0.30f, 0.70f, 0.92f, 0.80f);
            case "lobby": // flag
                return InBox(x, y, 0.16f, 0.08f, 0.26f, 0.94f) || InPoly(FlagPts, x, y);
            case "interface": // window with title bar
                return InFrame(x, y, 0.08f, 0.14f, 0.92f, 0.86f, 0.08f) || InBox(x, y, 0.08f, 0.14f, 0.92f, 0.32f);
            case "hud": // corner brackets
                return InBox(x, y, 0.08f, 0.10f, 0.36f, 0.18f) || InBox(x, y, 0.08f, 0.10f, 0.16f, 0.38f)
                    || InBox(x, y, 0.64f, 0.10f, 0.92f, 0.18f) || InBox(x, y, 0.84f, 0.10f, 0.92f, 0.38f)
                    || InBox(x, y, 0.08f, 0.82f, 0.36f, 0.90f) || InBox(x, y, 0.08f, 0.62f, 0.16f, 0.90f)
                    || InBox(x, y, 0.64f, 0.82f, 0.92f, 0.90f) || InBox(x, y, 0.84f, 0.62f, 0.92f, 0.90f);
            case "action needed":
                return Disc(x, y, 0.50f, 0.86f, 0.08f)
                    || (y >= 0.20f && y <= 0.76f && Mathf.Abs(x - 0.50f) <= 0.14f + (y - 0.20f) * 0.42f && (y >= 0.30f || Mathf.Abs(x - 0.50f) <= 0.16f))
                    || Disc(x, y, 0.50f, 0.16f, 0.07f);
            case "accessibility": // eye
                return Disc(x, y, 0.50f, 0.50f, 0.13f)
                    || (Mathf.Abs(y - 0.50f) <= (0.28f - (x - 0.50f) * (x - 0.50f) * 1.6f) && Mathf.Abs(y - 0.50f) >= (0.20f - (x - 0.50f) * (x - 0.50f) * 1.6f) && x > 0.06f && x < 0.94f);
            case "audio": // speaker with waves
                return InPoly(SpeakerPts, x, y)
                    || (Ring(x, y, 0.55f, 0.50f, 0.24f, 0.32f) && x > 0.66f);
            case "gameplay": // sliders
                return InBox(x, y, 0.10f, 0.30f, 0.90f, 0.90f) && !InBox(x, y, 0.10f, 0.44f, 0.90f, 0.50f)
                    || InBox(x, y, 0.06f, 0.16f, 0.94f, 0.30f);
            case "host settings": // crown
                return InPoly(CrownPts, x, y);
            case "notifications": // speech bubble
                return InFrame(x, y, 0.08f, 0.14f, 0.92f, 0.70f, 0.09f)
                    || InPoly(new[] { new Vector2(0.24f, 0.66f), new Vector2(0.48f, 0.66f), new Vector2(0.22f, 0.90f) }, x, y);
            case "keyboard": // keycaps
                return InFrame(x, y, 0.04f, 0.24f, 0.96f, 0.78f, 0.07f)
                    || (InBox(x, y, 0.16f, 0.36f, 0.84f, 0.66f) && (Mathf.Repeat(x - 0.16f, 0.17f) < 0.11f) && (Mathf.Repeat(y - 0.36f, 0.12f) < 0.07f))
                    || InBox(x, y, 0.28f, 0.60f, 0.72f, 0.66f);
            case "controller": // gamepad body with a cut-out d-pad and buttons
                return (InBox(x, y, 0.20f, 0.30f, 0.80f, 0.72f) || Disc(x, y, 0.22f, 0.55f, 0.18f) || Disc(x, y, 0.78f, 0.55f, 0.18f))
                    && !InBox(x, y, 0.17f, 0.46f, 0.37f, 0.52f) && !InBox(x, y, 0.24f, 0.39f, 0.30f, 0.59f)
                    && !Disc(x, y, 0.70f, 0.45f, 0.045f) && !Disc(x, y, 0.80f, 0.55f, 0.045f);
            default:
                return false;
        }
    }

    private UnityEngine.GUIStyle StTitle => _title;
    private UnityEngine.GUIStyle StSection => _h2;
    private UnityEngine.GUIStyle StCard => _bodyB;
    private UnityEngine.GUIStyle StBody => _body;
    private UnityEngine.GUIStyle StMeta => _smallLine;
    private UnityEngine.GUIStyle StMetaWrap => _small;
    private UnityEngine.GUIStyle StMetaB => _metaB;
    private UnityEngine.GUIStyle H2Wrap
    {
        get
        {
            if (_h2Wrap == null || _h2WrapFrom != _h2)
            {
                _h2Wrap = new GUIStyle(_h2) { wordWrap = true };
                _h2WrapFrom = _h2;
            }
            _h2Wrap.normal.textColor = _h2.normal.textColor;
            return _h2Wrap;
        }
    }

    private static Color StatusColor(UiStatus s)
    {
        return s switch
        {
            UiStatus.Available => StAvail,
            UiStatus.Pending => StPend,
            UiStatus.Selected => ClassTheme.Cur.AccentText,
            UiStatus.Locked => StLock,
            UiStatus.Maxed => StMax,
            UiStatus.Equipped => StEquip,
            UiStatus.New => StNew,
            UiStatus.Cursed => Cursed.Text,
            _ => StDev
        };
    }

    private static string StatusName(UiStatus s)
    {
        return s switch
        {
            UiStatus.Available => "Available",
            UiStatus.Pending => "Pending",
            UiStatus.Selected => "Selected",
            UiStatus.Locked => "Locked",
            UiStatus.Maxed => "Maxed",
            UiStatus.Equipped => "Equipped",
            UiStatus.New => "New",
            UiStatus.Cursed => "Cursed",
            _ => "In development"
        };
    }

    // Icon: white pixels at full alpha on transparent, tinted at draw time by GUI.color
    private static Texture2D StatusTex(UiStatus s)
    {
        _statusTex ??= new Texture2D[9];
        int idx = (int)s;
        if (_statusTex[idx] != null)
            return _statusTex[idx];
        const int Sz = 48; // the grid the status icons are drawn on
        var tex = new Texture2D(Sz, Sz, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        const int Grid = 4;
        var px = new Color32[Sz * Sz];
        for (int r = 0; r < Sz; r++)
            for (int c = 0; c < Sz; c++)
            {
                int hits = 0;
                for (int i = 0; i < Grid; i++)
                    for (int j = 0; j < Grid; j++)
                    {
                        float x = (c + (j + 0.5f) / Grid) / Sz;
                        float y = 1f - (r + (i + 0.5f) / Grid) / Sz;
                        if (InShape(s, x, y))
                            hits++;
                    }
                px[r * Sz + c] = new Color32(255, 255, 255, (byte)(255 * hits / (Grid * Grid)));
            }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        _statusTex[idx] = tex;
        return tex;
    }

    // Five-pointed star: ten points alternating between the outer and inner radius.
    private static Vector2[] MakeStar()
    {
        var pts = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float a = -Mathf.PI / 2f + i * Mathf.PI / 5f;
            float r = i % 2 == 0 ? 0.47f : 0.2f;
            pts[i] = new Vector2(0.5f + r * Mathf.Cos(a), 0.53f + r * Mathf.Sin(a));
        }
        return pts;
    }

    // Point in polygon (odd-even rule), polygon in 0..1 image coordinates.
    private static bool InPoly(Vector2[] p, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                inside = !inside;
        return inside;
    }

    // Distance from a point to a segment.
    private static float SegDist(float x, float y, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
        float ex = ax + t * dx - x, ey = ay + t * dy - y;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }

    // Status icon hit tests: coordinates 0..1, built from discs, segments,
    // rects and polygons so they stay legible at small sizes.
    private static bool InShape(UiStatus s, float x, float y)
    {
        float dx = x - 0.5f, dy = y - 0.5f;
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        switch (s)
        {
            case UiStatus.Available: return d <= 0.38f;
            case UiStatus.Pending: return d <= 0.40f && d >= 0.29f || d <= 0.40f && x >= 0.5f; // half disc with readable hollow
            case UiStatus.Selected: return Mathf.Abs(dx) + Mathf.Abs(dy) <= 0.44f;
            case UiStatus.Locked:
                {
                    // Rectangular body with a keyhole slot, plus the shackle arc.
                    bool body =
                        x >= 0.18f && x <= 0.82f && y >= 0.44f && y <= 0.92f;
                    if (body)
                    {
                        bool slot = x >= 0.45f && x <= 0.55f && y >= 0.58f && y <= 0.76f;
                        return !slot;
                    }
                    float sx = x - 0.5f, sy = y - 0.44f;
                    float sd = Mathf.Sqrt(sx * sx + sy * sy);
                    return y <= 0.44f && sd >= 0.15f && sd <= 0.26f;
                }
            case UiStatus.Maxed: return InPoly(StarPts, x, y);
            case UiStatus.Equipped: return SegDist(x, y, 0.14f, 0.52f, 0.40f, 0.78f) <= 0.095f || SegDist(x, y, 0.40f, 0.78f, 0.88f, 0.24f) <= 0.095f;
            case UiStatus.New: return InPoly(SparklePts, x, y);
            case UiStatus.Cursed:
                {
                    if (!InPoly(TriPts, x, y)) return false;
                    bool bar = x >= 0.45f && x <= 0.55f && y >= 0.22f && y <= 0.50f;
                    bool dot = x >= 0.45f && x <= 0.55f && y >= 0.56f && y <= 0.66f;
                    return !(bar || dot);
                }
            default:
                if (x < 0.08f || x > 0.92f || y < 0.08f || y > 0.92f) return false;
                bool border = x < 0.18f || x > 0.82f || y < 0.18f || y > 0.82f;
                float u = (x + y) / 0.26f;
                return border || (u - Mathf.Floor(u) < 0.38f);
        }
    }

    // Draws a status icon in its status colour (or the given tint); repaint only.
    private void StatusIcon(Rect r, UiStatus s, Color? tint = null)
    {
        if (Event.current.type != EventType.Repaint)
            return;
        Color prev = GUI.color;
        System.Nullable<Color> t = tint;
        Color c = t.HasValue ? t.GetValueOrDefault() : StatusColor(s);
        GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
        GUI.DrawTexture(r, StatusTex(s), ScaleMode.ScaleToFit, true);
        GUI.color = prev;
    }

    /// <summary>Chip height: the chip font's line height plus padding.</summary>
    private float ChipH => LineH(_metaB) + 4f;

    // Chip width: label, optional icon space and padding.
    private float ChipW(string label, bool icon = true) =>
        TextW(label, _metaB) + (icon ? ChipH - 4f + 4f : 0f) + 16f;

    /// <summary>A pill-shaped status chip with its icon. Returns the chip width.</summary>
    private float Chip(float x, float y, UiStatus s, string label = "")
    {
        if (label == "")
            label = StatusName(s);
        return ChipRaw(x, y, label, StatusColor(s), s);
    }

    /// <summary>A chip with a custom tint and no status icon (context, scope).</summary>
    private float Chip(float x, float y, string label, Color color) => ChipRaw(x, y, label, color, null);

    private float ChipRaw(float x, float y, string label, Color color, UiStatus? s)
    {
        Color c = color;
        float h = ChipH;
        float w = ChipW(label, s != null);
        Rect r = new(x, y, w, h);
        Fill(r, new Color(c.r, c.g, c.b, 0.10f));
        Border(r, new Color(c.r, c.g, c.b, 0.85f), 1f);
        float tx = r.x + 8f;
        if (s != null)
        {
            float f = h - 6f;
            StatusIcon(new Rect(tx, r.y + 3f, f, f), s.Value, c);
            tx += f + 4f;
        }
        ShadowLabel(new Rect(tx, r.y + 1f, r.xMax - tx - 4f, h - 2f), label, _metaB, c, 1f);
        return w;
    }

    /// <summary>Pinned context chips that wrap to as many rows as they need.
    /// Returns the height used.</summary>
    private float ChipRow(Rect r, List<(UiStatus, string)> chips)
    {
        float x = r.x;
        float y = r.y;
        float h = ChipH;
        foreach ((UiStatus status, string label) in chips)
        {
            float w = ChipW(label == "" ? StatusName(status) : label);
            if (x > r.x && x + w > r.xMax)
            {
                x = r.x;
                y += h + 4f;
            }
            x += Chip(x, y, status, label) + 4f;
        }
        return chips.Count == 0 ? 0f : y + h - r.y;
    }

    // Button kinds.
    // UI spec: Primary = confirm/save, Normal = select/navigate, Danger = destructive.
    // Primary is the solid accent fill; Normal is an outlined control taking the
    // accent as its text; Danger is outlined and labelled in the danger colour.
    private bool UBtn(Rect r, string label, BtnKind kind, bool enabled = true)
    {
        bool hot = Hover(r);
        bool active = hot && enabled;
        ClassTheme.Palette t = ClassTheme.Cur;
        Color accent = kind == BtnKind.Danger ? DangerCol : Accent;
        if (!enabled)
        {
            // Dimmed panel with a plain line border: reads as "not now".
            Fill(r, t.PanelDim);
            Border(r, t.Line, 1f);
        }
        else if (kind == BtnKind.Primary)
        {
            Fill(r, active ? Color.Lerp(Accent, Color.white, 0.18f) : Accent);
        }
        else
        {
            Fill(r, active ? t.PanelHi : t.Panel);
            Border(r, new Color(accent.r, accent.g, accent.b, active ? 1f : 0.8f), active ? 2f : 1f);
        }
        if (hot && _padMode)
        {
            // Keyboard focus ring: dark then light, readable on any fill.
            Border(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), new Color(0f, 0f, 0f, 0.9f), 2f);
            Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Color.white, 2f);
        }
        // Hover nudge and arrow marker signal the live button.
        string text = label.ToUpperInvariant();
        if (active)
        {
            text = "> " + text;
        }
        float dx = active && !Plugin.Cfg.ReducedEffects.Value ? Mathf.Sin(Time.unscaledTime * 18f) * 1.2f : 0f;
        Rect tr = new(r.x + dx, r.y, r.width, r.height);
        if (enabled && kind == BtnKind.Primary)
        {
            _onFill = true;
            ShadowLabel(tr, text, _btn, TextMain, 2f);
            _onFill = false;
        }
        else
        {
            Color tc = enabled ? (kind == BtnKind.Danger ? DangerCol : t.AccentText) : TextMuted;
            ShadowLabel(tr, text, _btn, tc, 2f);
        }
        if (!enabled)
        {
            // Disabled buttons block clicks but give an error click as feedback.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                MenuSound(UiSound.Error);
            PadRefused(r);
            return false;
        }
        bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
        if (clicked)
            MenuSound(true);
        return clicked || PadActivated(r);
    }

    // Button width from its uppercased label (the "> " hover marker included).
    private float BtnW(string label, float min = 110f) =>
        Mathf.Max(min, TextW("> " + label.ToUpperInvariant(), _btn) + S4);

    // Card background; `edge` adds a solid left rail (e.g. the class color on lobby tiles).
    private void Card(Rect r, bool selected, bool hovered, bool dim = false, Color? edge = null)
    {
        Box(r, selected, hovered, dim);
        if (edge is Color c)
            Fill(new Rect(r.x, r.y, 4f, r.height), c);
    }

    // Layout-probe screen size: differs from Screen.width/height only while a probe runs.
    private static int ScrW => _probeOn ? _probeW : Screen.width;
    private static int ScrH => _probeOn ? _probeH : Screen.height;

    // Layout check: runs the real menu one screen size and text scale per
    // repaint, at matrix scale and fully transparent, and reports bad
    // overlaps, wraps, text overflow and clipping. Report: a text file in the
    // config folder, summary to the log and a toast.

    public string LayoutCheckSummary { get; private set; }

    private bool LayoutCheckRunning => _lcStep >= 0;

    private void StartLayoutCheck()
    {
        if (!_menuOpen || LayoutCheckRunning)
            return;
        _lcIssues.Clear();
        _lcSeen.Clear();
        _lcByKind.Clear();
        _lcTexts = 0;
        _lcStep = 0;
        LayoutCheckSummary = "Running...";
        Plugin.Log.LogInfo($"[layout] check started: {TabNames.Length} tabs x {CheckSizes.Length} sizes x {CheckScales.Length} text scales.");
    }

    // One size x one text scale per OnGUI tick. Ticks of other event
    // types are skipped: the check runs on repaints only.
    private void LayoutCheckStep()
    {
        if (!LayoutCheckRunning || !_menuOpen || Event.current.type != EventType.Repaint)
        {
            if (LayoutCheckRunning && !_menuOpen)
                FinishLayoutCheck(stopped: true);
            return;
        }
        if (_dialogOpen)
            return; // a confirmation dialog is open: wait for it to close
        int total = CheckSizes.Length * CheckScales.Length;
        (int w, int h, string name) = CheckSizes[_lcStep / CheckScales.Length];
        float scale = CheckScales[_lcStep % CheckScales.Length];
        int savedTab = _tab;
        Matrix4x4 savedMatrix = GUI.matrix;
        Color savedColor = GUI.color;
        bool savedEnabled = GUI.enabled;
        _probeOn = true;
        _probeW = w;
        _probeH = h;
        _probeTs = scale;
        _lcSize = name;
        _lcScale = scale;
        try
        {
            float full = UiScale();
            EnsureStyles();
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(full, full, 1f));
            // Alpha 0: the probe frame draws nothing visible.
            GUI.color = new Color(1f, 1f, 1f, 0f);
            float layoutW = w / full;
            float layoutH = h / full;
            for (int i = 0; i < TabNames.Length; i++)
            {
                _tab = i;
                _lcTab = TabNames[i];
                _lcRegion = "";
                _lcScrolls.Clear();
                _lcRegions.Clear();
                try
                {
                    DrawMenu(layoutW, layoutH);
                    CheckRegions(new Rect(0, 0, layoutW, layoutH));
                }
                catch (Exception e)
                {
                    LcIssue("error", "drawing failed: " + e.GetType().Name + ": " + e.Message);
                }
                finally
                {
                    // Never let one tab's leftover scroll state cover the next one's measurement.
                    _lcScrolls.Clear();
                    _currentScrollId = 0;
                }
            }
        }
        finally
        {
            _probeOn = false;
            _tab = savedTab;
            _lcRegion = "";
            GUI.matrix = savedMatrix;
            GUI.color = savedColor;
            GUI.enabled = savedEnabled;
            // Back to the real scaling and styles for the in-game menu.
            UiScale();
            EnsureStyles();
        }
        _lcStep++;
        if (_lcStep >= total)
            FinishLayoutCheck(stopped: false);
    }

    private void FinishLayoutCheck(bool stopped)
    {
        int n = _lcIssues.Count;
        // The full report goes to a file; the log only gets the summary and a
        // capped listing of issue lines.
        var sb = new StringBuilder();
        sb.AppendLine($"RepoRPG 1.0.88 layout check, {DateTime.Now:yyyy-MM-dd HH:mm}" + (stopped ? " (STOPPED: the menu closed)" : ""));
        sb.AppendLine("Tabs: " + string.Join(", ", TabNames) + " (each in the state it was in when the check ran).");
        sb.AppendLine("Sizes: " + string.Join(", ", Array.ConvertAll(CheckSizes, s => s.Item3)) + ". Text scales: 75%, 100%, 150%, 200%.");
        sb.AppendLine($"Texts checked: {_lcTexts:N0}. Issues: {n}" + (n > 0 ? " (" + string.Join(", ", ByKind()) + ")" : "") + ".");
        sb.AppendLine();
        foreach (string line in _lcIssues)
            sb.AppendLine(line);
        string path = "";
        try
        {
            path = Path.Combine(Paths.ConfigPath, "RepoRPG_layout_check.txt");
            File.WriteAllText(path, sb.ToString());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[layout] couldn't write the report: {e.Message}");
            path = "";
        }
        LayoutCheckSummary = (stopped ? "Stopped. " : "")
            + (n == 0
                ? $"No issues ({_lcTexts:N0} texts checked)."
                : $"{n} issues: " + string.Join(", ", ByKind()) + ".")
            + (path != "" ? " Report: BepInEx/config/RepoRPG_layout_check.txt" : "");
        Plugin.Log.LogInfo("[layout] " + LayoutCheckSummary);
        for (int i = 0; i < _lcIssues.Count && i < 60; i++)
            Plugin.Log.LogInfo("[layout] " + _lcIssues[i]);
        if (_lcIssues.Count > 60)
            Plugin.Log.LogInfo($"[layout] ... and {_lcIssues.Count - 60} more in the report file.");
        Toast(n == 0 ? "Layout check: no issues" : $"Layout check: {n} issues (see the report)", n == 0 ? Good : Bad, 3f);
        _lcStep = -1;
    }

    private List<string> ByKind()
    {
        var list = new List<string>();
        foreach (var kv in _lcByKind)
            list.Add($"{kv.Value} {kv.Key}");
        return list;
    }

    // Deduplicated per kind/tab/description; at most 2000 entries are kept.
    private void LcIssue(string kind, string what)
    {
        string key = kind + "|" + _lcTab + "|" + what;
        string entry = $"[{kind}] {_lcTab} @ {_lcSize}, text {_lcScale * 100f:0}%: {what}";
        if (!_lcSeen.Add(key))
            return;
        _lcByKind.TryGetValue(kind, out int prev);
        _lcByKind[kind] = prev + 1;
        if (_lcIssues.Count < 2000)
            _lcIssues.Add(entry);
    }

    // GUI rect to screen pixels.
    private static Rect ToScreen(Rect r)
    {
        Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y));
        Vector2 b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
        return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
    }

    // Named screen region for the next labels drawn by an owning control.
    private void ProbeRegion(string name, Rect r)
    {
        if (!_probeOn)
            return;
        _lcRegion = name;
        _lcRegionScreen = name == "" ? default : ToScreen(r);
        if (name != "")
            _lcRegions[name] = _lcRegionScreen;
    }

    private void ProbeScrollBegin(Rect view)
    {
        if (_probeOn)
            _lcScrolls.Add(ToScreen(view));
    }

    private void ProbeScrollEnd()
    {
        if (_probeOn && _lcScrolls.Count > 0)
            _lcScrolls.RemoveAt(_lcScrolls.Count - 1);
    }

    // Short text for locations: colour and emphasis tags out, newlines
    // flattened, cut at 48 characters (ellipsis when cut).
    private static string LcShort(string text)
    {
        string flat = ColorTags.Replace(text, "")
            .Replace("<b>", "").Replace("</b>", "")
            .Replace("<i>", "").Replace("</i>", "")
            .Replace('\n', ' ');
        return flat.Length <= 48 ? flat : flat.Substring(0, 48) + "...";
    }
}
