using System;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// The configure-door and PIN rules, in one place: who may open a portal's configuration panel, and what
    /// typed text sets its PIN. Only the portal's creator or an admin gets the configuration panel.
    /// </summary>
    [HarmonyPatch]
    public static class SecurityPatch
    {
        /// <summary>Intercepts portal interaction to manage traversal and configuration.</summary>
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        [HarmonyPrefix]
        public static bool TeleportWorld_Interact_Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Fail open to vanilla: a throw from this prefix must never strand the portal.
            try
            {
                // Holding interact does nothing on a managed portal; a skipped one keeps vanilla behaviour.
                if (hold)
                {
                    if (SkippedPortals.IsSkipped(__instance)) return true; // vanilla for a skipped portal
                    __result = false;
                    return false;
                }

                Configuration.LogDebug("TeleportWorld_Interact_Prefix called.");

                // Portals on the skip list are left entirely to vanilla.
                ZNetView znv = __instance.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) return true;
                if (SkippedPortals.IsSkipped(znv.GetZDO())) return true;

                // A corpse-run gate carries the player to their grave instead of opening the configuration.
                if (CorpseRun.IsCorpseGate(znv.GetZDO()))
                {
                    __result = CorpseRun.TravelToGrave(__instance);
                    return false;
                }

                // A concealed portal this character has not discovered yet is claimed instead of configured.
                if (ConcealedPortals.IsUndiscoveredHere(znv.GetZDO()))
                {
                    __result = ConcealedPortals.Claim(__instance, znv.GetZDO());
                    return false;
                }

                if (CanConfigure(__instance))
                {
                    Configuration.LogDebug("Access granted for portal configuration. Showing Config UI.");
                    PortalUIManager.ShowConfigUI(__instance);
                    __result = true;
                    return false; // Skip original method
                }

                Configuration.LogDebug("Access denied for portal configuration - not the creator and not an admin.");
                __result = true;
                return false; // Silently deny non-creator, non-admin access
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_Interact_Prefix)} failed, falling back to vanilla interact. Reason: {e}");
                return true; // vanilla on failure
            }
        }

        /// <summary>True if the local player created the portal or is an admin.</summary>
        public static bool CanConfigure(TeleportWorld portal)
        {
            try
            {
                if (portal == null || Game.instance == null) return false;
                ZNetView znv = portal.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) return false;

                // Creator = the player id stored on the portal's ZDO (0 when none was recorded).
                long creator = znv.GetZDO().GetLong(ZDOVars.s_creator, 0L);
                long mine = Game.instance.GetPlayerProfile().GetPlayerID();

                return creator == mine || Configuration.IsAdmin();
            }
            catch (Exception e)
            {
                // Fail closed: a portal that cannot prove its creator is not configurable by others.
                Plugin.Log.LogError($"EvnoBex: {nameof(CanConfigure)} failed, treating the portal as not configurable. Reason: {e}");
                return false;
            }
        }

        /// <summary>Routes typed portal text into the portal's PIN, claiming the ZDO before writing it.</summary>
        [HarmonyPatch(typeof(TeleportWorld), "SetText")]
        [HarmonyPrefix]
        public static bool TeleportWorld_SetText_Prefix(TeleportWorld __instance, string text)
        {
            try
            {
                if (SkippedPortals.IsSkipped(__instance)) return true;

                ZNetView znv = __instance.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid())
                {
                    if (!znv.IsOwner()) znv.ClaimOwnership();
                    znv.GetZDO().Set("PortalPIN", text);
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(text) ? "Portal lock removed." : "Portal PIN set.");
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_SetText_Prefix)} failed, falling back to vanilla SetText. Reason: {e}");
                return true; // vanilla on failure
            }
        }
    }
}
