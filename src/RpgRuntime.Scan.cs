/*
 * Runs a timed scan that picks the highest-valued valuables within a radius, keeps them in a
 * tracked list while skipping anything sitting in a cart, and draws them as mesh highlights,
 * corner brackets and screen labels. StartScan builds a value-sorted pool and opens the scan
 * window. TickScan runs each frame with the local player: every 0.25 s it refreshes the cart set,
 * drops carted entries and refills from the pool, then recomputes the bounds that
 * DrawScanHighlights and DrawScanMarkers read. Marks this player adds can be sent to teammates,
 * and OnScanShared adds received marks as entries this player does not own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Action = System.Action;
using Button = UnityEngine.UI.Button;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Builds the candidate pool for a new scan and starts its time window. A copied scan has its
    /// radius scaled by ScanCopyRange percent, clamped to 10–100, so radius 20 with a setting of 50
    /// gives 10, and it gets no linger time. The end time is now, plus the duration (at least one
    /// second), plus the linger clamped to 0–10 s.
    /// </summary>
    private void StartScan(int count, float radius, float duration, bool copied)
    {
        var local = Game.LocalPlayer();
        if (local == null) return;
        if (copied) radius *= Mathf.Clamp(Plugin.Cfg.ScanCopyRange.Value, 10f, 100f) / 100f;
        float hold = copied ? 0f : Mathf.Clamp(Plugin.Cfg.ScanLingerSeconds.Value + ClassStat("appraiser.scan_linger"), 0f, 10f);
        float till = Time.time + Mathf.Max(duration, 1f) + hold;
        Vector3 me = local.transform.position;

        // The pool is rebuilt from scratch and keeps only positive-value items inside the squared
        // radius. It is sorted highest value first so FillFromPool takes the top entries.
        _scanPool.Clear();
        foreach (var (valuable, value) in Game.Valuables())
        {
            if (value <= 0f) continue;
            Vector3 delta = valuable.transform.position - me;
            if (delta.sqrMagnitude > radius * radius) continue;
            var pgo = valuable.GetComponent<PhysGrabObject>();
            _scanPool.Add(new PoolItem { Obj = valuable, Pgo = pgo, ImpactDetector = DetOf(pgo), Value = value });
        }
        _scanPool.Sort((a, b) => b.Value.CompareTo(a.Value));

        // Clearing the tracked list also drops marks received from teammates, and the scan always
        // wants at least one item.
        _tracked.Clear();
        _scanWant = Mathf.Max(1, count);
        _scanTill = till;
        // Sharing is on when the config asks for it, or for a non-copied scan when the class stat
        // is positive.
        _scanSharing = Plugin.Cfg.ShareScanMarkers.Value || (!copied && ClassStat("appraiser.scan_share") > 0f);
        _scanCopied = copied;
        // The cart set must be filled before FillFromPool runs, because InCart reads it.
        // TickScan's next cart check comes 0.25 s later.
        RefreshCartSet(_inCarts);
        _cartCheckAt = Time.time + 0.25f;
        int inCarts = 0;
        // This count only feeds the diagnostic message; carted items stay in the pool and
        // FillFromPool skips them.
        foreach (var p in _scanPool) if (InCart(p.Pgo, p.ImpactDetector)) inCarts++;
        FillFromPool(me, out _);
        AbilityDiag(
            $"scan: tracking {_tracked.Count} of {_scanPool.Count} valuables within {radius:0}m ({inCarts} in carts, skipped) for {till - Time.time:0.#}s");
    }

    /// <summary>
    /// Walks the sorted pool so that the tracked list holds the first _scanWant eligible items,
    /// meaning ones that still exist, are active and are not in a cart. Eligibility follows pool
    /// order, so when a tracked item goes into a cart the next-best item becomes eligible. Returns
    /// whether the tracked list changed, and added counts the new entries.
    /// </summary>
    private bool FillFromPool(Vector3 me, out int added)
    {
        added = 0;
        bool changed = false;
        float now = Time.time;
        int live = 0;
        for (int i = 0; i < _scanPool.Count; i++)
        {
            var p = _scanPool[i];
            // live counts eligible items so far. With _scanWant 3, a fourth active, uncarted item
            // is not eligible, and it is removed if this scan owns it.
            bool eligible = p.Obj != null && p.Obj.gameObject.activeInHierarchy && live < _scanWant && !InCart(p.Pgo, p.ImpactDetector);
            if (eligible) live++;
            int idx = TrackedIndex(p.Obj);
            if (eligible && idx < 0 && p.Obj != null)
            {
                AddTracked(p.Obj, Game.Get(p.Obj, "dollarValueCurrent", p.Value), _scanTill, own: true, p.Pgo, p.ImpactDetector);
                added++;
                changed = true;
                int vid = ClassHost.ViewId(p.Obj);
                float val = Game.Get(p.Obj, "dollarValueCurrent", p.Value);
                // _ctScanned holds view ids already counted, so each valuable fires the class
                // event once. Items with view id 0 pass the check every time they are added. The
                // event fires only for non-copied scans while the current class is appraiser.
                if (vid == 0 || _ctScanned.Add(vid))
                    if (!_scanCopied && CurrentId == "appraiser" && val > 0f)
                        CEv("cls.appraiser", val);
                // Ids queue up during this pass and are sent together in one message below.
                if (vid != 0 && _scanSharing) _shareIds.Add(vid);
            }
            else if (eligible && idx >= 0 && !_tracked[idx].OwnScan)
            {
                _tracked[idx].OwnScan = true;
                _tracked[idx].Until = Mathf.Max(_tracked[idx].Until, _scanTill);
            }
            else if (!eligible && idx >= 0 && _tracked[idx].OwnScan)
            {
                _tracked.RemoveAt(idx);
                changed = true;
            }
        }
        if (_scanSharing && _shareIds.Count > 0)
        {
            // Receivers get the remaining scan time (at least one second) and this player's
            // position, which they use for their range check.
            Net.SendScanShare(_shareIds.ToArray(), Mathf.Max(1f, _scanTill - now), me);
            _shareIds.Clear();
        }
        // A zero HUD time makes TickScan rebuild the hit list on its next run.
        if (changed) _scanHudAt = 0f;
        return changed;
    }

    /// <summary>
    /// Linear search by object reference; returns -1 when the object is not tracked.
    /// </summary>
    private int TrackedIndex(ValuableObject obj)
    {
        for (int i = 0; i < _tracked.Count; i++) if (_tracked[i].Obj == obj) return i;
        return -1;
    }

    /// <summary>
    /// Reads the grab object's impactDetector member, or gives null when there is no grab object.
    /// </summary>
    private static Component DetOf(PhysGrabObject pgo) =>
        pgo != null ? Game.Get<Component>(pgo, "impactDetector") : null;

    /// <summary>
    /// Fills the given set with the instance ids of grab objects listed by every active cart. The
    /// cart list is searched again at most every 3 unscaled seconds, so a cart that appears in
    /// between is missed until the next search.
    /// </summary>
    private void RefreshCartSet(HashSet<int> into)
    {
        into.Clear();
        float now = Time.unscaledTime;
        if (now >= _cartListAt)
        {
            _cartListAt = now + 3f;
            _carts = FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
        }
        foreach (var cart in _carts)
        {
            if (cart == null || !cart.gameObject.activeInHierarchy) continue;
            var items = Game.Get<List<PhysGrabObject>>(cart, "itemsInCart");
            if (items == null) continue;
            for (int k = 0; k < items.Count; k++)
                if (items[k] != null) into.Add(items[k].GetInstanceID());
        }
    }

    /// <summary>
    /// An item counts as carted if a cart lists it or its detector's inCart flag is true. A missing
    /// grab object always means not carted.
    /// </summary>
    private bool InCart(PhysGrabObject pgo, Component det)
    {
        if (pgo == null) return false;
        if (_inCarts.Contains(pgo.GetInstanceID())) return true;
        return det != null && Game.Get(det, "inCart", false);
    }

    /// <summary>
    /// Adds a valuable to the tracked list. If it is already there, its end time is extended and
    /// OwnScan is set when asked, but OwnScan is never cleared. A new entry keeps at most the first eight
    /// mesh or skinned renderers and caches its color, tag and market label.
    /// </summary>
    private void AddTracked(ValuableObject obj, float value, float until, bool own = false,
        PhysGrabObject pgo = null, Component det = null)
    {
        foreach (var t in _tracked)
        {
            if (t.Obj == obj)
            {
                t.Until = Mathf.Max(t.Until, until);
                t.OwnScan |= own;
                return;
            }
        }
        var all = obj.GetComponentsInChildren<Renderer>();
        var keep = new List<Renderer>();
        foreach (var r in all)
        {
            if (r is MeshRenderer || r is SkinnedMeshRenderer)
            {
                keep.Add(r);
                if (keep.Count >= 8) break;
            }
        }
        pgo ??= obj.GetComponent<PhysGrabObject>();
        var track = new Tracked
        {
            Obj = obj, Rends = keep.ToArray(), Value = value, Until = until,
            OwnScan = own, Pgo = pgo, ImpactDetector = det ?? DetOf(pgo)
        };
        // Filters line up index for index with Rends, which DrawScanHighlights relies on.
        track.Filters = new MeshFilter[track.Rends.Length];
        for (int i = 0; i < track.Rends.Length; i++)
            track.Filters[i] = track.Rends[i].GetComponent<MeshFilter>();
        track.Col = ScanColor(obj, value);
        track.Tag = ScanTag(obj, value);
        track.MarketTag = ResearchSamples.IsSample(obj) ? "RESEARCH SAMPLE"
            : Market.Tag(ValueScale.CleanName(obj.gameObject.name));
        _tracked.Add(track);
    }

    /// <summary>
    /// Handles a teammate's shared scan. It is ignored when the local player is missing or farther
    /// from the sender's position than ShareScanRange. The hold time is clamped to 1–60 s, and
    /// items that no longer resolve or are in a cart are skipped.
    /// </summary>
    public void OnScanShared(int sender, int[] ids, float seconds, Vector3 from)
    {
        var me = Game.LocalPlayer();
        if (me == null || (me.transform.position - from).sqrMagnitude >
            Mathf.Pow(Plugin.Cfg.ShareScanRange.Value, 2f)) return;
        float till = Time.time + Mathf.Clamp(seconds, 1f, 60f);
        int shown = 0, added = 0;
        bool wasEmpty = _tracked.Count == 0;
        // With no scan of this player's own running the cart set may be stale, so it is refreshed
        // before the InCart checks.
        if (_scanTill <= Time.time) RefreshCartSet(_inCarts);
        foreach (int id in ids)
        {
            // At most ten ids are tried, and the cap counts ids tried rather than ids added.
            if (++shown > 10) break;
            var view = PhotonView.Find(id);
            var v = view != null ? view.GetComponent<ValuableObject>() : null;
            if (v == null) continue;
            var pgo = v.GetComponent<PhysGrabObject>();
            var det = DetOf(pgo);
            if (InCart(pgo, det)) continue;
            AddTracked(v, Game.Get(v, "dollarValueCurrent", 0f), till, false, pgo, det);
            added++;
        }
        _scanHudAt = 0f;
        // The toast shows only when nothing was tracked before and at least one mark was added.
        if (added > 0 && wasEmpty)
            Toast("A teammate's scan: valuables marked", new Color(1f, 0.85f, 0.4f), 3f);
    }

    /// <summary>
    /// With rarity enabled the tag is the upper-cased rarity name. Otherwise value bands apply:
    /// 10000 and up gives TOP, 4000 HIGH, 1500 MID and anything lower LOW, so 5200 gives HIGH.
    /// </summary>
    private static string ScanTag(ValuableObject obj, float value)
    {
        if (Plugin.Cfg.ValuableRarity.Value)
            return Gear.Rarity(Gear.ValuableRarity(Elites.ViewId(obj))).name.ToUpperInvariant();
        return value >= 10000f ? "TOP" : value >= 4000f ? "HIGH" : value >= 1500f ? "MID" : "LOW";
    }

    /// <summary>
    /// Uses the rarity color when rarity is enabled and its string parses; otherwise the same value
    /// bands as ScanTag pick the color.
    /// </summary>
    private static Color ScanColor(ValuableObject obj, float value)
    {
        if (Plugin.Cfg.ValuableRarity.Value &&
            ColorUtility.TryParseHtmlString(Gear.Rarity(Gear.ValuableRarity(Elites.ViewId(obj))).color, out var rc))
            return rc;
        return value >= 10000f ? new Color(1f, 0.55f, 0.15f)
            : value >= 4000f ? new Color(0.75f, 0.4f, 1f)
            : value >= 1500f ? new Color(0.3f, 0.6f, 1f)
            : new Color(0.4f, 1f, 0.45f);
    }

    /// <summary>
    /// Per-frame update. Every 0.25 s, while anything is tracked or the scan is running, it
    /// rebuilds the cart set, drops carted entries and refills from the pool. It then removes
    /// destroyed, inactive or expired entries and recomputes each entry's bounds from its enabled
    /// renderers.
    /// </summary>
    private void TickScan(PlayerAvatar local)
    {
        float now = Time.time;
        if (now >= _cartCheckAt && (_tracked.Count > 0 || now < _scanTill))
        {
            _cartCheckAt = now + 0.25f;
            // The freshly built set is swapped into _inCarts, and the old set is reused as the
            // spare next time.
            RefreshCartSet(_inCartsNext);
            (_inCarts, _inCartsNext) = (_inCartsNext, _inCarts);
            bool dropped = false;
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                var t = _tracked[i];
                if (t.Obj != null && InCart(t.Pgo, t.ImpactDetector))
                {
                    _tracked.RemoveAt(i);
                    dropped = true;
                }
            }
            if (dropped) _scanHudAt = 0f;
            // Refilling happens only while the scan window is open, so next-best items replace
            // carted ones.
            if (now < _scanTill && _scanPool.Count > 0)
                FillFromPool(local.transform.position, out _);
        }
        for (int i = _tracked.Count - 1; i >= 0; i--)
        {
            var t = _tracked[i];
            if (t.Obj == null || !t.Obj.gameObject.activeInHierarchy || now >= t.Until) { _tracked.RemoveAt(i); continue; }
            t.HasBounds = false;
            foreach (var r in t.Rends)
            {
                if (r == null || !r.enabled) continue;
                if (!t.HasBounds) { t.Bounds = r.bounds; t.HasBounds = true; }
                else t.Bounds.Encapsulate(r.bounds);
            }
            // With no enabled renderer, a 0.3 m box around the object's position is used as its
            // bounds so the marker still draws.
            if (!t.HasBounds) { t.Bounds = new Bounds(t.Obj.transform.position, Vector3.one * 0.3f); t.HasBounds = true; }
        }
        // The hit list is rebuilt at most every 0.25 s, or at once after _scanHudAt is zeroed, and
        // each entry's value is re-read at the same time.
        if (_tracked.Count == 0) { _scanHits.Clear(); return; }
        if (now >= _scanHudAt)
        {
            _scanHudAt = now + 0.25f;
            _scanHits.Clear();
            foreach (var t in _tracked)
            {
                t.Value = Game.Get(t.Obj, "dollarValueCurrent", t.Value);
                _scanHits.Add((t.Bounds.center, t.Value, Vector3.Distance(t.Bounds.center, local.transform.position)));
            }
        }
        if (Plugin.Cfg.ScanOutlines.Value && Plugin.Cfg.HudScanOutlines.Value && !Plugin.Cfg.ReducedEffects.Value)
            DrawScanHighlights(now);
    }

    /// <summary>
    /// Draws each tracked mesh again with a shared material created on first use; its properties
    /// set blending, no culling, no depth writes and the depth test. Alpha pulses between 0.20 and
    /// 0.36, is scaled to 35% within 1 m rising to full at 3 m, and fades over the last 0.6 s.
    /// </summary>
    private void DrawScanHighlights(float now)
    {
        if (_outlineMat == null)
        {
            var sh = Shader.Find("Hidden/Internal-Colored");
            if (sh == null) return;
            _outlineMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            _outlineMat.SetInt("_SrcBlend", 5);
            _outlineMat.SetInt("_DstBlend", 10);
            _outlineMat.SetInt("_Cull", 0);
            _outlineMat.SetInt("_ZWrite", 0);
            _outlineMat.SetInt("_ZTest", 8);
            _outlineMat.renderQueue = 4000;
            _outlineMpb = new MaterialPropertyBlock();
        }
        var cam = Camera.main;
        var me = Game.LocalPlayer();
        float pulse = 0.28f + 0.08f * Mathf.Sin(Time.unscaledTime * 4f);
        foreach (var t in _tracked)
        {
            // Without a local player the distance is taken as 10 m, which gives full strength.
            float dist = me != null ? Vector3.Distance(t.Bounds.center, me.transform.position) : 10f;
            float a = pulse * Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(1f, 3f, dist)) * FadeOut(t, now);
            _outlineMpb.SetColor("_Color", new Color(t.Col.r, t.Col.g, t.Col.b, a));
            for (int ri = 0; ri < t.Rends.Length; ri++)
            {
                var r = t.Rends[ri];
                if (r == null || !r.enabled) continue;
                Mesh mesh;
                // Skinned renderers use their shared mesh with their transform's matrix; other
                // renderers use the mesh filter at the same index.
                if (r is SkinnedMeshRenderer sm) mesh = sm.sharedMesh;
                else mesh = t.Filters[ri] != null ? t.Filters[ri].sharedMesh : null;
                if (mesh == null) continue;
                var m = r is SkinnedMeshRenderer ? r.transform.localToWorldMatrix : r.localToWorldMatrix;
                // At most four submeshes per mesh are drawn.
                for (int sub = 0; sub < mesh.subMeshCount && sub < 4; sub++)
                    Graphics.DrawMesh(mesh, m, _outlineMat, 0, cam, sub, _outlineMpb, false, false, false);
            }
        }
    }

    /// <summary>
    /// Linear fade over the last 0.6 s: 0.3 s before Until it gives 0.5, earlier it gives 1 and
    /// after Until it gives 0.
    /// </summary>
    private static float FadeOut(Tracked t, float now)
    {
        return Mathf.Clamp01((t.Until - now) / 0.6f);
    }

    /// <summary>
    /// Collects screen rectangles that scan labels must avoid. These are a left column running from
    /// above the stacked HUD rows (sized by their count) down to the bottom of the view, plus the
    /// contracts, right and triage panels grown by a margin. Panels with zero width are skipped.
    /// </summary>
    private void CollectKeepClear(float vw, float vh)
    {
        _keepClear.Clear();
        float mw = S4 + 560f * _fontMul + 16f;
        if (_hudTopY > 0f)
        {
            float left = _drawOrder.Count * (28f * _fontMul + PromptGapTight);
            _keepClear.Add(new Rect(0f, _hudTopY - left - PadIn, mw, vh - (_hudTopY - left - PadIn)));
        }
        if (_contractsRect.width > 0) _keepClear.Add(Grow(_contractsRect, PromptGapTight));
        if (_rightRect.width > 0) _keepClear.Add(Grow(_rightRect, PromptGapTight));
        if (_triageRect.width > 0) _keepClear.Add(Grow(_triageRect, 8f));
    }

    private static Rect Grow(Rect r, float by) => new Rect(r.x - by, r.y - by, r.width + 2 * by, r.height + 2 * by);

    /// <summary>
    /// Draws one label per tracked item in GUI space, scaled by the UI scale. On-screen items get
    /// corner brackets when effects allow. Off-screen items get an arrow at the inset border with
    /// the label pulled inward.
    /// </summary>
    private void DrawScanMarkers(float vw, float vh)
    {
        if (_tracked.Count == 0 || !Plugin.Cfg.ScanMarkers.Value || !Plugin.Cfg.HudScanMarkers.Value ||
            Difficulty.Blackout)
            return;
        var cam = Camera.main;
        var me = Game.LocalPlayer();
        if (cam == null || me == null) return;

        EnsureScanTextures();
        CollectKeepClear(vw, vh);
        float now = Time.time;
        float scale = Mathf.Max(0.01f, _lastUiScale);
        Vector3 meP = me.transform.position;
        float lh = 18f * _fontMul;
        float rowH = 22f * _fontMul;
        float edge = 36f * _fontMul;
        var col0 = GUI.color;
        var mtx0 = GUI.matrix;

        foreach (var t in _tracked)
        {
            Vector3 anchor = new Vector3(t.Bounds.center.x, t.Bounds.max.y + 0.15f, t.Bounds.center.z);
            Vector3 sp = Game.ToScreen(cam, anchor);
            // The screen position is divided by the UI scale and its y axis flipped to GUI
            // coordinates.
            float ux = sp.x / scale, uy = (Screen.height - sp.y) / scale;
            bool behind = sp.z < 0f;
            // Points behind the camera are mirrored through the view center so the arrow points
            // the right way.
            if (behind) { ux = vw - ux; uy = vh - uy; }
            bool offscreen = behind || ux < edge || ux > vw - edge || uy < edge || uy > vh - edge;
            float dist = Vector3.Distance(meP, t.Bounds.center);
            float rel = t.Bounds.center.y - (meP.y + 1f);
            float fade = Mathf.Lerp(0.25f, 1f, Mathf.InverseLerp(1.2f, 3.5f, dist)) * FadeOut(t, now);
            var center = new Vector2(vw / 2f, vh / 2f);
            var marker = new Vector2(ux, uy);
            if (offscreen)
            {
                Vector2 dir = marker - center;
                if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;
                dir.Normalize();
                float halfW = vw / 2f - edge, halfH = vh / 2f - edge;
                // s is the distance along dir to the nearest inset border. For a 1920-wide view
                // with edge 36 and dir pointing straight right, s is 924, which puts the arrow 36
                // from the right edge.
                float s = Mathf.Min(halfW / Mathf.Max(0.001f, Mathf.Abs(dir.x)), halfH / Mathf.Max(0.001f, Mathf.Abs(dir.y)));
                marker = center + dir * s;
                GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, fade);
                // The rotation is the direction angle plus 90 degrees, so an upward direction
                // gives zero rotation. The pivot is given in unscaled pixels, and the matrix is
                // restored right after drawing.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f,
                    marker * scale);
                GUI.DrawTexture(new Rect(marker.x - lh * 0.7f, marker.y - lh * 0.7f, lh * 1.4f, lh * 1.4f),
                    _texTri);
                GUI.matrix = mtx0;
                marker -= dir * (lh * 1.2f);
            }
            else if (!Plugin.Cfg.ReducedEffects.Value && Plugin.Cfg.ScanOutlines.Value && Plugin.Cfg.HudScanOutlines.Value)
                DrawBrackets(cam, t, scale, fade);
            string line = $"${t.Value:N0}  {dist:0}m" + (t.MarketTag != "" ? "  · " + t.MarketTag : "");
            if (Plugin.Cfg.ColorblindMode.Value && t.Tag != "") line = t.Tag + "  " + line;
            // Height difference is measured from 1 m above the player's position. Beyond 2.2 m it
            // is appended to the label and a triangle is drawn, flipped 180 degrees when the item
            // is below.
            bool vert = Mathf.Abs(rel) > 2.2f;
            if (vert) line += $"   {Mathf.Abs(rel):0}m";
            _measure.text = line;
            var st = ScanStyle();
            float rowW = st.CalcSize(_measure).x + (vert ? lh * 0.9f : 0f) + lh + PadIn;
            // The box holds the diamond row above the text row and sits just above the marker
            // until AvoidHud moves it.
            var rect = new Rect(marker.x - rowW / 2f, marker.y - lh - rowH - 2f, rowW, rowH + lh + 2f);
            rect = AvoidHud(rect, vw, vh);
            GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, fade);
            GUI.DrawTexture(new Rect(rect.center.x - lh / 2f, rect.y, lh, lh), _texDiamond);
            GUI.color = new Color(1f, 1f, 1f, fade);
            var labelR = new Rect(rect.x, rect.y + lh + 2f, rect.width - (vert ? lh * 0.9f : 0f), rowH);
            ShadowLabel(labelR, line, st, t.Col);
            if (vert)
            {
                var tri = new Rect(labelR.xMax - 2f, labelR.y + (rowH - lh * 0.7f) / 2f, lh * 0.7f, lh * 0.7f);
                GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, fade);
                if (rel < 0f) GUIUtility.RotateAroundPivot(180f, tri.center * scale);
                GUI.DrawTexture(tri, _texTri);
                GUI.matrix = mtx0;
            }
        }
        GUI.color = col0;
        GUI.matrix = mtx0;
    }

    /// <summary>
    /// Runs up to three passes. In each pass, every keep-clear rect the label overlaps moves the
    /// label above it, or below it when there is no room above. The label is then clamped to stay 4
    /// units inside the view.
    /// </summary>
    private Rect AvoidHud(Rect r, float vw, float vh)
    {
        for (int iter = 0; iter < 3; iter++)
        {
            bool any = false;
            foreach (var k in _keepClear)
            {
                if (!r.Overlaps(k)) continue;
                float up = k.y - r.height - 4f;
                r.y = up >= 0f ? up : k.yMax + 4f;
                any = true;
            }
            if (!any) break;
        }
        r.x = Mathf.Clamp(r.x, 4f, vw - r.width - 4f);
        r.y = Mathf.Clamp(r.y, 4f, vh - r.height - 4f);
        return r;
    }

    /// <summary>
    /// Projects the eight corners of the bounds and draws L-shaped corners around their screen
    /// rectangle; if any corner is behind the camera nothing is drawn. Arm length is 30% of the
    /// smaller side clamped to 4–22, so a 50 by 30 box gives 9.
    /// </summary>
    private void DrawBrackets(Camera cam, Tracked t, float scale, float alpha)
    {
        var b = t.Bounds;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the sign on x, y and z, covering all eight corners.
            Vector3 c = b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var p = Game.ToScreen(cam, c);
            if (p.z < 0f) return;
            float x = p.x / scale, y = (Screen.height - p.y) / scale;
            minX = Mathf.Min(minX, x);
            maxX = Mathf.Max(maxX, x);
            minY = Mathf.Min(minY, y);
            maxY = Mathf.Max(maxY, y);
        }
        float pad = 4f;
        float len = Mathf.Clamp(Mathf.Min(maxX - minX, maxY - minY) * 0.3f, 4f, 22f);
        float t0 = Mathf.Max(1.5f, 2f * _fontMul * 0.75f);
        minX -= pad; minY -= pad; maxX += pad; maxY += pad;
        GUI.color = new Color(t.Col.r, t.Col.g, t.Col.b, alpha * 0.9f);
        var wtex = Texture2D.whiteTexture;
        GUI.DrawTexture(new Rect(minX, minY, len, t0), wtex);
        GUI.DrawTexture(new Rect(minX, minY, t0, len), wtex);
        GUI.DrawTexture(new Rect(maxX - len, minY, len, t0), wtex);
        GUI.DrawTexture(new Rect(maxX - t0, minY, t0, len), wtex);
        GUI.DrawTexture(new Rect(minX, maxY - t0, len, t0), wtex);
        GUI.DrawTexture(new Rect(minX, maxY - len, t0, len), wtex);
        GUI.DrawTexture(new Rect(maxX - len, maxY - t0, len, t0), wtex);
        GUI.DrawTexture(new Rect(maxX - t0, maxY - len, t0, len), wtex);
    }

    /// <summary>
    /// Creates the two 32x32 marker textures once. The triangle fills rows with v between 0.08 and
    /// 0.92 and narrows linearly to a point at high v. The diamond covers points whose summed
    /// offset from the center is at most 0.42, opaque beyond the inner threshold and 0.55 alpha
    /// inside it.
    /// </summary>
    private void EnsureScanTextures()
    {
        if (_texTri != null && _texDiamond != null) return;
        _texTri = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
        _texDiamond = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
        var clear = new Color(1f, 1f, 1f, 0f);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // u and v are pixel centers mapped into 0–1.
                float u = (x + 0.5f) / 32f, v = (y + 0.5f) / 32f;
                bool tri = v > 0.08f && v < 0.92f &&
                           Mathf.Abs(u - 0.5f) <= ((0.92f - v) / 0.84f) * 0.5f;
                _texTri.SetPixel(x, y, tri ? Color.white : clear);
                bool dia = Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f) <= 0.42f;
                bool hole = Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f) > 0.3f;
                _texDiamond.SetPixel(x, y, dia ? (hole ? Color.white : new Color(1f, 1f, 1f, 0.55f)) : clear);
            }
        }
        _texTri.Apply();
        _texDiamond.Apply();
    }

    /// <summary>
    /// Keeps a copy of _smallRight that is centered and not wrapped, rebuilt whenever _smallRight
    /// becomes a different object.
    /// </summary>
    private GUIStyle ScanStyle()
    {
        if (_scanStyle == null || !ReferenceEquals(_scanStyleFrom, _smallRight))
        {
            _scanStyleFrom = _smallRight;
            _scanStyle = new GUIStyle(_smallRight) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }
        return _scanStyle;
    }

    /// <summary>
    /// Resets the scan state. The cart sets and _ctScanned are left as they are.
    /// </summary>
    private void ClearScan()
    {
        _tracked.Clear();
        _scanHits.Clear();
        _scanPool.Clear();
        _scanTill = 0f;
        _shareIds.Clear();
    }
}
