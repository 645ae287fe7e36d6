/*
 * Selects an easing curve; Linear is zero, so a default value means linear, and Count gives the
 * curve total.
 */
namespace Shared.Maths
{
    public enum InterpolationType
    {
        Linear = 0,
        Quadratic,
        Sine,
        Sine2,
        Quadratic2,
        QuadraticOver,
        Cubic,
        Cubic2,
        LinearSine,
        QuadraticSine,
        BackOut,
        HalfLinearHalfQuad,
        QuadraticBounce,
        Exp2,
        Exp5,
        Exp10,
        Count
    }
}
