using System;
using UnityEngine;
using UnityEngine.Assertions;
using Shared.Inputs;

namespace Shared.Networking
{
	/// <summary>
	/// Steam implementation of NetworkManager. Lobby listing, invites and P2P traffic all go
	/// through Steamworks; base initialization only completes when SteamManager reports Steam is
	/// up.
	/// </summary>
	public class SteamNetworkManager : NetworkManager
	{
		public enum LobbyRequestState
		{
			Invalid = -1,		// Something went wrong or we simply don't know about the state
			Idle = 0,			// We got a response and we are not waiting for more data
			RequestingLobbies,	// We are requesting the list of active lobbies online
			Count
		}

		/// <summary>
		/// One-byte reliable packet sent to open a P2P session. HandleP2PMessage drops any 1-byte
		/// message equal to 42, so a real game message of exactly that size and value would also be
		/// discarded.
		/// </summary>
		public byte[] EmptyConnectionRequestMsg = new byte[] { 42 };

		private Steamworks.CGameID gameId;								// ID of the currently running app.
		private string localPlayerName = "";							// Local Steam player name. Cache it here since it shouldn't change. Only get it on initialization
		private Steamworks.CSteamID localPlayerId = Steamworks.CSteamID.Nil;	// Local player Steam ID

		private LobbyRequestState lobbyRequestState;					// State of the current lobby request

		private Steamworks.CallResult<Steamworks.LobbyMatchList_t> lobbyRequestCallback;				// Delegate that will trigger when we asynchronously get the lobby list
		private Steamworks.Callback<Steamworks.LobbyDataUpdate_t> lobbyDataRequestCallback;				// Delegate that will trigger when we asynchronously get the data of a lobby
		private Steamworks.Callback<Steamworks.GameLobbyJoinRequested_t> gameLobbyJoinRequestedCallback;	// Delegate that will trigger when a friend of the player invites them to a game
		private Steamworks.Callback<Steamworks.P2PSessionRequest_t> p2pSessionRequestCallback;				// Delegate that will trigger when a player tries to open a P2P connection
		private Steamworks.Callback<Steamworks.P2PSessionConnectFail_t> p2pSessionConnectionFailedCallback;	// Delegate that will trigger when a P2P connection has failed

		public override bool Connected { get { return initialized; } }	// Only connection method needed is Steam being initialized. But we need to open P2P connections to players before sending them messages
		public string LocalPlayerName { get { return localPlayerName; } }
		public override bool IsWaitingForListOfLobbies { get { return lobbyRequestState == LobbyRequestState.RequestingLobbies; } }
		public LobbyRequestState RequestLobbyState { get { return lobbyRequestState; } }

		/// <summary>
		/// Player name, ID and callbacks are set up even when Steam is not initialized, but
		/// base.Init only runs if it is, so the guarded methods below report errors instead of
		/// calling into Steam.
		/// </summary>
		protected override void Init()
		{
			bool steamInitialized = SteamManager.Initialized;

			gameId = new Steamworks.CGameID(Steamworks.SteamUtils.GetAppID());

			localPlayerName = Steamworks.SteamFriends.GetPersonaName();
			localPlayerId = Steamworks.SteamUser.GetSteamID();

			// Setup all callbacks

			lobbyRequestCallback = Steamworks.CallResult<Steamworks.LobbyMatchList_t>.Create(OnReceivedLobbyList);
			// The false argument registers these as client callbacks rather than game-server ones.
			lobbyDataRequestCallback = new Steamworks.Callback<Steamworks.LobbyDataUpdate_t>(OnLobbyDataReceived, false);
			gameLobbyJoinRequestedCallback = new Steamworks.Callback<Steamworks.GameLobbyJoinRequested_t>(OnGameLobbyJoinRequested, false);
			p2pSessionRequestCallback = new Steamworks.Callback<Steamworks.P2PSessionRequest_t>(OnP2PSessionRequest, false);
			p2pSessionConnectionFailedCallback = new Steamworks.Callback<Steamworks.P2PSessionConnectFail_t>(OnP2PSessionConnectFailed, false);

			if(steamInitialized)
			{
				base.Init();
			}
		}

