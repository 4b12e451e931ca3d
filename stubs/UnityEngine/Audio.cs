// Stand-in for UnityEngine's audio types (the engine is not available here): sources record what they play, clips hold samples; no sound output.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }

    /// <summary>
    /// This stub keeps the written samples but has no GetData, unlike Unity's AudioClip, so they
    /// cannot be read back.
    /// </summary>
    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        /// Interleaved samples written from `offsetSamples` (per channel frame); what does not fit is dropped.
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) return false;
            float[] src = data;
            int at = offsetSamples * channels, n = Math.Min(src.Length, this.data.Length - at);
            if (at < 0 || n < 0) return false;
            Array.Copy(src, 0, this.data, at, n);
            return true;
        }
        internal override void AfterCopy() => data = (float[])data.Clone();
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float startedAt, oneShotUntil = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// Playing until stopped, or until a non-looping clip has run its length at this pitch.
        public bool isPlaying
        {
            get
            {
                if (Time.time < oneShotUntil) return true;
                if (!playing || clip == null) return false;
                return loop || Time.time - startedAt < clip.length / Math.Max(Math.Abs(pitch), 1e-3f);
            }
        }
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() { playing = false; oneShotUntil = float.NegativeInfinity; }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            oneShotUntil = Math.Max(oneShotUntil, Time.time + clip.length / Math.Max(Math.Abs(pitch), 1e-3f));
        }
        // Unity starts a source with playOnAwake when it becomes active.
        internal void Awakened() { if (playOnAwake && clip != null && enabled) Play(); }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
