/*
 * Adds to an event's settings a random start range, as fractions of clip length, and whether game
 * pauses pause it.
 */
using UnityEngine;

namespace Shared.Audio
{
    [System.Serializable]
    public class SFXLoopedSoundInfo : SFXEvent
    {
        public bool randomStartPosition;
        [Range(0f,1f)]
        public float minRandomStartPos;
        [Range(0f,1f)]
        public float maxRandomStartPos = 1f;
        public bool pauseWithGame = true;
    }
}
