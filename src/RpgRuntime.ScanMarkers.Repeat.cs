using System;
using UnityEngine;

namespace RepoRPG {
sealed partial class RpgRuntime
{
void CollectKeepClear(float vw, float vh)
{
    _keepClear.Clear();
    float left = S4 + 560 * _fontMul + 16; // quests panel width + gap
    if (_hudTopY > 0f)
    {
        float h = _drawOrder.Count * (28 * _fontMul + PromptGapTight);
        _keepClear.Add(new Rect(0f, _hudTopY - h - PadIn, left, vh - (_hudTopY - h - PadIn)));
    }
    if (_contractsRect.width > 0f) _keepClear.Add(Grow(_contractsRect, PromptGapTight));
    if (_rightRect.width > 0f) _keepClear.Add(Grow(_rightRect, PromptGapTight));
    if (_triageRect.width > 0f) _keepClear.Add(Grow(_triageRect, 8)); // tight: panel is near frame edges
}

static Rect Grow(Rect r, float by) => new Rect(r.x - by, r.y - by, r.width + 2 * by, r.height + 2 * by);

void DrawScanMarkers(float vw, float vh)
{
    if (_tracked.Count == 0 || !Plugin.Cfg.ScanMarkers.Value || Difficulty.Blackout) return;
    var cam = Camera.main;
    var local = Game.LocalPlayer();
    if (cam == null || local == null) return;
    EnsureScanTextures();
    CollectKeepClear(vw, vh);
    float now = Time.time;
    float s = Mathf.Max(0.01f, _lastUiScale);
    var me = local.transform.position;
    // layout is recomputed every frame, so a marker never lingers after its target is gone.
    float tk = 18 * _fontMul;
    float lh = 22 * _fontMul;
    float edge = tk * 2f; // comfortably inside the view rect so the label never clips
    var saved = GUI.color;
    var savedMat = GUI.matrix;
    foreach (var t in _tracked)
    {
        var wp = new Vector3(t.Bounds.center.x, t.Bounds.max.y + 0.15f, t.Bounds.center.z);
        var sp = Game.ToScreen(cam, wp);
        float x = sp.x / s, y = (Screen.height - sp.y) / s;
        bool behind = sp.z < 0f;
        if (behind) { x = vw - x; y = vh - y; } // w<0 inverts the screen mapping
        bool offscreen = behind || x < edge || x > vw - edge || y < edge || y > vh - edge;
        float dist = Vector3.Distance(me, t.Bounds.center);
        float dy = t.Bounds.center.y - (me.y + 1f);
        float fade = Mathf.Lerp(0.25f, 1f, Mathf.InverseLerp(1.2f, 3.5f, dist)) * FadeOut(t, now);
        var center = new Vector2(vw / 2f, vh / 2f);
        var a = new Vector2(x, y);

        Rect tag;
        GUIStyle st;
        if (offscreen)
        {
            // off-screen: pin the marker to the safe border along the direction
            // from screen center.
            var dir = a - center;
            if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;
            dir.Normalize();
            // map the ray onto the safe inner rect (edge margin included)
            float halfW = vw / 2f - edge, halfH = vh / 2f - edge;
            float tx = halfW / Mathf.Max(0.001f, Mathf.Abs(dir.x));
            float ty = halfH / Mathf.Max(0.001f, Mathf.Abs(dir.y));
            a = center + dir * Mathf.Min(tx, ty);
            // arrow pointing toward the target
            GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, fade);
            GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f, a * s);
            GUI.DrawTexture(new Rect(a.x - tk * 0.7f, a.y - tk * 0.7f, tk * 1.4f, tk * 1.4f), _texTri);
            GUI.matrix = savedMat;
            a -= dir * (tk * 1.2f); // pull the label inward, clear of the screen edge + arrow
        }
        else if (!Plugin.Cfg.ReducedEffects.Value && Plugin.Cfg.ScanOutlines.Value)
        {
            DrawBrackets(cam, t, s, fade); // corner brackets around the target
        }
        string text = $"${t.Value:N0}  {dist:0}m" + (t.MarketTag != "" ? "  · " + t.MarketTag : "");
        if (Plugin.Cfg.ColorblindMode.Value && t.Tag != "") text = t.Tag + "  " + text;
        bool vArt = Mathf.Abs(dy) > 2.2f; // clearly on another floor
        if (vArt) text += $"   {Mathf.Abs(dy):0}m";
        // width from the actual string
        _measure.text = text;
        st = ScanStyle();
        float chrome = (vArt ? tk * 0.9f : 0f) + tk + PadIn;
        float tw = st.CalcSize(_measure).x + chrome;
        tag = new Rect(a.x - tw / 2f, a.y - tk - lh - 2f, tw, lh + tk + 2f);
        tag = AvoidHud(tag, vw, vh);
        GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, fade);
        GUI.DrawTexture(new Rect(tag.center.x - tk / 2f, tag.y, tk, tk), _texDiamond);
        GUI.color = new Color(1f, 1f, 1f, fade);
        var lr = new Rect(tag.x, tag.y + tk + 2f, tag.width - (vArt ? tk * 0.9f : 0f), lh);
        ShadowLabel(lr, text, st, t.Col, 2f);
        if (vArt)
        {
            // elevation badge: the triangle is flipped when the item is below you
            float bs = tk * 0.7f;
            var ar = new Rect(lr.xMax - 2f, lr.y + (lh - bs) / 2f, bs, bs);
            GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, fade);
            if (dy < 0f) GUIUtility.RotateAroundPivot(180f, ar.center * s);
            GUI.DrawTexture(ar, _texTri);
            GUI.matrix = savedMat;
        }
    }
    GUI.color = saved;
    GUI.matrix = savedMat;
}