		/// <summary>
		/// Returns the existing lobby instead of creating a second one while it is still valid.
		/// </summary>
		public override Lobby CreateLobby(Lobby.LobbyType type, int maxMembers)
		{
			// Methods are in here so we can register errors in case of improper initialization

			if(initialized == false)
			{
				RegisterLastError("Error! Trying to create a lobby but the network manager is not properly initialized!");
				lobby = null;
				return null;
			}

			if(lobby != null && lobby.IsValid)
			{
				Logger.LogWarning(LogChannels.Networking, "Trying to create a new lobby when there's one valid already!");
				return lobby;
			}

			lobby = new SteamLobby(type, maxMembers);
			return lobby;
		}

		public override Lobby JoinLobby(LobbyInfo lobbyInfo)
		{
			if(initialized == false)
			{
				RegisterLastError("Error! Trying to join a lobby but the network manager is not properly initialized!");
				lobby = null;
				return null;
			}

			// Leaves the current lobby first so the player is never in two lobbies at once.
			if(lobby != null && lobby.InLobby)
			{
				lobby.LeaveLobby(); // Leave current lobby
			}

			// A LobbyInfo that isn't a SteamLobbyInfo becomes null here and is passed to
			// EnterLobby as null.
			SteamLobbyInfo info = lobbyInfo as SteamLobbyInfo;
			lobby = SteamLobby.EnterLobby(info);
			return lobby;
		}

		/// <summary>
		/// Clears the list before checking initialization, so a failed refresh always leaves it
		/// empty. Public lists arrive asynchronously through OnReceivedLobbyList; other types scan
		/// friends synchronously and raise the update event before returning.
		/// </summary>
		public override bool RefreshAvailableLobbies(Lobby.LobbyType type)
		{
			lastLobbyListRequest = Time.realtimeSinceStartup;

			availableLobbies.Clear();

			if (initialized == false || SteamManager.Instance == null || SteamManager.Initialized == false)
			{
				RegisterLastError("Error! Trying to request the list of lobbies but the network manager is not properly initialized!");
				lobbyRequestState = LobbyRequestState.Invalid;
				return false;
			}

			if (type == Lobby.LobbyType.Public)
			{
				// The all of them at once trick doesn't use RequestLobbyData so we need to keep track of the state ourselves
				lobbyRequestState = LobbyRequestState.RequestingLobbies;

				// Public means all of them
				Steamworks.SteamAPICall_t result = Steamworks.SteamMatchmaking.RequestLobbyList();
				// Binds the call handle so OnReceivedLobbyList fires once the request completes.
				lobbyRequestCallback.Set(result);
			}
			else
			{
				// This avoids the request-them-all-at-once trick that can confuse users

				lobbyRequestState = LobbyRequestState.RequestingLobbies;

				// Only immediate friends who are running this same app and are inside a valid
				// lobby contribute a lobby.
				int numFriends = Steamworks.SteamFriends.GetFriendCount(Steamworks.EFriendFlags.k_EFriendFlagImmediate);

				Steamworks.FriendGameInfo_t friendInfo;
				for (int i = 0; i < numFriends; ++i)
				{
					// Check if friend is in the same game
					if(Steamworks.SteamFriends.GetFriendGamePlayed(Steamworks.SteamFriends.GetFriendByIndex(i, Steamworks.EFriendFlags.k_EFriendFlagImmediate), out friendInfo) &&
						friendInfo.m_gameID.m_GameID == gameId.m_GameID && 
						friendInfo.m_steamIDLobby.IsValid())
					{
						Steamworks.CSteamID lobbyId = friendInfo.m_steamIDLobby;

						string lobbyName = Steamworks.SteamMatchmaking.GetLobbyData(lobbyId, "name");
						// A missing name means the lobby data is not cached yet. A placeholder
						// such as "Lobby 109775241000000000" is shown until OnLobbyDataReceived
						// fills in the real name.
						if(lobbyName == null || lobbyName.Length == 0)
						{
							lobbyName = String.Format("Lobby {0}", lobbyId.m_SteamID);

							// Get it asynchronously
							if (Steamworks.SteamMatchmaking.RequestLobbyData(lobbyId) == false)
							{
								Logger.LogWarningFormat(LogChannels.Networking, "Error trying to retrieve data from lobby (ID: {0}). RequestLobbyData returned false", lobbyId.m_SteamID);
							}
						}

						SteamLobbyInfo info = new SteamLobbyInfo(lobbyName, lobbyId);
						availableLobbies.Add(info);
					}
				}

				// The friend scan is synchronous, so the request is complete here even if
				// RequestLobbyData calls are still pending.
				lobbyRequestState = LobbyRequestState.Idle;

				TriggerAvailableLobbyListUpdatedEvent();
			}

			return true;
		}

