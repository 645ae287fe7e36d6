// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamMatchmaking (lobbies kept in this process).
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Lobbies live in this process: the local user's and those the host side (SteamHost) makes for
    /// simulated users. Lobby data is readable for any lobby; members, member data and the owner
    /// only by a member. Missing values read "".
    /// </summary>
    public static class SteamMatchmaking
    {
        /// <summary>At the next RunCallbacks LobbyCreated_t: a lobby owned by the local user, its first member (k_EResultInvalidParam if cMaxMembers is below 1).</summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            return CallbackQueue.Call(() =>
            {
                LobbyCreated_t result = new LobbyCreated_t();
                result.m_eResult = cMaxMembers < 1 ? EResult.k_EResultInvalidParam : EResult.k_EResultOK;
                if (cMaxMembers >= 1)
                    result.m_ulSteamIDLobby = SteamWorld.NewLobby(SteamWorld.LocalUser, eLobbyType, cMaxMembers).Id.m_SteamID;
                return result;
            });
        }

        /// <summary>At the next RunCallbacks LobbyEnter_t: entered, or why not (no such lobby, full, not allowed).</summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            return CallbackQueue.Call(() =>
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                EChatRoomEnterResponse response = SteamWorld.CheckEntry(lobby);
                if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess && !lobby.Members.Contains(SteamWorld.LocalUser))
                    SteamWorld.AddMember(lobby, SteamWorld.LocalUser);
                LobbyEnter_t result = new LobbyEnter_t();
                result.m_ulSteamIDLobby = steamIDLobby.m_SteamID;
                result.m_EChatRoomEnterResponse = (uint)response;
                return result;
            });
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            LobbyRecord lobby = Joined(steamIDLobby);
            if (lobby != null)
                SteamWorld.RemoveMember(lobby, SteamWorld.LocalUser);
        }

        /// <summary>Owner only.</summary>
        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            LobbyRecord lobby = Owned(steamIDLobby);
            if (lobby != null)
                lobby.Type = eLobbyType;
            return lobby != null;
        }

        /// <summary>Owner only; members hear LobbyDataUpdate_t.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            LobbyRecord lobby = Owned(steamIDLobby);
            if (lobby == null || string.IsNullOrEmpty(pchKey))
                return false;
            lobby.Data[pchKey] = pchValue ?? "";
            SteamWorld.PostDataUpdate(lobby);
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            LobbyRecord lobby = SteamWorld.Initialized ? SteamWorld.FindLobby(steamIDLobby) : null;
            string value;
            return lobby != null && pchKey != null && lobby.Data.TryGetValue(pchKey, out value) ? value : "";
        }

        /// <summary>The local user's own data in a lobby it is in; members hear LobbyDataUpdate_t.</summary>
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            LobbyRecord lobby = Joined(steamIDLobby);
            if (lobby != null && !string.IsNullOrEmpty(pchKey))
                SteamWorld.SetMemberValue(lobby, SteamWorld.LocalUser, pchKey, pchValue);
        }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
        {
            LobbyRecord lobby = Joined(steamIDLobby);
            Dictionary<string, string> data;
            string value;
            return lobby != null && pchKey != null && lobby.MemberData.TryGetValue(steamIDUser, out data) && data.TryGetValue(pchKey, out value) ? value : "";
        }

        /// <summary>The local user included.</summary>
        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            LobbyRecord lobby = Joined(steamIDLobby);
            return lobby != null ? lobby.Members.Count : 0;
        }

        /// <summary>In order of entry.</summary>
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            LobbyRecord lobby = Joined(steamIDLobby);
            return lobby != null && iMember >= 0 && iMember < lobby.Members.Count ? lobby.Members[iMember] : CSteamID.Nil;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            LobbyRecord lobby = Joined(steamIDLobby);
            return lobby != null ? lobby.Owner : CSteamID.Nil;
        }

        /// <summary>At the next RunCallbacks LobbyMatchList_t with the number of public lobbies (in creation order, the local user's own included); GetLobbyByIndex reads them.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            return CallbackQueue.Call(() =>
            {
                SteamWorld.LobbyList.Clear();
                foreach (LobbyRecord lobby in SteamWorld.Lobbies)
                    if (lobby.Type == ELobbyType.k_ELobbyTypePublic)
                        SteamWorld.LobbyList.Add(lobby.Id);
                LobbyMatchList_t result = new LobbyMatchList_t();
                result.m_nLobbiesMatching = (uint)SteamWorld.LobbyList.Count;
                return result;
            });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            return SteamWorld.Initialized && iLobby >= 0 && iLobby < SteamWorld.LobbyList.Count ? SteamWorld.LobbyList[iLobby] : CSteamID.Nil;
        }

        /// <summary>LobbyDataUpdate_t at the next RunCallbacks, m_bSuccess 0 if there is no such lobby.</summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized || !steamIDLobby.IsValid())
                return false;
            CallbackQueue.Post(() =>
            {
                LobbyDataUpdate_t update = new LobbyDataUpdate_t();
                update.m_ulSteamIDLobby = steamIDLobby.m_SteamID;
                update.m_bSuccess = (byte)(SteamWorld.FindLobby(steamIDLobby) != null ? 1 : 0);
                return update;
            });
            return true;
        }

        private static LobbyRecord Joined(CSteamID id)
        {
            return SteamWorld.Initialized ? SteamWorld.Joined(id) : null;
        }

        private static LobbyRecord Owned(CSteamID id)
        {
            LobbyRecord lobby = Joined(id);
            return lobby != null && lobby.Owner == SteamWorld.LocalUser ? lobby : null;
        }
    }
}
