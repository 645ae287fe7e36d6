// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: the callback and result structs (*_t).
namespace Steamworks
{
    /// <summary>Result of SteamMatchmaking.CreateLobby.</summary>
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    /// <summary>Result of entering a lobby (JoinLobby, and after CreateLobby).</summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        /// <summary>An EChatRoomEnterResponse value.</summary>
        public uint m_EChatRoomEnterResponse;
    }

    /// <summary>
    /// Lobby data changed, or the answer to RequestLobbyData. m_ulSteamIDMember is the lobby id
    /// for lobby data and the member's id for member data.
    /// </summary>
    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        /// <summary>1 when the lobby exists and its data can be read, else 0.</summary>
        public byte m_bSuccess;
    }

    /// <summary>A member entered or left a lobby the local user is in.</summary>
    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public ulong m_ulSteamIDMakingChange;
        /// <summary>EChatMemberStateChange flags.</summary>
        public uint m_rgfChatMemberStateChange;
    }

    /// <summary>Result of SteamMatchmaking.RequestLobbyList.</summary>
    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    /// <summary>A friend invited the local user to a lobby.</summary>
    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    /// <summary>The overlay opened (m_bActive 1) or closed (0).</summary>
    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    /// <summary>A user sent the local user a packet while no session with them was accepted.</summary>
    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    /// <summary>Packets to this user cannot be delivered.</summary>
    public struct P2PSessionConnectFail_t
    {
        public CSteamID m_steamIDRemote;
        public EP2PSessionError m_eP2PSessionError;
    }

    /// <summary>Result of SteamRemoteStorage.FileReadAsync; fetch the bytes with FileReadAsyncComplete.</summary>
    public struct RemoteStorageFileReadAsyncComplete_t
    {
        public SteamAPICall_t m_hFileReadAsync;
        public EResult m_eResult;
        public uint m_nOffset;
        public uint m_cubRead;
    }

    /// <summary>Result of SteamRemoteStorage.FileWriteAsync.</summary>
    public struct RemoteStorageFileWriteAsyncComplete_t
    {
        public EResult m_eResult;
    }

    /// <summary>Answer to SteamUserStats.RequestCurrentStats.</summary>
    public struct UserStatsReceived_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
        public CSteamID m_steamIDUser;
    }

    /// <summary>Answer to SteamUserStats.StoreStats.</summary>
    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    /// <summary>An achievement unlocked since the previous StoreStats was stored.</summary>
    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
    }

    /// <summary>What a friend is playing (SteamFriends.GetFriendGamePlayed).</summary>
    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
        /// <summary>The lobby the friend is in when it is public or friends-only, else Nil.</summary>
        public CSteamID m_steamIDLobby;
    }
}
