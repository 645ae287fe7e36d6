/*
 * Builds a piecewise cubic Bezier spline from a list of point and tangent pairs, with one segment
 * for each consecutive pair, and evaluates it with a global t whose integer part selects the
 * segment. Set turns each pair into four control points: P0, P0 + tangent0, P1 − tangent1 and P1.
 * It does this with the arithmetic delegates given at construction. Get and GetTangent clamp t to
 * [0, MaxT]. Until Set succeeds, they return default(T). BezierSplineVector3 provides the Vector3
 * arithmetic, and BezierSplineRender samples the spline into gizmo lines.
 */
using System;
using UnityEngine;

namespace Shared.Maths
{
    public class BezierSpline<T> where T : struct
    {
        public struct PairPointTangent
        {
            public T point;
            public T tangent;

            public PairPointTangent(T pt, T tan)
            {
                point = pt;
                tangent = tan;
            }
        }
        BezierCubicInterpolation<T>.ScalarProductDelegate scalarProduct;
        BezierCubicInterpolation<T>.AdditionDelegate addition;
        /// <summary>
        /// Typed as AdditionDelegate only because subtraction has the same (T, T) → T signature.
        /// </summary>
        BezierCubicInterpolation<T>.AdditionDelegate substraction;
        BezierCubicInterpolation<T>.DistanceDelegate distance;
        /// <summary>
        /// Null until Set is given at least two pairs, and null again after Clear.
        /// </summary>
        internal BezierCubicInterpolation<T>[] interpolators = null; //int should be in range of size (to allow spline.MaxT)

        public bool Valid { get { return interpolators != null && interpolators.Length > 0; } }
        public int NumInterpolators
        {
            get
            {
                if (interpolators == null)
                    return 0;
                return interpolators.Length;
            }
        }
        /// <summary>
        /// Each segment spans one unit of global t, so the top of the range equals the segment
        /// count.
        /// </summary>
        public float MaxT
        {
            get
            {
                if (interpolators == null)
                    return 0;
                return interpolators.Length;
            }
        }
        public BezierSpline(BezierCubicInterpolation<T>.ScalarProductDelegate scalarProduct,
                            BezierCubicInterpolation<T>.AdditionDelegate addition,
                            BezierCubicInterpolation<T>.AdditionDelegate substraction,
                            BezierCubicInterpolation<T>.DistanceDelegate distance)
        {
            this.scalarProduct = scalarProduct;
            this.addition = addition;
            this.substraction = substraction;
            this.distance = distance;
        }

        public void Clear()
        {
            interpolators = null;
        }

        public void Set(System.Collections.Generic.List<PairPointTangent> pointAndTangents)
        {
            // When there are too few pairs, Set only logs a warning and keeps any segments from an
            // earlier call.
            if (pointAndTangents.Count < 2)
            {
                Debug.LogWarningFormat("Can't create a spline because you've only provided {0} points and tangents and you need at least 2 points with their tangents", pointAndTangents.Count);
                return;
            }

            // N pairs give N − 1 segments, since each segment joins pair i to pair i + 1.
            int nInterpolators = pointAndTangents.Count - 1;

            interpolators = new BezierCubicInterpolation<T>[nInterpolators];

            for (int i=0; i<nInterpolators; ++i)
            {
                T P0 = pointAndTangents[i].point;
                // The tangent is added at the segment's start and subtracted at its end, so both
                // inner control points lie along the tangent at their endpoint.
                T S0 = addition(pointAndTangents[i].point, pointAndTangents[i].tangent);
                T S1 = substraction(pointAndTangents[i + 1].point, pointAndTangents[i + 1].tangent);
                T P1 = pointAndTangents[i + 1].point;

                interpolators[i] = new BezierCubicInterpolation<T>(scalarProduct, addition, distance, P0, S0, S1, P1);
            }
        }

        public T Get(float t)
        {
            // new T() is the all-zero struct value.
            if (interpolators == null)
                return new T();

            if (t <= 0)
                return interpolators[0].Get(0);

            if (t >= MaxT)
                return interpolators[interpolators.Length - 1].Get(1);

            // For example, t = 2.3 with 4 segments selects segment 2 with local t of about 0.3.
            // Because t < MaxT here, index is at most Length − 1.
            int index = (int)t;
            float localT = (t-index);

            return interpolators[index].Get(localT);
        }

        public T GetTangent(float t)
        {
            if (interpolators == null)
                return new T();

            if (t <= 0)
                return interpolators[0].GetTangent(0);

            if (t >= MaxT)
                return interpolators[interpolators.Length - 1].GetTangent(1);

            int index = (int)t;
            float localT = (t - index);

            return interpolators[index].GetTangent(localT);
        }

        public BezierCubicInterpolation<T> GetInterpolator(int index)
        {
            // An out-of-range index, or a spline that was never set, yields null rather than an
            // exception.
            if (interpolators != null && index >= 0 && index < interpolators.Length)
                return interpolators[index];
            return null;
        }
    }

    public class BezierSplineVector3 : BezierSpline<Vector3>
    {
        public BezierSplineVector3()
            : base(BezierCubicInterpolationVector3.ScalarProduct,
                   BezierCubicInterpolationVector3.Addition,
                   BezierCubicInterpolationVector3.Substraction,
                   BezierCubicInterpolationVector3.Distance
                   )
        {
        } 
    }

    public static class BezierSplineRender
    {
        public static void RenderWithGizmos(BezierSplineVector3 spline, Color c, int numDivsPerSection)
        {
            if (spline == null || !spline.Valid)
                return;

            Gizmos.color = c;
            Vector3 prev = spline.Get(0);

            // Sampling takes numDivsPerSection steps per segment. With 2 segments and 4 divisions,
            // t runs 0.25, 0.5, …, 2.0, and the final step lands exactly on MaxT.
            int numDivs = numDivsPerSection * spline.interpolators.Length;
            for (int i = 1; i < numDivs + 1; ++i)
            {
                float t = i / (float)numDivsPerSection;
                Vector3 p = spline.Get(t);

                Gizmos.DrawLine(prev, p);

                prev = p;
            }
        }
    }
}
