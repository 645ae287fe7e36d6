/*
 * Builds a race scene in code and drives a car through it with held keys, then asserts on speed,
 * steering, gear shifts, engine torque, ABS, drifting, skid marks, wheel visuals, the shadow and
 * the exhaust effect. BuildCar and AddWheel assemble the scene. OnFixedStep attaches a probe whose
 * callback samples state on each fixed step. Run advances the loop. Input set with Input.SetState
 * stays held until it is cleared, so the order of SetState and Run calls spells out each
 * manoeuvre.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Render;
using Shared.Vehicle;
using UnityEngine;
using Xunit;

public class CarTests
{
    /// <summary>
    /// Wheel centres sit this far above the body origin, and the tyre box spans plus or minus this
    /// in y and z. A wheel resting on the ground therefore holds the body origin at ground level,
    /// which the first drive test checks.
    /// </summary>
    private const float WheelRadius = 0.35f;

    /// <summary>
    /// The scene a race level holds: flat ground on the Ground layer, the skid-mark manager, the
    /// wheels renderer, and a car as its prefab would be (body with Rigidbody, Car and a box
    /// collider, four wheels with a wheel mesh, front calipers steered through a FakeHierarchy,
    /// a fake shadow), 0.1 m above its resting height.
    /// </summary>
    private static Car BuildCar()
    {
        // Reset comes before any object is created, so the scene holds only what this builder
        // adds.
        PlayerLoop.Reset();
        GameObject ground = new GameObject("Ground");
        ground.layer = LayerMask.NameToLayer("Ground");
        BoxCollider groundBox = ground.AddComponent<BoxCollider>();
        // A centre 0.5 below the origin and a height of 1 put the top face at y = 0, so heights in
        // the tests are measured from the y = 0 plane.
        groundBox.center = new Vector3(0f, -0.5f, 0f);
        groundBox.size = new Vector3(2000f, 1f, 2000f);
        new GameObject("Skidmarks", typeof(SkidmarkManager));

        Material wheelMat = new Material(Shader.Find("Wheels"));
        GameObject wheelsRendererObj = new GameObject("Wheels Renderer");
        wheelsRendererObj.AddComponent<MeshFilter>().mesh = new Mesh();
        // The tyres get this same material in AddWheel. The wheels test expects this renderer to
        // merge the four tyres into one skinned mesh and disable their own renderers.
        wheelsRendererObj.AddComponent<WheelsRenderer>().mat = wheelMat;

        GameObject body = new GameObject("Car");
        body.transform.position = new Vector3(0f, 0.1f, 0f);
        body.AddComponent<Rigidbody>();
        BoxCollider bodyBox = body.AddComponent<BoxCollider>();
        // This box spans y 0.3 to 1.3 above the body origin. It stays clear of the ground while
        // the wheels hold the origin at ground level.
        bodyBox.center = new Vector3(0f, 0.8f, 0f);
        bodyBox.size = new Vector3(1.8f, 1f, 4.2f);
        Car car = body.AddComponent<Car>();
        // The centre of mass carries 35% of the weight on the front axle, as the springs expect.
        car.centerOfMass = new GameObject("Center Of Mass").transform;
        car.centerOfMass.parent = body.transform;
        // With the axles at z = 1.3 and -1.3, the front share is (1.3 - 0.39) / 2.6 = 0.35.
        car.centerOfMass.localPosition = new Vector3(0f, WheelRadius, -0.39f);
        // The order matters to the tests. Wheels[0] must be FL, since its caliper position is
        // checked, and Wheels[2] a rear wheel that never steers.
        car.frontWheels = new[] { AddWheel(body.transform, "FL", -0.8f, 1.3f, wheelMat, true), AddWheel(body.transform, "FR", 0.8f, 1.3f, wheelMat, true) };
        car.rearWheels = new[] { AddWheel(body.transform, "RL", -0.8f, -1.3f, wheelMat, false), AddWheel(body.transform, "RR", 0.8f, -1.3f, wheelMat, false) };

        GameObject shadow = new GameObject("Shadow");
        shadow.transform.parent = body.transform;
        shadow.transform.localPosition = Vector3.zero;
        // This is an empty mesh for FakeCarShadow to fill. The wheels test expects it to become a
        // flat 2 by 4.5 m mesh whose corners sit 0.05 m above the ground.
        shadow.AddComponent<MeshFilter>().mesh = new Mesh();
        shadow.AddComponent<FakeCarShadow>();
        return car;
    }

    /// <summary>
    /// Creates a wheel pivot under the body at (x, WheelRadius, z) with a WheelVisualInfo and a
    /// child tyre carrying a box mesh. For a front wheel it also adds a caliper steered through a
    /// FakeHierarchy. It returns the info for the car's wheel arrays.
    /// </summary>
    private static WheelVisualInfo AddWheel(Transform body, string name, float x, float z, Material mat, bool front)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = body;
        go.transform.localPosition = new Vector3(x, WheelRadius, z);
        WheelVisualInfo info = go.AddComponent<WheelVisualInfo>();

        GameObject tyre = new GameObject(name + " Tyre");
        tyre.transform.parent = go.transform;
        tyre.transform.localPosition = Vector3.zero;
        // A box of a tyre's size: eight corners, twelve triangles.
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) == 0 ? -0.12f : 0.12f, (i & 2) == 0 ? -WheelRadius : WheelRadius, (i & 4) == 0 ? -WheelRadius : WheelRadius);
        Mesh mesh = new Mesh();
        mesh.vertices = corners;
        // There are two triangles for each of the six faces. Each is wound so the cross product of
        // its edges points out of the box, to the same side as its corners' normals. For 0, 2, 1
        // the cross product is along -z, and corner 0 has z = -WheelRadius.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        // The corner positions double as normals. They point away from the tyre centre, which is
        // enough to tell the outside of a face from the inside.
        mesh.normals = corners;
        // The uv and colour channels each get one zeroed entry per corner, matching the length of
        // the vertex array.
        mesh.uv = new Vector2[8];
        mesh.colors = new Color[8];
        mesh.RecalculateBounds();
        tyre.AddComponent<MeshFilter>().mesh = mesh;
        tyre.AddComponent<MeshRenderer>().sharedMaterial = mat;
        // The tyre, not the pivot, is the wheel graphic. The wheels test checks that its renderer
        // gets disabled and that a merged bone sits at its position.
        info.wheel = tyre.transform;

        if (front)
        {
            // The caliper is a root object placed at the wheel's world position, not a child of
            // the body. The wheels test expects FakeHierarchy, with the body as its parent, to
            // keep it at the wheel's body-space point, and steerAxis Y to turn it by the steering
            // angle.
            GameObject caliper = new GameObject(name + " Caliper");
            caliper.transform.position = go.transform.position;
            caliper.AddComponent<FakeHierarchy>().parent = body;
            info.turningElem = caliper.transform;
            info.steerAxis = WheelVisualInfo.SteerAxis.Y;
        }
        return info;
    }

    /// <summary>
    /// Step is called without a null check, so it must be set before the probe's first fixed step,
    /// as OnFixedStep does at once.
    /// </summary>
    private class FixedStepProbe : MonoBehaviour
    {
        public Action Step;
        private void FixedUpdate() { Step(); }
    }

    /// <summary>Runs after the car's own step in every fixed step (it is created after the car).</summary>
    private static void OnFixedStep(Action step) { new GameObject("Probe").AddComponent<FixedStepProbe>().Step = step; }

    /// <summary>
    /// Advances the loop by the given seconds, passing 0.02 s as the step. So Run(1f) covers 50
    /// steps and Run(0.02f) one step, and the step counts asserted in the gearbox test rest on
    /// this.
    /// </summary>
    private static void Run(float seconds) { PlayerLoop.Run(seconds, 0.02f); }

    /// <summary>
    /// World yaw in degrees, taken from eulerAngles and so lying in 0 to 360.
    /// </summary>
    private static float Yaw(Car car) { return car.transform.eulerAngles.y; }

    /// <summary>Degrees turned to the right (negative: to the left) from a yaw.</summary>
    private static float TurnedSince(Car car, float yaw) { return (Yaw(car) - yaw + 540f) % 360f - 180f; }

    /// <summary>
    /// Runs one continuous drive: settle, accelerate with Up, steer right then left, keep driving,
    /// drift with Return and Right, then brake with Down to rest. A probe keeps the engine's RPM
    /// range over the whole run.
    /// </summary>
    [Fact]
    public void KeyboardDrivesTheCarForwardRoundBendsIntoADriftAndToRest()
    {
        Car car = BuildCar();
        int driftsStarted = 0, driftsFinished = 0;
        car.DriftStarted += c => driftsStarted++;
        car.DriftFinished += (c, duration) => driftsFinished++;
        // minRpm starts at MaxValue, so the first sample replaces it.
        float minRpm = float.MaxValue, maxRpm = 0f;
        OnFixedStep(() => { minRpm = Mathf.Min(minRpm, car.engine.RPM); maxRpm = Mathf.Max(maxRpm, car.engine.RPM); });

        // The car is dropped from 0.1 m and given 1 s to settle. It must land on all four wheels
        // with its origin near y = 0 and nearly still.
        Run(1f);
        Assert.Equal(4, car.NumWheelsOnGround);
        Assert.InRange(car.transform.position.y, -0.05f, 0.05f);
        Assert.True(car.GroundSpeed < 0.05f);

        Input.SetState(KeyCode.UpArrow, true);
        float lastSpeed = 0f;
        // Each second of throttle must add more than 1 m/s over the previous second's speed, for
        // four seconds running.
        for (int i = 0; i < 4; i++)
        {
            Run(1f);
            Assert.True(car.GroundSpeed > lastSpeed + 1f);
            lastSpeed = car.GroundSpeed;
        }

        float yaw = Yaw(car);
        Input.SetState(KeyCode.RightArrow, true);
        Run(0.5f);
        // TurnedSince wraps the yaw difference into -180 to 180. From 355 to 5 degrees it gives (5
        // - 355 + 540) % 360 - 180 = 10.
        Assert.True(TurnedSince(car, yaw) > 5f);
        Assert.True(car.RelativeVelocity.z > 0f);
        yaw = Yaw(car);
        Input.SetState(KeyCode.RightArrow, false);
        Input.SetState(KeyCode.LeftArrow, true);
        Run(0.5f);
        Assert.True(TurnedSince(car, yaw) < -5f);
        Input.SetState(KeyCode.LeftArrow, false);

        Run(6f);
        Assert.True(car.gearbox.CurrentGear >= 2);
        // The limiter cuts in on the step after the RPM reaches the maximum.
        Assert.InRange(minRpm, car.engine.minEngineRPM, car.engine.maxEngineRPM);
        // The upper bound allows one fixed step of overshoot past the maximum, sized by
        // rpmLostPerSecondWhenDisengaged. The lower bound shows the engine reached the limiter
        // range.
        Assert.InRange(maxRpm, 0.95f * car.engine.maxEngineRPM, car.engine.maxEngineRPM + car.engine.rpmLostPerSecondWhenDisengaged * Time.fixedDeltaTime);

        // Return with steering at speed must start exactly one drift. Releasing both must end it
        // within 0.1 s.
        Input.SetState(KeyCode.Return, true);
        Input.SetState(KeyCode.RightArrow, true);
        Run(0.5f);
        Assert.Equal(1, driftsStarted);
        Input.SetState(KeyCode.Return, false);
        Input.SetState(KeyCode.RightArrow, false);
        Run(0.1f);
        Assert.Equal(1, driftsFinished);

        Input.SetState(KeyCode.UpArrow, false);
        Input.SetState(KeyCode.DownArrow, true);
        // The car brakes one step at a time, for at most 300 steps (6 s), until its forward speed
        // is 0.1 or less. The loop stops there because Down held from rest reverses, as the last
        // test shows.
        for (int i = 0; i < 300 && car.RelativeVelocity.z > 0.1f; i++)
            Run(0.02f);
        Input.SetState(KeyCode.DownArrow, false);
        Run(1f);
        Assert.True(car.GroundSpeed < 0.1f);
    }

    /// <summary>
    /// Accelerates for 15 s and then brakes to rest. It records every shift and its gear, plus the
    /// RPM at each shift up, and counts the fixed steps spent shifting.
    /// </summary>
    [Fact]
    public void GearboxShiftsOneGearAtATimeUpAtHighRevsAndDownWhenSlowing()
    {
        Car car = BuildCar();
        var ups = new List<int>();
        var downs = new List<int>();
        var upRpms = new List<float>();
        car.gearbox.GearShiftedUp += g => { ups.Add(g.CurrentGear); upRpms.Add(car.engine.RPM); };
        car.gearbox.GearShiftedDown += g => downs.Add(g.CurrentGear);
        int shiftingSteps = 0, drivenWhileShifting = 0;
        OnFixedStep(() =>
        {
            if (car.gearbox.ShiftingGears)
            {
                shiftingSteps++;
                // Wheels[0] and Wheels[1] are the front wheels in BuildCar's order. Any motor
                // torque on them during a shift counts as drive while shifting.
                if (car.Wheels[0].wheelCol.MotorTorque != 0f || car.Wheels[1].wheelCol.MotorTorque != 0f)
                    drivenWhileShifting++;
            }
        });

        Input.SetState(KeyCode.UpArrow, true);
        Run(15f);
        Input.SetState(KeyCode.UpArrow, false);
        Input.SetState(KeyCode.DownArrow, true);
        for (int i = 0; i < 500 && car.RelativeVelocity.z > 0.1f; i++)
            Run(0.02f);

        int top = ups.Count;
        Assert.True(top >= 3);
        for (int i = 0; i < top; i++)
            Assert.Equal(i + 1, ups[i]);
        // Leaving neutral needs only the throttle; every other shift up waits for high revs.
        for (int i = 1; i < top; i++)
            Assert.True(upRpms[i] >= 0.9f * car.engine.maxEngineRPM);
        for (int i = 0; i < top; i++)
            Assert.Equal(top - 1 - i, downs[i]);
        // Every shift out of a gear disengages the engine for gearChangeTime (10 steps), without drive.
        int disengagingShifts = top - 1 + downs.FindAll(g => g >= 0).Count;
        Assert.InRange(shiftingSteps, 10 * disengagingShifts, 11 * disengagingShifts);
        Assert.Equal(0, drivenWhileShifting);
    }

    /// <summary>
    /// Turns ESP off and uses a two-point torque curve that rises linearly from 0.5 to 1 across the
    /// RPM range. Each step is sorted into one of three cases. At the maximum RPM the torque must
    /// be cut. While recovering the RPM must not rise. In gear and not shifting, the torque must
    /// match the curve within 1%.
    /// </summary>
    [Fact]
    public void EngineTorqueFollowsItsCurveUntilTheRevLimiterCutsIt()
    {
        Car car = BuildCar();
        car.engine.isESPEnabled = false;
        car.engine.torqueFunction = new[] { 0.5f, 1f };
        int onCurve = 0, offCurve = 0, cut = 0, notCut = 0, risingAfterCut = 0;
        float lastRpm = 0f;
        bool recovering = false;
        OnFixedStep(() =>
        {
            Engine e = car.engine;
            Gearbox g = car.gearbox;
            float torque = car.Wheels[0].wheelCol.MotorTorque;
            if (e.RPM >= e.maxEngineRPM)
            {
                if (torque == 0f) cut++; else notCut++;
                recovering = true;
            }
            else if (recovering && e.RPM > lastRpm)
            {
                risingAfterCut++;
            }
            else if (g.CurrentGear > 0 && !g.ShiftingGears)
            {
                float curve = e.torqueMultiplier * Mathf.Lerp(0.5f, 1f, (e.RPM - e.minEngineRPM) / (e.maxEngineRPM - e.minEngineRPM));
                // Wheel torque is the curve value times the current gear's ratio, the differential
                // and the efficiency. gearRatios is indexed from 0, so gear 1 uses gearRatios[0].
                // Halfway between min and max RPM the curve gives torqueMultiplier × 0.75.
                float expected = curve * g.gearRatios[g.CurrentGear - 1] * g.differentialRatio * g.transmissionEfficiency;
                if (Mathf.Abs(torque - expected) < 0.01f * expected) onCurve++; else offCurve++;
            }
            // Until the RPM falls below this share of the maximum, a step counts as recovering.
            // The test expects no rise in RPM during those steps.
            if (e.RPM < Engine.OverMaxRPMFactorToEngage * e.maxEngineRPM)
                recovering = false;
            // This is updated last, so the comparison above sees the previous step's RPM.
            lastRpm = e.RPM;
        });

        Input.SetState(KeyCode.UpArrow, true);
        Run(12f);
        // 12 s is 600 steps, and more than half of them must fall on the curve.
        Assert.True(onCurve > 300);
        Assert.Equal(0, offCurve);
        Assert.True(cut > 0);
        Assert.Equal(0, notCut);
        Assert.Equal(0, risingAfterCut);
    }

    /// <summary>Metres the car needs to stop from about 70 km/h with Down held.</summary>
    private static float BrakingDistance(bool abs, out int absSteps)
    {
        Car car = BuildCar();
        car.isABSEnabled = abs;
        int active = 0;
        OnFixedStep(() =>
        {
            // Each of the four wheels counts separately, so one step can add up to 4.
            foreach (Wheel w in car.Wheels)
                if (w.wheelCol.ABSActive)
                    active++;
        });
        Input.SetState(KeyCode.UpArrow, true);
        Run(8f);
        Input.SetState(KeyCode.UpArrow, false);
        Input.SetState(KeyCode.DownArrow, true);
        Vector3 start = car.transform.position;
        // The car brakes for at most 500 steps (10 s). The distance is the straight line from
        // where braking began.
        for (int i = 0; i < 500 && car.RelativeVelocity.z > 0.1f; i++)
            Run(0.02f);
        Assert.True(car.GroundSpeed < 0.2f);
        absSteps = active;
        return (car.transform.position - start).magnitude;
    }

    /// <summary>
    /// With ABS the stop must be more than 10% shorter than without it. Without ABS no wheel may
    /// ever report ABS as active.
    /// </summary>
    [Fact]
    public void AbsEasesTheBrakesOfSlippingWheelsAndShortensTheStop()
    {
        float withAbs = BrakingDistance(true, out int activeWithAbs);
        float withoutAbs = BrakingDistance(false, out int activeWithoutAbs);
        Assert.True(activeWithAbs > 0);
        Assert.Equal(0, activeWithoutAbs);
        Assert.True(withAbs < 0.9f * withoutAbs);
    }

    /// <summary>
    /// Gives the rotation angle in degrees between two quaternions, since |dot| = cos(θ/2). Abs
    /// makes q and -q count as the same rotation, and Min keeps Acos inside its domain against
    /// rounding. For example, 90° apart gives a dot of about 0.7071 and 2 × 45 = 90.
    /// </summary>
    private static float AngleBetween(Quaternion a, Quaternion b)
    {
        return 2f * MathF.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(a, b)))) * Mathf.Rad2Deg;
    }

    [Fact]
    public void OnlyTheHandbrakeStartsADriftAndReleasingItEndsIt()
    {
        Car car = BuildCar();
        var events = new List<string>();
        float startTime = 0f, endTime = 0f, duration = 0f, maxSlip = 0f;
        bool catching = false;
        car.DriftStarted += c => { events.Add("started"); startTime = Time.time; };
        car.DriftFinished += (c, d) => { events.Add("finished"); endTime = Time.time; duration = d; };
        // The slip angle while steering into a slide at drifting speed.
        OnFixedStep(() =>
        {
            // Samples only while catching, above the drift speed (m/s × 3.6 gives km/h) and with
            // more than a quarter of the steering applied. DriftAngle must have the same sign as
            // Steer, meaning the car is steered into the slide. It keeps the largest slip,
            // converted from radians to degrees.
            if (catching && car.GroundSpeed * 3.6f > car.minSpeedToConsiderDriftingKmh && Mathf.Abs(car.Steer) > 0.25f && car.DriftAngle * car.Steer > 0f)
                maxSlip = Mathf.Max(maxSlip, Mathf.Abs(car.DriftAngle) * Mathf.Rad2Deg);
        });

        // At rest, holding the handbrake and steering past the force time is no drift.
        Input.SetState(KeyCode.Return, true);
        Input.SetState(KeyCode.LeftArrow, true);
        Run(0.5f);
        Assert.Empty(events);
        Input.SetState(KeyCode.Return, false);
        Input.SetState(KeyCode.LeftArrow, false);

        Input.SetState(KeyCode.UpArrow, true);
        Run(10f);
        Input.SetState(KeyCode.Return, true);
        Input.SetState(KeyCode.LeftArrow, true);
        Run(0.4f);
        // At speed, 0.4 s of Return with Left must start exactly one drift.
        Assert.Equal(new[] { "started" }, events);
        Assert.True(car.IsDrifting);
        Input.SetState(KeyCode.Return, false);
        Input.SetState(KeyCode.LeftArrow, false);
        Run(1f);
        Assert.Equal(new[] { "started", "finished" }, events);
        // The reported duration must match the time between the two events to two decimals.
        Assert.Equal(endTime - startTime, duration, 2);

        // Catching a slide by steering into it is no drift without the handbrake.
        Run(2f);
        catching = true;
        Input.SetState(KeyCode.RightArrow, true);
        Run(0.6f);
        Input.SetState(KeyCode.RightArrow, false);
        Input.SetState(KeyCode.LeftArrow, true);
        Run(0.3f);
        Input.SetState(KeyCode.LeftArrow, false);
        Run(1f);
        // The slip passed the drift angle threshold, yet only the two earlier events exist,
        // because the handbrake was not held.
        Assert.True(maxSlip > car.minAngleToConsiderDriftingDegs, "slip " + maxSlip);
        Assert.Equal(2, events.Count);
    }

    [Fact]
    public void WheelsSpinAndSteerSkidsLeaveMarksShadowFollowsWheelsMergeAndExhaustFlashes()
    {
        Car car = BuildCar();
        Run(1f);
        // Nothing has skidded while the car settled, so the mark mesh starts with no triangles.
        Mesh skidmarks = UnityEngine.Object.FindObjectOfType<SkidmarkManager>().GetComponent<MeshFilter>().mesh;
        Assert.Empty(skidmarks.triangles);

        // A standing start spins the driven wheels faster than the ground: they skid.
        Input.SetState(KeyCode.UpArrow, true);
        Input.SetState(KeyCode.RightArrow, true);
        Run(2f);
        Assert.NotEmpty(skidmarks.triangles);
        Assert.Contains(skidmarks.vertices, v => Mathf.Abs(v.y - 0.1f) < 0.01f && v.z > 3f);

        Wheel front = car.Wheels[0];
        Quaternion spin = front.wheelGraphic.SpinParent.localRotation;
        Run(0.02f);
        // The angle spun in one step is angular velocity (rad/s) × 0.02 × Rad2Deg. This matches
        // AngleBetween only while it stays under 180°.
        Assert.Equal(front.wheelCol.AngularVelocity * 0.02f * Mathf.Rad2Deg, AngleBetween(spin, front.wheelGraphic.SpinParent.localRotation), 1);
        // With Right held the front wheel's pivot parent is turned by the full visual angle, while
        // the rear wheel (index 2) stays at 0.
        Assert.Equal(car.maxVisualTurnAngle, front.wheelGraphic.transform.parent.localEulerAngles.y, 3);
        Assert.Equal(0f, car.Wheels[2].wheelGraphic.transform.parent.localEulerAngles.y, 3);
        Transform caliper = front.wheelGraphic.turningElem;
        Assert.True(Vector3.Distance(car.transform.TransformPoint(new Vector3(-0.8f, WheelRadius, 1.3f)), caliper.position) < 0.001f);
        // The caliper must carry the body's rotation followed by the steering yaw.
        Assert.True(AngleBetween(car.transform.rotation * Quaternion.Euler(0f, car.maxVisualTurnAngle, 0f), caliper.rotation) < 0.1f);

        Transform shadow = car.GetComponentInChildren<FakeCarShadow>().transform;
        Assert.Equal(new Vector3(2f, 0f, 4.5f), shadow.GetComponent<MeshFilter>().mesh.bounds.size);
        foreach (Vector3 v in shadow.GetComponent<MeshFilter>().mesh.vertices)
        {
            Vector3 corner = shadow.TransformPoint(v);
            // Every shadow corner must sit 0.05 m above the ground plane and within 3 m of the
            // car.
            Assert.Equal(0.05f, corner.y, 2);
            Assert.True(Vector3.Distance(corner, car.transform.position) < 3f);
        }

        SkinnedMeshRenderer wheelsMesh = UnityEngine.Object.FindObjectOfType<WheelsRenderer>().GetComponent<SkinnedMeshRenderer>();
        // There are five bones, with bones 1 to 4 at the four tyres. The merged mesh holds each
        // tyre's eight corners in turn, so vertex 8 × i belongs to tyre i.
        Assert.Equal(5, wheelsMesh.bones.Length);
        Assert.Equal(4 * 8, wheelsMesh.sharedMesh.vertexCount);
        for (int i = 0; i < 4; i++)
        {
            Transform tyre = car.Wheels[i].wheelGraphic.wheel;
            Assert.Equal(i + 1, wheelsMesh.sharedMesh.boneWeights[8 * i].boneIndex0);
            Assert.True(Vector3.Distance(tyre.position, wheelsMesh.bones[i + 1].position) < 0.001f);
            Assert.False(tyre.GetComponent<Renderer>().enabled);
        }

        GameObject exhaust = new GameObject("Exhaust");
        // The exhaust is built inactive, so the component only wakes once flashObj is assigned.
        // The test then expects the flash to start hidden.
        exhaust.SetActive(false);
        GameObject flash = new GameObject("Flash");
        flash.transform.parent = exhaust.transform;
        flash.AddComponent<MeshRenderer>();
        ParticleSystem sparks = flash.AddComponent<ParticleSystem>();
        Light glow = flash.AddComponent<Light>();
        ExhaustFireFX fx = exhaust.AddComponent<ExhaustFireFX>();
        fx.flashObj = flash.transform;
        exhaust.SetActive(true);
        Assert.False(flash.activeSelf);
        // A 0.5 s play with no fade-in shows the flash, sparks and light at once. After 0.24 s the
        // scale is above 1, and after 0.54 s everything is off.
        fx.Play(0.5f, 0f, 0f);
        Assert.True(flash.activeSelf && sparks.isPlaying && glow.enabled);
        Run(0.24f);
        Assert.True(flash.transform.localScale.x > 1f);
        Run(0.3f);
        Assert.False(fx.IsPlaying || flash.activeSelf || sparks.isPlaying || glow.enabled);

        // A timed play grows over its fade-in and is full after it.
        fx.Play(1f, 0.5f, 0f);
        Run(0.1f);
        // 0.1 s into the 0.5 s fade-in the scale is still under 0.3. At 0.6 s it is above 0.85,
        // and at 1.1 s, past the 1 s duration, the play has stopped.
        Assert.True(flash.transform.localScale.x < 0.3f);
        Run(0.5f);
        Assert.True(flash.transform.localScale.x > 0.85f);
        Run(0.5f);
        Assert.False(fx.IsPlaying);

        // An untimed play shrinks away over a fade-out asked for later.
        fx.Play();
        Run(0.5f);
        fx.StartFadeOut(0.5f);
        Run(0.26f);
        // Halfway through the 0.5 s fade-out the flash is still playing, and its scale is under
        // 0.6.
        Assert.True(fx.IsPlaying && flash.transform.localScale.x < 0.6f);
        Run(0.26f);
        Assert.False(fx.IsPlaying || flash.activeSelf);
    }

    /// <summary>
    /// Registers two wheels only after the renderer has already run a frame with none. One wheel is
    /// turned 180° about y, and the other is drawn by its own skinned renderer.
    /// </summary>
    [Fact]
    public void WheelsRendererWaitsForItsWheelsAndKeepsAMirroredWheelFacingOut()
    {
        PlayerLoop.Reset();
        Material wheelMat = new Material(Shader.Find("Wheels"));
        GameObject wheelsRendererObj = new GameObject("Wheels Renderer");
        wheelsRendererObj.AddComponent<MeshFilter>().mesh = new Mesh();
        WheelsRenderer wheelsRenderer = wheelsRendererObj.AddComponent<WheelsRenderer>();
        wheelsRenderer.mat = wheelMat;
        GameObject body = new GameObject("Car");
        // A wheel turned round to face outwards, and one drawn by a skinned renderer.
        WheelVisualInfo turned = AddWheel(body.transform, "RR", 0.8f, -1.3f, wheelMat, false);
        turned.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        WheelVisualInfo skinned = AddWheel(body.transform, "RL", -0.8f, -1.3f, wheelMat, false);
        // Removing the tyre leaves this wheel with only a SkinnedMeshRenderer child. The test
        // expects that renderer to stay enabled and stay out of the merged mesh.
        UnityEngine.Object.DestroyImmediate(skinned.wheel.gameObject);
        GameObject skin = new GameObject("RL Skin");
        skin.transform.parent = skinned.transform;
        skin.AddComponent<SkinnedMeshRenderer>().sharedMaterial = wheelMat;

        TextWriter stderr = Console.Error;
        var errors = new StringWriter();
        // Standard error is captured, so the test can require that nothing is written there, and
        // restored in finally even if Run throws.
        Console.SetError(errors);
        try
        {
            Run(0.1f);
            wheelsRenderer.RegisterWheel(new Wheel { wheelGraphic = turned });
            wheelsRenderer.RegisterWheel(new Wheel { wheelGraphic = skinned });
            Run(0.1f);
        }
        finally
        {
            Console.SetError(stderr);
        }
        Assert.Equal("", errors.ToString());

        SkinnedMeshRenderer wheelsMesh = wheelsRendererObj.GetComponent<SkinnedMeshRenderer>();
        // There are three bones for two registered wheels, yet the merged mesh holds only the
        // turned wheel's eight corners.
        Assert.Equal(3, wheelsMesh.bones.Length);
        Assert.True(skin.GetComponent<Renderer>().enabled);
        Mesh merged = wheelsMesh.sharedMesh;
        Assert.Equal(8, merged.vertexCount);
        // Every face still winds round its outward normal.
        for (int t = 0; t < merged.triangles.Length; t += 3)
        {
            Vector3 a = merged.vertices[merged.triangles[t]];
            Vector3 face = Vector3.Cross(merged.vertices[merged.triangles[t + 1]] - a, merged.vertices[merged.triangles[t + 2]] - a);
            // Each face is checked against the normal of its first corner.
            Assert.True(Vector3.Dot(face, merged.normals[merged.triangles[t]]) > 0f);
        }
    }

    [Fact]
    public void DownFromRestReversesAndAWheelOffTheGroundHasNoHit()
    {
        Car car = BuildCar();
        int inverted = 0;
        OnFixedStep(() =>
        {
            car.engine.GetMinMaxWheelRPM(out float minRpm, out float maxRpm);
            if (minRpm > maxRpm)
                inverted++;
        });
        Input.SetState(KeyCode.DownArrow, true);
        Run(3f);
        Input.SetState(KeyCode.DownArrow, false);
        // Down held from rest must select gear -1 and move the car backwards faster than 1 m/s.
        Assert.Equal(-1, car.gearbox.CurrentGear);
        Assert.True(car.RelativeVelocity.z < -1f);
        Assert.Equal(0, inverted);

        car.transform.position += new Vector3(0f, 3f, 0f);
        // One step after the car is lifted 3 m, no wheel may report ground contact or a raycast
        // hit.
        Run(0.02f);
        foreach (Wheel w in car.Wheels)
            Assert.False(w.wheelCol.IsGrounded || w.wheelCol.RaycastHitSuccess);
    }
}
