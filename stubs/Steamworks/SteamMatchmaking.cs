// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamMatchmaking (lobbies kept in this process).
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Lobbies live in this process: the ones the local user creates and the ones the host side
    /// (SteamHost) creates for simulated users. Lobby data is readable for every open lobby;
    /// members, member data and the owner only by a member.
    /// </summary>
    public static class SteamMatchmaking
    {
        /// <summary>
        /// Creates a lobby owned by the local user, its first member. At the next RunCallbacks:
        /// LobbyCreated_t (k_EResultOK and the lobby id; k_EResultInvalidParam if cMaxMembers is
        /// below 1), then, on success, a LobbyEnter_t to the Callback listeners.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            return CallbackQueue.Call<LobbyCreated_t>(() =>
            {
                LobbyCreated_t result = new LobbyCreated_t();
                lock (SteamWorld.Gate)
                {
                    if (!SteamWorld.Initialized)
                    {
                        result.m_eResult = EResult.k_EResultNoConnection;
                    }
                    else if (cMaxMembers < 1)
                    {
                        result.m_eResult = EResult.k_EResultInvalidParam;
                    }
                    else
                    {
                        LobbyRecord lobby = SteamWorld.NewLobby(SteamWorld.LocalUser, eLobbyType, cMaxMembers);
                        result.m_eResult = EResult.k_EResultOK;
                        result.m_ulSteamIDLobby = lobby.Id.m_SteamID;
                    }
                }
                return result;
            }, (created, errors) =>
            {
                if (created.m_eResult != EResult.k_EResultOK)
                    return;
                LobbyEnter_t entered = new LobbyEnter_t();
                entered.m_ulSteamIDLobby = created.m_ulSteamIDLobby;
                entered.m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                CallbackQueue.Broadcast(entered, errors);
            });
        }

        /// <summary>
        /// Enters a lobby; LobbyEnter_t at the next RunCallbacks says how it went (success, or the
        /// lobby doesn't exist, is full, or is private / friends-only and the local user may not
        /// enter). Already a member counts as success.
        /// </summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            return CallbackQueue.Call<LobbyEnter_t>(() =>
            {
                LobbyEnter_t result = new LobbyEnter_t();
                result.m_ulSteamIDLobby = steamIDLobby.m_SteamID;
                lock (SteamWorld.Gate)
                {
                    EChatRoomEnterResponse response;
                    if (!SteamWorld.Initialized)
                    {
                        response = EChatRoomEnterResponse.k_EChatRoomEnterResponseError;
                    }
                    else
                    {
                        LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                        response = SteamWorld.CheckEntry(lobby, SteamWorld.LocalUser);
                        if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                            SteamWorld.AddMember(lobby, SteamWorld.LocalUser);
                    }
                    result.m_EChatRoomEnterResponse = (uint)response;
                }
                return result;
            });
        }

        /// <summary>
        /// The local user leaves at once. Its member data goes; if it owned the lobby the next
        /// member becomes owner; an empty lobby closes.
        /// </summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized)
                return;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                if (lobby != null)
                    SteamWorld.RemoveMember(lobby, SteamWorld.LocalUser, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
            }
        }

        /// <summary>Owner only.</summary>
        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            if (!SteamWorld.Initialized)
                return false;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                if (lobby == null || lobby.Owner != SteamWorld.LocalUser)
                    return false;
                lobby.Type = eLobbyType;
                return true;
            }
        }

        /// <summary>Owner only; members get LobbyDataUpdate_t (member = the lobby) at the next RunCallbacks.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!SteamWorld.Initialized || string.IsNullOrEmpty(pchKey))
                return false;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                if (lobby == null || lobby.Owner != SteamWorld.LocalUser)
                    return false;
                lobby.Data[pchKey] = pchValue ?? "";
                SteamWorld.PostDataUpdate(lobby, lobby.Id);
                return true;
            }
        }

        /// <summary>The value, or "" when the lobby or the key is missing.</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            if (!SteamWorld.Initialized || pchKey == null)
                return "";
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                string value;
                if (lobby == null || !lobby.Data.TryGetValue(pchKey, out value))
                    return "";
                return value;
            }
        }

        /// <summary>Sets the local user's own data in a lobby it is in; members get LobbyDataUpdate_t (member = the local user).</summary>
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!SteamWorld.Initialized || string.IsNullOrEmpty(pchKey))
                return;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                CSteamID me = SteamWorld.LocalUser;
                if (lobby == null || !lobby.Members.Contains(me))
                    return;
                SteamWorld.SetMemberValue(lobby, me, pchKey, pchValue);
                SteamWorld.PostDataUpdate(lobby, me);
            }
        }

        /// <summary>A member's value, or "" when missing (or the user is not a member).</summary>
        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
        {
            if (!SteamWorld.Initialized || pchKey == null)
                return "";
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                Dictionary<string, string> data;
                string value;
                if (lobby == null || !lobby.Members.Contains(steamIDUser)
                    || !lobby.MemberData.TryGetValue(steamIDUser.m_SteamID, out data)
                    || !data.TryGetValue(pchKey, out value))
                    return "";
                return value;
            }
        }

        /// <summary>Member count (the local user included) of a lobby the local user is in; 0 otherwise.</summary>
        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized)
                return 0;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                return SteamWorld.LocalIsMember(lobby) ? lobby.Members.Count : 0;
            }
        }

        /// <summary>Member by index, in order of entry, of a lobby the local user is in; Nil otherwise.</summary>
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            if (!SteamWorld.Initialized)
                return CSteamID.Nil;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                if (!SteamWorld.LocalIsMember(lobby) || iMember < 0 || iMember >= lobby.Members.Count)
                    return CSteamID.Nil;
                return lobby.Members[iMember];
            }
        }

        /// <summary>Owner of a lobby the local user is in; Nil otherwise.</summary>
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized)
                return CSteamID.Nil;
            lock (SteamWorld.Gate)
            {
                LobbyRecord lobby = SteamWorld.FindLobby(steamIDLobby);
                return SteamWorld.LocalIsMember(lobby) ? lobby.Owner : CSteamID.Nil;
            }
        }

        /// <summary>
        /// Lists the public lobbies (the local user's own included) in creation order; LobbyMatchList_t
        /// with the count at the next RunCallbacks, then GetLobbyByIndex reads the list.
        /// </summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            if (!SteamWorld.Initialized)
                return SteamAPICall_t.Invalid;
            return CallbackQueue.Call<LobbyMatchList_t>(() =>
            {
                LobbyMatchList_t result = new LobbyMatchList_t();
                lock (SteamWorld.Gate)
                {
                    SteamWorld.LobbyList.Clear();
                    foreach (LobbyRecord lobby in SteamWorld.Lobbies)
                    {
                        if (lobby.Type == ELobbyType.k_ELobbyTypePublic)
                            SteamWorld.LobbyList.Add(lobby.Id);
                    }
                    result.m_nLobbiesMatching = (uint)SteamWorld.LobbyList.Count;
                }
                return result;
            });
        }

        /// <summary>A lobby from the last RequestLobbyList answer; Nil when out of range.</summary>
        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            if (!SteamWorld.Initialized)
                return CSteamID.Nil;
            lock (SteamWorld.Gate)
            {
                if (iLobby < 0 || iLobby >= SteamWorld.LobbyList.Count)
                    return CSteamID.Nil;
                return SteamWorld.LobbyList[iLobby];
            }
        }

        /// <summary>
        /// Asks for a lobby's data: LobbyDataUpdate_t at the next RunCallbacks, m_bSuccess 1 if the
        /// lobby is open, 0 if not. False (and nothing queued) for an invalid id.
        /// </summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            if (!SteamWorld.Initialized || !steamIDLobby.IsValid())
                return false;
            CallbackQueue.Post(() =>
            {
                LobbyDataUpdate_t update = new LobbyDataUpdate_t();
                update.m_ulSteamIDLobby = steamIDLobby.m_SteamID;
                update.m_ulSteamIDMember = steamIDLobby.m_SteamID;
                lock (SteamWorld.Gate)
                {
                    update.m_bSuccess = (byte)(SteamWorld.FindLobby(steamIDLobby) != null ? 1 : 0);
                }
                return update;
            });
            return true;
        }
    }
}
