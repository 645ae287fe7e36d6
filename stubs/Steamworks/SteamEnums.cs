// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: the enums the game uses.
using System;

namespace Steamworks
{
    /// <summary>Outcome of an operation. 0 means "no result".</summary>
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultFileNotFound = 9,
        k_EResultAccessDenied = 15,
        k_EResultTimeout = 16,
    }

    /// <summary>Who can find and join a lobby.</summary>
    public enum ELobbyType
    {
        /// <summary>Only joinable by invite, never listed.</summary>
        k_ELobbyTypePrivate = 0,
        /// <summary>Joinable by friends of a member or by invite, never listed.</summary>
        k_ELobbyTypeFriendsOnly = 1,
        /// <summary>Joinable by anyone and listed by RequestLobbyList.</summary>
        k_ELobbyTypePublic = 2,
        /// <summary>Joinable by anyone, never listed.</summary>
        k_ELobbyTypeInvisible = 3,
    }

    /// <summary>Answer to entering a lobby (LobbyEnter_t.m_EChatRoomEnterResponse).</summary>
    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
    }

    /// <summary>What happened to a lobby member (LobbyChatUpdate_t.m_rgfChatMemberStateChange).</summary>
    [Flags]
    public enum EChatMemberStateChange
    {
        k_EChatMemberStateChangeEntered = 0x1,
        k_EChatMemberStateChangeLeft = 0x2,
        k_EChatMemberStateChangeDisconnected = 0x4,
    }

    /// <summary>Which kind of relation a friends query covers.</summary>
    [Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagNone = 0,
        k_EFriendFlagImmediate = 0x1,
        k_EFriendFlagAll = 0xFFFF,
    }

    /// <summary>Delivery mode of a P2P packet. The in-process stand-in delivers every mode in order, without loss.</summary>
    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendUnreliableNoDelay = 1,
        k_EP2PSendReliable = 2,
        k_EP2PSendReliableWithBuffering = 3,
    }

    /// <summary>Why a P2P session failed (P2PSessionConnectFail_t.m_eP2PSessionError).</summary>
    public enum EP2PSessionError
    {
        k_EP2PSessionErrorNone = 0,
        /// <summary>The target user is offline.</summary>
        k_EP2PSessionErrorDestinationNotLoggedIn = 1,
        /// <summary>No one answered: the target is not a user this process knows.</summary>
        k_EP2PSessionErrorTimeout = 2,
    }
}
