using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Traders that spawned under the ground.
    ///
    /// SnapToGround is the vanilla component that places an NPC onto the terrain when it spawns.
    /// When that fails, a trader can be left standing below the surface.
    ///
    /// This puts her back onto the ground once, and only once - it deliberately does not keep
    /// her pinned there.
    /// </summary>
    [HarmonyPatch]
    public static class TraderRepair
    {
        /// <summary>Ground this far above her means the snap failed.</summary>
        private const float BuriedThreshold = 0.5f;

        /// <summary>How long, and how often, to check.</summary>
        private const float WatchSeconds = 30f;
        private const float PollSeconds = 1f;

        /// <summary>Traders already being watched, so a coroutine is not started twice for one.</summary>
        private static readonly HashSet<Trader> Watched = new HashSet<Trader>();

        /// <summary>Starts watching a trader's footing once she has started.</summary>
        [HarmonyPatch(typeof(Trader), "Start")]
        [HarmonyPostfix]
        public static void Trader_Start_Postfix(Trader __instance)
        {
            try
            {
                if (!Configuration.repairSunkenTraders.Value)
                    return;
                if (__instance == null || Plugin.Instance == null)
                    return;

                // No SnapToGround means nothing to snap with.
                if (__instance.GetComponent<SnapToGround>() == null)
                    return;

                if (!Watched.Add(__instance))
                    return;

                Plugin.Instance.StartCoroutine(WatchRoutine(__instance));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not start watching a trader's footing (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Poll until she has been put back or there is nothing left to do, for at most
        /// <see cref="WatchSeconds"/>.
        /// </summary>
        private static IEnumerator WatchRoutine(Trader trader)
        {
            float deadline = Time.realtimeSinceStartup + WatchSeconds;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(PollSeconds);

                if (trader == null || !Configuration.repairSunkenTraders.Value)
                    break;

                // True means there is nothing left to wait for.
                if (TryRepair(trader))
                    break;
            }

            Watched.Remove(trader);
        }

        /// <summary>
        /// Put her on the surface if she is under it. Returns true once she has been put back,
        /// or when nothing can be done for her.
        /// </summary>
        private static bool TryRepair(Trader trader)
        {
            try
            {
                if (ZoneSystem.instance == null)
                    return false;

                Vector3 pos = trader.transform.position;
                if (!SnapGuard.GroundReady(pos))
                    return false; // the zone is still generating - not an answer yet

                float groundY = ZoneSystem.instance.GetGroundHeight(pos);

                SnapToGround snap = trader.GetComponent<SnapToGround>();
                if (snap == null)
                    return true;

                // m_offset is the height the component keeps her above the surface.
                float want = groundY + snap.m_offset;
                if (want - pos.y < BuriedThreshold)
                    return false; // level, or already back up

                // Only the owner's position sticks; claim her first.
                ZNetView view = trader.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner())
                    view.ClaimOwnership();

                snap.Snap();

                Plugin.Log.LogInfo("EvnoBex: " + trader.name + " was standing " + (want - pos.y).ToString("0.0") + "m under the ground at "
                    + "(" + pos.x.ToString("0") + "," + pos.z.ToString("0") + ") and has been put back on it.");
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not check a trader's footing (non-fatal, she is left as she is). Reason: " + ex);
                return true;
            }
        }
    }
}
