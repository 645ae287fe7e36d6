/*
 * Geometry helpers for Unity vectors: segment and circle tests, box overlap, ray distances, ray
 * and plane intersection, orthonormal frame building, angle wrapping, sphere point sets, polar
 * conversion and matrix decomposition. OBB2D caches edge axes scaled by the inverse squared edge
 * length, so overlap becomes a range test on [0, 1]. SplineObject turns its SplineObjNode
 * transforms into a spline, each node giving its world position and its forward axis times
 * tangentSize. It sweeps circles along that spline to build a tube collider mesh, and it cuts a 2D
 * contour from a reference mesh along a symmetry plane. GenerateSpline must run before the spline
 * is read; OnDrawGizmos and GenerateColliderMesh call it themselves, while ExtractVisualContour
 * fills the lists that the gizmos draw.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Shared
{
    namespace Maths
    {

        public static class MathUtils
        {
            /// <summary>
            /// Used only by CalculateOrthoNormalAxiiFwd below; the other tolerance tests use
            /// Mathf.Epsilon, which is far smaller.
            /// </summary>
            public const float Epsilon = 0.00001f;

            /// <summary>
            /// The z component of the 3D cross product; a positive result means b lies
            /// counterclockwise of a, for example a=(1,0), b=(0,1) gives 1*1 - 0*0 = 1.
            /// </summary>
            public static float Cross( Vector2 a, Vector2 b ) { return a.x * b.y - b.x * a.y; }

            /// <summary>
            /// Finds the point of the segment closest to the circle center and checks whether it
            /// lies strictly inside the radius, so a segment exactly tangent to the circle does not
            /// count.
            /// </summary>
            public static bool CheckIntersection( Line2D line, Vector2 center, float radius )
            {
                Vector2 lineDir = line.NormalizedDir;
                // Projects the center onto the direction and divides by Length to get a fraction
                // of the segment; with Length 10 and a projection of 15, t = 1.5, clamped below to
                // 1, the end of the segment.
                float t = Vector2.Dot( center - line.start, lineDir ) / line.Length;
                t = Mathf.Clamp01( t );
                // given this closest endpoint on the ray, check its distance to the center to determine intersection
                Vector2 point = line.GetPoint( t );
                return ( point - center ).sqrMagnitude < radius * radius; // compare by square of distance to avoid a sqrt
            }

            public static bool CheckAABBIntersection(
                Vector2 min0, Vector2 max0,
                Vector2 min1, Vector2 max1 )
            {
                // The bounds are inclusive, so boxes that only touch count as overlapping: x
                // ranges [0,1] and [1,2] pass because 0 <= 2 and 1 <= 1.
                return ( min0.x <= max1.x && min1.x <= max0.x )
                    && ( min0.y <= max1.y && min1.y <= max0.y )
                    ;
            }

            /// <summary>
            /// Gives the perpendicular distance to the infinite line through the ray, since |rayToP
            /// x unit dir| is that distance; points behind the origin are measured the same way,
            /// for example origin 0, direction (1,0,0), p=(-3,4,0) gives 4.
            /// </summary>
            public static float DistRayToPoint( Ray ray, Vector3 p )
            {
                Vector3 rayToP = p - ray.origin;
                Vector3 rayDir = ray.direction.normalized;
                Vector3 perpToRayDir = Vector3.Cross( rayToP, rayDir );
                return perpToRayDir.magnitude;
            }

            // Get the distance from the ray to point p and store the closest t and point on the ray in t and minDistPt
            public static float DistRayToPoint( Ray ray, Vector3 p, out float t, out Vector3 minDistPt )
            {
                Vector3 startToP = p - ray.origin;
                Vector3 dir = ray.direction;
                t = Vector3.Dot( startToP, dir );
                minDistPt = ray.origin + t * dir;
                return ( p - minDistPt ).magnitude;
            }

            /// <summary>
            /// Solves origin + t*dir on the plane; t comes from dot(planePos - origin, n) /
            /// dot(dir, n). Example: origin (0,5,0), direction (0,-1,0), plane normal (0,1,0)
            /// through the origin gives denom -1, numerator -5, t = 5, hit (0,0,0).
            /// </summary>
            public static Vector3 RayPlaneIntersection( Ray ray, Vector3 planeNormal, Vector3 planePos, out float t )
            {
                // A parallel ray leaves t at -1 and the zero vector as the result; a plane behind
                // the ray still gives a point, with a negative t.
                t = -1.0f;
                // the return value if there is no intersection
                Vector3 intersection = new Vector3( 0, 0, 0 );

                // dot product of ray direction with plane normal
                float denom = Vector3.Dot( ray.direction, planeNormal );

                // check for a parallel ray
                if ( Mathf.Abs( denom ) < Mathf.Epsilon )
                {
                    return intersection;
                }

                Vector3 origin2planePos = planePos - ray.origin;
                t = Vector3.Dot( origin2planePos, planeNormal ) / denom;
                intersection = ray.origin + t * ray.direction;
                return intersection;
            }

            /// <summary>
            /// Normalizes first because the delegate's parallel-to-X test on fwd.x only works for a
            /// unit vector.
            /// </summary>
            public static void CalculateOrthoNormalAxii( Vector3 fwdNotNormalized, out Vector3 fwd, out Vector3 right, out Vector3 up )
            {
                fwd = fwdNotNormalized.normalized;
                CalculateOrthoNormalAxiiFwd( fwd, out right, out up );
            }

            /// <summary>
            /// Builds right and up for a unit fwd from a seed axis: world X, or world Z when fwd is
            /// within Epsilon of the X axis, where a cross with X would be near zero. For
            /// fwd=(0,0,1) the result is up=(0,1,0), right=(1,0,0); for fwd=(1,0,0) the Z seed
            /// gives up=(0,-1,0), right=(0,0,1).
            /// </summary>
            public static void CalculateOrthoNormalAxiiFwd( Vector3 fwd, out Vector3 right, out Vector3 up )
            {
                // take left cross product and set the remaining axis
                if ( Mathf.Abs( 1.0f - Mathf.Abs( fwd.x ) ) > Epsilon )
                    right = new Vector3( 1f, 0, 0 );
                else
                    right = new Vector3( 0, 0, 1f );

                // Up is found first from the seed, then right is rebuilt from up so that both end
                // up perpendicular to fwd; normalizing comes last because crosses of
                // non-perpendicular vectors are not unit length.
                up = Vector3.Cross( fwd, right );
                right = Vector3.Cross( up, fwd );
                up.Normalize();
                right.Normalize();
            }

            // given the specified forward vector and a tentative up vector, generate tentative halves of 
            // the remaining axii
            public static void CalculateOrthoNormalAxiiFwdTentativeUp( Vector3 fwd, ref Vector3 up, out Vector3 right )
            {
                // Right is perpendicular to both inputs; crossing back makes up perpendicular to
                // fwd while keeping it on the same side. Example: fwd=(0,0,1), up=(0,1,0.5) gives
                // right=(1,0,0) and up=(0,1,0). If up is parallel to fwd, right is zero and
                // Normalize leaves both zero.
                right = Vector3.Cross( up, fwd );
                up = Vector3.Cross( fwd, right );
                right.Normalize();
                up.Normalize();
            }

            // given the specified up vector and a tentative forward vector, generate tentative halves of 
            // the remaining axii
            public static void CalculateOrthoNormalAxiiUpTentativeFwd( Vector3 up, ref Vector3 fwd, out Vector3 right )
            {
                // Mirror of the method above with up kept fixed: up itself is neither changed nor
                // normalized, and only fwd and right are rebuilt.
                right = Vector3.Cross( up, fwd );
                fwd = Vector3.Cross( right, up );
                right.Normalize();
                fwd.Normalize();
            }

            public static Vector3 Degs2Rads( Vector3 angles )
            {
                const float Deg2Rads = Mathf.Deg2Rad;
                return Deg2Rads * angles;
            }

            public static Vector3 Rads2Degs( Vector3 angles )
            {
                const float Rads2Deg = Mathf.Rad2Deg;
                return Rads2Deg * angles;
            }

            /// <summary>
            /// Wraps radians into [-PI, PI] by whole turns; both ends stay as given, and the number
            /// of loop passes grows with the size of the input. Example: 4 becomes 4 - 2*PI, about
            /// -2.283.
            /// </summary>
            public static float NormalizeAngle( float angle )
            {
                while ( angle < -Mathf.PI )
                    angle += Mathf.PI * 2f;
                while ( angle > Mathf.PI )
                    angle -= Mathf.PI * 2f;
                return angle;
            }

            /// <summary>
            /// Wraps into [0, 2*PI]; exactly 2*PI is kept rather than turned into 0.
            /// </summary>
            public static float NormalizeAnglePositive( float angle )
            {
                while ( angle < 0.0f )
                    angle += Mathf.PI * 2f;
                while ( angle > Mathf.PI * 2f )
                    angle -= Mathf.PI * 2f;
                return angle;
            }

            /// <summary>
            /// Degree form of NormalizeAngle, for example 540 becomes 180, which the second loop
            /// keeps because it tests only &gt; 180.
            /// </summary>
            public static float NormalizeAngleDegs( float angle )
            {
                while ( angle < -180f )
                    angle += 360f;
                while ( angle > 180f )
                    angle -= 360f;
                return angle;
            }

            /// <summary>
            /// Wraps into [0, 360], for example -90 becomes 270 while 360 stays 360.
            /// </summary>
            public static float NormalizeAnglePositiveDegs( float angle )
            {
                while ( angle < 0.0f )
                    angle += 360f;
                while ( angle > 360f )
                    angle -= 360f;
                return angle;
            }

            public static Vector3 NormalizeAnglesDegs( Vector3 eulerAngles )
            {
                Vector3 ret;
                ret.x = NormalizeAngleDegs( eulerAngles.x );
                ret.y = NormalizeAngleDegs( eulerAngles.y );
                ret.z = NormalizeAngleDegs( eulerAngles.z );
                return ret;
            }

            public static Vector3 NormalizeAnglesPositiveDegs( Vector3 eulerAngles )
            {
                Vector3 ret;
                ret.x = NormalizeAnglePositiveDegs( eulerAngles.x );
                ret.y = NormalizeAnglePositiveDegs( eulerAngles.y );
                ret.z = NormalizeAnglePositiveDegs( eulerAngles.z );
                return ret;
            }

            /// <summary>
            /// Returns the two poles first, then vDivs rings of uDivs points each, so the count is
            /// uDivs*vDivs + 2. Ring pitches exclude the poles; yaw steps by 2*PI/(uDivs-1), so the
            /// first and last point of each ring fall at yaw 0 and 2*PI, the same spot. Example:
            /// uDivs=5, vDivs=3 gives pitches -PI/4, 0, PI/4, yaws 0 to 2*PI in PI/2 steps, and 17
            /// points.
            /// </summary>
            public static List<Vector3> GenerateSpherePoints( int uDivs, int vDivs, Vector3 center, float radius )
            {
                int numPoints = uDivs * vDivs + 2;
                List<Vector3> vertices = new List<Vector3>( numPoints );
                Vector3 up = Vector3.up;
                Vector3 right = Vector3.right;
                Vector3 fwd = Vector3.forward;


                // first add the top and bottom poles of the sphere
                vertices.Add( center + radius * up );
                vertices.Add( center - radius * up );

                // now generate divisions
                float vDel = Mathf.PI / ( vDivs + 1 );
                float uDel = ( 2 * Mathf.PI ) / ( uDivs - 1 );
                float uStart = -Mathf.PI * 0.5f; // begin the sphere at the bottom
                float uAngle = 0f;

                // generate the vertices
                for ( int i = 0; i < vDivs; ++i )
                {
                    // The pitch is advanced before each ring, so ring i sits at -PI/2 +
                    // (i+1)*PI/(vDivs+1) and the poles added above are never repeated.
                    uStart += vDel;
                    uAngle = 0f;
                    float cosUStart = Mathf.Cos( uStart );
                    float sinUStart = Mathf.Sin( uStart );

                    for ( int j = 0; j < uDivs; ++j )
                    {
                        float cosUAngle = Mathf.Cos( uAngle );
                        float sinUAngle = Mathf.Sin( uAngle );
                        // Same layout as PolarToEuclideanCoords: cos yaw along X, sin yaw along Z,
                        // sin pitch along Y.
                        Vector3 vertex = cosUAngle * cosUStart * right + sinUStart * up + sinUAngle * cosUStart * fwd;
                        vertex *= radius;
                        vertices.Add( center + vertex );
                        uAngle += uDel;
                    }
                }

                return vertices;
            }

            // this is an alternate sphere point generator, which spreads the points out differently
            public static List<Vector3> GenerateSpherePointsAlternate( int uDivs, int vDivs, Vector3 center, float radius )
            {
                // Covers the full pitch range, so the first and last rings have zero cos(pitch)
                // and put all uDivs of their points at the poles.
                return GenerateSpherePointsAlternate( uDivs, vDivs, center, radius, -Mathf.PI * 0.5f, Mathf.PI * 0.5f );
            }

            // sphere point generation function with an additional range of pitch
            // that the points on the sphere cover
            public static List<Vector3> GenerateSpherePointsAlternate( int uDivs, int vDivs, Vector3 center, float radius,
                float minPitch, float maxPitch )
            {
                int numPoints = uDivs * vDivs;
                List<Vector3> vertices = new List<Vector3>( numPoints );
                Vector3 up = Vector3.up;
                Vector3 right = Vector3.right;
                Vector3 fwd = Vector3.forward;

                float vDel = ( maxPitch - minPitch ) / ( vDivs - 1 );
                float uDel = ( 2 * Mathf.PI ) / uDivs;
                float vStart = minPitch; // begin the sphere at the bottom
                float uAngle = 0f;

                // generate the vertices
                for ( int i = 0; i < vDivs; ++i )
                {
                    float cosVStart = Mathf.Cos( vStart );
                    float sinVStart = Mathf.Sin( vStart );

                    // Odd rings start half a yaw step later, so neighbouring rings are staggered;
                    // with uDivs=4, ring 1 uses yaws PI/4, 3*PI/4, 5*PI/4, 7*PI/4.
                    uAngle = ( i % 2 == 0 ) ? 0f : 0.5f * uDel;

                    for ( int j = 0; j < uDivs; ++j )
                    {
                        float cosUAngle = Mathf.Cos( uAngle );
                        float sinUAngle = Mathf.Sin( uAngle );
                        Vector3 vertex = cosUAngle * cosVStart * right + sinVStart * up + sinUAngle * cosVStart * fwd;
                        vertex *= radius;
                        vertices.Add( center + vertex );
                        uAngle += uDel;
                    }

                    vStart += vDel;
                }

                return vertices;
            }

            /// <summary>
            /// Yaw turns about Y from +X toward +Z and pitch raises toward +Y; yaw=PI/2, pitch=0,
            /// radius 2 gives about (0,0,2).
            /// </summary>
            public static Vector3 PolarToEuclideanCoords( float yaw, float pitch, float radius )
            {
                float sinYaw = Mathf.Sin( yaw );
                float cosYaw = Mathf.Cos( yaw );
                float sinPitch = Mathf.Sin( pitch );
                float cosPitch = Mathf.Cos( pitch );
                return new Vector3( cosYaw * cosPitch * radius, sinPitch * radius, sinYaw * cosPitch * radius );
            }

            public static Vector2 PolarToEuclideanCoords( float alpha, float radius )
            {
                float sinAlpha = Mathf.Sin( alpha );
                float cosAlpha = Mathf.Cos( alpha );
                return new Vector2( cosAlpha * radius, sinAlpha * radius );
            }

            /// <summary>
            /// Alpha comes from Atan2 and so lies in [-PI, PI]; a vector no longer than
            /// Mathf.Epsilon has no direction and gets alpha 0.
            /// </summary>
            public static void EuclideanToPolar( Vector2 p, out float alpha, out float radius )
            {
                radius = p.magnitude;

                if ( radius > Mathf.Epsilon )
                {
                    float cosAlpha = p.x / radius;
                    float sinAlpha = p.y / radius;
                    alpha = Mathf.Atan2( sinAlpha, cosAlpha );
                }
                else
                {
                    alpha = 0f;
                }
            }

            /// <summary>
            /// Inverse of the 3D PolarToEuclideanCoords: pitch = asin(y/r) lies in [-PI/2, PI/2],
            /// and yaw comes from the x and z parts after dividing out cos(pitch). Example: (0,0,2)
            /// gives radius 2, pitch 0, yaw atan2(1,0) = PI/2, matching the forward example.
            /// </summary>
            public static void EuclideanToPolar( Vector3 p, out float yaw, out float pitch, out float radius )
            {
                radius = p.magnitude;

                if ( radius > Mathf.Epsilon )
                {
                    // As in PolarToEuclideanCoords, cos yaw is in x and sin yaw in z, so yaw =
                    // atan2(z, x) and round trips return the same yaw.
                    float cosYaw = p.x / radius;
                    float sinPitch = p.y / radius;
                    float sinYaw = p.z / radius;

                    pitch = Mathf.Asin( sinPitch );
                    float cosPitch = Mathf.Cos( pitch );

                    // Straight up or down leaves yaw undefined; it is set to 0 only when the
                    // cosine comes out exactly zero.
                    if ( Mathf.Abs( cosPitch ) > 0.0f )
                    {
                        cosYaw = cosYaw / cosPitch;
                        sinYaw = sinYaw / cosPitch;
                        yaw = Mathf.Atan2( sinYaw, cosYaw );
                    }
                    else
                    {
                        yaw = 0.0f;
                    }
                }
                else
                {
                    yaw = 0f;
                    pitch = 0f;
                }
            }

            /// <summary>
            /// Splits dir into its part along normal and its part along normal rotated 90 degrees,
            /// then flips only the normal part, which reflects dir off a surface. It expects a unit
            /// normal, since both parts scale by its squared length. Example: dir (1,-1), normal
            /// (0,1) gives (1,1).
            /// </summary>
            public static Vector2 MirrorDirection( Vector2 dir, Vector2 normal )
            {
                Vector2 normalVert = normal;
                Vector2 normalHoriz = new Vector2( -normal.y, normal.x );
                float lenNormalHoriz = Vector2.Dot( dir, normalHoriz );
                float lenNormalVert = Vector2.Dot( dir, normalVert );
                return lenNormalHoriz * normalHoriz - lenNormalVert * normalVert;
            }

            // Get the corresponding value of t on a sine curve (one-quarter of it)
            public static float GetSineInterpolation( float t )
            {
                // Maps t in [0,1] onto the rising quarter of a sine wave, fast at first and flat
                // at the end: 0 gives 0, 0.5 gives about 0.707, 1 gives 1.
                return Mathf.Sin( 0.5f * Mathf.PI * t );
            }

            // Get sine interpolation but with an offset so that the edges are smooth and don't just cut at the end
            public static float GetSmoothSineInterpolation( float t )
            {
                // Equals 0.5*(1 - cos(PI*t)): 0, 0.5 and 1 map to themselves, and the slope is
                // zero at both ends.
                return 0.5f * ( 1f + Mathf.Sin( Mathf.PI * t - Mathf.PI * 0.5f ) );
            }

            /// <summary>
            /// Counterclockwise rotation by the standard 2x2 matrix; (1,0) rotated by PI/2 gives
            /// about (0,1).
            /// </summary>
            public static Vector2 RotateVector( Vector2 v, float angleInRads )
            {
                float sinAngle = Mathf.Sin( angleInRads );
                float cosAngle = Mathf.Cos( angleInRads );
                return new Vector2( v.x * cosAngle - v.y * sinAngle, v.x * sinAngle + v.y * cosAngle );
            }

            // related vector shmanigans
            public static Vector3 Clamp( Vector3 a, Vector3 max )
            {
                // Each component is held within [-max, max]; a is a struct copy, so the caller's
                // vector is unchanged.
                a.x = Mathf.Clamp( a.x, -max.x, max.x );
                a.y = Mathf.Clamp( a.y, -max.y, max.y );
                a.z = Mathf.Clamp( a.z, -max.z, max.z );
                return a;
            }

            public static Vector3 Clamp( Vector3 a, Vector3 min, Vector3 max )
            {
                a.x = Mathf.Clamp( a.x, min.x, max.x );
                a.y = Mathf.Clamp( a.y, min.y, max.y );
                a.z = Mathf.Clamp( a.z, min.z, max.z );
                return a;
            }

            public static Vector3 Abs( Vector3 v )
            {
                Vector3 absVec;
                absVec.x = Mathf.Abs( v.x );
                absVec.y = Mathf.Abs( v.y );
                absVec.z = Mathf.Abs( v.z );
                return absVec;
            }

            /// <summary>
            /// In-place form of Abs above, writing through the ref instead of returning a copy.
            /// </summary>
            public static void Abs( ref Vector3 v )
            {
                v.x = Mathf.Abs( v.x );
                v.y = Mathf.Abs( v.y );
                v.z = Mathf.Abs( v.z );
            }

            // related matrix shmanigans
            public static Vector3 MatrixTranslation( Matrix4x4 matrix )
            {
                // Unity matrices keep the translation in column 3; the Vector4 to Vector3
                // conversion drops w.
                return matrix.GetColumn( 3 );
            }

            public static Vector3 MatrixScale( Matrix4x4 matrix )
            {
                return matrix.lossyScale;
            }

            public static Quaternion MatrixRotation( Matrix4x4 matrix )
            {
                return matrix.rotation;
            }

            /// <summary>
            /// Combines the three getters above into one call with the same results.
            /// </summary>
            public static void DecomposeMatrix( Matrix4x4 matrix, out Vector3 pos, out Quaternion rot, out Vector3 scale )
            {
                pos = matrix.GetColumn( 3 );
                rot = matrix.rotation;
                scale = matrix.lossyScale;
            }
        };

        /// <summary>
        /// A rectangle given as four corners in order, where corners[1] and corners[3] are the
        /// neighbours of corners[0] and corners[2] is opposite, so it is never read when the axes
        /// are built. Intersect uses the cached axes and origins, so they must be rebuilt after the
        /// corners change.
        /// </summary>
        public class OBB2D
        {
            /// <summary>
            /// Public and writable; after editing it directly, call ComputeAxes, or the overlap
            /// test keeps using the old edges.
            /// </summary>
            public Vector2[] corners = new Vector2[4];
            private Vector2[] axis = new Vector2[2];
            private float[] origins = new float[2];

            public Vector2 Axis0 { get { return axis[0]; } }
            public Vector2 Axis1 { get { return axis[1]; } }

            /// <summary>
            /// Leaves the axes at zero; Init must run before the box is used in Intersect.
            /// </summary>
            public OBB2D() { }
            public OBB2D( Vector2[] corners ) { Init( corners ); }
            public OBB2D( Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3 ) { Init( p0, p1, p2, p3 ); }

            /// <summary>
            /// Copies the first four entries into this box's own array, so later changes to the
            /// caller's array do not affect the box; the input needs at least four elements.
            /// </summary>
            public void Init( Vector2[] corners )
            {
                for ( int i = 0; i < 4; ++i )
                    this.corners[i] = corners[i];
                ComputeAxes();
            }

            public void Init( Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3 )
            {
                corners[0] = p0;
                corners[1] = p1;
                corners[2] = p2;
                corners[3] = p3;
                ComputeAxes();
            }

            public void ComputeAxes()
            {
                axis[0] = corners[1] - corners[0];
                axis[1] = corners[3] - corners[0];

                // make the length of each axis 1/edge length so we know whether the
                // projection of a point is inside the ranges of [0..1] for OBB intersections
                axis[0] /= axis[0].sqrMagnitude;
                // Projecting corners[0] gives where the box begins on this scaled axis, so the box
                // covers [origin, origin+1].
                origins[0] = Vector2.Dot( corners[0], axis[0] );

                axis[1] /= axis[1].sqrMagnitude;
                origins[1] = Vector2.Dot( corners[0], axis[1] );
            }

            /// <summary>
            /// Separating-axis test over the two edge axes of each box, four axes in all, which is
            /// enough for two rectangles; it returns false as soon as one box finds a gap.
            /// </summary>
            public static bool Intersect( OBB2D a, OBB2D b )
            {
                return a.Overlap1Way( b ) && b.Overlap1Way( a );
            }

            /// <summary>
            /// Checks only this box's axes against the other box's projected corners; Intersect
            /// must also call it the other way round.
            /// </summary>
            private bool Overlap1Way( OBB2D other )
            {
                for ( int i = 0; i < 2; ++i ) // do this for each of the basis axis
                {
                    // project other's corners onto each axis, then find min and max values
                    // amongst those projections, and if they don't overlap the interals
                    // [origins[i] , origins[i] + 1], no intersection.
                    float d = Vector2.Dot( other.corners[0], axis[i] );
                    float t_min = d;
                    float t_max = d;
                    for ( int j = 1; j < 4; ++j )
                    {
                        d = Vector2.Dot( other.corners[j], axis[i] );
                        t_min = Mathf.Min( t_min, d );
                        t_max = Mathf.Max( t_max, d );
                    }

                    // Strict comparisons, so boxes whose ranges only touch still count as
                    // overlapping.
                    if ( t_min > ( 1 + origins[i] ) || t_max < origins[i] )
                        return false;
                }

                // if we sucessfully end the loop, then we are overlapping!
                return true;
            }
        };

        /// <summary>
        /// Control point for SplineObject: its world position is the spline point, and its forward
        /// axis times tangentSize is the tangent.
        /// </summary>
        public class SplineObjNode : MonoBehaviour
        {
            public float tangentSize = 10f;
            public const float MaxGizmoCubeSize = 1.0f;

            void Start()
            {
                // Runs in play mode; SplineObject still reads the node's transform while it is
                // inactive.
                gameObject.SetActive( false ); // disable, since we don't want nodes to ever be visible.
            }

            void OnDrawGizmos()
            {
                // The marker cube grows with the tangent but is capped: tangentSize 5 gives 0.5,
                // while 10 or more gives 1.
                float cubeSize = Mathf.Min( 0.1f * tangentSize, MaxGizmoCubeSize );
                Gizmos.color = new Color( 0.7f, 0.7f, 0.7f );
                Gizmos.DrawCube( transform.position, new Vector3( cubeSize, cubeSize, cubeSize ) );
                Gizmos.color = new Color( 0.5f, 0.6f, 0.8f );
                // The line runs tangentSize along forward on both sides, showing the tangent
                // length used by the spline.
                Gizmos.DrawLine(
                    transform.position - tangentSize * transform.forward,
                    transform.position + tangentSize * transform.forward
                );
            }
        };

        /// <summary>
        /// Owns an ordered list of nodes and, from them, builds a tube collider mesh and a 2D
        /// contour taken from referenceMesh.
        /// </summary>
        public class SplineObject : MonoBehaviour
        {
            public const int DebugRenderSplineNumDivsPerSection = 10;
            /// <summary>
            /// Rebuilt from the nodes on every GenerateSpline call, so it reflects node transforms
            /// only as of the last call.
            /// </summary>
            private BezierSplineVector3 spline = new BezierSplineVector3();
            /// <summary>
            /// Filled by ExtractVisualContour; the indices in contourEdges point into this list.
            /// </summary>
            private List<ContourVertex> contourVerts = new List<ContourVertex>();
            private List<EdgeInfo> contourEdges = new List<EdgeInfo>();

            // data public to Unity editor and to components
            public List<SplineObjNode> nodes = new List<SplineObjNode>();
            /// <summary>
            /// Chooses which local axis splits the reference mesh into left and right halves.
            /// </summary>
            public enum Axis { X, Y, Z }
            public int NumNodes { get { return nodes.Count; } }
            /// <summary>
            /// Vertices per ring of the collider tube; the angle between neighbouring vertices is
            /// 2*PI divided by this.
            /// </summary>
            public int numCircleStepsCollider = 8;
            /// <summary>
            /// Rings per spline section; the mesh has (nodes - 1) times this plus one rings.
            /// </summary>
            public int numStepsPerSplineCollider = 8;
            public float circleColliderRadius = 5.0f;
            public Axis symmetryAxis = Axis.Z;
            /// <summary>
            /// Applied only to the gizmo drawing of the contour, not to the stored contour
            /// vertices.
            /// </summary>
            public float contourScale = 1.0f;
            public int numStepsPerSplineVisuals = 20;
            public float distToIncV = 25.0f;
            public GameObject collision;
            public GameObject visual;
            public Mesh referenceMesh;
            public Material material;

            void Start()
            {

            }

            /// <summary>
            /// Rebuilds the spline whenever gizmos draw and there are at least two nodes, then
            /// draws the contour in this object's local XY plane, scaled and moved to world space.
            /// </summary>
            void OnDrawGizmos()
            {
                if ( nodes.Count > 1 )
                {
                    GenerateSpline();
                    BezierSplineRender.RenderWithGizmos( spline, Color.white, DebugRenderSplineNumDivsPerSection );
                }
                if ( contourVerts != null && contourEdges != null )
                {
                    Gizmos.color = Color.white;
                    for ( int e = 0; e < contourEdges.Count; ++e )
                    {
                        int i0 = contourEdges[e].v0;
                        int i1 = contourEdges[e].v1;

                        ContourVertex v0 = contourVerts[i0];
                        ContourVertex v1 = contourVerts[i1];

                        Vector3 pos0 = new Vector3( contourScale * v0.pos.x, contourScale * v0.pos.y, 0 );
                        Vector3 pos1 = new Vector3( contourScale * v1.pos.x, contourScale * v1.pos.y, 0 );

                        pos0 = transform.TransformPoint( pos0 );
                        pos1 = transform.TransformPoint( pos1 );

                        Gizmos.DrawLine( pos0, pos1 );
                    }
                }
            }

            // generate the source spline for this spline object
            private void GenerateSpline()
            {
                // One point-tangent pair per node, in list order, so the spline order follows the
                // nodes list and not the node names.
                List<BezierSpline<Vector3>.PairPointTangent> spline0pts =
                    new List<BezierSpline<Vector3>.PairPointTangent>( nodes.Count );
                for ( int i = 0; i < nodes.Count; ++i )
                {
                    SplineObjNode node = nodes[i];
                    Vector3 pos = node.transform.position;
                    Vector3 tfwd = node.tangentSize * node.transform.forward;
                    BezierSpline<Vector3>.PairPointTangent ppt = new BezierSpline<Vector3>.PairPointTangent( pos, tfwd );
                    spline0pts.Add( ppt );
                }
                spline.Set( spline0pts );
            }

            public void AddNode( SplineObjNode node )
            {
                nodes.Add( node );
            }

            /// <summary>
            /// Puts newNode directly after prevNode: for [A,B,C] with prevNode B it gives
            /// [A,B,new,C]. An unknown prevNode logs a warning and appends at the end. Unlike
            /// RemoveNode, it does not rename the nodes.
            /// </summary>
            public void InsertNode( SplineObjNode prevNode, SplineObjNode newNode )
            {
                int mid = nodes.IndexOf( prevNode );
                if ( mid < 0 )
                {
                    Logger.LogWarningFormat( "Unable to find node {0} in spline! If you insert after a node it should be a valid one!", prevNode.name );
                    mid = nodes.Count - 1;
                }
                nodes.Insert( mid + 1, newNode );
            }

            public void RemoveNode( SplineObjNode node )
            {
                // Removes only the first occurrence, then renumbers so the names follow the new
                // order.
                nodes.Remove( node );
                RenameNodes();
            }

            public void RenameNodes()
            {
                for ( int i = 0; i < nodes.Count; ++i )
                {
                    // Names start at 1 with two digits, e.g. SplineNode01, SplineNode02; a
                    // hundredth node becomes SplineNode100.
                    nodes[i].name = string.Format( "SplineNode{0:00}", i + 1 );
                }
            }

            /// <summary>
            /// Sweeps a circle of circleColliderRadius along the spline and writes it into mesh as
            /// an open tube with no end caps. Example: 3 nodes, 8 steps, 8 circle steps give 2*8+1
            /// = 17 rings and 136 vertices. With no nodes the vertex count is negative and the
            /// array allocation throws.
            /// </summary>
            public void GenerateColliderMesh( ref Mesh mesh )
            {
                GenerateSpline();
                int numVertRings = ( nodes.Count - 1 ) * numStepsPerSplineCollider + 1;
                int numMeshVerts = numVertRings * numCircleStepsCollider;
                Vector3[] meshVerts = new Vector3[numMeshVerts];
                Vector3[] meshNormals = new Vector3[numMeshVerts];
                Vector3 pos;
                Vector3 fwd, up, right;
                int index = 0;
                for ( int nSect = 0; nSect < nodes.Count - 1; nSect++ ) // for each set of control points
                {
                    SplineObjNode n0 = nodes[nSect];
                    SplineObjNode n1 = nodes[nSect + 1];

                    // do a spherical interpolation between the node rotations to get the up vector of each ring
                    Quaternion rot0 = n0.transform.rotation;
                    Quaternion rot1 = n1.transform.rotation;

                    // setup the evenly spaced interpolation along each spline section
                    BezierCubicInterpolation<Vector3> interpolator = spline.GetInterpolator( nSect );
                    // The loop below skips the last value, so each section gives evenTs.Length - 1
                    // rings; the vertex arrays are sized on the basis that this equals
                    // numStepsPerSplineCollider, with the final ring added after the loop from the
                    // last node.
                    float[] evenTs = interpolator.CreateEvenlyDistributedTs( numStepsPerSplineCollider + 1 );

                    for ( int i = 0; i < evenTs.Length - 1; ++i )
                    {
                        // given these two tangents, compute an up vector as the spherical interpolation
                        float tanT = (float)i / numStepsPerSplineCollider;
                        up = Quaternion.Slerp( rot0, rot1, tanT ) * new Vector3( 0, 1, 0 );

                        // now set up the rest of the components of this quaternion with our spline's
                        // orthogonalization system
                        float t = evenTs[i];
                        pos = interpolator.Get( t );
                        // The spline tangent is the forward axis; the slerped up is made
                        // perpendicular to it, and right is derived, so each ring lies at right
                        // angles to the curve.
                        MathUtils.CalculateOrthoNormalAxiiFwdTentativeUp( interpolator.GetTangent( t ), ref up, out right );

                        // place the next round of vertices evenly distributed around a circle
                        for ( int j = 0; j < numCircleStepsCollider; ++j )
                        {
                            // j=0 puts the first vertex along up (cos 1, sin 0), and each later
                            // vertex turns toward right; 8 steps give PI/4 between vertices.
                            float theta = 2 * Mathf.PI * j / numCircleStepsCollider;
                            float sinTheta = Mathf.Sin( theta );
                            float cosTheta = Mathf.Cos( theta );
                            Vector3 vert = pos + circleColliderRadius * sinTheta * right + circleColliderRadius * cosTheta * up;
                            Vector3 normal = ( sinTheta * right + cosTheta * up ).normalized;
                            // Vertices and normals are built in world space, then converted into
                            // this object's local space.
                            vert = transform.InverseTransformPoint( vert );
                            normal = transform.InverseTransformDirection( normal );

                            meshVerts[index] = vert;
                            meshNormals[index] = normal;
                            ++index;
                        } // for each segment of the circle
                    } // for each vert ring
                } // for each spline segment

                // now compute the last ring
                SplineObjNode nlast = nodes[nodes.Count - 1];
                pos = nlast.transform.position;
                fwd = nlast.transform.forward;
                up = nlast.transform.up;
                right = nlast.transform.right;
                for ( int j = 0; j < numCircleStepsCollider; ++j )
                {
                    float theta = 2 * Mathf.PI * j / numCircleStepsCollider;
                    float sinTheta = Mathf.Sin( theta );
                    float cosTheta = Mathf.Cos( theta );
                    Vector3 vert = pos + circleColliderRadius * sinTheta * right + circleColliderRadius * cosTheta * up;
                    Vector3 normal = ( sinTheta * right + cosTheta * up ).normalized;
                    vert = transform.InverseTransformPoint( vert );
                    normal = transform.InverseTransformDirection( normal );
                    meshVerts[index] = vert;
                    meshNormals[index] = normal;
                    ++index;
                } // for each segment of the circle

                // run through each of the joints and generate up ordered triangles
                List<int> indexBuffer = new List<int>( 6 * numMeshVerts ); // for each vertex we will make 2 tris
                // Each pair of neighbouring rings is joined by two triangles per circle step,
                // built from the current and next ring indices.
                for ( int i = 0; i < numVertRings - 1; ++i )
                {
                    int baseIndex = i * numCircleStepsCollider;
                    int baseIndexNext = ( i + 1 ) * numCircleStepsCollider;
                    for ( int j = 0; j < numCircleStepsCollider; ++j )
                    {
                        // Wraps the last step back to vertex 0 of the ring, closing the tube; with
                        // 8 steps, j=7 pairs with 0.
                        int jUBnd = ( j + 1 ) % numCircleStepsCollider;
                        // make 2 triangles for each "face"
                        indexBuffer.Add( baseIndex + j );
                        indexBuffer.Add( baseIndexNext + j );
                        indexBuffer.Add( baseIndex + jUBnd );

                        indexBuffer.Add( baseIndexNext + j );
                        indexBuffer.Add( baseIndexNext + jUBnd );
                        indexBuffer.Add( baseIndex + jUBnd );
                    }
                }
                // Clearing first drops the old triangles, so the new vertex array may differ in
                // size from the previous mesh without clashing with old indices.
                mesh.Clear();
                mesh.vertices = meshVerts;
                mesh.normals = meshNormals;
                mesh.SetTriangles( indexBuffer, 0 );
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
            }

            /// <summary>
            /// One reference-mesh vertex gathered into a single value.
            /// </summary>
            public struct VertexInfo
            {
                public Vector3 pos;
                public Vector3 normal;
                public Vector2 uv;
                public VertexInfo( Vector3 p, Vector3 n, Vector2 t ) { pos = p; normal = n; uv = t; }
            }

            /// <summary>
            /// A pair of vertex indices; in allContourEdges they index the reference mesh, in
            /// contourEdges they index contourVerts.
            /// </summary>
            public struct EdgeInfo
            {
                public int v0;
                public int v1;
                public EdgeInfo( int vert0, int vert1 ) { v0 = vert0; v1 = vert1; }
            }

            /// <summary>
            /// Splits referenceMesh's vertices with IsLeft, then keeps each edge whose two vertices
            /// are both left in a triangle that also has a right vertex, which is the boundary of
            /// the left half along the symmetry plane. A triangle with one left vertex adds
            /// nothing, and an edge shared by two such triangles is added once per triangle.
            /// referenceMesh needs normals and UVs for every vertex.
            /// </summary>
            public void ExtractVisualContour()
            {
                contourVerts.Clear();
                contourEdges.Clear();

                List<int> leftList = new List<int>(); // list of all vert indices on the left side of the symmetry axis
                List<int> rightList = new List<int>(); // list of all vert indices on the right side of the symmetry axis
                VertexInfo[] refVerts = new VertexInfo[referenceMesh.vertexCount];
                Vector3[] refVertsPos = referenceMesh.vertices;
                Vector3[] refVertsNormals = referenceMesh.normals;
                Vector2[] refVertsUV = referenceMesh.uv;
                for ( int i = 0; i < refVertsPos.Length; ++i )
                {
                    VertexInfo info = new VertexInfo( refVertsPos[i], refVertsNormals[i], refVertsUV[i] );
                    refVerts[i] = info;
                    if ( IsLeft( info.pos ) )
                        leftList.Add( i );
                    else
                        rightList.Add( i );
                }

                List<EdgeInfo> allContourEdges = new List<EdgeInfo>();
                int[] refTris = referenceMesh.triangles;
                for ( int i = 0; i < refTris.Length; i += 3 )
                {
                    int o0 = refTris[i + 0];
                    int o1 = refTris[i + 1];
                    int o2 = refTris[i + 2];
                    bool l0 = leftList.Contains( o0 );
                    bool l1 = leftList.Contains( o1 );
                    bool l2 = leftList.Contains( o2 );
                    bool allLeft = l0 & l1 & l2;
                    // Example: triangle (3,7,9) with 3 and 7 left and 9 right adds edge (3,7); if
                    // all three are left, or none, the triangle is skipped.
                    if ( !allLeft && ( l0 || l1 || l2 ) )
                    {
                        if ( l0 & l1 )
                            allContourEdges.Add( new EdgeInfo( o0, o1 ) );
                        else if ( l0 & l2 )
                            allContourEdges.Add( new EdgeInfo( o0, o2 ) );
                        else if ( l1 & l2 )
                            allContourEdges.Add( new EdgeInfo( o1, o2 ) );
                    }
                }

                // now construct the mapping from vertex indices to their position in the contour Vert list
                Dictionary<int, int> oldIndexToNewIndex = new Dictionary<int, int>( leftList.Count );
                // Left vertices get new indices 0..count-1 in leftList order, so contourVerts
                // holds only the left half.
                for ( int i = 0; i < leftList.Count; ++i )
                {
                    int oldIndex = leftList[i];
                    VertexInfo refVert = refVerts[oldIndex];
                    ContourVertex contVert = GetContourVertex( refVert );
                    contourVerts.Add( contVert );
                    int newIndex = i;
                    oldIndexToNewIndex[oldIndex] = newIndex;
                }

                // now, we just need to transfer all of the edges from allContourEdges to contourEdges
                for ( int i = 0; i < allContourEdges.Count; ++i )
                {
                    EdgeInfo e = allContourEdges[i];
                    // Both ends of every kept edge are left vertices, so these lookups always find
                    // a key.
                    int o0 = oldIndexToNewIndex[e.v0];
                    int o1 = oldIndexToNewIndex[e.v1];
                    contourEdges.Add( new EdgeInfo( o0, o1 ) );
                }

            }

            /// <summary>
            /// Values equal to 0 count as left, so vertices lying on the symmetry plane join the
            /// left half.
            /// </summary>
            private bool IsLeft( Vector3 vert )
            {
                switch ( symmetryAxis )
                {
                    case Axis.X:
                        return vert.x <= 0;
                    case Axis.Y:
                        return vert.y <= 0;
                    case Axis.Z:
                        return vert.z <= 0;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// A reference vertex flattened onto the plane of symmetry: two position and two normal
            /// components, plus the U texture coordinate.
            /// </summary>
            public struct ContourVertex
            {
                public Vector2 pos;
                public Vector2 normal;
                public float u;
            }

            /// <summary>
            /// Drops the symmetry-axis component and keeps the other two: X gives (z, y), Y gives
            /// (x, z), Z gives (x, y). With axis Z, position (1,2,-3) becomes (1,2). u is always
            /// uv.x.
            /// </summary>
            private ContourVertex GetContourVertex( VertexInfo v )
            {
                ContourVertex cv = new ContourVertex();
                switch ( symmetryAxis )
                {
                    case Axis.X:
                        cv.pos = new Vector2( v.pos.z, v.pos.y );
                        cv.normal = new Vector2( v.normal.z, v.normal.y );
                        cv.u = v.uv.x;
                        break;
                    case Axis.Y:
                        cv.pos = new Vector2( v.pos.x, v.pos.z );
                        cv.normal = new Vector2( v.normal.x, v.normal.z );
                        cv.u = v.uv.x;
                        break;
                    case Axis.Z:
                        cv.pos = new Vector2( v.pos.x, v.pos.y );
                        cv.normal = new Vector2( v.normal.x, v.normal.y );
                        cv.u = v.uv.x;
                        break;
                }


                return cv;
            }
        }
    }
}
