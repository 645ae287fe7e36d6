// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamHost, the host side that plays the rest of Steam.
namespace Steamworks
{
    /// <summary>
    /// HOST SIDE of the stand-in, for tests; not part of Steamworks. It plays the other users of
    /// Steam (simulated, with no callbacks of their own): their lobbies, packets and invites. What
    /// it causes for the local user arrives, like any Steam event, at the next RunCallbacks.
    /// </summary>
    public static class SteamHost
    {
        /// <summary>A new simulated user with that persona name.</summary>
        public static CSteamID CreateUser(string personaName)
        {
            return SteamWorld.NewUser(personaName);
        }

        /// <summary>Puts a simulated user on the local user's friends list.</summary>
        public static void AddFriend(CSteamID user)
        {
            if (SteamWorld.Users.ContainsKey(user) && !SteamWorld.Friends.Contains(user))
                SteamWorld.Friends.Add(user);
        }

        /// <summary>A lobby owned by a simulated user, its first member; Nil for an unknown user.</summary>
        public static CSteamID CreateLobby(CSteamID owner, ELobbyType type, int maxMembers)
        {
            return SteamWorld.Users.ContainsKey(owner) ? SteamWorld.NewLobby(owner, type, maxMembers).Id : CSteamID.Nil;
        }

        /// <summary>The simulated owner sets lobby data.</summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            LobbyRecord record = SteamWorld.FindLobby(lobby);
            if (record == null || !SteamWorld.Users.ContainsKey(record.Owner))
                return false;
            record.Data[key] = value ?? "";
            SteamWorld.PostDataUpdate(record);
            return true;
        }

        /// <summary>A simulated user enters a lobby (any type, if not full): LobbyChatUpdate_t if the local user is in it.</summary>
        public static bool JoinLobby(CSteamID lobby, CSteamID user)
        {
            LobbyRecord record = SteamWorld.FindLobby(lobby);
            if (record == null || !SteamWorld.Users.ContainsKey(user) || record.Members.Contains(user) || record.Members.Count >= record.MaxMembers)
                return false;
            SteamWorld.AddMember(record, user);
            return true;
        }

        /// <summary>A simulated user leaves a lobby: LobbyChatUpdate_t if the local user is in it.</summary>
        public static bool LeaveLobby(CSteamID lobby, CSteamID user)
        {
            LobbyRecord record = SteamWorld.FindLobby(lobby);
            if (record == null || !SteamWorld.Users.ContainsKey(user) || !record.Members.Contains(user))
                return false;
            SteamWorld.RemoveMember(record, user);
            return true;
        }

        /// <summary>A simulated member sets its own data.</summary>
        public static bool SetLobbyMemberData(CSteamID lobby, CSteamID user, string key, string value)
        {
            LobbyRecord record = SteamWorld.FindLobby(lobby);
            if (record == null || !SteamWorld.Users.ContainsKey(user) || !record.Members.Contains(user))
                return false;
            SteamWorld.SetMemberValue(record, user, key, value);
            return true;
        }

        /// <summary>A simulated user sends the local user a packet (the first one without a session raises P2PSessionRequest_t).</summary>
        public static bool SendP2PPacket(CSteamID from, byte[] data, int channel = 0)
        {
            if (!SteamWorld.Initialized || data == null || !SteamWorld.Users.ContainsKey(from))
                return false;
            SteamWorld.Deliver(from, SteamWorld.LocalUser, (byte[])data.Clone(), channel);
            return true;
        }

        /// <summary>Takes the oldest packet the local user sent to a simulated user on that channel; null if none.</summary>
        public static byte[] ReceiveP2PPacket(CSteamID user, int channel = 0)
        {
            int index = SteamWorld.Packets.FindIndex(p => p.To == user && p.Channel == channel);
            if (index < 0)
                return null;
            byte[] data = SteamWorld.Packets[index].Data;
            SteamWorld.Packets.RemoveAt(index);
            return data;
        }

        /// <summary>A simulated user invites the local user (GameLobbyJoinRequested_t), who may then enter that lobby whatever its type.</summary>
        public static bool InviteToLobby(CSteamID friend, CSteamID lobby)
        {
            LobbyRecord record = SteamWorld.FindLobby(lobby);
            if (!SteamWorld.Initialized || record == null || !SteamWorld.Users.ContainsKey(friend))
                return false;
            record.Invited.Add(SteamWorld.LocalUser);
            GameLobbyJoinRequested_t invite = new GameLobbyJoinRequested_t();
            invite.m_steamIDLobby = lobby;
            invite.m_steamIDFriend = friend;
            CallbackQueue.Post(invite);
            return true;
        }

        /// <summary>The user closes the overlay: GameOverlayActivated_t (0), if it was open.</summary>
        public static void CloseOverlay()
        {
            SetOverlay(false);
        }

        internal static void SetOverlay(bool open)
        {
            if (!SteamWorld.Initialized || SteamWorld.OverlayOpen == open)
                return;
            SteamWorld.OverlayOpen = open;
            GameOverlayActivated_t overlay = new GameOverlayActivated_t();
            overlay.m_bActive = (byte)(open ? 1 : 0);
            CallbackQueue.Post(overlay);
        }

        /// <summary>
        /// Back to a fresh process: Steam not started, no users, lobbies, packets, achievements,
        /// queued events or listeners, and SteamManager without instance. Cloud files stay.
        /// </summary>
        public static void Reset()
        {
            SteamWorld.Clear();
            CallbackQueue.Clear(true);
            global::SteamManager.ResetStatics();
        }
    }
}
