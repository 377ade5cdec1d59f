using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// One connected character, whether it is the host's own body or
    /// a body across the network.
    /// </summary>
    public readonly struct ConnectedCharacter
    {
        /// <summary>The peer's id for a remote body, 0 for the local player.</summary>
        public readonly long PeerId;

        /// <summary>The character's network record.</summary>
        public readonly ZDO Zdo;

        public readonly bool IsLocal;

        public ConnectedCharacter(long peerId, ZDO zdo, bool isLocal)
        {
            PeerId = peerId;
            Zdo = zdo;
            IsLocal = isLocal;
        }

        /// <summary>Valheim's stable identity key.</summary>
        public long PlayerId
        {
            get { return Zdo != null ? Zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L; }
        }

        public string Name
        {
            get { return Zdo != null ? Zdo.GetString(ZDOVars.s_playerName, "") : ""; }
        }

        public Vector3 Position
        {
            get { return Zdo != null ? Zdo.GetPosition() : Vector3.zero; }
        }
    }

    public static class ServerPeers
    {
        public const string PlayerMessageRpc = "Message";

        /// <summary>Everyone connected: one per ready peer that has a
        /// character, plus the local player unless this is a dedicated
        /// server.</summary>
        public static List<ConnectedCharacter> All()
        {
            List<ConnectedCharacter> result = new List<ConnectedCharacter>();
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return result;
            }

            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || !peer.IsReady() || peer.m_characterID == ZDOID.None)
                    {
                        continue;
                    }

                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo != null && zdo.IsValid())
                    {
                        result.Add(new ConnectedCharacter(peer.m_uid, zdo, false));
                    }
                }

                // The host's own body is not a socket peer, so it is
                // appended explicitly.
                if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                {
                    ZNetView localView = Player.m_localPlayer.GetComponent<ZNetView>();
                    if (localView != null && localView.IsValid())
                    {
                        result.Add(new ConnectedCharacter(0L, localView.GetZDO(), true));
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("EvnoBex: could not list the connected characters (non-fatal). Reason: " + ex.Message);
            }

            return result;
        }

        public static bool TryFind(long playerId, out ConnectedCharacter who)
        {
            foreach (ConnectedCharacter candidate in All())
            {
                if (candidate.PlayerId == playerId)
                {
                    who = candidate;
                    return true;
                }
            }
            who = default(ConnectedCharacter);
            return false;
        }

        /// <summary>
        /// Send a message to one player, on their machine.
        /// </summary>
        public static void Toast(ConnectedCharacter who, string message, bool center = false)
        {
            try
            {
                if (who.IsLocal)
                {
                    if (Player.m_localPlayer != null) Player.m_localPlayer.Message(
                        center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                        message, 0, null);
                    return;
                }

                if (ZRoutedRpc.instance == null || who.Zdo == null) return;
                int type = center ? (int)MessageHud.MessageType.Center : (int)MessageHud.MessageType.TopLeft;

                ZRoutedRpc.instance.InvokeRoutedRPC(who.PeerId, who.Zdo.m_uid,
                    PlayerMessageRpc, new object[] { type, message, 0 });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("EvnoBex: could not message " + who.Name + " (non-fatal). Reason: " + ex.Message);
            }
        }

        /// <summary>Write a ZDO as the server: claim it, apply the
        /// writes, bump its revision, and force the send.</summary>
        public static void ClaimAndWrite(ZDO zdo, System.Action<ZDO> writes)
        {
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null) return;
            try
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                writes(zdo);

                zdo.Set("EvnoBex_rev", zdo.GetInt("EvnoBex_rev", 0) + 1);
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("EvnoBex: a server-side write to portal {0} failed (non-fatal). Reason: {1}: {2}",
                    zdo.m_uid, ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Is the caller on this host's adminlist?
        /// </summary>
        public static bool IsAdminPeer(long sender, out string host)
        {
            host = "";
            try
            {
                if (ZNet.instance == null) return false;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
                return ZNet.instance.IsAdmin(host);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(string.Format(
                    "EvnoBex: could not check the adminlist for peer {0} (treated as not an admin). Reason: {1}", sender, ex.Message));
                return false;
            }
        }
    }
}
