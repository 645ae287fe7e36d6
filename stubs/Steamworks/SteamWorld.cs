// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: the state of the fake Steam (users, lobbies, packets, achievements).
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    internal sealed class LobbyRecord
    {
        internal CSteamID Id;
        internal CSteamID Owner;
        internal ELobbyType Type;
        internal int MaxMembers;
        internal readonly List<CSteamID> Members = new List<CSteamID>();
        internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        internal readonly Dictionary<CSteamID, Dictionary<string, string>> MemberData = new Dictionary<CSteamID, Dictionary<string, string>>();
        /// <summary>Users invited to this lobby: they may enter it whatever its type.</summary>
        internal readonly HashSet<CSteamID> Invited = new HashSet<CSteamID>();
    }

    internal struct P2PPacket
    {
        internal CSteamID From;
        internal CSteamID To;
        internal int Channel;
        internal byte[] Data;
    }

    /// <summary>
    /// Everything the fake Steam knows: the local user (the game), the simulated users the host
    /// side (SteamHost) plays, lobbies, packets and achievements. Used from the main thread, like
    /// Steam by the game. Events for the local user reach it at the next SteamAPI.RunCallbacks.
    /// </summary>
    internal static class SteamWorld
    {
        internal static bool Initialized;
        internal static readonly CSteamID LocalUser = UserId(1);

        /// <summary>Simulated users and their persona names.</summary>
        internal static readonly Dictionary<CSteamID, string> Users = new Dictionary<CSteamID, string>();
        internal static readonly List<CSteamID> Friends = new List<CSteamID>();
        internal static readonly List<LobbyRecord> Lobbies = new List<LobbyRecord>();
        /// <summary>The answer to the last RequestLobbyList.</summary>
        internal static readonly List<CSteamID> LobbyList = new List<CSteamID>();
        /// <summary>Packets not yet read, to the local user or to simulated users, oldest first.</summary>
        internal static readonly List<P2PPacket> Packets = new List<P2PPacket>();
        /// <summary>Users the local user has a session with: accepted, or sent to.</summary>
        internal static readonly HashSet<CSteamID> Sessions = new HashSet<CSteamID>();
        /// <summary>Users whose P2PSessionRequest_t was raised and not yet accepted.</summary>
        internal static readonly HashSet<CSteamID> Requested = new HashSet<CSteamID>();
        internal static bool OverlayOpen;
        internal static bool StatsReceived;
        internal static readonly Dictionary<string, bool> Achievements = new Dictionary<string, bool>();
        private static uint lastUser = 1000, lastLobby;

        /// <summary>Env STEAM_PERSONA_NAME, or "Player".</summary>
        internal static string PersonaName
        {
            get { return Setting("STEAM_PERSONA_NAME") ?? "Player"; }
        }

        /// <summary>Env STEAM_APP_ID, or 1.</summary>
        internal static AppId_t AppId
        {
            get
            {
                uint id;
                return new AppId_t(uint.TryParse(Setting("STEAM_APP_ID"), out id) && id != 0 ? id : 1u);
            }
        }

        /// <summary>Env STEAM_CLOUD_DIR, or "steam_cloud" under the working folder.</summary>
        internal static string CloudDir
        {
            get { return Setting("STEAM_CLOUD_DIR") ?? Path.Combine(Directory.GetCurrentDirectory(), "steam_cloud"); }
        }

        private static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>Universe 1, individual account, desktop instance.</summary>
        private static CSteamID UserId(uint account)
        {
            return new CSteamID((1UL << 56) | (1UL << 52) | (1UL << 32) | account);
        }

        internal static CSteamID NewUser(string name)
        {
            CSteamID id = UserId(++lastUser);
            Users[id] = name ?? "";
            return id;
        }

        internal static LobbyRecord NewLobby(CSteamID owner, ELobbyType type, int maxMembers)
        {
            LobbyRecord lobby = new LobbyRecord();
            lobby.Id = new CSteamID((1UL << 56) | (8UL << 52) | ++lastLobby);
            lobby.Type = type;
            lobby.MaxMembers = maxMembers;
            lobby.Owner = owner;
            lobby.Members.Add(owner);
            Lobbies.Add(lobby);
            return lobby;
        }

        internal static LobbyRecord FindLobby(CSteamID id)
        {
            return Lobbies.Find(l => l.Id == id);
        }

        /// <summary>The lobby if the local user is in it, else null: only members see members.</summary>
        internal static LobbyRecord Joined(CSteamID id)
        {
            LobbyRecord lobby = FindLobby(id);
            return lobby != null && lobby.Members.Contains(LocalUser) ? lobby : null;
        }

        /// <summary>Whether the local user may enter (see ELobbyType; an invite opens any lobby).</summary>
        internal static EChatRoomEnterResponse CheckEntry(LobbyRecord lobby)
        {
            if (lobby == null)
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            if (lobby.Members.Contains(LocalUser))
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (lobby.Members.Count >= lobby.MaxMembers)
                return EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            bool allowed = lobby.Invited.Contains(LocalUser) || lobby.Type == ELobbyType.k_ELobbyTypePublic
                || (lobby.Type == ELobbyType.k_ELobbyTypeFriendsOnly && lobby.Members.Exists(Friends.Contains));
            return allowed ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess : EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
        }

        /// <summary>The local user hears of others entering a lobby it is in.</summary>
        internal static void AddMember(LobbyRecord lobby, CSteamID user)
        {
            lobby.Members.Add(user);
            if (user != LocalUser)
                PostChatUpdate(lobby, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
        }

        /// <summary>Its member data goes; the next member owns the lobby if the owner left; an empty lobby closes.</summary>
        internal static void RemoveMember(LobbyRecord lobby, CSteamID user)
        {
            if (!lobby.Members.Remove(user))
                return;
            lobby.MemberData.Remove(user);
            if (lobby.Members.Count == 0)
                Lobbies.Remove(lobby);
            else if (lobby.Owner == user)
                lobby.Owner = lobby.Members[0];
            PostChatUpdate(lobby, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
        }

        private static void PostChatUpdate(LobbyRecord lobby, EChatMemberStateChange change)
        {
            if (!lobby.Members.Contains(LocalUser))
                return;
            LobbyChatUpdate_t update = new LobbyChatUpdate_t();
            update.m_ulSteamIDLobby = lobby.Id.m_SteamID;
            update.m_rgfChatMemberStateChange = (uint)change;
            CallbackQueue.Post(update);
        }

        internal static void SetMemberValue(LobbyRecord lobby, CSteamID member, string key, string value)
        {
            Dictionary<string, string> data;
            if (!lobby.MemberData.TryGetValue(member, out data))
                lobby.MemberData[member] = data = new Dictionary<string, string>();
            data[key] = value ?? "";
            PostDataUpdate(lobby);
        }

        /// <summary>Tells the local user, if a member, that the lobby's data changed.</summary>
        internal static void PostDataUpdate(LobbyRecord lobby)
        {
            if (!lobby.Members.Contains(LocalUser))
                return;
            LobbyDataUpdate_t update = new LobbyDataUpdate_t();
            update.m_ulSteamIDLobby = lobby.Id.m_SteamID;
            update.m_bSuccess = 1;
            CallbackQueue.Post(update);
        }

        /// <summary>Queues a packet; the first one to the local user from a user it has no session with raises P2PSessionRequest_t.</summary>
        internal static void Deliver(CSteamID from, CSteamID to, byte[] data, int channel)
        {
            P2PPacket packet = new P2PPacket();
            packet.From = from;
            packet.To = to;
            packet.Channel = channel;
            packet.Data = data;
            Packets.Add(packet);
            if (to == LocalUser && !Sessions.Contains(from) && Requested.Add(from))
            {
                P2PSessionRequest_t request = new P2PSessionRequest_t();
                request.m_steamIDRemote = from;
                CallbackQueue.Post(request);
            }
        }

        /// <summary>Steam shuts down: the local user leaves its lobbies and loses its sessions and packets.</summary>
        internal static void LocalGoesOffline()
        {
            foreach (LobbyRecord lobby in Lobbies.ToArray())
                RemoveMember(lobby, LocalUser);
            Packets.RemoveAll(p => p.To == LocalUser);
            Sessions.Clear();
            Requested.Clear();
            LobbyList.Clear();
            StatsReceived = false;
            OverlayOpen = false;
            Initialized = false;
        }

        /// <summary>Back to the state of a fresh process.</summary>
        internal static void Clear()
        {
            LocalGoesOffline();
            Users.Clear();
            Friends.Clear();
            Lobbies.Clear();
            Packets.Clear();
            Achievements.Clear();
            lastUser = 1000;
            lastLobby = 0;
        }
    }
}
