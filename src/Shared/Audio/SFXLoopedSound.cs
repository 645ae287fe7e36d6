/*
 * Owns one looping AudioSource added to a game object for a looped sound. StartLoopedSound must
 * run first: it adds the source, configures it from the SFXLoopedSoundInfo and starts it, and the
 * other methods do nothing once the source is gone. SFXManager creates and tracks these and
 * removes the component through DestroyLoopedSound.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Shared.Audio
{
    public class SFXLoopedSound
    {
        private AudioSource audioSource;
        private SFXLoopedSoundInfo info;
        private SFXManager manager;

        public AudioSource Source
        {
            get { return audioSource; }
        }

        /// <summary>
        /// The object the source was added to; SFXManager matches on this to find a sound by
        /// object.
        /// </summary>
        public GameObject AttachedObj
        {
            get { return audioSource != null ? audioSource.gameObject : null; }
        }

        public SFXLoopedSoundInfo Info
        {
            get
            {
                return info;
            }
        }

        public SFXManager Manager
        {
            get { return manager; }
        }

        public bool IsPlaying
        {
            get { return audioSource != null && audioSource.isPlaying; }
        }

        /// <summary>
        /// Each call adds another AudioSource, so obj may end up holding several.
        /// </summary>
        public void StartLoopedSound(SFXManager manager, SFXLoopedSoundInfo info, GameObject obj)
        {
            audioSource = obj.AddComponent<AudioSource>();
            this.info = info;
            this.manager = manager;
            PrepareAudioSource();
            Play();
        }

        public void DestroyLoopedSound()
        {
            if (audioSource != null)
            {
                audioSource.Stop();
                Object.Destroy(audioSource);
                audioSource = null;
            }
        }

        public void Play()
        {
            if (audioSource != null)
            {
                audioSource.Play();
            }
        }
        
        public void Pause()
        {
            if (audioSource != null)
            {
                audioSource.Pause();
            }
        }
        
        public void Stop()
        {
            if (audioSource != null)
            {
                audioSource.Stop();
            }
        }

        private void PrepareAudioSource()
        {
            AudioClip clip;
            AudioMixerGroup mixerGroup;
            float volume;
            float pitch;
            float reverbZoneMix;
            info.GetPlayInfo(out clip, out mixerGroup, out volume, out pitch, out reverbZoneMix);

            audioSource.clip = clip;
            audioSource.outputAudioMixerGroup = mixerGroup;
            // The manager's volume is read only here, so changing it later leaves this source as
            // it is.
            audioSource.volume = Mathf.Clamp01(manager.volume * volume);
            audioSource.pitch = pitch;
            audioSource.reverbZoneMix = reverbZoneMix;
            audioSource.loop = true;
            info.Configure3DSound(audioSource);
            if (info.randomStartPosition)
            {
                // The start is a fraction of the clip length; min 0.2, max 0.6 and a draw of 0.5
                // give 0.4, which on a 10 s clip starts at 4 s.
                float timeFactor = Mathf.Lerp(info.minRandomStartPos, info.maxRandomStartPos, Random.value);
                audioSource.time = timeFactor * clip.length;
            }
        }
    }
}
