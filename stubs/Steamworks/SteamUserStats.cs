// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamUserStats (achievements kept in this process).
namespace Steamworks
{
    /// <summary>
    /// Achievements in an in-process store (empty at start, no schema: any non-empty name is an
    /// achievement, locked until set). As with Steam, they can be read or changed only after
    /// RequestCurrentStats has been answered.
    /// </summary>
    public static class SteamUserStats
    {
        /// <summary>UserStatsReceived_t (the game id, k_EResultOK, the local user) at the next RunCallbacks.</summary>
        public static bool RequestCurrentStats()
        {
            if (!SteamWorld.Initialized)
                return false;
            CallbackQueue.Post(() =>
            {
                UserStatsReceived_t received = new UserStatsReceived_t();
                lock (SteamWorld.Gate)
                {
                    SteamWorld.StatsReceived = true;
                    received.m_nGameID = SteamWorld.GameId.m_GameID;
                    received.m_eResult = EResult.k_EResultOK;
                    received.m_steamIDUser = SteamWorld.LocalUser;
                }
                return received;
            });
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            lock (SteamWorld.Gate)
            {
                if (!Usable(pchName))
                    return false;
                SteamWorld.Achievements.TryGetValue(pchName, out pbAchieved);
                return true;
            }
        }

        /// <summary>Unlocks it; StoreStats reports it stored.</summary>
        public static bool SetAchievement(string pchName)
        {
            lock (SteamWorld.Gate)
            {
                if (!Usable(pchName))
                    return false;
                bool achieved;
                SteamWorld.Achievements.TryGetValue(pchName, out achieved);
                if (!achieved)
                {
                    SteamWorld.Achievements[pchName] = true;
                    if (!SteamWorld.UnstoredAchievements.Contains(pchName))
                        SteamWorld.UnstoredAchievements.Add(pchName);
                }
                return true;
            }
        }

        public static bool ClearAchievement(string pchName)
        {
            lock (SteamWorld.Gate)
            {
                if (!Usable(pchName))
                    return false;
                SteamWorld.Achievements[pchName] = false;
                SteamWorld.UnstoredAchievements.Remove(pchName);
                return true;
            }
        }

        /// <summary>
        /// At the next RunCallbacks: UserStatsStored_t (k_EResultOK), then a UserAchievementStored_t
        /// for each achievement unlocked since the previous StoreStats.
        /// </summary>
        public static bool StoreStats()
        {
            lock (SteamWorld.Gate)
            {
                if (!SteamWorld.Initialized || !SteamWorld.StatsReceived)
                    return false;
                ulong gameId = SteamWorld.GameId.m_GameID;
                UserStatsStored_t stored = new UserStatsStored_t();
                stored.m_nGameID = gameId;
                stored.m_eResult = EResult.k_EResultOK;
                CallbackQueue.Post(stored);
                foreach (string name in SteamWorld.UnstoredAchievements)
                {
                    UserAchievementStored_t achievement = new UserAchievementStored_t();
                    achievement.m_nGameID = gameId;
                    achievement.m_rgchAchievementName = name;
                    CallbackQueue.Post(achievement);
                }
                SteamWorld.UnstoredAchievements.Clear();
                return true;
            }
        }

        private static bool Usable(string name)
        {
            return SteamWorld.Initialized && SteamWorld.StatsReceived && !string.IsNullOrEmpty(name);
        }
    }
}
