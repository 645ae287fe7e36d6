// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: the id and handle value types.
using System;

namespace Steamworks
{
    /// <summary>
    /// A 64-bit Steam id (user or lobby). Ids made by the stand-in are laid out as universe (8 bits),
    /// account type (4 bits), instance (20 bits) and account number (32 bits); any nonzero value
    /// counts as valid.
    /// </summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0UL);

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public bool IsValid()
        {
            return m_SteamID != 0UL;
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public override bool Equals(object other)
        {
            return other is CSteamID && Equals((CSteamID)other);
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }

        public static bool operator ==(CSteamID x, CSteamID y)
        {
            return x.m_SteamID == y.m_SteamID;
        }

        public static bool operator !=(CSteamID x, CSteamID y)
        {
            return x.m_SteamID != y.m_SteamID;
        }

        public static explicit operator CSteamID(ulong value)
        {
            return new CSteamID(value);
        }

        public static explicit operator ulong(CSteamID id)
        {
            return id.m_SteamID;
        }

        /// <summary>Composes an id from its parts (universe 1, "public").</summary>
        internal static CSteamID Compose(uint accountType, uint instance, uint accountNumber)
        {
            ulong value = (1UL << 56)
                | ((ulong)(accountType & 0xFu) << 52)
                | ((ulong)(instance & 0xFFFFFu) << 32)
                | accountNumber;
            return new CSteamID(value);
        }
    }

    /// <summary>Application id. 0 is "no app".</summary>
    public struct AppId_t : IEquatable<AppId_t>
    {
        internal static readonly AppId_t Invalid = new AppId_t(0u);

        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public bool Equals(AppId_t other) { return m_AppId == other.m_AppId; }
        public override bool Equals(object other) { return other is AppId_t && Equals((AppId_t)other); }
        public override int GetHashCode() { return m_AppId.GetHashCode(); }
        public override string ToString() { return m_AppId.ToString(); }
        public static bool operator ==(AppId_t x, AppId_t y) { return x.m_AppId == y.m_AppId; }
        public static bool operator !=(AppId_t x, AppId_t y) { return x.m_AppId != y.m_AppId; }
        public static explicit operator AppId_t(uint value) { return new AppId_t(value); }
        public static explicit operator uint(AppId_t id) { return id.m_AppId; }
    }

    /// <summary>Game id; for a plain application it is the app id.</summary>
    public struct CGameID : IEquatable<CGameID>
    {
        public ulong m_GameID;

        public CGameID(ulong gameId)
        {
            m_GameID = gameId;
        }

        public CGameID(AppId_t appId)
        {
            m_GameID = appId.m_AppId;
        }

        public bool Equals(CGameID other) { return m_GameID == other.m_GameID; }
        public override bool Equals(object other) { return other is CGameID && Equals((CGameID)other); }
        public override int GetHashCode() { return m_GameID.GetHashCode(); }
        public override string ToString() { return m_GameID.ToString(); }
        public static bool operator ==(CGameID x, CGameID y) { return x.m_GameID == y.m_GameID; }
        public static bool operator !=(CGameID x, CGameID y) { return x.m_GameID != y.m_GameID; }
        public static explicit operator CGameID(ulong value) { return new CGameID(value); }
        public static explicit operator ulong(CGameID id) { return id.m_GameID; }
    }

    /// <summary>Handle of an asynchronous call; its result arrives at a later SteamAPI.RunCallbacks.</summary>
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0UL);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public bool Equals(SteamAPICall_t other) { return m_SteamAPICall == other.m_SteamAPICall; }
        public override bool Equals(object other) { return other is SteamAPICall_t && Equals((SteamAPICall_t)other); }
        public override int GetHashCode() { return m_SteamAPICall.GetHashCode(); }
        public override string ToString() { return m_SteamAPICall.ToString(); }
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall == y.m_SteamAPICall; }
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall != y.m_SteamAPICall; }
        public static explicit operator SteamAPICall_t(ulong value) { return new SteamAPICall_t(value); }
        public static explicit operator ulong(SteamAPICall_t handle) { return handle.m_SteamAPICall; }
    }
}
