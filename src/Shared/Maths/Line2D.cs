/*
 * Represents a 2D line through start and end, parameterized as start + t·(end − start), so t = 0
 * is start and t = 1 is end. It provides projection of a point to t, point distances and
 * intersections of infinite lines. The segment variants reuse the infinite-line results and then
 * require both parameters to lie in [0, 1].
 */
using UnityEngine;

namespace Shared.Maths
{
    public class Line2D
    {
        public Vector2 start;
        public Vector2 end;

        public float Length
        {
            get { return Vector2.Distance(start, end); }
        }

        public float LengthSq
        {
            get { return Vector2.SqrMagnitude(end - start); }
        }

        public Vector2 Dir
        {
            get { return end - start; }
        }

        public Vector2 NormalizedDir
        {
            get { return (end - start).normalized; }
        }

        public Line2D()
        {
        }
        public Line2D(Vector2 start, Vector2 end)
        {
            this.start = start;
            this.end = end;
        }
        private Line2D(Vector3 start, Vector3 end)
        {
        }

        public Vector2 GetPoint(float t)
        {
            return start + t * (end - start);
        }

        public float GetT(Vector2 p)
        {
            // Dotting with the unit direction gives the distance along the line, and dividing by
            // Length turns it into t. For example, with start (0,0), end (4,0) and p (2,3), the
            // dot product is 2 and t = 0.5.
            return Vector2.Dot(NormalizedDir, p - start) / Length;
        }

        public float MinDistanceToPoint(Vector2 p)
        {
            // With e of unit length, the z cross product of d and e has magnitude equal to the
            // perpendicular distance, and its sign tells which side of the line p lies on.
            Vector2 e = this.NormalizedDir;
            Vector2 d = p - start;

            //z axis cross product
            //0 means that they are aligned
            return MathUtils.Cross(d, e);
        }

        public float MinDistanceToPoint(Vector2 p, out float t)
        {
            // t is not clamped, so the closest point may lie beyond either end of the segment.
            t = GetT(p);

            Vector2 closest = GetPoint(t);
            return Vector2.Distance(closest, p);
        }

        public float MinDistanceSegmentToPoint(Vector2 p)
        {
            float t;
            return MinDistanceSegmentToPoint(p, out t);
        }

        public float MinDistanceSegmentToPoint(Vector2 p, out float t)
        {
            t = GetT(p);
            // Clamping t to [0, 1] snaps the closest point to the nearer endpoint when the
            // projection falls outside the segment.
            t = Mathf.Clamp01(t);

            Vector2 closest = GetPoint(t);
            return Vector2.Distance(closest, p);
        }

        //Method 2 of IntersectionsOfLines.pdf
        //check for infinite lines
        public static bool Intersect(Line2D a, Line2D b, out float t, out float s, out Vector2 p)
        {
            Vector2 va = a.Dir;
            Vector2 vb = b.Dir;

            //0 means parallel lines
            //no solution or infinite solutions (not handled)
            if (Mathf.Abs(MathUtils.Cross(va, vb)) < MathUtils.Epsilon)
            {
                t = 0;
                s = 0;
                p = Vector2.zero;

                return false;
            }

            
            // Solves a.start + t·va = b.start + s·vb. The x equation gives t in terms of s.
            // Substituting it into the y equation leaves s·c2 = c1.
            if (Mathf.Abs(va.x) > MathUtils.Epsilon)
            {
                float c1 = b.start.y - a.start.y - va.y / va.x * (b.start.x - a.start.x);
                float c2 = va.y / va.x * vb.x - vb.y;
                s = c1 / c2;
                t = (b.start.x - a.start.x + s * vb.x) / va.x;
            }
            else
            {
                //explicit case
                s = (a.start.x - b.start.x) / vb.x;
                t = (b.start.y - a.start.y + s * vb.y) / va.y;
            }

            p = a.GetPoint(t);

            return true;
        }

        //check for infinite lines
        public static bool IntersectVertical(Line2D vertical, Line2D l, out float t, out float s, out Vector2 p)
        {
            // Treats the first line as vertical and uses only its y direction. It returns false
            // when l is also near vertical.
            Vector2 va = vertical.Dir;
            Vector2 vb = l.Dir;

            if (Mathf.Abs(vb.x) > MathUtils.Epsilon)
            {
                //explicit case
                s = (vertical.start.x - l.start.x) / vb.x;

                t = (l.start.y - vertical.start.y + s * vb.y) / va.y;

                // The point is built on the vertical line's x, so it lies exactly on that line.
                p = new Vector2(vertical.start.x, vertical.start.y + t * va.y);
                return true;
            }

            t = 0;
            s = 0;
            p = Vector2.zero;
            return false;
        }


        //check for segment lines
        public static bool IntersectSegments(Line2D a, Line2D b, out float t, out float s, out Vector2 p)
        {
            bool inters = Intersect(a, b, out t, out s, out p);
            // Both parameters must lie in [0, 1], so the crossing is on both segments, endpoints
            // included.
            return inters && (0 <= t && t <= 1) && (0 <= s && s <= 1);
        }


        //check for segment lines
        public static bool IntersectVerticalSegments(Line2D a, Line2D b, out float t, out float s, out Vector2 p)
        {
            bool inters = IntersectVertical(a, b, out t, out s, out p);
            return inters && (0 <= t && t <= 1) && (0 <= s && s <= 1);
        }
    }
}
