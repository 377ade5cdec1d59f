/*
 * Hooks the game's network start and shutdown, portal placement and piece placement to cap portals
 * per player and to photograph portals for their stored snapshot. Placing a portal starts a short
 * search for the new portal, which is photographed at end of frame. A background loop started at
 * network start fills in portals with no picture, sends the camera to far portals by anchoring the
 * world there, and now and then reshoots loaded ones. Every shot renders a hidden camera in front
 * of the portal and stores a JPEG in the portal's ZDO under "PortalSnapshot". The cursors, the
 * anchor flags and the far-shot give-up state are static and shared by all these routines.
 */
using System;
using UnityEngine;
using UnityEngine.PostProcessing;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EvnoBex
{
    [HarmonyPatch]
    public static class PlacementPatch
    {
        /// <summary>
        /// Seconds between laps of the background loop; each lap starts only after this wait, so
        /// nothing is shot in the first 10.5 seconds.
        /// </summary>
        private const float BackfillScanSeconds = 10.5f;
        /// <summary>
        /// Consecutive settled polls, 0.25 seconds apart, that an anchored area needs before the
        /// far shot is taken: at least 1.5 seconds of a stable world.
        /// </summary>
        private const int AnchorSettledPolls = 6;
        /// <summary>
        /// The running background loop, kept so a second network start can stop it before starting
        /// a new one.
        /// </summary>
        private static Coroutine _snapshotRoutine;

        // Set true after three far-portal shoots in a row whose world never arrived from the server;
        // the far pass then backs off for the rest of the session.
        private static bool _farShotsGivenUp;
        /// <summary>
        /// Consecutive anchored shots that ended without the portal instance; reset to zero by any
        /// success and at each network start.
        /// </summary>
        private static int _farShotTimeouts;
        // Portals closer than this are left to the ordinary nearby pass.
        private const float FarShotMinDistanceMeters = 250f;
        /// <summary>
        /// Rotating start index into the portal registry, so each far pass begins at a different
        /// entry.
        /// </summary>
        private static int _registryCursor;
        /// <summary>
        /// Rotating pick among server-side unphotographed far portals; with three candidates and
        /// the cursor at 4, candidate 4 % 3 = 1 is taken.
        /// </summary>
        private static int _remoteCursor;
        /// <summary>
        /// Start offset for the next refresh batch of loaded portals.
        /// </summary>
        private static int _refreshCursor;
        // Did the last anchored shot actually receive its portal from the server?
        private static bool _lastAnchorReceivedWorld;

        /// <summary>
        /// Metres in front of the portal, along its forward axis, where the snapshot camera stands.
        /// </summary>
        public const float CameraForwardOffset = 2f;
        /// <summary>
        /// Metres above the portal's origin for the camera, about eye height.
        /// </summary>
        public const float CameraHeight = 1.7f;
        /// <summary>
        /// Degrees the camera is tilted about its local X axis; a positive value in Unity points it
        /// downward.
        /// </summary>
        public const float CameraPitch = 8f;
        /// <summary>
        /// Vertical field of view of the snapshot camera, in degrees.
        /// </summary>
        public const float CameraFieldOfView = 78f;

        /// <summary>
        /// The copied profile made for the live feed; only this copy is destroyed by
        /// ReleaseLiveProfile, never the game's own profile.
        /// </summary>
        private static PostProcessingProfile _liveProfile;

        // A snapshot larger than this cannot be sent in a ZDO; the quality ladder steps down until it fits.
        private const int SnapshotWireBudgetBytes = 450560;
        /// <summary>
        /// JPEG qualities tried in order; the first result that fits the budget is kept.
        /// </summary>
        private static readonly int[] SnapshotQualityLadder = new int[] { 85, 75, 65, 55 };

        /// <summary>
        /// Packed (cap, owned) pair of the last logged refusal; starts at long.MinValue so the
        /// first refusal always logs.
        /// </summary>
        private static long _lastRefusalKey = long.MinValue;
        /// <summary>
        /// Reused for every settling poll so counting sector ZDOs four times a second does not
        /// allocate a new list each time.
        /// </summary>
        private static readonly List<ZDO> _anchorCountTemp = new List<ZDO>();

        #region Game hooks for background snapshot

        /// <summary>
        /// Runs after the game shuts its network down, hiding the portal UI and resetting each
        /// subsystem's per-session state; all resets share one try, in this order.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        [HarmonyPostfix]
        public static void ZNet_Shutdown_Postfix()
        {
            try { PortalUIManager.HideUI(); PlayerNames.Reset(); PortalExport.Reset(); PortalMapPins.Reset(); CorpseRun.Reset(); ConcealedPortals.Reset(); PortalHealth.Reset(); }
            catch (Exception ex) { Plugin.Log.LogError($"EvnoBex: {nameof(ZNet_Shutdown_Postfix)} failed (non-fatal). Reason: {ex}"); }
        }

        /// <summary>
        /// Runs after the network starts; every subsystem gets its start call before the background
        /// snapshot loop begins, since the loop reads the registry and subscriptions they set up.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Start")]
        [HarmonyPostfix]
        public static void ZNet_Start_Postfix()
        {
            try
            {
                PortalRegistry.OnZNetStart();
                SectorSubscription.OnZNetStart();
                ScatterCommand.OnZNetStart();
                GalrotroPinLibrary.OnZNetStart();
                PlayerNames.OnZNetStart();
                PortalExport.OnZNetStart();
                PortalMapPins.OnZNetStart();
                CorpseRun.OnZNetStart();
                ConcealedPortals.OnZNetStart();
                PortalHealth.OnZNetStart();
                InitializeBackgroundSnapshot();
            }
            catch (Exception ex) { Plugin.Log.LogError($"EvnoBex: {nameof(ZNet_Start_Postfix)} failed. Reason: {ex}"); }
        }

        #endregion

        #region Portal creation cap (enforced at placement)

        /// <summary>
        /// Marks, through Harmony's per-call state, whether the piece under the placement marker is
        /// a portal; an absent marker or a non-portal piece leaves the state false.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        public static void Player_UpdatePlacement_Prefix(Player __instance, ref bool __state)
        {
            try
            {
                if (!__instance.m_placementMarkerInstance) return;

                Piece piece = __instance.m_placementMarkerInstance.GetComponent<Piece>();
                if (piece != null && piece.GetComponent<TeleportWorld>() != null)
                {
                    __state = true;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"EvnoBex: {nameof(Player_UpdatePlacement_Prefix)} failed (non-fatal). Reason: {ex}"); }
        }

        // Prefix rather than postfix so the decline happens before the piece exists.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        public static bool Player_TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Returning true lets the game's own placement run; returning false with a false
            // result declines the piece before it is created.
            try
            {
                // Only portals are capped; every other piece goes straight to the game.
                if (piece == null || piece.GetComponent<TeleportWorld>() == null) return true;

                int cap = Configuration.maxPortalsPerPlayer.Value;
                // A cap of zero or less means no limit, and admins are never capped.
                if (cap <= 0 || Configuration.IsAdmin()) return true;

                long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
                int owned = CountPlayerPortals(playerID);
                // With a cap of 5, owning 4 allows the placement and owning 5 refuses it.
                if (owned < cap) return true;

                __instance.Message(MessageHud.MessageType.Center, $"Maximum portals reached ({cap}).", 0, null, false);
                __result = false;
                LogRefusal(playerID, cap, owned);
                return false;
            }
            catch (Exception ex)
            {
                // Any failure here lets the placement through rather than blocking building.
                Plugin.Log.LogError($"EvnoBex: {nameof(Player_TryPlacePiece_Prefix)} failed, falling back to vanilla placement. Reason: {ex}");
                return true;
            }
        }

        // Logs a refusal once per (cap, owned) pair, naming every source that decides admin status.
        private static void LogRefusal(long playerID, int cap, int owned)
        {
            // Only the most recent pair is remembered, so the same refusal repeated is logged
            // once, while alternating between two pairs logs each time.
            try
            {
                // The cap goes into the high 32 bits and the owned count into the low 32; cap 5
                // with 5 owned gives 5 × 4294967296 XOR 5 = 21474836485.
                long key = (long)cap << 32 ^ (uint)owned;
                if (key == _lastRefusalKey) return;
                _lastRefusalKey = key;

                bool adminBypass = Configuration.adminBypass != null && Configuration.adminBypass.Value;
                Plugin.Log.LogInfo(
                    $"EvnoBex: refused a portal - player {playerID} owns {owned} of a maximum {cap}. " +
                    $"AdminBypass={adminBypass}, " +
                    $"ServerSync says admin={Configuration.configSync.IsAdmin}, " +
                    $"the game's own admin list says admin={Configuration.LocalPlayerIsServerAdmin()}. " +
                    "If that limit is not the number set on the SERVER, this client is enforcing one of its own - check LockConfiguration.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("EvnoBex: could not log a portal-cap refusal (non-fatal). Reason: " + ex.Message);
            }
        }

        #endregion

        #region Placement snapshot

        /// <summary>
        /// After any piece is placed, starts the search-and-shoot coroutine when the piece is a
        /// portal and portal camera shots are enabled.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        public static void Player_PlacePiece_Postfix(Piece piece, Vector3 pos)
        {
            try
            {
                if (piece == null) return;

                if (piece.GetComponent<TeleportWorld>() != null && Configuration.enablePortalCameraShot.Value)
                {
                    Plugin.Instance.StartCoroutine(FindAndSnapshotRoutine(pos));
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"EvnoBex: {nameof(Player_PlacePiece_Postfix)} failed (non-fatal). Reason: {ex}"); }
        }

        private static IEnumerator FindAndSnapshotRoutine(Vector3 pos)
        {
            // Half a second gives the placed portal time to appear in the scene with colliders
            // before the physics search.
            yield return new WaitForSeconds(0.5f);

            // Takes the first collider within 2 metres of the placement point that belongs to a
            // portal; if none is found, no shot is taken.
            Collider[] hits = Physics.OverlapSphere(pos, 2f);
            TeleportWorld portal = null;
            foreach (Collider hit in hits)
            {
                TeleportWorld found = hit.GetComponentInParent<TeleportWorld>();
                if (found != null)
                {
                    portal = found;
                    break;
                }
            }

            if (portal != null)
            {
                yield return Plugin.Instance.StartCoroutine(TakeSnapshotRoutine(portal.transform));
            }
        }

        #endregion

        #region Portal lookup

        /// <summary>
        /// Portal ZDOs with corpse gates and concealed portals removed unless asked for; with both
        /// flags true the raw list is returned as it is.
        /// </summary>
        public static List<ZDO> GetAllPortals(bool includeCorpseGates = false, bool includeConcealed = false)
        {
            List<ZDO> all = GetAllPortalsRaw();
            if (includeCorpseGates & includeConcealed) return all;

            List<ZDO> filtered = new List<ZDO>(all.Count);
            foreach (ZDO zdo in all)
            {
                if (!includeCorpseGates && CorpseRun.IsCorpseGate(zdo)) continue;
                if (!includeConcealed && ConcealedPortals.IsConcealed(zdo)) continue;
                filtered.Add(zdo);
            }
            return filtered;
        }

        /// <summary>
        /// Prefers the ZDO manager's portal list, keeping only valid entries.
        /// </summary>
        private static List<ZDO> GetAllPortalsRaw()
        {
            List<ZDO> portals = new List<ZDO>();
            if (ZDOMan.instance == null) return portals;

            List<ZDO> portalList = ZDOMan.instance.GetPortalList();
            if (portalList != null)
            {
                foreach (ZDO zdo in portalList)
                {
                    if (zdo != null && zdo.IsValid()) portals.Add(zdo);
                }
            }
            // Only when that list yields nothing does it scan by the three portal prefab names.
            if (portals.Count > 0) return portals;

            // Each iterative scan returns true when finished, so each loop completes in this
            // frame; the index is reset before each prefab because it tracks the position within
            // one scan.
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("portal_wood", portals, ref index)) { }
            index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("portal_stone", portals, ref index)) { }
            index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("portal_blackmarble", portals, ref index)) { }
            return portals;
        }

        /// <summary>
        /// Counts portals made by this player as the union of registry entries and loaded portal
        /// ZDOs with that creator; the ZDOID set makes a portal present in both count once.
        /// </summary>
        private static int CountPlayerPortals(long playerID)
        {
            // An ID of zero counts as owning none, so the cap never refuses it.
            if (playerID == 0L) return 0;

            HashSet<ZDOID> owned = new HashSet<ZDOID>();
            foreach (PortalRegistry.Entry entry in PortalRegistry.GetEntries())
            {
                if (entry.CreatorId == playerID) owned.Add(entry.Id);
            }
            foreach (ZDO zdo in GetAllPortals(false, false))
            {
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerID) owned.Add(zdo.m_uid);
            }
            return owned.Count;
        }

        #endregion

        #region Background snapshot

        /// <summary>
        /// Waits for the end of the frame so the render and pixel read happen after the scene has
        /// finished drawing.
        /// </summary>
        private static IEnumerator TakeSnapshotRoutine(Transform portalTransform)
        {
            yield return new WaitForEndOfFrame();
            TakeSnapshotCore(portalTransform);
        }

        /// <summary>
        /// Resets far-shot state and (re)starts the single background loop; dedicated servers have
        /// no rendering and return without starting it.
        /// </summary>
        public static void InitializeBackgroundSnapshot()
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;

            // A leftover anchor from a previous session (or a failed shot) must not be steering this one.
            SnapshotAnchor.Clear();
            _farShotsGivenUp = false;
            _farShotTimeouts = 0;

            if (_snapshotRoutine != null)
            {
                Plugin.Instance.StopCoroutine(_snapshotRoutine);
            }
            _snapshotRoutine = Plugin.Instance.StartCoroutine(BackgroundSnapshotRoutine());
        }

        /// <summary>
        /// Each lap shoots up to two loaded portals with no picture, then tries one far portal,
        /// then, when due, reshoots up to three loaded ones.
        /// </summary>
        private static IEnumerator BackgroundSnapshotRoutine()
        {
            // The first refresh can happen no earlier than 60 seconds after the loop starts; later
            // ones use the configured interval.
            float nextRefresh = Time.realtimeSinceStartup + 60f;

            while (true)
            {
                yield return new WaitForSeconds(BackfillScanSeconds);

                if (!Configuration.enablePortalCameraShot.Value) continue;
                // A lap with shots disabled or no scene, ZDO manager or local player skips
                // everything, including the refresh.
                if (ZNetScene.instance == null || ZDOMan.instance == null || Player.m_localPlayer == null) continue;

                yield return Plugin.Instance.StartCoroutine(SnapshotLoadedPortals(missingOnly: true, max: 2));

                // Far shots wait while the player teleports or a live preview is running, since
                // both move what the anchor controls.
                if (Configuration.remoteSnapshots.Value && !Player.m_localPlayer.IsTeleporting() && ZNet.instance != null && !LivePreview.Active)
                {
                    // A server holds every ZDO itself, so it picks a far portal from its own list;
                    // a client asks the registry and streams the world in instead.
                    if (ZNet.instance.IsServer())
                    {
                        ZDO remote = FindRemoteUnphotographedPortal();
                        if (remote != null)
                        {
                            yield return Plugin.Instance.StartCoroutine(SnapshotAnchoredPortal(remote));
                        }
                    }
                    else if (!_farShotsGivenUp)
                    {
                        yield return Plugin.Instance.StartCoroutine(ClientFarShotRoutine());
                    }
                }

                // An interval of zero or less turns refreshes off; after a refresh the next one is
                // due that many minutes later.
                int refreshMinutes = Configuration.snapshotRefreshIntervalMinutes.Value;
                if (refreshMinutes > 0 && Time.realtimeSinceStartup >= nextRefresh)
                {
                    nextRefresh = Time.realtimeSinceStartup + refreshMinutes * 60f;
                    yield return Plugin.Instance.StartCoroutine(SnapshotLoadedPortals(missingOnly: false, max: 3));
                }
            }
        }

        /// <summary>
        /// Shoots each collected portal in turn, one per end of frame, skipping any destroyed while
        /// waiting.
        /// </summary>
        private static IEnumerator SnapshotLoadedPortals(bool missingOnly, int max)
        {
            foreach (TeleportWorld portal in CollectLoadedPortals(missingOnly, max))
            {
                if (portal == null) continue;
                yield return TakeSnapshotRoutine(portal.transform);
            }
        }

        /// <summary>
        /// Lists valid portals that have no picture and no instance in the scene, and returns one
        /// by rotating cursor, or null when there are none or the scan throws.
        /// </summary>
        private static ZDO FindRemoteUnphotographedPortal()
        {
            try
            {
                List<ZDO> candidates = new List<ZDO>();
                foreach (ZDO zdo in GetAllPortals(false, false))
                {
                    if (zdo == null || !zdo.IsValid()) continue;

                    byte[] snapshot = zdo.GetByteArray("PortalSnapshot", null);
                    if (snapshot != null && snapshot.Length != 0) continue;
                    if (ZNetScene.instance.FindInstance(zdo) != null) continue;

                    candidates.Add(zdo);
                }

                if (candidates.Count == 0) return null;
                return candidates[_remoteCursor++ % candidates.Count];
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"EvnoBex: scanning for far portals to photograph failed (non-fatal). Reason: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Picks the next registry entry at least 250 metres from the player, makes sure its ZDO is
        /// present and unphotographed, then runs an anchored shot and tracks consecutive failures.
        /// </summary>
        private static IEnumerator ClientFarShotRoutine()
        {
            PortalRegistry.Entry pick = null;
            List<PortalRegistry.Entry> entries = PortalRegistry.GetEntries();
            if (entries.Count == 0 || Player.m_localPlayer == null || ZDOMan.instance == null) yield break;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            // At most one full pass over the registry, starting at the cursor; the cursor keeps
            // advancing, so the next call starts past the last entry looked at.
            for (int i = 0; i < entries.Count; i++)
            {
                PortalRegistry.Entry entry = entries[_registryCursor++ % entries.Count];
                if (Vector3.Distance(entry.Pos, playerPos) >= FarShotMinDistanceMeters)
                {
                    pick = entry;
                    break;
                }
            }

            if (pick == null)
            {
                Configuration.LogDebug("far pass: every portal in the index is within walking range - nothing for the anchor to do.");
                yield break;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(pick.Id);
            // A ZDO not yet held by this client is requested and polled every quarter second for
            // up to 6 seconds.
            if (zdo == null)
            {
                ZDOMan.instance.RequestZDO(pick.Id);
                float deadline = Time.realtimeSinceStartup + 6f;
                while (zdo == null && Time.realtimeSinceStartup < deadline)
                {
                    yield return new WaitForSeconds(0.25f);
                    if (ZDOMan.instance == null) yield break;
                    zdo = ZDOMan.instance.GetZDO(pick.Id);
                }
            }

            // A ZDO that never arrives ends the pass without counting toward the give-up limit;
            // only anchored shots count.
            if (zdo == null || !zdo.IsValid())
            {
                Configuration.LogDebug("far pass: portal '" + pick.Tag + "' never arrived from the server (stale index row?); moving on.");
                yield break;
            }

            byte[] snapshot = zdo.GetByteArray("PortalSnapshot", null);
            if (snapshot != null && snapshot.Length != 0)
            {
                Configuration.LogDebug("far pass: '" + pick.Tag + "' already photographed; moving on.");
                yield break;
            }

            yield return Plugin.Instance.StartCoroutine(SnapshotAnchoredPortal(zdo));

            // Three anchored shots in a row without the portal instance turn the far pass off
            // until the next network start.
            if (_lastAnchorReceivedWorld)
            {
                _farShotTimeouts = 0;
            }
            else if (++_farShotTimeouts >= 3)
            {
                _farShotsGivenUp = true;
                Plugin.Log.LogWarning("EvnoBex: three far-portal shoots in a row never received their world from the server. It is most likely running a EvnoBex older than 1.2.0, which does not know the sector subscription - far portals will fill in when players walk near them, exactly as before. No further attempts this session.");
            }
        }

        /// <summary>
        /// Moves the snapshot anchor and environment to the portal's position, waits until that
        /// area has streamed in and stopped changing, then shoots the portal if its instance
        /// exists.
        /// </summary>
        private static IEnumerator SnapshotAnchoredPortal(ZDO zdo)
        {
            Vector3 pos = zdo.GetPosition();
            // Only a client needs the sector subscription; a server already has the world data.
            bool viaServer = ZNet.instance != null && !ZNet.instance.IsServer();
            float started = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"EvnoBex: far pass: anchoring '{zdo.GetString(ZDOVars.s_tag, "")}' at ({pos.x:0},{pos.z:0}){(viaServer ? " via sector subscription" : " from local memory")}.");

            // A running live preview owns the anchor, so this shot is abandoned before anything is
            // touched.
            if (LivePreview.Active) yield break;

            // Cleared before anchoring so any early exit below reads as a shot that never received
            // its world.
            _lastAnchorReceivedWorld = false;
            SnapshotAnchor.Set(pos);
            AnchorEnvironment.Attach(pos);
            try
            {
                // Subscribes at once and renews every RenewSeconds while waiting so the
                // subscription does not lapse mid-wait.
                if (viaServer) SectorSubscription.Renew(pos);

                float nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;
                float budget = Configuration.AnchorTimeoutSafe;
                int settledStreak = 0;
                int lastZdoCount = -1;
                float deadline = Time.realtimeSinceStartup + budget;

                while (Time.realtimeSinceStartup < deadline)
                {
                    if (ZNetScene.instance == null || ZoneSystem.instance == null || Player.m_localPlayer == null) yield break;
                    if (LivePreview.Active) yield break;

                    // Zones and the anchored environment are nudged on every poll to keep them
                    // loading around the anchor.
                    SnapshotAnchor.PokeZones();
                    AnchorEnvironment.Tick();

                    if (viaServer && Time.realtimeSinceStartup >= nextRenew)
                    {
                        SectorSubscription.Renew(pos);
                        nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;
                    }

                    int zdoCount = CountAnchorSectorZdos(pos);
                    // A poll counts as settled only when the sector ZDO count is non-zero and
                    // unchanged since the last poll, the area is ready, no heightmap rebuild is
                    // queued within the settle radius and distant terrain is ready; the first poll
                    // can never be settled because the previous count starts at -1.
                    bool settled = zdoCount > 0
                        && zdoCount == lastZdoCount
                        && ZNetScene.instance.IsAreaReady(pos)
                        && !Heightmap.HaveQueuedRebuild(pos, Configuration.AnchorSettleRadiusSafe)
                        && SnapshotAnchor.DistantTerrainReady;
                    lastZdoCount = zdoCount;
                    // Any unsettled poll resets the streak, so six consecutive settled polls are
                    // needed.
                    settledStreak = settled ? settledStreak + 1 : 0;
                    if (settledStreak >= AnchorSettledPolls) break;

                    yield return new WaitForSeconds(0.25f);
                }

                bool isSettled = settledStreak >= AnchorSettledPolls;
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                TeleportWorld portal = view != null && view.IsValid() ? view.GetComponent<TeleportWorld>() : null;
                // Success for the give-up counter means only that the portal instance exists,
                // settled or not.
                _lastAnchorReceivedWorld = portal != null;

                // A portal that arrived but never settled is not shot, so no half-loaded picture
                // is stored.
                if (portal != null && isSettled)
                {
                    yield return TakeSnapshotRoutine(portal.transform);
                    Plugin.Log.LogInfo($"EvnoBex: far pass: photographed '{zdo.GetString(ZDOVars.s_tag, "")}' after {Time.realtimeSinceStartup - started:0.0}s.");
                }
                else if (portal != null)
                {
                    Plugin.Log.LogInfo($"EvnoBex: far portal at {pos} arrived but had not settled within {budget:0}s (still streaming or terrain still building); skipping the shot rather than storing a half-loaded picture.");
                }
                else
                {
                    Plugin.Log.LogInfo($"EvnoBex: far portal at {pos} did not stream in within {budget:0}s; will try it again next lap.");
                }
            }
            finally
            {
                // Cleanup also runs on every early exit; when the live preview holds the anchor,
                // the anchor, environment and subscription are left in place.
                if (!LivePreview.HoldsAnchor)
                {
                    AnchorEnvironment.Detach();
                    SnapshotAnchor.Clear();
                    if (viaServer) SectorSubscription.Release();
                }
            }
        }

        /// <summary>
        /// Number of ZDOs in the anchor's sector ring, used as the settling signal: a count that
        /// stops changing means streaming has caught up.
        /// </summary>
        private static int CountAnchorSectorZdos(Vector3 pos)
        {
            if (ZDOMan.instance == null) return 0;

            _anchorCountTemp.Clear();
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), SnapshotAnchor.Ring, 0, _anchorCountTemp);
            return _anchorCountTemp.Count;
        }

        /// <summary>
        /// Collects instantiated portals, concealed ones included but not corpse gates; in
        /// missing-only mode it keeps those with no picture and stops at max.
        /// </summary>
        private static List<TeleportWorld> CollectLoadedPortals(bool missingOnly, int max)
        {
            List<TeleportWorld> result = new List<TeleportWorld>();
            try
            {
                foreach (ZDO zdo in GetAllPortals(false, true))
                {
                    if (missingOnly && result.Count >= max) break;
                    if (zdo == null || !zdo.IsValid()) continue;

                    if (missingOnly)
                    {
                        byte[] snapshot = zdo.GetByteArray("PortalSnapshot", null);
                        if (snapshot != null && snapshot.Length != 0) continue;
                    }

                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view == null || !view.IsValid()) continue;

                    TeleportWorld portal = view.GetComponent<TeleportWorld>();
                    if (portal != null) result.Add(portal);
                }

                // A refresh takes the next `max` loaded portals after the ones it took last time.
                if (result.Count > max)
                {
                    int start = _refreshCursor % result.Count;
                    _refreshCursor = start + max;
                    result = result.Skip(start).Concat(result.Take(start)).Take(max).ToList();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"EvnoBex: scanning for portals to photograph failed (non-fatal). Reason: {ex}");
            }
            return result;
        }

        #endregion

        #region Snapshot camera

        /// <summary>
        /// Destroys the live feed's copied profile, if any, and forgets it even when the destroy
        /// throws.
        /// </summary>
        public static void ReleaseLiveProfile()
        {
            try
            {
                if (_liveProfile != null) UnityEngine.Object.Destroy(_liveProfile);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("EvnoBex: could not release the live feed's post-processing copy (non-fatal). Reason: " + ex.Message);
            }
            _liveProfile = null;
        }

        /// <summary>
        /// Gives a camera the game's post-processing, taken from the camera effects object first
        /// and the game camera second; with neither, the camera renders without effects.
        /// </summary>
        public static void AttachPostProcessing(GameObject camObj, Camera gameCam, bool liveFeed = false)
        {
            try
            {
                if (camObj == null) return;

                PostProcessingBehaviour source = null;
                if (CameraEffects.instance != null)
                {
                    source = CameraEffects.instance.GetComponent<PostProcessingBehaviour>();
                }
                if (source == null && gameCam != null)
                {
                    source = gameCam.GetComponent<PostProcessingBehaviour>();
                }
                if (source == null || source.profile == null)
                {
                    Configuration.LogDebug("No post-processing profile found to borrow; the portal camera shoots flat.");
                    return;
                }

                PostProcessingBehaviour behaviour = camObj.AddComponent<PostProcessingBehaviour>();
                // A snapshot camera uses the game's profile itself rather than a copy, so nothing
                // extra needs destroying for it.
                if (!liveFeed)
                {
                    behaviour.profile = source.profile;
                    return;
                }

                // The live feed gets its own copy with the temporal effects switched off.
                PostProcessingProfile profile = UnityEngine.Object.Instantiate(source.profile);
                profile.name = source.profile.name + " (EvnoBex live)";

                // Eye adaptation is zeroed and disabled, motion blur and dithering switched off,
                // and TAA replaced by FXAA; the other effects keep the game's settings.
                if (profile.eyeAdaptation.enabled)
                {
                    EyeAdaptationModel.Settings eyeSettings = profile.eyeAdaptation.settings;
                    eyeSettings.minLuminance = 0f;
                    eyeSettings.maxLuminance = 0f;
                    profile.eyeAdaptation.settings = eyeSettings;
                    profile.eyeAdaptation.enabled = false;
                }
                profile.motionBlur.enabled = false;

                AntialiasingModel.Settings aaSettings = profile.antialiasing.settings;
                if (aaSettings.method == AntialiasingModel.Method.Taa)
                {
                    aaSettings.method = AntialiasingModel.Method.Fxaa;
                    profile.antialiasing.settings = aaSettings;
                }
                profile.dithering.enabled = false;

                behaviour.profile = profile;
                // Remembered so ReleaseLiveProfile can destroy this copy later.
                _liveProfile = profile;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("EvnoBex: could not borrow the game's post-processing for the portal camera (non-fatal, the picture will just look flat). Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Encodes the frame at each ladder quality until one fits 450560 bytes (440 KB), returning
        /// null when the encoder gives nothing or even quality 55 is too large.
        /// </summary>
        private static byte[] EncodeWithinWireBudget(Texture2D tex, Vector3 pos)
        {
            byte[] jpg = null;
            foreach (int quality in SnapshotQualityLadder)
            {
                jpg = ImageConversion.EncodeToJPG(tex, quality);
                if (jpg == null || jpg.Length == 0) return null;

                if (jpg.Length <= SnapshotWireBudgetBytes)
                {
                    // Only a shot that had to drop below the first quality is logged.
                    if (quality != SnapshotQualityLadder[0])
                    {
                        Plugin.Log.LogInfo($"EvnoBex: the shot at ({pos.x:0},{pos.z:0}) needed quality {quality} to fit " +
                            $"inside the {SnapshotWireBudgetBytes / 1024}KB wire budget ({jpg.Length / 1024}KB).");
                    }
                    return jpg;
                }
            }

            Plugin.Log.LogWarning($"EvnoBex: the shot at ({pos.x:0},{pos.z:0}) is still {jpg.Length / 1024}KB at the " +
                $"lowest quality this will try, over the {SnapshotWireBudgetBytes / 1024}KB a ZDO can be " +
                "sent in - discarding it rather than storing a picture that cannot cross the wire. The portal keeps the picture it had and a later pass will try again.");
            return null;
        }

        /// <summary>
        /// Renders one picture from a hidden camera in front of the portal and writes it into the
        /// portal's ZDO; any failure leaves the ZDO unchanged and every temporary object is
        /// destroyed in the finally block.
        /// </summary>
        private static void TakeSnapshotCore(Transform portalTransform)
        {
            if (portalTransform == null) return;

            GameObject camObj = null;
            RenderTexture renderTexture = null;
            Texture2D texture = null;
            EvnoBexRuneVFX runes = null;
            try
            {
                camObj = new GameObject("PortalSnapshotCam");
                Camera cam = camObj.AddComponent<Camera>();
                Camera gameCam = Camera.main;
                // Copies the game camera's settings so the shot matches the player's view, then
                // disables it so it draws only on the explicit Render call.
                if (gameCam != null) cam.CopyFrom(gameCam);
                cam.enabled = false;

                camObj.transform.position = portalTransform.position + portalTransform.forward * CameraForwardOffset + Vector3.up * CameraHeight;
                camObj.transform.rotation = portalTransform.rotation * Quaternion.Euler(CameraPitch, 0f, 0f);
                cam.fieldOfView = CameraFieldOfView;
                cam.nearClipPlane = 0.15f;
                // Without a game camera to copy, the far clip plane is set to 300 metres.
                if (gameCam == null) cam.farClipPlane = 300f;

                AttachPostProcessing(camObj, gameCam, false);

                int width, height;
                Configuration.GetCameraResolution(out width, out height);
                // Resolution comes from the configuration; the 24-bit depth buffer lets the scene
                // draw with correct occlusion.
                renderTexture = new RenderTexture(width, height, 24);
                cam.targetTexture = renderTexture;
                cam.ResetAspect();

                // The portal's own rune effect is hidden for the shot.
                runes = portalTransform.GetComponent<EvnoBexRuneVFX>();
                // Hidden only around the render, and restored in the finally block if anything
                // throws before it is turned back on.
                if (runes != null) runes.SetVisible(false);

                // Binds the camera to the anchor environment before rendering.
                AnchorEnvironment.Bind(cam);
                cam.Render();

                if (runes != null)
                {
                    runes.SetVisible(true);
                    runes = null;
                }

                // ReadPixels copies from the active render texture, so it is made active first and
                // cleared once the texture is filled.
                RenderTexture.active = renderTexture;
                texture = new Texture2D(width, height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                texture.Apply();
                cam.targetTexture = null;
                RenderTexture.active = null;

                byte[] jpg = EncodeWithinWireBudget(texture, portalTransform.position);
                // A picture too large for the budget is dropped, and the portal keeps whatever
                // picture it already had.
                if (jpg == null) return;

                ZNetView view = portalTransform.GetComponent<ZNetView>();
                if (view && view.IsValid())
                {
                    // Takes ownership before setting the byte array when this peer does not
                    // already own the portal's ZDO.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    view.GetZDO().Set("PortalSnapshot", jpg);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"EvnoBex: Portal snapshot capture failed (non-fatal, portal placement unaffected). Reason: {ex}");
            }
            finally
            {
                if (runes != null) runes.SetVisible(true);
                // Resets the active render target and destroys the render texture, camera object
                // and texture whether or not the shot succeeded.
                RenderTexture.active = null;
                if (renderTexture != null) UnityEngine.Object.Destroy(renderTexture);
                if (camObj != null) UnityEngine.Object.Destroy(camObj);
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
        }

        #endregion
    }
}
