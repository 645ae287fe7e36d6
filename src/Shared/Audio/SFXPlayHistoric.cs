/*
 * Throttles repeated sound effects by keeping, for each audio clip, a newest-first list of up to
 * MaxTimesRecorded real-time timestamps. SoundPlayed records a play, and CanPlaySound counts how
 * many recorded plays fall inside a time window, so callers check before playing and record after.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Audio
{
    //Timestamp of the last times a sound was played.
    //This will be used to avoid playing the same sound too many times in a short period, for example an explosion on an area.
    public class SFXPlayHistoric
    {
        public const int MaxTimesRecorded = 5;
        private Dictionary<AudioClip, List<float>> soundsPlayedTime = new Dictionary<AudioClip, List<float>>();

        public SFXPlayHistoric()
        {
            Reset();
        }

        public void Reset()
        {
            soundsPlayedTime.Clear();
        }

        public void SoundPlayed(AudioClip sound)
        {
            if (sound == null)
            {
                return;
            }

            if (!soundsPlayedTime.ContainsKey(sound))
            {
                soundsPlayedTime.Add(sound, new List<float>(MaxTimesRecorded));
            }

            List<float> timeList = soundsPlayedTime[sound];
            float currentTime = Time.realtimeSinceStartup;

            // When the list is full, the oldest entry at the end is dropped before the new time
            // goes in at the front, so the list never grows past MaxTimesRecorded.
            if (timeList.Count == MaxTimesRecorded)
            {
                timeList.RemoveAt(timeList.Count - 1);
            }

            timeList.Insert(0, currentTime);
        }

        public bool CanPlaySound(AudioClip sound, int maxSounds, float timeToCheck)
        {
            // A null clip, or one never recorded, always passes.
            if (sound == null || !soundsPlayedTime.ContainsKey(sound))
            {
                return true;
            }

            List<float> timeList = soundsPlayedTime[sound];
            float currentTime = Time.realtimeSinceStartup;
            int timesPlayed = 0;

            for (int i = 0; i < timeList.Count; i++)
            {
                if ((currentTime - timeList[i]) <= timeToCheck)
                {
                    timesPlayed++;
                }
            }

            // At most five times are counted, so a maxSounds of six or more always passes.
            // Example: plays at 1.5 and 2.0, checked at 2.2 with a window of 1.0, count two, so
            // maxSounds 3 allows the play.
            return timesPlayed < maxSounds;
        }
    }
}
