/*
 * Starts the named looped sound on this object once an SFXManager is registered, checking each
 * frame until then and disabling itself afterwards.
 */
using UnityEngine;

namespace Shared.Audio
{
    public class SFXLoopedSoundPlayer : MonoBehaviour
    {
        public string loopedSoundName = "";

        private void Start()
        {
        }

        private void Update()
        {
            SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
            if (sfxManager != null)
            {
                sfxManager.CreateLoopedSound(loopedSoundName, gameObject);
                enabled = false;
            }
        }
    }
}
