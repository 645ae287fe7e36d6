// The example's level, as its scene and car prefab would hold it: flat ground on the Ground layer
// and one car (body with Rigidbody and Car, four wheels with a tyre mesh), driven with Up held.
using System;
using Shared.Vehicle;
using UnityEngine;

/// <summary>
/// Builds a test scene in code, a wide ground box and a car body with Rigidbody, Car, a centre of
/// mass and four wheels, then holds the up arrow and runs the player loop one second at a time,
/// printing speed, gear and engine rpm after each. Wheel makes one wheel object with a child tyre
/// whose mesh bounds match the wheel size.
/// </summary>
public static class Level
{
    private const float WheelRadius = 0.35f;

    public static int Run(float seconds)
    {
        GameObject ground = new GameObject("Ground");
        ground.layer = LayerMask.NameToLayer("Ground");
        BoxCollider box = ground.AddComponent<BoxCollider>();
        // Centre -0.5 with height 1 puts the box's top face at y = 0.
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(5000f, 1f, 5000f);

        GameObject body = new GameObject("Car");
        body.AddComponent<Rigidbody>();
        Car car = body.AddComponent<Car>();
        car.centerOfMass = new GameObject("Center Of Mass").transform;
        car.centerOfMass.parent = body.transform;
        car.centerOfMass.localPosition = new Vector3(0f, WheelRadius, -0.39f);
        car.frontWheels = new[] { Wheel(body, -0.8f, 1.3f), Wheel(body, 0.8f, 1.3f) };
        car.rearWheels = new[] { Wheel(body, -0.8f, -1.3f), Wheel(body, 0.8f, -1.3f) };

        Input.SetState(KeyCode.UpArrow, true);
        // One line per whole second: seconds 2.5 runs two iterations.
        for (int s = 1; s <= seconds; s++)
        {
            PlayerLoop.Run(1f, Program.FrameTime);
            // Multiplying by 3.6 turns metres per second into km/h.
            Console.WriteLine(string.Format("{0,3} s  {1,6:0.0} km/h  gear {2}  {3,5:0} rpm", s, car.GroundSpeed * 3.6f, car.gearbox.CurrentGear, car.engine.RPM));
        }
        PlayerLoop.Quit();
        return 0;
    }

    private static WheelVisualInfo Wheel(GameObject body, float x, float z)
    {
        GameObject go = new GameObject("Wheel");
        go.transform.parent = body.transform;
        go.transform.localPosition = new Vector3(x, WheelRadius, z);
        WheelVisualInfo info = go.AddComponent<WheelVisualInfo>();
        GameObject tyre = new GameObject("Tyre");
        tyre.transform.parent = go.transform;
        tyre.transform.localPosition = Vector3.zero;
        Mesh mesh = new Mesh();
        // These opposite corners give bounds 0.24 wide and 0.7 (twice WheelRadius) high and deep.
        mesh.vertices = new[] { new Vector3(-0.12f, -WheelRadius, -WheelRadius), new Vector3(0.12f, WheelRadius, WheelRadius) };
        mesh.RecalculateBounds();
        tyre.AddComponent<MeshFilter>().mesh = mesh;
        tyre.AddComponent<MeshRenderer>();
        info.wheel = tyre.transform;
        return info;
    }
}
