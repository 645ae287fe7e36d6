/*
 * Plays one-shot sound effects from a fixed pool of child objects and manages looped sounds
 * attached to other objects. Start builds poolSize inactive children, each with an AudioSource and
 * an SFXItem; PlaySound moves the last free item to the active list, and the item returns itself
 * through MarkAsInactive when done. Every one-shot passes a per-clip limit kept by historic,
 * allowing a set number of plays within a time window. Named effects go through TriggerSFXEvent,
 * which takes clip, pitch and 3D settings from an SFXEvent, while looped sounds are created,
 * paused, resumed and destroyed through their own lists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Shared.Audio
{
    public class SFXManager : MonoBehaviour
    {
        /// <summary>
        /// Read only in Start; changing it later does not resize the pool.
        /// </summary>
        public int poolSize = 20;
        /// <summary>
        /// Master effect volume, multiplied into each one-shot's volume and into each looped
        /// sound's volume at creation.
        /// </summary>
        public float volume = 1f;
        /// <summary>
        /// Default limit: at most this many plays of one clip within defaultTimeForMaxSounds
        /// seconds.
        /// </summary>
        public int defaultMaxSoundsInTime = 2;
        public float defaultTimeForMaxSounds = 0.25f;

        /// <summary>
        /// Overrides the default limit for one clip; the first entry matching the clip is used.
        /// </summary>
        [System.Serializable]
        public class SoundTimeRestrictions
        {
            public AudioClip sound;
            public float time = 0.25f;
            public int maxInstances = 2;
        }

        public SoundTimeRestrictions[] customRestrictions;
        public List<SFXEvent> sfxEvents = new List<SFXEvent>();
        public List<SFXLoopedSoundInfo> loopedSounds = new List<SFXLoopedSoundInfo>();

        private List<SFXItem> inactiveItems;
        private List<SFXItem> activeItems;

        /// <summary>
        /// Records each successful play so CanPlaySound can count recent plays of a clip.
        /// </summary>
        private SFXPlayHistoric historic = new SFXPlayHistoric();

        private List<SFXLoopedSound> loopedSfx = new List<SFXLoopedSound>(32);
        /// <summary>
        /// Looped sounds paused by PauseLoopedSounds, waiting for ResumeLoopedSounds.
        /// </summary>
        private List<SFXLoopedSound> pausedLoopedSfx = new List<SFXLoopedSound>(32);

        /// <summary>
        /// Multiplier applied on top of every active item's play pitch.
        /// </summary>
        private float pitchFactor = 1f;

        public float PitchFactor
        {
            get { return pitchFactor; }
            set { SetPitchFactor(value); }
        }

        /// <summary>
        /// Registering here lets ObjectTracker.GetObject find this manager, as SFXLoopedSoundPlayer
        /// does.
        /// </summary>
        protected virtual void Awake()
        {
            ObjectTracker.RegisterObject(this);
        }

        protected virtual void OnDestroy()
        {
            ObjectTracker.UnregisterObject(this);
        }

        /// <summary>
        /// Until this runs the pool lists are null and PlaySound returns null.
        /// </summary>
        protected virtual void Start()
        {
            var userInfo = BaseGameSetupInfo.BaseInst.userInfo;
            // Expects user options to exist; the saved SFX volume replaces the inspector value.
            volume = userInfo.optionsInfo.SFXVolume;

            inactiveItems = new List<SFXItem>(poolSize);
            activeItems = new List<SFXItem>(poolSize);
            for (int i = 0; i < poolSize; i++)
            {
                var childObject = new GameObject("sfxAudio" + i);
                childObject.transform.parent = transform;
                var audioSource = childObject.AddComponent<AudioSource>();
                audioSource.clip = null;
                audioSource.playOnAwake = false;
                // Pool defaults; TriggerSFXEvent overwrites the 3D settings per event, and a
                // source keeps whatever it last received.
                audioSource.volume = 1f;
                audioSource.minDistance = 50f;
                audioSource.maxDistance = 250f;
                audioSource.rolloffMode = AudioRolloffMode.Linear;
                audioSource.dopplerLevel = 0f;
                // The AudioSource is added before SFXItem so the item's GetComponent finds it.
                var sfxItem = childObject.AddComponent<SFXItem>();
                sfxItem.Manager = this;
                inactiveItems.Add(sfxItem);
                // Deactivated last so the item neither updates nor runs its Start until first
                // played.
                childObject.SetActive(false);
            }

            pausedLoopedSfx.Clear();
        }

        /// <summary>
        /// Returns null when the pool is missing or exhausted, the clip is null, or the clip has
        /// hit its rate limit; nothing is recorded in those cases.
        /// </summary>
        public SFXItem PlaySound(string eventName, AudioClip clip, AudioMixerGroup outputGroup, float volume, float pitch, float reverbZoneMix, Vector3 pos, Quaternion rot, GameObject associatedObj, bool needFMODParam)
        {
            if (inactiveItems == null || inactiveItems.Count == 0)
            {
                return null;
            }

            if (clip == null)
            {
                return null;
            }

            if (!CanPlaySound(clip))
            {
                return null;
            }

            // Taking the last free item avoids shifting the list.
            int freePos = inactiveItems.Count - 1;
            var freeSound = inactiveItems[freePos];
            inactiveItems.RemoveAt(freePos);
            activeItems.Add(freeSound);
            // Volume 0.8 with master 0.5 plays at 0.4; 1.5 with master 1 clamps to 1.
            float adjustedVol = Mathf.Clamp01(volume * this.volume);
            freeSound.PlaySound(eventName, clip, outputGroup, adjustedVol, pitch, reverbZoneMix, pos, rot, associatedObj, needFMODParam);
            // Must follow PlaySound, which sets the raw pitch that the factor then scales.
            freeSound.SetPitchFactor(pitchFactor);
            historic.SoundPlayed(clip);

            return freeSound;
        }

        /// <summary>
        /// The overloads fill defaults: pitch 1, reverb mix 1, no mixer group so the item's own
        /// applies, no associated object, and identity rotation where none is given.
        /// </summary>
        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, float pitch, float reverbZoneMix, Vector3 pos, Quaternion rot, GameObject associatedObj)
        {
            return PlaySound(eventName, clip, null, volume, pitch, reverbZoneMix, pos, rot, associatedObj, false);
        }
        
        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, float pitch, float reverbZoneMix, Transform trans)
        {
            return PlaySound(eventName, clip, null, volume, pitch, reverbZoneMix, trans.position, trans.rotation, null, false);
        }

        public SFXItem PlaySound(string eventName, AudioClip clip, AudioMixerGroup outputGroup, float volume, float pitch, float reverbZoneMix, Transform trans)
        {
            return PlaySound(eventName, clip, outputGroup, volume, pitch, reverbZoneMix, trans.position, trans.rotation, null, false);
        }
        
        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, float pitch, float reverbZoneMix, Vector3 pos, Quaternion rot)
        {
            return PlaySound(eventName, clip, null, volume, pitch, reverbZoneMix, pos, rot, null, false);
        }
        
        public SFXItem PlaySound(string eventName, AudioClip clip, AudioMixerGroup outputGroup, float volume, float pitch, float reverbZoneMix, Vector3 pos, Quaternion rot)
        {
            return PlaySound(eventName, clip, outputGroup, volume, pitch, reverbZoneMix, pos, rot, null, false);
        }

        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, float pitch, Vector3 pos, Quaternion rot)
        {
            return PlaySound(eventName, clip, null, volume, pitch, 1f, pos, rot, null, false);
        }

        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, Vector3 pos, Quaternion rot)
        {
            return PlaySound(eventName, clip, null, volume, 1f, 1f, pos, rot, null, false);
        }

        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, Transform trans)
        {
            return PlaySound(eventName, clip, null, volume, 1f, 1f, trans.position, trans.rotation, null, false);
        }

        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, Vector3 pos)
        {
            return PlaySound(eventName, clip, null, volume, 1f, 1f, pos, Quaternion.identity, null, false);
        }

        public SFXItem PlaySound(string eventName, AudioClip clip, float volume, Vector3 pos, GameObject associatedObj)
        {
            return PlaySound(eventName, clip, null, volume, 1, 1, pos, Quaternion.identity, associatedObj, false);
        }

        /// <summary>
        /// Called from SFXItem.FinishSound to return the item to the free list.
        /// </summary>
        public void MarkAsInactive(SFXItem item)
        {
            activeItems.Remove(item);
            inactiveItems.Add(item);
        }

        /// <summary>
        /// An equal factor does nothing; only active items change now, while inactive ones take the
        /// factor at their next PlaySound.
        /// </summary>
        public void SetPitchFactor(float factor)
        {
            if (pitchFactor != factor)
            {
                pitchFactor = factor;
                for (int i = 0; i < activeItems.Count; i++)
                {
                    activeItems[i].SetPitchFactor(pitchFactor);
                }
            }
        }

        public SFXItem TriggerSFXEvent(string name, Vector3 position)
        {
            return TriggerSFXEvent(name, position, Quaternion.identity, null);
        }

        public SFXItem TriggerSFXEvent(string name, Vector3 position, GameObject associatedObject)
        {
            return TriggerSFXEvent(name, position, Quaternion.identity, associatedObject);
        }

        public SFXItem TriggerSFXEvent(string name, Transform trans)
        {
            return TriggerSFXEvent(name, trans.position, trans.rotation, null);
        }

        public SFXItem TriggerSFXEvent(string name, Transform trans, GameObject associatedObject)
        {
            return TriggerSFXEvent(name, trans.position, trans.rotation, associatedObject);
        }

        /// <summary>
        /// A null or empty name returns null quietly, an unknown name logs a warning, and an event
        /// with no clip plays nothing.
        /// </summary>
        public SFXItem TriggerSFXEvent(string name, Vector3 position, Quaternion rotation, GameObject associatedObject)
        {
            SFXItem newSound = null;
            if (name == null || name.Length == 0)
            {
                return newSound;
            }

            var sfxEvent = FindSFXEvent(name);
            if (sfxEvent != null)
            {
                AudioClip clip;
                AudioMixerGroup mixerGroup;
                float volume;
                float pitch;
                float reverbZoneMix;
                sfxEvent.GetPlayInfo(out clip, out mixerGroup, out volume, out pitch, out reverbZoneMix);
                if (clip != null)
                {
                    // The event's fmodEventPath goes in as the item's event name, and
                    // needFMODParam is passed as false.
                    newSound = PlaySound(sfxEvent.fmodEventPath, 
                                         clip, 
                                         mixerGroup, 
                                         volume, 
                                         pitch, 
                                         reverbZoneMix, 
                                         position, rotation, 
                                         associatedObject, 
                                         false);
                    if (newSound != null)
                    {
                        // Applied after playback begins, replacing the pool defaults on this
                        // source.
                        sfxEvent.Configure3DSound(newSound.Source);
                    }
                }
            }
            else
            {
                Logger.LogWarning(LogChannels.Sound, "Unable to find an SFX event with name [" + name + "]. Review the name and the SFX Manager");
            }

            return newSound;
        }

        /// <summary>
        /// Linear search; null entries are skipped, and with duplicate names the first wins.
        /// </summary>
        private SFXEvent FindSFXEvent(string name)
        {
            SFXEvent foundEvent = null;
            for (int i = 0; (foundEvent == null) && (i < sfxEvents.Count); i++)
            {
                if (sfxEvents[i] != null &&
                    sfxEvents[i].name == name)
                {
                    foundEvent = sfxEvents[i];
                }
            }

            return foundEvent;
        }

        /// <summary>
        /// Returns null with a warning for unknown names; otherwise the sound starts at once and is
        /// tracked for lookup and pausing.
        /// </summary>
        public SFXLoopedSound CreateLoopedSound(string name, GameObject obj)
        {
            SFXLoopedSound sfx = null;
            SFXLoopedSoundInfo info = FindLoopedSoundInfo(name);
            if (info != null)
            {
                sfx = new SFXLoopedSound();
                sfx.StartLoopedSound(this, info, obj);
                loopedSfx.Add(sfx);
            }
            else
            {
                Logger.LogWarning(LogChannels.Sound, "Unable to find an SFX Looped Sound Info with name [" + name + "]. Review the name and the SFX Manager");
            }

            return sfx;
        }

        /// <summary>
        /// Returns the first tracked sound whose source lives on obj, or null.
        /// </summary>
        public SFXLoopedSound FindAttachedLoopedSound(GameObject obj)
        {
            SFXLoopedSound foundSound = null;
            for (int i = 0; (foundSound == null) && (i < loopedSfx.Count); i++)
            {
                if (loopedSfx[i].AttachedObj == obj)
                {
                    foundSound = loopedSfx[i];
                }
            }

            return foundSound;
        }

        /// <summary>
        /// Removes the sound from tracking, and from the paused list, before destroying its source.
        /// </summary>
        public void DestroySFXLoopedSound(SFXLoopedSound sound)
        {
            loopedSfx.Remove(sound);
            pausedLoopedSfx.Remove(sound);
            sound.DestroyLoopedSound();
        }

        private SFXLoopedSoundInfo FindLoopedSoundInfo(string name)
        {
            SFXLoopedSoundInfo foundInfo = null;
            for (int i = 0; (foundInfo == null) && (i < loopedSounds.Count); i++)
            {
                if (loopedSounds[i] != null &&
                    loopedSounds[i].name == name)
                {
                    foundInfo = loopedSounds[i];
                }
            }

            return foundInfo;
        }

        /// <summary>
        /// Only playing sounds marked pauseWithGame are paused; a paused sound reports not playing,
        /// so a second call adds no duplicates.
        /// </summary>
        public void PauseLoopedSounds()
        {
            for (int i = 0; i < loopedSfx.Count; ++i)
            {
                var loopedSound = loopedSfx[i];
                if (loopedSound.IsPlaying && loopedSound.Info.pauseWithGame)
                {
                    pausedLoopedSfx.Add(loopedSound);
                    loopedSound.Source.Pause();
                }
            }
        }

        public void ResumeLoopedSounds()
        {
            while (pausedLoopedSfx.Count > 0)
            {
                // Taking from the end means each removal never shifts the list.
                int index = pausedLoopedSfx.Count - 1;
                var loopedSound = pausedLoopedSfx[index];
                // Play skips a source destroyed with its object while paused.
                loopedSound.Play();
                pausedLoopedSfx.RemoveAt(index);
            }
        }

        private bool CanPlaySound(AudioClip sound)
        {
            int maxSounds;
            float time;
            GetTimeRestrictionParams(sound, out maxSounds, out time);
            return historic.CanPlaySound(sound, maxSounds, time);
        }

        /// <summary>
        /// Falls back to the defaults when no custom restriction names this clip.
        /// </summary>
        private void GetTimeRestrictionParams(AudioClip sound, out int maxSounds, out float time)
        {
            maxSounds = defaultMaxSoundsInTime;
            time = defaultTimeForMaxSounds;
            if (customRestrictions != null)
            {
                for (int i = 0; i < customRestrictions.Length; ++i)
                {
                    if (customRestrictions[i].sound == sound)
                    {
                        maxSounds = customRestrictions[i].maxInstances;
                        time = customRestrictions[i].time;
                        return;
                    }
                }
            }
        }
    }
}
