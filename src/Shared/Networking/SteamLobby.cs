/*
 * Wraps Steam matchmaking lobbies for the shared networking layer. SteamGameInvite records a lobby
 * and the friend who sent it, building the lobby's listing from its "name" lobby data, and
 * SteamLobbyInfo pairs a display name with a lobby id for lists and joins. A SteamLobby is either
 * created through the public constructor or joined through EnterLobby. Both send an asynchronous
 * Steam call and wait in a pending state until OnLobbyCreated or OnLobbyEntered sets the lobby id,
 * marks it Active or Invalid and adds the local player. After that, member-change callbacks
 * rebuild the player list from Steam's member list.
 */
using System.Collections.Generic;
using Shared.Inputs;
using Steamworks;

namespace Shared.Networking
{
    public class SteamGameInvite : GameInvite
    {
        private CSteamID friendId;
        public CSteamID FriendId { get { return friendId; } }

        /// <summary>
        /// A lobby without "name" data gets an empty name rather than null; the lobby info is
        /// stored in the field inherited from GameInvite.
        /// </summary>
        public void Set(CSteamID lobbyId, CSteamID friendId)
        {
            this.friendId = friendId;
            string lobbyName = SteamMatchmaking.GetLobbyData(lobbyId, "name");
            if (lobbyName == null)
                lobbyName = "";
            lobby = new SteamLobbyInfo(lobbyName, lobbyId);
        }

        public SteamGameInvite()
        {

        }
        public SteamGameInvite(CSteamID lobbyId, CSteamID friendId)
        {
            Set(lobbyId, friendId);
        }
    }

    public class SteamLobbyInfo : LobbyInfo
    {
        private string name;
        public override string Name
        {
            get { return name; }
        }

        private CSteamID lobbyId;
        public CSteamID LobbyId { get { return lobbyId; } }

        public void Set(string name, CSteamID id)
        {
            this.name = name;
            this.lobbyId = id;
        }

        public SteamLobbyInfo()
        {

        }
        public SteamLobbyInfo(string name, CSteamID id)
        {
            Set(name, id);
        }
    }

    public class SteamLobby : Lobby
    {
        // Callbacks
        private CallResult<LobbyCreated_t> lobbyCreationCallback;
        private CallResult<LobbyEnter_t> lobbyEnterCallback;
        private Callback<LobbyDataUpdate_t> lobbyDataCallback;
        private Callback<LobbyChatUpdate_t> lobbyChatUpdateCallback;

        // Properties & private members
        private CSteamID lobbyId = CSteamID.Nil;
        public CSteamID SteamLobbyId
        {
            get { return lobbyId; }
        }

        private string name = "";

        /// <summary>
        /// Used by EnterLobby, which replaces the Invalid state with PendingJoining and fills in
        /// the id and name; maxMembers is 0 because a joined lobby's size is set by its creator.
        /// </summary>
        private SteamLobby()
            : base(LobbyType.Public, 0)
        {
            state = State.Invalid;

            lobbyCreationCallback = CallResult<LobbyCreated_t>.Create(new CallResult<LobbyCreated_t>.APIDispatchDelegate(OnLobbyCreated));
            lobbyEnterCallback = CallResult<LobbyEnter_t>.Create(new CallResult<LobbyEnter_t>.APIDispatchDelegate(OnLobbyEntered));
            lobbyDataCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
            lobbyChatUpdateCallback = Callback<LobbyChatUpdate_t>.Create(OnLobbyMembersChanged);
        }
        /// <summary>
        /// Starts creation immediately. The call-result handlers are created first, so
        /// OnLobbyCreated is already registered when the result handle is bound.
        /// </summary>
        public SteamLobby(LobbyType lobbyType, int maxMembers)
            : base(lobbyType, maxMembers)
        {
            state = State.PendingCreation;

            lobbyCreationCallback = CallResult<LobbyCreated_t>.Create(new CallResult<LobbyCreated_t>.APIDispatchDelegate(OnLobbyCreated));
            lobbyEnterCallback = CallResult<LobbyEnter_t>.Create(new CallResult<LobbyEnter_t>.APIDispatchDelegate(OnLobbyEntered));
            lobbyDataCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
            lobbyChatUpdateCallback = Callback<LobbyChatUpdate_t>.Create(OnLobbyMembersChanged);

            // CreateLobby is Async
            ELobbyType elobbyType = lobbyType == LobbyType.FriendsOnly ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePublic;
            SteamAPICall_t hCreateLobby = SteamMatchmaking.CreateLobby(elobbyType, maxMembers);
            lobbyCreationCallback.Set(hCreateLobby);
            Logger.LogFormat(LogChannels.Networking, "Called CreateLobby with type {0} and max members {1}", elobbyType, maxMembers);
        }