// never on top of the quests panel / services panel / bottom triage card
Rect AvoidHud(Rect r, float vw, float vh)
{
    for (int pass = 0; pass < 3; pass++)
    {
        bool moved = false;
        foreach (var k in _keepClear)
        {
            if (!r.Overlaps(k)) continue;
            float up = k.y - r.height - 4f;
            r.y = up >= 0f ? up : k.yMax + 4f; // clear above, else just below the panel
            moved = true;
        }
        if (!moved) break;
    }
    r.x = Mathf.Clamp(r.x, 4f, vw - r.width - 4f);
    r.y = Mathf.Clamp(r.y, 4f, vh - r.height - 4f);
    return r;
}

// Corner brackets around the item's projected 8-corner box, grown by a few
// pixels; arm length follows the box's shorter side, clamped.
void DrawBrackets(Camera cam, Tracked t, float scale, float alpha)
{
    var b = t.Bounds;
    float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
    for (int i = 0; i < 8; i++)
    {
        var c = b.center + Vector3.Scale(b.extents, new Vector3(
            (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        var sp = Game.ToScreen(cam, c);
        if (sp.z < 0f) return;
        float x = sp.x / scale, y = (Screen.height - sp.y) / scale;
        minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
        minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
    }
    float len = 4f;
    float arm = Mathf.Clamp(Mathf.Min(maxX - minX, maxY - minY) * 0.3f, 4f, 22f);
    float t2 = Mathf.Max(1.5f, 2f * _fontMul * 0.75f);
    minX -= len; minY -= len; maxX += len; maxY += len;
    GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, alpha * 0.9f);
    var w = Texture2D.whiteTexture;
    GUI.DrawTexture(new Rect(minX, minY, arm, t2), w);
    GUI.DrawTexture(new Rect(minX, minY, t2, arm), w);
    GUI.DrawTexture(new Rect(maxX - arm, minY, arm, t2), w);
    GUI.DrawTexture(new Rect(maxX - t2, minY, t2, arm), w);
    GUI.DrawTexture(new Rect(minX, maxY - t2, arm, t2), w);
    GUI.DrawTexture(new Rect(minX, maxY - arm, t2, arm), w);
    GUI.DrawTexture(new Rect(maxX - arm, maxY - t2, arm, t2), w);
    GUI.DrawTexture(new Rect(maxX - t2, maxY - arm, t2, arm), w);
}

// Soft-alpha triangle and diamond (32px) the scan markers draw with.
void EnsureScanTextures()
{
    if (_texTri != null && _texDiamond != null) return;
    _texTri = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
    _texTri.filterMode = FilterMode.Bilinear;
    _texDiamond = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
    _texDiamond.filterMode = FilterMode.Bilinear;
    var clear = new Color(1f, 1f, 1f, 0f);
    for (int y = 0; y < 32; y++)
    {
        for (int x = 0; x < 32; x++)
        {
            float u = (x + 0.5f) / 32f, v = (y + 0.5f) / 32f;
            // widest near the bottom row, apex at top-center
            bool tri = v > 0.08f && v < 0.92f && Mathf.Abs(u - 0.5f) <= (0.92f - v) / 0.84f * 0.5f;
            _texTri.SetPixel(x, y, tri ? Color.white : clear);
            float d = Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f);
            bool rim = d <= 0.42f && d > 0.3f; // solid rim, translucent fill
            _texDiamond.SetPixel(x, y, d <= 0.42f
                ? (rim ? Color.white : new Color(1f, 1f, 1f, 0.55f))
                : clear);
        }
    }
    _texTri.Apply();
    _texDiamond.Apply();
}

GUIStyle ScanStyle()
{
    if (_scanStyle == null || _scanStyleFrom != _smallRight)
    {
        _scanStyleFrom = _smallRight;
        _scanStyle = new GUIStyle(_smallRight)
        {
            alignment = TextAnchor.MiddleCenter, // centered under the marker's diamond
            wordWrap = false,
        };
    }
    return _scanStyle;
}

void ClearScan()
{
    _tracked.Clear();
    _scanHits.Clear();
    _scanPool.Clear();
    _scanTill = 0f;
    _shareIds.Clear();
}

// --- search box: one clickable field with a right-hand clear chip. A click asks
// to type; a pad activation asks for the on-screen keyboard when the pad is in use.

Texture2D SearchIcon()
{
    if (_texSearch != null) return _texSearch;
    var t = new Texture2D(32, 32, TextureFormat.RGBA32, false)
    {
        filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
    };
    var px = new Color32[32 * 32];
    for (int y = 0; y < 32; y++)
    for (int x = 0; x < 32; x++)
    {
        float fx = x + 0.5f, fy = y + 0.5f; // lens ring + handle
        float d = Mathf.Sqrt((fx - 13) * (fx - 13) + (fy - 13) * (fy - 13));
        float ring = 1f - Mathf.Clamp01(Mathf.Abs(d - 9f) - 1.6f);
        float p = Mathf.Clamp((fx - 20f + (fy - 20f)) / 18f, 0f, 1f);
        float hx = 20f + 9f * p, hy = 20f + 9f * p;
        float hd = Mathf.Sqrt((fx - hx) * (fx - hx) + (fy - hy) * (fy - hy));
        float handle = 1f - Mathf.Clamp01(hd - 2.2f);
        float v = Mathf.Max(ring, handle);
        px[(31 - y) * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(v * 255));
    }
    t.SetPixels32(px);
    t.Apply(false, true);
    t.hideFlags = HideFlags.HideAndDontSave;
    _texSearch = t;
    return t;
}

// always exactly r.height tall.
SearchAct SearchBox(Rect r, string query, bool typing, string placeholder)
{
    var act = SearchAct.None;
    bool clear = query.Length > 0;
    float cw = clear ? Mathf.Max(BtnH, TextW("> X", _btn) + S4) : 0f;
    var field = new Rect(r.x, r.y, r.width - (clear ? cw + 4 : 0), r.height);
    bool hov = Hover(field);
    Box(field, typing || _osk, hov, false);
    // magnifier icon, tinted by focus/hover state; it is only drawn and takes no clicks.
    float isz = Mathf.Round(r.height * 0.55f);
    var ir = new Rect(field.x + PadIn, field.y + (field.height - isz) / 2f, isz, isz);
    var wasC = GUI.color;
    GUI.color = typing || _osk ? Accent : (hov ? AccentSoft : TextMuted);
    GUI.DrawTexture(ir, SearchIcon(), ScaleMode.ScaleToFit, true);
    GUI.color = wasC;
    // rebuild the display string only when its inputs change.
    if (query != _sbFor || typing != _sbTyping || placeholder != _sbPlaceholder)
    {
        _sbFor = query;
        _sbTyping = typing;
        _sbPlaceholder = placeholder;
        _sbShown = clear
            ? (typing ? query + "_" : query)
            : (typing ? "_" : "<color=#9a9ca0>" + placeholder + "</color>");
    }
    var lr = new Rect(ir.xMax + PadIn,
        field.y + (field.height - LineH(_body)) / 2f - 1f,
        field.xMax - ir.xMax - S4, LineH(_body) + 2f);
    Label(lr, _sbShown, _body);
    int fk = KeyFor(field);
    _searchBoxKey = fk;
    if (_searchFocusReq && Event.current.type == EventType.Repaint)
    {
        _focusKey = fk;
        _searchFocusReq = false;
    }
    if (!_dialogOpen || _inDialog)
    {
        if (GUI.Button(field, GUIContent.none, GUIStyle.none))
        {
            MenuSound(true);
            act = SearchAct.Type;
        }
        else if (PadActivated(field))
        {
            act = _promptDevice == NavDevice.Pad ? SearchAct.Open : SearchAct.Type;
        }
    }
    if (clear && Btn(new Rect(field.xMax + 4f, r.y, cw, r.height), "X", true))
        act = SearchAct.Clear;
    return act;
}
}
}
