using System;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>A garbled echo voice, made in code and played in 3D at a point in the level.</summary>
    internal static class ThirdWaveFx
    {
        private static AudioClip _garble;

        private static AudioClip Garble()
        {
            if (_garble != null) return _garble;
            try
            {
                int rate = 22050;
                int n = 44100;   // two seconds
                var data = new float[n];
                var rng = new System.Random(1234);
                float low = 0f, smooth = 0f;
                float ph = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)rate;
                    // A carrier that keeps switching "on"/"off" fast — the muzzling feel.
                    float gate = Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 2f * 4.3f + Mathf.Sin(t * 1.7f) * 2f));
                    // Vowel-ish formant wobble — the "voice" part.
                    float f = 140f + 40f * Mathf.Sin(t * 2.3f) + 25f * Mathf.Sin(t * 7.1f);
                    ph += f / rate;
                    float voice = (ph % 1f) * 2f - 1f;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    low += ((voice * 0.6f + noise * 0.4f) - low) * 0.08f;       // lowpass
                    smooth += (low - smooth) * 0.15f;
                    float env = Mathf.Clamp01(t * 8f) * Mathf.Clamp01(((float)n / rate - t) * 8f);   // fade in/out — no pop
                    data[i] = smooth * gate * env * 1.8f;
                }
                _garble = AudioClip.Create("RepoRPG Echo", n, 1, rate, false);
                _garble.SetData(data, 0);
                _garble.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception ex) { Game.WarnOnce("Echo sound unavailable: " + ex.GetBaseException().Message); _garble = null; }
            return _garble;
        }

        private static readonly AudioSource[] Voices = new AudioSource[3];   // up to three echoes at once
        private static readonly float[] VoiceEnd = new float[3];
        private static int _nextVoice;

        /// <summary>Plays the garbled reply at <paramref name="pos"/>, looping, for
        /// <paramref name="seconds"/>. Up to three voices at once; the next one cuts the oldest.</summary>
        public static void PlayGarble(Vector3 pos, float seconds)
        {
            AudioClip clip = Garble();
            if (clip == null) return;
            int v = (_nextVoice++) % Voices.Length;
            AudioSource src = Voices[v];
            if (src == null)
            {
                GameObject go = new GameObject("RepoRPG Echo Voice") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;                       // 3D — from the given point
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f; src.maxDistance = 22f;
                src.loop = true;
                src.volume = 0.55f;
                src.dopplerLevel = 0f;
                Voices[v] = src;
            }
            src.transform.position = pos;
            src.clip = clip;
            src.pitch = 0.9f + UnityEngine.Random.value * 0.2f;  // not the same note every time
            src.Play();
            VoiceEnd[v] = Time.time + Mathf.Clamp(seconds, 0.5f, 20f);
        }

        /// <summary>Stops echoes whose time is up.</summary>
        public static void TickSound()
        {
            for (int v = 0; v < Voices.Length; v++)
                if (Voices[v] != null && Voices[v].isPlaying && Time.time >= VoiceEnd[v])
                    Voices[v].Stop();
        }

        public static void Clear()
        {
            foreach (AudioSource s in Voices) if (s != null) s.Stop();
        }
    }
}
