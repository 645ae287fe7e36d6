using Shared.Cameras;
using UnityEngine;
using Xunit;

public class CameraTests
{
    [Fact]
    public void FreeCameraTurnsAndMovesWithTheController()
    {
        PlayerLoop.Reset();
        var go = new GameObject("Free Camera");
        go.AddComponent<Camera>();
        var testCamera = go.AddComponent<TestCamera>();
        PlayerLoop.Frame(0.1f);
        Assert.Equal(DepthTextureMode.Depth, go.GetComponent<Camera>().depthTextureMode);

        // Right stick right turns by yawFactor degrees a frame; left stick up moves forward at
        // speedFactor.
        Input.SetState("Joy1Axis4", 1f);
        PlayerLoop.Frame(0.1f);
        Assert.Equal(1f, go.transform.localEulerAngles.y, 3);
        Input.SetState("Joy1Axis4", 0f);
        Input.SetState("Joy1Axis2", -1f);
        Vector3 start = go.transform.position;
        PlayerLoop.Frame(0.1f);
        Assert.Equal(testCamera.speedFactor * 0.1f, Vector3.Distance(start, go.transform.position), 3);
        Assert.True(Vector3.Dot(go.transform.position - start, go.transform.forward) > 0f);

        // The right trigger speeds it up fastSpeedFactor times; the right shoulder moves it down.
        Input.SetState("Joy1Axis2", 0f);
        Input.SetState("Joy1Axis10", 1f);
        Input.SetState(KeyCode.Joystick1Button5, true);
        start = go.transform.position;
        PlayerLoop.Frame(0.1f);
        Assert.Equal(-testCamera.fastSpeedFactor * testCamera.speedFactor * 0.1f, Vector3.Dot(go.transform.position - start, go.transform.up), 3);
    }

    [Fact]
    public void ShakeOffsetFollowsTheEnvelopeOfEachChannel()
    {
        PlayerLoop.Reset();
        var shake = new GameObject("Camera").AddComponent<CameraShake>();
        PlayerLoop.Frame(0.05f);

        // Fade in 0.2, hold 0.2, fade out 0.2 at intensity 0.8 from the last update (0.05 s):
        // offset = intensity * maxOffsetSize.
        shake.AddShakeEvent(CameraShake.ExternalShakesChannelName, 0.8f, 0.2f, 0.2f, 0.2f);
        float[] expected = { 0.2f, 0.4f, 0.6f, 0.8f, 0.8f, 0.8f, 0.8f, 0.8f, 0.6f, 0.4f, 0.2f, 0f };
        foreach (float intensity in expected)
        {
            PlayerLoop.Frame(0.05f);
            Assert.Equal(intensity * shake.maxOffsetSize, shake.Offset.magnitude, 3);
        }
    }

    [Fact]
    public void ChannelsAreMixedByMaxOrAddedUpToFullIntensity()
    {
        PlayerLoop.Reset();
        var shake = new GameObject("Camera").AddComponent<CameraShake>();
        shake.Init();
        int hits = shake.DefineChannel("Hits");
        Assert.Equal(1, hits);
        shake.AddShakeEvent(CameraShake.ExternalShakesChannelName, 0.5f, 0f, 1f, 0f);
        shake.AddShakeEvent(hits, 0.7f, 0f, 1f, 0f);

        shake.DoUpdate(0.1f);
        Assert.Equal(0.7f * shake.maxOffsetSize, shake.Offset.magnitude, 3);

        shake.mixType = CameraShake.ShakeMixType.Add;
        shake.DoUpdate(0.1f);
        Assert.Equal(shake.maxOffsetSize, shake.Offset.magnitude, 3);

        // Shakes added right after a reset are dropped, as are shakes on unknown channels.
        shake.Reset();
        shake.AddShakeEvent(hits, 1f, 0f, 1f, 0f);
        shake.AddShakeEvent("Unknown", 1f, 0f, 1f, 0f);
        shake.DoUpdate(0.1f);
        Assert.Equal(0f, shake.Offset.magnitude, 3);
    }
}
