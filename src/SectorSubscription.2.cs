using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Lets a client declare the sectors it actually needs, mainly
    /// the corpse search's scan around a pin.
    ///
    /// The client renews its subscription every few seconds over the
    /// routed-RPC channel, and a renewal at 0, 0, 0 releases it. When
    /// the server builds that client's sync list it adds the
    /// subscribed sector's ZDOs to the list, still subject to the
    /// stock per-peer gate. A subscription the client stops renewing
    /// lapses on the server after SubscriptionSeconds.
    /// </summary>
    [HarmonyPatch]
    public static class SectorSubscription
    {
        public const string RpcName = "EvnoBex_AnchorSectors";

        /// <summary>How long a subscription survives without a renewal.
        /// A client that stops or disconnects just lets it lapse
        /// here.</summary>
        private const float SubscriptionSeconds = 15f;

        /// <summary>The client-side renew interval, kept here next to
        /// the lifetime it must stay comfortably inside.</summary>
        public const float RenewSeconds = 5f;

        private sealed class Sub
        {
            public Vector3 Pos;
            public float Expires;
        }

        private static readonly Dictionary<long, Sub> Subs = new Dictionary<long, Sub>();
        private static readonly List<ZDO> TempSectorZdos = new List<ZDO>();

        public static void OnZNetStart()
        {
            Subs.Clear();
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<Vector3>(RpcName, new Action<long, Vector3>(RPC_AnchorSectors));
        }

        /// <summary>Client side: declare (or renew) the sectors around
        /// pos.</summary>
        public static void Renew(Vector3 pos)
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcName, new object[] { pos });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format(
                    "EvnoBex: renewing the sector subscription failed (non-fatal). Reason: {0}", ex));
            }
        }

        /// <summary>Client side: drop the subscription (pos zero), so
        /// the server stops feeding a search that is no longer
        /// running.</summary>
        public static void Release() { Renew(Vector3.zero); }

        private static void RPC_AnchorSectors(long sender, Vector3 pos)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                if (pos == Vector3.zero)
                {
                    Subs.Remove(sender);
                    return;
                }
                // No feeding while remote snapshots are switched off.
                if (!Configuration.remoteSnapshots.Value)
                {
                    Subs.Remove(sender);
                    return;
                }
                if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z)
                    || float.IsInfinity(pos.x) || float.IsInfinity(pos.y) || float.IsInfinity(pos.z))
                    return;

                Subs[sender] = new Sub { Pos = pos, Expires = Time.realtimeSinceStartup + SubscriptionSeconds };
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}",
                    nameof(RPC_AnchorSectors), ex));
            }
        }

        /// <summary>The sync-list feed. After the ZDOMan has built the
        /// peer's list, append the ZDOs of the sector that peer has a
        /// live subscription for, unless the peer is already near
        /// enough to get them anyway.</summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
        [HarmonyPostfix]
        private static void ZDOMan_CreateSyncList_Postfix(ZDOMan __instance, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
        {
            if (Subs.Count == 0) return; // no subscribers, no cost

            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Re-check here so the current switch is obeyed at once.
                if (!Configuration.remoteSnapshots.Value)
                {
                    Subs.Clear();
                    return;
                }
                SectorSubscription.Sub sub;
                if (!Subs.TryGetValue(peer.m_peer.m_uid, out sub)) return;
                if (Time.realtimeSinceStartup > sub.Expires)
                {
                    Subs.Remove(peer.m_peer.m_uid);
                    return;
                }

                Vector2s centre = ZoneSystem.GetZone(sub.Pos);
                Vector2s peerZone = ZoneSystem.GetZone(peer.m_peer.GetRefPos());
                SimulationDistance sim = peer.m_peer.m_simulationDistance;
                bool complex = sim.TotalSimulationDistance > 0;
                int near = complex ? sim.NearSimulationDistance : ZoneCompat.ActiveArea;
                int far = complex ? sim.FarSimulationDistance : ZoneCompat.ActiveDistantArea;
                int reach = near + SnapshotAnchor.Ring;
                // A peer this close already gets the sector through
                // its ordinary sync list.
                if (Mathf.Abs(centre.x - peerZone.x) <= reach
                    && Mathf.Abs(centre.y - peerZone.y) <= reach)
                    return;

                // Generate a missing zone of the sector so the server
                // holds its data.
                for (int y = centre.y - SnapshotAnchor.Ring; y <= centre.y + SnapshotAnchor.Ring; y++)
                {
                    bool filled = false;
                    for (int x = centre.x - SnapshotAnchor.Ring; x <= centre.x + SnapshotAnchor.Ring; x++)
                    {
                        Vector2s z = new Vector2s(x, y);
                        GameObject unused;
                        if (!ZoneSystem.instance.IsZoneGenerated(z)
                            && ZoneSystem.instance.SpawnZone(z, ZoneSystem.SpawnMode.Ghost, out unused))
                        {
                            filled = true;
                            break;
                        }
                    }
                    if (filled) break; // one spawn per frame
                }

                TempSectorZdos.Clear();
                ZoneCompat.FindSector(centre, SnapshotAnchor.Ring, far, TempSectorZdos);
                foreach (ZDO zdo in TempSectorZdos)
                {
                    // ShouldSend is the stock per-peer gate.
                    if (!peer.ShouldSend(zdo)) continue;
                    toSync.Add(zdo);
                }
            }
            catch (Exception ex)
            {
                Subs.Clear(); // stop feeding rather than spamming the log
                Plugin.Log.LogError(string.Format(
                    "EvnoBex: feeding subscribed sectors into a sync list failed (non-fatal, subscriptions dropped). Reason: {0}", ex));
            }
        }
    }
}