		public override bool ShowInviteHUD()
		{
			bool success = false;
			SteamLobby steamLobby = lobby as SteamLobby;
			if (initialized)
			{
				if (steamLobby != null && steamLobby.IsValid)
				{
					// Show the dialog asynchronously
					Steamworks.SteamFriends.ActivateGameOverlayInviteDialog(steamLobby.SteamLobbyId);
					success = true;
				}
			}

			return success;
		}

		public override NetworkPlayer GetLocalPlayer(Lobby lobby)
		{
			SteamLobby steamLobby = lobby as SteamLobby;
			// The local player is recreated on every call. Equality is by Steam ID, so the
			// separate instances still compare equal.
			return new SteamNetworkPlayer(localPlayerName, NetworkPlayerType.Local, BaseGameSetupInfo.BaseInst.DefaultInputType, localPlayerId, steamLobby);
		}

		public void CreateInviteToLobby(Steamworks.CSteamID lobbyId)
		{
			// A Nil friend ID marks an invite created locally rather than received from a friend.
			lastInvite = new SteamGameInvite(lobbyId, Steamworks.CSteamID.Nil);
		}

		public override bool RequestP2PConnection(NetworkPlayer other)
		{
			bool success = false;

			SteamNetworkPlayer steamPlayer = other as SteamNetworkPlayer;
			if(steamPlayer != null)
			{
				if(steamPlayer.SteamID.IsValid())
				{
					// The connection-request packet has to be reliable so the remote side gets a
					// P2PSessionRequest. The player is flagged open even when the send fails.
					success = Steamworks.SteamNetworking.SendP2PPacket(steamPlayer.SteamID, EmptyConnectionRequestMsg, 1, Steamworks.EP2PSend.k_EP2PSendReliable);
					other.P2PConnectionOpen = true;
				}
			}

			return success;
		}

		public override bool AcceptP2PConnection(NetworkPlayer other)
		{
			bool success = false;

			SteamNetworkPlayer steamPlayer = other as SteamNetworkPlayer;
			if(steamPlayer != null)
			{
				// The player is flagged open whatever Steam returns.
				success = Steamworks.SteamNetworking.AcceptP2PSessionWithUser(steamPlayer.SteamID);
				other.P2PConnectionOpen = true;
			}

			return success;
		}

		public override bool CloseP2PConnection(NetworkPlayer other)
		{
			bool success = false;

			SteamNetworkPlayer steamPlayer = other as SteamNetworkPlayer;
			// Steam is not touched once it has shut down, which can happen when players are
			// cleaned up during application exit.
			if(steamPlayer != null && SteamManager.IsShutDown == false && SteamManager.Initialized)
			{
				success = Steamworks.SteamNetworking.CloseP2PSessionWithUser(steamPlayer.SteamID);
			}

			return success;
		}

		public override bool SendP2PMessage(NetworkPlayer to, byte[] msg, uint msgSize)
		{
			bool success = false;

			SteamNetworkPlayer steamPlayer = to as SteamNetworkPlayer;
			if(steamPlayer != null)
			{
				// Game messages are unreliable: they can be lost or arrive out of order.
				success = Steamworks.SteamNetworking.SendP2PPacket(steamPlayer.SteamID, msg, msgSize, Steamworks.EP2PSend.k_EP2PSendUnreliable);
			}

			return success;
		}

