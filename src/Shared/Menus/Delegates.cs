/*
 * Callback types: one taking a menu screen whose type parameter must be a convertible value type,
 * plus save-system load, save and connection callbacks.
 */
namespace Shared.Menus
{
    public delegate void BaseScreenDelegate<TemplateScreenType>(BaseScreen<TemplateScreenType> screen) where TemplateScreenType : struct, System.IConvertible;
}

namespace Shared.IO
{
    //Xbox
    public delegate void LoadSystemDelegate(SaveSystem.LoadJob job, SaveResult result);
    public delegate void SaveSystemDelegate(SaveSystem.SaveJob job, SaveResult result);

    public delegate void XboxOneSaveSystemConnectionDelegate(SaveSystem saveSystem);
}
