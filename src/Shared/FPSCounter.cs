/*
 * Shows a moving-average frame rate on a text label. Each frame it stores the real-time delta
 * since the last frame and averages the stored deltas. It writes the inverse to the label at most
 * once per timeToUpdateLabel seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Shared
{
    namespace DebugInfo
    {
        public class FPSCounter: MonoBehaviour
        {
            public int numFrames = 50;
            public float timeToUpdateLabel = 0.2f;

            public TextMeshProUGUI fpsLabel;

            private List<float> frames;
            private float lastFrameTime;
            private float lastLabelUpdateTime = -100.0f;

            private void Start()
            {
                frames = new List<float>(numFrames);
                // A seed sample of 1/60 s keeps the average defined on the first Update.
                frames.Add(1.0f / 60.0f);
                lastFrameTime = Time.realtimeSinceStartup;
            }

            private void Update()
            {
                // Trimming to numFrames - 1 before adding keeps at most numFrames - 1 samples,
                // which is 49 with the default of 50.
                while (frames.Count >= numFrames - 1)
                {
                    frames.RemoveAt(0);
                }

                // Real time is used, so the rate is unaffected by Time.timeScale.
                float time = Time.realtimeSinceStartup;
                float dt = time - lastFrameTime;
                lastFrameTime = time;

                frames.Add(dt);

                float sum = 0;
                for (int i = 0; i < frames.Count; i++)
                {
                    sum += frames[i];
                }

                sum = sum * (1.0f / frames.Count);

                if (fpsLabel != null && time - lastLabelUpdateTime > timeToUpdateLabel)
                {
                    fpsLabel.text = string.Format("{0:00.00} fps", 1.0f / sum);
                    lastLabelUpdateTime = time;
                }
            }
        }
    }
}
