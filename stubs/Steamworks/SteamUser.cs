// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamUser (the local user's id).
namespace Steamworks
{
    public static class SteamUser
    {
        /// <summary>The local user (env STEAM_USER_ID or a default id, fixed for the process); Nil before Init.</summary>
        public static CSteamID GetSteamID()
        {
            if (!SteamWorld.Initialized)
                return CSteamID.Nil;
            return SteamWorld.LocalUser;
        }
    }
}