		public override bool BroadcastP2PMessage(byte[] msg, uint msgSize)
		{
			bool success = true;

			if (lobby != null)
			{
				// Send it to all players in the lobby
				for (int i = 0; i < lobby.Players.Count; ++i)
				{
					NetworkPlayer player = lobby.Players[i];
					if(player.Type != NetworkPlayerType.Local)
					{
						// The send comes first so one failure does not skip the remaining players;
						// the result is true only if every send succeeded.
						success = SendP2PMessage(player, msg, msgSize) && success;
					}
				}
			}
			else
			{
				Logger.LogWarning(LogChannels.Networking, "Trying to broadcast a P2P message but the lobby is null?! If you're not in a lobby who are we suppose to send the message to?");
				success = false;
			}

			return success;
		}
		
		public override bool IsP2PMessageAvailable()
		{
			uint msgSize = 0;
			return Steamworks.SteamNetworking.IsP2PPacketAvailable(out msgSize);
		}

		protected override bool GetNextP2PAvailableMessage(byte[] msg, out uint msgSize, out NetworkPlayer from)
		{
			msgSize = 0;
			from = null;

			Steamworks.CSteamID fromId;

			// msg must be large enough for the pending packet. from stays null for senders outside
			// the current lobby, and the message is still reported as read.
			bool success = Steamworks.SteamNetworking.ReadP2PPacket(msg, (uint)msg.Length, out msgSize, out fromId);
			if (success)
			{
				// Find player from Steam ID
				SteamLobby steamLobby = lobby as SteamLobby;
				if (steamLobby != null)
				{
					from = steamLobby.FindPlayerById(fromId);
				}
			}

			return success;
		}

		protected override void HandleP2PMessage(NetworkPlayer from, byte[] msg, uint msgSize)
		{
			// Matches EmptyConnectionRequestMsg.
			if(msgSize == 1 && msg[0] == 42)
			{
				// Empty message for initializing a P2P connection, discard it
				Logger.LogVerbose(LogChannels.Networking, "Received connection message. Discarding it");
				return;
			}

			TriggerP2PMessageReceivedEvent(from, msg, msgSize);
		}

		private void OnReceivedLobbyList(Steamworks.LobbyMatchList_t info, bool ioFailure)
		{
			Logger.LogFormat(LogChannels.Networking, "OnReceivedLobbyList called with ioFailure = {0} and lobbyList count = {1}", ioFailure, info.m_nLobbiesMatching);
			if (ioFailure)
			{
				RegisterLastError("Network error requesting list of lobbies");
				lobbyRequestState = LobbyRequestState.Invalid;
			}
			else
			{
				// Create a lobby list item for each available lobby
				for(int i = 0; i < info.m_nLobbiesMatching; ++i)
				{
					Steamworks.CSteamID lobbyId = Steamworks.SteamMatchmaking.GetLobbyByIndex(i);

					string lobbyName = Steamworks.SteamMatchmaking.GetLobbyData(lobbyId, "name");
					if (lobbyName == null || lobbyName.Length == 0)
					{
						lobbyName = String.Format("Lobby {0}", lobbyId.m_SteamID);

						// Get it asynchronously
						if (Steamworks.SteamMatchmaking.RequestLobbyData(lobbyId) == false)
						{
							Logger.LogWarningFormat(LogChannels.Networking, "Error trying to retrieve data from lobby (ID: {0}). RequestLobbyData returned false", lobbyId.m_SteamID);
						}
					}

					SteamLobbyInfo lobbyInfo = new SteamLobbyInfo(lobbyName, lobbyId);
					availableLobbies.Add(lobbyInfo);
				}

				// The event fires before the state returns to Idle, so listeners checking
				// IsWaitingForListOfLobbies during the event still see a request in progress.
				TriggerAvailableLobbyListUpdatedEvent();
				lobbyRequestState = LobbyRequestState.Idle;
			}
		}

