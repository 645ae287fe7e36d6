/*
 * Wraps one pooled AudioSource for a single one-shot sound. SFXManager activates it through
 * PlaySound, and while active its Update watches for the clip ending or the associated object
 * going inactive, following that object's position meanwhile. FinishSound then runs the callback,
 * deactivates the object and hands the item back to its manager's free list.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Shared.Audio
{   
    public class SFXItem : MonoBehaviour
    {
        private AudioSource audioSource;
        private AudioMixerGroup outputMixerGroup;
        /// <summary>
        /// Pitch given at play time; SetPitchFactor scales from this value so repeated factors do
        /// not compound.
        /// </summary>
        private float defaultPitch = 1f;
        private float reverbZoneMix = 1f;

        private SFXManager manager;
        private GameObject associatedObj;

        public AudioSource Source
        {
            get { return audioSource; }
        }

        /// <summary>
        /// Only used when PlaySound receives no group.
        /// </summary>
        public AudioMixerGroup OutputMixerGroup
        {
            get { return outputMixerGroup; }
            set { outputMixerGroup = value; }
        }

        public float ReverbZoneMix
        {
            get { return reverbZoneMix; }
            set
            {
                reverbZoneMix = value;
                if (audioSource != null)
                {
                    audioSource.reverbZoneMix = reverbZoneMix;
                }
            }
        }

        public SFXManager Manager
        {
            get { return manager; }
            set { manager = value; }
        }

        /// <summary>
        /// Invoked once with this item when it finishes and then cleared, so each play needs it set
        /// again.
        /// </summary>
        public SFXItemDelegate SoundFinishedCallback { get; set; }

        /// <summary>
        /// Pooled items start inactive, so this runs only after the first PlaySound; that call
        /// therefore fetches the source itself.
        /// </summary>
        private void Start()
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }
        }

        /// <summary>
        /// Runs only while the object is active, that is between PlaySound and FinishSound.
        /// </summary>
        private void Update()
        {
            if (!audioSource.isPlaying)
            {
                FinishSound();
            }
            else if (associatedObj != null)
            {
                // A destroyed Unity object compares equal to null, so its sound stops following it
                // and simply plays out.
                if (!associatedObj.activeInHierarchy)
                {
                    FinishSound();
                }
                else
                {
                    transform.position = associatedObj.transform.position;
                }
            }
        }

        /// <summary>
        /// manager must be set, as SFXManager does when building the pool; the callback is cleared
        /// before the item goes back for reuse.
        /// </summary>
        public void FinishSound()
        {
            if (SoundFinishedCallback != null)
            {
                SoundFinishedCallback(this);
                SoundFinishedCallback = null;
            }

            gameObject.SetActive(false);
            manager.MarkAsInactive(this);
            associatedObj = null;
        }

        /// <summary>
        /// Shorter overloads fill in pitch 1, reverb mix 1, no mixer group, no associated object
        /// and, where none is given, identity rotation.
        /// </summary>
        public void PlaySound(string eventName, AudioClip clip, float volume, Transform trans)
        {
            PlaySound(eventName, clip, null, volume, 1f, 1f, trans.position, trans.rotation, null, false);
        }

        public void PlaySound(string eventName, AudioClip clip, float volume, Vector3 pos)
        {
            PlaySound(eventName, clip, null, volume, 1f, 1f, pos, Quaternion.identity, null, false);
        }

        public void PlaySound(string eventName, AudioClip clip, float volume, Vector3 pos, Quaternion rot)
        {
            PlaySound(eventName, clip, null, volume, 1f, 1f, pos, rot, null, false);
        }

        public void PlaySound(string eventName, AudioClip clip, float volume, float pitch, Vector3 pos, Quaternion rot)
        {
            PlaySound(eventName, clip, null, volume, pitch, 1f, pos, rot, null, false);
        }

        public void PlaySound(string eventName, AudioClip clip, float volume, float pitch, Vector3 pos, Quaternion rot, GameObject associatedObj)
        {
            PlaySound(eventName, clip, null, volume, pitch, 1f, pos, rot, associatedObj, false);
        }

        public void PlaySound(string eventName, AudioClip clip, float volume, float pitch, float reverbSoundMix, Vector3 pos, Quaternion rot, GameObject associatedObj)
        {
            PlaySound(eventName, clip, null, volume, pitch, reverbSoundMix, pos, rot, associatedObj, false);
        }

        public void PlaySound(string eventName, AudioClip clip, AudioMixerGroup outputGroup, float volume, float pitch, float reverbSoundMix, Vector3 pos, Quaternion rot, GameObject associatedObj, bool needFMODParams)
        {
            // Activating first lets Update start checking; the clip never loops, which is how
            // Update sees the end.
            gameObject.SetActive(true);
            this.associatedObj = associatedObj;
            transform.position = pos;
            transform.rotation = rot;
            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            defaultPitch = pitch;
            this.reverbZoneMix = reverbSoundMix;
            audioSource.clip = clip;
            // No group given (as from the shorter overloads) keeps the item's own OutputMixerGroup.
            audioSource.outputAudioMixerGroup = outputGroup != null ? outputGroup : outputMixerGroup;
            audioSource.volume = volume;
            audioSource.loop = false;
            audioSource.pitch = pitch;
            audioSource.reverbZoneMix = this.reverbZoneMix;
            audioSource.Play();
        }

        /// <summary>
        /// A play pitch of 1.2 with factor 0.5 gives 0.6, and a later factor of 1 restores 1.2.
        /// </summary>
        public void SetPitchFactor(float pitchFactor)
        {
            audioSource.pitch = defaultPitch * pitchFactor;
        }
    }
}
