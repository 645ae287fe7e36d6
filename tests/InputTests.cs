/*
 * Drives gamepad reading and rumble through a simulated frame loop: each test sets raw key and
 * axis states on Input, steps PlayerLoop, then calls GamepadInputs.Update with an InputType and
 * checks the derived stick, trigger and button values. The just-pressed and just-released flags
 * appear only when the same instance is updated across frames, so a fresh instance shows held
 * levels alone. Rumble is checked by attaching Joystick objects to a Player and reading their
 * MotorLevels.
 */
using Rewired;
using Shared.Inputs;
using UnityEngine;
using Xunit;

public class InputTests
{
    [Fact]
    public void KeyboardAndPadReadWithDeadZonesAndVibrationStartsAndStops()
    {
        PlayerLoop.Reset();
        GamepadInputs keyboard = new GamepadInputs(), pad = new GamepadInputs();
        Input.SetState(KeyCode.UpArrow, true);
        Input.SetState(KeyCode.Return, true);
        Input.SetState("Joy1Axis1", 0.1f);
        Input.SetState("Joy1Axis2", -0.1f);
        Input.SetState("Joy1Axis4", 0.8f);
        Input.SetState("Joy1Axis10", 0.7f);
        Input.SetState(KeyCode.Joystick1Button1, true);
        PlayerLoop.Frame(1f / 60f);
        keyboard.Update(InputType.Keyboard);
        pad.Update(InputType.Controller1);
        Assert.Equal(1f, keyboard.leftStickVertical);
        Assert.True(keyboard.aPressed && keyboard.dpadUp && keyboard.IsButtonPressed(GamepadButtonType.RT));
        Assert.Equal(0f, pad.leftStickHorizontal);
        Assert.Equal(0f, pad.leftStickVertical);
        Assert.Equal(0.8f, pad.rightStickHorizontal);
        Assert.True(pad.bPressed && pad.IsButtonPressed(GamepadButtonType.RT));

        Input.SetState(KeyCode.Return, false);
        Input.SetState(KeyCode.Joystick1Button1, false);
        PlayerLoop.Frame(1f / 60f);
        keyboard.Update(InputType.Keyboard);
        pad.Update(InputType.Controller1);
        Assert.True(keyboard.aJustReleased && pad.bJustReleased);

        GamepadVibrationController rumble = GamepadVibrationController.Create();
        Player player = new Player();
        Joystick joystick = new Joystick(0);
        player.controllers.AddJoystick(joystick);
        rumble.StartVibration(player, 0.6f, 0.5f);
        Assert.Equal(new[] { 0.6f, 0.6f }, joystick.MotorLevels);
        rumble.StopVibration(player);
        Assert.Equal(new[] { 0f, 0f }, joystick.MotorLevels);
    }

    /// <summary>
    /// Writes controller-2 axes and reads them into a new GamepadInputs; no frame is advanced, so
    /// only held values, not edges, mean anything here.
    /// </summary>
    private static GamepadInputs ReadPad(float x, float y, float trigger, float dpadX)
    {
        Input.SetState("Joy2Axis1", x);
        // The vertical axis is stored with the opposite sign, so y = 0.15 is written as -0.15 and
        // comes back as a leftStickVertical of 0.15.
        Input.SetState("Joy2Axis2", -y);
        Input.SetState("Joy2Axis9", trigger);
        Input.SetState("Joy2Axis6", dpadX);
        GamepadInputs inputs = new GamepadInputs();
        inputs.Update(InputType.Controller2);
        return inputs;
    }

    [Fact]
    public void DeadZonesCutSmallValuesOnlyAndTriggersPressPastHalf()
    {
        PlayerLoop.Reset();
        // The same x of 0.15 is cut when y is 0.1 but kept when y is 0.15, so the dead zone
        // depends on both axes together; the stick lengths are about 0.18 and 0.21. The trigger
        // cuts 0.19 and keeps 0.5.
        GamepadInputs centred = ReadPad(0.15f, 0.1f, 0.19f, 0f);
        Assert.Equal(new[] { 0f, 0f, 0f }, new[] { centred.leftStickHorizontal, centred.leftStickVertical, centred.leftTrigger });
        GamepadInputs kept = ReadPad(0.15f, 0.15f, 0.5f, 0f);
        Assert.Equal(new[] { 0.15f, 0.15f, 0.5f }, new[] { kept.leftStickHorizontal, kept.leftStickVertical, kept.leftTrigger });
        // A trigger at exactly 0.5 is not a press but 0.51 is, so the threshold is strictly above
        // half.
        Assert.False(kept.IsButtonPressed(GamepadButtonType.LT));
        Assert.True(ReadPad(0f, 0f, 0.51f, 0f).IsButtonPressed(GamepadButtonType.LT));
        // The d-pad overrides the stick: with d-pad x at -1 the horizontal reads -1 although the
        // stick sits at 0.9.
        GamepadInputs dpad = ReadPad(0.9f, 0.1f, 0f, -1f);
        Assert.True(dpad.dpadLeft);
        Assert.Equal(-1f, dpad.leftStickHorizontal);

        Input.SetState(KeyCode.LeftArrow, true);
        Input.SetState(KeyCode.RightArrow, true);
        GamepadInputs keys = new GamepadInputs();
        keys.Update(InputType.Keyboard);
        Assert.True(keys.dpadLeft && keys.dpadRight);
        Assert.Equal(-1f, keys.leftStickHorizontal);   // the d-pad rule: left wins
    }

    [Fact]
    public void JustReleasedOnlyOnTheUpdateAfterRelease()
    {
        PlayerLoop.Reset();
        GamepadInputs inputs = new GamepadInputs();
        var seen = new System.Collections.Generic.List<string>();
        // Five updates go up, down, down, up, up; the press edge shows only on the first down
        // update, and the release edge only on the first up update after it.
        foreach (bool down in new[] { false, true, true, false, false })
        {
            Input.SetState(KeyCode.Joystick1Button3, down);
            PlayerLoop.Frame(1f / 60f);
            inputs.Update(InputType.Controller1);
            seen.Add((inputs.IsButtonJustPressed(GamepadButtonType.Y) ? "pressed" : "") + (inputs.yJustReleased ? "released" : ""));
        }
        Assert.Equal(new[] { "", "pressed", "", "released", "" }, seen);
    }

    [Fact]
    public void VibrationStopsAfterItsCappedDurationOnMotoredJoysticksOnly()
    {
        PlayerLoop.Reset();
        GamepadVibrationController rumble = GamepadVibrationController.Create();
        Player player = new Player();
        Joystick motors = new Joystick(0, 2), none = new Joystick(1, 0);
        player.controllers.AddJoystick(motors);
        player.controllers.AddJoystick(none);
        // 3 s is asked for, yet the motors are still on after 0.9 s and off after 1.1 s, so the
        // duration is cut somewhere between those times; the joystick with no motors gets no
        // levels at all.
        rumble.StartVibration(player, 0.8f, 3f);
        PlayerLoop.Run(0.9f, 0.05f);
        Assert.Equal(new[] { 0.8f, 0.8f }, motors.MotorLevels);
        PlayerLoop.Run(0.2f, 0.05f);
        Assert.Equal(new[] { 0f, 0f }, motors.MotorLevels);
        Assert.Empty(none.MotorLevels);
    }
}
