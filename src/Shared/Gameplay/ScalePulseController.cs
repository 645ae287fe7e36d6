/*
 * Plays a scale pulse from scaleVsTime over pulseDuration seconds, then holds the scale captured
 * in Start for a random idle time between minIdleTime and maxIdleTime before the next pulse
 * starts.
 */
using UnityEngine;

namespace Shared.Gameplay
{
    [DisallowMultipleComponent]
    public class ScalePulseController : MonoBehaviour
    {
        public float minIdleTime;
        public float maxIdleTime;
        public float pulseDuration = 1.0f;
        public AnimationCurve scaleVsTime = new AnimationCurve(
            new Keyframe(0.0f, 1.0f),
            new Keyframe(0.5f, 1.25f),
            new Keyframe(1.0f, 1.0f)
        );

        private Vector3 defaultScale = new Vector3(1, 1, 1);
        private float timer;
        private float idleTime;

        private void Start()
        {
            defaultScale = transform.localScale;
            idleTime = Random.Range(minIdleTime, maxIdleTime);
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;
            timer += deltaTime;
            Vector3 localScale;
            if (timer < pulseDuration)
            {
                float timeLerp = timer / pulseDuration;
                // Dividing timer by pulseDuration maps the pulse onto the curve's 0..1 time; with
                // the default curve and pulseDuration 1, at 0.5 s the scale is 1.25 times
                // defaultScale.
                localScale = scaleVsTime.Evaluate(timeLerp) * defaultScale;
            }
            else
            {
                localScale = defaultScale;
                if(timer >= pulseDuration + idleTime)
                {
                    timer = 0;
                    idleTime = Random.Range(minIdleTime, maxIdleTime);
                }
            }
            transform.localScale = localScale;
        }
    }
}
