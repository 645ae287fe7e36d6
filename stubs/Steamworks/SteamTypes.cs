// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: ids, enums and the callback structs.
using System;

namespace Steamworks
{
    /// <summary>A 64-bit Steam id (user or lobby); 0 is Nil, any other value is valid.</summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0UL);

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool IsValid() { return m_SteamID != 0UL; }
        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object other) { return other is CSteamID && Equals((CSteamID)other); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID x, CSteamID y) { return x.m_SteamID == y.m_SteamID; }
        public static bool operator !=(CSteamID x, CSteamID y) { return x.m_SteamID != y.m_SteamID; }
    }

    /// <summary>Application id; 0 is no app.</summary>
    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
    }

    /// <summary>Game id; for a plain application it is the app id.</summary>
    public struct CGameID
    {
        public ulong m_GameID;
        public CGameID(AppId_t appId) { m_GameID = appId.m_AppId; }
    }

    /// <summary>Handle of an asynchronous call; its result arrives at a later SteamAPI.RunCallbacks.</summary>
    public struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0UL);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public enum EResult { k_EResultOK = 1, k_EResultInvalidParam = 8 }

    /// <summary>Public lobbies are listed and open to all, friends-only ones open to friends of a
    /// member, private ones to invited users only.</summary>
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
    }

    [Flags]
    public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 0x1, k_EChatMemberStateChangeLeft = 0x2 }

    [Flags]
    public enum EFriendFlags { k_EFriendFlagImmediate = 0x4 }

    /// <summary>Every mode delivers in order and without loss here.</summary>
    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendReliable = 2 }

    /// <summary>Timeout: the target is no user this process knows.</summary>
    public enum EP2PSessionError { k_EP2PSessionErrorTimeout = 4 }

    /// <summary>Result of SteamMatchmaking.CreateLobby.</summary>
    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }

    /// <summary>Result of SteamMatchmaking.JoinLobby; m_EChatRoomEnterResponse is an EChatRoomEnterResponse.</summary>
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }

    /// <summary>Data of a lobby (or of one of its members) changed, or the answer to RequestLobbyData (m_bSuccess 0: no such lobby).</summary>
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public byte m_bSuccess; }

    /// <summary>Someone entered or left a lobby the local user is in (EChatMemberStateChange flags).</summary>
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public uint m_rgfChatMemberStateChange; }

    /// <summary>Result of SteamMatchmaking.RequestLobbyList.</summary>
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }

    /// <summary>A friend invited the local user to a lobby.</summary>
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; public CSteamID m_steamIDFriend; }

    /// <summary>The overlay opened (1) or closed (0).</summary>
    public struct GameOverlayActivated_t { public byte m_bActive; }

    /// <summary>A user with no session with the local user sent it a packet.</summary>
    public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }

    /// <summary>Packets to this user cannot be delivered.</summary>
    public struct P2PSessionConnectFail_t { public CSteamID m_steamIDRemote; public EP2PSessionError m_eP2PSessionError; }

    /// <summary>For asynchronous cloud reads, which this stand-in does not offer (the game starts none).</summary>
    public struct RemoteStorageFileReadAsyncComplete_t { public SteamAPICall_t m_hFileReadAsync; public EResult m_eResult; public uint m_cubRead; }

    /// <summary>For asynchronous cloud writes, which this stand-in does not offer (the game starts none).</summary>
    public struct RemoteStorageFileWriteAsyncComplete_t { public EResult m_eResult; }

    /// <summary>Answer to SteamUserStats.RequestCurrentStats.</summary>
    public struct UserStatsReceived_t { public EResult m_eResult; public CSteamID m_steamIDUser; }

    /// <summary>For SteamUserStats.StoreStats, which the game never calls (so not offered).</summary>
    public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }

    /// <summary>For SteamUserStats.StoreStats, which the game never calls (so not offered).</summary>
    public struct UserAchievementStored_t { public ulong m_nGameID; public string m_rgchAchievementName; }

    /// <summary>What a friend is playing (SteamFriends.GetFriendGamePlayed).</summary>
    public struct FriendGameInfo_t { public CGameID m_gameID; public CSteamID m_steamIDLobby; }
}
