/*
 * Draws a cubic Bezier interpolation of Vector3 as gizmo line segments, and supplies the Vector3
 * scaling, addition and distance functions that the generic interpolation is built with.
 */
using UnityEngine;

namespace Shared.Maths
{
    public static class BezierCubicInterpolationRender
    {
        public static void RenderWithGizmos(BezierCubicInterpolation<Vector3> spline, Color c, int numDivs)
        {
            if (spline == null)
                return;

            Gizmos.color = c;
            Vector3 prev = spline.P0;

            // The loop draws numDivs + 1 segments starting at P0. With numDivs = 3, t takes the
            // values 0.25, 0.5, 0.75 and 1, so the last segment ends at the curve's end.
            for (int i = 1; i < numDivs + 2; ++i)
            {
                float t = i / (float)(numDivs + 1);
                Vector3 p = spline.Get(t);

                Gizmos.color = c;
                Gizmos.DrawLine(prev, p);

                prev = p;
            }
        }
    }

    public class BezierCubicInterpolationVector3 : BezierCubicInterpolation<Vector3>
    {
        public BezierCubicInterpolationVector3()
            : base(ScalarProduct, Addition, Distance)
        {
        }
        public BezierCubicInterpolationVector3(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
            : base(ScalarProduct, Addition, Distance, p0, p1, p2, p3)
        {
        }

        public static Vector3 ScalarProduct(Vector3 a, float t) { return t * a; }
        public static Vector3 Addition(Vector3 a, Vector3 b) { return a + b; }
        /// <summary>
        /// Not passed to the base constructor here; BezierSplineVector3 passes it to BezierSpline,
        /// which uses it to place each segment's second inner control point.
        /// </summary>
        public static Vector3 Substraction(Vector3 a, Vector3 b) { return a - b; }
        public static float Distance(Vector3 a, Vector3 b) { return Vector3.Distance(a, b); }
    }
}
