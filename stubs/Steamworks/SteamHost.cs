// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamHost, the host side that plays the rest of Steam.
namespace Steamworks
{
    /// <summary>
    /// HOST SIDE of the stand-in, for tests and examples; not part of Steamworks. It plays the
    /// other side of Steam: other users (simulated, with no callbacks of their own), their lobbies,
    /// their packets and invites, and it resets everything. Events it causes for the local user
    /// arrive, like all Steam events, at the next SteamAPI.RunCallbacks. Setting up users, friends
    /// and lobbies works before SteamAPI.Init too.
    /// </summary>
    public static class SteamHost
    {
        /// <summary>The local user's id (what SteamUser.GetSteamID returns once Steam runs).</summary>
        public static CSteamID LocalUser
        {
            get { return SteamWorld.LocalUser; }
        }

        /// <summary>A new simulated user, online, with that persona name.</summary>
        public static CSteamID CreateUser(string personaName)
        {
            lock (SteamWorld.Gate)
            {
                return SteamWorld.NewUser(personaName).Id;
            }
        }

        /// <summary>Puts a simulated user on the local user's friends list (at the end). False if unknown or already a friend.</summary>
        public static bool AddFriend(CSteamID user)
        {
            lock (SteamWorld.Gate)
            {
                SimUser sim = SteamWorld.FindUser(user);
                if (sim == null || sim.Friend)
                    return false;
                sim.Friend = true;
                SteamWorld.Friends.Add(user);
                return true;
            }
        }

        /// <summary>A lobby made by a simulated user (its owner and first member); Nil if owner is not a simulated user or maxMembers is below 1.</summary>
        public static CSteamID CreateLobby(CSteamID owner, ELobbyType type, int maxMembers)
        {
            lock (SteamWorld.Gate)
            {
                SimUser sim = SteamWorld.FindUser(owner);
                if (sim == null || maxMembers < 1)
                    return CSteamID.Nil;
                sim.Online = true;
                return SteamWorld.NewLobby(owner, type, maxMembers).Id;
            }
        }

        /// <summary>Sets lobby data as the lobby's owner, who must be a simulated user; raises LobbyDataUpdate_t if the local user is a member.</summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            lock (SteamWorld.Gate)
            {
                LobbyRecord record = SteamWorld.FindLobby(lobby);
                if (record == null || SteamWorld.FindUser(record.Owner) == null)
                    return false;
                record.Data[key] = value ?? "";
                SteamWorld.PostDataUpdate(record, record.Id);
                return true;
            }
        }

        /// <summary>
        /// A simulated user enters a lobby (whatever its type, if not full; the user comes online).
        /// Raises LobbyChatUpdate_t (Entered) if the local user is a member. False if the user or
        /// lobby is unknown, the user is already in, or the lobby is full.
        /// </summary>
        public static bool JoinLobby(CSteamID lobby, CSteamID user)
        {
            lock (SteamWorld.Gate)
            {
                SimUser sim = SteamWorld.FindUser(user);
                LobbyRecord record = SteamWorld.FindLobby(lobby);
                if (sim == null || record == null || record.Members.Contains(user) || record.Members.Count >= record.MaxMembers)
                    return false;
                sim.Online = true;
                SteamWorld.AddMember(record, user);
                return true;
            }
        }

