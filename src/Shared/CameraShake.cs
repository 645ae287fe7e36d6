/*
 * Combines named shake channels into one camera offset each frame. Callers define channels and add
 * timed shake events to them. DoUpdate advances a shared timer, asks every channel for its
 * intensity at that time, mixes the intensities by mixType and clamps the result to 1. It then
 * turns that value into a random direction in the plane of the object's up and right axes. The
 * offset is only exposed through Offset, and this class does not move the transform; Reset
 * silences every channel and blocks new events for a short window.
 */
using System.Collections.Generic;
using UnityEngine;
using Shared.Inputs;

namespace Shared
{
    namespace Cameras
    {
        public class CameraShake : MonoBehaviour
        {
            /// <summary>
            /// Caps DefineChannel; once this many channels exist, new channels get id -1 and events
            /// sent to them are rejected with a warning.
            /// </summary>
            public int maxNumChannels = 8;
            /// <summary>
            /// Seconds the random shake direction is kept before a new one is drawn.
            /// </summary>
            public float periodToChangeOffset = 0.05f;
            public float maxOffsetSize = 0.25f;
            public float timeToAvoidShakesAfterReset = 0.25f;

            private List<CameraShakeChannel> channels = new List<CameraShakeChannel>();
            private bool initialized;
            public bool Initialized { get { return initialized; } }

            private Vector3 offset = new Vector3(0,0,0);
            public Vector3 Offset { get { return offset; }}

            /// <summary>
            /// Seconds accumulated from DoUpdate; channels receive this value, so every event start
            /// and end is measured on this clock.
            /// </summary>
            private float timer;
            

            private System.Random random;           
            private float lastNewNoiseDirTime = -1000.0f;
            private float noiseAngle;

            /// <summary>
            /// Starting at -1 leaves the start unblocked with the default window: at timer 0, the
            /// test 0 &lt; -1 + 0.25 is false.
            /// </summary>
            private float lastResetTime = -1;

            void Start()
            {
                Init(false);
            }

            void Update()
            {
                float dt = Time.deltaTime;
                DoUpdate(dt);
            }

            public void Init()
            {
                Init(false);
            }

            public const string ExternalShakesChannelName = "External Shakes";

            public void Init(bool force)
            {
                if (initialized)
                {
                    return;
                }

                timer = 0.0f;
                // Seeded from the object's name, so the sequence of shake directions depends on
                // that name.
                random = new System.Random(name.GetHashCode());

                // Defined first, so the external channel gets id 0.
                DefineChannel(ExternalShakesChannelName);  

                initialized = true;
            }

            public void Reset()
            {
                lastResetTime = timer;
                for (int i = 0; i < channels.Count; i++)
                {
                    channels[i].Reset();
                }
            }

            public void DoUpdate(float dt)
            {
                if (!initialized)
                {
                    return;
                }

                timer += dt;

                float finalIntensity = 0;
                for (int i = 0; i < channels.Count; i++)
                {
                    // Each channel also stores timer here, which its AddCamShake later uses as the
                    // start of a new event.
                    float cIntensity = channels[i].Update(timer);
                    // With 0.6 and 0.7 from two channels, Max gives 0.7 and Add gives 1.3, which
                    // the clamp below cuts to 1.
                    switch (mixType)
                    {
                        case ShakeMixType.Max:
                            finalIntensity = Mathf.Max(finalIntensity, cIntensity);
                            break;

                        case ShakeMixType.Add:
                            finalIntensity += cIntensity;
                            break;
                    }
                }

                finalIntensity = Mathf.Min(finalIntensity, 1.0f);

                offset = CalculateShakeOffset(finalIntensity);
            }

            private Vector3 CalculateShakeOffset(float intensity)
            {
                if (intensity > 0)
                {
                    // A new angle is drawn at most once per periodToChangeOffset seconds, so the
                    // direction holds steady between draws instead of changing every frame.
                    if (timer - lastNewNoiseDirTime > periodToChangeOffset)
                    {
                        noiseAngle = (float)random.NextDouble()*2*Mathf.PI;                        
                        lastNewNoiseDirTime = timer;
                    }                    

                    float cA = Mathf.Sin(noiseAngle);
                    float cB = Mathf.Cos(noiseAngle);

                    Vector3 noiseDir = cA*transform.up + cB*transform.right;

                    // Sin and cos of one angle give a unit-length mix when up and right are unit
                    // length and perpendicular, so the length is intensity times maxOffsetSize,
                    // e.g. 0.5 × 0.25 = 0.125.
                    offset = intensity * maxOffsetSize * noiseDir;
                }
                else
                {
                    offset = new Vector3(0, 0, 0);
                }

                return offset;
            }

            public int DefineChannel(string name)
            {
                if (channels.Count >= maxNumChannels)
                {
                    return -1;
                }

                // Ids are list indices, and channels are only ever appended, so an id stays valid
                // once returned.
                int id = channels.Count;
                CameraShakeChannel channel = new CameraShakeChannel(name);
                channels.Add(channel);

                return id;
            }

            public int GetChannelId(string name)
            {
                // Returns the first channel with that name, or -1 if there is none; DefineChannel
                // accepts duplicate names.
                return channels.FindIndex(channel => channel.Name == name);
            }

            public void AddShakeEvent(string channelName, float intensity, float fadeInTime, float duration, float fadeOutTime)
            {
                // An unknown name yields -1, which the overload below reports as a warning.
                int channelId = GetChannelId(channelName);
                AddShakeEvent(channelId, intensity, fadeInTime, duration, fadeOutTime);
            }

            public void AddShakeEvent(int channelId, float intensity, float fadeInTime, float duration, float fadeOutTime)
            {
                // Events that arrive within timeToAvoidShakesAfterReset seconds of the last Reset
                // are dropped silently, before the id is checked.
                if (timer < lastResetTime + timeToAvoidShakesAfterReset)
                {
                    return;
                }

                int numChannels = channels.Count;

                if (channelId < 0 || channelId >= numChannels)
                {
                    Logger.LogWarningFormat(LogChannels.GameLogic, "Trying to add a cam shake to channel {0} but there are only {1} channels", channelId, numChannels);
                    return;
                }

                channels[channelId].AddCamShake(fadeInTime, duration, fadeOutTime, intensity);
            }

            public enum ShakeMixType
            {
                Max = 0,
                Add,
                Count
            }

            /// <summary>
            /// Defaults to Max, the enum's zero value.
            /// </summary>
            public ShakeMixType mixType;
        }
    }
}
