/*
 * Protects portal gates. A gate counts as protected through a per-gate ZDO flag or the global
 * self-healing setting. Protected gates refuse damage through two WearNTear prefixes, drop out as
 * creature targets, and are repaired by Tick when this peer owns them. Tick is driven from the
 * portal Update prefix and throttles each gate to one check every two seconds. A session set of
 * locked gate IDs and a count of refused removals are kept alongside, and ResetLocks clears both.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    // Portal protection: protected gates take no damage and are repaired
    // while damaged, and server-raised gates can be locked against removal.
    [HarmonyPatch]
    public static class PortalGuard
    {
        public const float ImmuneHealth = 1e9f;

        private const float HealIntervalSeconds = 2f;

        /// <summary>
        /// Session-only set of locked gate IDs. Lock and Unlock ignore ZDOID.None.
        /// </summary>
        private static readonly HashSet<ZDOID> Locked = new HashSet<ZDOID>();

        /// <summary>
        /// Running count of refused removals. It sets the warning rhythm and feeds the ResetLocks
        /// summary.
        /// </summary>
        private static long _refusedRemovals;

        public static int LockedCount
        {
            get { return Locked.Count; }
        }

        public static void Lock(ZDOID uid)
        {
            if (uid != ZDOID.None)
                Locked.Add(uid);
        }

        public static void Unlock(ZDOID uid)
        {
            if (uid != ZDOID.None)
                Locked.Remove(uid);
        }

        public static bool IsLocked(ZDOID uid)
        {
            return Locked.Count > 0 && Locked.Contains(uid);
        }

        public static void CountRefusedRemoval(ZDOID uid)
        {
            _refusedRemovals++;
            // Warns for refusals 1 to 5, then only on every fiftieth (50, 100, and so on), so
            // repeated refusals cannot flood the log.
            if (_refusedRemovals <= 5L ||
                _refusedRemovals % 50L == 0L)
                Plugin.Log.LogWarning($"EvnoBex: refused a removal of server-raised gate {uid} that this mod did not ask for ({_refusedRemovals} so far this session).");
        }

        public static void ResetLocks()
        {
            // The summary is logged only when locks existed. The counter is reset either way.
            if (Locked.Count > 0)
                Plugin.Log.LogInfo($"EvnoBex: released {Locked.Count} server-raised gate removal lock(s) and refused {_refusedRemovals} removal(s) this session.");
            Locked.Clear();
            _refusedRemovals = 0;
        }

        // One definition of "this gate is protected": the per-gate flag on
        // the ZDO, or the global self-healing setting.
        public static bool IsProtected(ZDO zdo)
        {
            // An invalid ZDO is never protected. The per-gate flag wins, and otherwise the global
            // setting decides, with a null setting reading as off.
            if (zdo == null || !zdo.IsValid())
                return false;
            if (zdo.GetBool("EvnoBex_immune", false))
                return true;
            return Configuration.selfHealingPortals != null
                && Configuration.selfHealingPortals.Value;
        }

        public static bool IsProtected(Component onPortal)
        {
            if (onPortal == null)
                return false;
            var nview = onPortal.GetComponent<ZNetView>();
            // A component without a valid network view counts as unprotected.
            return nview != null && nview.IsValid() && IsProtected(nview.GetZDO());
        }

        // Whether creatures are drawn to a gate as a target. Protected gates
        // are never targeted; others keep the flags of their prefab.
        public static void ApplyTargeting(TeleportWorld portal)
        {
            try
            {
                if (portal == null)
                    return;
                var piece = portal.GetComponent<Piece>();
                if (piece == null)
                    return;

                // Clearing both flags means creatures neither pick this gate at random nor aim for
                // it first.
                if (IsProtected(portal))
                {
                    piece.m_randomTarget = false;
                    piece.m_primaryTarget = false;
                    return;
                }

                // An unprotected gate gets its flags back from its prefab, found by removing
                // "(Clone)" from the instance name. This undoes an earlier clearing once
                // protection is lifted. If no prefab is found, the flags stay as they are.
                GameObject template = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(portal.name.Replace("(Clone)", ""))
                    : null;
                var source = template != null ? template.GetComponent<Piece>() : null;
                if (source != null)
                {
                    piece.m_randomTarget = source.m_randomTarget;
                    piece.m_primaryTarget = source.m_primaryTarget;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EvnoBex: could not set a portal's monster-target flags (non-fatal). Reason: " + e.Message);
            }
        }

        public static void RefreshLoadedPortals()
        {
            try
            {
                // Only gates loaded in the scene are updated. Others get their flags from the
                // Awake postfix when they load.
                foreach (var portal in UnityEngine.Object.FindObjectsOfType<TeleportWorld>())
                {
                    if (portal != null)
                        ApplyTargeting(portal);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EvnoBex: could not refresh portal targeting after the setting changed (non-fatal, applies on reload). Reason: " + e.Message);
            }
        }

        /// <summary>
        /// Time of the next sweep of NextHealCheck. NextHealCheck holds the next time each gate may
        /// be checked for healing.
        /// </summary>
        private static float _nextPrune;
        private static readonly Dictionary<TeleportWorld, float> NextHealCheck =
            new Dictionary<TeleportWorld, float>();

        public static void Tick(TeleportWorld portal)
        {
            if (portal == null)
                return;

            // Entries of destroyed gates are swept out periodically.
            float now = Time.time;
            // A sweep runs at most once every 30 s, whichever gate ticks first.
            if (now >= _nextPrune)
            {
                _nextPrune = now + 30f;
                PruneDead();
            }

            if (NextHealCheck.TryGetValue(portal, out float nextAt) && now < nextAt)
                return;
            // The slot is reserved before any check, so unprotected or unowned gates are also
            // examined only every 2 s. Example: checked at t = 10.0, the next check comes at 12.0.
            NextHealCheck[portal] = now + HealIntervalSeconds;

            try
            {
                if (!IsProtected(portal))
                    return;
                var wearNTear = portal.GetComponent<WearNTear>();
                // Only the owner of the gate's network view repairs it, so a single peer writes
                // the repair.
                if (wearNTear == null || wearNTear.m_nview == null || !wearNTear.m_nview.IsValid()
                    || !wearNTear.m_nview.IsOwner())
                    return;
                // Health is read from the ZDO, falling back to the prefab's full health. A gate at
                // full health skips Repair.
                if (wearNTear.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wearNTear.m_health)
                    >= wearNTear.m_health)
                    return;
                wearNTear.Repair();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EvnoBex: healing a portal failed (non-fatal). Reason: " + e.Message);
            }
        }

        private static void PruneDead()
        {
            List<TeleportWorld> stale = null;
            foreach (var entry in NextHealCheck)
            {
                // Unity's overloaded == treats a destroyed gate as null. Keys are collected first
                // because the dictionary cannot change while it is enumerated.
                if (entry.Key == null)
                    (stale ?? (stale = new List<TeleportWorld>())).Add(entry.Key);
            }
            if (stale == null)
                return;
            foreach (var key in stale)
                NextHealCheck.Remove(key);
        }

        // --- Block damage on protected gates ---

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        [HarmonyPrefix]
        public static bool WearNTear_RPC_Damage_Prefix(WearNTear __instance)
        {
            try
            {
                // Any WearNTear that is not on a portal is passed through untouched.
                if (__instance == null
                    || __instance.GetComponent<TeleportWorld>() == null)
                    return true;
                // A protected gate skips the whole damage RPC.
                return !IsProtected(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(WearNTear_RPC_Damage_Prefix)} failed, letting the hit through. Reason: {e}");
                return true;
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
        [HarmonyPrefix]
        public static bool WearNTear_ApplyDamage_Prefix(WearNTear __instance, ref bool __result)
        {
            try
            {
                if (__instance == null
                    || __instance.GetComponent<TeleportWorld>() == null)
                    return true;
                if (!IsProtected(__instance))
                    return true;
                // Reports that no damage was applied and skips the original method.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(WearNTear_ApplyDamage_Prefix)} failed, letting the damage through. Reason: {e}");
                return true;
            }
        }
    }
}
