// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamFriends (names, friends list, overlay).
namespace Steamworks
{
    /// <summary>
    /// The local user's name and friends. The friends list is empty unless the host side
    /// (SteamHost.AddFriend) adds simulated users to it.
    /// </summary>
    public static class SteamFriends
    {
        /// <summary>Env STEAM_PERSONA_NAME, or "Player"; "" before Init.</summary>
        public static string GetPersonaName()
        {
            if (!SteamWorld.Initialized)
                return "";
            return SteamWorld.PersonaName;
        }

        /// <summary>Name of the local user or of a simulated user; "" for anyone else.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            if (!SteamWorld.Initialized)
                return "";
            lock (SteamWorld.Gate)
            {
                if (SteamWorld.IsLocal(steamIDFriend))
                    return SteamWorld.PersonaName;
                SimUser user = SteamWorld.FindUser(steamIDFriend);
                return user != null ? user.Name : "";
            }
        }

        /// <summary>Number of friends; only immediate friends exist here.</summary>
        public static int GetFriendCount(EFriendFlags iFriendFlags)
        {
            if (!SteamWorld.Initialized || (iFriendFlags & EFriendFlags.k_EFriendFlagImmediate) == 0)
                return 0;
            lock (SteamWorld.Gate)
            {
                return SteamWorld.Friends.Count;
            }
        }

        /// <summary>The friend at iFriend (in the order added), or Nil when out of range.</summary>
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
        {
            if (!SteamWorld.Initialized || (iFriendFlags & EFriendFlags.k_EFriendFlagImmediate) == 0)
                return CSteamID.Nil;
            lock (SteamWorld.Gate)
            {
                if (iFriend < 0 || iFriend >= SteamWorld.Friends.Count)
                    return CSteamID.Nil;
                return SteamWorld.Friends[iFriend];
            }
        }

        /// <summary>
        /// True when the simulated user is online and in a lobby, i.e. playing this app: the game
        /// is this app and the lobby is its latest public or friends-only lobby (Nil otherwise).
        /// </summary>
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            pFriendGameInfo = new FriendGameInfo_t();
            if (!SteamWorld.Initialized)
                return false;
            lock (SteamWorld.Gate)
            {
                SimUser user = SteamWorld.FindUser(steamIDFriend);
                if (user == null || !user.Online || !SteamWorld.IsInAnyLobby(user.Id))
                    return false;
                pFriendGameInfo.m_gameID = SteamWorld.GameId;
                pFriendGameInfo.m_steamIDLobby = SteamWorld.ShownLobbyOf(user.Id);
                return true;
            }
        }

        /// <summary>
        /// Opens the (pretend) invite dialog for a lobby: GameOverlayActivated_t with m_bActive 1
        /// arrives at the next RunCallbacks, unless the overlay is already open.
        /// SteamHost.CloseOverlay closes it again.
        /// </summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized)
                return;
            lock (SteamWorld.Gate)
            {
                if (SteamWorld.OverlayOpen)
                    return;
                SteamWorld.OverlayOpen = true;
                GameOverlayActivated_t opened = new GameOverlayActivated_t();
                opened.m_bActive = 1;
                CallbackQueue.Post(opened);
            }
        }
    }
}
