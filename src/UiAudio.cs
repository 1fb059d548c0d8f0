using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// The game's own UI sounds, played from a small persistent pool of sources instead of
    /// a new AudioSource per call. Clips, mixer group, volume and pitch rules are read from
    /// MenuManager; the pool is created once, parented to a hidden object, and kept. Hover
    /// and tick sounds are rate-limited and play on their own source. When the game's sound
    /// data can't be read, the caller falls back to the game's own call.
    /// </summary>
    internal static class UiAudio
    {
        static readonly Dictionary<RpgRuntime.UiSound, Entry> Cache = new Dictionary<RpgRuntime.UiSound, Entry>();
        static GameObject _root;
        static readonly AudioSource[] Pool = new AudioSource[3];
        static AudioSource _hover;   // its own source, so hover-spam can never cut a click or slider sound
        static int _next;
        static float _lastHover = -99f;
        static readonly System.Random Rng = new System.Random();
        public static int Played, Throttled, Fallback;     // diagnostics (UiDiag window line)

        sealed class Entry
        {
            public AudioClip[] Clips = Array.Empty<AudioClip>();
            public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom;
            public UnityEngine.Audio.AudioMixerGroup Group;
        }
        /// <summary>MenuManager field for each of our kinds; anything else uses soundAction.</summary>
        static string FieldFor(RpgRuntime.UiSound k)
        {
            return k switch
            {
                RpgRuntime.UiSound.Hover => "soundHover",
                RpgRuntime.UiSound.Tick => "soundTick",
                RpgRuntime.UiSound.Confirm => "soundConfirm",
                RpgRuntime.UiSound.Error => "soundDeny",
                RpgRuntime.UiSound.Back => "soundDud",
                _ => "soundAction",
            };
        }
        /// <summary>Play one of our UI-sound kinds with the game's clip/volume/pitch/group.
        /// Returns false when the caller should fall back to the game's native call.</summary>
        public static bool Play(RpgRuntime.UiSound kind)
        {
            bool recurring = kind == RpgRuntime.UiSound.Hover || kind == RpgRuntime.UiSound.Tick;
            float now = Time.unscaledTime;
            if (recurring)
            {
                if (now - _lastHover < Mathf.Clamp(Plugin.Cfg.HoverSoundMs.Value, 20f, 500f) / 1000f) { Throttled++; return true; }
                _lastHover = now;
            }
            Entry e = Get(kind);
            if (e == null || e.Clips.Length == 0 || !EnsurePool()) return false;
            AudioClip clip = e.Clips[e.Clips.Length == 1 ? 0 : Rng.Next(e.Clips.Length)];
            if (clip == null) return false;
            float vol = Mathf.Clamp01(e.Volume + (float)(Rng.NextDouble() * 2 - 1) * e.VolumeRandom);
            float pitch = Mathf.Clamp(e.Pitch + (float)(Rng.NextDouble() * 2 - 1) * e.PitchRandom, 0.5f, 2f);
            AudioSource s = recurring ? _hover : Pool[_next++ % Pool.Length];
            s.Stop();
            s.outputAudioMixerGroup = e.Group;
            s.clip = clip;
            s.volume = vol;
            s.pitch = pitch;
            s.Play();
            Played++;
            return true;
        }
        static bool EnsurePool()
        {
            if (_root != null && _hover != null) return true;
            _root = new GameObject("RepoRPG UI Audio") { hideFlags = HideFlags.HideAndDontSave | HideFlags.HideInHierarchy };
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _hover = Make();
            for (int i = 0; i < Pool.Length; i++) Pool[i] = Make();
            AudioSource Make()
            {
                AudioSource s = _root.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                s.ignoreListenerPause = true;
                s.priority = 32;
                return s;
            }
            return true;
        }
        /// <summary>Pull the game's clips/volume/pitch/group. Read once and cached per kind.
        /// Any reflection failure degrades to the game's own call for that kind (a one-time
        /// note), never to silence.</summary>
        static Entry Get(RpgRuntime.UiSound kind)
        {
            if (Cache.TryGetValue(kind, out Entry hit)) return hit;
            Type t = AccessTools.TypeByName("MenuManager");
            object mm = t == null ? null : AccessTools.Field(t, "instance")?.GetValue(null);
            if (mm == null)
                // Not cached: the instance appears once the game builds the menu, and until
                // then the game's own call answers.
                return null;
            Entry e = null;
            try
            {
                object src = AccessTools.Field(t, FieldFor(kind))?.GetValue(mm) ?? AccessTools.Field(t, "soundAction")?.GetValue(mm);
                if (src != null)
                {
                    Type st = src.GetType();
                    e = new Entry
                    {
                        Clips = AccessTools.Field(st, "Sounds")?.GetValue(src) as AudioClip[] ?? Array.Empty<AudioClip>(),
                        Volume = ReadFloat(st, src, "Volume", 0.5f),
                        VolumeRandom = ReadFloat(st, src, "VolumeRandom", 0f),
                        Pitch = ReadFloat(st, src, "Pitch", 1f),
                        PitchRandom = ReadFloat(st, src, "PitchRandom", 0f),
                    };
                    e.Group = GroupFor(AccessTools.Field(st, "Type")?.GetValue(src)?.ToString() ?? "");
                    if (e.Clips.Length == 0) e = null;
                }
            }
            catch (Exception ex)
            {
                Game.WarnOnce(string.Format("UI sounds: couldn't read the game's {0} sound ({1}); using the game's call.", kind, ex.GetBaseException().Message));
                e = null;
            }
            Cache[kind] = e;
            return e;
        }
        static float ReadFloat(Type t, object o, string name, float fallback)
        {
            try { return AccessTools.Field(t, name)?.GetValue(o) is float f ? f : fallback; }
            catch { return fallback; }
        }
        /// <summary>The mixer group the game routes this type through: AudioManager keeps
        /// one object per group type with the AudioSource that carries it (read, never
        /// modified).</summary>
        static UnityEngine.Audio.AudioMixerGroup GroupFor(string type)
        {
            Type at = AccessTools.TypeByName("AudioManager");
            object am = at == null ? null : AccessTools.Field(at, "instance")?.GetValue(null);
            if (am == null) return null;
            foreach (string field in new[] { "Audio" + type, "AudioGlobal", "AudioDefault" })
            {
                GameObject g = AccessTools.Field(at, field)?.GetValue(am) as GameObject;
                AudioSource src = g != null ? g.GetComponent<AudioSource>() : null;
                if (src != null && src.outputAudioMixerGroup != null)
                    return src.outputAudioMixerGroup;
            }
            return AccessTools.Field(at, "SoundMasterGroup")?.GetValue(am) as UnityEngine.Audio.AudioMixerGroup;
        }
        /// <summary>Teardown path: destroys the pooled sources. The pool recreates lazily on
        /// the next Play.</summary>
        public static void Shutdown()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _hover = null;
        }
    }
}
