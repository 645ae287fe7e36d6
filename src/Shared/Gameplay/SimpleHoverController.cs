using UnityEngine;

namespace Shared.Gameplay
{
    /// <summary>
    /// Makes the item hover from one location to another using some animation curve
    /// </summary>
    [DisallowMultipleComponent]
    public class SimpleHoverController : MonoBehaviour
    {
        /// <summary>
        /// Each up-and-down cycle takes a random duration in this range, rolled again every cycle.
        /// </summary>
        public float minDuration = 1.0f;
        public float maxDuration = 1.25f;
        public AnimationCurve posVsTime = new AnimationCurve(
            new Keyframe(0.0f, 0.0f),
            new Keyframe(1.0f, 1.0f)
        );
        public Vector3 movementAxis = new Vector3(0, 1, 0);
        public float minMinPos;          //! The minimum min-position (randomly between min and max)
        public float maxMinPos = 0.1f;   //! The max position that can be reached in a "minimum" on the axis
        public float minMaxPos = 1.0f;  //! The minimum max-position (randomly between min and max)
        public float maxMaxPos = 1.1f;  //! The maximum max-position (randomly between min and max)
        private Vector3 defaultLocalPos = new Vector3(0, 0, 0);
        private float timer;
        private float duration = 1.0f;
        private Vector3 minPos = new Vector3(0, 0, 0);
        private Vector3 maxPos = new Vector3(0, 1, 0);

        private void Start()
        {
            defaultLocalPos = transform.localPosition;

            duration = Random.Range(minDuration, maxDuration);
            // Both endpoints are offsets from the starting local position along movementAxis,
            // which is not normalized.
            this.minPos = defaultLocalPos + Random.Range(minMinPos, maxMinPos) * movementAxis;
            this.maxPos = defaultLocalPos + Random.Range(minMaxPos, maxMaxPos) * movementAxis;
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;
            timer += deltaTime;
            float timeLerp;
            // First half rises from minPos to maxPos, second half falls back; e.g. with a 1.2 s
            // duration, the peak is at 0.6 s.
            if(timer < 0.5f * duration)
            {
                timeLerp = timer / (0.5f * duration);
            }
            else
            {
                timeLerp = Mathf.Clamp01((duration - timer) / (0.5f * duration));

                // New endpoints are picked only at the end of a cycle, when the object sits at
                // minPos, so the jump is limited to the min offset change.
                if(timer >= duration)
                {
                    timer = 0;
                    duration = Random.Range(minDuration, maxDuration);
                    this.minPos = defaultLocalPos + Random.Range(minMinPos, maxMinPos) * movementAxis;
                    this.maxPos = defaultLocalPos + Random.Range(minMaxPos, maxMaxPos) * movementAxis;
                }
            }

            float vsTimeLerp = posVsTime.Evaluate(timeLerp);
            Vector3 pos = Vector3.Lerp(this.minPos, this.maxPos, vsTimeLerp);

            transform.localPosition = pos;
        }
    }
}
