/*
 * Members the HUD card, the HUD probe, the third-wave HUD, the account and gear tabs and the
 * debug page share: the pooled key rows of the HUD card, the probe overlay state, world-space scan
 * labels and the hook reticle glyph, the gear sort tie-break, and the spacing between cells.
 */

using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // Space between cells and rows in the account pages.
    private const float Gap = 8f;

    // Perk rarities as PerkDef.rarity holds them (names in Perks.RarityNames).
    private enum PerkRarity { Common, Rare, Epic, Legendary }

    // HUD card: key rows reused across rebuilds, their laid-out rects, and when the preview was built.
    private readonly List<HcKey> _hcKeyPool = new();
    private readonly List<Rect> _hcKeyRects = new();
    private float _hcPrevBuiltAt = -10f;

    // HUD probe: the outlined elements until _hpShowUntil, the summary line, and the armed start (-1 none).
    private readonly List<HudTrace.Item> _hpShown = new();
    private float _hpShowUntil;
    private string _hpSummary = "";
    private float _hpArmAt = -1f;

    // The call-out glyph the death-head line was built for.
    private string _downGlyph = "";

    // Debug page: the last feature result line, and the element (1..5) the particle button shows.
    private string _dbgFeatureResult = "";
    private int _dbgFxElem = 1;

    // Gear order for the sorts: rarity, slot and name, then uid, so equal items keep one order.
    private static int Cmp(GearItem a, GearItem b)
    {
        int c = CompareGear(a, b);
        return c != 0 ? c : string.CompareOrdinal(a.uid, b.uid);
    }

    // A world point in GUI space; false when it is behind the camera or off the screen.
    private bool WorldLabel(Vector3 world, out Vector2 at)
    {
        at = default;
        Camera cam = Camera.main;
        if (cam == null) return false;
        Vector3 sp = Game.ToScreen(cam, world);
        if (sp.z <= 0f || sp.x < 0f || sp.x > Screen.width || sp.y < 0f || sp.y > Screen.height) return false;
        float scale = Mathf.Max(0.01f, _lastUiScale);
        at = new Vector2(sp.x / scale, (Screen.height - sp.y) / scale);
        return true;
    }

    // One scan label centred just above a GUI point, kept clear of the HUD panels, with an icon in
    // its colour at the left when given.
    private void Scanline(Vector2 at, string text, Color col, Texture2D icon)
    {
        GUIStyle st = ScanStyle();
        float scale = Mathf.Max(0.01f, _lastUiScale), lh = 22f * _fontMul, ic = icon != null ? 16f * _fontMul : 0f;
        _measure.text = text;
        float w = st.CalcSize(_measure).x + PadIn + (ic > 0f ? ic + 4f : 0f);
        Rect r = AvoidHud(new Rect(at.x - w / 2f, at.y - lh, w, lh), Screen.width / scale, Screen.height / scale);
        Color prev = GUI.color;
        if (icon != null)
        {
            GUI.color = col;
            GUI.DrawTexture(new Rect(r.x + PadIn / 2f, r.y + (lh - ic) / 2f, ic, ic), icon);
        }
        GUI.color = Color.white;
        ShadowLabel(new Rect(r.x + (ic > 0f ? ic + 4f : 0f), r.y, r.width - (ic > 0f ? ic + 4f : 0f), lh), text, st, col);
        GUI.color = prev;
    }

    // A scan label at a world point, for the new classes' marks.
    private void ScanLabel(Vector3 world, string text, Color col)
    {
        if (WorldLabel(world, out Vector2 at)) Scanline(at, text, col, null);
    }

    // One hook reticle texture, size wide, centred on the point and tinted.
    private static void DrawReticleGlyph(Vector2 center, Texture2D tex, Color col, float size)
    {
        if (tex == null) return;
        GUI.color = col;
        GUI.DrawTexture(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), tex);
    }
}
