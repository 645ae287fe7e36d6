/*
 * Component that asks the tracked SFXManager to play its clip or event once, at its own transform,
 * on the first Update; Reset clears the flag so it plays again.
 */
using UnityEngine;

namespace Shared.Audio
{
    public class SFXPlaySound : ResetteableComp
    {
        public AudioClip clip;

        public string fmodEventName = "";

        public float volume = 1.0f;

        private SFXManager manager;
        private bool soundPlayed = false;

        void Start()
        {
            manager = ObjectTracker.GetObject<SFXManager>();
        }

        void Update()
        {
            if (!soundPlayed)
            {
                manager.PlaySound(fmodEventName, clip, volume, transform);
                soundPlayed = true;
            }
        }

        public override void Reset()
        {
            soundPlayed = false;
        }
    }
}