        /// <summary>
        /// A simulated user leaves a lobby: LobbyChatUpdate_t (Left) if the local user is a member.
        /// With disconnected true the user goes offline instead: it drops out of every lobby
        /// (Disconnected), and packets sent to it fail with P2PSessionConnectFail_t. False if it
        /// was not in that lobby.
        /// </summary>
        public static bool LeaveLobby(CSteamID lobby, CSteamID user, bool disconnected = false)
        {
            lock (SteamWorld.Gate)
            {
                SimUser sim = SteamWorld.FindUser(user);
                LobbyRecord record = SteamWorld.FindLobby(lobby);
                if (sim == null || record == null || !record.Members.Contains(user))
                    return false;
                if (!disconnected)
                {
                    SteamWorld.RemoveMember(record, user, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
                    return true;
                }
                sim.Online = false;
                for (int i = SteamWorld.Lobbies.Count - 1; i >= 0; --i)
                {
                    if (i < SteamWorld.Lobbies.Count)
                        SteamWorld.RemoveMember(SteamWorld.Lobbies[i], user, EChatMemberStateChange.k_EChatMemberStateChangeDisconnected);
                }
                return true;
            }
        }

        /// <summary>Sets a simulated member's own data; raises LobbyDataUpdate_t (member = that user) if the local user is a member.</summary>
        public static bool SetLobbyMemberData(CSteamID lobby, CSteamID user, string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            lock (SteamWorld.Gate)
            {
                LobbyRecord record = SteamWorld.FindLobby(lobby);
                if (SteamWorld.FindUser(user) == null || record == null || !record.Members.Contains(user))
                    return false;
                SteamWorld.SetMemberValue(record, user, key, value);
                SteamWorld.PostDataUpdate(record, user);
                return true;
            }
        }

        /// <summary>
        /// A simulated user sends data to the local user (it comes online). The first packet from a
        /// user the local user has no session with raises P2PSessionRequest_t. False if Steam is not
        /// running or the sender is not a simulated user.
        /// </summary>
        public static bool SendP2PPacket(CSteamID from, byte[] data, int channel = 0)
        {
            if (data == null || !SteamWorld.Initialized)
                return false;
            lock (SteamWorld.Gate)
            {
                SimUser sim = SteamWorld.FindUser(from);
                if (sim == null)
                    return false;
                sim.Online = true;
                SteamWorld.DeliverToLocal(from, (byte[])data.Clone(), channel);
                return true;
            }
        }

        /// <summary>Takes the oldest packet the local user sent to a simulated user on that channel; null if none.</summary>
        public static byte[] ReceiveP2PPacket(CSteamID user, int channel = 0)
        {
            lock (SteamWorld.Gate)
            {
                SimUser sim = SteamWorld.FindUser(user);
                if (sim == null)
                    return null;
                for (int i = 0; i < sim.Inbox.Count; ++i)
                {
                    if (sim.Inbox[i].Channel == channel)
                    {
                        byte[] data = sim.Inbox[i].Data;
                        sim.Inbox.RemoveAt(i);
                        return data;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A simulated user invites the local user to a lobby: GameLobbyJoinRequested_t, and the
        /// local user may then enter that lobby even if it is private or friends-only. False if
        /// Steam is not running, or the user or lobby is unknown.
        /// </summary>
        public static bool InviteToLobby(CSteamID friend, CSteamID lobby)
        {
            if (!SteamWorld.Initialized)
                return false;
            lock (SteamWorld.Gate)
            {
                LobbyRecord record = SteamWorld.FindLobby(lobby);
                if (SteamWorld.FindUser(friend) == null || record == null)
                    return false;
                record.Invited.Add(SteamWorld.LocalUser.m_SteamID);
                GameLobbyJoinRequested_t invite = new GameLobbyJoinRequested_t();
                invite.m_steamIDLobby = lobby;
                invite.m_steamIDFriend = friend;
                CallbackQueue.Post(invite);
                return true;
            }
        }

        /// <summary>The user closes the overlay: GameOverlayActivated_t with m_bActive 0, if it was open.</summary>
        public static void CloseOverlay()
        {
            lock (SteamWorld.Gate)
            {
                if (!SteamWorld.Initialized || !SteamWorld.OverlayOpen)
                    return;
                SteamWorld.OverlayOpen = false;
                GameOverlayActivated_t closed = new GameOverlayActivated_t();
                closed.m_bActive = 0;
                CallbackQueue.Post(closed);
            }
        }

        /// <summary>
        /// Back to a fresh process: Steam not initialized, no users, friends, lobbies, packets,
        /// achievements, queued events or registered Callback/CallResult objects, and SteamManager
        /// forgets its instance. The local user's id and the cloud folder's files stay.
        /// </summary>
        public static void Reset()
        {
            lock (SteamWorld.Gate)
            {
                SteamWorld.Clear();
            }
            CallbackQueue.Reset();
            global::SteamManager.ResetStatics();
        }
    }
}
