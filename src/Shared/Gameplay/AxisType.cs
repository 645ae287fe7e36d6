/*
 * Names the three spatial axes, with Count giving their number.
 */
namespace Shared.Gameplay
{
    public enum AxisType
    {
        X,
        Y,
        Z,
        Count
    }
}
