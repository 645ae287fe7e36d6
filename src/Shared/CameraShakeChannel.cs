/*
 * Produces a trapezoid intensity envelope for one shake at a time: a linear fade-in, a hold at
 * full strength, a linear fade-out, then idle. AddCamShake replaces whatever shake is running and
 * stamps its start with the time last passed to Update. Both methods therefore share one clock,
 * supplied by the owner.
 */
using UnityEngine;

namespace Shared
{
    namespace Cameras
    {
        public class CameraShakeChannel
        {
            private string name = "";
            public string Name { get { return name; } }

            private float lastShakeTime = -1000.0f;
            private float shakeFadeInTime = 0.05f;
            private float fullShakeDuration = 0.25f;
            private float shakeFadeOutTime = 0.10f;
            private float maxShakeIntensity = 1.0f;

            private float timer;

            private bool camShakeActive = false;
            public bool CamShakeActive { get { return camShakeActive;} }

            private float intensity;
            public float Intensity { get { return intensity; } }

            public CameraShakeChannel(string name)
            {
                this.name = name;
            }

            public void AddCamShake(float fadeInTime, float fullShakeTime, float fadeOutTime, float intensity)
            {
                // timer is the value from the latest Update, so a shake added before any Update
                // starts at 0.
                lastShakeTime = timer;
                shakeFadeInTime = fadeInTime;
                fullShakeDuration = fullShakeTime;
                shakeFadeOutTime = fadeOutTime;
                maxShakeIntensity = intensity;
                camShakeActive = true;

                // With no fade-in, Intensity reads the full value at once, before the next Update.
                if (fadeInTime <= 0)
                {
                    this.intensity = intensity;
                }
            }

            public void Reset()
            {
                camShakeActive = false;
                this.intensity = 0.0f;
                lastShakeTime = -1000.0f;
            }

            /// <summary>
            /// Example: start 1.0, fade-in 0.1, hold 0.2, fade-out 0.2, intensity 0.8. At 1.05 this
            /// gives 0.4, at 1.2 it gives 0.8, at 1.4 it gives (1.5 - 1.4) / 0.2 × 0.8 = 0.4, and
            /// at 1.5 it gives 0 and goes idle.
            /// </summary>
            public float Update(float timer)
            {
                this.timer = timer;

                if (!camShakeActive)
                {
                    return 0;
                }

                // Check if finished
                if (timer >= lastShakeTime + shakeFadeInTime + fullShakeDuration + shakeFadeOutTime)
                {
                    intensity = 0;
                    camShakeActive = false;
                }
                // Check if we are fading out
                else if (timer >= lastShakeTime + shakeFadeInTime + fullShakeDuration)
                {
                    float fraction = Mathf.Clamp01((lastShakeTime + shakeFadeInTime + fullShakeDuration + shakeFadeOutTime - timer) / shakeFadeOutTime);
                    intensity = fraction * maxShakeIntensity;
                }
                // Check if we are in the full shake period
                else if (timer >= lastShakeTime + shakeFadeInTime)
                {
                    intensity = maxShakeIntensity;
                }
                // The only period left is the fading in
                else
                {
                    float fraction = Mathf.Clamp01((timer - lastShakeTime) / shakeFadeInTime);
                    intensity = fraction * maxShakeIntensity;
                }

                return intensity;
            }
        }
    }
}
