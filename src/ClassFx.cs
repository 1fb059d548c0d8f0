/*
 * Draws fading ground rings and vertical light beams with pooled LineRenderers that share one
 * material, which is built lazily the first time it is needed. Show and Beam claim a slot, set its
 * position, lifetime and color, and enable it. After that, Tick must run every frame: it fades
 * each ring and beam in and out, makes pulsing rings breathe, and switches expired ones off.
 * EndNear cuts nearby rings short so they fade out quickly. HideAll turns everything off at once.
 * If the material cannot be created, every call quietly draws nothing.
 */
using UnityEngine;

namespace RepoRPG;

// Short-lived ground rings for class effects: damage auras, buff auras, pulses, cast locks.
// A small pool of LineRenderers per client; only used by the machine running the ability.
internal static class ClassFx
{
    /// <summary>
    /// Points per ring. The renderer loops back to the first point, so 40 points make a closed
    /// polygon with 9-degree steps.
    /// </summary>
    private const int Segments = 40;
    private const int PoolSize = 12;
    private static readonly Ring[] Pool = new Ring[PoolSize];
    private static Material _mat;
    /// <summary>
    /// Set before the material is built, so a failed shader lookup is tried only once rather than
    /// on every call.
    /// </summary>
    private static bool _ready;

    /// <summary>
    /// A single pooled ring slot. It stays allocated after it expires and is hidden by deactivating
    /// its GameObject.
    /// </summary>
    private sealed class Ring
    {
        public GameObject Go;
        public LineRenderer Lr;
        public Vector3 Pos;
        public float Radius;
        public float Start;
        public float End;
        public float Pulse;
        public float Used;     // last time shown or extended (for eviction + de-dup)
        public Color Color;
        public bool Active;
        public bool Pinned;    // must not be evicted (persistent auras)
    }

    /// <summary>
    /// Builds the shared material once. If neither shader is found, or construction throws, _mat
    /// stays null, and Take and Beam then return without drawing.
    /// </summary>
    private static void Ensure()
    {
        if (_ready) return;
        _ready = true;
        try
        {
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (sh != null) _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }
        catch { _mat = null; }
    }

    // The oldest unpinned ring is reused when the pool is full.
    private static Ring Take()
    {
        Ensure();
        if (_mat == null) return null;
        Ring oldest = null;
        var size = Mathf.Clamp(Plugin.Cfg.PerfFxRings.Value, 4, PoolSize); // low-end machines use fewer rings
        for (var i = 0; i < size; i++)
        {
            var r = Pool[i];
            if (r == null || r.Go == null)
            {
                var go = new GameObject("RepoRPG Fx") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.loop = true;
                lr.positionCount = Segments;
                lr.material = _mat;
                lr.widthMultiplier = 0.06f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                r = Pool[i] = new Ring { Go = go, Lr = lr };
            }
            if (!r.Active) return r;
            // Eviction order: unpinned rings win over pinned ones, then the smallest Used wins.
            // For example, with A pinned at Used=5, B unpinned at 8 and C unpinned at 3, C is
            // chosen. If every slot is pinned, the least recently used pinned ring is taken
            // anyway.
            if (oldest == null || (oldest.Pinned && !r.Pinned) || (oldest.Pinned == r.Pinned && r.Used < oldest.Used)) oldest = r;
        }
        // This is reached only when every slot up to size is active. The return is null only when
        // size is zero, which the clamp rules out.
        return oldest;
    }

