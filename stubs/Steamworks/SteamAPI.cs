// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamAPI (start, pump, stop), SteamUser, SteamUtils, SteamUserStats, SteamRemoteStorage.
using System;
using System.IO;

namespace Steamworks
{
    /// <summary>Before Init and after Shutdown every Steam call fails quietly (false, 0, "", Nil, Invalid).</summary>
    public static class SteamAPI
    {
        public static bool Init()
        {
            SteamWorld.Initialized = true;
            return true;
        }

        /// <summary>Delivers the events and call results queued before this call.</summary>
        public static void RunCallbacks()
        {
            if (SteamWorld.Initialized)
                CallbackQueue.Run();
        }

        /// <summary>The local user leaves its lobbies and loses its P2P sessions; what was queued is dropped.</summary>
        public static void Shutdown()
        {
            if (!SteamWorld.Initialized)
                return;
            SteamWorld.LocalGoesOffline();
            CallbackQueue.Clear(false);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            return SteamWorld.Initialized ? SteamWorld.LocalUser : CSteamID.Nil;
        }
    }

    public static class SteamUtils
    {
        /// <summary>Env STEAM_APP_ID, or 1.</summary>
        public static AppId_t GetAppID()
        {
            return SteamWorld.Initialized ? SteamWorld.AppId : new AppId_t(0);
        }
    }

    /// <summary>Achievements in an in-process store, with no schema: any name is an achievement, locked until set. Readable and settable once RequestCurrentStats was answered.</summary>
    public static class SteamUserStats
    {
        /// <summary>UserStatsReceived_t at the next RunCallbacks.</summary>
        public static bool RequestCurrentStats()
        {
            if (!SteamWorld.Initialized)
                return false;
            CallbackQueue.Post(() =>
            {
                SteamWorld.StatsReceived = true;
                UserStatsReceived_t received = new UserStatsReceived_t();
                received.m_eResult = EResult.k_EResultOK;
                received.m_steamIDUser = SteamWorld.LocalUser;
                return received;
            });
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            if (!Usable(pchName))
                return false;
            SteamWorld.Achievements.TryGetValue(pchName, out pbAchieved);
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            return Store(pchName, true);
        }

        public static bool ClearAchievement(string pchName)
        {
            return Store(pchName, false);
        }

        private static bool Store(string name, bool achieved)
        {
            if (!Usable(name))
                return false;
            SteamWorld.Achievements[name] = achieved;
            return true;
        }

        private static bool Usable(string name)
        {
            return SteamWorld.Initialized && SteamWorld.StatsReceived && !string.IsNullOrEmpty(name);
        }
    }

    /// <summary>Cloud files are plain files in one folder: env STEAM_CLOUD_DIR, or "steam_cloud" under the working folder. Names are bare file names.</summary>
    public static class SteamRemoteStorage
    {
        public static bool IsCloudEnabledForApp() { return SteamWorld.Initialized; }

        public static bool IsCloudEnabledForAccount() { return SteamWorld.Initialized; }

        /// <summary>The first cubData bytes of pvData become the whole file.</summary>
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            string path = PathOf(pchFile);
            if (path == null || pvData == null || cubData < 0 || cubData > pvData.Length)
                return false;
            try
            {
                Directory.CreateDirectory(SteamWorld.CloudDir);
                using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                    file.Write(pvData, 0, cubData);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Reads up to cubDataToRead bytes into pvData; the count read, 0 if there is no such file.</summary>
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            string path = PathOf(pchFile);
            if (path == null || pvData == null || !File.Exists(path))
                return 0;
            try
            {
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    int count = (int)Math.Min(Math.Min(cubDataToRead, pvData.Length), file.Length), done = 0, read;
                    while (done < count && (read = file.Read(pvData, done, count - done)) > 0)
                        done += read;
                    return done;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>False: this stand-in has no asynchronous reads (the game starts none), so none can complete.</summary>
        public static bool FileReadAsyncComplete(SteamAPICall_t hReadCall, byte[] pvBuffer, uint cubToRead)
        {
            return false;
        }

        private static string PathOf(string name)
        {
            if (!SteamWorld.Initialized || string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || name == "..")
                return null;
            return Path.Combine(SteamWorld.CloudDir, name);
        }
    }
}
