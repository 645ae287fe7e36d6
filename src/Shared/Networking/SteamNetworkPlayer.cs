using System.Globalization;
using Shared.Inputs;

namespace Shared.Networking
{
	/// <summary>
	/// Wraps a Steam user. Player data is stored as lobby member data, so it only works while the
	/// player is linked to a valid lobby.
	/// </summary>
	public class SteamNetworkPlayer : NetworkPlayer
	{
		private Steamworks.CSteamID id = Steamworks.CSteamID.Nil;

		// Lobby we are currently in so all methods are shortcuts to work with lobby data. In non-lobby we should just keep local data
		private SteamLobby lobby;

		public override string ID { get { return id.m_SteamID.ToString(); } }
		public Steamworks.CSteamID SteamID { get { return id; } }
		public SteamLobby Lobby { get { return lobby; } internal set { lobby = value; } }
		public override bool IsLobbyOwner
		{
			get
			{
				bool isOwner = false;

				if (lobby != null && lobby.IsValid && id.IsValid())
				{
					// Check against the lobby owner
					isOwner = Steamworks.SteamMatchmaking.GetLobbyOwner(lobby.SteamLobbyId) == id;
				}

				return isOwner;
			}
		}

		public SteamNetworkPlayer(string name, NetworkPlayerType type, InputType inputType, Steamworks.CSteamID id, SteamLobby lobby)
		{
			this.name = name;
			this.type = type;
			this.inputType = inputType;
			this.id = id;
			this.lobby = lobby;
		}

		public override bool SetPlayerData(string key, int data)
		{
			bool success = false;

			if (lobby != null)
			{
				// Only owners can modify member data for their players
				if (lobby.SteamLobbyId.IsValid() && type == NetworkPlayerType.Local)
				{
					// Steam only lets a client set member data for itself, which is why only the
					// Local player is allowed to write. Values are stored as strings.
					Steamworks.SteamMatchmaking.SetLobbyMemberData(lobby.SteamLobbyId, key, data.ToString(CultureInfo.InvariantCulture));
					success = true;
				}
			}

			return success;
		}

		public override bool SetPlayerData(string key, float data)
		{
			bool success = false;

			if (lobby != null)
			{
				// Only owners can modify member data for their players
				if (lobby.SteamLobbyId.IsValid() && type == NetworkPlayerType.Local)
				{
					// Written with the invariant culture, as the float getter parses it, so other
					// clients read the same value whatever their locale.
					Steamworks.SteamMatchmaking.SetLobbyMemberData(lobby.SteamLobbyId, key, data.ToString(CultureInfo.InvariantCulture));
					success = true;
				}
			}

			return success;
		}

		public override bool SetPlayerData(string key, string data)
		{
			bool success = false;

			if (lobby != null)
			{
				// Only owners can modify member data for their players
				if (lobby.SteamLobbyId.IsValid() && type == NetworkPlayerType.Local)
				{
					Steamworks.SteamMatchmaking.SetLobbyMemberData(lobby.SteamLobbyId, key, data.ToString());
					success = true;
				}
			}

			return success;
		}

		public override bool GetPlayerData(string key, ref int data)
		{
			bool success = false;

			if (lobby != null)
			{
				// Only owners can modify member data for their players
				if (lobby.SteamLobbyId.IsValid() && id.IsValid())
				{
					string value = Steamworks.SteamMatchmaking.GetLobbyMemberData(lobby.SteamLobbyId, id, key);
					if(value != null && value.Length > 0)
					{
						// data is overwritten even when parsing fails.
						success = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out data);
					}
				}
			}

			return success;
		}

		public override bool GetPlayerData(string key, ref float data)
		{
			bool success = false;

			if (lobby != null)
			{
				// Only owners can modify member data for their players
				if (lobby.SteamLobbyId.IsValid() && id.IsValid())
				{
					string value = Steamworks.SteamMatchmaking.GetLobbyMemberData(lobby.SteamLobbyId, id, key);
					if(value != null && value.Length > 0)
					{
						success = float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out data);
					}
				}
			}

			return success;
		}

		public override bool GetPlayerData(string key, ref string data)
		{
			bool success = false;

			if (lobby != null)
			{
				// Only owners can modify member data for their players
				if (lobby.SteamLobbyId.IsValid() && id.IsValid())
				{
					data = Steamworks.SteamMatchmaking.GetLobbyMemberData(lobby.SteamLobbyId, id, key);
					// An unset key yields an empty string rather than null here, so the call can
					// succeed with no data.
					success = data != null;
				}
			}

			return success;
		}

		/// <summary>
		/// Identity is the Steam ID alone; the name, type and lobby are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			bool equals = false;

			SteamNetworkPlayer other = obj as SteamNetworkPlayer;
			if(other != null)
			{
				equals = id == other.id;
			}

			return equals;
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}
	}
}
