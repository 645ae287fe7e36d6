/*
 * Gamepad buttons numbered from zero, so each value can index an array sized by Count.
 */
namespace Shared.Inputs
{
    public enum GamepadButtonType
    {
        A = 0,
        B,
        X,
        Y,
        Start,
        Back,
        LB,
        RB,
        LT,
        RT,
        LeftStickButton,
        RightStickButton,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        Count,
    }
}
