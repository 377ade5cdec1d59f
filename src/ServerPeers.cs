/*
 * Lists who is connected to this world and acts on them by peer. All walks every ready peer that
 * has a character, resolves its character ID to a ZDO, and on a non-dedicated instance appends the
 * local player. TryFind searches that list by player id. Toast uses the IsLocal flag to choose
 * between the local HUD and a routed message RPC. ClaimAndWrite and IsAdminPeer cover owned portal
 * writes and adminlist checks. Nothing is cached: every call reads ZNet and ZDOMan afresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>One connected character: the peer it belongs to and its character ZDO.</summary>
    public readonly struct ConnectedCharacter
    {
        /// <summary>
        /// Zero for the local player's entry, which All builds without a peer; Toast tells that
        /// entry apart by IsLocal, not by this value.
        /// </summary>
        public readonly long PeerId;
        public readonly ZDO Zdo;
        public readonly bool IsLocal;

        public ConnectedCharacter(long peerId, ZDO zdo, bool isLocal)
        {
            PeerId = peerId;
            Zdo = zdo;
            IsLocal = isLocal;
        }

        /// <summary>
        /// These read the ZDO on each access, so default(ConnectedCharacter) yields 0, an empty
        /// name and the origin instead of throwing.
        /// </summary>
        public long PlayerId => Zdo == null ? 0L : Zdo.GetLong(ZDOVars.s_playerID, 0L);
        public string Name => Zdo == null ? "" : Zdo.GetString(ZDOVars.s_playerName, "");
        public Vector3 Position => Zdo == null ? Vector3.zero : Zdo.GetPosition();
    }

    /// <summary>
    /// Who is connected to this world, seen from anywhere - server, client, or dedicated console: each ready
    /// peer's character ZDO, plus the local player's on a non-dedicated instance. Also messages a character,
    /// writes to a portal as its owner, and checks a peer against the adminlist.
    /// </summary>
    public static class ServerPeers
    {
        // The vanilla player message RPC.
        public const string PlayerMessageRpc = "Message";

        public static List<ConnectedCharacter> All()
        {
            var results = new List<ConnectedCharacter>();
            // Without networking or a ZDO manager the caller gets an empty list, never null; a
            // throw part-way keeps whatever was already gathered.
            if (ZNet.instance == null || ZDOMan.instance == null) return results;
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady() && peer.m_characterID != ZDOID.None)
                    {
                        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                        if (character != null && character.IsValid())
                            results.Add(new ConnectedCharacter(peer.m_uid, character, false));
                    }

                // A dedicated server has no character of its own, so only a host or client adds
                // itself, always as the last entry.
                if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                {
                    ZNetView local = Player.m_localPlayer.GetComponent<ZNetView>();
                    if (local != null && local.IsValid())
                        results.Add(new ConnectedCharacter(0, local.GetZDO(), true));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"EvnoBex: could not list the connected characters (non-fatal). Reason: {e.Message}"); }
            return results;
        }

        /// <summary>
        /// Rebuilds the full list on every call and stops at the first match; asking for id 0 can
        /// match a character whose ZDO records no player id.
        /// </summary>
        public static bool TryFind(long playerId, out ConnectedCharacter who)
        {
            foreach (ConnectedCharacter c in All())
            {
                if (c.PlayerId == playerId) { who = c; return true; }
            }
            who = default(ConnectedCharacter);
            return false;
        }

        /// <summary>Shows a message to one character - directly when local, else through its message RPC.</summary>
        public static void Toast(ConnectedCharacter who, string message, bool center = false)
        {
            try
            {
                if (who.IsLocal)
                {
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, message);
                    return;
                }
                if (ZRoutedRpc.instance == null || who.Zdo == null) return;
                // The RPC is routed to the owning peer and aimed at the character ZDO, so the
                // player object there shows it; the trailing 0 is passed through unchanged.
                int type = center ? (int)MessageHud.MessageType.Center : (int)MessageHud.MessageType.TopLeft;
                ZRoutedRpc.instance.InvokeRoutedRPC(who.PeerId, who.Zdo.m_uid, PlayerMessageRpc, type, message, 0);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"EvnoBex: could not message {who.Name} (non-fatal). Reason: {e.Message}"); }
        }

        /// <summary>Takes ownership of a portal's ZDO, applies the writes, bumps its revision and pushes it out.</summary>
        public static void ClaimAndWrite(ZDO zdo, Action<ZDO> writes)
        {
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null) return;
            try
            {
                // Taking ownership for this session first lets the writes be made and sent from
                // here; a throw inside writes leaves earlier writes applied without the revision
                // bump.
                zdo.SetOwner(ZDOMan.GetSessionID());
                writes(zdo);
                // Each call raises the counter by one, 3 becoming 4, and ForceSendZDO pushes the
                // change out without waiting for the regular sync.
                zdo.Set("EvnoBex_rev", zdo.GetInt("EvnoBex_rev", 0) + 1);
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EvnoBex: a server-side write to portal {zdo.m_uid} failed (non-fatal). Reason: {e.GetType().Name}: {e.Message}");
            }
        }

        public static bool IsAdminPeer(long sender, out string host)
        {
            host = "";
            try
            {
                if (ZNet.instance == null) return false;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                // An unknown peer or one without a socket gives an empty host, which is then
                // checked against the adminlist as is.
                host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
                return ZNet.instance.IsAdmin(host);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EvnoBex: could not check the adminlist for peer {sender} (treated as not an admin). Reason: {e.Message}");
                return false;
            }
        }
    }
}
