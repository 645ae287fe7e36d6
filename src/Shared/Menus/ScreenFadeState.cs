/*
 * Four-step screen visibility cycle: disabled, fading in, enabled, fading out.
 */
namespace Shared.Menus
{
    public enum ScreenFadeState
    {
        Disabled,
        FadingIn,
        Enabled,
        FadingOut,

        Count
    }
}
