/*
 * A Harmony prefix on ZDOMan.HandleDestroyedZDO refuses the removal of any ZDO whose id
 * PortalGuard reports as locked, and lets every other removal through. A refused removal is
 * counted, and the intact record is force-sent back to peers. Because returning false skips the
 * engine's own method, a locked portal stays in the local ZDO store until PortalMint.Destroy
 * unlocks it.
 */
using HarmonyLib;

namespace EvnoBex;

/// <summary>
/// Refuses the engine's local removal of a portal that <see cref="PortalGuard"/> has locked.
/// Portals are removed only through <see cref="PortalMint.Destroy"/>, which unlocks them first.
/// </summary>
[HarmonyPatch]
public static class PortalLockdown
{
    /// <summary>
    /// Blocks the removal of a locked ZDO and pushes the intact record back out to peers.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    [HarmonyPrefix]
    public static bool ZDOMan_HandleDestroyedZDO_Prefix(ZDOID uid)
    {
        try
        {
            // Returning true lets the engine run its own removal.
            if (!PortalGuard.IsLocked(uid)) return true;          // an ordinary piece - normal destruction

            PortalGuard.CountRefusedRemoval(uid);

            // Send the intact record so peers recreate it. Best effort.
            try
            {
                if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(uid);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"EvnoBex: refused a removal of corpse gate {uid} but could not " +
                    $"force it back out to peers (non-fatal, a reconnect restores it). Reason: {ex.Message}");
            }

            // False skips the engine's method, so the locked ZDO is never removed here.
            return false;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: {nameof(ZDOMan_HandleDestroyedZDO_Prefix)} failed, letting the " +
                $"removal through. Reason: {ex}");
            return true;                                          // never strand the engine mid-teardown
        }
    }
}
