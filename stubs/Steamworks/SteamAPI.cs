// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamAPI (start, pump, stop).
namespace Steamworks
{
    /// <summary>
    /// Starts and stops the fake Steam client. Before Init and after Shutdown every Steam call
    /// fails quietly (false, 0, "", CSteamID.Nil or SteamAPICall_t.Invalid).
    /// </summary>
    public static class SteamAPI
    {
        /// <summary>Starts the client; always succeeds (also after a Shutdown).</summary>
        public static bool Init()
        {
            lock (SteamWorld.Gate)
            {
                CSteamID me = SteamWorld.LocalUser;
                SteamWorld.Initialized = me.IsValid();
                return SteamWorld.Initialized;
            }
        }

        /// <summary>
        /// Delivers the events and asynchronous results queued before this call. Handlers that
        /// queue more (or start more calls) are answered at a later RunCallbacks.
        /// </summary>
        public static void RunCallbacks()
        {
            if (!SteamWorld.Initialized)
                return;
            CallbackQueue.Run();
        }

        /// <summary>
        /// Stops the client: the local user leaves its lobbies, its P2P sessions and packets are
        /// dropped, and whatever was still queued is never delivered.
        /// </summary>
        public static void Shutdown()
        {
            lock (SteamWorld.Gate)
            {
                if (!SteamWorld.Initialized)
                    return;
                SteamWorld.LocalGoesOffline();
                SteamWorld.Initialized = false;
            }
            CallbackQueue.ClearPending();
        }
    }
}
