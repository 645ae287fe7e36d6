/*
 * Describes one named sound effect: its candidate clips, volume, pitch and 3D settings.
 * GetPlayInfo picks the clip and pitch for a single play, and Configure3DSound copies the spatial
 * settings onto a source. SFXManager calls both when triggering an event, and looped sounds reuse
 * them through the SFXLoopedSoundInfo subclass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Shared.Audio
{
    [System.Serializable]
    public class SFXEvent
    {
        /// <summary>
        /// Key matched exactly by SFXManager's lookups.
        /// </summary>
        public string name = "";
        public string fmodEventPath = "";
        public List<AudioClip> sounds = new List<AudioClip>();
        [Range(0f, 1f)]
        public float soundVol = 1f;
        public AudioMixerGroup outputMixerGroup;
        [Range(0f, 1.1f)]
        public float soundReverbZoneMix = 1f;
        [Range (0f, 5f)]
        public float minPitch = 0.75f;
        [Range(0f, 5f)]
        public float maxPitch = 1.25f;
        [Range(0f, 5f)]
        public float pitch = 1f;
        public bool randomPitch = false;
        [Range (0f, 1f)]
        public float spatialBlend = 1.0f;
        [Range(0f, 5f)]
        public float dopplerLevel = 0f;
        [Range(0f, 360f)]
        public float spread = 0f;
        public AudioRolloffMode volumeRollOff = AudioRolloffMode.Linear;
        public float minDistance = 1f;
        public float maxDistance = 50f;
        public bool needFMODParam = false;

        /// <summary>
        /// With no sounds the clip comes out null, and TriggerSFXEvent then plays nothing.
        /// </summary>
        virtual internal void GetPlayInfo(out AudioClip clip, out AudioMixerGroup mixerGroup, out float volume, out float pitch, out float reverbZoneMix)
        {
            if (sounds.Count == 1)
            {
                clip = sounds[0];
            }
            else if (sounds.Count == 0)
            {
                clip = null;
            }
            else
            {
                // Random.value can reach 1, so the rounded index can equal Count and the modulo
                // wraps it to 0; with 3 clips, 0.9 gives 2.7, rounded to 3, giving index 0.
                int randomPos = Mathf.RoundToInt(Random.value * sounds.Count) % sounds.Count;
                clip = sounds[randomPos];
            }

            mixerGroup = outputMixerGroup;
            reverbZoneMix = soundReverbZoneMix;
            volume = soundVol;

            // When randomPitch is set, the draw between minPitch and maxPitch ignores the fixed
            // pitch field.
            if (randomPitch)
            {
                pitch = Random.Range(minPitch, maxPitch);
            }
            else
            {
                pitch = this.pitch;
            }
        }

        virtual internal void Configure3DSound(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            source.dopplerLevel = dopplerLevel;
            source.spread = spread;
            source.rolloffMode = volumeRollOff;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.spatialBlend = spatialBlend;
        }
    }
}
