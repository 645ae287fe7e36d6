/*
 * Ways a menu screen can fade: none, alpha, or several offset styles.
 */
namespace Shared.Menus
{
    public enum FadingType
    {
        None,
        Alpha,
        Offset,
        QuadraticOffset,
        CustomOffsetCurve
    }
}
