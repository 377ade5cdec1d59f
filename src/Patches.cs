/*
 * Holds two groups of Harmony patches. FilterPatch takes over the teleportability checks on
 * Humanoid and Inventory with one shared rule set. On every call it rereads the comma-separated
 * whitelist and blacklist settings and scans each item. Each prefix returns false to supply its
 * own result, or true to let vanilla run. InputFocusPatch asks PortalUIManager about active text
 * fields or cursor needs and then reports chat as focused or keeps the cursor free. Every patch
 * catches its own exceptions and falls back to vanilla.
 */
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Transport restriction: decides whether the carried items may travel
    /// through a portal.
    ///
    /// Admins and BypassAll always pass. In WhitelistBlacklist mode a
    /// blacklisted prefab name always blocks, a whitelisted prefab name
    /// always passes, and every other item falls back to its own
    /// m_teleportable flag. Entries are prefab names, not localized display
    /// names. Any other mode leaves the decision to vanilla.
    /// </summary>
    [HarmonyPatch]
    public static class FilterPatch
    {
        // Humanoid overload.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
        [HarmonyPrefix]
        public static bool HumanoidIsTeleportable_Prefix(Humanoid __instance, bool allowAllItems, ref bool __result)
        {
            try
            {
                // When the caller already allows all items, vanilla runs untouched, so the filter
                // never tightens that path.
                if (allowAllItems) return true;

                // Admin status is checked before the mode, so an admin passes even in
                // WhitelistBlacklist mode.
                if (Configuration.IsAdmin() || Configuration.filterMode.Value == FilterMode.BypassAll)
                {
                    // Setting __result and returning false skips the original method, so this
                    // value is the final answer.
                    __result = true;
                    return false;
                }

                if (Configuration.filterMode.Value == FilterMode.None) return true;

                // Every item in the inventory, since the whole inventory
                // travels with the player.
                var allItems = __instance.GetInventory().GetAllItems();
                // Entries are split on commas, with empty pieces dropped and each piece trimmed.
                // Example: Wood, Stone ,Iron yields Wood, Stone and Iron. Matching is exact and
                // case-sensitive. A whitespace-only piece survives as an empty entry, but it never
                // matches, because empty prefab names are skipped below.
                var whitelist = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(Configuration.whitelistItems.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries), (string s) => s.Trim()));
                var blacklist = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(Configuration.blacklistItems.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries), (string s) => s.Trim()));

                if (Configuration.filterMode.Value == FilterMode.WhitelistBlacklist)
                {
                    var hasWhitelist = whitelist.Length > 0;
                    var hasBlacklist = blacklist.Length > 0;
                    foreach (var item in allItems)
                    {
                        // An item without a drop prefab has no name to match, so only its
                        // m_teleportable flag judges it.
                        var prefabName = item.m_dropPrefab?.name;
                        var vanillaTeleportable = item.m_shared.m_teleportable;

                        // The first blacklisted item ends the scan with false, whatever else is
                        // carried.
                        if (hasBlacklist && !string.IsNullOrEmpty(prefabName) && System.Linq.Enumerable.Contains(blacklist, prefabName))
                        {
                            __result = false;
                            return false;
                        }

                        // Blacklist always wins; otherwise an explicit
                        // whitelist prefab name overrides the vanilla
                        // m_teleportable check, and non-whitelisted items
                        // fall through to it.
                        if (hasWhitelist && !string.IsNullOrEmpty(prefabName) && System.Linq.Enumerable.Contains(whitelist, prefabName)) continue;

                        // Example: with whitelist A and blacklist B, carrying B always blocks. A
                        // non-teleportable item passes only if it is A. Any other teleportable
                        // item passes.
                        if (!vanillaTeleportable)
                        {
                            __result = false;
                            return false;
                        }
                    }

                    // Reached only when no item blocked, which includes an empty inventory.
                    __result = true;
                    return false;
                }

                return true; // any other mode: vanilla decides
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(HumanoidIsTeleportable_Prefix)} failed, falling back to vanilla behavior. Reason: {e}");
                // On error, returning true hands the decision back to vanilla.
                return true;
            }
        }

        // Inventory overload - same rules.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
        [HarmonyPrefix]
        public static bool InventoryIsTeleportable_Prefix(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            try
            {
                // Same checks in the same order as the Humanoid prefix; a change to one needs
                // mirroring in the other so both checks agree.
                if (allowAllItems) return true;

                if (Configuration.IsAdmin() || Configuration.filterMode.Value == FilterMode.BypassAll)
                {
                    __result = true;
                    return false;
                }

                if (Configuration.filterMode.Value == FilterMode.None) return true;

                // Scans this inventory directly rather than one reached through a character.
                var allItems = __instance.GetAllItems();
                var whitelist = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(Configuration.whitelistItems.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries), (string s) => s.Trim()));
                var blacklist = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(Configuration.blacklistItems.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries), (string s) => s.Trim()));

                if (Configuration.filterMode.Value == FilterMode.WhitelistBlacklist)
                {
                    var hasWhitelist = whitelist.Length > 0;
                    var hasBlacklist = blacklist.Length > 0;
                    foreach (var item in allItems)
                    {
                        var prefabName = item.m_dropPrefab?.name;
                        var vanillaTeleportable = item.m_shared.m_teleportable;

                        if (hasBlacklist && !string.IsNullOrEmpty(prefabName) && System.Linq.Enumerable.Contains(blacklist, prefabName))
                        {
                            __result = false;
                            return false;
                        }

                        // A whitelisted name skips the m_teleportable test, but only after the
                        // blacklist test above has passed.
                        if (hasWhitelist && !string.IsNullOrEmpty(prefabName) && System.Linq.Enumerable.Contains(whitelist, prefabName)) continue;

                        if (!vanillaTeleportable)
                        {
                            __result = false;
                            return false;
                        }
                    }

                    // No item blocked, so travel is allowed and the original method is skipped.
                    __result = true;
                    return false;
                }

                return true; // any other mode: vanilla decides
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(InventoryIsTeleportable_Prefix)} failed, falling back to vanilla behavior. Reason: {e}");
                return true;
            }
        }
    }

    /// <summary>
    /// Keeps keyboard and cursor with the mod's UI while it needs them.
    /// </summary>
    [HarmonyPatch]
    public static class InputFocusPatch
    {
        // While one of the mod's text fields is being typed into, report the
        // chat as focused so key presses do not reach gameplay.
        [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        [HarmonyPostfix]
        public static void Chat_HasFocus_Postfix(ref bool __result)
        {
            try
            {
                // The postfix only ever raises the result to true; when no mod field is active,
                // the game's own chat focus stands.
                if (PortalUIManager.IsTextInputActive()) __result = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Chat_HasFocus_Postfix)} failed (non-fatal, keyboard may leak into gameplay while typing). Reason: {e}");
            }
        }

        // While the mod's UI wants the cursor, keep it free and visible
        // instead of letting the camera capture it.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPrefix]
        public static bool GameCamera_UpdateMouseCapture_Prefix()
        {
            try
            {
                // Returning false below skips the camera's capture step for this frame, so it
                // cannot undo the unlock.
                if (!PortalUIManager.WantsCursor()) return true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(GameCamera_UpdateMouseCapture_Prefix)} failed (non-fatal, falling back to vanilla cursor handling). Reason: {e}");
                // On error the camera's own capture logic runs as usual.
                return true;
            }
        }
    }
}
