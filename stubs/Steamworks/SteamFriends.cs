// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamFriends (names, friends list, overlay).
namespace Steamworks
{
    /// <summary>The friends list is empty unless the host side adds simulated users to it (SteamHost.AddFriend).</summary>
    public static class SteamFriends
    {
        /// <summary>Env STEAM_PERSONA_NAME, or "Player".</summary>
        public static string GetPersonaName()
        {
            return SteamWorld.Initialized ? SteamWorld.PersonaName : "";
        }

        /// <summary>The local or a simulated user's name; "" for anyone else.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            string name;
            if (!SteamWorld.Initialized)
                return "";
            if (steamIDFriend == SteamWorld.LocalUser)
                return SteamWorld.PersonaName;
            return SteamWorld.Users.TryGetValue(steamIDFriend, out name) ? name : "";
        }

        /// <summary>Only immediate friends exist here.</summary>
        public static int GetFriendCount(EFriendFlags iFriendFlags)
        {
            return SteamWorld.Initialized && (iFriendFlags & EFriendFlags.k_EFriendFlagImmediate) != 0 ? SteamWorld.Friends.Count : 0;
        }

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
        {
            return iFriend >= 0 && iFriend < GetFriendCount(iFriendFlags) ? SteamWorld.Friends[iFriend] : CSteamID.Nil;
        }

        /// <summary>A simulated user plays this app while it is in a public or friends-only lobby (the latest such is given).</summary>
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            pFriendGameInfo = new FriendGameInfo_t();
            LobbyRecord lobby = !SteamWorld.Initialized ? null : SteamWorld.Lobbies.FindLast(l => l.Members.Contains(steamIDFriend)
                && (l.Type == ELobbyType.k_ELobbyTypePublic || l.Type == ELobbyType.k_ELobbyTypeFriendsOnly));
            if (lobby == null || steamIDFriend == SteamWorld.LocalUser)
                return false;
            pFriendGameInfo.m_gameID = new CGameID(SteamWorld.AppId);
            pFriendGameInfo.m_steamIDLobby = lobby.Id;
            return true;
        }

        /// <summary>Opens the (pretend) overlay: GameOverlayActivated_t (1) at the next RunCallbacks; SteamHost.CloseOverlay closes it.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            SteamHost.SetOverlay(true);
        }
    }
}
