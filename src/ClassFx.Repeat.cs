/*
 * Draws two kinds of short-lived world effects with LineRenderers: flat rings on the ground and a
 * vertical column of light. Both live in fixed pools of hidden, persistent objects that are
 * created lazily and reused; when every slot is busy, the entry with the earliest Start is
 * overwritten. Show and Beam only set state. Tick must run every frame to fade and pulse the
 * effects, and to deactivate them once Time.time passes End.
 */
using System;
using UnityEngine;

namespace RepoRPG
{
    internal static class ClassFx
    {
        /// <summary>
        /// Points per ring outline; the renderer loops, so the last point joins back to the first.
        /// </summary>
        private const int Segments = 40;
        private sealed class Ring
        {
            public GameObject Go;
            public LineRenderer Lr;
            public Vector3 Pos;
            public float Radius, Start, End;
            public float Pulse;
            public Color Color;
            public bool Active;
        }
        private static readonly Ring[] Pool = new Ring[12];
        private const int PoolSize = 12;
        private static Material _mat;
        private static bool _ready;

        /// <summary>
        /// _ready is set before the lookup, so the shader search is attempted only once. If it
        /// fails, _mat stays null for good and Take and Beam draw nothing.
        /// </summary>
        private static void Ensure()
        {
            if (_ready) return;
            _ready = true;
            try
            {
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
                if (sh != null) { _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave }; }
            }
            catch { _mat = null; }
        }

        /// <summary>
        /// Walks every slot, filling any empty or destroyed one with a fresh hidden renderer, and
        /// returns the first inactive ring. If all 12 are active, it returns the active ring with
        /// the smallest Start. It returns null when there is no material.
        /// </summary>
        private static Ring Take()
        {
            Ensure();
            if (_mat == null) return null;
            Ring oldest = null;
            for (int i = 0; i < PoolSize; i++)
            {
                Ring r = Pool[i];
                if (r == null || r.Go == null)
                {
                    GameObject go = new GameObject("RepoRPG Fx") { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.loop = true;
                    lr.positionCount = Segments;
                    lr.material = _mat;
                    lr.widthMultiplier = 0.06f;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    r = new Ring { Go = go, Lr = lr };
                    Pool[i] = r;
                }
                if (!r.Active) return r;
                if (oldest == null || r.Start < oldest.Start) oldest = r;
            }
            return oldest; // reuse the oldest
        }

        /// <summary>Circle on the ground. pulse 0 = static.</summary>
        public static void Show(Vector3 pos, float radius, float seconds, Color color, float pulse = 0f)
        {
            if (Plugin.Cfg.ReducedEffects.Value) pulse = 0f;
            Ring r = Take();
            if (r == null) return;
            r.Pos = pos;
            // Radius is kept within 0.3 to 30, and duration within 0.2 to 60 seconds, so a zero or
            // negative seconds value still shows the ring for 0.2 s.
            r.Radius = Mathf.Clamp(radius, 0.3f, 30f);
            r.Start = Time.time;
            r.End = Time.time + Mathf.Clamp(seconds, 0.2f, 60f);
            r.Color = color;
            r.Pulse = pulse;
            r.Active = true;
            r.Go.SetActive(true);
            Place(r, 1f);
        }

        private static void Place(Ring r, float scale)
        {
            float rad = r.Radius * scale;
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                r.Lr.SetPosition(i, r.Pos + new Vector3(Mathf.Cos(a) * rad, 0.15f, Mathf.Sin(a) * rad));
            }
        }

        // -- One tall column of light that fades as it climbs.
        private sealed class BeamFx
        {
            public GameObject Go;
            public LineRenderer Lr;
            public float Start, End;
            public Color Color;
            public bool Active;
        }
        private static readonly BeamFx[] Beams = new BeamFx[4];

