// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamManager, the game's helper component that starts, pumps and stops SteamAPI.
using UnityEngine;
using Steamworks;

/// <summary>
/// Keeps Steam running for the game: Awake starts it (one instance; a second destroys its own
/// object), Update pumps SteamAPI.RunCallbacks, OnDestroy or OnApplicationQuit stops it.
/// </summary>
public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private static bool s_shutDown;
    private bool initialized;

    /// <summary>The live instance, made on a new GameObject when there is none.</summary>
    public static SteamManager Instance
    {
        get
        {
            if (s_instance == null)
                new GameObject("SteamManager").AddComponent<SteamManager>();
            return s_instance;
        }
    }

    public static bool Initialized
    {
        get { return s_instance != null && s_instance.initialized; }
    }

    public static bool IsShutDown
    {
        get { return s_shutDown; }
    }

    private void Awake()
    {
        if (s_instance != null)
        {
            Destroy(gameObject);
            return;
        }
        s_instance = this;
        DontDestroyOnLoad(gameObject);
        initialized = SteamAPI.Init();
        s_shutDown = false;
    }

    private void Update()
    {
        if (initialized)
            SteamAPI.RunCallbacks();
    }

    private void OnApplicationQuit()
    {
        ShutDownSteam();
    }

    private void OnDestroy()
    {
        if (s_instance != this)
            return;
        ShutDownSteam();
        s_instance = null;
    }

    private void ShutDownSteam()
    {
        if (!initialized)
            return;
        initialized = false;
        SteamAPI.Shutdown();
        s_shutDown = true;
    }

    /// <summary>For SteamHost.Reset: no instance, not shut down.</summary>
    internal static void ResetStatics()
    {
        if (s_instance != null)
            s_instance.initialized = false;
        s_instance = null;
        s_shutDown = false;
    }
}