		/// <summary>
		/// Handles replies to RequestLobbyData. Data for a lobby missing from the list is appended,
		/// so late replies after a refresh can add entries.
		/// </summary>
		private void OnLobbyDataReceived(Steamworks.LobbyDataUpdate_t info)
		{
			if(info.m_bSuccess != 0)
			{
				Steamworks.CSteamID lobbyId = new Steamworks.CSteamID(info.m_ulSteamIDLobby);
				string lobbyName = Steamworks.SteamMatchmaking.GetLobbyData(lobbyId, "name");
				if (lobbyName == null || lobbyName.Length == 0)
				{
					Logger.LogWarningFormat(LogChannels.Networking, "Error retrieving lobby info from lobby (ID: {0} we just got data!?", lobbyId.m_SteamID);
				}
				else
				{
					// Find which available lobbies need to get its data updated
					SteamLobbyInfo lobbyInfo = null;
					for(int i = 0; i < availableLobbies.Count; ++i)
					{
						SteamLobbyInfo listedInfo = availableLobbies[i] as SteamLobbyInfo;
						if(listedInfo != null && listedInfo.LobbyId == lobbyId)
						{
							lobbyInfo = listedInfo;
							break;
						}
					}

					if(lobbyInfo == null)
					{
						Logger.LogWarningFormat(LogChannels.Networking, "Received lobby data from a lobby (ID: {0}) that's not in the list?!", lobbyId.m_SteamID);

						// Add it to the list anyway
						lobbyInfo = new SteamLobbyInfo(lobbyName, lobbyId);
						availableLobbies.Add(lobbyInfo);
					}
					else
					{
						lobbyInfo.Set(lobbyName, lobbyId);
					}
				}

				// This also runs when the name is still empty, and it resets the state to Idle
				// even if a public list request is still pending.
				TriggerAvailableLobbyListUpdatedEvent();
				lobbyRequestState = LobbyRequestState.Idle;
			}
		}

		private void OnGameLobbyJoinRequested(Steamworks.GameLobbyJoinRequested_t info)
		{
			Logger.LogFormat(LogChannels.Networking, "OnGameLobbyJoinRequested called with info: lobbyId = {0}, friendId = {1}", info.m_steamIDLobby, info.m_steamIDFriend);
			// Stored before raising the event so handlers can read lastInvite.
			lastInvite = new SteamGameInvite(info.m_steamIDLobby, info.m_steamIDFriend);
			TriggerGameInviteReceived();
		}

		/// <summary>
		/// Requests from Steam IDs outside the current lobby, or arriving while there is no lobby,
		/// are neither accepted nor reported.
		/// </summary>
		private void OnP2PSessionRequest(Steamworks.P2PSessionRequest_t info)
		{
			Logger.LogFormat(LogChannels.Networking, "OnP2PSessionRequest called from player id = {0}.", info.m_steamIDRemote);

			if(lobby != null)
			{
				// Find player in the lobby
				SteamNetworkPlayer player = null;
				var lobbyPlayers = lobby.Players;
				for(int i = 0; i < lobbyPlayers.Count && player == null; ++i)
				{
					SteamNetworkPlayer steamPlayer = lobbyPlayers[i] as SteamNetworkPlayer;
					if(steamPlayer != null && steamPlayer.SteamID == info.m_steamIDRemote)
					{
						player = steamPlayer;
					}
				}

				if (player != null)
				{
					if (lobby.AutoAcceptP2PConnections == false)
					{
						// Trigger an event to handle the request manually
						TriggerP2PConnectionRequestEvent(player);
					}
					else
					{
						// Automatically accept the connection
						AcceptP2PConnection(player);
					}
				}
			}
		}

		/// <summary>
		/// Failures from players outside the lobby are only logged.
		/// </summary>
		private void OnP2PSessionConnectFailed(Steamworks.P2PSessionConnectFail_t info)
		{
			Logger.LogFormat(LogChannels.Networking, "OnP2PSessionConnectFailed called from player id = {0}. Error: {1}]", info.m_steamIDRemote, info.m_eP2PSessionError);

			if(lobby != null)
			{
				// Find player in the lobby
				SteamNetworkPlayer player = null;
				var lobbyPlayers = lobby.Players;
				for(int i = 0; i < lobbyPlayers.Count && player == null; ++i)
				{
					SteamNetworkPlayer steamPlayer = lobbyPlayers[i] as SteamNetworkPlayer;
					if(steamPlayer != null && steamPlayer.SteamID == info.m_steamIDRemote)
					{
						player = steamPlayer;
					}
				}

				if(player != null)
				{
					player.P2PConnectionOpen = false;
					TriggerP2PConnectionFailed(player);
				}
			}
		}
	}
}
