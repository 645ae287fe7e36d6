// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: SteamNetworking (P2P packets between the local user, itself and simulated users).
using System;

namespace Steamworks
{
    /// <summary>
    /// P2P packets, in process. Packets to the local user (loopback, or sent by the host side for
    /// a simulated user) wait in its inbox; packets to a simulated user wait in that user's inbox,
    /// which the host side reads (SteamHost.ReceiveP2PPacket). Every send mode delivers in order,
    /// without loss. The local user reads a sender's packets only once it has a session with that
    /// sender: it accepted the sender's P2PSessionRequest_t, or it sent to that (other) user first.
    /// </summary>
    public static class SteamNetworking
    {
        /// <summary>Largest packet accepted, in bytes.</summary>
        private const uint MaxPacketSize = 1024 * 1024;

        /// <summary>
        /// Queues cubData bytes of pubData for steamIDRemote. False only for bad arguments (or
        /// before Init). The first packet from a sender without a session raises
        /// P2PSessionRequest_t at its target when the target is the local user (loopback
        /// included). Sending to a user who is nowhere (not the local user, not an online simulated
        /// user) is accepted, then P2PSessionConnectFail_t arrives at the next RunCallbacks (once,
        /// until that user is reachable again or the session is closed).
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            if (!SteamWorld.Initialized || !steamIDRemote.IsValid() || pubData == null
                || cubData > (uint)pubData.Length || cubData > MaxPacketSize)
                return false;
            byte[] copy = new byte[cubData];
            Array.Copy(pubData, copy, (int)cubData);
            lock (SteamWorld.Gate)
            {
                CSteamID me = SteamWorld.LocalUser;
                if (steamIDRemote == me)
                {
                    SteamWorld.DeliverToLocal(me, copy, nChannel);
                    return true;
                }
                SimUser user = SteamWorld.FindUser(steamIDRemote);
                if (user != null && user.Online)
                {
                    P2PPacket packet = new P2PPacket();
                    packet.Sender = me;
                    packet.Channel = nChannel;
                    packet.Data = copy;
                    user.Inbox.Add(packet);
                    SteamWorld.OpenSessions.Add(steamIDRemote.m_SteamID);
                    SteamWorld.FailedTargets.Remove(steamIDRemote.m_SteamID);
                    return true;
                }
                if (SteamWorld.FailedTargets.Add(steamIDRemote.m_SteamID))
                {
                    P2PSessionConnectFail_t fail = new P2PSessionConnectFail_t();
                    fail.m_steamIDRemote = steamIDRemote;
                    fail.m_eP2PSessionError = user != null
                        ? EP2PSessionError.k_EP2PSessionErrorDestinationNotLoggedIn
                        : EP2PSessionError.k_EP2PSessionErrorTimeout;
                    CallbackQueue.Post(fail);
                }
                return true;
            }
        }

        /// <summary>True with the size of the next readable packet on nChannel.</summary>
        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            pcubMsgSize = 0;
            if (!SteamWorld.Initialized)
                return false;
            lock (SteamWorld.Gate)
            {
                int index = NextReadable(nChannel);
                if (index < 0)
                    return false;
                pcubMsgSize = (uint)SteamWorld.LocalInbox[index].Data.Length;
                return true;
            }
        }

        /// <summary>
        /// Takes the next readable packet on nChannel into pubDest. A packet larger than the buffer
        /// (cubDest or pubDest's length, whichever is smaller) is dropped: false, with its size in
        /// pcubMsgSize and its sender in psteamIDRemote.
        /// </summary>
        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            pcubMsgSize = 0;
            psteamIDRemote = CSteamID.Nil;
            if (!SteamWorld.Initialized)
                return false;
            lock (SteamWorld.Gate)
            {
                int index = NextReadable(nChannel);
                if (index < 0)
                    return false;
                P2PPacket packet = SteamWorld.LocalInbox[index];
                SteamWorld.LocalInbox.RemoveAt(index);
                pcubMsgSize = (uint)packet.Data.Length;
                psteamIDRemote = packet.Sender;
                long room = pubDest == null ? 0 : Math.Min((long)cubDest, pubDest.Length);
                if (packet.Data.Length > room)
                    return false;
                Array.Copy(packet.Data, pubDest, packet.Data.Length);
                return true;
            }
        }

        /// <summary>
        /// Accepts the session a P2PSessionRequest_t asked for, so that user's packets become
        /// readable. False when that user has neither asked nor has a session.
        /// </summary>
        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            if (!SteamWorld.Initialized || !steamIDRemote.IsValid())
                return false;
            lock (SteamWorld.Gate)
            {
                ulong key = steamIDRemote.m_SteamID;
                if (!SteamWorld.RequestedSessions.Remove(key) && !SteamWorld.OpenSessions.Contains(key))
                    return false;
                SteamWorld.OpenSessions.Add(key);
                return true;
            }
        }

        /// <summary>
        /// Ends the session with a user and drops that user's unread packets. True if there was a
        /// session, a request, or packets.
        /// </summary>
        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            if (!SteamWorld.Initialized || !steamIDRemote.IsValid())
                return false;
            lock (SteamWorld.Gate)
            {
                ulong key = steamIDRemote.m_SteamID;
                bool existed = SteamWorld.OpenSessions.Remove(key);
                existed |= SteamWorld.RequestedSessions.Remove(key);
                existed |= SteamWorld.LocalInbox.RemoveAll(p => p.Sender == steamIDRemote) > 0;
                SteamWorld.FailedTargets.Remove(key);
                return existed;
            }
        }

        private static int NextReadable(int channel)
        {
            for (int i = 0; i < SteamWorld.LocalInbox.Count; ++i)
            {
                P2PPacket packet = SteamWorld.LocalInbox[i];
                if (packet.Channel == channel && SteamWorld.OpenSessions.Contains(packet.Sender.m_SteamID))
                    return i;
            }
            return -1;
        }
    }
}
