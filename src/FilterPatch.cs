/*
 * Decides whether the player may take their carried items through a portal. Two prefixes run ahead
 * of the game's IsTeleportable checks, one on the character and one on an inventory, and both
 * apply the same rules. Admins and the bypass mode always pass. The off mode, and any mode not
 * handled here, let the game's own method decide. The list mode checks every item against
 * comma-separated allow and deny lists, which are read from configuration on each call. Any
 * exception falls back to the game's method. A second class keeps keyboard and cursor with the
 * portal UI.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Each prefix either sets __result and returns false, which skips the game's method and
    /// imposes that answer, or returns true, which lets the game's method decide.
    /// </summary>
    [HarmonyPatch]
    public static class FilterPatch
    {
        [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
        [HarmonyPrefix]
        public static bool HumanoidIsTeleportable_Prefix(Humanoid __instance, bool allowAllItems, ref bool __result)
        {
            try
            {
                if (allowAllItems) return true; // Always allow during otherwise blocking situations e.g disconnect/logout
                // Checked before the mode, so an admin passes even when list mode would deny their
                // inventory.
                if (Configuration.IsAdmin() || Configuration.filterMode.Value == FilterMode.BypassAll)
                {
                    __result = true;
                    return false;
                }
                if (Configuration.filterMode.Value == FilterMode.Off)
                    return true;

                List<ItemDrop.ItemData> allItems = __instance.GetInventory().GetAllItems();
                // The lists are split again on every check, so edits to the configuration apply at
                // the next portal use. Entries are trimmed, so "Stone, Wood" yields "Wood".
                // Matching is exact and case-sensitive against the item's drop prefab name.
                string[] whitelist = Configuration.whitelistItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                string[] blacklist = Configuration.blacklistItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();

                if (Configuration.filterMode.Value == FilterMode.WhitelistBlacklist)
                {
                    // An empty list turns its rule off: with no deny list nothing is denied by
                    // name, and with no allow list every item falls back to the game's
                    // teleportable flag.
                    bool hasWhitelist = whitelist.Length > 0;
                    bool hasBlacklist = blacklist.Length > 0;

                    foreach (ItemDrop.ItemData item in allItems)
                    {
                        // An item without a drop prefab has no name to match, so only its
                        // teleportable flag decides.
                        string itemName = item.m_dropPrefab?.name;
                        bool isTeleportable = item.m_shared.m_teleportable;

                        // Deny if in blacklist
                        if (hasBlacklist && !string.IsNullOrEmpty(itemName) && blacklist.Contains(itemName))
                        {
                            // The deny list outranks both the allow list and the game's flag: one
                            // listed item blocks the whole inventory even if the game marks it
                            // teleportable.
                            __result = false;
                            return false;
                        }
                        // If whitelist exists, item must be whitelisted or be teleportable
                        if (!hasWhitelist || string.IsNullOrEmpty(itemName) || !whitelist.Contains(itemName))
                        {
                            // Example: with allow list "CopperOre", a CopperOre stack passes even
                            // though its flag is false, while any other item whose flag is false
                            // ends the loop with a denial.
                            if (!isTeleportable)
                            {
                                __result = false;
                                return false;
                            }
                        }
                    }
                    // Reached only when every item passed; an empty inventory always passes in
                    // this mode.
                    __result = true;
                    return false;
                }
                // Default: run original logic
                return true;
            }
            catch (Exception e)
            {
                // On any exception the game's own check runs, so a bad configuration falls back to
                // the game's rules and the filter decides nothing.
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed, falling back to vanilla behavior. Reason: {1}", "HumanoidIsTeleportable_Prefix", e));
                return true;
            }
        }

        /// <summary>
        /// Applies the same rules as the character prefix, but to the inventory instance itself; a
        /// rule change must be made in both.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
        [HarmonyPrefix]
        public static bool InventoryIsTeleportable_Prefix(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            try
            {
                if (allowAllItems) return true; // Always allow during otherwise blocking situations e.g disconnect/logout
                if (Configuration.IsAdmin() || Configuration.filterMode.Value == FilterMode.BypassAll)
                {
                    __result = true;
                    return false;
                }
                if (Configuration.filterMode.Value == FilterMode.Off)
                    return true;

                List<ItemDrop.ItemData> allItems = __instance.GetAllItems();
                string[] whitelist = Configuration.whitelistItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                string[] blacklist = Configuration.blacklistItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();

                if (Configuration.filterMode.Value == FilterMode.WhitelistBlacklist)
                {
                    bool hasWhitelist = whitelist.Length > 0;
                    bool hasBlacklist = blacklist.Length > 0;

                    foreach (ItemDrop.ItemData item in allItems)
                    {
                        string itemName = item.m_dropPrefab?.name;
                        bool isTeleportable = item.m_shared.m_teleportable;

                        // Deny if in blacklist
                        if (hasBlacklist && !string.IsNullOrEmpty(itemName) && blacklist.Contains(itemName))
                        {
                            __result = false;
                            return false;
                        }
                        // If whitelist exists, item must be whitelisted or be teleportable
                        if (!hasWhitelist || string.IsNullOrEmpty(itemName) || !whitelist.Contains(itemName))
                        {
                            if (!isTeleportable)
                            {
                                __result = false;
                                return false;
                            }
                        }
                    }
                    __result = true;
                    return false;
                }
                // Default: run original logic
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed, falling back to vanilla behavior. Reason: {1}", "InventoryIsTeleportable_Prefix", e));
                return true;
            }
        }
    }

    // Keeps keyboard and cursor with the portal UI while it needs them. While one
    // of its text fields is being typed into, Chat reports focus so keystrokes do
    // not reach gameplay; while the UI wants the cursor, the camera leaves it
    // unlocked and visible instead of capturing it.
    [HarmonyPatch]
    public static class InputFocusPatch
    {
        [HarmonyPatch(typeof(Chat), "HasFocus")]
        [HarmonyPostfix]
        public static void Chat_HasFocus_Postfix(ref bool __result)
        {
            try
            {
                if (PortalUIManager.IsTextInputActive())
                {
                    // This can only raise the result to true; when no portal field is taking
                    // input, the game's own focus answer stands.
                    __result = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal, keyboard may leak into gameplay while typing). Reason: {1}", "Chat_HasFocus_Postfix", e));
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPrefix]
        public static bool GameCamera_UpdateMouseCapture_Prefix()
        {
            try
            {
                // When the UI does not want the cursor, the game's capture runs unchanged.
                if (!PortalUIManager.WantsCursor()) return true;

                // Hold the cursor free while the UI is up and skip vanilla's
                // capture for this frame.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal, falling back to vanilla cursor handling). Reason: {1}", "GameCamera_UpdateMouseCapture_Prefix", e));
                return true;
            }
        }
    }
}
