/*
 * Holds the unlocked flag of one achievement. Subclasses supply the identifiers and the MustUnlock
 * rule that decides from user stats. UnlockAchievement sets the flag and, when asked to notify
 * while Steam is running, also marks it on Steam. Serialization writes the name and flag, but
 * reads back only the flag.
 */
using Shared;
using Shared.Serialization;

using Steamworks;

namespace Porting
{
    public abstract class BaseAchievement : ISerializable
    {
        bool unlocked;
        protected BaseAchievementsManager manager;

        public abstract int AchievementType { get; }

        public abstract string AchievementName { get; }

        public abstract string AchievementDesc { get; }

        public abstract int PSNAchievementId { get; }

        public abstract string SteamAchievementName { get; }

        public abstract bool MustUnlock(BaseUserStats stats);

        public bool Unlocked
        {
            get { return unlocked; }
            // Only code in the same assembly can set this without going through UnlockAchievement,
            // so no Steam call happens this way.
            internal set { unlocked = value; }
        }

        public virtual string AchievementIconSprite
        {
            get { return "";  }
        }

        public virtual string XboxOneAchievementId
        {
            // For example, AchievementType 0 gives "1".
            get { return (AchievementType + 1).ToString(); }
        }

        public BaseAchievement(BaseAchievementsManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// The local flag is set even when notify is false or Steam is not initialized. Steam is
        /// updated only when both hold.
        /// </summary>
        public virtual void UnlockAchievement(bool notify)
        {
            unlocked = true;

            if (notify && SteamManager.Initialized)
            {
                SteamUserStats.SetAchievement(this.SteamAchievementName);
            }
        }

        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            serializer.Serialize("Name", AchievementName);
            serializer.Serialize("unlocked", unlocked);

            serializer.EndObject(attribName);
        }

        /// <summary>
        /// Returns only the success of reading "unlocked". The "Name" value written by Serialize is
        /// not read back.
        /// </summary>
        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            return deserializer.Deserialize("unlocked", ref unlocked);
        }
    }
}