        public override void LeaveLobby()
        {
            // The Steam call is skipped when there is no id or Steam is not running, but the
            // callbacks are still released and base.LeaveLobby still runs.
            if (lobbyId != CSteamID.Nil && SteamManager.Instance != null && SteamManager.Initialized)
            {
                Logger.LogFormat(LogChannels.Networking, "Leaving Steam lobby {0}", lobbyId.m_SteamID);
                SteamMatchmaking.LeaveLobby(lobbyId);
                lobbyId = CSteamID.Nil;
            }
            // A left lobby is never entered again, so it stops hearing lobby events.
            lobbyDataCallback.Dispose();
            lobbyChatUpdateCallback.Dispose();
            base.LeaveLobby();
        }

        /// <summary>
        /// Reconciles players with Steam's member list. With players [A, B] and members [B, C], A
        /// is removed and C is added as a remote online player, giving [B, C]. Every entry in
        /// players is cast to SteamNetworkPlayer, so the list must hold only that type. An entry
        /// whose SteamID is missing from Steam's list is removed, so the local player survives only
        /// if Steam lists them as a member.
        /// </summary>
        public override void RefreshPlayersInLobby()
        {
            if (!lobbyId.IsValid())
            {
                players.Clear();
                return;
            }

            int numMembers = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
            List<CSteamID> inMemberList = new List<CSteamID>(numMembers);
            for (int i = 0; i < numMembers; ++i)
            {
                CSteamID id = SteamMatchmaking.GetLobbyMemberByIndex(lobbyId, i);
                inMemberList.Add(id);
            }

            // Remove members that are not in the list
            for (int i = players.Count - 1; i >= 0; --i)
            {
                CSteamID id = (players[i] as SteamNetworkPlayer).SteamID;
                bool found = false;
                for (int j = 0; j < numMembers && !found; ++j)
                {
                    found = id == inMemberList[j];
                }
                if (!found)
                {
                    players.RemoveAt(i);
                }
            }

            // Add new remote players
            for (int i = 0; i < numMembers; ++i)
            {
                bool found = false;
                CSteamID id = inMemberList[i];
                for (int j = 0; j < players.Count && !found; ++j)
                {
                    found = (players[j] as SteamNetworkPlayer).SteamID == id;
                }
                if (!found)
                {
                    SteamNetworkPlayer remotePlayer = new SteamNetworkPlayer(SteamFriends.GetFriendPersonaName(id), NetworkPlayerType.Remote, InputType.Online, id, this);
                    players.Add(remotePlayer);
                }
            }

            // Print to log
            string debugString = string.Format("Lobby [{0}] has {1} members ({2} players):", lobbyId, numMembers, players.Count);
            for (int i = 0; i < players.Count; ++i)
            {
                SteamNetworkPlayer p = players[i] as SteamNetworkPlayer;
                debugString += string.Format("\n - {0} - {1} ({2})", p.ID, p.Name, p.Type);
            }
            Logger.Log(LogChannels.Networking, debugString);
        }

