/*
 * Tests the debug overlay. A game subclass of DebugInfoManager registers the common options and
 * draws through the camera's DrawHelper. The tests run 1/64 s frames and read back the GUI labels
 * and GL vertices recorded in each one. They check the F1 option list, car telemetry, circle
 * drawing, the FPS label and an option bound to modifier keys.
 */
using System.Collections.Generic;
using System.Linq;
using Shared;
using Shared.DebugInfo;
using Shared.Vehicle;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The game's debug manager: the common options, drawn through the camera's DrawHelper.</summary>
public class GameDebugInfo : DebugInfoManager
{
    /// <summary>
    /// Calls base Start first, then registers the common options, F1 among them, and hooks
    /// DebugRender to the DrawHelper found through ObjectTracker. The tests create the camera and
    /// its DrawHelper before this object.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        RegisterCommonOptions();
        ObjectTracker.GetObject<DrawHelper>().DebugRenderEvent += DebugRender;
    }
}

public class DebugOverlayTests
{
    private const float Dt = 1f / 64f;

    /// <summary>Runs a frame; gives the GUI labels drawn in it.</summary>
    private static List<string> Frame()
    {
        // The label count before the frame marks where this frame's labels begin.
        int mark = GUI.Labels.Count;
        PlayerLoop.Frame(Dt);
        return GUI.Labels.Since(mark);
    }

    /// <summary>
    /// Builds flat 200 m ground and a car with four tyre stubs. The car stays inactive until
    /// frontWheels, rearWheels and RenderTelemetry are set, so Car wakes with them in place.
    /// </summary>
    private static Car AddCar()
    {
        var ground = new GameObject("Ground", typeof(BoxCollider));
        ground.layer = LayerMask.NameToLayer("Ground");
        ground.GetComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);

