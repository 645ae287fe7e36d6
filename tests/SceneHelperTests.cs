/*
 * Checks scene helper components by building GameObjects directly, advancing PlayerLoop by fixed
 * time steps, and then reading back transforms, particle state and activity. Each test begins with
 * PlayerLoop.Reset before it creates its objects, so only the objects it builds are set up for
 * that test.
 */
using Shared;
using Shared.Gameplay;
using Shared.Render;
using UnityEngine;
using Xunit;

public class SceneHelperTests
{
    [Fact]
    public void HelpersMoveTheirTransformsAsEachSays()
    {
        PlayerLoop.Reset();
        var spinner = new GameObject("Spinner").AddComponent<ContinuousRotation>();
        // With AxisType.Z the spin is read back from localEulerAngles.z.
        spinner.axis = AxisType.Z;
        var pulse = new GameObject("Pulse").AddComponent<ScalePulseController>();
        pulse.transform.localScale = new Vector3(2f, 2f, 2f);
        var hover = new GameObject("Hover").AddComponent<SimpleHoverController>();
        // Giving each min and max the same value removes any spread. The hover then moves between
        // 0 and 1 over a 1 second cycle, and the checks at 0.5 s and 1 s have exact targets.
        hover.minMinPos = hover.maxMinPos = 0f;
        hover.minMaxPos = hover.maxMaxPos = 1f;
        hover.minDuration = hover.maxDuration = 1f;
        var target = new GameObject("Target");
        var binder = new GameObject("Binder").AddComponent<ObjectBinder>();
        binder.referenceObj = target.transform;

        // The target is moved after the binder is given its reference, so the frames below must
        // carry the new pose over to the binder.
        target.transform.position = new Vector3(1f, 2f, 3f);
        target.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
        // This runs 0.5 seconds in steps of 0.05 seconds.
        PlayerLoop.Run(0.5f, 0.05f);

        // 90 deg/s for 0.5 s; the pulse curve peaks at 1.25 times the start scale halfway; the
        // hover is at its top at half its cycle; the binder copies position and rotation.
        Assert.Equal(45f, spinner.transform.localEulerAngles.z, 2);
        // A start scale of 2 times the peak factor of 1.25 gives 2.5.
        Assert.Equal(2.5f, pulse.transform.localScale.x, 3);
        Assert.Equal(1f, hover.transform.localPosition.y, 3);
        Assert.Equal(target.transform.position, binder.transform.position);
        Assert.Equal(45f, binder.transform.eulerAngles.y, 2);
        Assert.Equal(Vector3.one, binder.transform.localScale);

        // After another 0.5 s, 1 s has passed in all. The spinner reaches 90 degrees, the pulse is
        // back at its start scale of 2, and the hover is back at 0.
        PlayerLoop.Run(0.5f, 0.05f);
        Assert.Equal(90f, spinner.transform.localEulerAngles.z, 2);
        Assert.Equal(2f, pulse.transform.localScale.x, 3);
        Assert.Equal(0f, hover.transform.localPosition.y, 3);
    }

    [Fact]
    public void FakeHierarchyFollowsItsParentWithoutParenting()
    {
        PlayerLoop.Reset();
        var parent = new GameObject("Car Body");
        parent.transform.localScale = new Vector3(2f, 2f, 2f);
        var follower = new GameObject("Wheel Visual").AddComponent<FakeHierarchy>();
        follower.parent = parent.transform;
        follower.transform.position = new Vector3(2f, 0f, 0f);
        // This first frame runs while the parent is still at the origin, before the parent moves.
        PlayerLoop.Frame(0.02f);

        parent.transform.position = new Vector3(0f, 0f, 10f);
        parent.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        follower.ExtraRotation = Quaternion.Euler(30f, 0f, 0f);
        // The (2,0,0) offset, turned 90 degrees about Y, becomes (0,0,-2). Added to the parent's
        // (0,0,10), that gives the (0,0,8) checked below.
        PlayerLoop.Frame(0.02f);

        // The follower tracks the parent while its transform parent stays null.
        Assert.Null(follower.transform.parent);
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 8f), follower.transform.position) < 1e-3f);
        // The expected forward applies the parent's rotation to ExtraRotation applied to the
        // forward axis, so the extra tilt is taken in the parent's frame.
        Vector3 expectedForward = parent.transform.rotation * Quaternion.Euler(30f, 0f, 0f) * Vector3.forward;
        Assert.True(Vector3.Distance(expectedForward, follower.transform.forward) < 1e-3f);
    }

    [Fact]
    public void ParticleObjectIsDisabledAfterItsTime()
    {
        PlayerLoop.Reset();
        var fx = new GameObject("Sparks").AddComponent<AutoDisablePartSystem>();
        fx.timeToDisable = 0.5f;
        PlayerLoop.Frame(0.1f);
        // Never played: the object is switched off as soon as its system is not playing.
        Assert.False(fx.gameObject.activeSelf);

        // PlayEffect starts the system again, and the checks below find the object active.
        fx.PlayEffect();
        PlayerLoop.Run(0.3f, 0.1f);
        Assert.True(fx.PartSystem.isPlaying);
        fx.PartSystem.Stop();
        // With the default counting, time runs from when the emission stopped. So 0.3 s after Stop
        // the object is still on.
        PlayerLoop.Run(0.3f, 0.1f);
        Assert.True(fx.gameObject.activeSelf);
        // This brings the time since Stop to 0.7 s, past the 0.5 s limit.
        PlayerLoop.Run(0.4f, 0.1f);
        Assert.False(fx.gameObject.activeSelf);
        Assert.False(fx.PartSystem.isPlaying);

        // AfterStart counts from the start, whether or not the emission ended.
        fx.disableTimeCountingMoment = AutoDisablePartSystem.TimeCountingType.AfterStart;
        fx.PlayEffect();
        PlayerLoop.Run(0.3f, 0.1f);
        Assert.True(fx.PartSystem.isPlaying);
        // This brings the time since PlayEffect to 0.7 s, past 0.5 s, so the object is switched
        // off.
        PlayerLoop.Run(0.4f, 0.1f);
        Assert.False(fx.gameObject.activeSelf);
    }
}
