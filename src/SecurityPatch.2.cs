using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    [HarmonyPatch]
    public static class SecurityPatch
    {
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        [HarmonyPrefix]
        public static bool TeleportWorld_Interact_Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            try
            {
                if (hold) { __result = false; return false; }
                Configuration.LogDebug("TeleportWorld_Interact_Prefix called.");

                ZNetView znv = __instance.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) return true;

                // Corpse gates and undiscovered gates get their own
                // answer before the configuration check.
                if (CorpseRun.IsCorpseGate(znv.GetZDO()))
                {
                    __result = CorpseRun.TravelToGrave(__instance);
                    return false;
                }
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
                    return false;
                }
                else
                {
                    Configuration.LogDebug("Access denied for portal configuration - not the creator and not an admin.");
                    __result = true;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed, falling back to vanilla interact. Reason: {1}", nameof(TeleportWorld_Interact_Prefix), ex));
                return true;
            }
        }
        /// <summary>
        /// The single question of who may configure a gate: the
        /// creator, or an admin.
        /// </summary>
        public static bool CanConfigure(TeleportWorld portal)
        {
            try
            {
                if (portal == null || Game.instance == null) return false;
                ZNetView znv = portal.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) return false;

                long creator = znv.GetZDO().GetLong(ZDOVars.s_creator);
                long localPlayerId = Game.instance.GetPlayerProfile().GetPlayerID();

                return creator == localPlayerId || Configuration.IsAdmin();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed, treating the portal as not configurable. Reason: {1}", nameof(CanConfigure), ex));
                return false;
            }
        }
        [HarmonyPatch(typeof(TeleportWorld), "SetText")]
        [HarmonyPrefix]
        public static bool TeleportWorld_SetText_Prefix(TeleportWorld __instance, string text)
        {
            try
            {
                ZNetView znv = __instance.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid() && znv.IsOwner())
                {
                    znv.GetZDO().Set("PortalPIN", text);
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(text) ? "Portal lock removed." : "Portal PIN set.", 0, null);
                }
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed, falling back to vanilla SetText. Reason: {1}", nameof(TeleportWorld_SetText_Prefix), ex));
                return true;
            }
        }
    }
}
