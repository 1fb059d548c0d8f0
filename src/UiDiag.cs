using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// With "UI diagnostics" on, one log line per 10 s window: frame count, average and
    /// worst frame time, OnGUI passes per frame, managed memory and gen-0 GCs, UI sounds
    /// played / rate-limited / via the game's call, and audio sources and objects in the
    /// scene; followed by a soak line. Menu errors are logged with their stack trace the
    /// first time each one is seen.
    /// </summary>
    internal static class UiDiag
    {
        static readonly Dictionary<string, int> Errors = new Dictionary<string, int>();
        static float _windowStart = -1f, _worst, _sum;
        static int _frames, _guiPasses;
        static int _gcAtStart;
        static long _memAtStart;
        public static void OnGuiPass()
        {
            if (Plugin.Cfg.UiDiagnostics.Value) _guiPasses++;
        }

        /// <summary>Menu-error trace, once per distinct error (type and message): the full
        /// exception for the first one so the site is identifiable, then milestone counts so
        /// a recurring error is visible without log flooding.</summary>
        public static void Error(Exception e)
        {
            string key = e.GetType().Name + ": " + e.Message;
            Errors.TryGetValue(key, out int n);
            Errors[key] = n + 1;
            if (n == 0)
                Plugin.Log.LogError(string.Format("[ui] error in the mod menu (logged once; the menu keeps working): {0}", e));
            else if (n == 100 || n == 1000)
                Plugin.Log.LogWarning(string.Format("[ui] the same menu error has happened {0} times: {1}", n, key));
            if (Errors.Count > 200) Errors.Clear();     // churn-proofing; a uniquifying-message loop could grow this
        }
        public static void Tick()
        {
            if (!Plugin.Cfg.UiDiagnostics.Value) { _windowStart = -1f; return; }
            float now = Time.unscaledTime, dt = Time.unscaledDeltaTime;
            if (_windowStart < 0f) { Reset(now); return; }
            _frames++; _sum += dt; _worst = Mathf.Max(_worst, dt);
            if (now - _windowStart < 10f) return;
            long mem = GC.GetTotalMemory(false);
            int gcs = GC.CollectionCount(0) - _gcAtStart;
            int sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Length;
            // Active GameObjects only - a census for stray objects left behind on scene exits.
            int gameObjects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Length;
            Plugin.Log.LogInfo(
                string.Format("[ui] last {0:0}s: {1} frames, avg {2:0.0} ms, worst {3:0.0} ms; ", now - _windowStart, _frames, _sum / Mathf.Max(1, _frames) * 1000f, _worst * 1000f) +
                string.Format("OnGUI passes/frame {0:0.0}; managed memory {1:0.0} MB ({2:+0.0;-0.0} MB), ", (float)_guiPasses / Mathf.Max(1, _frames), mem / 1048576.0, (mem - _memAtStart) / 1048576.0) +
                string.Format("gen-0 GCs {0}; UI sounds played {1}, rate-limited {2}, via the game's call {3}; ", gcs, UiAudio.Played, UiAudio.Throttled, UiAudio.Fallback) +
                string.Format("AudioSources in scene {0}, GameObjects {1}; menu open {2}", sources, gameObjects, RpgRuntime.MenuOpen));
            Plugin.Log.LogInfo(string.Format("[soak] up {0:0} min; class state: {1}; errors: {2}", Time.realtimeSinceStartup / 60f, ClassHost.Instance?.StateCounts() ?? "-", Guard.Summary()));
            UiAudio.Played = UiAudio.Throttled = UiAudio.Fallback = 0;
            Reset(now);
        }
        static void Reset(float now)
        {
            _windowStart = now;
            _frames = 0; _sum = 0; _worst = 0; _guiPasses = 0;
            _gcAtStart = GC.CollectionCount(0);
            _memAtStart = GC.GetTotalMemory(false);
        }
    }
}
