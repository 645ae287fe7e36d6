/*
 * Abstract lobby base that keeps the player list, lobby type, capacity and a lifecycle state, and
 * leaves key/value storage and player refresh to platform subclasses. Update advances a shared
 * timer only while the state is not Invalid. If the lobby is still pending creation or joining
 * after 30 seconds, it becomes Invalid, an error is registered with the NetworkManager, and
 * LobbyCreationFinished or EnterLobbyEvent is raised with false. The int and float data accessors
 * convert through the invariant culture and route into the abstract string overloads. LeaveLobby
 * resets state, timer, capacity and players without raising any event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Shared.Networking
{
	public abstract class Lobby
	{
        /// <summary>
        /// Count comes after the real entries, so its value (2) equals the number of lobby types.
        /// </summary>
        public enum LobbyType : int
        {
            Public,
            FriendsOnly,
            Count,
        }

        /// <summary>
        /// Invalid is -1 so that PendingCreation starts at 0; Count is then 4, the number of
        /// non-Invalid states.
        /// </summary>
        public enum State : int
        {
            Invalid = -1,
            PendingCreation,
            PendingJoining,
            Active,
            Playing,
            Count,
        }

        public delegate void LobbyCreationCallback(bool success);
        public delegate void LobbyDefaultCallback(Lobby lobby);

        protected NetworkManager networkMgr;

        protected List<NetworkPlayer> players = new List<NetworkPlayer>();
        protected LobbyType lobbyType;
        /// <summary>
        /// Starting as Invalid means Update does nothing and IsValid is false until a subclass
        /// moves the lobby into a pending or active state.
        /// </summary>
        protected State state = State.Invalid;
        protected int maxMembers;
        protected bool autoAcceptP2PConnections;

        /// <summary>
        /// Seconds accumulated by Update while the lobby is not Invalid; in this class it is reset
        /// only on a timeout and in LeaveLobby.
        /// </summary>
        protected float timer;

        /// <summary>
        /// Measured in seconds against the timer, so callers must feed Update a delta time in
        /// seconds.
        /// </summary>
        public const float MaxTimeToWaitForLobbyCreation = 30f;

        public LobbyType Type { get { return lobbyType; } }

        public int MaxMembers { get { return maxMembers; } set { maxMembers = value; } }

        public bool AutoAcceptP2PConnections { get { return autoAcceptP2PConnections; } set { autoAcceptP2PConnections = value; } }

        public List<NetworkPlayer> Players { get { return players; } }

        public State LobbyState { get { return this.state; } }

        public virtual bool IsValid { get { return this.state != State.Invalid; } }

        /// <summary>
        /// Pending states count as valid but not as being in the lobby; only Active and Playing do.
        /// </summary>
        public virtual bool InLobby { get { return this.state == State.Active || this.state == State.Playing; } }

        //--- EVENTS

        public event LobbyCreationCallback LobbyCreationFinished;
        /// <summary>
        /// Raised with false on a join timeout, just as LobbyCreationFinished is raised with false
        /// on a creation timeout.
        /// </summary>
        public event LobbyCreationCallback EnterLobbyEvent;
        public event LobbyDefaultCallback LobbyMembersChanged;
        public event LobbyDefaultCallback LobbyDataUpdated;
        public event LobbyDefaultCallback LeftLobbyEvent;

        //----------------------------------------------------------------

        public Lobby(LobbyType lobbyType, int maxMembers)
        {
            this.lobbyType = lobbyType;
            this.maxMembers = maxMembers;
            // The manager is captured once here and used later for timeout errors and for building
            // the local player.
            this.networkMgr = NetworkManager.Instance;
        }

        //----------------------------------------------------------------

        #region EVENT_TRIGGERING

        protected void TriggerLobbyCreationFinished(bool success)
        {
            // An event with no subscribers is null, so each trigger checks before invoking.
            if (this.LobbyCreationFinished != null)
            {
                this.LobbyCreationFinished(success);
            }
        }

        protected void TriggerLobbyEntered(bool success)
        {
            if (this.EnterLobbyEvent != null)
            {
                this.EnterLobbyEvent(success);
            }
        }

        protected void TriggerLobbyMembersChanged()
        {
            if (this.LobbyMembersChanged != null)
            {
                this.LobbyMembersChanged(this);
            }
        }

        protected void TriggerLobbyDataUpdated()
        {
            if (this.LobbyDataUpdated != null)
            {
                this.LobbyDataUpdated(this);
            }
        }

        protected void TriggerLobbyLeft()
        {
            if (this.LeftLobbyEvent != null)
            {
                this.LeftLobbyEvent(this);
            }
        }

        #endregion EVENT_TRIGGERING

        //----------------------------------------------------------------

        public virtual void Update(float dt)
        {
            // The timer freezes while Invalid, so time spent before the lobby starts does not
            // count toward the timeout.
            if (this.state == State.Invalid)
            {
                // Nothing to do
                return;
            }

            // Advance timer
            this.timer += dt;
            // The timeout check runs after dt is added, so the frame that pushes the timer past
            // the limit is the one that fails.
            CheckPendingCreationTimeout();
        }

        protected virtual void CheckPendingCreationTimeout()
        {
            // Check for timeout when creating the lobby
            if (this.state == State.PendingCreation || this.state == State.PendingJoining)
            {
                // For example, 60 frames of dt = 0.5 bring the timer to 30.0, and that frame fails
                // the attempt.
                if (this.timer >= Lobby.MaxTimeToWaitForLobbyCreation)
                {
                    // The previous state is saved because the state is overwritten before the
                    // event is raised, and it decides which event fires.
                    State previousState = this.state;
                    // Setting Invalid before raising the event means handlers already see an
                    // invalid lobby, and later Updates stop advancing the timer.
                    this.state = State.Invalid;
                    this.networkMgr.RegisterLastError(string.Format("Error creating lobby: timeout after {0:0.0} secs", timer));

                    // Resetting here lets a later attempt start counting from zero.
                    timer = 0;

                    // Raise the lobby event
                    if (previousState == State.PendingCreation)
                    {
                        this.TriggerLobbyCreationFinished(false);
                    }
                    else
                    {
                        this.TriggerLobbyEntered(false);
                    }
                }
            }
        }

        //----------------------------------------------------------------

        public virtual void LeaveLobby()
        {
            // No LeftLobbyEvent is raised here; subclasses that need it call TriggerLobbyLeft
            // themselves.
            this.state = State.Invalid;
            this.timer = 0;
            // Capacity is set to -1 after leaving, so MaxMembers must be set again before the
            // object is reused.
            this.maxMembers = -1;
            this.players.Clear();
        }

        //----------------------------------------------------------------

        /// <summary>
        /// Overridable to add the local machine user as a player if need be.
        /// This is relevant for platforms where the machine is not necessarily
        /// the host or user, as with Steam
        /// </summary>
        public virtual void AddLocalPlayer()
        {
            // Find any existing local player
            NetworkPlayer localPlayer = this.networkMgr.GetLocalPlayer(this);
            // -1 means no player of type Local was found; otherwise it is the index of the first
            // one.
            int localPlayerIndex = -1;
            for (int i = 0; i < this.players.Count; ++i)
            {
                if (this.players[i].Type == NetworkPlayerType.Local)
                {
                    localPlayerIndex = i;
                    break;
                }
            }
            
            // Add the new local player
            Logger.LogFormat(LogChannels.Networking, "Adding local network player ({0})", localPlayer.ID);
            // Only the first Local entry is replaced, so calling this repeatedly does not add more
            // local entries.
            if (localPlayerIndex < 0)
            {
                // Need to add the new one
                this.players.Add(localPlayer);
            }
            else
            {
                // Replace existing local player
                this.players[localPlayerIndex] = localPlayer;
            }
        }

        public virtual NetworkPlayer GetLocalPlayer()
        {
            NetworkPlayer player = null;
            // The loop stops at the first Local player and returns null if there is none.
            for (int i = 0; i < this.players.Count && player == null; ++i)
            {
                if (this.players[i].Type == NetworkPlayerType.Local)
                {
                    player = this.players[i];
                }
            }

            return player;
        }

        public virtual bool IsPlayerInLobby(NetworkPlayer player)
        {
            // Membership uses the list's equality lookup, so a different object describing the
            // same player counts only if NetworkPlayer equality says so.
            return this.players.IndexOf(player) >= 0;
        }

        public NetworkPlayer FindPlayerInLobby(string id)
        {
            // Returns the first player whose ID matches, or null when none does.
            return this.players.Find(p => p.ID == id);
        }

        //----------------------------------------------------------------

        public virtual bool SetLobbyData(string key, int data)
        {
            // The invariant culture makes the text match what the int overload of GetLobbyData
            // parses.
            string msg = data.ToString(CultureInfo.InvariantCulture);
            return this.SetLobbyData(key, msg);
        }

        public virtual bool SetLobbyData(string key, float data)
        {
            // The float is formatted with the invariant culture, as the float overload of
            // GetLobbyData parses it, so players in any locale read the same value.
            string msg = data.ToString(CultureInfo.InvariantCulture);
            return this.SetLobbyData(key, msg);
        }

        public abstract bool SetLobbyData(string key, string data);

        public virtual bool GetLobbyData(string key, ref int data)
        {
            // If the string getter succeeds but yields null or empty, data keeps the caller's
            // value and true is returned.
            string dataStr = "";
            bool ok = this.GetLobbyData(key, ref dataStr);
            if (ok && dataStr != null && dataStr.Length > 0)
            {
                // When parsing fails, TryParse sets data to 0 and the method returns false, so the
                // caller's previous value is lost.
                ok = int.TryParse(dataStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out data);
            }

            return ok;
        }

        public virtual bool GetLobbyData(string key, ref float data)
        {
            string dataStr = "";
            bool ok = this.GetLobbyData(key, ref dataStr);
            if (ok && dataStr != null && dataStr.Length > 0)
            {
                // With the invariant culture, "1.5" parses to 1.5 in any locale, while "1,5" fails
                // and sets data to 0.
                ok = float.TryParse(dataStr, NumberStyles.Float, CultureInfo.InvariantCulture, out data);
            }

            return ok;
        }

        public abstract bool GetLobbyData(string key, ref string data);

        //----------------------------------------------------------------

        public abstract void RefreshPlayersInLobby();

        //----------------------------------------------------------------

        public virtual void StartGame()
        {
        }

        /// <summary>
        /// StartGame and LeaveGame do nothing by default; subclasses override them when the
        /// platform needs game-start or game-leave steps.
        /// </summary>
        public virtual void LeaveGame()
        {
        }
    }
}
