/*
 * Evaluates a cubic Hermite curve between two endpoints p0 and p1 with derivatives d0 and d1
 * there. It is generic over a struct type, using scaling and addition delegates that the caller
 * supplies. Get weights the four inputs by the Hermite basis polynomials, and GetTangent weights
 * them by the derivatives of those polynomials. Both return the endpoint values for t outside (0,
 * 1). The Vector3 subclass also builds t values spaced evenly by arc length, and the render helper
 * draws the curve as gizmo lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Maths
{
    public static class HermiteCubicInterpolationRender
    {
        public static void RenderWithGizmos(HermiteCubicInterpolation<Vector3> spline, Color c, int numDivs)
        {
            if (spline == null)
                return;

            Gizmos.color = c;
            Vector3 prev = spline.P0;

            // Sampling matches the Bezier renderer: numDivs + 1 segments from P0, with the last t
            // equal to 1.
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

    public class HermiteCubicInterpolation<T> where T: struct
    {
        public delegate T AdditionDelegate(T a, T b);
        public delegate T ScalarProductDelegate(T a, float t);

        /// <summary>
        /// Both delegates must be set before Get or GetTangent is called, since every evaluation
        /// goes through them.
        /// </summary>
        protected ScalarProductDelegate product;
        protected AdditionDelegate add;

        protected T p0;
        protected T p1;
        protected T d0; //derivative in p0
        protected T d1; //derivative in p1

        public T P0 { get { return p0; } set { p0 = value; } }
        public T P1 { get { return p1; } set { p1 = value; } }
        public T D0 { get { return d0; } set { d0 = value; } }
        public T D1 { get { return d1; } set { d1 = value; } }

        public HermiteCubicInterpolation(ScalarProductDelegate scalarProduct, AdditionDelegate addition)
        {
            this.product = scalarProduct;
            this.add = addition;
        }
        public HermiteCubicInterpolation(ScalarProductDelegate scalarProduct, AdditionDelegate addition,
            T p0, T d0, T p1, T d1)
            : this(scalarProduct, addition)
        {
            //p(t) = h1*p0 + h2*d0 + h3*p1 + h4*d1, t = [0,1]
            Set(p0, d0, p1, d1);
        }

        public void Set(T p0, T d0, T p1, T d1)
        {
            this.p0 = p0;
            this.p1 = p1;
            this.d0 = d0;
            this.d1 = d1;
        }

        //http://mathworld.wolfram.com/HermiteInterpolatingPolynomial.html
        public T Get(float t)
        {
            // Clamping returns exact endpoints, so t outside [0, 1] never extrapolates the cubic.
            if (t <= 0)
                return p0;
            if (t >= 1)
                return p1;

            float tt = t*t; //t*t
            float ttt = t*tt; //t*t*t
            // At t = 0 only h1 is 1 and at t = 1 only h3 is 1, which makes the curve pass through
            // p0 and p1. At t = 0.5 the weights are h1 = 0.5, h2 = 0.125, h3 = 0.5 and h4 =
            // −0.125.
            float h1 = 2.0f * ttt - 3.0f * tt + 1; //x = (2t^3 - 3t^2 + 1)/(1)
            float h2 = ttt - 2.0f * tt + t; //x = (t^3 - 2t^2 + t)/(1) 
            float h3 = -2.0f * ttt + 3.0f * tt;  //x = (-2t^3 + 3t^2)/(1)
            float h4 = ttt - tt; //x = (t^3 - t^2)/(1)

            return add(add(product(p0, h1), product(d0, h2)), add(product(p1, h3), product(d1, h4)));
        }

        public T GetTangent(float t)
        {
            if (t <= 0)
                return d0;
            if (t >= 1)
                return d1;

            float tt = t * t; //t*t

            // These are the t-derivatives of h1..h4. At t = 0 they reduce to (0, 1, 0, 0) and at t
            // = 1 to (0, 0, 0, 1), matching the early returns of d0 and d1.
            float h1 = 6 * tt - 6 * t;
            float h2 = 3 * tt - 4 * t + 1; 
            float h3 = -6 * tt + 6 * t;
            float h4 = 3 * tt - 2 * t;

            return add(add(product(p0, h1), product(d0, h2)), add(product(p1, h3), product(d1, h4)));
        }
    }


    public class HermiteCubicInterpolationVector3 : HermiteCubicInterpolation<Vector3>
    {
        public HermiteCubicInterpolationVector3()
            : base(ScalarProduct, Addition)
        {
        }
        public HermiteCubicInterpolationVector3(Vector3 p0, Vector3 d0, Vector3 p1, Vector3 d1)
            : base(ScalarProduct, Addition, p0, d0, p1, d1)
        {
        }

        //numPoints >=2
        public float[] CreateEvenlyDistributedTs(int numPoints)
        {
            // The first and last entries are fixed at 0 and 1. The interior ones are found by
            // inverting a table of cumulative chord length against t. With fewer than one point
            // the array indexing throws.
            float[] ts = new float[numPoints];
            ts[0] = 0;
            ts[numPoints - 1] = 1;

            // Ten samples per requested point; for example, numPoints = 3 gives 30 chords to
            // approximate the length.
            int nDivs = 10 * numPoints;
            float distance = 0;
            // Each entry pairs a t with the chord length accumulated up to it, and the table
            // starts at (0, 0).
            List<KeyValuePair<float, float>> distances = new List<KeyValuePair<float, float>>(nDivs);
            distances.Add(new KeyValuePair<float, float>(0, 0));

            //compute approx length
            Vector3 prevP = p0;
            // The table runs up to t = 1, so distance covers the whole curve.
            for (int i = 1; i <= nDivs; ++i)
            {
                float t = i / (float)nDivs;
                Vector3 p = Get(t);

                float d = (p - prevP).magnitude;
                distance += d;
                distances.Add(new KeyValuePair<float, float>(t, distance));

                prevP = p;
            }

            int tIndex = 1;
            // Each interior point i targets the fraction i / (numPoints − 1) of the total length.
            // With 3 points, the single interior target is half the curve's length.
            for (int i = 1; i < numPoints-1; ++i)
            {
                float dst = i/((float)(numPoints-1)) * distance;

                // Targets grow with i, so tIndex only moves forward and the table is scanned once
                // overall. The Count − 1 bound keeps tIndex a valid upper entry.
                while (tIndex < distances.Count - 1 && distances[tIndex].Value < dst)
                {
                    ++tIndex;
                }

                float prev = distances[tIndex - 1].Value;
                float next = distances[tIndex].Value;
                // If two table entries have the same distance, for example when the curve does not
                // move, next - prev is 0 and frac is taken as 0.
                float frac = next > prev ? (dst - prev) / (next - prev) : 0f;

                // Maps the target distance back to t by linear interpolation between the two
                // bracketing table entries.
                float newT = Mathf.Lerp(distances[tIndex-1].Key, distances[tIndex].Key, frac);
                ts[i] = newT;
            }

            return ts;
        }

        public static Vector3 ScalarProduct(Vector3 a, float t) { return t*a; }
        public static Vector3 Addition(Vector3 a, Vector3 b) { return a + b; }
    }

}