        /// <summary>
        /// Uses the same take-or-reuse scheme as Take, over four beams: the loop stops at the first
        /// inactive slot, or else ends holding the active beam with the earliest Start. The column
        /// runs 14 units straight up, tapers from 0.35 to 0.05 wide, and lasts 1 to 60 seconds.
        /// </summary>
        public static void Beam(Vector3 pos, float seconds, Color color)
        {
            Ensure();
            if (_mat == null) return;
            // Take a free beam, or reuse the oldest one.
            BeamFx slot = null;
            for (int i = 0; i < Beams.Length; i++)
            {
                if (Beams[i] == null || Beams[i].Go == null)
                {
                    GameObject go = new GameObject("RepoRPG Beam") { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true; lr.loop = false; lr.positionCount = 2;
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
            slot.End = Time.time + Mathf.Clamp(seconds, 1f, 60f);
            slot.Color = color;
            slot.Active = true;
            slot.Lr.SetPosition(0, pos);
            slot.Lr.SetPosition(1, pos + Vector3.up * 14f);
            slot.Lr.startWidth = 0.35f;
            slot.Lr.endWidth = 0.05f;
            slot.Go.SetActive(true);
        }

        private static void TickBeams(float now)
        {
            for (int i = 0; i < Beams.Length; i++)
            {
                BeamFx f = Beams[i];
                if (f == null || !f.Active || f.Go == null) continue;
                if (now >= f.End) { f.Active = false; f.Go.SetActive(false); continue; }
                // Alpha ramps in over the first 0.3 s and out over the last 1 s; a 5 s beam at 4.5
                // s after its start gets fade 0.5. Flicker swings between 0.5 and 1.0 unless
                // reduced effects are on.
                float fade = Mathf.Clamp01((f.End - now) / 1.0f) * Mathf.Clamp01((now - f.Start) / 0.3f);
                float flicker = Plugin.Cfg.ReducedEffects.Value ? 1f : 0.75f + 0.25f * Mathf.Sin((now - f.Start) * 4f);
                Color hot = new Color(f.Color.r, f.Color.g, f.Color.b, 0.85f * fade * flicker);
                Color base_ = new Color(f.Color.r, f.Color.g, f.Color.b, 0f);
                f.Lr.startColor = hot; f.Lr.endColor = base_;   // fades out as it climbs
            }
        }

        public static void Tick()
        {
            float now = Time.time;
            TickBeams(now);
            for (int i = 0; i < PoolSize; i++)
            {
                Ring r = Pool[i];
                if (r == null || !r.Active || r.Go == null) continue;
                if (now >= r.End) { r.Active = false; r.Go.SetActive(false); continue; }
                // Rings fade in over 0.15 s and out over their last 0.4 s; 0.2 s before End the
                // factor is 0.5.
                float outFade = Mathf.Clamp01((r.End - now) / 0.4f) * Mathf.Clamp01((now - r.Start) / 0.15f);
                float pulseScale = 1f;
                if (r.Pulse > 0f)
                {
                    // p cycles between 0 and 1, Pulse times per second. The ring then breathes
                    // between 85% and 100% of its radius, and its alpha is scaled between 0.6 and
                    // 1.
                    float p = 0.5f + 0.5f * Mathf.Sin((now - r.Start) * r.Pulse * Mathf.PI * 2f);
                    pulseScale = 0.85f + 0.15f * p;
                    outFade *= 0.6f + 0.4f * p;
                }
                if (r.Pulse > 0f) Place(r, pulseScale);
                Color c = new Color(r.Color.r, r.Color.g, r.Color.b, r.Color.a * outFade);
                r.Lr.startColor = c;
                r.Lr.endColor = c;
            }
        }

        /// <summary>Lets every ring within <paramref name="within"/> of <paramref name="pos"/>
        /// fade out in a moment instead of running its full time.</summary>
        public static void EndNear(Vector3 pos, float within)
        {
            // Pulling End to now + 0.3 lands inside Tick's 0.4 s fade-out window, so an affected
            // ring drops to 75% of its alpha and is gone 0.3 s later. Rings that would end sooner
            // are left alone, so this call never lengthens a ring.
            float now = Time.time;
            float limSq = within * within;
            for (int i = 0; i < PoolSize; i++)
            {
                Ring r = Pool[i];
                if (r == null || !r.Active) continue;
                if ((r.Pos - pos).sqrMagnitude > limSq) continue;
                if (r.End <= now + 0.3f) continue;   // already on the way out
                r.End = now + 0.3f;
            }
        }

        /// <summary>
        /// Switches off every existing beam and ring at once. The objects stay pooled for the next
        /// Show or Beam.
        /// </summary>
        public static void HideAll()
        {
            for (int i = 0; i < Beams.Length; i++)
            {
                if (Beams[i] == null || Beams[i].Go == null) continue;
                Beams[i].Active = false; Beams[i].Go.SetActive(false);
            }
            for (int i = 0; i < PoolSize; i++)
            {
                if (Pool[i] == null || Pool[i].Go == null) continue;
                Pool[i].Active = false; Pool[i].Go.SetActive(false);
            }
        }
    }
}
