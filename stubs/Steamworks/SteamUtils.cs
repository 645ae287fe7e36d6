// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamUtils (the running app's id).
namespace Steamworks
{
    public static class SteamUtils
    {
        /// <summary>Env STEAM_APP_ID, or 1; AppId_t.Invalid (0) before Init.</summary>
        public static AppId_t GetAppID()
        {
            if (!SteamWorld.Initialized)
                return AppId_t.Invalid;
            return SteamWorld.AppId;
        }
    }
}