    public static void Show(Vector3 pos, float radius, float seconds, Color color, float pulse = 0f, bool pinned = false)
    {
        if (Plugin.Cfg.ReducedEffects.Value) pulse = 0f; // strongest relief: static sizes, no size wobble
        var now = Time.time;
        // Clamps keep rings visible and bounded. A 0.1 radius becomes 0.3, and a 100-second
        // request lasts 60 seconds.
        var rad = Mathf.Clamp(radius, 0.3f, 30f);
        var end = now + Mathf.Clamp(seconds, 0.2f, 60f);
        // Refresh an existing matching ring instead of stacking another: re-activations would otherwise
        // pile up many copies on a busy map and spend the shared pool on duplicates.
        for (var i = 0; i < PoolSize; i++)
        {
            var r = Pool[i];
            // The matching scan covers the whole pool, not just the configured size. Rings within
            // 0.05 s of expiry are skipped, so a refresh never revives one that is already fading
            // out.
            if (r == null || !r.Active || r.Go == null || r.End <= now + 0.05f) continue;
            if (Mathf.Abs(r.Radius - rad) > 0.01f) continue;
            // 0.0025 is 0.05 squared, so centers must lie within 5 cm to count as the same ring.
            if ((r.Pos - pos).sqrMagnitude > 0.0025f) continue;
            // A refresh only extends the lifetime and never shortens it. Pinned is sticky once
            // set.
            r.End = Mathf.Max(r.End, end);
            r.Used = now;
            r.Color = color;
            r.Pinned |= pinned;
            // A ring already drawn for the same spot and size with the same pulse doesn't need re-placing.
            if (r.Pulse == pulse) return;
            r.Pulse = pulse;
            Place(r, 1f);
            return;
        }
        // No matching ring exists, so a pool slot is claimed, possibly evicting a live one.
        var ring = Take();
        if (ring == null) return;
        ring.Pos = pos;
        ring.Radius = rad;
        ring.Start = now;
        ring.Used = now;
        ring.End = end;
        ring.Color = color;
        ring.Pulse = pulse;
        ring.Active = true;
        ring.Pinned = pinned;
        ring.Go.SetActive(true);
        Place(ring, 1f);
    }

    private static void Place(Ring r, float scale)
    {
        var rad = r.Radius * scale;
        for (var i = 0; i < Segments; i++)
        {
            var a = i * Mathf.PI * 2f / Segments;
            // The ring sits 0.15 above pos so it is not hidden inside the floor it marks.
            r.Lr.SetPosition(i, r.Pos + new Vector3(Mathf.Cos(a) * rad, 0.15f, Mathf.Sin(a) * rad));
        }
    }

    // --- Beams: vertical lines rising from a spot ---
    private sealed class BeamFx
    {
        public GameObject Go;
        public LineRenderer Lr;
        public float Start;
        public float End;
        public Color Color;
        public bool Active;
    }
    /// <summary>
    /// Four beam slots, separate from the ring pool. When all are busy, the beam started earliest
    /// is replaced.
    /// </summary>
    private static readonly BeamFx[] Beams = new BeamFx[4];

    public static void Beam(Vector3 pos, float seconds, Color color)
    {
        if (!Plugin.Cfg.HudBeams.Value) return;
        Ensure();
        if (_mat == null) return;
        BeamFx slot = null;
        for (var i = 0; i < Beams.Length; i++)
        {
            if (Beams[i] == null || Beams[i].Go == null)
            {
                var go = new GameObject("RepoRPG Beam") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.loop = false;
                lr.positionCount = 2;
                lr.material = _mat;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                Beams[i] = new BeamFx { Go = go, Lr = lr };
            }
            if (!Beams[i].Active) { slot = Beams[i]; break; }
            if (slot == null || Beams[i].Start < slot.Start) slot = Beams[i];
        }
        if (slot == null) return;
        slot.Start = Time.time;
        // Beams last at least one second, which gives the one-second fade-out in TickBeams room to
        // play.
        slot.End = Time.time + Mathf.Clamp(seconds, 1f, 60f);
        slot.Color = color;
        slot.Active = true;
        slot.Lr.SetPosition(0, pos);
        // A 14-unit column that tapers from 0.35 wide at the ground to 0.05 at the top.
        slot.Lr.SetPosition(1, pos + Vector3.up * 14f);
        slot.Lr.startWidth = 0.35f;
        slot.Lr.endWidth = 0.05f;
        slot.Go.SetActive(true);
    }

