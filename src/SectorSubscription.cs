using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Lets a client see the world data around a distant position it names, without travelling there. The client
    /// asks the server for a position, and for a short window the server tops up that peer's sync list with the
    /// ZDOs of the sectors around it, ghost-spawning any sector there that was not generated yet.
    /// Timed and renewed, so a client that simply stops asking stops being fed.
    /// </summary>
    [HarmonyPatch]
    public static class SectorSubscription
    {
        public const string RpcName = "EvnoBex_AnchorSectors";

        // How long one request holds a subscription. The client renews every RenewSeconds, so a live client is
        // re-asked well inside this and a quit one ages out within seconds.
        private const float SubscriptionSeconds = 15f;

        // How often the client re-asks while it is tracking.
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

        /// <summary>
        /// Ask the server to keep a snapshot ring around `pos`. Pass Vector3.zero to release the current one.
        /// </summary>
        public static void Renew(Vector3 pos)
        {
            try
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcName, pos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: renewing the sector subscription failed (non-fatal). Reason: {e}");
            }
        }

        public static void Release() => Renew(Vector3.zero);

        private static void RPC_AnchorSectors(long sender, Vector3 pos)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (pos == Vector3.zero) { Subs.Remove(sender); return; }

                // Gated on the admin switch. If the feed is off, the request is ignored AND whatever was being fed
                // is dropped - so turning the flag off takes effect on the next request without waiting for the
                // window to age out.
                if (!Configuration.remoteSnapshots.Value) { Subs.Remove(sender); return; }

                if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z)
                    || float.IsInfinity(pos.x) || float.IsInfinity(pos.y) || float.IsInfinity(pos.z)) return;

                Subs[sender] = new Sub { Pos = pos, Expires = Time.realtimeSinceStartup + SubscriptionSeconds };
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(RPC_AnchorSectors)} failed (non-fatal). Reason: {e}");
            }
        }

        // ---- the feed, after the vanilla sync-list build -------
        [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
        [HarmonyPostfix]
        private static void ZDOMan_CreateSyncList_Postfix(ZDOMan __instance, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
        {
            if (Subs.Count == 0) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                // Re-check the switch per build, not just at subscribe time, so flipping it off while subscribers
                // are waiting turns the feed off immediately and clears what is held.
                if (!Configuration.remoteSnapshots.Value) { Subs.Clear(); return; }

                Sub sub;
                if (!Subs.TryGetValue(peer.m_peer.m_uid, out sub)) return;
                if (Time.realtimeSinceStartup > sub.Expires) { Subs.Remove(peer.m_peer.m_uid); return; }

                Vector2s subZone = ZoneSystem.GetZone(sub.Pos);
                Vector2s peerZone = ZoneSystem.GetZone(peer.m_peer.GetRefPos());

                // The peer's own simulation reach: the distances it sent, else the defaults.
                SimulationDistance sim = peer.m_peer.m_simulationDistance;
                bool sentDistances = sim.TotalSimulationDistance > 0;
                int near = sentDistances ? sim.NearSimulationDistance : ZoneCompat.ActiveArea;
                int far  = sentDistances ? sim.FarSimulationDistance  : ZoneCompat.ActiveDistantArea;

                // Nothing to add when the subscribed ring already lies within what the peer is sent anyway.
                int peerRing = near + SnapshotAnchor.Ring;
                if (Mathf.Abs(subZone.x - peerZone.x) <= peerRing && Mathf.Abs(subZone.y - peerZone.y) <= peerRing) return;

                // Ghost-spawn at most one not-yet-generated sector of the ring per build, so the ring fills in
                // over successive builds without a burst of work in one.
                bool spawned = false;
                for (int iy = subZone.y - SnapshotAnchor.Ring; iy <= subZone.y + SnapshotAnchor.Ring; iy++)
                {
                    for (int ix = subZone.x - SnapshotAnchor.Ring; ix <= subZone.x + SnapshotAnchor.Ring; ix++)
                    {
                        Vector2s zone = new Vector2s(ix, iy);
                        if (!ZoneSystem.instance.IsZoneGenerated(zone) && ZoneSystem.instance.SpawnZone(zone, ZoneSystem.SpawnMode.Ghost, out _))
                        { spawned = true; break; }
                    }
                    if (spawned) break;
                }

                // Collect the ring's ZDOs and add those the peer should be sent.
                TempSectorZdos.Clear();
                ZoneCompat.FindSector(subZone, SnapshotAnchor.Ring, far, TempSectorZdos);
                foreach (ZDO zdo in TempSectorZdos)
                    if (peer.ShouldSend(zdo)) toSync.Add(zdo);
            }
            catch (Exception e)
            {
                // A failure here means LESS data than intended, never broken data - the list this runs on is
                // already complete without it. Dropping the subscriptions stops a fault that would repeat on
                // every build.
                Subs.Clear();
                Plugin.Log.LogError($"EvnoBex: feeding subscribed sectors into a sync list failed (non-fatal, subscriptions dropped). Reason: {e}");
            }
        }
    }
}
