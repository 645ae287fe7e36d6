// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: the state of the fake Steam (users, lobbies, packets, achievements).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Steamworks
{
    /// <summary>A user played by the host side (SteamHost): it has no callbacks of its own.</summary>
    internal sealed class SimUser
    {
        internal CSteamID Id;
        internal string Name;
        internal bool Friend;
        internal bool Online = true;
        /// <summary>Packets the local user sent to this user, oldest first.</summary>
        internal readonly List<P2PPacket> Inbox = new List<P2PPacket>();
    }

    internal sealed class LobbyRecord
    {
        internal CSteamID Id;
        internal ELobbyType Type;
        internal int MaxMembers;
        internal CSteamID Owner;
        internal readonly List<CSteamID> Members = new List<CSteamID>();
        internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        internal readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        /// <summary>Users invited to this lobby (they may join even a private lobby).</summary>
        internal readonly HashSet<ulong> Invited = new HashSet<ulong>();
    }

    internal struct P2PPacket
    {
        internal CSteamID Sender;
        internal int Channel;
        internal byte[] Data;
    }

    /// <summary>
    /// Everything the fake Steam knows. All access goes through Gate. Events for the local user are
    /// queued on CallbackQueue and reach it at the next SteamAPI.RunCallbacks.
    /// </summary>
    internal static class SteamWorld
    {
        internal static readonly object Gate = new object();

        /// <summary>True between SteamAPI.Init and SteamAPI.Shutdown.</summary>
        internal static volatile bool Initialized;

        private static CSteamID localUser = CSteamID.Nil;

        internal static readonly Dictionary<ulong, SimUser> Users = new Dictionary<ulong, SimUser>();
        /// <summary>Friends of the local user, in the order they were added.</summary>
        internal static readonly List<CSteamID> Friends = new List<CSteamID>();
        /// <summary>Open lobbies, in creation order.</summary>
        internal static readonly List<LobbyRecord> Lobbies = new List<LobbyRecord>();
        /// <summary>The answer to the last RequestLobbyList.</summary>
        internal static readonly List<CSteamID> LobbyList = new List<CSteamID>();

        /// <summary>Packets for the local user, oldest first (loopback ones included).</summary>
        internal static readonly List<P2PPacket> LocalInbox = new List<P2PPacket>();
        /// <summary>Users the local user has a session with: accepted, or sent to first.</summary>
        internal static readonly HashSet<ulong> OpenSessions = new HashSet<ulong>();
        /// <summary>Users whose P2PSessionRequest_t was raised and not yet accepted.</summary>
        internal static readonly HashSet<ulong> RequestedSessions = new HashSet<ulong>();
        /// <summary>Targets a P2PSessionConnectFail_t was raised for (once until they are reachable again).</summary>
        internal static readonly HashSet<ulong> FailedTargets = new HashSet<ulong>();

        internal static bool OverlayOpen;

        internal static bool StatsReceived;
        internal static readonly Dictionary<string, bool> Achievements = new Dictionary<string, bool>();
        /// <summary>Achievements unlocked since the last StoreStats.</summary>
        internal static readonly List<string> UnstoredAchievements = new List<string>();

        /// <summary>Bytes of finished FileReadAsync calls, until FileReadAsyncComplete takes them.</summary>
        internal static readonly Dictionary<ulong, byte[]> AsyncReads = new Dictionary<ulong, byte[]>();

        private const uint FirstSimAccount = 1001;
        private static uint nextSimAccount = FirstSimAccount;
        private static uint nextLobbyAccount = 1;

        /// <summary>
        /// The local user: env STEAM_USER_ID (a 64-bit number) or, by default, account 1 of an
        /// individual account. Fixed for the process once read.
        /// </summary>
        internal static CSteamID LocalUser
        {
            get
            {
                lock (Gate)
                {
                    if (!localUser.IsValid())
                    {
                        ulong value;
                        string text = Environment.GetEnvironmentVariable("STEAM_USER_ID");
                        if (!string.IsNullOrEmpty(text) && ulong.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value != 0UL)
                            localUser = new CSteamID(value);
                        else
                            localUser = CSteamID.Compose(1, 1, 1);
                    }
                    return localUser;
                }
            }
        }

        /// <summary>Env STEAM_PERSONA_NAME, or "Player".</summary>
        internal static string PersonaName
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("STEAM_PERSONA_NAME");
                return string.IsNullOrEmpty(name) ? "Player" : name;
            }
        }

        /// <summary>Env STEAM_APP_ID, or 1.</summary>
        internal static AppId_t AppId
        {
            get
            {
                uint value;
                string text = Environment.GetEnvironmentVariable("STEAM_APP_ID");
                if (!string.IsNullOrEmpty(text) && uint.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value != 0u)
                    return new AppId_t(value);
                return new AppId_t(1u);
            }
        }

        internal static CGameID GameId
        {
            get { return new CGameID(AppId); }
        }

        /// <summary>Env STEAM_CLOUD_DIR, or "steam_cloud" under the current directory.</summary>
        internal static string CloudDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("STEAM_CLOUD_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Directory.GetCurrentDirectory(), "steam_cloud");
                return dir;
            }
        }

        internal static bool IsLocal(CSteamID id)
        {
            return id.IsValid() && id == LocalUser;
        }

        internal static SimUser FindUser(CSteamID id)
        {
            SimUser user;
            return Users.TryGetValue(id.m_SteamID, out user) ? user : null;
        }

        internal static LobbyRecord FindLobby(CSteamID id)
        {
            if (!id.IsValid())
                return null;
            for (int i = 0; i < Lobbies.Count; ++i)
            {
                if (Lobbies[i].Id == id)
                    return Lobbies[i];
            }
            return null;
        }

        internal static bool LocalIsMember(LobbyRecord lobby)
        {
            return lobby != null && lobby.Members.Contains(LocalUser);
        }

        internal static SimUser NewUser(string name)
        {
            CSteamID id;
            do
            {
                id = CSteamID.Compose(1, 1, nextSimAccount++);
            }
            while (id == LocalUser || Users.ContainsKey(id.m_SteamID));
            SimUser user = new SimUser();
            user.Id = id;
            user.Name = name ?? "";
            Users.Add(id.m_SteamID, user);
            return user;
        }

        /// <summary>Makes a lobby with owner as its only member.</summary>
        internal static LobbyRecord NewLobby(CSteamID owner, ELobbyType type, int maxMembers)
        {
            LobbyRecord lobby = new LobbyRecord();
            lobby.Id = CSteamID.Compose(8, 0, nextLobbyAccount++);
            lobby.Type = type;
            lobby.MaxMembers = maxMembers;
            lobby.Owner = owner;
            lobby.Members.Add(owner);
            Lobbies.Add(lobby);
            return lobby;
        }

        /// <summary>The lobby a simulated user shows in its game info: the latest public or friends-only one it is in.</summary>
        internal static CSteamID ShownLobbyOf(CSteamID user)
        {
            for (int i = Lobbies.Count - 1; i >= 0; --i)
            {
                LobbyRecord lobby = Lobbies[i];
                if ((lobby.Type == ELobbyType.k_ELobbyTypePublic || lobby.Type == ELobbyType.k_ELobbyTypeFriendsOnly)
                    && lobby.Members.Contains(user))
                    return lobby.Id;
            }
            return CSteamID.Nil;
        }

        internal static bool IsInAnyLobby(CSteamID user)
        {
            for (int i = 0; i < Lobbies.Count; ++i)
            {
                if (Lobbies[i].Members.Contains(user))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether user may enter lobby: public and invisible lobbies admit anyone, friends-only
        /// ones a friend of a member or an invited user, private ones only invited users.
        /// </summary>
        internal static EChatRoomEnterResponse CheckEntry(LobbyRecord lobby, CSteamID user)
        {
            if (lobby == null)
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            if (lobby.Members.Contains(user))
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (lobby.Members.Count >= lobby.MaxMembers)
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            bool invited = lobby.Invited.Contains(user.m_SteamID);
            switch (lobby.Type)
            {
                case ELobbyType.k_ELobbyTypePublic:
                case ELobbyType.k_ELobbyTypeInvisible:
                    return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                case ELobbyType.k_ELobbyTypeFriendsOnly:
                    if (invited || HasFriendAmong(user, lobby.Members))
                        return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                    return EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                default:
                    return invited ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess : EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
            }
        }

        /// <summary>Friendship here is only between the local user and simulated users.</summary>
        private static bool HasFriendAmong(CSteamID user, List<CSteamID> members)
        {
            for (int i = 0; i < members.Count; ++i)
            {
                CSteamID other = members[i];
                if (IsLocal(user) && Friends.Contains(other))
                    return true;
                if (IsLocal(other) && Friends.Contains(user))
                    return true;
            }
            return false;
        }

        /// <summary>Adds user to lobby and tells the local user, if it is a member and not the one entering.</summary>
        internal static void AddMember(LobbyRecord lobby, CSteamID user)
        {
            if (lobby.Members.Contains(user))
                return;
            lobby.Members.Add(user);
            lobby.Invited.Remove(user.m_SteamID);
            if (!IsLocal(user) && LocalIsMember(lobby))
                PostChatUpdate(lobby, user, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
        }

        /// <summary>
        /// Removes user and its member data; the first remaining member becomes owner if the owner
        /// left; an empty lobby is closed. The local user hears of it if it is still a member.
        /// </summary>
        internal static void RemoveMember(LobbyRecord lobby, CSteamID user, EChatMemberStateChange change)
        {
            if (!lobby.Members.Remove(user))
                return;
            lobby.MemberData.Remove(user.m_SteamID);
            if (lobby.Members.Count == 0)
            {
                Lobbies.Remove(lobby);
                return;
            }
            if (lobby.Owner == user)
                lobby.Owner = lobby.Members[0];
            if (LocalIsMember(lobby))
                PostChatUpdate(lobby, user, change);
        }

        private static void PostChatUpdate(LobbyRecord lobby, CSteamID user, EChatMemberStateChange change)
        {
            LobbyChatUpdate_t update = new LobbyChatUpdate_t();
            update.m_ulSteamIDLobby = lobby.Id.m_SteamID;
            update.m_ulSteamIDUserChanged = user.m_SteamID;
            update.m_ulSteamIDMakingChange = user.m_SteamID;
            update.m_rgfChatMemberStateChange = (uint)change;
            CallbackQueue.Post(update);
        }

        /// <summary>Stores member's value for key in lobby.</summary>
        internal static void SetMemberValue(LobbyRecord lobby, CSteamID member, string key, string value)
        {
            Dictionary<string, string> data;
            if (!lobby.MemberData.TryGetValue(member.m_SteamID, out data))
            {
                data = new Dictionary<string, string>();
                lobby.MemberData.Add(member.m_SteamID, data);
            }
            data[key] = value ?? "";
        }

        /// <summary>Tells the local user (if a member) that lobby data, or member's data, changed.</summary>
        internal static void PostDataUpdate(LobbyRecord lobby, CSteamID member)
        {
            if (!LocalIsMember(lobby))
                return;
            LobbyDataUpdate_t update = new LobbyDataUpdate_t();
            update.m_ulSteamIDLobby = lobby.Id.m_SteamID;
            update.m_ulSteamIDMember = member.m_SteamID;
            update.m_bSuccess = 1;
            CallbackQueue.Post(update);
        }

        /// <summary>
        /// Whether packets to target can arrive: the local user, and simulated users who are online.
        /// </summary>
        internal static bool IsReachable(CSteamID target)
        {
            if (IsLocal(target))
                return true;
            SimUser user = FindUser(target);
            return user != null && user.Online;
        }

        /// <summary>Queues a packet for the local user and raises P2PSessionRequest_t if the sender has no session yet.</summary>
        internal static void DeliverToLocal(CSteamID sender, byte[] data, int channel)
        {
            P2PPacket packet = new P2PPacket();
            packet.Sender = sender;
            packet.Channel = channel;
            packet.Data = data;
            LocalInbox.Add(packet);
            ulong key = sender.m_SteamID;
            if (!OpenSessions.Contains(key) && !RequestedSessions.Contains(key))
            {
                RequestedSessions.Add(key);
                P2PSessionRequest_t request = new P2PSessionRequest_t();
                request.m_steamIDRemote = sender;
                CallbackQueue.Post(request);
            }
        }

        /// <summary>The local user goes offline: it leaves its lobbies and loses its sessions and packets.</summary>
        internal static void LocalGoesOffline()
        {
            CSteamID me = LocalUser;
            for (int i = Lobbies.Count - 1; i >= 0; --i)
            {
                if (i < Lobbies.Count)
                    RemoveMember(Lobbies[i], me, EChatMemberStateChange.k_EChatMemberStateChangeDisconnected);
            }
            LocalInbox.Clear();
            OpenSessions.Clear();
            RequestedSessions.Clear();
            FailedTargets.Clear();
            LobbyList.Clear();
            AsyncReads.Clear();
            StatsReceived = false;
            OverlayOpen = false;
        }

        /// <summary>Back to the state of a fresh process (the local user's id is kept).</summary>
        internal static void Clear()
        {
            Initialized = false;
            Users.Clear();
            Friends.Clear();
            Lobbies.Clear();
            LobbyList.Clear();
            LocalInbox.Clear();
            OpenSessions.Clear();
            RequestedSessions.Clear();
            FailedTargets.Clear();
            StatsReceived = false;
            Achievements.Clear();
            UnstoredAchievements.Clear();
            AsyncReads.Clear();
            OverlayOpen = false;
            nextSimAccount = FirstSimAccount;
            nextLobbyAccount = 1;
        }
    }
}
