/*
 * Grants the local player a brief immunity to hits after a corpse-run portal arrival.
 * OnTripStarted arms a pending flag. The UpdateTeleport postfix waits for teleporting to end, then
 * sets a Time.time deadline and later expires it. While Active, the RPC_Damage prefix drops hits
 * on the local player, a started attack ends the ward with a message, and spawning clears it
 * silently. All state lives in two static fields that these patches share.
 */
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Arrival grace on a corpse-run trip.
    ///
    /// For a few seconds after arriving, the local player cannot be hit.
    /// Attacking anything ends the ward early.
    /// </summary>
    [HarmonyPatch]
    public static class CorpseWard
    {
        // -1 means not running. The clock does not start at the trigger but
        // when the loading screen clears, so the whole window is watchable
        // time rather than time an unwatchable screen ate.
        static float _until = -1f;
        /// <summary>
        /// True from arming until the first post-teleport frame consumes it; End also clears it.
        /// </summary>
        static bool _pending;

        /// <summary>
        /// Both tests are needed: the -1 sentinel fails the first, and a passed deadline fails the
        /// second even before the postfix expires it. Example: armed at Time.time 100 with 2 s,
        /// Active holds until 102.
        /// </summary>
        public static bool Active => _until > 0f && Time.time < _until;

        /// <summary>Re-armed at every trip start.</summary>
        public static void OnTripStarted()
        {
            // A setting of zero or less arms nothing for this trip, and resetting _until drops any
            // ward left over from an earlier trip.
            _pending = Configuration.corpseRunArrivalWardSeconds.Value > 0f;
            _until = -1f;
        }

        /// <summary>Ends the window, early or at expiry, and cancels a pending one; tells the player only when asked.</summary>
        static void End(string why, bool tellPlayer)
        {
            // Read before the reset, so ending an idle or merely pending ward clears state without
            // logging or messaging.
            var wasRunning = _until > 0f;
            _pending = false;
            _until = -1f;
            if (!wasRunning) return;
            Configuration.LogDebug("Corpse run: grave ward ended (" + why + ").");
            if (tellPlayer) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "The grave ward fades.");
        }

        // Waits while the player IS teleporting so the window opens when the
        // arrival loading screen actually clears.
        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        public static void Player_UpdateTeleport_Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;

                // The pending branch runs first and returns, so the frame that opens the ward
                // never also tests expiry.
                if (_pending && !__instance.IsTeleporting())
                {
                    _pending = false;
                    var seconds = Configuration.corpseRunArrivalWardSeconds.Value;
                    // Read again here because the setting may have changed since arming; a
                    // non-positive value just consumes the pending flag.
                    if (seconds <= 0f) return;
                    _until = Time.time + seconds;
                    __instance.Message(MessageHud.MessageType.Center, $"Grave ward: {seconds:0} s");
                    Configuration.LogDebug($"Corpse run: grave ward up for {seconds:0.#} s.");
                    return;
                }

                // Expiry is only noticed here, on the first UpdateTeleport frame at or after the
                // deadline.
                if (_until > 0f && Time.time >= _until) End("timed out", true);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Player_UpdateTeleport_Postfix)} failed (non-fatal). Reason: {e}");
            }
        }

        // Incoming hits on the local player are refused outright while the
        // ward is up.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        public static bool Character_RPC_Damage_Prefix(Character __instance)
        {
            try
            {
                // Returning true lets RPC_Damage run, and false skips it so the hit never lands.
                // Every other character always passes through.
                if (!Active || __instance == null || __instance != Player.m_localPlayer) return true;
                Configuration.LogDebug("Corpse run: grave ward refused a hit.");
                return false;
            }
            catch (System.Exception e)
            {
                // On error the hit is allowed, so a fault cannot leave the player immune.
                Plugin.Log.LogError($"EvnoBex: {nameof(Character_RPC_Damage_Prefix)} failed, letting the hit through. Reason: {e}");
                return true;
            }
        }

        // A successfully started attack by the local player breaks the ward.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        public static void Humanoid_StartAttack_Postfix(Humanoid __instance, bool __result)
        {
            try
            {
                // A false __result means no attack started, so a refused swing leaves the ward up.
                if (__result && __instance == Player.m_localPlayer && Active) End("player attacked", true);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Humanoid_StartAttack_Postfix)} failed (non-fatal). Reason: {e}");
            }
        }

        // Belt and braces: should the ward still be up when the player
        // spawns, it is stale by definition.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            // With tellPlayer false, a spawn shows no message; it also cancels a ward that is
            // still pending.
            if (__instance == Player.m_localPlayer) End("spawned", false);
        }
    }
}
