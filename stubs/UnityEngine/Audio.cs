// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioListener) and UnityEngine.Audio's mixer (Unity engine).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    // A clip holds its samples; nothing is sent to a sound device.
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    // Playing lasts the clip's length (scaled by pitch) in game time, or until Stop when looping.
    public sealed class AudioSource : Behaviour
    {
        private float _started = -1f;
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => _started >= 0f && clip != null && (loop || Time.time - _started < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public void Play() => _started = Time.time;
        public void Stop() => _started = -1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> _params = new System.Collections.Generic.Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Any name is accepted and SetFloat always returns true, unlike Unity, which returns false
        /// for a parameter the mixer does not expose; GetFloat here also gives false for any name
        /// never set, where Unity reads an exposed parameter's current value.
        /// </summary>
        public bool SetFloat(string name, float value) { _params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _params.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
