/*
 * Plays short element-colored particle bursts from a fixed pool of 16 particle systems. Take
 * creates a shared material once, builds each pooled system on its first use, and hands out slots
 * round-robin. Burst checks the effects settings and the element range, then places, tints and
 * fires the next system. Each system survives scene loads and is hidden from the hierarchy.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoRPG;

/// <summary>
/// Colored particle bursts for element-colored attacks and prayers, so an elemental hit reads as one.
/// A small pool of prefab-less particle systems parented nowhere, reused round-robin.
/// </summary>
static class ElementFx
{
    const int Pool = 16;
    static readonly ParticleSystem[] Ps = new ParticleSystem[Pool];
    static int _next;
    static Material _mat;
    static bool _tried;

    static ParticleSystem Take()
    {
        // The shader lookup happens only once; if neither shader is found, _mat stays null and
        // every later burst does nothing.
        if (!_tried)
        {
            _tried = true;
            try
            {
                var sh = Shader.Find("Sprites/Default")
                      ?? Shader.Find("Hidden/Internal-Colored");
                if (sh != null) _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            catch { _mat = null; }
        }
        if (_mat == null) return null;
        int i = _next;
        // The cursor advances even when the slot is new, so the 17th call returns the system
        // created by the 1st.
        _next = (_next + 1) % Pool;
        var ps = Ps[i];
        if (ps != null) return ps;
        var go = new GameObject("RepoRPG Element Fx") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(go);
        ps = go.AddComponent<ParticleSystem>();
        // Cleared at once and never looped, with zero emission rate, so particles come only from
        // Emit calls.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false; main.playOnAwake = false;
        main.maxParticles = 24;
        // World space keeps earlier particles where they were emitted when the system is moved for
        // its next burst.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = 0.7f;
        main.startSpeed = 0.5f;
        main.startSize = 0.09f;
        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.3f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // White throughout with alpha going from 1 to 0, so each particle keeps its start color
        // and fades out over its 0.7 s life.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        if (r != null)
        {
            r.material = _mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        Ps[i] = ps;
        return ps;
    }

    /// <summary>Emits an element-colored burst at pos. Glow effects pass glow:true — they are a presentation
    /// choice rather than motion, so Reduced effects doesn't suppress them; the master switch always does.</summary>
    public static void Burst(Vector3 pos, int element, int count, float radius, bool glow = false)
    {
        if (Plugin.Cfg.ElementVfx.Value != ElementVfx.Full) return;
        if (!glow && Plugin.Cfg.ReducedEffects.Value) return;
        if (element < Elements.Fire || element > Elements.Void) return;
        ParticleSystem ps;
        try { ps = Take(); } catch { return; }
        if (ps == null) return;
        ps.transform.position = pos;
        var main = ps.main;
        main.startColor = Elements.Colors[element];
        // Positive values pull particles down and Fire's negative value lifts them; unlisted
        // elements get no gravity.
        main.gravityModifier = element switch { Elements.Rot => 0.4f, Elements.Frost => 0.15f, Elements.Fire => -0.25f, _ => 0f };
        var shape = ps.shape;
        shape.radius = Mathf.Clamp(radius, 0.1f, 1.5f);
        // The count is capped at 24, the system's particle limit set in Take.
        ps.Emit(Mathf.Clamp(count, 1, 24));
    }
}
