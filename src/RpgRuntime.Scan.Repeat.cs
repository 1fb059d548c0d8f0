using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG {
sealed partial class RpgRuntime
{
// ---- scanner valuable tracking --------------------------------------------------

// Install-scan sweep: mark pool items up to the scan budget, drop own entries
// that fell out of it. Returns true if the tracked set changed.
bool FillFromPool(Vector3 me, out int added)
{
    added = 0;
    bool any = false;
    float now = Time.time;
    int more = 0;
    for (int i = 0; i < _scanPool.Count; i++)
    {
        var p = _scanPool[i];
        bool have = p.Obj != null && p.Obj.gameObject.activeInHierarchy &&
                    more < _scanWant && !InCart(p.Pgo, p.ImpactDetector);
        if (have) more++;
        int ti = TrackedIndex(p.Obj);
        if (have && ti < 0 && p.Obj != null)
        {
            AddTracked(p.Obj, Game.Get(p.Obj, "dollarValueCurrent", p.Value), _scanTill, true, p.Pgo, p.ImpactDetector);
            added++; any = true;
            var vid = ClassHost.ViewId(p.Obj);
            var val = Game.Get(p.Obj, "dollarValueCurrent", p.Value);
            // first scan of this item per run: offer a free appraiser row.
            if ((vid == 0 || _ctScanned.Add(vid)) && !_scanCopied && CurrentId == "appraiser" && val > 0)
                CEv("cls.appraiser", val);
            // valuables without a valid viewId can't cross the wire; marked locally only
            if (vid != 0 && _scanSharing) _shareIds.Add(vid);
        }
        else if (have && ti >= 0 && !_tracked[ti].OwnScan)
        {
            _tracked[ti].OwnScan = true;
            _tracked[ti].Until = Mathf.Max(_tracked[ti].Until, _scanTill);
        }
        else if (!have && ti >= 0 && _tracked[ti].OwnScan)
        {
            _tracked.RemoveAt(ti);
            any = true;
        }
        // else: scan-borrowed entries keep their teammate's timer (and are not
        // released here); the timer-expiry path handles them.
    }
    if (_scanSharing && _shareIds.Count > 0)
    {
        Net.SendScanShare(_shareIds.ToArray(), Mathf.Max(1f, _scanTill - now), me);
        _shareIds.Clear();
    }
    if (any) _scanHudAt = 0f;
    return any;
}

int TrackedIndex(ValuableObject obj)
{
    for (int i = 0; i < _tracked.Count; i++)
        if (_tracked[i].Obj == obj) return i;
    return -1;
}

static Component DetOf(PhysGrabObject pgo)
    => pgo != null ? Game.Get<Component>(pgo, "impactDetector", null) : null;

// Cart list refreshed at most every 3s; each active cart contributes its itemsInCart.
void RefreshCartSet(HashSet<int> into)
{
    into.Clear();
    float now = Time.unscaledTime;
    if (now >= _cartListAt)
    {
        _cartListAt = now + 3f;
        _carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
    }
    foreach (var cart in _carts)
    {
        if (cart == null || !cart.gameObject.activeInHierarchy) continue;
        var list = Game.Get<List<PhysGrabObject>>(cart, "itemsInCart", null);
        if (list == null) continue;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null) into.Add(list[i].GetInstanceID());
    }
}

bool InCart(PhysGrabObject pgo, Component det)
{
    if (pgo == null) return false;
    if (_inCarts.Contains(pgo.GetInstanceID())) return true;
    return det != null && Game.Get(det, "inCart", false);
}

void AddTracked(ValuableObject obj, float value, float until, bool own = false,
    PhysGrabObject pgo = null, Component det = null)
{
    foreach (var t in _tracked)
        if (t.Obj == obj) { t.Until = Mathf.Max(t.Until, until); t.OwnScan |= own; return; }
    var all = obj.GetComponentsInChildren<Renderer>(false);
    var list = new List<Renderer>();
    foreach (var r in all)
    {
        if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
        list.Add(r);
        if (list.Count >= 8) break; // a scan target only needs its main mesh(es)
    }
    if (pgo == null) pgo = obj.GetComponent<PhysGrabObject>();
    var t2 = new Tracked
    {
        Obj = obj, Rends = list.ToArray(), Value = value, Until = until, OwnScan = own,
        Pgo = pgo, ImpactDetector = det ?? DetOf(pgo),
    };
    t2.Filters = new MeshFilter[t2.Rends.Length];
    for (int i = 0; i < t2.Rends.Length; i++)
        t2.Filters[i] = t2.Rends[i].GetComponent<MeshFilter>();
    t2.Col = ScanColor(obj, value);
    t2.Tag = ScanTag(obj, value);
    t2.MarketTag = ResearchSamples.IsSample(obj) ? "RESEARCH SAMPLE" : Market.Tag(ValueScale.CleanName(obj.gameObject.name));
    _tracked.Add(t2);
}

// a teammate's scan: its markers show in our HUD too, if we're within share range
// of where it was sent from; the number of ids handled per packet is capped.
public void OnScanShared(int sender, int[] ids, float seconds, Vector3 from)
{
    var local = Game.LocalPlayer();
    if (local == null || (local.transform.position - from).sqrMagnitude
        > Mathf.Pow(Plugin.Cfg.ShareScanRange.Value, 2)) return;
    float until = Time.time + Mathf.Clamp(seconds, 1f, 60f);
    int cap = 10, added = 0, seen = 0;
    bool wasEmpty = _tracked.Count == 0;
    if (_scanTill <= Time.time) RefreshCartSet(_inCarts);
    foreach (int id in ids)
    {
        if (++seen > cap) break; // bound work no matter what's in the packet
        var pv = PhotonView.Find(id);
        var obj = pv != null ? pv.GetComponent<ValuableObject>() : null;
        if (obj == null) continue;
        var pgo = obj.GetComponent<PhysGrabObject>();
        var det = DetOf(pgo); // skip ghost markers for stowed gear
        if (InCart(pgo, det)) continue;
        AddTracked(obj, Game.Get(obj, "dollarValueCurrent", 0f), until, false, pgo, det);
        added++;
    }
    _scanHudAt = 0f;
    if (added > 0 && wasEmpty)
        Toast("A teammate's scan: valuables marked", new Color(1f, 0.85f, 0.4f), 3f);
}

static string ScanTag(ValuableObject obj, float value)
    => Plugin.Cfg.ValuableRarity.Value
        ? Gear.Rarity(Gear.ValuableRarity(Elites.ViewId(obj))).name.ToUpperInvariant()
        : value >= 10000f ? "TOP" : value >= 4000f ? "HIGH" : value >= 1500f ? "MID" : "LOW";

// the same item gets the same color for everyone: its rarity tint rules.
static Color ScanColor(ValuableObject obj, float value)
{
    if (Plugin.Cfg.ValuableRarity.Value
        && ColorUtility.TryParseHtmlString(Gear.Rarity(Gear.ValuableRarity(Elites.ViewId(obj))).color, out var c))
        return c;
    return value >= 10000f ? new Color(1f, 0.55f, 0.15f)
         : value >= 4000f ? new Color(0.75f, 0.4f, 1f)
         : value >= 1500f ? new Color(0.3f, 0.6f, 1f)
         : new Color(0.4f, 1f, 0.45f);
}

void TickScan(PlayerAvatar local)
{
    float now = Time.time;
    if (now >= _cartCheckAt && (_tracked.Count > 0 || now < _scanTill))
    {
        _cartCheckAt = now + 0.25f;
        RefreshCartSet(_inCartsNext);
        (_inCarts, _inCartsNext) = (_inCartsNext, _inCarts);
        bool changed = false;
        for (int i = _tracked.Count - 1; i >= 0; i--)
        {
            var t = _tracked[i];
            if (t.Obj != null && InCart(t.Pgo, t.ImpactDetector))
            {
                _tracked.RemoveAt(i);
                changed = true;
            }
        }
        if (changed) _scanHudAt = 0f;
        // while the scan runs, top up from the pool as tracked items leave it
        if (now < _scanTill && _scanPool.Count > 0) FillFromPool(local.transform.position, out _);
    }
    for (int i = _tracked.Count - 1; i >= 0; i--)
    {
        var t = _tracked[i];
        if (t.Obj == null || !t.Obj.gameObject.activeInHierarchy || now >= t.Until)
        {
            _tracked.RemoveAt(i);
            continue;
        }
        // refresh bounds from own renderers; with none enabled, fall back to a
        // small box at the object's position.
        t.HasBounds = false;
        foreach (var r in t.Rends)
        {
            if (r == null || !r.enabled) continue;
            if (!t.HasBounds) { t.Bounds = r.bounds; t.HasBounds = true; }
            else t.Bounds.Encapsulate(r.bounds);
        }
        if (!t.HasBounds)
        {
            t.Bounds = new Bounds(t.Obj.transform.position, Vector3.one * 0.3f);
            t.HasBounds = true;
        }
    }
    if (_tracked.Count == 0)
    {
        _scanHits.Clear();
        return;
    }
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
    if (Plugin.Cfg.ScanOutlines.Value && !Plugin.Cfg.ReducedEffects.Value) DrawScanHighlights(now);
}

// Renderer.material creates a per-instance material that never gets cleaned up;
// use one hidden material with a property block instead.
void DrawScanHighlights(float now)
{
    if (_outlineMat == null)
    {
        var shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null) return;
        _outlineMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        _outlineMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _outlineMat.SetInt("_DstBlend", 10);
        _outlineMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        _outlineMat.SetInt("_ZWrite", 0);
        _outlineMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        _outlineMat.renderQueue = 4000; // overlay, drawn after the world
        _outlineMpb = new MaterialPropertyBlock();
    }
    var cam = Camera.main;
    var local = Game.LocalPlayer();
    // slow breathe: readable at a glance without blinking.
    float breathe = 0.28f + 0.08f * Mathf.Sin(Time.unscaledTime * 4f);
    foreach (var t in _tracked)
    {
        // close items fainter, so the tint doesn't swamp them
        float dist = local != null ? Vector3.Distance(t.Bounds.center, local.transform.position) : 10f;
        float alpha = breathe * Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(1f, 3f, dist))
                    * FadeOut(t, now);
        _outlineMpb.SetColor("_Color", new Color(t.Col.r, t.Col.g, t.Col.b, alpha));
        for (int ri = 0; ri < t.Rends.Length; ri++)
        {
            var r = t.Rends[ri];
            if (r == null || !r.enabled) continue;
            Mesh mesh = r is SkinnedMeshRenderer smr
                ? smr.sharedMesh
                : (t.Filters[ri] != null ? t.Filters[ri].sharedMesh : null);
            if (mesh == null) continue;
            var m = r is SkinnedMeshRenderer sk ? sk.transform.localToWorldMatrix : r.localToWorldMatrix;
            int sub = Mathf.Min(mesh.subMeshCount, 4);
            for (int s = 0; s < sub; s++)
                Graphics.DrawMesh(mesh, m, _outlineMat, 0, cam, s, _outlineMpb, false, false, false);
        }
    }
}

static float FadeOut(Tracked t, float now) => Mathf.Clamp01((t.Until - now) / 0.6f);
}
}
