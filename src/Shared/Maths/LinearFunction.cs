/*
 * Evaluates a piecewise linear curve whose control values are spaced evenly over normalized x in
 * [0, 1]. Input x is clamped to [minX, maxX] and normalized. Each value is treated as a fraction
 * between minY and maxY. The debug methods draw grey axes, the polyline in red inside a given
 * rectangle and, optionally, a cyan marker at one x.
 */
using UnityEngine;

namespace Shared.Maths
{
    public class LinearFunction
    {
        public float minX;
        public float minY;
        public float maxX = 1;
        public float maxY = 1;

        /// <summary>
        /// Five evenly spaced values on a straight ramp, so by default output rises linearly from
        /// minY to maxY.
        /// </summary>
        public float[] values = new float[] { 0, 0.25f, 0.5f, 0.75f, 1.0f };

        public LinearFunction(float[] values)
        {
            this.values = values;
        }
        public LinearFunction(float[] values, float minX, float maxX, float minY, float maxY)
        {
            this.values = values;
            this.minX = minX;
            this.maxX = maxX;
            this.minY = minY;
            this.maxY = maxY;
        }

        public float GetValue(float x)
        {
            x = Mathf.Clamp(x, minX, maxX);
            float xi = (x - minX) / (maxX - minX);

            // Needs at least two values, since n values make n − 1 sections of width step.
            float step = 1.0f/((float)values.Length-1.0f);

            int index = 0;

            float start = 0;
            float end = step;
            // Example: with 5 values and normalized x of 0.6, the first section whose end reaches
            // 0.6 is index 2, spanning 0.5 to 0.75. That gives t = 0.4 and v = 0.6.
            for (int i = 0; i < values.Length-1; ++i)
            {
                if (end >= xi)
                {
                    index = i;
                    break;
                }

                start += step;
                end += step;
            }

            float t = Mathf.Clamp01((xi - start) / (end - start));

            float v = Mathf.Lerp(values[index], values[index + 1], t); 
            // v is a fraction of the output range, mapped into [minY, maxY].
            return Mathf.Lerp(minY, maxY, v);
        }

        public void DebugRender(float left, float right, float top, float bottom)
        {
            DebugInfo.DrawHelper.DrawLine2D(new Vector2(left,top), new Vector2(left,bottom), new Color(0.5f,0.5f,0.5f));
            DebugInfo.DrawHelper.DrawLine2D(new Vector2(left, bottom), new Vector2(right, bottom), new Color(0.5f, 0.5f, 0.5f));

            float step = 1.0f / ((float)values.Length - 1.0f);
            float start = 0;
            for (int i = 0; i < values.Length-1; ++i)
            {
                float v1 = values[i];
                float end = start + step;
                float v2 = values[i+1];

                float x1 = Mathf.Lerp(left, right, start);
                float x2 = Mathf.Lerp(left, right, end);

                // Values are drawn as fractions of the rectangle's height from bottom to top,
                // without the minY..maxY mapping.
                float y1 = Mathf.Lerp(bottom, top, v1);
                float y2 = Mathf.Lerp(bottom, top, v2);

                DebugInfo.DrawHelper.DrawLine2D(new Vector2(x1, y1), new Vector2(x2, y2), new Color(1,0,0));

                start = end;
            }
        }
        public void DebugRender(float left, float right, float top, float bottom, float x)
        {
            DebugRender(left, right, top, bottom);

            float y = GetValue(x);

            // x is normalized without clamping, so a marker for x outside [minX, maxX] is placed
            // outside the rectangle, while its height comes from the clamped GetValue.
            float xi = (x - minX) / (maxX - minX);
            float yi = (y - minY) / (maxY - minY);

            float px = Mathf.Lerp(left, right, xi);
            float py = Mathf.Lerp(bottom,top,yi);

            DebugInfo.DrawHelper.DrawLine2D(new Vector2(px, bottom), new Vector2(px,py), new Color(0,0.95f,1));
        }
    }
}