    private static void TickBeams(float now)
    {
        for (var i = 0; i < Beams.Length; i++)
        {
            var b = Beams[i];
            if (b == null || !b.Active || b.Go == null) continue;
            if (now >= b.End) { b.Active = false; b.Go.SetActive(false); continue; }
            // Alpha ramps in over 0.3 s and out over the last 1 s. Two seconds into a 10-second
            // beam, fade is 1.
            var fade = Mathf.Clamp01((b.End - now) / 1f) * Mathf.Clamp01((now - b.Start) / 0.3f); // fade in/out
            // A gentle shimmer so the beams read as projected light rather than solid columns.
            var flicker = Plugin.Cfg.ReducedEffects.Value ? 1f : 0.75f + 0.25f * Mathf.Sin((now - b.Start) * 4f); // reduced effects: no shimmer
            b.Lr.startColor = new Color(b.Color.r, b.Color.g, b.Color.b, 0.85f * fade * flicker);
            // The top end is always fully transparent, so the column dissolves upward.
            b.Lr.endColor = new Color(b.Color.r, b.Color.g, b.Color.b, 0f);
        }
    }

    public static void Tick()
    {
        var now = Time.time;
        TickBeams(now);
        for (var i = 0; i < PoolSize; i++)
        {
            var r = Pool[i];
            if (r == null || !r.Active || r.Go == null) continue;
            if (now >= r.End)
            {
                r.Active = false;
                r.Go.SetActive(false);
                continue;
            }
            // Fade-in takes 0.15 s and fade-out the last 0.4 s. With 0.2 s left, fade is 0.5.
            var fade = Mathf.Clamp01((r.End - now) / 0.4f) * Mathf.Clamp01((now - r.Start) / 0.15f);
            var scale = 1f;
            if (r.Pulse > 0f)
            {
                // Pulse is in cycles per second, so tp runs from 0 to 1 and back. At Pulse 2 a
                // full breath takes 0.5 s.
                var tp = 0.5f + 0.5f * Mathf.Sin((now - r.Start) * r.Pulse * Mathf.PI * 2f);
                // Pulsing rings shrink to 85% of their radius and dim to 60% alpha at the low
                // point of each cycle.
                scale = 0.85f + 0.15f * tp;
                fade *= 0.6f + 0.4f * tp;
            }
            if (r.Pulse > 0f) Place(r, scale); // static rings skip the per-frame re-place; only pulsing ones move
            var c = new Color(r.Color.r, r.Color.g, r.Color.b, r.Color.a * fade);
            r.Lr.startColor = c;
            r.Lr.endColor = c;
        }
    }

    public static void EndNear(Vector3 pos, float within)
    {
        var now = Time.time;
        var w2 = within * within;
        for (var i = 0; i < PoolSize; i++)
        {
            var r = Pool[i];
            if (r == null || !r.Active) continue;
            if ((r.Pos - pos).sqrMagnitude > w2) continue;
            // Rings are only shortened, never lengthened, and pinned rings are ended too. Because
            // 0.3 s is inside the 0.4 s fade window, the ring starts at 75% alpha and fades from
            // there.
            if (r.End > now + 0.3f) r.End = now + 0.3f;
        }
    }

    /// <summary>
    /// Switches everything off immediately without a fade. Pinned and Used keep their values until
    /// the slot is reused.
    /// </summary>
    public static void HideAll()
    {
        for (var i = 0; i < Beams.Length; i++)
        {
            if (Beams[i] == null || Beams[i].Go == null) continue;
            Beams[i].Active = false;
            Beams[i].Go.SetActive(false);
        }
        for (var i = 0; i < PoolSize; i++)
        {
            if (Pool[i] == null || Pool[i].Go == null) continue;
            Pool[i].Active = false;
            Pool[i].Go.SetActive(false);
        }
    }
}
