// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamNetworking (P2P packets between the local user, itself and simulated users).
using System;

namespace Steamworks
{
    /// <summary>
    /// P2P packets in process, every mode in order and without loss. Packets to a simulated user
    /// wait for the host side (SteamHost.ReceiveP2PPacket). The local user reads a sender's packets
    /// once it has a session with it: it accepted the sender's P2PSessionRequest_t, or sent to it.
    /// </summary>
    public static class SteamNetworking
    {
        /// <summary>
        /// Queues cubData bytes of pubData (false only for bad arguments). To the local user itself
        /// it is a loopback; to a user nobody knows, P2PSessionConnectFail_t follows.
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            if (!SteamWorld.Initialized || !steamIDRemote.IsValid() || pubData == null || cubData > (uint)pubData.Length)
                return false;
            byte[] copy = new byte[cubData];
            Array.Copy(pubData, copy, copy.Length);
            if (steamIDRemote == SteamWorld.LocalUser || SteamWorld.Users.ContainsKey(steamIDRemote))
            {
                if (steamIDRemote != SteamWorld.LocalUser)
                    SteamWorld.Sessions.Add(steamIDRemote);
                SteamWorld.Deliver(SteamWorld.LocalUser, steamIDRemote, copy, nChannel);
                return true;
            }
            P2PSessionConnectFail_t fail = new P2PSessionConnectFail_t();
            fail.m_steamIDRemote = steamIDRemote;
            fail.m_eP2PSessionError = EP2PSessionError.k_EP2PSessionErrorTimeout;
            CallbackQueue.Post(fail);
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            int index = NextReadable(nChannel);
            pcubMsgSize = index < 0 ? 0 : (uint)SteamWorld.Packets[index].Data.Length;
            return index >= 0;
        }

        /// <summary>Takes the next readable packet; one larger than the buffer is dropped (false, with its size and sender).</summary>
        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            int index = NextReadable(nChannel);
            pcubMsgSize = 0;
            psteamIDRemote = CSteamID.Nil;
            if (index < 0)
                return false;
            P2PPacket packet = SteamWorld.Packets[index];
            SteamWorld.Packets.RemoveAt(index);
            pcubMsgSize = (uint)packet.Data.Length;
            psteamIDRemote = packet.From;
            if (pubDest == null || packet.Data.Length > Math.Min(cubDest, pubDest.Length))
                return false;
            Array.Copy(packet.Data, pubDest, packet.Data.Length);
            return true;
        }

        /// <summary>False when that user neither asked for a session nor has one.</summary>
        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            if (!SteamWorld.Initialized || (!SteamWorld.Requested.Remove(steamIDRemote) && !SteamWorld.Sessions.Contains(steamIDRemote)))
                return false;
            SteamWorld.Sessions.Add(steamIDRemote);
            return true;
        }

        /// <summary>Ends the session and drops that user's unread packets; true if there was anything.</summary>
        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            if (!SteamWorld.Initialized)
                return false;
            bool existed = SteamWorld.Sessions.Remove(steamIDRemote) | SteamWorld.Requested.Remove(steamIDRemote);
            return SteamWorld.Packets.RemoveAll(p => p.From == steamIDRemote && p.To == SteamWorld.LocalUser) > 0 || existed;
        }

        private static int NextReadable(int channel)
        {
            if (!SteamWorld.Initialized)
                return -1;
            return SteamWorld.Packets.FindIndex(p => p.To == SteamWorld.LocalUser && p.Channel == channel && SteamWorld.Sessions.Contains(p.From));
        }
    }
}
