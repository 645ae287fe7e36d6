/*
 * Holds the abstract base for the game's networking singleton, plus a helper that maps a voice
 * chat status to an icon name. Create returns the one instance: it looks for a manager already in
 * the scene, and if there is none it adds a SteamNetworkManager to a new object. Start destroys
 * any later copy, keeps the survivor across scene loads and calls Init. Each frame, Update passes
 * a clamped, unscaled delta to DoUpdate, which ticks the current lobby and then reads packets
 * through the subclass for as long as it reports one waiting. Subclasses fill the lobby, invite,
 * lobby-list and error fields and report outcomes through the Trigger methods, which raise the
 * matching events.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Steamworks;
using Shared.Inputs;

namespace Shared.Networking
{
    public abstract class NetworkManager : MonoBehaviour
    {
        // Actions
        public delegate void GenericNetworkManagerDelegate();
        public event GenericNetworkManagerDelegate ConnectionLost;
        public event GenericNetworkManagerDelegate ErrorInLobbyOrNetworkManager;
        public event GenericNetworkManagerDelegate AvailableLobbyListUpdated;
        public event GenericNetworkManagerDelegate GameInviteReceived;
        public event GenericNetworkManagerDelegate CurrentLobbyRemoved;
        public delegate void P2PConnectionDelegate(NetworkPlayer requestingPlayer);
        public event P2PConnectionDelegate P2PConnectionRequest;
        public event P2PConnectionDelegate P2PConnectionAccepted;
        public event P2PConnectionDelegate P2PConnectionFailed;
        public delegate void P2PMessageDelegate(NetworkPlayer from, byte[] msg, uint msgSize);
        /// <summary>
        /// msgSize is the count of valid bytes at the start of msg; the array itself can be longer
        /// than the message.
        /// </summary>
        public event P2PMessageDelegate P2PMessageReceived;

        // Static
        private static NetworkManager instance = null;
        public static NetworkManager Instance { get { return instance; } }

        public static NetworkManager Create()
        {
            if (instance == null)
            {
                // An instance placed in the scene takes precedence, so a new object is only
                // created when none exists yet.
                instance = FindObjectOfType<NetworkManager>();
                if (instance == null)
                    instance = new GameObject("Network Manager").AddComponent<SteamNetworkManager>();
            }
            return instance;
        }

        // Consts
        public const int MaxP2PMessageLength = 4096;

        // Properties & private members
        protected bool initialized = false;
        public bool Initialized
        {
            get { return initialized; }
        }

        protected Lobby lobby = null;
        public Lobby Lobby
        {
            get { return lobby; }
        }

        /// <summary>
        /// Starting far in the past makes TimeSinceLastLobbyListRequest large from the first frame,
        /// so a throttle check on it lets the first request through; at a real time of 5 s it reads
        /// 1005.
        /// </summary>
        protected float lastLobbyListRequest = -1000.0f;
        public float LastLobbyListRequest { get { return lastLobbyListRequest; } }
        public float TimeSinceLastLobbyListRequest { get { return Time.realtimeSinceStartup - lastLobbyListRequest; } }

        protected List<LobbyInfo> availableLobbies = new List<LobbyInfo>();
        public List<LobbyInfo> AvailableLobbies { get { return availableLobbies; } }

        /// <summary>
        /// Use this method to wait for a valid list of AvailableLobbies. Will be false after a LobbyList-Update is requested (see RefreshAvailableLobbies()) and true when we got a valid (updated) list.
        /// </summary>
        public abstract bool IsWaitingForListOfLobbies { get; }

        public abstract bool Connected { get; }

        protected GameInvite lastInvite = null;
        public GameInvite LastInvite { get { return lastInvite; } }

        protected string lastError = "";
        public string LastError { get { return lastError; } }
        protected int lastErrorCode = 0;
        public int LastErrorCode { get { return lastErrorCode; } }

        // Methods
        protected virtual void Start()
        {
            // Create may already have stored this object as the instance before Start runs, so the
            // test only removes a second manager.
            if (NetworkManager.instance != null && NetworkManager.instance != this)
            {
                GameObject.Destroy(this.gameObject);
                return;
            }

            NetworkManager.instance = this;
            DontDestroyOnLoad(this.gameObject); // Keep object alive over scene loads

            this.Init();
        }

        protected virtual void Update()
        {
            // Clamping caps a long stall, so if maximumDeltaTime is 0.25 and a frame took 2 s, the
            // lobby is updated with 0.25.
            float dt = Mathf.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime); // Use unscaled dt, since we might change our time-scale to 0
            DoUpdate(dt);
        }

        protected virtual void OnDestroy()
        {

        }

        public abstract Lobby CreateLobby(Lobby.LobbyType type, int maxMembers);
        public abstract Lobby JoinLobby(LobbyInfo lobby);

        /// <summary>
        /// Request an update of the available lobby list. The list should be valid a few frames after the return, but use IsWaitingForListOfLobbies to be sure (use lastLobbyListRequest to prevent multiple calls to this method)
        /// Will result in a call to AvailableLobbyListUpdated (if the list was received)
        /// </summary>
        /// <param name="type">Can filter by type</param>
        /// <returns>If true, the request succeeded and IsWaitingForListOfLobbies should be true shortly</returns>
        public abstract bool RefreshAvailableLobbies(Lobby.LobbyType type);
        public abstract bool ShowInviteHUD();
        public abstract NetworkPlayer GetLocalPlayer(Lobby lobby);
        public abstract bool RequestP2PConnection(NetworkPlayer other);
        public abstract bool AcceptP2PConnection(NetworkPlayer other);
        public abstract bool CloseP2PConnection(NetworkPlayer other);
        public abstract bool SendP2PMessage(NetworkPlayer to, byte[] msg, uint msgSize);
        public abstract bool BroadcastP2PMessage(byte[] msg, uint msgSize);
        public abstract bool IsP2PMessageAvailable();
        protected abstract bool GetNextP2PAvailableMessage(byte[] msg, out uint msgSize, out NetworkPlayer from);

        /// <summary>
        /// Listeners receive this same array, and the next read overwrites it, so a handler that
        /// needs the bytes after it returns must copy them.
        /// </summary>
        protected byte[] p2pMsg = new byte[MaxP2PMessageLength]; // Reserve space for a message, so we don't have to allocate it every frame (when checking for new messages)

        public virtual void DoUpdate(float dt)
        {
            // The lobby is ticked before packets are read, so handlers see the lobby state of the
            // current frame.
            if (lobby != null)
                lobby.Update(dt);

            while (IsP2PMessageAvailable())
            {
                uint msgSize;
                NetworkPlayer from;
                // A packet that fails to read or has zero length is dropped; the loop then asks
                // again whether another is waiting.
                if (GetNextP2PAvailableMessage(p2pMsg, out msgSize, out from) && msgSize > 0)
                    HandleP2PMessage(from, p2pMsg, msgSize);
            }
        }

        /// <summary>
        /// errorInfo must not be null, since its Length is read at once; every such mark is removed
        /// wherever it sits, not just at the start, and the code is reset to 0.
        /// </summary>
        public virtual void RegisterLastError(string errorInfo)
        {
            // Clean string
            StringBuilder errString = new StringBuilder(errorInfo.Length);
            for (int i = 0; i < errorInfo.Length; ++i)
            {
                char cChar = errorInfo[i];
                if (cChar == 65279)
                    continue; // 65279 = byte order mark

                errString.Append(cChar);
            }

            lastError = errString.ToString();
            lastErrorCode = 0;

            Logger.LogWarning(LogChannels.Networking, lastError);
        }
        /// <summary>
        /// Same cleaning as the single-argument overload, but keeps the supplied code in
        /// LastErrorCode.
        /// </summary>
        public virtual void RegisterLastError(string errorInfo, int errorCode)
        {
            // Clean string
            StringBuilder errString = new StringBuilder(errorInfo.Length);
            for (int i = 0; i < errorInfo.Length; ++i)
            {
                char cChar = errorInfo[i];
                if (cChar == 65279)
                    continue; // 65279 = byte order mark

                errString.Append(cChar);
            }

            lastError = errString.ToString();
            lastErrorCode = errorCode;

            Logger.LogWarning(LogChannels.Networking, lastError);
        }

        public virtual void ConnectToOnlineService()
        {

        }

        public void TriggerConnectionLostEvent()
        {
            // An event with no subscribers is null, so each Trigger method does nothing when no
            // one listens.
            if (ConnectionLost != null) ConnectionLost();
        }
        public void TriggerErrorInLobbyOrNetworkManager()
        {
            if (ErrorInLobbyOrNetworkManager != null) ErrorInLobbyOrNetworkManager();
        }
        public void TriggerAvailableLobbyListUpdatedEvent()
        {
            if (AvailableLobbyListUpdated != null) AvailableLobbyListUpdated();
        }
        public void TriggerGameInviteReceived()
        {
            if (GameInviteReceived != null) GameInviteReceived();
        }
        public void TriggerCurrentLobbyRemoved()
        {
            if (CurrentLobbyRemoved != null) CurrentLobbyRemoved();
        }

        public void TriggerP2PConnectionRequestEvent(NetworkPlayer requestingPlayer)
        {
            if (P2PConnectionRequest != null) P2PConnectionRequest(requestingPlayer);
        }
        public void TriggerP2PConnectionAcceptedEvent(NetworkPlayer acceptingPlayer)
        {
            if (P2PConnectionAccepted != null) P2PConnectionAccepted(acceptingPlayer);
        }
        public void TriggerP2PConnectionFailed(NetworkPlayer failedPlayer)
        {
            if (P2PConnectionFailed != null) P2PConnectionFailed(failedPlayer);
        }
        public void TriggerP2PMessageReceivedEvent(NetworkPlayer from, byte[] msg, uint msgSize)
        {
            if (P2PMessageReceived != null) P2PMessageReceived(from, msg, msgSize);
        }

        /// <summary>
        /// The lobby reference is cleared even when the lobby is already invalid, so a later
        /// CreateLobby or JoinLobby starts fresh.
        /// </summary>
        public virtual void LeaveCurrentLobby()
        {
            Logger.Log(LogChannels.Networking, "Leaving current lobby");

            if (lobby != null && lobby.IsValid)
                lobby.LeaveLobby();
            lobby = null;
        }

        /// <summary>
        /// Leaves any current lobby first, then consumes the invite before joining, so a failed
        /// join cannot be retried with the same invite; it returns false when no invite is stored
        /// or JoinLobby gives null.
        /// </summary>
        public virtual bool AcceptLastInvite()
        {
            // Leave current lobby
            if (lobby != null && lobby.IsValid)
                lobby.LeaveLobby();
            lobby = null;

            bool bSuccess = false;
            if (lastInvite != null)
            {
                GameInvite invite = lastInvite;
                lastInvite = null;

                lobby = JoinLobby(invite.Lobby);

                bSuccess = (lobby != null);
            }
            return bSuccess;
        }

        /// <summary>
        /// Start calls this once, after the singleton is registered; the base only raises the
        /// initialized flag, so an override can withhold it by not calling base.
        /// </summary>
        protected virtual void Init()
        {
            initialized = true;
        }
        /// <summary>
        /// Passes every packet to listeners; overrides can filter packets before calling
        /// TriggerP2PMessageReceivedEvent.
        /// </summary>
        protected virtual void HandleP2PMessage(NetworkPlayer from, byte[] msg, uint msgSize)
        {
            TriggerP2PMessageReceivedEvent(from, msg, msgSize);
        }
    }

    public static class NetworkEnums
    {
        /// <summary>
        /// A status outside the three listed cases falls through and returns the initial value
        /// unchanged.
        /// </summary>
        public static string GetSpeakerIconName(VoiceChatStatus status)
        {
            var iconName = "";
            switch (status)
            {
                case VoiceChatStatus.Silent:
                    iconName = "SpeakerSilent_Icon64";
                    break;
                case VoiceChatStatus.Talking:
                    iconName = "SpeakerTalking_Icon64";
                    break;
                case VoiceChatStatus.Muted:
                    iconName = "SpeakerMuted_Icon64";
                    break;
            }
            return iconName;
        }
    }
}
