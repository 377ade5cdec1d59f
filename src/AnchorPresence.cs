using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    // Spawning at the anchor. Three seams, each gated on the anchor and each meaning nothing
    // outside it: UpdateSpawning runs with the local player as owner, so anchored zones are
    // claimed; GetPlayersInZone reports the local player for an anchored zone that has nobody in
    // it; and FindBaseSpawnPoint picks its candidates around the anchor.
    [HarmonyPatch]
    public static class AnchorPresence
    {
        // Zones within one of the anchor's zone count as anchored: a 3x3 block.
        private const int SpawnRing = 1;

        private static bool _active;
        private static Vector3 _pos;

        private const float PumpSeconds = 1f;
        private static float _nextPump;
        private static bool _pumpFailed;
        private static bool _pumpAnnounced;

        public static bool IsActive { get { return _active; } }
        public static Vector3 Position { get { return _pos; } }

        public static void Set(Vector3 anchorPos)
        {
            _pos = anchorPos;
            _active = true;
            _nextPump = 0f;
            _pumpFailed = false;
            _pumpAnnounced = false;
        }

        public static void Clear()
        {
            _active = false;
        }

        public static void PumpSpawning()
        {
            if (_pumpFailed) return;
            try
            {
                if (!_active || !Configuration.anchoredSpawning.Value) return;
                if (ZoneSystem.instance == null || Player.m_localPlayer == null) return;
                if (Time.realtimeSinceStartup < _nextPump) return;
                _nextPump = Time.realtimeSinceStartup + PumpSeconds;

                int drove = 0;
                foreach (SpawnSystem s in SpawnSystem.m_instances)
                {
                    if (s == null || !Applies(s)) continue;
                    s.UpdateSpawning();
                    drove++;
                }
                if (drove > 0 && !_pumpAnnounced)
                {
                    _pumpAnnounced = true;
                    Plugin.Log.LogInfo("EvnoBex: anchored spawning is driving " + drove + " zone spawner(s) at (" + _pos.x.ToString("0") + "," + _pos.z.ToString("0") + ").");
                }
            }
            catch (Exception e)
            {
                _pumpFailed = true;
                Plugin.Log.LogError("EvnoBex: driving the anchored zone's spawners failed (non-fatal, wildlife waits for vanilla's own timer). Reason: " + e);
            }
        }

        private static bool Applies(SpawnSystem system)
        {
            if (!_active || system == null) return false;
            if (!Configuration.anchoredSpawning.Value) return false;
            if (ZoneSystem.instance == null || Player.m_localPlayer == null) return false;
            Vector2s theirs = ZoneSystem.GetZone(system.transform.position);
            Vector2s ours = ZoneSystem.GetZone(_pos);
            return Mathf.Abs(theirs.x - ours.x) <= SpawnRing && Mathf.Abs(theirs.y - ours.y) <= SpawnRing;
        }

        // UpdateSpawning only does its work for the zone's owner. An anchored zone nobody lives in
        // has no owner of its own, so the local player claims it.
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning"), HarmonyPrefix]
        private static void ClaimAnchoredZone(SpawnSystem __instance)
        {
            try
            {
                if (!Applies(__instance)) return;
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || nview.IsOwner()) return;
                nview.ClaimOwnership();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: claiming the anchored zone's spawner failed (non-fatal, the destination stays empty). Reason: " + e);
            }
        }

        // An anchored zone with nobody in it reports the local player, so the occupancy gate lets
        // spawning through.
        [HarmonyPatch(typeof(SpawnSystem), "GetPlayersInZone"), HarmonyPostfix]
        private static void ReportAnchorAsOccupied(SpawnSystem __instance, List<Player> players)
        {
            try
            {
                if (players == null || players.Count > 0) return;
                if (!Applies(__instance)) return;
                players.Add(Player.m_localPlayer);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: reporting the anchor as occupied failed (non-fatal, the destination stays empty). Reason: " + e);
            }
        }

        // Candidates are drawn around the anchor within the spawn's own radii (40 to 80 m where
        // unset), up to twenty tries; vanilla's check decides each one.
        [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint"), HarmonyPrefix]
        private static bool AnchoredSpawnPoint(SpawnSystem __instance, SpawnSystem.SpawnData spawn, out Vector3 spawnCenter, out Player targetPlayer, ref bool __result)
        {
            spawnCenter = Vector3.zero;
            targetPlayer = null;
            try
            {
                if (!Applies(__instance)) return true;
                float minRadius = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
                float maxRadius = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
                for (int i = 0; i < 20; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f) * Vector3.forward;
                    Vector3 candidate = _pos + dir * UnityEngine.Random.Range(minRadius, maxRadius);
                    if (__instance.IsSpawnPointGood(spawn, ref candidate))
                    {
                        spawnCenter = candidate;
                        targetPlayer = Player.m_localPlayer;
                        __result = true;
                        return false;
                    }
                }
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: picking a spawn point at the anchor failed (non-fatal, falling back to vanilla). Reason: " + e);
                return true;
            }
        }
    }
}
