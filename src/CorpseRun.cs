/*
 * Runs a per-player corpse run: after a death, the server raises a linked pair of portal ZDOs, one
 * near the player's bed or the start location and one near their grave. The client records the
 * tombstone it set up for the local player and, in the death postfix, sends it with the profile's
 * custom spawn point through a routed RPC. The server also sweeps tombstone ZDOs by prefab hash,
 * so unreported graves still get a gate. Reports and sweep hits wait in Pending for a settle
 * delay, then RaiseGate mints and links both ends, stores them in Active and queues a delayed
 * toast. A server coroutine calls Tick every frame, and periodic maintenance re-mints, relinks,
 * repins, expires and reaps gates. OnZNetStart must run to register the RPC and start the loop,
 * and Reset clears all the shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    [HarmonyPatch]
    public static class CorpseRun
    {
        /// <summary>
        /// Registered in OnZNetStart and invoked by Player_OnDeath_Postfix; both sides must use
        /// this exact name or death reports are never received.
        /// </summary>
        private const string DeathRpc = "EvnoBex_Death";

        /// <summary>
        /// Cap on end re-mints per gate in EnsureBothEnds. Failed mint attempts count too; once
        /// reached, missing ends are left missing.
        /// </summary>
        private const int MaxRemints = 6;

        /// <summary>
        /// Number of retries RetryOrGiveUp allows. With the linear backoff below, the waits are 2,
        /// 4, 6, 8 and 10 seconds, about 30 seconds after the first failed attempt.
        /// </summary>
        private const int MaxRaiseRetries = 5;

        /// <summary>
        /// Base of the linear backoff: retry n waits RetrySeconds * n.
        /// </summary>
        private const float RetrySeconds = 2.0f;

        /// <summary>
        /// Used twice: as the delay after the game objects exist before the first Tick, and as the
        /// wait a new pending gate sits out before RaiseGate is tried.
        /// </summary>
        private const float SettleSeconds = 3.0f;

        /// <summary>
        /// Maintenance runs once the summed frame times reach this value. The actual summed window,
        /// not this constant, is what MaintainGates receives.
        /// </summary>
        private const float MaintenanceIntervalSeconds = 2.0f;

        /// <summary>
        /// Passed to the sweeper's Advance each frame, which keeps the tombstone sweep's per-frame
        /// work bounded.
        /// </summary>
        private const int SweepSectorsPerFrame = 20;

        /// <summary>
        /// Measured with Time.time from when the toast is queued.
        /// </summary>
        private const float ToastDelaySeconds = 12.0f;

        /// <summary>
        /// Radius around a spawn point in which BedStandsAt looks for a bed ZDO.
        /// </summary>
        private const float SpawnMatchMeters = 5.0f;

        /// <summary>
        /// RepinHealth writes this health onto both ends. Any value at or above it is left alone,
        /// so a pinned end is not written again every pass.
        /// </summary>
        private const float IndestructibleHealth = 1e9f;

        /// <summary>
        /// Prefixed to the player id to form the tag handed to PortalMint.Create for both ends of a
        /// gate.
        /// </summary>
        private const string PortalTag = "\u200Bcr:";

        /// <summary>
        /// Prefix of the two kind strings, "corpse:origin" and "corpse:dest". IsCorpseGate and
        /// IsOrigin compare against these full strings.
        /// </summary>
        private const string PortalKind = "corpse:";

        /// <summary>
        /// ZDO string key read by IsCorpseGate, IsOrigin and the reaper's log line.
        /// </summary>
        private const string KindKey = "EvnoBex_kind";

        /// <summary>
        /// Player id to raised gate. There is at most one gate per player, because RaiseGate tears
        /// down and replaces any earlier one.
        /// </summary>
        private static readonly Dictionary<long, Gate> Active = new Dictionary<long, Gate>();

        /// <summary>
        /// Player id to a gate waiting on its settle timer or a retry backoff. A new report for the
        /// same player overwrites the entry, including its retry count.
        /// </summary>
        private static readonly Dictionary<long, PendingGate> Pending = new Dictionary<long, PendingGate>();

        /// <summary>
        /// Tombstone already handled per player, so the sweep does not queue the same grave again.
        /// It is set on an RPC report, on a sweep queue, and when a grave is skipped as too old.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> LastSeenTombstone = new Dictionary<long, ZDOID>();

        /// <summary>
        /// Per owner, the tombstone with the latest time of death the sweep has seen. On equal
        /// times the one seen later wins.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> NewestTombstone = new Dictionary<long, ZDOID>();

        /// <summary>
        /// Tombstones found with a zero time of death. It only keeps the "no time yet" debug
        /// message to one per tombstone.
        /// </summary>
        private static readonly HashSet<ZDOID> UntimedTombstones = new HashSet<ZDOID>();

        /// <summary>
        /// At most one queued toast per player, because QueueToast drops older ones first.
        /// </summary>
        private static readonly List<PendingToast> Toasts = new List<PendingToast>();

        /// <summary>
        /// Filled once by DiscoverTombstonePrefabs. A non-empty list means discovery is done.
        /// </summary>
        private static readonly List<int> TombstoneHashes = new List<int>();

        /// <summary>
        /// If no bed prefab was found, this stays empty and BedStandsAt accepts any point.
        /// </summary>
        private static readonly HashSet<int> BedHashes = new HashSet<int>();

        /// <summary>
        /// Reused every frame to collect the ZDOs the sweeper yields, avoiding a new list per
        /// frame.
        /// </summary>
        private static readonly List<ZDO> SweepBuffer = new List<ZDO>();

        /// <summary>
        /// Null until at least one tombstone prefab is known; SweepTombstones does nothing until
        /// then.
        /// </summary>
        private static ZdoQuery.PrefabSetSweeper _sweeper;

        /// <summary>
        /// Summed frame time since the last maintenance pass.
        /// </summary>
        private static float _maintenanceTimer;

        /// <summary>
        /// Summed maintenance windows since the last reap while no gates are active.
        /// </summary>
        private static float _reapTimer;

        /// <summary>
        /// With no active gates, ReapUnknownGates runs only after this much maintenance time. With
        /// any gate active, it runs on every maintenance pass.
        /// </summary>
        private const float IdleReapIntervalSeconds = 30.0f;

        /// <summary>
        /// Lets TearDownAll run once on the switch from enabled to disabled, instead of on every
        /// disabled tick.
        /// </summary>
        private static bool _wasEnabled;

        /// <summary>
        /// Ensures one reap on the first tick, whether or not the feature is enabled.
        /// </summary>
        private static bool _reapedAtStart;

        /// <summary>
        /// Kept so a restart or Reset can stop the running loop, rather than leave two loops
        /// ticking the same state.
        /// </summary>
        private static Coroutine _routine;

        /// <summary>
        /// Client side: the local player's newest tombstone from TombStone_Setup_Postfix. It is
        /// reset to None once the death has been reported.
        /// </summary>
        private static ZDOID _lastTombstone = ZDOID.None;

        /// <summary>
        /// Every peer with a routed RPC instance registers the handler, which itself returns early
        /// unless it runs on the server. Only the server then starts the loop, stopping any earlier
        /// one first.
        /// </summary>
        public static void OnZNetStart()
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<ZDOID, bool, Vector3>(DeathRpc, RPC_Death);
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (_routine != null)
            {
                Plugin.Instance.StopCoroutine(_routine);
            }
            _routine = Plugin.Instance.StartCoroutine(ServerRoutine());
        }

        /// <summary>
        /// Stops the loop and empties every collection and flag so a later session starts from
        /// nothing. It also resets PortalMint and PortalGuard. The stop is skipped when
        /// Plugin.Instance is gone.
        /// </summary>
        public static void Reset()
        {
            if (_routine != null && Plugin.Instance != null)
            {
                Plugin.Instance.StopCoroutine(_routine);
            }
            _routine = null;
            Active.Clear();
            Pending.Clear();
            Toasts.Clear();
            LastSeenTombstone.Clear();
            NewestTombstone.Clear();
            UntimedTombstones.Clear();
            TombstoneHashes.Clear();
            BedHashes.Clear();
            _sweeper = null;
            _maintenanceTimer = 0.0f;
            _reapTimer = 0.0f;
            _wasEnabled = false;
            _reapedAtStart = false;
            _lastTombstone = ZDOID.None;
            PortalMint.Reset();
            PortalGuard.ResetLocks();
        }

        /// <summary>
        /// Waits frame by frame until ZDOMan, Game and ZNetScene all exist, then waits
        /// SettleSeconds. After that it ticks once per frame with Time.deltaTime. It never ends on
        /// its own; StopCoroutine ends it.
        /// </summary>
        private static IEnumerator ServerRoutine()
        {
            while (ZDOMan.instance == null || Game.instance == null || ZNetScene.instance == null)
            {
                yield return null;
            }
            yield return new WaitForSeconds(SettleSeconds);
            while (true)
            {
                Tick(Time.deltaTime);
                yield return null;
            }
        }

        /// <summary>
        /// One server pass. It reaps once, checks the enable switch, discovers prefabs, sweeps,
        /// advances pending gates and delivers toasts, and runs maintenance when enough time has
        /// built up. Exceptions are caught here because an exception escaping a Unity coroutine
        /// would end the loop for good.
        /// </summary>
        private static void Tick(float dt)
        {
            try
            {
                if (ZDOMan.instance == null)
                {
                    return;
                }
                // Active is empty at this point, so this first reap removes every corpse-kind
                // portal left in the world from an earlier server run.
                if (!_reapedAtStart)
                {
                    _reapedAtStart = true;
                    ReapUnknownGates();
                }
                // While disabled, nothing else runs. Gates are torn down only on the first
                // disabled tick after an enabled one.
                if (!Configuration.enableCorpseRun.Value)
                {
                    if (_wasEnabled)
                    {
                        TearDownAll("the corpse run was switched off");
                    }
                    _wasEnabled = false;
                    return;
                }
                _wasEnabled = true;
                DiscoverTombstonePrefabs();
                SweepTombstones();
                AdvancePending(dt);
                DeliverToasts();
                _maintenanceTimer += dt;
                if (_maintenanceTimer >= MaintenanceIntervalSeconds)
                {
                    // Example: frames of 0.7 s sum to 0.7, 1.4, then 2.1. The third frame passes a
                    // 2.1 s window, so gate ages follow real elapsed time rather than the 2.0 s
                    // interval.
                    float window = _maintenanceTimer;
                    _maintenanceTimer = 0.0f;
                    MaintainGates(window);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the corpse-run pass failed this tick (non-fatal, it runs again next frame). Reason: {e}");
            }
        }

        /// <summary>
        /// Server handler for a client's death report. It maps the sending peer to a player id
        /// through ServerPeers. On a listen server, it falls back to the host's own profile when
        /// the report comes from its own session. An unmatched report is dropped, and the sweep
        /// later queues the grave without spawn data. A matched report overwrites any pending entry
        /// and marks the tombstone as seen, so the sweep will not queue it a second time. Ownership
        /// of the tombstone is checked later, in RaiseGate.
        /// </summary>
        private static void RPC_Death(long sender, ZDOID tombstone, bool hasSpawn, Vector3 spawn)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                if (!Configuration.enableCorpseRun.Value)
                {
                    return;
                }
                long playerId = 0;
                foreach (ConnectedCharacter peer in ServerPeers.All())
                {
                    if (peer.PeerId == sender)
                    {
                        playerId = peer.PlayerId;
                        break;
                    }
                }
                if (playerId == 0 && !ZNet.instance.IsDedicated() && sender == ZDOMan.GetSessionID() && Game.instance != null)
                {
                    PlayerProfile local = Game.instance.GetPlayerProfile();
                    if (local != null)
                    {
                        playerId = local.GetPlayerID();
                    }
                }
                if (playerId == 0)
                {
                    Configuration.LogDebug($"Corpse run: a death report from peer {sender} could not be matched to a player yet - the sweep will catch the tombstone.");
                    return;
                }
                LastSeenTombstone[playerId] = tombstone;
                Pending[playerId] = new PendingGate { Tombstone = tombstone, Remaining = SettleSeconds, HasSpawn = hasSpawn, Spawn = spawn };
                Configuration.LogDebug($"Corpse run: death reported by player {playerId}, tombstone {tombstone}, spawn {(hasSpawn ? spawn.ToString() : "world spawn")}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(RPC_Death)} failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Runs each tick until at least one tombstone prefab is found. It scans every prefab
        /// registered in ZNetScene and records the stable name hash of those with a TombStone or
        /// Bed component. These are the values compared against ZDO.GetPrefab elsewhere. BedHashes
        /// is a set, so repeated scans add no duplicates.
        /// </summary>
        private static void DiscoverTombstonePrefabs()
        {
            if (TombstoneHashes.Count > 0 || ZNetScene.instance == null)
            {
                return;
            }
            foreach (GameObject asset in ZNetScene.instance.m_prefabs)
            {
                if (asset == null)
                {
                    continue;
                }
                if (asset.GetComponent<TombStone>() != null)
                {
                    TombstoneHashes.Add(asset.name.GetStableHashCode());
                }
                if (asset.GetComponent<Bed>() != null)
                {
                    BedHashes.Add(asset.name.GetStableHashCode());
                }
            }
            if (TombstoneHashes.Count > 0)
            {
                _sweeper = new ZdoQuery.PrefabSetSweeper(TombstoneHashes);
            }
            Plugin.Log.LogInfo($"EvnoBex: corpse run watching {TombstoneHashes.Count} tombstone prefab(s) and {BedHashes.Count} bed prefab(s).");
        }

        /// <summary>
        /// Returns true when any ZDO within SpawnMatchMeters of the point has a bed prefab hash. It
        /// also returns true when no bed prefabs are known, since nothing can then be checked.
        /// </summary>
        private static bool BedStandsAt(Vector3 spawn)
        {
            if (BedHashes.Count == 0)
            {
                return true;
            }
            foreach (ZDO candidate in ZdoQuery.FindNear(spawn, SpawnMatchMeters, null))
            {
                if (BedHashes.Contains(candidate.GetPrefab()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in two phases. First, it advances the sweeper and keeps the newest tombstone per
        /// owner. Then, for each connected player, it queues a pending gate for a grave not yet
        /// seen or pending. It skips graves with no time of death yet, graves already behind the
        /// active gate, and graves older than the configured limit. Sweep entries carry no spawn
        /// point, so TryResolveOrigin falls back to the spawn hint or the start location.
        /// </summary>
        private static void SweepTombstones()
        {
            if (_sweeper == null)
            {
                return;
            }
            SweepBuffer.Clear();
            _sweeper.Advance(SweepSectorsPerFrame, SweepBuffer);
            foreach (ZDO zdo in SweepBuffer)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
                // Tombstones with no owner cannot be tied to a player.
                if (owner == 0)
                {
                    continue;
                }
                long timeOfDeath = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
                if (!NewestTombstone.TryGetValue(owner, out ZDOID newest))
                {
                    NewestTombstone[owner] = zdo.m_uid;
                }
                else if (newest != zdo.m_uid)
                {
                    ZDO newestZdo = ZDOMan.instance.GetZDO(newest);
                    long newestTime = newestZdo != null && newestZdo.IsValid() ? newestZdo.GetLong(ZDOVars.s_timeOfDeath, 0L) : -1L;
                    // A stored newest tombstone that is no longer valid is always replaced,
                    // whatever this one's time of death.
                    if (newestZdo == null || !newestZdo.IsValid() || timeOfDeath >= newestTime)
                    {
                        NewestTombstone[owner] = zdo.m_uid;
                    }
                }
            }
            foreach (ConnectedCharacter peer in ServerPeers.All())
            {
                long playerId = peer.PlayerId;
                if (playerId == 0 || !NewestTombstone.TryGetValue(playerId, out ZDOID tombstone) || tombstone == ZDOID.None)
                {
                    continue;
                }
                if (LastSeenTombstone.TryGetValue(playerId, out ZDOID reported) && reported == tombstone)
                {
                    continue;
                }
                if (Pending.ContainsKey(playerId))
                {
                    continue;
                }
                ZDO tombZdo = ZDOMan.instance.GetZDO(tombstone);
                if (tombZdo == null || !tombZdo.IsValid())
                {
                    continue;
                }
                long timeOfDeath = tombZdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
                // Zero means the time of death has not been written yet. The grave is looked at
                // again on a later pass rather than judged now.
                if (timeOfDeath == 0L)
                {
                    if (UntimedTombstones.Add(tombstone))
                    {
                        Configuration.LogDebug($"Corpse run: tombstone {tombstone} for player {playerId} has no time of death yet - looking again next pass.");
                    }
                    continue;
                }
                UntimedTombstones.Remove(tombstone);
                if (Active.TryGetValue(playerId, out Gate existing) && existing.Tombstone == tombstone)
                {
                    continue;
                }
                // An active gate whose tombstone is at least as new as this one wins, so an older
                // grave never replaces a newer gate.
                if (Active.TryGetValue(playerId, out existing))
                {
                    ZDO oldZdo = ZDOMan.instance.GetZDO(existing.Tombstone);
                    if (oldZdo != null && oldZdo.IsValid() && oldZdo.GetLong(ZDOVars.s_timeOfDeath, 0L) >= timeOfDeath)
                    {
                        continue;
                    }
                }
                float maxAgeMinutes = Configuration.corpseRunMaxGraveAgeMinutes.Value;
                // Both sides are DateTime ticks of 100 ns. With a limit of 30 minutes, the
                // threshold is 18,000,000,000 ticks, so a grave 45 game-minutes old is skipped. A
                // limit of zero or less turns the age check off.
                long deathAgeTicks = ZNet.instance.GetTime().Ticks - timeOfDeath;
                if (maxAgeMinutes > 0.0f && deathAgeTicks > TimeSpan.FromMinutes(maxAgeMinutes).Ticks)
                {
                    LastSeenTombstone[playerId] = tombstone;
                    Configuration.LogDebug($"Corpse run: the sweep found tombstone {tombstone} for player {playerId}, but it is {TimeSpan.FromTicks(deathAgeTicks).TotalMinutes:0} game-minutes old - no gate.");
                    continue;
                }
                LastSeenTombstone[playerId] = tombstone;
                Pending[playerId] = new PendingGate { Tombstone = tombstone, Remaining = SettleSeconds, HasSpawn = false, Spawn = Vector3.zero };
                Configuration.LogDebug($"Corpse run: the sweep found an unreported tombstone {tombstone} for player {playerId}.");
            }
        }

        /// <summary>
        /// Counts down every pending gate by dt, then raises the ones that reach zero or below.
        /// </summary>
        private static void AdvancePending(float dt)
        {
            if (Pending.Count == 0)
            {
                return;
            }
            List<long> due = null;
            // Keys are copied because the loop writes back into the dictionary, which would break
            // an enumeration of the live key collection.
            foreach (long id in new List<long>(Pending.Keys))
            {
                PendingGate pending = Pending[id];
                pending.Remaining -= dt;
                // PendingGate is a struct, so the decremented copy must be stored back or the
                // countdown never moves.
                Pending[id] = pending;
                if (pending.Remaining <= 0.0f)
                {
                    (due ?? (due = new List<long>())).Add(id);
                }
            }
            if (due == null)
            {
                return;
            }
            foreach (long id in due)
            {
                PendingGate pending = Pending[id];
                // Removed before RaiseGate so RetryOrGiveUp can put the entry back with a new
                // timer.
                Pending.Remove(id);
                RaiseGate(id, pending);
            }
        }

        /// <summary>
        /// Puts the entry back into Pending with Remaining set to RetrySeconds times the retry
        /// count, and returns true. After MaxRaiseRetries it logs a warning and returns false,
        /// leaving the player with no pending entry.
        /// </summary>
        private static bool RetryOrGiveUp(long playerId, PendingGate pending, string why)
        {
            if (pending.Retries < MaxRaiseRetries)
            {
                pending.Retries++;
                pending.Remaining = RetrySeconds * pending.Retries;
                Pending[playerId] = pending;
                Configuration.LogDebug($"Corpse run: {why} - retrying player {playerId}'s gate in {pending.Remaining:0}s (attempt {pending.Retries} of {MaxRaiseRetries}).");
                return true;
            }
            Plugin.Log.LogWarning($"EvnoBex: gave up raising player {playerId}'s corpse gate after {MaxRaiseRetries} attempts - {why}. The grave is still standing; the sweep will try again if it is still within CorpseRunMaxGraveAgeMinutes.");
            return false;
        }

        /// <summary>
        /// Builds one gate from a due pending entry. It checks that the tombstone exists, belongs
        /// to this player, and that a portal prefab is available. It then removes any earlier gate,
        /// resolves the respawn-side anchor, finds placements for both ends, and mints, links and
        /// records the pair. A tombstone owned by someone else is dropped without a retry.
        /// </summary>
        private static void RaiseGate(long playerId, PendingGate pending)
        {
            PortalPlacement.Placement grave;
            ZDO tomb = ZDOMan.instance.GetZDO(pending.Tombstone);
            if (tomb == null || !tomb.IsValid())
            {
                RetryOrGiveUp(playerId, pending, $"tombstone {pending.Tombstone} is not on the server yet");
                return;
            }
            if (tomb.GetLong(ZDOVars.s_owner, 0L) != playerId)
            {
                Plugin.Log.LogWarning($"EvnoBex: refused a corpse gate for player {playerId} - tombstone {pending.Tombstone} belongs to somebody else.");
                return;
            }
            if (PortalMint.ResolvePortalPrefabHash() == 0)
            {
                RetryOrGiveUp(playerId, pending, "no portal prefab hash is available yet");
                return;
            }
            if (Active.TryGetValue(playerId, out Gate superseded))
            {
                TearDown(superseded);
                Active.Remove(playerId);
            }
            float clearance = Configuration.corpseRunClearanceMeters.Value;
            float minRoom = Configuration.corpseRunMinRoomMeters.Value;
            float searchRadius = Configuration.corpseRunSearchRadiusMeters.Value;
            float bedOffset = Configuration.corpseRunBedOffsetMeters.Value;
            float graveOffset = Configuration.corpseRunGraveOffsetMeters.Value;
            if (!TryResolveOrigin(playerId, pending, out Vector3 anchor, out bool atBed))
            {
                RetryOrGiveUp(playerId, pending, "there is no usable respawn point for this player yet (no bed reported, no hint, and the start temple is not registered)");
                return;
            }
            Vector3 graveAnchor = tomb.GetPosition();
            PortalPlacement.Placement portal;
            try
            {
                // The bed side is placed first. Its position is then passed to the grave-side
                // search, so the second end is placed relative to the first.
                portal = PortalPlacement.Find(anchor, bedOffset, searchRadius, clearance, default(ZDOID), null, minRoom);
                grave = PortalPlacement.Find(graveAnchor, graveOffset, searchRadius, clearance, pending.Tombstone, new Vector3[] { portal.Position }, minRoom);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the corpse-gate placement scan faulted for player {playerId}, falling back to fixed offsets. Reason: {e}");
                portal = PortalPlacement.FixedOffset(anchor, bedOffset);
                grave = PortalPlacement.FixedOffset(graveAnchor, graveOffset);
            }
            LogPlacement(playerId, "origin", anchor, portal);
            LogPlacement(playerId, "grave", graveAnchor, grave);
            string tag = PortalTag + playerId;
            // The origin end is minted first. If the grave end then fails, the origin is destroyed
            // so no half gate is left in the world.
            ZDO originZdo = PortalMint.Create(portal.Position, portal.Rotation, tag, PortalKind + "origin", playerId, true, true);
            if (originZdo == null)
            {
                RetryOrGiveUp(playerId, pending, "the bed-side gate could not be minted");
                return;
            }
            ZDO graveZdo = PortalMint.Create(grave.Position, grave.Rotation, tag, PortalKind + "dest", playerId, true, true);
            if (graveZdo == null)
            {
                PortalMint.Destroy(originZdo);
                RetryOrGiveUp(playerId, pending, "the grave-side gate could not be minted, so the bed side came down again");
                return;
            }
            // Besides the two-way portal connection, the origin stores the grave position and yaw.
            // TravelToGrave reads these on the client to teleport without the grave end's ZDO.
            ServerPeers.ClaimAndWrite(originZdo, z =>
            {
                z.Set("EvnoBex_dest", grave.Position);
                z.Set("EvnoBex_destrot", grave.Rotation.eulerAngles.y);
                z.SetConnection(ZDOExtraData.ConnectionType.Portal, graveZdo.m_uid);
            });
            ServerPeers.ClaimAndWrite(graveZdo, z => z.SetConnection(ZDOExtraData.ConnectionType.Portal, originZdo.m_uid));
            // Positions and rotations are kept in the Gate so EnsureBothEnds can re-mint a lost
            // end at the same spot. Age and re-mint count start at zero.
            Active[playerId] = new Gate(originZdo.m_uid, graveZdo.m_uid, pending.Tombstone, 0.0f, portal.Position, portal.Rotation,
                grave.Position, grave.Rotation, tag, 0);
            Plugin.Log.LogInfo($"EvnoBex: corpse gate raised for player {playerId} - {(atBed ? "bed" : "world spawn")} side at {Fmt(portal.Position)}, grave side at {Fmt(grave.Position)}, {Vector3.Distance(portal.Position, grave.Position):0}m apart.");
            string where = atBed ? "near your bed" : "at the world spawn";
            string graveNote = grave.ReanchoredFromInterior ? " It comes out at the dungeon entrance." : "";
            QueueToast(playerId, $"A corpse gate has opened {where}.{graveNote}");
        }

        /// <summary>
        /// Drops any toast already queued for this player, iterating backwards so RemoveAt keeps
        /// indices valid. It then queues this one to show no sooner than ToastDelaySeconds from
        /// now.
        /// </summary>
        private static void QueueToast(long playerId, string message)
        {
            for (int i = Toasts.Count - 1; i >= 0; i--)
            {
                if (Toasts[i].PlayerId == playerId)
                {
                    Toasts.RemoveAt(i);
                }
            }
            Toasts.Add(new PendingToast { PlayerId = playerId, Message = message, NotBefore = Time.time + ToastDelaySeconds });
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt is safe. A toast is dropped once its player has no
        /// active gate. It is held while it is too early, the player is not connected, or the
        /// player's character ZDO is missing or marked dead. This way the message arrives after
        /// respawn, and is removed only once sent.
        /// </summary>
        private static void DeliverToasts()
        {
            if (Toasts.Count == 0)
            {
                return;
            }
            for (int i = Toasts.Count - 1; i >= 0; i--)
            {
                PendingToast toast = Toasts[i];
                if (!Active.ContainsKey(toast.PlayerId))
                {
                    Toasts.RemoveAt(i);
                    continue;
                }
                if (Time.time < toast.NotBefore)
                {
                    continue;
                }
                if (!ServerPeers.TryFind(toast.PlayerId, out ConnectedCharacter character))
                {
                    continue;
                }
                if (character.Zdo == null || character.Zdo.GetBool(ZDOVars.s_dead, false))
                {
                    continue;
                }
                ServerPeers.Toast(character, toast.Message, false);
                Toasts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Tries three anchors in order: the spawn point from the death report, the spawn hint on
        /// the player's character ZDO, and the start location's icon position. The first two count
        /// as at-bed only if BedStandsAt finds a bed there. Vector3.zero counts as absent
        /// throughout. It returns false when none applies, and the caller then retries.
        /// </summary>
        private static bool TryResolveOrigin(long playerId, PendingGate pending, out Vector3 anchor, out bool atBed)
        {
            atBed = false;
            anchor = Vector3.zero;
            if (pending.HasSpawn && BedStandsAt(pending.Spawn))
            {
                atBed = true;
                anchor = pending.Spawn;
                return true;
            }
            if (ServerPeers.TryFind(playerId, out ConnectedCharacter character) && character.Zdo != null
                && character.Zdo.GetBool("EvnoBex_spawnset", false))
            {
                Vector3 hint = character.Zdo.GetVec3("EvnoBex_spawn", Vector3.zero);
                if (hint != Vector3.zero && BedStandsAt(hint))
                {
                    atBed = true;
                    anchor = hint;
                    return true;
                }
            }
            if (ZoneSystem.instance != null && Game.instance != null
                && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 icon)
                && icon != Vector3.zero)
            {
                anchor = icon;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A placement that is not IsGood is logged as a warning with advice on the two radius
        /// settings. A good one is logged as info.
        /// </summary>
        private static void LogPlacement(long playerId, string end, Vector3 anchor, PortalPlacement.Placement placement)
        {
            string detail = $"EvnoBex: corpse-run {end} gate for player {playerId} near {Fmt(anchor)}: {placement.Describe()}";
            if (placement.IsGood)
            {
                Plugin.Log.LogInfo(detail);
            }
            else
            {
                Plugin.Log.LogWarning($"{detail} - nowhere in the widened search radius offered even CorpseRunMinRoomMeters of room; consider raising CorpseRunSearchRadiusMeters or lowering CorpseRunMinRoomMeters.");
            }
        }

        /// <summary>
        /// One decimal per axis keeps log lines short.
        /// </summary>
        private static string Fmt(Vector3 v)
        {
            return $"{v.x:F1},{v.y:F1},{v.z:F1}";
        }

        /// <summary>
        /// Receives the summed window as dt. It reaps strays, then ages every gate by dt and closes
        /// gates whose grave ZDO is gone or whose age reaches the TTL. Surviving gates go through
        /// EnsureBothEnds. For example, a TTL of 20 minutes gives 1200 s, so with 2 s windows a
        /// gate closes around its six-hundredth pass. A TTL of zero or less turns expiry off.
        /// </summary>
        private static void MaintainGates(float dt)
        {
            _reapTimer += dt;
            if (Active.Count > 0 || _reapTimer >= IdleReapIntervalSeconds)
            {
                _reapTimer = 0.0f;
                ReapUnknownGates();
            }
            if (Active.Count == 0)
            {
                return;
            }
            float ttlSeconds = Configuration.corpseRunGateTtlMinutes.Value * 60.0f;
            List<long> expired = null;
            // Keys are copied because surviving gates are written back into Active inside the
            // loop. Expired ones are removed only after the loop.
            foreach (long playerId in new List<long>(Active.Keys))
            {
                Gate gate = Active[playerId];
                float age = gate.Age + dt;
                ZDO tomb = ZDOMan.instance.GetZDO(gate.Tombstone);
                bool graveGone = tomb == null || !tomb.IsValid();
                bool timedOut = ttlSeconds > 0.0f && age >= ttlSeconds;
                if (graveGone || timedOut)
                {
                    TearDown(gate);
                    (expired ?? (expired = new List<long>())).Add(playerId);
                    Plugin.Log.LogInfo($"EvnoBex: corpse gate for player {playerId} closed - {(graveGone ? "the grave is gone" : "it timed out")}.");
                    if (ServerPeers.TryFind(playerId, out ConnectedCharacter character))
                    {
                        ServerPeers.Toast(character, graveGone ? "Your grave has been recovered - the corpse gate has closed." : "The corpse gate has closed.", false);
                    }
                    continue;
                }
                Active[playerId] = EnsureBothEnds(playerId, gate.With(gate.Origin, gate.Destination, age, gate.Remints));
            }
            if (expired != null)
            {
                foreach (long playerId in expired)
                {
                    Active.Remove(playerId);
                }
            }
        }

        /// <summary>
        /// Re-mints any missing end at its stored position and counts each attempt, whether or not
        /// the mint succeeds. It then re-links the two ends when their portal connections no longer
        /// point at each other, and repins health on both. The updated gate is returned for the
        /// caller to store.
        /// </summary>
        private static Gate EnsureBothEnds(long playerId, Gate gate)
        {
            ZDOID originId = gate.Origin;
            ZDOID destinationId = gate.Destination;
            int remints = gate.Remints;
            ZDO originZdo = ZDOMan.instance.GetZDO(originId);
            ZDO destinationZdo = ZDOMan.instance.GetZDO(destinationId);
            bool originAlive = originZdo != null && originZdo.IsValid();
            bool destinationAlive = destinationZdo != null && destinationZdo.IsValid();
            // Past the cap, missing ends are only unlocked and the gate is kept as it stands. The
            // error is logged when the count equals MaxRemints, and the count is then bumped by
            // one so the same message is not logged again.
            if ((!originAlive || !destinationAlive) && remints >= MaxRemints)
            {
                if (!originAlive)
                {
                    PortalGuard.Unlock(originId);
                }
                if (!destinationAlive)
                {
                    PortalGuard.Unlock(destinationId);
                }
                if (remints == MaxRemints)
                {
                    Plugin.Log.LogError($"EvnoBex: player {playerId}'s corpse gate has needed {MaxRemints} end re-mints; leaving it as it stands. Something on this world is removing portal ZDOs.");
                    remints++;
                }
                return gate.With(originId, destinationId, gate.Age, remints);
            }
            if (!originAlive)
            {
                PortalGuard.Unlock(originId);
                ZDO replacement = PortalMint.Create(gate.OriginPos, gate.OriginRot, gate.Tag, PortalKind + "origin", playerId, true, true);
                if (replacement != null)
                {
                    originId = replacement.m_uid;
                    originZdo = replacement;
                    originAlive = true;
                    remints++;
                    Plugin.Log.LogWarning($"EvnoBex: the bed-side end of player {playerId}'s corpse gate had gone missing - raised again at {Fmt(gate.OriginPos)} (re-mints for this gate: {remints}).");
                }
                else
                {
                    remints++;
                }
            }
            if (!destinationAlive)
            {
                PortalGuard.Unlock(destinationId);
                ZDO replacement = PortalMint.Create(gate.GravePos, gate.GraveRot, gate.Tag, PortalKind + "dest", playerId, true, true);
                if (replacement != null)
                {
                    destinationId = replacement.m_uid;
                    destinationZdo = replacement;
                    destinationAlive = true;
                    remints++;
                    Plugin.Log.LogWarning($"EvnoBex: the grave-side end of player {playerId}'s corpse gate had gone missing - raised again at {Fmt(gate.GravePos)} (re-mints for this gate: {remints}).");
                }
                else
                {
                    remints++;
                }
            }
            if (originAlive && destinationAlive)
            {
                // The relink rewrites the grave position and yaw on the origin too, so a re-minted
                // origin regains what TravelToGrave needs. The captured values are copied into
                // locals first.
                if (originZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != destinationId)
                {
                    ZDOID target = destinationId;
                    Vector3 destPos = gate.GravePos;
                    float destRotY = gate.GraveRot.eulerAngles.y;
                    ServerPeers.ClaimAndWrite(originZdo, z =>
                    {
                        z.Set("EvnoBex_dest", destPos);
                        z.Set("EvnoBex_destrot", destRotY);
                        z.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
                    });
                }
                if (destinationZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != originId)
                {
                    ZDOID back = originId;
                    ServerPeers.ClaimAndWrite(destinationZdo, z => z.SetConnection(ZDOExtraData.ConnectionType.Portal, back));
                }
            }
            RepinHealth(originZdo);
            RepinHealth(destinationZdo);
            return gate.With(originId, destinationId, gate.Age, remints);
        }

        /// <summary>
        /// Skips invalid ZDOs and ends already at or above IndestructibleHealth, so a claim and
        /// write happens only when the value has dropped.
        /// </summary>
        private static void RepinHealth(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }
            if (zdo.GetFloat(ZDOVars.s_health, 0.0f) >= IndestructibleHealth)
            {
                return;
            }
            ServerPeers.ClaimAndWrite(zdo, z => z.Set(ZDOVars.s_health, IndestructibleHealth));
        }

        /// <summary>
        /// Destroys every corpse-kind portal whose id is not an end of a gate in Active. The
        /// tracked set is built lazily, on the first corpse gate found. Since Active starts empty,
        /// the first run after a server start removes every corpse gate already in the world.
        /// </summary>
        private static void ReapUnknownGates()
        {
            HashSet<ZDOID> tracked = null;
            foreach (ZDO zdo in PlacementPatch.GetAllPortals(true, false))
            {
                if (!IsCorpseGate(zdo))
                {
                    continue;
                }
                if (tracked == null)
                {
                    tracked = new HashSet<ZDOID>();
                    foreach (Gate gate in Active.Values)
                    {
                        tracked.Add(gate.Origin);
                        tracked.Add(gate.Destination);
                    }
                }
                if (!tracked.Contains(zdo.m_uid))
                {
                    Plugin.Log.LogInfo($"EvnoBex: reaping a stray corpse gate ({zdo.GetString(KindKey, "")}) at {Fmt(zdo.GetPosition())} - not raised by this server run.");
                    PortalMint.Destroy(zdo);
                }
            }
        }

        /// <summary>
        /// Destroys whichever ends still exist. A missing end or a missing ZDOMan is skipped
        /// without error.
        /// </summary>
        private static void TearDown(Gate gate)
        {
            ZDO origin = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(gate.Origin) : null;
            ZDO destination = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(gate.Destination) : null;
            if (origin != null)
            {
                PortalMint.Destroy(origin);
            }
            if (destination != null)
            {
                PortalMint.Destroy(destination);
            }
        }

        /// <summary>
        /// Tears down every active gate and clears Active, Pending and Toasts. The count is logged
        /// before clearing. A final reap catches corpse portals not tracked in Active.
        /// </summary>
        private static void TearDownAll(string why)
        {
            foreach (Gate gate in Active.Values)
            {
                TearDown(gate);
            }
            if (Active.Count > 0)
            {
                Plugin.Log.LogInfo($"EvnoBex: took down {Active.Count} corpse gate(s) because {why}.");
            }
            Active.Clear();
            Pending.Clear();
            Toasts.Clear();
            ReapUnknownGates();
        }

        public static int ActiveGateCount => Active.Count;

        /// <summary>
        /// Linear scan over both ends of every active gate.
        /// </summary>
        public static bool IsTracked(ZDOID id)
        {
            foreach (Gate gate in Active.Values)
            {
                if (gate.Origin == id || gate.Destination == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches only the two full kind strings, so a portal with any other or empty kind value
        /// is not a corpse gate.
        /// </summary>
        public static bool IsCorpseGate(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }
            string kind = zdo.GetString(KindKey, "");
            return kind == PortalKind + "origin" || kind == PortalKind + "dest";
        }

        public static bool IsOrigin(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && zdo.GetString(KindKey, "") == PortalKind + "origin";
        }

        /// <summary>
        /// Client side: true when the ZDO's EvnoBex_owner value equals the local profile's player
        /// id. Any failure, including a missing game or profile, counts as not mine.
        /// </summary>
        public static bool IsMine(ZDO zdo)
        {
            try
            {
                if (zdo == null || !zdo.IsValid() || Game.instance == null)
                {
                    return false;
                }
                PlayerProfile local = Game.instance.GetPlayerProfile();
                return local != null && zdo.GetLong("EvnoBex_owner", 0L) == local.GetPlayerID();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs wherever a tombstone is set up. It keeps the tombstone's id only when its owner is
        /// the local profile's player, for the death postfix to send.
        /// </summary>
        [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
        [HarmonyPostfix]
        public static void TombStone_Setup_Postfix(TombStone __instance, long ownerUID)
        {
            try
            {
                if (Game.instance == null)
                {
                    return;
                }
                PlayerProfile local = Game.instance.GetPlayerProfile();
                if (local == null || local.GetPlayerID() != ownerUID)
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return;
                }
                _lastTombstone = view.GetZDO().m_uid;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TombStone_Setup_Postfix)} failed (non-fatal, the server's sweep still finds the grave). Reason: {e}");
            }
        }

        /// <summary>
        /// Local player only. It relies on the tombstone having been recorded by
        /// TombStone_Setup_Postfix before this postfix runs. It clears the stored id before
        /// sending, so a later death with no new tombstone sends nothing. The custom spawn point
        /// goes along only when the profile has one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPostfix]
        public static void Player_OnDeath_Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (_lastTombstone == ZDOID.None)
                {
                    return;
                }
                if (ZRoutedRpc.instance == null || Game.instance == null)
                {
                    return;
                }
                if (!Configuration.enableCorpseRun.Value)
                {
                    return;
                }
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                bool hasSpawn = profile != null && profile.HaveCustomSpawnPoint();
                Vector3 spawn = hasSpawn ? profile.GetCustomSpawnPoint() : Vector3.zero;
                ZDOID tomb = _lastTombstone;
                _lastTombstone = ZDOID.None;
                ZRoutedRpc.instance.InvokeRoutedRPC(DeathRpc, tomb, hasSpawn, spawn);
                Configuration.LogDebug($"Corpse run: reported death (tombstone {tomb}, {(hasSpawn ? $"bed at {spawn}" : "no bed")}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Player_OnDeath_Postfix)} failed (non-fatal, the server's sweep still finds the grave). Reason: {e}");
            }
        }

        /// <summary>
        /// Writes whether the profile has a custom spawn point, and that point or zero, onto the
        /// local player's character ZDO. The server reads these in TryResolveOrigin. The write
        /// happens only when this client owns that ZDO.
        /// </summary>
        public static void WriteSpawnHint()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || Game.instance == null)
                {
                    return;
                }
                ZNetView view = player.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                if (profile == null)
                {
                    return;
                }
                bool hasSpawn = profile.HaveCustomSpawnPoint();
                ZDO zdo = view.GetZDO();
                zdo.Set("EvnoBex_spawnset", hasSpawn);
                zdo.Set("EvnoBex_spawn", hasSpawn ? profile.GetCustomSpawnPoint() : Vector3.zero);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(WriteSpawnHint)} failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Refreshes the spawn hint each time the local player spawns.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer)
                {
                    WriteSpawnHint();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Player_OnSpawned_Postfix)} failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Keeps the hint current when a spawn point is set.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SetCustomSpawnPoint))]
        [HarmonyPostfix]
        public static void PlayerProfile_SetCustomSpawnPoint_Postfix()
        {
            try
            {
                WriteSpawnHint();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(PlayerProfile_SetCustomSpawnPoint_Postfix)} failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Clears the hint's flag when the spawn point is removed, so the server stops using the
        /// old point.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.ClearCustomSpawnPoint))]
        [HarmonyPostfix]
        public static void PlayerProfile_ClearCustomSpawnPoint_Postfix()
        {
            try
            {
                WriteSpawnHint();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(PlayerProfile_ClearCustomSpawnPoint_Postfix)} failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Client side: teleports the local player to their own grave end using the values stored
        /// on the origin ZDO. It returns false for other players' gates, grave ends, or a missing
        /// destination, so the caller can fall back. A teleport refusal clears the arrival
        /// suppression set just before it.
        /// </summary>
        public static bool TravelToGrave(TeleportWorld origin)
        {
            try
            {
                if (origin == null || Player.m_localPlayer == null)
                {
                    return false;
                }
                ZNetView view = origin.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return false;
                }
                ZDO zdo = view.GetZDO();
                if (!IsOrigin(zdo) || !IsMine(zdo))
                {
                    return false;
                }
                Vector3 grave = zdo.GetVec3("EvnoBex_dest", Vector3.zero);
                if (grave == Vector3.zero)
                {
                    return false;
                }
                Quaternion rot = Quaternion.Euler(0.0f, zdo.GetFloat("EvnoBex_destrot", 0.0f), 0.0f);
                // A little in front of the grave end, so a body is not left standing on it.
                Vector3 target = grave + rot * Vector3.forward * origin.m_exitDistance + Vector3.up;
                PortalBehaviorPatch.SuppressAutoOpenFor(ZDOID.None, target);
                PortalUIManager.HideUI();
                if (!Player.m_localPlayer.TeleportTo(target, rot, true))
                {
                    PortalBehaviorPatch.ClearArrival();
                    return false;
                }
                CorpseWard.OnTripStarted();
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f, false);
                Configuration.LogDebug($"Corpse run: travelling to the grave gate at {target}.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TravelToGrave)} failed (non-fatal). Reason: {e}");
                return false;
            }
        }

        /// <summary>
        /// Replaces the hover text for corpse gates only, returning false to skip the vanilla text.
        /// Other portals, or any exception, return true so vanilla text shows. Non-owners see "Not
        /// yours" on both ends.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
        [HarmonyPrefix]
        public static bool TeleportWorld_GetHoverText_Prefix(TeleportWorld __instance, ref string __result)
        {
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return true;
                }
                ZDO zdo = view.GetZDO();
                if (!IsCorpseGate(zdo))
                {
                    return true;
                }
                bool mine = IsMine(zdo);
                if (IsOrigin(zdo))
                {
                    __result = mine ? "Corpse gate\n[<color=yellow><b>$KEY_Use</b></color>] Travel to your grave" : "Corpse gate\n<color=grey>Not yours</color>";
                }
                else
                {
                    __result = mine ? "Corpse gate\n<color=grey>One way - it closes when your grave is emptied</color>" : "Corpse gate\n<color=grey>Not yours</color>";
                }
                __result = Localization.instance.Localize(__result);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_GetHoverText_Prefix)} failed, showing vanilla text. Reason: {e}");
                return true;
            }
        }

        /// <summary>
        /// Immutable record of one raised gate. With returns a copy with new end ids, age and
        /// re-mint count, keeping the tombstone, the stored placements and the tag.
        /// </summary>
        private readonly struct Gate
        {
            public readonly ZDOID Origin;

            public readonly ZDOID Destination;

            public readonly ZDOID Tombstone;

            /// <summary>
            /// Seconds since the gate was raised, summed from maintenance windows and compared
            /// against the TTL.
            /// </summary>
            public readonly float Age;

            public readonly Vector3 OriginPos;

            public readonly Quaternion OriginRot;

            public readonly Vector3 GravePos;

            public readonly Quaternion GraveRot;

            public readonly string Tag;

            /// <summary>
            /// Re-mint attempts so far. It is compared against MaxRemints and may go one past it
            /// after the cap message.
            /// </summary>
            public readonly int Remints;

            public Gate(ZDOID origin, ZDOID destination, ZDOID tombstone, float age, Vector3 originPos, Quaternion originRot,
                Vector3 gravePos, Quaternion graveRot, string tag, int remints)
            {
                Origin = origin;
                Destination = destination;
                Tombstone = tombstone;
                Age = age;
                OriginPos = originPos;
                OriginRot = originRot;
                GravePos = gravePos;
                GraveRot = graveRot;
                Tag = tag;
                Remints = remints;
            }

            public Gate With(ZDOID origin, ZDOID destination, float age, int remints)
            {
                return new Gate(origin, destination, Tombstone, age, OriginPos, OriginRot, GravePos, GraveRot, Tag, remints);
            }
        }

        /// <summary>
        /// Mutable struct stored by value in Pending, so every change must be written back into the
        /// dictionary.
        /// </summary>
        private struct PendingGate
        {
            public ZDOID Tombstone;

            /// <summary>
            /// Seconds until RaiseGate is tried. It starts at SettleSeconds, then follows the retry
            /// backoff.
            /// </summary>
            public float Remaining;

            public bool HasSpawn;

            public Vector3 Spawn;

            /// <summary>
            /// Failed attempts so far. It drives both the backoff length and the give-up point.
            /// </summary>
            public int Retries;
        }

        private struct PendingToast
        {
            public long PlayerId;

            public string Message;

            /// <summary>
            /// Time.time before which DeliverToasts holds the message back.
            /// </summary>
            public float NotBefore;
        }
    }
}
