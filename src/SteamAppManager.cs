/*
 * Keeps one persistent Steam app object alive across scene loads. Once Steam reports it is
 * initialized, it forwards overlay and controller-disconnect notifications as C# events. Start
 * drops duplicates, marks the survivor DontDestroyOnLoad and starts a coroutine. The coroutine
 * polls once a second until Steam is up, then registers the Rewired controller handler and the
 * Steam overlay callback. Instance finds an existing object lazily and can return null; Create
 * also builds one if none exists.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Shared;

using Rewired;
using Steamworks;

public class SteamAppManager : MonoBehaviour
{
    static SteamAppManager instance;

    SteamManager steamMgr;
    bool overlayActive;

    Callback<GameOverlayActivated_t> gameOverlayActivatedCallback;

    public static SteamAppManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType<SteamAppManager>();
            }
            return instance;
        }
    }

    public static SteamAppManager Create()
    {
        if (instance == null)
        {
            instance = FindObjectOfType<SteamAppManager>();
        }

        if (instance == null)
        {
            GameObject appMgr = new GameObject("Steam App Manager");
            instance = appMgr.AddComponent<SteamAppManager>();
        }

        return instance;
    }

    public SteamManager SteamMgr
    {
        get { return steamMgr; }
    }

    public bool SteamInitialized
    {
        get { return SteamManager.Initialized; }
    }

    public bool OverlayActive
    {
        get { return overlayActive; }
    }

    public Callback<GameOverlayActivated_t> GameOverlayActivatedCallback
    {
        get { return gameOverlayActivatedCallback; }
    }

    void Start()
    {
        // A second copy, from another scene or from Create, destroys itself so only one keeps the
        // callbacks and events.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        steamMgr = SteamManager.Instance;

        StartCoroutine(DelayedRegisterCallbacks());
    }

    public event SteamAppDelegate SteamOverlayActivatedEvent;
    public event SteamAppDelegate UserControllerDisconnectedEvent;
    public event SteamControllerDisconnectedDelegate ControllerDisconnectedEvent;

    private void RegisterCallbacks()
    {
        if (!SteamManager.Initialized)
            return;

        ReInput.ControllerPreDisconnectEvent += OnControllerDisconnected;

        gameOverlayActivatedCallback = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
    }

    private void OnGameOverlayActivated(GameOverlayActivated_t callbackInfo)
    {
        Logger.LogFormat(LogChannels.Steam, "Game Overlay Active callback received. Active = {0}", callbackInfo.m_bActive);
        // The Steam field is a byte, so any non-zero value means the overlay is open.
        overlayActive = callbackInfo.m_bActive != 0;

        if (SteamOverlayActivatedEvent != null)
        {
            SteamOverlayActivatedEvent(this);
        }
    }

    /// <summary>
    /// UserControllerDisconnectedEvent fires only when the joystick belongs to the current user's
    /// Rewired player. ControllerDisconnectedEvent fires for any joystick, after the user event
    /// when both apply. Non-joystick controllers raise neither.
    /// </summary>
    private void OnControllerDisconnected(ControllerStatusChangedEventArgs args)
    {
        BaseUserInfo userInfo = BaseGameSetupInfo.BaseInst.userInfo;

        if (userInfo.RewiredPlayer != null && args.controllerType == ControllerType.Joystick)
        {
            var joystick = userInfo.RewiredPlayer.controllers.GetController<Joystick>(args.controllerId);
            if (joystick != null)
            {
                if (UserControllerDisconnectedEvent != null)
                {
                    UserControllerDisconnectedEvent(this);
                }
            }
        }

        if (args.controllerType == ControllerType.Joystick)
        {
            if (ControllerDisconnectedEvent != null)
            {
                ControllerDisconnectedEvent(this, args.controllerId);
            }
        }
    }

    /// <summary>
    /// Handlers are attached only after Steam initializes, checking once per second. If Steam never
    /// initializes, the loop runs for as long as the object lives.
    /// </summary>
    public IEnumerator DelayedRegisterCallbacks()
    {
        while (!SteamManager.Initialized)
        {
            yield return new WaitForSeconds(1.0f);
        }
        RegisterCallbacks();
    }
}
