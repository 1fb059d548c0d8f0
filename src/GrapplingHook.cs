/*
 * Holds the smaller client-side pieces of the class features. HookInput reads game input and never
 * lets it throw. HookReticles builds crosshair textures from shape tests. HookFx draws grapple
 * lines per player, HookDebugDraw shows a single debug trace, HookCfg binds the grapple settings
 * and caches the parsed block list, and ThirdWaveFx plays a synthesized looping sound through
 * three reusable voices. The line and debug classes create their renderers lazily and depend on
 * their Tick methods running every frame to follow players and to hide expired visuals. Likewise,
 * ThirdWaveFx stops each looping voice only from TickSound.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoRPG;

/// <summary>
/// A serializable settings record whose field initializers supply the values used when nothing else
/// sets them.
/// </summary>
[Serializable]
public class BrawlFile
{
    public int version = 1;
    public string[] neverAttack = Array.Empty<string>();
    public string[] neverTarget = Array.Empty<string>();
    public int[] hitDamage = { 10, 18, 28 };
    public float hitEvery = 1.2f;
    public float reach = 2.6f;
    public float search = 15f;
    public int maxFights = 6;
}

/// <summary>
/// Wraps game input so any exception reads as "not pressed" instead of breaking the caller's frame.
/// </summary>
internal static class HookInput
{
    public static bool Jump()
    {
        try { return SemiFunc.InputDown(InputKey.Jump); } catch { return false; }
    }

    public static bool Crouch()
    {
        try { return SemiFunc.InputDown(InputKey.Crouch); } catch { return false; }
    }

    public static bool Forward()
    {
        // Forward means the movement axis is more than halfway forward, so a slight stick drift
        // does not count.
        try { return SemiFunc.InputMovementY() > 0.5f; } catch { return false; }
    }
}

// Programmatic reticle shapes (white on transparent) that a talent can swap the custom crosshair to.
// All generated in code, so there's no art file to ship.
internal static class HookReticles
{
    /// <summary>
    /// All seven textures are built together by Ensure, so a non-null Ring means the whole set
    /// exists.
    /// </summary>
    public static Texture2D Ring, Up, Down, Bar, Bracket, Cross, Dot;

    public static void Ensure()
    {
        if (Ring != null) return; // built once and shared
        // Draws an annulus: pixels whose distance from the center lies between 0.30 and 0.42 of
        // the texture width.
        Ring = Make((u, v) => { var d = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)); return d < 0.42f && d > 0.30f; });
        // Directional chevrons, built from one shape and mirrored so the two can never drift apart.
        Up = Make((u, v) => Chevron(u, 1f - v));
        // Texture row 0 is the bottom, so Chevron's low point at v=0.25 with arms rising makes a V
        // pointing down. Up flips v to point the other way.
        Down = Make((u, v) => Chevron(u, v));
        // A horizontal bar across the middle with a small square nub just below its center.
        Bar = Make((u, v) => (Mathf.Abs(v - 0.5f) < 0.07f && Mathf.Abs(u - 0.5f) < 0.42f) ||
                             (Mathf.Abs(v - 0.38f) < 0.06f && Mathf.Abs(u - 0.5f) < 0.06f));
        // Vertical strokes near both side edges, plus short top and bottom stubs limited to the
        // outer 0.06–0.30 and 0.70–0.94 of the width, form a pair of corner brackets.
        Bracket = Make((u, v) => (((Mathf.Abs(u - 0.12f) < 0.06f) || (Mathf.Abs(u - 0.88f) < 0.06f)) && Mathf.Abs(v - 0.5f) < 0.40f) ||
                                 ((Mathf.Abs(v - 0.10f) < 0.06f || Mathf.Abs(v - 0.90f) < 0.06f) && (u < 0.30f || u > 0.70f) && u > 0.06f && u < 0.94f));
        // The two diagonals u=v and u+v=1, trimmed to the middle 80% of the width, form an X.
        Cross = Make((u, v) => (Mathf.Abs(u - v) < 0.08f || Mathf.Abs(u + v - 1f) < 0.08f) && Mathf.Abs(u - 0.5f) < 0.40f);
        // 0.16 is 0.4 squared, so the dot is a filled disc with radius 0.4 of the texture width.
        Dot = Make((u, v) => (u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f) < 0.16f);
    }

    // True when (u, v) lies on a V whose point sits at (0.5, 0.25) and whose arms rise toward the sides.
    private static bool Chevron(float u, float v)
    {
        const float baseline = 0.25f;   // height of the point
        var reach = Mathf.Abs(u - 0.5f);
        if (reach > 0.42f) return false;
        // The arms climb 0.9 per unit of sideways reach. At u=0.5 expected is 0.25, and at u=0.92
        // it is 0.25+0.42*0.9≈0.63, with a band of ±0.08 around the line.
        var expected = baseline + reach * 0.9f;
        return Mathf.Abs(v - expected) < 0.08f;
    }

    /// <summary>
    /// Samples the shape test at each pixel center of a 32×32 grid, where u and v run from about
    /// 0.016 to 0.984.
    /// </summary>
    private static Texture2D Make(Func<float, float, bool> inside)
    {
        const int s = 32;
        var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear;
        // Empty pixels are white with zero alpha, so bilinear filtering blends the edges toward
        // white instead of darkening them.
        var clear = new Color(1, 1, 1, 0);
        for (var y = 0; y < s; y++)
            for (var x = 0; x < s; x++)
                t.SetPixel(x, y, inside((x + 0.5f) / s, (y + 0.5f) / s) ? Color.white : clear);
        t.Apply();
        return t;
    }
}

internal static class HookFx
{
    /// <summary>
    /// One entry per player actor number, reused for every hook that player fires.
    /// </summary>
    private sealed class Line { public int Actor; public Vector3 Anchor; public float End; public LineRenderer Lr; }

    private static readonly List<Line> Lines = new List<Line>();
    private static Material _mat;

    // Show here and tell everyone running the mod.
    public static void Send(int actor, Vector3 anchor, float seconds)
    {
        // The line is drawn locally before the network send, so the sender sees it without waiting
        // for a round trip.
        Show(actor, anchor, seconds);
        Net.SendHookLine(actor, anchor, seconds);
    }

    // Draw a taut line from the player's hand to the anchor for a while.
    public static void Show(int actor, Vector3 anchor, float seconds)
    {
        Line line = null;
        foreach (var l in Lines)
        {
            // The search keeps the last match, but only one entry per actor is ever added.
            if (l.Actor == actor) line = l;
        }
        if (line == null)
        {
            // Caps the list at 20 players. Once it is full, a new actor takes over an ended
            // entry; with none ended, its hook is ignored.
            if (Lines.Count >= 20)
            {
                line = Lines.Find(l => l.End <= Time.time);
                if (line == null) return;
                line.Actor = actor;
            }
            else
            {
                line = new Line { Actor = actor };
                Lines.Add(line);
            }
        }
        line.Anchor = anchor;
        // The duration is clamped to between 0 and 8 seconds. A zero or negative value makes the
        // line expire at once.
        line.End = Time.time + Mathf.Clamp(seconds, 0f, 8f);
    }

    // Players move, so the start point is recomputed each frame.
    public static void Tick()
    {
        if (Lines.Count == 0) return;
        var now = Time.time;
        foreach (var line in Lines)
        {
            PlayerAvatar av = null;
            // Players are searched only while the line is live. Once it has expired, av stays null
            // and the renderer is hidden.
            if (now < line.End)
                foreach (var p in Game.Players())
                {
                    if (p == null || Game.ActorNumber(p) != line.Actor) continue;
                    av = p;
                    break;
                }
            if (av == null) // line expired or that player isn't here
            {
                // The entry and its renderer stay in place so the next hook from this actor can
                // reuse them.
                if (line.Lr != null) line.Lr.enabled = false;
                continue;
            }
            if (line.Lr == null)
            {
                // The material is created on the first line that is actually drawn and is then
                // shared by every later line renderer.
                _mat ??= new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"))
                    { hideFlags = HideFlags.HideAndDontSave };
                var go = new GameObject("RepoRPG Hook Line") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                line.Lr = go.AddComponent<LineRenderer>();
                line.Lr.material = _mat;
                line.Lr.positionCount = 2;
                line.Lr.widthMultiplier = 0.035f;
                line.Lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.Lr.receiveShadows = false;
                // The color comes from the grappler class entry. A fixed fallback color is used
                // when that entry or its color is missing.
                var col = RpgRuntime.ParseColor(Plugin.Db.Get("grappler")?.color ?? "#CCAD52");
                line.Lr.startColor = line.Lr.endColor = col;
            }
            line.Lr.enabled = true;
            var t = av.transform;
            // The start point is taken from the player's transform each frame: 1.2 up and 0.25 to
            // the right, roughly at hand height.
            line.Lr.SetPosition(0, t.position + Vector3.up * 1.2f + t.right * 0.25f);
            line.Lr.SetPosition(1, line.Anchor);
        }
    }

    public static void Clear()
    {
        foreach (var line in Lines)
        {
            if (line.Lr != null) line.Lr.enabled = false;
            // Zeroing End keeps the next Tick from re-enabling lines whose time had not yet run
            // out.
            line.End = 0f;
        }
    }
}

// On-screen trail of a hook decision: eye -> impact -> landing arc, colored by verdict.
internal static class HookDebugDraw
{
    private static LineRenderer _lr;
    private static float _until;

    public static void Show(Vector3 eye, Vector3 hit, IList<Vector3> path, Vector3 feet, bool ok)
    {
        // Draws only while the HookDebug setting is on. The single renderer means each call
        // replaces the previous trail.
        if (!Plugin.Cfg.HookDebug.Value) return;
        if (_lr == null)
        {
            // Reuse one LineRenderer instead of leaking a new one per hook.
            var go = new GameObject("RepoRPG Hook Debug") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _lr = go.AddComponent<LineRenderer>();
            _lr.material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
            _lr.widthMultiplier = 0.03f;
            _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // The hit → up 0.3 → hit detour draws a short vertical tick at the impact point. The line
        // then goes to the feet and along the landing path.
        var pts = new List<Vector3> { eye, hit, hit + Vector3.up * 0.3f, hit, feet };
        foreach (var p in path) pts.Add(p);
        _lr.positionCount = pts.Count;
        _lr.SetPositions(pts.ToArray());
        // Green marks an accepted hook and red a rejected one.
        _lr.startColor = _lr.endColor = ok ? new Color(0.3f, 1f, 0.4f) : new Color(1f, 0.3f, 0.3f);
        _lr.enabled = true;
        // Each trail stays for 6 seconds, and Tick hides it after that.
        _until = Time.time + 6f;
    }

    public static void Tick()
    {
        if (_lr != null && _lr.enabled && Time.time > _until) _lr.enabled = false;
    }
}

internal static class HookCfg
{
    // Bound via Bind().
    public static ConfigEntry<float> ClingSeconds;
    public static ConfigEntry<float> ClingStamina;
    public static ConfigEntry<int> MaxChain;
    public static ConfigEntry<string> BlockList;

    /// <summary>
    /// Must run before the entries are read. Until then the fields are null, and Blocked treats the
    /// list as empty.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        ClingSeconds = c.Bind("Classes", "HookClingSeconds", 2f, new ConfigDescription(
            "Grappler: seconds you cling to a wall or hang from a ceiling after hooking it (talents add a little; a Mimic's copy gets half).", new AcceptableValueRange<float>(0.5f, 6f)));
        ClingStamina = c.Bind("Classes", "HookClingStaminaPerSec", 4f, new ConfigDescription(
            "Grappler: stamina drained per second while clinging or hanging (0 = none). At zero stamina you let go.", new AcceptableValueRange<float>(0f, 20f)));
        MaxChain = c.Bind("Classes", "HookMaxChain", 3, new ConfigDescription(
            "Grappler: hooks in a row before you must touch the ground again (each one still needs a charge or the cooldown; a Mimic's copy: 1).",
            new AcceptableValueRange<int>(1, 6)));
        BlockList = c.Bind("Classes", "HookBlockList", "", new ConfigDescription(
            "Grappler: parts of object names the Hook can't attach to, comma-separated (e.g. \"railing, fence\"). Empty = none."));
    }

    /// <summary>
    /// Seeded with a value that no normal config entry holds, so the first read of Blocked always
    /// parses.
    /// </summary>
    private static string _parsedFrom = "\0";
    private static string[] _parsed = Array.Empty<string>();

    // Lower-case, trimmed fragments - re-split only when the entry changes, so the per-hook probe stays cheap.
    public static string[] Blocked
    {
        get
        {
            var raw = BlockList?.Value ?? "";
            if (raw == _parsedFrom) return _parsed;
            _parsedFrom = raw;
            var list = new List<string>();
            // Accepts both commas and semicolons as separators. For example, " Railing, f ;Fence"
            // gives {"railing", "fence"}, because fragments shorter than two characters are
            // dropped.
            foreach (var part in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = part.Trim().ToLowerInvariant();
                if (t.Length >= 2) list.Add(t);
            }
            _parsed = list.ToArray();
            return _parsed;
        }
    }
}

// Sounds synthesized in code so no audio asset has to ship.
internal static class ThirdWaveFx
{
    // Three looping voices, reused round-robin.
    private static readonly AudioSource[] Voices = new AudioSource[3];
    /// <summary>
    /// The time at which each voice should stop, checked by TickSound.
    /// </summary>
    private static readonly float[] VoiceEnd = new float[3];
    private static int _nextVoice;
    private static AudioClip _garble;

    // A cheap noisy loop: a wavering sawtooth mixed with noise, low-passed twice under a pulsing envelope.
    private static AudioClip Garble()
    {
        if (_garble != null) return _garble;
        try
        {
            // 22050 samples per second for two seconds gives a 44100-sample mono clip.
            const int rate = 22050;
            var n = rate * 2; // two seconds, looped
            var data = new float[n];
            // A fixed seed makes every build produce identical noise.
            var rng = new System.Random(1234);                     // fixed noise, sounds the same every time
            float lp = 0f, hp = 0f, fmPhase = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)rate;
                // Speech-skitter shape: 4 Hz envelope drifting with its own slow wander, plus a wavering carrier.
                var env = Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 2f * 4.3f + Mathf.Sin(t * 1.7f) * 2f));
                // The carrier pitch wanders between 75 and 205 Hz.
                var f = 140f + 40f * Mathf.Sin(t * 2.3f) + 25f * Mathf.Sin(t * 7.1f);
                fmPhase += f / rate;
                // The fractional part of the accumulated phase, mapped onto -1 to 1, gives a
                // sawtooth that follows the changing pitch.
                var tone = (fmPhase % 1f) * 2f - 1f;
                var noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Despite their names, hp and lp are both one-pole low-pass stages, with smoothing
                // factors of 0.08 and 0.15.
                hp += (tone * 0.6f + noise * 0.4f - hp) * 0.08f;   // low-pass the mix
                lp += (hp - lp) * 0.15f;                           // and again for a wet, muted edge
                // Short fade at each end so the loop seam doesn't click.
                var fade = Mathf.Clamp01(t * 8f) * Mathf.Clamp01((2f - t) * 8f);
                // The 1.8 gain restores level lost to the two filters and the envelope.
                data[i] = lp * env * fade * 1.8f;
            }
            _garble = AudioClip.Create("RepoRPG Echo", n, 1, rate, false);
            _garble.SetData(data, 0);
            _garble.hideFlags = HideFlags.HideAndDontSave;
        }
        catch (Exception e)
        {
            Game.WarnOnce("Echo sound unavailable: " + e.GetBaseException().Message);
            // Because the cache stays null, the next call tries to build the clip again.
            _garble = null; // stays silent
        }
        return _garble;
    }

    // A looping skitter played at a spot for a while.
    public static void PlayGarble(Vector3 pos, float seconds)
    {
        var clip = Garble();
        if (clip == null) return;
        // Round-robin: a fourth call reuses voice 0 even if it is still playing, which cuts that
        // sound off.
        var i = _nextVoice++ % Voices.Length;
        var src = Voices[i];
        if (src == null)
        {
            var go = new GameObject("RepoRPG Echo Voice") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;                                 // 3D: heard from where it plays
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            // Linear rolloff keeps full volume within 2 m and reaches silence at 22 m.
            src.maxDistance = 22f;
            src.loop = true;
            src.volume = 0.55f;
            src.dopplerLevel = 0f;
            Voices[i] = src;
        }
        src.transform.position = pos;
        src.clip = clip;
        // A random pitch between 0.9 and 1.1 keeps overlapping voices from sounding identical.
        src.pitch = 0.9f + 0.2f * UnityEngine.Random.value;
        src.Play();
        // Voices loop, so TickSound alone stops them at this time. It must be called regularly, or
        // the sound never ends.
        VoiceEnd[i] = Time.time + Mathf.Clamp(seconds, 0.5f, 20f);
    }

    public static void TickSound()
    {
        for (var i = 0; i < Voices.Length; i++)
        {
            if (Voices[i] == null || !Voices[i].isPlaying) continue;
            if (Time.time >= VoiceEnd[i]) Voices[i].Stop();
        }
    }

    /// <summary>
    /// Stops every voice at once. Old VoiceEnd values stay, but TickSound skips voices that are not
    /// playing.
    /// </summary>
    public static void Clear()
    {
        foreach (var s in Voices)
            if (s != null) s.Stop();
    }
}
