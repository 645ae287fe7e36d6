/*
 * Owns the array of achievements and keeps it in sync with Steam. CreateAchievements fills the
 * array from the constructor. InitAchievements starts a stats request through a small state
 * machine: NotInitialized, then UserStatsRequested, then Initialized or back to NotInitialized.
 * When the stats-received callback arrives, each achievement takes Steam's unlocked state or is
 * unlocked from local stats. Serialization writes a count followed by each achievement, and
 * loading accepts only data whose count matches the current array.
 */
using Shared;
using Shared.Serialization;

using Steamworks;

namespace Porting
{
    public abstract class BaseGameEvent
    {
        public abstract void UpdateUserStats(BaseUserStats userStats);
    }

    public abstract class BaseAchievementsManager : ISerializable
    {
        public enum SteamState { NotInitialized, UserStatsRequested, Initialized, Count }

        protected BaseAchievement[] achievements;
        protected SteamState steamState;

        protected CGameID gameId;
        protected Callback<UserStatsReceived_t> userStatsReceived;
        protected Callback<UserStatsStored_t> userStatsStored;
        protected Callback<UserAchievementStored_t> userAchievementStored;

        /// <summary>
        /// CreateAchievements runs before the derived class's constructor body, so it must not rely
        /// on anything set there. It must assign achievements, because every other member reads its
        /// Length.
        /// </summary>
        public BaseAchievementsManager()
        {
            CreateAchievements();
        }

        public abstract void CreateAchievements();

        public int NumAchievements
        {
            get { return achievements.Length; }
        }

        public virtual void InitAchievements(BaseUserStats stats)
        {
            if (SteamManager.Initialized)
            {
                InitSteamAchievements();
            }
        }

        protected virtual void InitSteamAchievements()
        {
            gameId = new CGameID(SteamUtils.GetAppID());

            // Callbacks are created and stats requested only from NotInitialized. A second call
            // while the request is pending or done does nothing except reset gameId.
            if(steamState == SteamState.NotInitialized)
            {
                userStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
                userStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
                userAchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);

                if (SteamManager.Initialized)
                {
                    if (SteamUserStats.RequestCurrentStats())
                    {
                        steamState = SteamState.UserStatsRequested;
                    }
                    else
                    {
                        Logger.LogWarning(LogChannels.Steam, "Error requesting current stats (necessary for achievements).");
                        steamState = SteamState.NotInitialized;
                    }
                }
                else
                {
                    Logger.LogWarning(LogChannels.Steam, "Tried to request user stats with the SteamManager not initialized");
                    steamState = SteamState.NotInitialized;
                }
            }
        }

        /// <summary>
        /// Clears only the Steam side. The local Unlocked flags stay as they are.
        /// </summary>
        public void ClearAllAchievements()
        {
            if(!SteamManager.Initialized)
            {
                return;
            }

            Logger.Log(LogChannels.Steam, "Clearing all achievements in Steam");
            for (int i = 0; i < achievements.Length; i++)
            { 
                var achievement = achievements[i];
                if (!SteamUserStats.ClearAchievement(achievement.SteamAchievementName))
                {
                    Logger.LogWarningFormat(LogChannels.Steam, "Error clearing achievement {0}", achievement.SteamAchievementName);
                }
            }
        }

        protected virtual void OnUserStatsReceived(UserStatsReceived_t callbackInfo)
        {
            Logger.LogVerboseFormat(LogChannels.Steam, "OnUserStatsReceived callback. Result = {0}, User Id = {1}", callbackInfo.m_eResult, callbackInfo.m_steamIDUser.m_SteamID);

            // Stats of another user are not ours to sync; a failed request goes back to
            // NotInitialized so the next InitAchievements requests the stats again.
            if (callbackInfo.m_steamIDUser != SteamUser.GetSteamID())
            {
                return;
            }
            if (callbackInfo.m_eResult != EResult.k_EResultOK)
            {
                steamState = SteamState.NotInitialized;
                return;
            }

            // Requires BaseGameSetupInfo.BaseInst.userInfo to be set by this point, since its
            // stats feed MustUnlock.
            steamState = SteamState.Initialized;

            BaseUserStats stats = BaseGameSetupInfo.BaseInst.userInfo.BaseUserStats;
            for (int i = 0; i < achievements.Length; i++)
            {
                var achievement = achievements[i];

                bool achievementUnlockedState = false;
                if (SteamUserStats.GetAchievement(achievement.SteamAchievementName, out achievementUnlockedState))
                {
                    Logger.LogVerboseFormat(LogChannels.Steam, "Achievement state acquired successfully. {0}: {1}", achievement.SteamAchievementName, achievementUnlockedState);

                    // Steam's unlocked state wins and is copied without notifying. Otherwise, an
                    // achievement whose condition the local stats already meet is unlocked and
                    // pushed to Steam. An achievement whose state can't be read keeps its local
                    // flag.
                    if (achievementUnlockedState == true)
                    {
                        achievement.UnlockAchievement(false);
                    }
                    else if (achievement.MustUnlock(stats))
                    {
                        achievement.UnlockAchievement(true);
                    }
                }
                else
                {
                    Logger.LogWarningFormat(LogChannels.Steam, "Error requesting state of achievement {0}", achievement.SteamAchievementName);
                }
            }
        }

        protected virtual void OnUserStatsStored(UserStatsStored_t callbackInfo)
        {
            Logger.LogVerboseFormat(LogChannels.Steam, "OnUserStatsReceived callback. Result = {0}, Game Id = {1}", callbackInfo.m_eResult, callbackInfo.m_nGameID);
        }

        protected virtual void OnAchievementStored(UserAchievementStored_t callbackInfo)
        {
            Logger.LogVerboseFormat(LogChannels.Steam, "OnUserStatsReceived callback. Game Id = {0}, Achievement Name = {1}", callbackInfo.m_nGameID, callbackInfo.m_rgchAchievementName);
        }

        /// <summary>
        /// For example, three achievements write "numAchievements" = 3 and then keys
        /// "achievements[0]" to "achievements[2]".
        /// </summary>
        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            serializer.Serialize("numAchievements", achievements.Length);
            for (int i = 0; i < achievements.Length; i++)
            {
                string numName = "achievements[" + i + "]";

                serializer.Serialize(numName, achievements[i]);
            }

            serializer.EndObject(attribName);
        }

        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            bool result = true;

            int numAchievements = 0;
            // If reading the count fails, numAchievements stays 0 and matches only an empty array.
            result = deserializer.Deserialize("numAchievements", ref numAchievements);
            // A count that differs from the current array loads nothing and keeps the existing
            // states. For example, 10 saved entries against 12 achievements now are ignored. The
            // result reflects only the count read, not the reads of the individual elements.
            if (numAchievements == achievements.Length)
            {
                for (int i = 0; i < achievements.Length; i++)
                {
                    string numName = "achievements[" + i + "]";

                    deserializer.Deserialize(numName, achievements[i]);
                }
            }
            else
            {
                Logger.LogWarning(LogChannels.IO, "The number of achievements in the serialized file is not correct!");
            }

            return result;
        }
    }
}
