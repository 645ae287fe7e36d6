// Stand-in for the Unity engine's audio (no Unity here and no audio device): sources keep the state
// a real one would have and their time advances with the player loop.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    /// <summary>A clip of silence: only its length and identity matter here.</summary>
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        /// <summary>Makes a blank clip, the placeholder for missing art.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    /// <summary>
    /// Plays its clip on no device: time advances with the player loop while playing (scaled by
    /// pitch); a non-looping source stops at the clip's end, a looping one wraps.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> playing = new List<AudioSource>();

        private float volumeValue = 1f;
        private float timeValue;
        private bool isPlayingValue;

        public AudioClip clip;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float spread;
        public float dopplerLevel = 1f;
        public float reverbZoneMix = 1f;
        public bool bypassEffects;

        public float volume { get { return volumeValue; } set { volumeValue = Mathf.Clamp01(value); } }

        public float time
        {
            get { return timeValue; }
            set { timeValue = clip != null ? Mathf.Clamp(value, 0f, clip.length) : value; }
        }

        public bool isPlaying { get { return isPlayingValue; } }

        /// <summary>
        /// Plays from the current time (kept by Pause, 0 after Stop or the end); a disabled source
        /// or one on an inactive object does not play.
        /// </summary>
        public void Play()
        {
            if (clip == null || !isActiveAndEnabled)
                return;
            if (timeValue >= clip.length)
                timeValue = 0f;
            isPlayingValue = true;
            if (!playing.Contains(this))
                playing.Add(this);
        }

        public void Pause()
        {
            isPlayingValue = false;
            playing.Remove(this);
        }

        public void Stop()
        {
            Pause();
            timeValue = 0f;
        }

        /// <summary>Disabling the source or deactivating its object stops it.</summary>
        private void OnDisable() { Stop(); }

        /// <summary>Advances every playing source by one frame.</summary>
        internal static void Advance(float deltaTime)
        {
            foreach (AudioSource source in playing.ToArray())
            {
                if (source.destroyed || source.clip == null)
                {
                    playing.Remove(source);
                    continue;
                }
                float length = source.clip.length;
                source.timeValue += deltaTime * source.pitch;
                if (source.timeValue < length)
                    continue;
                if (source.loop && length > 0f)
                {
                    source.timeValue %= length;
                }
                else
                {
                    source.timeValue = 0f;
                    source.isPlayingValue = false;
                    playing.Remove(source);
                }
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