        /// <summary>
        /// Returns false without calling Steam when no lobby id is set, so data cannot be written
        /// to a pending or left lobby.
        /// </summary>
        public override bool SetLobbyData(string key, string data)
        {
            bool bSuccess = false;
            if (lobbyId.IsValid())
                bSuccess = SteamMatchmaking.SetLobbyData(lobbyId, key, data);
            return bSuccess;
        }
        public override bool GetLobbyData(string key, ref string data)
        {
            bool bSuccess = false;
            if (lobbyId.IsValid())
            {
                // data is overwritten with whatever Steam returns, and an empty value counts as
                // failure, so a missing key reads as false.
                data = SteamMatchmaking.GetLobbyData(lobbyId, key);
                bSuccess = !string.IsNullOrEmpty(data);
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns the first player with the given SteamID, or null when no player matches.
        /// </summary>
        public SteamNetworkPlayer FindPlayerById(CSteamID id)
        {
            SteamNetworkPlayer player = null;

            int playerCount = players.Count;
            for (int i = 0; i < playerCount && player == null; ++i)
            {
                SteamNetworkPlayer p = players[i] as SteamNetworkPlayer;
                if (p.SteamID == id)
                    player = p;                
            }
            return player;
        }

        /// <summary>
        /// Returns at once in PendingJoining, before Steam answers; the requested id is stored now
        /// so LeaveLobby can reach the lobby even if the join is still in flight.
        /// </summary>
        public static SteamLobby EnterLobby(SteamLobbyInfo lobbyInfo)
        {
            if (lobbyInfo == null || lobbyInfo.LobbyId == CSteamID.Nil)
            {
                Logger.LogWarning(LogChannels.Networking, "Error joining lobby! The passed lobby is not valid (is either null or has an invalid Id)");
                return null;
            }

            SteamLobby lobby = new SteamLobby();
            lobby.state = State.PendingJoining;
            lobby.name = lobbyInfo.Name;
            lobby.lobbyId = lobbyInfo.LobbyId;

            SteamAPICall_t hLobbyEnter = SteamMatchmaking.JoinLobby(lobbyInfo.LobbyId);
            lobby.lobbyEnterCallback.Set(hLobbyEnter);
            Logger.LogFormat(LogChannels.Networking, "Called JoinLobby with id = {0}", lobbyInfo.LobbyId);

            return lobby;
        }

        private void OnLobbyCreated(LobbyCreated_t info, bool ioFailure)
        {
            Logger.LogFormat(LogChannels.Networking, "OnLobbyCreated - ioFailure = {0}, result = {1}, LobbyId = {2}", ioFailure, info.m_eResult, info.m_ulSteamIDLobby);
            // Success needs no IO failure, an OK result and a nonzero id; any other outcome
            // records an error, clears the id and makes the lobby Invalid.
            if (!ioFailure && info.m_eResult == EResult.k_EResultOK && info.m_ulSteamIDLobby > 0)
            {
                lobbyId = new CSteamID(info.m_ulSteamIDLobby);

                state = State.Active;
                // Sets the lobby to the type that was requested.
                SteamMatchmaking.SetLobbyType(lobbyId, lobbyType == LobbyType.FriendsOnly ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePublic);

                string myName = SteamFriends.GetPersonaName();
                // The name is published as the "name" lobby data, which SteamGameInvite.Set and
                // the lobby lists read back.
                name = string.Format("{0}'s {1} Lobby", myName, GameConstants.GameName);
                SteamMatchmaking.SetLobbyData(lobbyId, "name", name);

                AddLocalPlayer();
            }
            else
            {
                networkMgr.RegisterLastError("Error creating the lobby!");
                lobbyId = CSteamID.Nil;
                state = State.Invalid;
            }
            // Listeners hear of success and failure alike, through the IsValid flag.
            TriggerLobbyCreationFinished(IsValid);
        }
        private void OnLobbyEntered(LobbyEnter_t info, bool ioFailure)
        {
            EChatRoomEnterResponse response = (EChatRoomEnterResponse)info.m_EChatRoomEnterResponse;
            Logger.LogFormat(LogChannels.Networking, "OnLobbyEntered - ioFailure = {0}, result = {1}, LobbyId = {2}", ioFailure, response, info.m_ulSteamIDLobby);
            // Only the Success enter response counts as joined; any other response, or an IO
            // failure, makes the lobby Invalid and clears its id.
            bool bLobbyJoined = !ioFailure && response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (bLobbyJoined)
            {
                lobbyId = new CSteamID(info.m_ulSteamIDLobby);
                name = SteamMatchmaking.GetLobbyData(lobbyId, "name");

                state = State.Active;
                // The local player is added before the refresh; if no entry with the local SteamID
                // existed, the refresh would add them as a remote player.
                AddLocalPlayer();
                // Members already in the lobby raise no LobbyChatUpdate_t for the one who joins.
                RefreshPlayersInLobby();
            }
            else
            {
                networkMgr.RegisterLastError(string.Format("Failed to enter the lobby! Response = {0}", response));
                state = State.Invalid;
                lobbyId = CSteamID.Nil;
            }
            TriggerLobbyEntered(bLobbyJoined);
        }

        private void OnLobbyDataUpdated(LobbyDataUpdate_t info)
        {
            // Only successful updates for this lobby's own id raise the event; updates for listed
            // lobbies that arrive through the same callback are ignored here.
            if (info.m_bSuccess != 0 && info.m_ulSteamIDLobby == lobbyId.m_SteamID)
                TriggerLobbyDataUpdated();
        }

        /// <summary>
        /// Any join, leave or disconnect in this lobby rebuilds the player list before listeners are
        /// told; changes in other lobbies are ignored.
        /// </summary>
        private void OnLobbyMembersChanged(LobbyChatUpdate_t info)
        {
            if (info.m_ulSteamIDLobby != lobbyId.m_SteamID)
                return;

            Logger.LogFormat(LogChannels.Networking, "OnLobbyMembersChanged - lobbyId = {0}, stateChange = {1}", info.m_ulSteamIDLobby, info.m_rgfChatMemberStateChange);
            RefreshPlayersInLobby();
            TriggerLobbyMembersChanged();
        }
    }
}