        var carGo = new GameObject("Car", typeof(Rigidbody));
        carGo.transform.position = new Vector3(0f, 0.5f, 0f);
        carGo.SetActive(false);
        var wheels = new WheelVisualInfo[4];
        for (int i = 0; i < 4; i++)
        {
            var wheel = new GameObject("Wheel" + i);
            wheel.transform.SetParent(carGo.transform);
            wheel.transform.localPosition = new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0f, i < 2 ? 1.3f : -1.3f);
            wheels[i] = wheel.AddComponent<WheelVisualInfo>();
            var tyre = new GameObject("Tyre" + i, typeof(MeshFilter), typeof(MeshRenderer));
            tyre.transform.SetParent(wheel.transform, false);
            // Two opposite corners are enough for RecalculateBounds to give a 0.2 × 0.7 × 0.7 tyre
            // box.
            tyre.GetComponent<MeshFilter>().mesh = new Mesh { vertices = new[] { new Vector3(-0.1f, -0.35f, -0.35f), new Vector3(0.1f, 0.35f, 0.35f) } };
            tyre.GetComponent<MeshFilter>().mesh.RecalculateBounds();
            wheels[i].wheel = tyre.transform;
        }
        Car car = carGo.AddComponent<Car>();
        car.frontWheels = new[] { wheels[0], wheels[1] };
        car.rearWheels = new[] { wheels[2], wheels[3] };
        car.RenderTelemetry = true;
        carGo.SetActive(true);
        return car;
    }

    [Fact]
    public void J14_F1ReleaseTogglesOptionListAndCarTelemetryIsDrawn()
    {
        PlayerLoop.Reset();
        var camGo = new GameObject("Main Camera", typeof(Camera));
        DrawHelper drawHelper = camGo.AddComponent<DrawHelper>();
        drawHelper.debugMat = new Material(Shader.Find("Hidden/Internal-Colored"));
        new GameObject("Debug Info").AddComponent<GameDebugInfo>();
        Car car = AddCar();
        Frame();
        // Once hooked, the car's telemetry must show an RPM label, a throttle label and GL lines
        // in the next frame.
        drawHelper.DebugRenderEvent += car.DebugRender;

        int vertexMark = GL.Vertices.Count;
        List<string> labels = Frame();
        Assert.Contains(labels, l => l.StartsWith("RPM = "));
        Assert.Contains("throttle", labels);
        Assert.NotEmpty(GL.Vertices.Since(vertexMark));
        Assert.DoesNotContain(labels, l => l.Contains("F1 - Show list of options"));

        Input.SetState(KeyCode.F1, true);
        Assert.DoesNotContain(Frame(), l => l.Contains("F1 - Show list of options"));
        Input.SetState(KeyCode.F1, false);
        labels = Frame();
        // Pressing F1 shows nothing. Releasing it shows the list, and its F1 line appears twice in
        // that frame.
        Assert.Equal(2, labels.Count(l => l == "F1 - Show list of options\n"));
        Assert.Contains(labels, l => l.StartsWith("RPM = "));

        Input.SetState(KeyCode.F1, true);
        Frame();
        Input.SetState(KeyCode.F1, false);
        // A second press and release hides the list again.
        Assert.DoesNotContain(Frame(), l => l.Contains("F1 - Show list of options"));
    }

    [Fact]
    public void CirclesAreDrawnAroundAnyNormal()
    {
        var center = new Vector3(1f, 2f, 3f);
        foreach (Vector3 normal in new[] { Vector3.right, Vector3.up, Vector3.forward })
        {
            int mark = GL.Vertices.Count;
            DrawHelper.DrawCircle(center, normal, 2f, Color.white);
            List<Vector3> points = GL.Vertices.Since(mark);
            // There are two vertices per step, each at radius 2 from the centre and lying in the
            // plane normal to the given axis.
            Assert.Equal(2 * DrawHelper.NumStepsForCircle, points.Count);
            Assert.All(points, p => Assert.Equal(2f, Vector3.Distance(center, p), 3));
            Assert.All(points, p => Assert.Equal(0f, Vector3.Dot(p - center, normal), 3));
        }
    }

    [Fact]
    public void J14_FpsCounterLabelShowsTheAverageFrameRate()
    {
        PlayerLoop.Reset();
        var label = new GameObject("FPS", typeof(RectTransform), typeof(TextMeshProUGUI));
        FPSCounter counter = label.AddComponent<FPSCounter>();
        counter.fpsLabel = label.GetComponent<TextMeshProUGUI>();
        counter.numFrames = 5;
        for (int i = 0; i < 10; i++)
            PlayerLoop.Frame(0.05f);
        // With numFrames = 5, five frames of 0.05 s take 0.25 s, which gives 5 / 0.25 = 20 fps,
        // shown with two decimals.
        Assert.Equal("20.00 fps", counter.fpsLabel.text);
    }

    [Fact]
    public void OptionWithModifiersFiresOnceOnReleaseOnlyWithItsModifiersHeld()
    {
        PlayerLoop.Reset();
        var camGo = new GameObject("Main Camera", typeof(Camera));
        camGo.AddComponent<DrawHelper>().debugMat = new Material(Shader.Find("Hidden/Internal-Colored"));
        GameDebugInfo debug = new GameObject("Debug Info").AddComponent<GameDebugInfo>();
        int fired = 0;
        debug.RegisterDebugInfoOption(KeyCode.D, true, false, true, "Toggle telemetry", o => fired++);

        Input.SetState(KeyCode.D, true);
        Frame();
        Input.SetState(KeyCode.D, false);
        Frame();
        // D alone, pressed and released, never fires the option.
        Assert.Equal(0, fired);

        Input.SetState(KeyCode.LeftShift, true);
        Input.SetState(KeyCode.RightControl, true);
        Input.SetState(KeyCode.D, true);
        for (int i = 0; i < 5; i++)
            Frame();
        Assert.Equal(0, fired);
        Input.SetState(KeyCode.LeftShift, false);
        Frame();
        Frame();
        // With Ctrl, Shift and D held for five frames nothing fires. Releasing LeftShift while D
        // is still held gives exactly one call.
        Assert.Equal(1, fired);

        Input.SetState(KeyCode.F1, true);
        Frame();
        Input.SetState(KeyCode.F1, false);
        // The option's line lists its modifiers as "Ctrl + Shift + D" and comes before the F1
        // line.
        Assert.Contains("Ctrl + Shift + D - Toggle telemetry\nF1 - Show list of options\n", Frame());
    }
}
