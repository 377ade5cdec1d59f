/*
 * Takes over the game's portal update so the teleport menu opens when the local player walks
 * within a configured distance of a gate and closes when they walk away. SuppressAutoOpenFor and
 * the Player.TeleportTo postfix leave a trip note in shared static fields. The UpdatePortal prefix
 * checks that note through ArrivalReason, so the gate the player lands at does not greet them with
 * its menu. _autoOpenedFor latches the one gate whose current approach has been handled, and it is
 * released when the player leaves that gate's range. Awake switches the rune visuals on or off,
 * Update redraws the glow and drives PortalGuard healing, and the game's own Teleport is skipped.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    [HarmonyPatch]
    public static class PortalBehaviorPatch
    {
        /// <summary>
        /// The single gate whose current approach has already been handled: its menu was shown, an
        /// arrival was absorbed, or a corpse trip was started. It returns to null when the local
        /// player leaves that gate's range, so at most one gate is latched at a time.
        /// </summary>
        private static TeleportWorld _autoOpenedFor;
        /// <summary>
        /// ID of the gate the last trip was noted as going through. ZDOID.None means the note names
        /// no gate, so only _arrivedPos or the time window can match it.
        /// </summary>
        private static ZDOID _arrivedThrough = ZDOID.None;
        private static Vector3 _arrivedPos;
        /// <summary>
        /// Frame on which SuppressAutoOpenFor last ran, or -1 for none. The TeleportTo postfix
        /// compares it with Time.frameCount to tell whether the gate ID was noted for this same
        /// move.
        /// </summary>
        private static int _notedOnFrame = -1;
        /// <summary>
        /// True while a landing note waits to be matched against a gate. ArrivalReason returns null
        /// at once when it is false.
        /// </summary>
        private static bool _tripPending;
        /// <summary>
        /// Player instance the note was left for. A different local player instance makes
        /// ArrivalReason discard the note.
        /// </summary>
        private static Player _tripBy;

        /// <summary>
        /// Upper limit, in seconds of the player's teleport cooldown, for a note to count as an
        /// arrival. An older note is cleared on its next reading.
        /// </summary>
        private const float ArrivalGraceSeconds = 6f;
        /// <summary>
        /// Seconds after landing during which any gate in menu range counts as the arrival, even
        /// without an ID or position match.
        /// </summary>
        private const float UnidentifiedGraceSeconds = 1.5f;
        /// <summary>
        /// Horizontal radius in metres between the noted landing spot and a gate for a position
        /// match. It is compared squared, so the limit is 64.
        /// </summary>
        private const float ArrivalRadius = 8f;

        /// <summary>
        /// Records the gate and destination of a move that is about to happen. The frame stamp lets
        /// a TeleportTo postfix on the same frame keep this gate ID instead of replacing it with a
        /// position-only note.
        /// </summary>
        public static void SuppressAutoOpenFor(ZDOID portalId, Vector3 destination)
        {
            _arrivedThrough = portalId;
            _arrivedPos = destination;
            _notedOnFrame = Time.frameCount;
            _tripPending = true;
            _tripBy = Player.m_localPlayer;
        }

        /// <summary>
        /// Returns every field of the trip note to its empty state. _autoOpenedFor is left
        /// untouched, so a gate that is already latched stays latched.
        /// </summary>
        public static void ClearArrival()
        {
            _arrivedThrough = ZDOID.None;
            _arrivedPos = Vector3.zero;
            _notedOnFrame = -1;
            _tripPending = false;
            _tripBy = null;
        }

        // --- Note where a successful trip lands the player -----------------
        //
        // A successful move of the local player leaves a note, so the gate at
        // the landing spot does not greet the arrival with its menu.
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        [HarmonyPostfix]
        public static void Player_TeleportTo_Postfix(Player __instance, Vector3 pos, bool __result)
        {
            // Errors are logged and swallowed, so a failure here cannot undo or interrupt the
            // player's move itself.
            try
            {
                // A failed placement never moved anything.
                if (!__result || __instance == null || __instance != Player.m_localPlayer)
                    return;

                // Example: if SuppressAutoOpenFor ran on frame 1200 and the move finishes on frame
                // 1200, the noted gate ID and destination stand. On any other frame, the note is
                // rebuilt from pos with no gate ID.
                if (_notedOnFrame != Time.frameCount)
                {
                    // No gate was noted for this frame: anchor the note on
                    // the landing spot alone.
                    _arrivedThrough = ZDOID.None;
                    _arrivedPos = pos;
                }

                // The note is marked pending on both paths and is bound to the player who actually
                // moved.
                _tripPending = true;
                _tripBy = __instance;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Player_TeleportTo_Postfix)} failed (non-fatal, the destination gate may greet the arrival with its menu). Reason: {e}");
            }
        }

        // --- Whether a reading is the arrival of a pending trip ------------
        //
        // Returns why the gate counts as the arrival, or null when it does
        // not.
        private static string ArrivalReason(Player local, ZDOID portalId, Vector3 gate)
        {
            // Nothing can match without a pending note and a local player.
            if (!_tripPending || local == null)
                return null;

            if (_tripBy != local)
            {
                // The note belongs to another player instance.
                ClearArrival();
                return null;
            }

            // The player's teleport cooldown is read as the seconds since landing. Example: at 7.2
            // the note is past the 6 s grace, so it is cleared and the gate is treated as an
            // ordinary approach.
            float sinceLanding = local.m_teleportCooldown;
            if (sinceLanding > ArrivalGraceSeconds)
            {
                Configuration.LogDebug($"A trip note was still standing {sinceLanding:0.0}s after this player landed, past the {ArrivalGraceSeconds}s grace. Treating this as an approach, not an arrival, and clearing it.");
                ClearArrival();
                return null;
            }

            // The ID test runs first and needs a real ID, so a position-only note cannot match by
            // ID.
            if (_arrivedThrough != ZDOID.None && _arrivedThrough == portalId)
                return $"matched the gate's ID, {sinceLanding:0.0}s after landing";

            // Landing spot near this gate, measured horizontally.
            Vector3 gateOffset = _arrivedPos - gate;
            // Height is dropped so a landing spot above or below the gate still matches. Example:
            // an offset of (5, 3, 6) gives 25 + 36 = 61, which is within 64, so it is a position
            // match.
            gateOffset.y = 0f;
            if (gateOffset.sqrMagnitude <= ArrivalRadius * ArrivalRadius)
                return $"matched the destination position, {sinceLanding:0.0}s after landing";

            // Shortly after landing, any gate in reach counts as the arrival.
            if (sinceLanding <= UnidentifiedGraceSeconds)
                return $"within the arrival window, {sinceLanding:0.0}s after landing";

            // A miss does not clear the note, so a gate read later within the 6 s grace can still
            // match it.
            return null;
        }

        // --- TeleportWorld.Awake postfix: arm the add-on --------------------
        //
        // Awake fires for every gate, so this is where the custom VFX is
        // switched on or off to match the current setting. Runtime toggles go
        // through ApplyVFXMode directly, awake or not.

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        public static void TeleportWorld_Awake_Postfix(TeleportWorld __instance)
        {
            // A failure in either step is logged, and the gate keeps whatever state Awake left it
            // in.
            try
            {
                ApplyVFXMode(__instance);
                PortalGuard.ApplyTargeting(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_Awake_Postfix)} failed. Reason: {e}");
            }
        }

        /// <summary>
        /// Puts one gate into the mode the enableCustomVFX setting currently asks for. Existing
        /// state and rune components are reused, and a rune component is added only when it is
        /// missing.
        /// </summary>
        public static void ApplyVFXMode(TeleportWorld portal)
        {
            if (portal == null || portal.gameObject == null)
                return;

            // The state component is looked up in both branches. Custom mode creates it on demand.
            // Vanilla mode restores through it only if custom mode added one earlier.
            var state = portal.gameObject.GetComponent<GalrotroVanillaVFXState>();

            if (Configuration.enableCustomVFX.Value)
            {
                if (state == null)
                    state = portal.gameObject.AddComponent<GalrotroVanillaVFXState>();

                // Custom mode: the vanilla effects go, the runes take their
                // place.
                state.Strip(portal);

                if (portal.gameObject.GetComponent<EvnoBexRuneVFX>() == null)
                    portal.gameObject.AddComponent<EvnoBexRuneVFX>();

                // The frame tint follows vfxTintPortalFrame, and a null setting reads as off.
                state.SyncTint(portal, Configuration.vfxTintPortalFrame != null
                    && Configuration.vfxTintPortalFrame.Value);
            }
            else
            {
                // Vanilla mode removes the rune component. A gate with no state component was
                // never stripped, so it has nothing to restore.
                var custom = portal.gameObject.GetComponent<EvnoBexRuneVFX>();
                if (custom != null)
                    UnityEngine.Object.Destroy(custom);

                if (state != null)
                {
                    state.RestoreTint();
                    state.Restore(portal);
                }
            }
        }

        // Runtime toggle: go through every loaded gate.
        public static void RefreshLoadedPortals(bool rebuildRunes)
        {
            try
            {
                // Only gates loaded in the scene are touched. Gates that load later pick up the
                // setting through the Awake postfix.
                var portals = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
                foreach (var portal in portals)
                {
                    if (portal == null)
                        continue;

                    // With rebuildRunes set and custom mode on, runes are rebuilt in place, or
                    // added when missing, and the tint is resynced without a new strip. Every
                    // other case, including custom mode turned off, goes through ApplyVFXMode.
                    if (rebuildRunes && Configuration.enableCustomVFX.Value)
                    {
                        var custom = portal.gameObject.GetComponent<EvnoBexRuneVFX>();
                        if (custom != null)
                        {
                            custom.Rebuild();
                        }
                        else
                        {
                            portal.gameObject.AddComponent<EvnoBexRuneVFX>();
                        }

                        var state = portal.gameObject.GetComponent<GalrotroVanillaVFXState>();
                        // The tint is resynced only where a state component already exists.
                        if (state != null)
                            state.SyncTint(portal, Configuration.vfxTintPortalFrame != null
                                && Configuration.vfxTintPortalFrame.Value);
                    }
                    else
                    {
                        ApplyVFXMode(portal);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: refreshing portal visuals after a settings change failed (non-fatal). Reason: {e}");
            }
        }

        // --- TeleportWorld.UpdatePortal prefix: menu gating reskin ----------

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        [HarmonyPrefix]
        public static bool TeleportWorld_UpdatePortal_Prefix(TeleportWorld __instance, ref float ___m_colorAlpha, ref bool ___m_hadTarget)
        {
            // Returning false skips the game's UpdatePortal, so the menu and visuals here replace
            // it. On an exception the catch returns true, and the vanilla update runs for that
            // call.
            try
            {
                var nview = __instance.GetComponent<ZNetView>();
                // Without a valid network view or a proximity root, the vanilla update runs
                // unchanged.
                if (nview == null || !nview.IsValid() || __instance.m_proximityRoot == null)
                    return true;

                var gate = __instance.m_proximityRoot.position;
                // The closest player of anyone within activation range drives the shared connect
                // effect and glow. The local range computed below drives only the menu.
                var anyPlayer = Player.GetClosestPlayer(gate, __instance.m_activationRange);
                bool playerInVanillaRange = anyPlayer != null && !anyPlayer.IsTeleporting();
                var localPlayer = Player.m_localPlayer;

                bool localInRange = false;
                // Each menu counts as open only when it was opened from this very gate.
                bool configUIVisible = PortalUIManager.IsConfigUIVisible()
                    && PortalUIManager.CurrentSourcePortal == __instance;
                bool plainUIVisible = PortalUIManager.IsUIVisible()
                    && PortalUIManager.CurrentSourcePortal == __instance;
                if (localPlayer != null && !localPlayer.IsTeleporting())
                {
                    // The configuration window measures range to the whole
                    // activation range; otherwise the menu distance applies,
                    // capped by it. While this gate's menu is showing, the
                    // close margin is added on top.
                    float openDistance = configUIVisible
                        ? __instance.m_activationRange
                        : Mathf.Min(Configuration.menuOpenDistance.Value,
                            __instance.m_activationRange);
                    // A negative margin is clamped to zero. Example: with a menu distance of 3, an
                    // activation range of 5 and a margin of 1, the menu opens at 3 m and, once it
                    // shows, stays open out to 4 m, so it does not flicker at the edge.
                    float closeMargin = Mathf.Max(0f, Configuration.menuCloseMargin.Value);
                    float closeDistance = plainUIVisible
                        ? openDistance + closeMargin
                        : openDistance;
                    var offset = localPlayer.transform.position - gate;
                    offset.y = 0f;
                    bool withinHorizontal = offset.magnitude <= closeDistance;

                    // Height is measured from the gate's transform, not from the proximity root
                    // used for horizontal distance. A positive value means the player is above the
                    // gate.
                    float verticalOffset = localPlayer.transform.position.y - __instance.transform.position.y;

                    // The setting is floored at 0.25 m, and a null setting gives 2 m. The close
                    // margin also widens this limit while this gate's plain menu shows.
                    float maxVertical = Configuration.menuVerticalDistance != null
                        ? Mathf.Max(0.25f, Configuration.menuVerticalDistance.Value)
                        : 2f;
                    if (plainUIVisible)
                        maxVertical += closeMargin;
                    localInRange = withinHorizontal && Mathf.Abs(verticalOffset) <= maxVertical;

                    // A player standing above the gate with something solid
                    // in between is on another floor, not at the gate.
                    if (localInRange && !plainUIVisible && verticalOffset > VerticalSightMinRise
                        && Configuration.menuRequireVerticalLineOfSight != null
                        && Configuration.menuRequireVerticalLineOfSight.Value
                        && !HasVerticalLineOfSight(__instance, verticalOffset))
                    {
                        // The ray is cast only for a rise above VerticalSightMinRise, only with
                        // the setting on, and not while this gate's plain menu is open, so an open
                        // menu closes on distance alone.
                        Configuration.LogDebug($"Local player is {verticalOffset:0.0}m above this gate with something solid in between. Treating them as on another floor.");
                        localInRange = false;
                    }
                }

                bool localCanTeleport = false;
                if (localInRange)
                {
                    // Any one of these allows use: the player's own item check, a gate that allows
                    // all items, admin rights, or the BypassAll filter mode.
                    localCanTeleport = localPlayer.IsTeleportable(__instance.m_allowAllItems)
                        || __instance.m_allowAllItems
                        || Configuration.IsAdmin()
                        || Configuration.filterMode.Value == FilterMode.BypassAll;

                    if (!localCanTeleport)
                        Configuration.LogDebug("Local player is in range but cannot teleport (likely carrying restricted items).");
                }

                // The marker lights only when the local player can use this gate. hadTarget is
                // written back through the ref and feeds the glow fade in the Update prefix.
                UpdatePortalVisuals(__instance, playerInVanillaRange, localCanTeleport && localInRange, ref ___m_hadTarget);

                var zdo = nview.GetZDO();
                var zdoID = zdo.m_uid;
                // Corpse gates return before the ordinary menu logic runs.
                if (CorpseRun.IsCorpseGate(zdo))
                {
                    // A corpse gate never opens the menu: walking into its
                    // origin sends its own player to the grave, once per
                    // approach.
                    if (localInRange && localCanTeleport)
                    {
                        // Only an origin gate owned by this player triggers the trip. Other corpse
                        // gates in range do nothing and leave the latch alone.
                        if (_autoOpenedFor != __instance && CorpseRun.IsOrigin(zdo) && CorpseRun.IsMine(zdo))
                        {
                            _autoOpenedFor = __instance;
                            CorpseRun.TravelToGrave(__instance);
                        }
                    }
                    else if (!localInRange && _autoOpenedFor == __instance)
                    {
                        _autoOpenedFor = null;
                    }
                    return false;
                }

                if (ConcealedPortals.IsUndiscoveredHere(zdo))
                {
                    // An undiscovered gate opens nothing.
                    if (!localInRange && _autoOpenedFor == __instance)
                        _autoOpenedFor = null;
                    // Returning false here also keeps the vanilla update from running for a hidden
                    // gate.
                    return false;
                }

                if (localInRange && localCanTeleport)
                {
                    if (_autoOpenedFor != __instance)
                    {
                        // The arrival check runs only while this gate is not latched. Once it
                        // matches, the gate latches and absorbs this arrival.
                        string arrivalReason = ArrivalReason(localPlayer, zdoID, gate);
                        if (arrivalReason != null)
                        {
                            // The trip just landed here. Mark the gate as
                            // handled without opening its menu; walking away
                            // clears _autoOpenedFor, so the next approach
                            // opens it as usual.
                            Configuration.LogDebug($"Arrived through portal ZDO {zdoID} ({arrivalReason}). Holding its menu closed until the player leaves and returns.");
                            _autoOpenedFor = __instance;
                        }
                        else if (!PortalUIManager.IsUIVisible())
                        {
                            Configuration.LogDebug($"Local player in range and can teleport. Showing UI for portal ZDO {zdoID}.");
                            _autoOpenedFor = __instance;
                            PortalUIManager.ShowUI(__instance);
                        }
                    }
                }
                else if (!localInRange)
                {
                    if (_autoOpenedFor == __instance)
                    {
                        Configuration.LogDebug("Local player left range. Clearing auto-open state for this portal.");
                        _autoOpenedFor = null;
                    }

                    // Only a menu opened from this gate is hidden. A menu from another gate stays
                    // open.
                    if (PortalUIManager.IsUIVisible() && PortalUIManager.CurrentSourcePortal == __instance)
                    {
                        Configuration.LogDebug("Local player left range while UI was open. Hiding UI.");
                        PortalUIManager.HideUI();
                    }
                }

                // A player in range without permission reaches here unchanged: no menu opens, and
                // the latch and any open menu stay as they were.
                return false;
            }
            catch (Exception e)
            {
                // The latch on this gate is released so the next approach starts fresh, and the
                // vanilla update takes over for this call.
                if (_autoOpenedFor == __instance)
                    _autoOpenedFor = null;
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_UpdatePortal_Prefix)} failed, falling back to vanilla portal update. Reason: {e}");
                return true;
            }
        }

        // --- Line of sight straight above a gate ---
        //
        // Whether nothing solid but the gate's own parts lies between the
        // gate and the height of a player standing above it.
        private const float VerticalSightMinRise = 0.6f;
        /// <summary>
        /// Distance above the gate pivot at which the ray starts. Rises at or below it count as
        /// clear without casting.
        /// </summary>
        private const float VerticalSightSkin = 0.1f;
        /// <summary>
        /// Shared hit buffer for the non-allocating cast. A ceiling beyond the first 16 hits is not
        /// seen.
        /// </summary>
        private static readonly RaycastHit[] _verticalSightHits = new RaycastHit[16];
        /// <summary>
        /// -1 marks the mask as not yet built. It is built once, on first use.
        /// </summary>
        private static int _verticalSightMask = -1;
        /// <summary>
        /// Ensures only the first failure is logged.
        /// </summary>
        private static bool _verticalSightWarned;

        private static bool HasVerticalLineOfSight(TeleportWorld portal, float rise)
        {
            try
            {
                if (_verticalSightMask == -1)
                    _verticalSightMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece",
                        "terrain", "vehicle");

                if (rise <= VerticalSightSkin)
                    return true;

                // Example: for a rise of 3 m, the ray starts 0.1 m above the gate pivot and runs
                // 2.9 m, ending at the player's feet.
                var center = portal.transform.position
                    + Vector3.up * VerticalSightSkin;
                int count = Physics.RaycastNonAlloc(
                    center,
                    Vector3.up,
                    _verticalSightHits,
                    rise - VerticalSightSkin,
                    _verticalSightMask,
                    QueryTriggerInteraction.Ignore);

                // Hits from this cast come in no set order, so every hit is checked. Any collider
                // outside the gate's own hierarchy counts as a ceiling.
                for (int i = 0; i < count; i++)
                {
                    var hitCollider = _verticalSightHits[i].collider;
                    if (hitCollider == null)
                        continue;
                    // The gate's own parts are never a ceiling.
                    if (!hitCollider.transform.IsChildOf(portal.transform))
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure keeps the distance-only reading, so a broken
                // check cannot close a gate anyone can still reach.
                if (!_verticalSightWarned)
                {
                    _verticalSightWarned = true;
                    Plugin.Log.LogWarning($"EvnoBex: the vertical line-of-sight check failed, so gates will answer on distance alone. Reason: {e}");
                }
                return true;
            }
        }

        // --- UpdatePortal visuals: connect effect + target-found marker -----

        private static void UpdatePortalVisuals(TeleportWorld portal, bool anyPlayerInRange, bool localCanTeleport, ref bool hadTarget)
        {
            try
            {
                // A player just came into range: play the connect effect.
                if (anyPlayerInRange && !hadTarget && portal.m_connected != null)
                {
                    portal.m_connected.Create(portal.transform.position,
                        portal.transform.rotation);
                }

                // The marker is hidden in custom VFX mode. Otherwise it shows only while the local
                // player can use this gate.
                if (portal.m_target_found != null)
                    portal.m_target_found.SetActive(!Configuration.enableCustomVFX.Value && localCanTeleport);
            }
            catch (Exception e)
            {
                // Secondary visual must not break the menu.
                Plugin.Log.LogError($"EvnoBex: portal visuals update failed (non-fatal, teleport menu unaffected). Reason: {e}");
            }
            finally
            {
                // Runs even if an effect throws, so the connect effect fires once on each
                // false-to-true edge of a player entering range.
                hadTarget = anyPlayerInRange;
            }
        }

        // --- TeleportWorld.Update prefix: re-skin emission lerp -------------

        [HarmonyPatch(typeof(TeleportWorld), "Update")]
        [HarmonyPrefix]
        public static bool TeleportWorld_Update_Prefix(TeleportWorld __instance,
            ref float ___m_colorAlpha, ref bool ___m_hadTarget)
        {
            try
            {
                // Alpha moves at one unit per second. Example: the glow goes fully from
                // unconnected to target-found colour one second after hadTarget turns true.
                ___m_colorAlpha = Mathf.MoveTowards(
                    ___m_colorAlpha,
                    ___m_hadTarget ? 1f : 0f,
                    Time.deltaTime);

                __instance.m_model.material.SetColor("_EmissionColor",
                    Color.Lerp(__instance.m_colorUnconnected, __instance.m_colorTargetfound, ___m_colorAlpha));

                var rune = __instance.GetComponent<EvnoBexRuneVFX>();
                // Runes are fully charged with a target in range and drop to 0.2 without one.
                if (rune != null)
                    rune.Charge = ___m_hadTarget ? 1f : 0.2f;

                // Healing is driven from here on every frame, and PortalGuard throttles it per
                // gate.
                PortalGuard.Tick(__instance);
                // Returning false skips the game's Update, since the glow and healing are handled
                // above.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_Update_Prefix)} failed, falling back to vanilla update. Reason: {e}");
                return true;
            }
        }

        // --- TeleportWorld.Teleport prefix: vanilla teleport is skipped -----
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPrefix]
        public static bool TeleportWorld_Teleport_Prefix()
        {
            try
            {
                // Returning false means the game's own teleport on a gate does not run.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_Teleport_Prefix)} failed, falling back to vanilla teleport. Reason: {e}");
                return true;
            }
        }
    }
}
