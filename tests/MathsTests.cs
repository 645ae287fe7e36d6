/*
 * Checks the shared maths layer against hand-worked numbers: easing curves, timed interpolators
 * and the component that applies one per frame, Bezier and Hermite curves and splines, 2D lines
 * and boxes, ray and axis helpers, a damped spring, and Utils conversions, packing and containers.
 * Near compares with an absolute tolerance per component, so a vector check fails on any single
 * axis. Tests that use game objects start with PlayerLoop.Reset and advance time only through
 * Frame and Run.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.Cameras;
using Shared.Maths;
using UnityEngine;
using Xunit;
using IT = Shared.Maths.InterpolationType;

public class MathsTests
{
    /// <summary>
    /// Passes when the absolute difference is at most tol, 1e-4 by default; the vector overloads
    /// apply it to each component, not to the distance between the vectors.
    /// </summary>
    static void Near(float e, float a, float tol = 1e-4f) => Assert.True(Math.Abs(e - a) <= tol, $"expected {e}, got {a}");
    static void Near(Vector3 e, Vector3 a, float tol = 1e-4f) { Near(e.x, a.x, tol); Near(e.y, a.y, tol); Near(e.z, a.z, tol); }
    static void Near(Vector2 e, Vector2 a, float tol = 1e-4f) { Near(e.x, a.x, tol); Near(e.y, a.y, tol); }
    static Vector3 V(float x, float y, float z = 0f) => new Vector3(x, y, z);
    static Vector2 P(float x, float y) => new Vector2(x, y);

    // A game component whose value the framework tweens.
    public class Gauge : MonoBehaviour, IInterpolableComponent<float>
    {
        public float value;
        /// <summary>
        /// Reads and writes the value field directly, so each tween step lands in the field the
        /// test inspects.
        /// </summary>
        public float InterpolableElem { get { return value; } set { this.value = value; } }
    }

    [Fact]
    public void InterpolationComponentTweensTheTargetsValueOverFrames()
    {
        PlayerLoop.Reset();
        var gauge = new GameObject("gauge").AddComponent<Gauge>();
        var tween = new GameObject("tween").AddComponent<FloatInterpolationComponent>();
        tween.target = gauge.gameObject;
        tween.interpolationType = InterpolationType.Quadratic;
        PlayerLoop.Frame(0.1f); // Start finds the gauge and builds the interpolator
        gauge.value = 2f;
        // The tween starts from the gauge's value at this call, 2, as the expected values run from
        // 2 to 12 over 1 s.
        tween.StartInterpolation(12f, 1f);
        PlayerLoop.Frame(0.25f);
        PlayerLoop.Frame(0.25f);
        Near(2f + 10f * 0.25f, gauge.value); // quadratic: half the time, a quarter of the way
        // This brings elapsed time to 1.25 s, past the 1 s duration.
        PlayerLoop.Run(0.75f, 0.25f);
        Near(12f, gauge.value); // overrun clamps to the end
        // Once finished, the tween no longer writes, so this value survives the next frame.
        gauge.value = 0f;
        PlayerLoop.Frame(0.1f);
        Assert.Equal(0f, gauge.value); // finished: no longer written
    }

    /// <summary>
    /// Each row gives a curve, an input and the expected output. Quadratic2 and Cubic2 mirror
    /// Quadratic and Cubic as ease-outs, 1 - (1 - 0.5)^2 = 0.75; QuadraticOver and BackOut go above
    /// 1; at t = 0.5 the Exp rows fall further below linear as the number grows: 1/3, 1/6, 1/11.
    /// </summary>
    [Theory]
    [InlineData(IT.Linear, 0.3f, 0.3f)]
    [InlineData(IT.Quadratic, 0.5f, 0.25f)]
    [InlineData(IT.Sine, 1f / 3f, 0.5f)] // sin(pi/6)
    [InlineData(IT.Sine2, 0.25f, 0.1464466f)] // 0.5 - 0.5 sin(pi/4)
    [InlineData(IT.Quadratic2, 0.5f, 0.75f)]
    [InlineData(IT.QuadraticOver, 0.75f, 1.125f)]
    [InlineData(IT.Cubic, 0.5f, 0.125f)]
    [InlineData(IT.Cubic2, 0.5f, 0.875f)] // 1 - (1 - x)^3
    [InlineData(IT.LinearSine, 0.5f, 0.4f)] // 0.5 + 0.1 sin(1.5 pi)
    [InlineData(IT.QuadraticSine, 0.5f, 0.7457107f)] // 0.675 - 0.1 sin(1.75 pi)
    [InlineData(IT.BackOut, 0.5f, 1.375f)]
    [InlineData(IT.HalfLinearHalfQuad, 0.5f, 0.375f)]
    [InlineData(IT.QuadraticBounce, 0.75f, 0.875f)] // 1.125 folded below 1
    [InlineData(IT.QuadraticBounce, 0.25f, 0.625f)] // below 1: not folded
    [InlineData(IT.Exp2, 0.5f, 1f / 3f)]
    [InlineData(IT.Exp5, 0.5f, 1f / 6f)]
    [InlineData(IT.Exp10, 0.5f, 1f / 11f)]
    [InlineData(IT.Count, 0.3f, 0.3f)] // not a curve: linear
    public void EasingCurvesGiveTheirShapeInside(InterpolationType type, float t, float expected)
    {
        Near(expected, BasicInterpolation.Interpolate(type, t));
    }

    [Fact]
    public void EveryEasingCurveRunsFromZeroToOne()
    {
        // Stepping the enum by one from Linear up to Count assumes its members are numbered
        // without gaps; the overshooting curves must still land exactly on 0 and 1.
        for (var type = InterpolationType.Linear; type < InterpolationType.Count; type++)
        {
            Near(0f, BasicInterpolation.Interpolate(type, 0f));
            Near(1f, BasicInterpolation.Interpolate(type, 1f));
        }
    }

    [Fact]
    public void TimedInterpolatorAdvancesClampsRestartsAndFinishes()
    {
        var f = new TimedFloatInterpolator(InterpolationType.Linear);
        f.Init(10f, 20f, 2f);
        // Init takes start, end and duration: 0.5 s of 2 s is a quarter, giving 10 + 10 × 0.25 =
        // 12.5.
        Near(12.5f, f.Update(0.5f));
        Near(12.5f, f.Value); // reading does not advance
        Assert.True(f.Active);
        Near(20f, f.Update(2f)); // 2.5 s of 2: clamped to the end
        Assert.True(f.Finished);

        f.Init(0f, 4f, 1f, InterpolationType.Quadratic); // restarts from zero elapsed time
        Assert.True(f.Active);
        // Quadratic at half time is a quarter of the way: 4 × 0.25 = 1.
        Near(1f, f.Update(0.5f));
        f.ForceFinish();
        Assert.True(f.Finished);
        Near(4f, f.Value);

        f.Init(1f, 5f, 0f); // no duration: the end at once
        Assert.False(f.Active);
        Assert.Equal(5f, f.Update(0.1f));

        // The blend (a, b, t) => b * t ignores the start, so half time gives 5 × 0.5 = 2.5 instead
        // of the 3 that a linear blend from 1 would give.
        f.Init(1f, 5f, 1f, (a, b, t) => b * t, InterpolationType.Linear); // caller's blend
        Near(2.5f, f.Update(0.5f));
    }

    [Theory]
    [InlineData(350f, 10f, 0f, 10f)] // across 0 the short way
    [InlineData(170f, -170f, 180f, 190f)] // across 180 the short way
    [InlineData(0f, 270f, -45f, -90f)] // 270 up is 90 down
    public void EulerAnglesInterpolatorTurnsTheShortWay(float from, float to, float half, float end)
    {
        // The expected values are not wrapped into one range: 350 to 10 passes 0 and ends at 10,
        // while 170 to -170 ends at 190.
        var e = new TimedEulerAnglesInterpolator();
        e.Init(V(from, 0f, from), V(to, 0f, to), 1f);
        // Update adds time, so the second 0.5 s reaches the end of the 1 s run.
        Near(V(half, 0f, half), e.Update(0.5f));
        Near(V(end, 0f, end), e.Update(0.5f));
    }

    [Fact]
    public void ColourInterpolatorsTruncateBytesAndDoNotClampChannels()
    {
        var c32 = new TimedColor32Interpolator();
        c32.Init(new Color32(0, 255, 10, 255), new Color32(255, 0, 20, 255), 2f);
        // Half of 0 to 255 is 127.5, stored as 127, so channels are truncated; 10 to 20 gives 15
        // and alpha stays 255.
        Color32 c = c32.Update(1f);
        Assert.Equal(new byte[] { 127, 127, 15, 255 }, new[] { c.r, c.g, c.b, c.a });

        var col = new TimedColorInterpolator(InterpolationType.BackOut);
        col.Init(new Color(0f, 1f, 0f, 1f), new Color(1f, 0f, 0f, 1f), 1f);
        Color o = col.Update(0.5f); // BackOut(0.5) = 1.375
        // At 1.375 of the way, red goes from 0 to 1.375 and green from 1 to -0.375, outside 0 to
        // 1, while alpha stays 1.
        Near(1.375f, o.r); Near(-0.375f, o.g); Near(1f, o.a);
    }

    [Fact]
    public void BezierHitsEndsWeighsBernsteinAndDifferentiates()
    {
        var b = new BezierCubicInterpolationVector3(V(0, 0), V(1, 2), V(3, 2), V(4, 0));
        // t is clamped to 0..1, so -1 and 2 give the first and last control points.
        Assert.Equal(V(0, 0), b.Get(-1f));
        Assert.Equal(V(4, 0), b.Get(2f));
        // At t = 0.5, x = (0 + 3·1 + 3·3 + 4) / 8 = 2 and y = (3·2 + 3·2) / 8 = 1.5.
        Near(V(2f, 1.5f), b.Get(0.5f)); // 1/8, 3/8, 3/8, 1/8
        Near(V(3, 6), b.GetTangent(0f)); // 3 (p1 - p0)
        Near(V(3, -6), b.GetTangent(1f)); // 3 (p3 - p2)
        // The derivative 3[(1-t)^2 (p1-p0) + 2t(1-t)(p2-p1) + t^2 (p3-p2)] at 0.5 is 3[(0.25, 0.5)
        // + (1, 0) + (0.25, -0.5)] = (4.5, 0).
        Near(V(4.5f, 0), b.GetTangent(0.5f));
    }

    [Fact]
    public void BezierArcLengthHelpersFollowDistanceNotT()
    {
        // Straight x from 0 to 3 run as 3(3t^2 - 2t^3): slow at both ends.
        var b = new BezierCubicInterpolationVector3(V(0, 0), V(0, 0), V(3, 0), V(3, 0));
        // The length estimate is only checked to 1e-3; an argument of 1 yields 0.
        Near(3f, b.EstimateLength(), 1e-3f);
        Assert.Equal(0f, b.EstimateLength(1));
        // GetTAtProp clamps the proportion of length to 0..1 and returns the t that covers that
        // share of distance, not the share itself.
        Assert.Equal(0f, b.GetTAtProp(-0.5f));
        Assert.Equal(1f, b.GetTAtProp(1.5f));
        Near(0.3263518f, b.GetTAtProp(0.25f), 1e-3f); // root of 3t^2 - 2t^3 = 1/4
        Near(0.5f, b.GetTAtProp(0.5f), 1e-3f);

        float[] ts = b.CreateEvenlyDistributedTs(3); // symmetric curve: middle at t = 0.5
        Near(0f, ts[0]); Near(0.5f, ts[1], 1e-3f); Near(1f, ts[2]);
        // Control points a third apart give constant speed, so even distance means even t.
        ts = new BezierCubicInterpolationVector3(V(0, 0), V(1, 0), V(2, 0), V(3, 0)).CreateEvenlyDistributedTs(5);
        for (int i = 0; i < 5; i++) Near(i / 4f, ts[i], 2e-3f); // uniform speed: even t
    }

    [Fact]
    public void HermiteMatchesEndPointsAndDerivatives()
    {
        // The arguments are start point, start tangent, end point and end tangent, as the clamped
        // Get and GetTangent checks show.
        var h = new HermiteCubicInterpolationVector3(V(0, 0), V(0, 4), V(2, 0), V(0, -4));
        Assert.Equal(V(0, 0), h.Get(-1f));
        Assert.Equal(V(2, 0), h.Get(1f));
        // 0.5·(2,0) + (1/8)·(0,4) − (1/8)·(0,−4) = (1, 1).
        Near(V(1, 1), h.Get(0.5f)); // h = 1/2, 1/8, 1/2, -1/8
        Assert.Equal(V(0, 4), h.GetTangent(-1f));
        Assert.Equal(V(0, -4), h.GetTangent(3f));
        Near(V(0, 4), h.GetTangent(1e-4f), 2e-3f);
        // −0.25·(0,4) + 1.5·(2,0) − 0.25·(0,−4) = (3, 0).
        Near(V(3, 0), h.GetTangent(0.5f)); // h' = -3/2, -1/4, 3/2, -1/4

        // Both tangents equal the 3-unit chord, which makes x = 3t exactly.
        float[] ts = new HermiteCubicInterpolationVector3(V(0, 0), V(3, 0), V(3, 0), V(3, 0)).CreateEvenlyDistributedTs(5);
        for (int i = 0; i < 5; i++) Near(i / 4f, ts[i], 2e-3f); // x = 3t: even t
    }

    [Fact]
    public void BezierSplinePicksSegmentsAndSharesTangentsAtJoints()
    {
        var s = new BezierSplineVector3();
        // Each segment joins two neighbouring points, with inner control points at point + tangent
        // and next point − tangent.
        s.Set(new List<BezierSpline<Vector3>.PairPointTangent> {
            new BezierSpline<Vector3>.PairPointTangent(V(0, 0), V(1, 0)),
            new BezierSpline<Vector3>.PairPointTangent(V(3, 0), V(1, 0)),
            new BezierSpline<Vector3>.PairPointTangent(V(3, 3), V(0, 1)) });
        // MaxT is the segment count: three points give two segments, and the whole part of t picks
        // one.
        Assert.Equal(2f, s.MaxT);
        Near(V(1.5f, 0), s.Get(0.5f)); // segment 0: 0, 1, 2, 3 on x
        // At local t 0.5, x = (3 + 12 + 9 + 3) / 8 = 3.375 and y = (0 + 0 + 6 + 3) / 8 = 1.125.
        Near(V(3.375f, 1.125f), s.Get(1.5f)); // segment 1: (3,0) (4,0) (3,2) (3,3)
        Assert.Equal(V(0, 0), s.Get(-1f));
        Assert.Equal(V(3, 3), s.Get(2f));
        Near(V(3, 0), s.GetTangent(0.9999f), 1e-3f); // 3 x tangent from both sides of the joint
        Near(V(3, 0), s.GetTangent(1f));
        // A t past MaxT clamps to the end, where the tangent is 3 × (0,1).
        Near(V(0, 3), s.GetTangent(5f));

        s.Set(new List<BezierSpline<Vector3>.PairPointTangent> { new BezierSpline<Vector3>.PairPointTangent(V(9, 9), V(1, 0)) });
        Assert.Equal(2, s.NumInterpolators); // one point: the old spline stays
        Assert.Null(s.GetInterpolator(2));
        s.Clear();
        Assert.Equal(Vector3.zero, s.Get(0.5f));
    }

    [Fact]
    public void SplineObjectBuildsEvenRingsAlongItsNodes()
    {
        PlayerLoop.Reset();
        var so = new GameObject("spline").AddComponent<SplineObject>();
        // Two steps per segment, with both ends included, give 3 rings; 4 points per ring give 12
        // vertices, and 2 × 4 quads × 2 triangles × 3 indices = 48.
        so.numStepsPerSplineCollider = 2;
        so.numCircleStepsCollider = 4;
        so.circleColliderRadius = 1f;
        foreach (float z in new[] { 0f, 10f })
        {
            var n = new GameObject("node").AddComponent<SplineObjNode>();
            n.transform.position = V(0, 0, z);
            n.tangentSize = 10f / 3f; // control points a third apart: uniform speed
            so.AddNode(n);
        }
        var mesh = new Mesh();
        so.GenerateColliderMesh(ref mesh);
        Assert.Equal(12, mesh.vertices.Length); // 3 rings of 4
        Assert.Equal(2 * 4 * 6, mesh.triangles.Length);
        for (int ring = 0; ring < 3; ring++)
        {
            float z = 5f * ring; // equal arc length apart
            // Each ring starts at up and turns toward right, at radius 1 around the axis.
            Near(V(0, 1, z), mesh.vertices[ring * 4], 2e-2f); // angle 0 on up
            Near(V(1, 0, z), mesh.vertices[ring * 4 + 1], 2e-2f); // a quarter turn on right
            Near(V(1, 0, 0), mesh.normals[ring * 4 + 1]);
        }
    }

    [Fact]
    public void Line2DIntersectsSolvesBothBranchesAndRejectsParallels()
    {
        // t and s are fractions along the first and second lines: (1,0) is 1 of 4 along the first
        // and 1 of 4 up the second from y = -1.
        Assert.True(Line2D.Intersect(new Line2D(P(0, 0), P(4, 0)), new Line2D(P(1, -1), P(1, 3)), out float t, out float s, out Vector2 p));
        Near(0.25f, t); Near(0.25f, s); Near(P(1, 0), p);

        var vertical = new Line2D(P(2, -2), P(2, 2));
        var diagonal = new Line2D(P(0, 0), P(4, 4));
        Assert.True(Line2D.IntersectSegments(vertical, diagonal, out t, out s, out p)); // t = 1 counts
        Near(1f, t); Near(0.5f, s); Near(P(2, 2), p);
        Assert.True(Line2D.IntersectVerticalSegments(vertical, diagonal, out t, out s, out p));
        Near(1f, t); Near(P(2, 2), p);
        // Two vertical lines are parallel, so no hit is reported.
        Assert.False(Line2D.IntersectVertical(vertical, new Line2D(P(5, 0), P(5, 1)), out t, out s, out p));

        // Both slopes are 1, so the lines are parallel and no hit is reported.
        Assert.False(Line2D.Intersect(diagonal, new Line2D(P(1, 0), P(3, 2)), out t, out s, out p));
        var shortA = new Line2D(P(0, 0), P(1, 0));
        var shortB = new Line2D(P(3, -1), P(3, 1));
        Assert.True(Line2D.Intersect(shortA, shortB, out t, out s, out p));
        Near(3f, t); Near(P(3, 0), p); // infinite lines: beyond the end
        // As segments, t = 3 lies beyond the end of the first one, so there is no hit.
        Assert.False(Line2D.IntersectSegments(shortA, shortB, out t, out s, out p));
    }

    [Fact]
    public void Line2DMeasuresSideAndDistance()
    {
        var l = new Line2D(P(0, 0), P(4, 0));
        // GetT projects onto the line as a fraction of its length: x of 2 out of 4 gives 0.5
        // whatever the y.
        Near(0.5f, l.GetT(P(2, 5)));
        Near(-2f, l.MinDistanceToPoint(P(1, 2))); // signed: left of the direction
        Near(2f, l.MinDistanceToPoint(P(1, -2)));
        // This overload also reports t, the projection as a fraction: 6 / 4 = 1.5, past the end.
        Near(3f, l.MinDistanceToPoint(P(6, 3), out float t)); // infinite line
        Near(1.5f, t);
        // The segment version clamps t to 1 and measures to the end (4,0): sqrt(2² + 3²) = sqrt
        // 13.
        Near(Mathf.Sqrt(13f), l.MinDistanceSegmentToPoint(P(6, 3), out t)); // to the end
        Near(1f, t);
    }

    [Fact]
    public void CircleSegmentAndBoxOverlapTests()
    {
        var l = new Line2D(P(0, 0), P(10, 0));
        // The centre is 2 from the segment, so a radius of 2.5 overlaps.
        Assert.True(MathUtils.CheckIntersection(l, P(4, 2), 2.5f));
        Assert.False(MathUtils.CheckIntersection(l, P(4, 2), 2f)); // touching is not inside
        // Past the end, the distance is taken to the end point (10,0), here 2.
        Assert.True(MathUtils.CheckIntersection(l, P(12, 0), 2.5f)); // near the end point
        Assert.False(MathUtils.CheckIntersection(l, P(12, 0), 1.5f));
        // Boxes are given as min and max corners; sharing only the corner (1,1) counts as overlap,
        // unlike the circle case, while a 0.1 gap does not.
        Assert.True(MathUtils.CheckAABBIntersection(P(0, 0), P(1, 1), P(1, 1), P(2, 2)));
        Assert.False(MathUtils.CheckAABBIntersection(P(0, 0), P(1, 1), P(0, 1.1f), P(2, 2)));
    }

    [Theory]
    [InlineData(1.2f, true)]
    [InlineData(1.3f, false)] // only the diamond's own diagonal axis separates them
    [InlineData(3f, false)]
    public void OBB2DUsesBothBoxesAxes(float c, bool overlap)
    {
        // Along (1,1)/√2 the square reaches 2/√2 ≈ 1.414, and the diamond starts at (2c − 0.5)/√2:
        // 1.344 for c = 1.2 but 1.485 for c = 1.3. On x and y the ranges 0..1 and c−0.5..c+0.5
        // still overlap. Both argument orders must agree.
        var square = new OBB2D(P(0, 0), P(1, 0), P(1, 1), P(0, 1));
        var diamond = new OBB2D(P(c - 0.5f, c), P(c, c + 0.5f), P(c + 0.5f, c), P(c, c - 0.5f));
        Assert.Equal(overlap, OBB2D.Intersect(square, diamond));
        Assert.Equal(overlap, OBB2D.Intersect(diamond, square));
    }

    [Fact]
    public void RayHelpersProjectAndHitPlanes()
    {
        var ray = new Ray(V(0, 0, 0), V(0, 0, 2));
        Near(3f, MathUtils.DistRayToPoint(ray, V(3, 0, 4)));
        // t is signed and not clamped, since the point lies behind the origin at t = -4. Unity
        // normalises a Ray's direction, so t is in world units even though the direction given has
        // length 2.
        Near(3f, MathUtils.DistRayToPoint(ray, V(3, 0, -4), out float t, out Vector3 q));
        Near(-4f, t); Near(V(0, 0, -4), q);

        // The arguments after the ray are the plane normal and a point on it: the plane y = 1 is
        // hit at (0,1,0), 4 units down from y = 5.
        Near(V(0, 1, 0), MathUtils.RayPlaneIntersection(new Ray(V(0, 5, 0), V(0, -1, 0)), V(0, 2, 0), V(7, 1, 3), out t));
        Near(4f, t);
        // A ray parallel to the plane gives the zero vector and t = -1.
        Assert.Equal(Vector3.zero, MathUtils.RayPlaneIntersection(new Ray(V(0, 5, 0), V(1, 0, 0)), V(0, 1, 0), V(0, 1, 0), out t));
        Assert.Equal(-1f, t);
    }

    [Theory]
    [InlineData(0f, 0f, 5f)]
    [InlineData(0f, 1f, 0f)]
    [InlineData(1f, 0f, 0f)]
    [InlineData(-1f, 0f, 0f)]
    [InlineData(-3f, 4f, 0f)]
    public void OrthonormalAxesAreUnitPerpendicularAndCrossToForward(float x, float y, float z)
    {
        // The rows include forward straight up and along ±X; in every case the axes must be unit
        // length and perpendicular, with right × up = forward.
        MathUtils.CalculateOrthoNormalAxii(V(x, y, z), out Vector3 fwd, out Vector3 right, out Vector3 up);
        Near(V(x, y, z).normalized, fwd);
        Near(1f, right.magnitude); Near(1f, up.magnitude);
        Near(0f, Vector3.Dot(right, fwd)); Near(0f, Vector3.Dot(up, fwd)); Near(0f, Vector3.Dot(up, right));
        Near(fwd, Vector3.Cross(right, up));
    }

    [Fact]
    public void OrthonormalAxesForAForwardAlongXToFloatPrecision()
    {
        // The forward of an object turned 90 degrees to the right: (0.99999994, 0, 6e-8).
        Vector3 fwd = Quaternion.Euler(0f, 90f, 0f) * Vector3.forward;
        MathUtils.CalculateOrthoNormalAxiiFwd(fwd, out Vector3 right, out Vector3 up);
        Near(1f, right.magnitude); Near(1f, up.magnitude);
        Near(fwd, Vector3.Cross(right, up));
    }

    [Fact]
    public void TentativeAxesAreMadePerpendicular()
    {
        Vector3 up = V(0, 1, 1);
        // The forward stays fixed, and the tentative up (0,1,1) loses its forward part and is
        // normalised to (0,1,0).
        MathUtils.CalculateOrthoNormalAxiiFwdTentativeUp(V(0, 0, 2), ref up, out Vector3 right);
        Near(V(0, 1, 0), up); Near(V(1, 0, 0), right);
        Vector3 fwd = V(0, 1, 1);
        // Here up stays fixed and the tentative forward is corrected instead.
        MathUtils.CalculateOrthoNormalAxiiUpTentativeFwd(V(0, 1, 0), ref fwd, out right);
        Near(V(0, 0, 1), fwd); Near(V(1, 0, 0), right);
    }

    [Fact]
    public void AngleHelpersWrapAndConvert()
    {
        // Radians wrap into a signed range, so 2.5π and −1.5π both become π/2; the positive
        // version maps −0.5π to 1.5π.
        Near(Mathf.PI / 2f, MathUtils.NormalizeAngle(2.5f * Mathf.PI));
        Near(Mathf.PI / 2f, MathUtils.NormalizeAngle(-1.5f * Mathf.PI));
        Near(1.5f * Mathf.PI, MathUtils.NormalizeAnglePositive(-0.5f * Mathf.PI));
        Assert.Equal(-170f, MathUtils.NormalizeAngleDegs(190f));
        Assert.Equal(-180f, MathUtils.NormalizeAngleDegs(-540f)); // the end stays
        // 360 stays 360, and below, 180 stays 180: like −180 above, the end of the range is kept,
        // while 725 wraps to 5.
        Assert.Equal(V(270f, 5f, 360f), MathUtils.NormalizeAnglesPositiveDegs(V(-90f, 725f, 360f)));
        Assert.Equal(V(-90f, 5f, 180f), MathUtils.NormalizeAnglesDegs(V(270f, 725f, 180f)));
        // RotateVector turns counter-clockwise by radians; MirrorDirection reflects (1,-1) across
        // the surface with normal (0,1).
        Near(P(0, 1), MathUtils.RotateVector(P(1, 0), Mathf.PI / 2f));
        Near(P(1, 1), MathUtils.MirrorDirection(P(1, -1), P(0, 1)));
        Near(0.5f, MathUtils.GetSineInterpolation(1f / 3f));
        Near(0.1464466f, MathUtils.GetSmoothSineInterpolation(0.25f));
    }

    [Fact]
    public void PolarCoordinatesRoundTrip()
    {
        Near(P(0, 2), MathUtils.PolarToEuclideanCoords(Mathf.PI / 2f, 2f));
        // The angle is signed, so straight down gives −π/2; at the origin the angle is 0.
        MathUtils.EuclideanToPolar(P(0, -3), out float a, out float r);
        Near(-Mathf.PI / 2f, a); Near(3f, r);
        MathUtils.EuclideanToPolar(Vector2.zero, out a, out r);
        Assert.Equal(0f, a);

        Near(V(0, 0, 2), MathUtils.PolarToEuclideanCoords(Mathf.PI / 2f, 0f, 2f)); // yaw from +X to +Z
        MathUtils.EuclideanToPolar(MathUtils.PolarToEuclideanCoords(0.3f, 0.4f, 2f), out float yaw, out float pitch, out r);
        Near(0.3f, yaw); Near(0.4f, pitch); Near(2f, r);
    }

    [Fact]
    public void SpherePointsLieOnTheSphere()
    {
        Vector3 c = V(1, 2, 3);
        List<Vector3> pts = MathUtils.GenerateSpherePoints(5, 3, c, 2f);
        // 2 poles plus 3 rings of 5: the top pole comes first, then the bottom one.
        Assert.Equal(17, pts.Count);
        Near(c + V(0, 2, 0), pts[0]); Near(c - V(0, 2, 0), pts[1]);
        foreach (Vector3 p in pts) Near(2f, (p - c).magnitude);
        // With 3 rings between the poles the latitude step is 45 degrees, so the first ring sits
        // at −45.
        Near(c + 2f * V(Mathf.Cos(Mathf.PI / 4f), -Mathf.Sin(Mathf.PI / 4f), 0), pts[2]); // first ring, angle 0
        Near(pts[2], pts[6]); // uDivs - 1 steps close the ring

        pts = MathUtils.GenerateSpherePointsAlternate(4, 3, c, 2f);
        // 3 rings of 4 and no separate poles; ring 0 collapses onto the bottom pole.
        Assert.Equal(12, pts.Count);
        Near(c - V(0, 2, 0), pts[0]); // rings from -90 to +90 degrees
        // With 4 points a ring steps 90 degrees, so ring 1's half step puts its first point at 45
        // degrees between +X and +Z on the equator.
        Near(c + V(2, 0, 0) * Mathf.Cos(Mathf.PI / 4f) + V(0, 0, 2) * Mathf.Sin(Mathf.PI / 4f), pts[4]); // odd ring: half step
    }

    [Fact]
    public void DampedSpringPullsBackGeometricallyAndClampsInItsFrame()
    {
        // k = 5, damping 10, dt 0.1: damping zeroes the old velocity, so each step keeps 1 - k dt^2 = 0.95
        var spring = new DampedSpringSystem(5f, 10f, V(1, 1, 1));
        // Reset places the spring at zero; the target then jumps to −0.5, leaving an offset of
        // 0.5.
        spring.Reset(Vector3.zero);
        for (int i = 0; i < 10; i++) spring.Update(0.1f, V(-0.5f, 0, 0));
        Near(V(-0.5f + 0.2993685f, 0, 0), spring.Pos); // 0.5 * 0.95^10
        Near(V(-0.1575624f, 0, 0), spring.Vel); // -0.5 * offset after 9 steps
        // Updates without a target keep the last one, so Pos settles at −0.5.
        for (int i = 0; i < 200; i++) spring.Update(0.1f);
        Near(V(-0.5f, 0, 0), spring.Pos);
        spring.Update(0f, V(4, 0, 0)); // no time: no move
        Near(V(-0.5f, 0, 0), spring.Pos);

        // The third argument limits the offset from the target on each axis, in the frame set
        // next.
        var rotated = new DampedSpringSystem(5f, 10f, V(1, 2, 3));
        rotated.SetLocalTransform(V(0, 0, 1), V(0, 1, 0), V(1, 0, 0));
        rotated.Reset(Vector3.zero);
        rotated.Update(0.1f, V(-5, 0, 0)); // 4.75 along local z, limit 3
        // The 4.75 offset is cut to 3 along local z, so Pos = −5 + 3 = −2 and Vel = (−2 − 0) / 0.1
        // = −20.
        Near(V(-2, 0, 0), rotated.Pos);
        Near(V(-20, 0, 0), rotated.Vel); // rebuilt from the clamped move
    }

    [Fact]
    public void UtilsUnitAndColourConversions()
    {
        // km/h converts by dividing by 3.6; 1 mph is 0.44704 m/s.
        Near(10f, Utils.KmhToMs(36f)); Near(36f, Utils.MsToKmh(10f));
        Near(0.44704f, Utils.MphToMs(1f)); Near(1f, Utils.MsToMph(0.44704f));

        Color c = Utils.HSVToRGB(0.5f, 0.5f, 0.8f); // 180 deg: r = v (1 - s)
        Near(0.4f, c.r); Near(0.8f, c.g); Near(0.8f, c.b);
        c = Utils.HSVToRGB(0.25f, 1f, 1f); // 90 deg: X = 0.5
        Near(0.5f, c.r); Near(1f, c.g); Near(0f, c.b);
        Utils.RGBToHSV(new Color(0.4f, 0.8f, 0.8f), out float h, out float s, out float v);
        Near(0.5f, h); Near(0.5f, s); Near(0.8f, v);
        Utils.RGBToHSV(new Color(1f, 0f, 0.5f), out h, out s, out v); // -30 deg wraps to 330
        Near(330f / 360f, h); Near(1f, s);
        Utils.RGBToHSV(new Color(0.3f, 0.3f, 0.3f), out h, out s, out v);
        // Grey has no hue or saturation, so both come back exactly 0.
        Assert.Equal(0f, h); Assert.Equal(0f, s); Near(0.3f, v);

        // A 0x prefix is accepted; 0x80 is 128, and alpha defaults to 1.
        c = Utils.ParseHexCol("0xFF8000");
        Near(1f, c.r); Near(128f / 255f, c.g); Near(0f, c.b); Near(1f, c.a);
        // With a # prefix the result is black.
        Assert.Equal(new Color(0f, 0f, 0f), Utils.ParseHexCol("#FF8000"));
        // In the alpha form the first byte pair is alpha, 0x80 giving 128/255, followed by red
        // 0xff.
        c = Utils.ParseHexColAlpha("80ff0000");
        Near(128f / 255f, c.a); Near(1f, c.r); Near(0f, c.g);
    }

    [Fact]
    public void UtilsHashAndTimeStrings()
    {
        Assert.Equal(0xca2e9442u, Utils.Hash("a")); // one-at-a-time test vectors
        Assert.Equal(0x519e91f5u, Utils.Hash("The quick brown fox jumps over the lazy dog"));
        Assert.Equal(0u, Utils.Hash(null));

        // Time strings truncate: 75.456 s gives 15.45, not 15.46, 75.9 gives 1:15, and negative
        // time shows as zero.
        Assert.Equal("1:15.45", Utils.TimeToString(75.456f));
        Assert.Equal("0:00.00", Utils.TimeToString(-3f));
        Assert.Equal("1:15", Utils.TimeToStringMS(75.9f));
        // Hours do not wrap at 24, so 90000 s is 25 hours.
        Assert.Equal("1:02:05", Utils.TimeToStringHMS(3725f));
        Assert.Equal("25:00:00", Utils.TimeToStringHMS(90000f));
        // The timestamp is year, month and day, an underscore, then hours, minutes and seconds,
        // each zero-padded to a fixed width.
        Assert.Equal("20240305_090705", Utils.DateToStringYMDHMS(new DateTime(2024, 3, 5, 9, 7, 5)));
        Assert.Equal("Left Shift", Utils.ConvertToString(KeyCode.LeftShift));
    }

    [Fact]
    public void UtilsPackAndUnpackInMachineOrder()
    {
        // 4 bytes of int, 4 of float and 1 of bool fill the 9-byte buffer, with off advanced by
        // each size.
        var msg = new byte[9];
        int off = 0;
        Utils.PackToByteArray(msg, 0x01020304, ref off);
        Utils.PackToByteArray(msg, -2.5f, ref off);
        Utils.PackToByteArray(msg, true, ref off);
        Assert.Equal(9, off);
        // Bytes are written in machine order, so the low byte 4 comes first on little-endian
        // machines.
        Assert.Equal(BitConverter.IsLittleEndian ? (byte)4 : (byte)1, msg[0]);

        off = 0;
        Assert.True(Utils.UnpackFromArray(msg, out int i, ref off)); Assert.Equal(0x01020304, i);
        Assert.True(Utils.UnpackFromArray(msg, out float f, ref off)); Assert.Equal(-2.5f, f);
        Assert.True(Utils.UnpackFromArray(msg, out bool b, ref off)); Assert.True(b);
        off = 4;
        // A long needs 8 bytes but only 5 remain, so unpacking fails and leaves off unchanged.
        Assert.False(Utils.UnpackFromArray(msg, out long l, ref off)); // 5 bytes left
        Assert.Equal(4, off);

        // Element i sets bit i: elements 0, 2 and 7 give 1 + 4 + 128 = 133.
        Assert.Equal(0b1000_0101, Utils.PackBooleansInByte(new[] { true, false, true, false, false, false, false, true }));
        var flags = new bool[3];
        // Unpacking fills only the array's length: bits 0 to 2 of 0b110 are 0, 1, 1.
        Utils.UnpackBooleansInByte(0b110, ref flags);
        Assert.Equal(new[] { false, true, true }, flags);
    }

    [Fact]
    public void UtilsQuantiseIntoRanges()
    {
        // 0.2 × 255 = 51, and input above 1 clamps to 255.
        Assert.Equal(51, Utils.Convert01FloatToByte(0.2f));
        Assert.Equal(255, Utils.Convert01FloatToByte(1.5f));
        // The range maps onto −32767..32767: 7.5 of 0..10 is 0.5 in −1..1, giving 16383.5, which
        // comes out as 16384; −4 clamps to the bottom.
        Assert.Equal(16384, Utils.ConvertNormalizedFloatToShort(7.5f, 0f, 10f));
        Assert.Equal(-32767, Utils.ConvertNormalizedFloatToShort(-4f, 0f, 10f));
        Near(10f, Utils.ConvertShortToNormalizedFloat(32767, 0f, 10f));
        Near(5f, Utils.ConvertShortToNormalizedFloat(0, 0f, 10f));
        // 5 of 10 is half of 65535, 32767.5, which gives 32768; negatives clamp to 0.
        Assert.Equal(32768, Utils.ConvertNormalizedPositiveFloatToUShort(5f, 10f));
        Assert.Equal(0, Utils.ConvertNormalizedPositiveFloatToUShort(-1f, 10f));
        Near(10f, Utils.ConvertUShortToNormalizedPositiveFloat(65535, 10f));
        Assert.Equal(51, Utils.ConvertNormalizedFloatToByte(-6f, -10f, 10f)); // 0.2 of the range
        Near(-6f, Utils.ConvertByteToNormalizedFloat(51, -10f, 10f));
        // Fixed point scales by the factor: −1.25 × 100 = −125.
        Assert.Equal(-125, Utils.ConvertToFixedPoint(-1.25f, 100));
        Near(-1.25f, Utils.ConvertFromFixedPoint(-125, 100));
        Near(2.7f, Utils.ConvertFromFixedPoint(Utils.ConvertToFixedPoint(2.7f, 10), 10));
    }

    [Fact]
    public void ArrayHelpersAndListArrayShiftAndGrow()
    {
        int[] a = { 1, 2, 3 };
        // {1,2,3} loses index 0 and becomes {2,3}; 9 is inserted at the end to give {2,3,9}, then
        // 7 at index 1.
        Utils.ArrayRemoveAt(ref a, 0);
        Utils.ArrayInsertAt(ref a, 2, 9);
        Utils.ArrayInsertAt(ref a, 1, 7);
        Assert.Equal(new[] { 2, 7, 3, 9 }, a);

        var l = new ListArray<int>(2);
        l.Add(1); l.Add(3); l.Add(4); // full: capacity doubles
        Assert.Equal(4, l.Capacity);
        l.Insert(1, 2);
        l.Insert(4, 5); // at Count: appends
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, l.ToArray());
        l.RemoveAt(0);
        Assert.Equal(new[] { 2, 3, 4, 5 }, l.ToArray());
        // Capacity is 8 here after growing on the fifth item, but reads and removals past Count
        // still throw.
        Assert.Throws<IndexOutOfRangeException>(() => l[4]);
        Assert.Throws<IndexOutOfRangeException>(() => l.RemoveAt(4));
        // Growing from 8 to at least 10 doubles to 16 rather than stopping at 10.
        l.Resize(10); // at least double: 16
        Assert.Equal(16, l.Capacity);
        // Resize(2) keeps the first two items, and trimming leaves an internal array of exactly
        // that length.
        l.Resize(2);
        l.SetCapacityToSize();
        Assert.Equal(new[] { 2, 3 }, l.InternalArray);

        // An empty list trimmed to its size, or made with capacity 0, still grows.
        l.Clear();
        l.SetCapacityToSize();
        l.Add(7);
        var empty = new ListArray<int>(0);
        empty.Insert(0, 8);
        Assert.Equal(new[] { 7 }, l.ToArray());
        Assert.Equal(new[] { 8 }, empty.ToArray());
    }

    [Fact]
    public void LinearFunctionInterpolatesBetweenKnots()
    {
        // The three knots spread evenly over x from 0 to 10, at 0, 5 and 10, and each is mapped
        // from 0..1 to 100..200, giving 100, 200 and 150.
        var f = new LinearFunction(new float[] { 0f, 1f, 0.5f }, 0f, 10f, 100f, 200f);
        Assert.Equal(100f, f.GetValue(-5f), 3);
        // 2.5 is halfway between knots 0 and 1, giving 150; 7.5 is halfway between 1 and 0.5,
        // giving 175; x below 0 clamps to 100.
        Assert.Equal(150f, f.GetValue(2.5f), 3);
        Assert.Equal(200f, f.GetValue(5f), 3);
        Assert.Equal(175f, f.GetValue(7.5f), 3);
    }
}
