/*
 * Keeps a server-side map from player ID to display name, saved as JSON, plus an in-memory map
 * from connected peer UID to player ID that answers who is online. OnZNetStart resets everything
 * and registers the claim RPC. On the server it then loads the file and starts a harvest of
 * connected peers every ten seconds and a one-off backfill that scans world objects a chunk per
 * frame. Every instance also runs a claim routine that reports its own profile name. All sources
 * pass through RememberName, which trims, filters and truncates the name and reports whether it
 * changed, so the file is written only on a real change.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace EvnoBex;

/// <summary>
///     Server-side register of known player IDs and their display names, kept in playernames.json so the
///     portal export can show a name instead of a numeric ID.
///     Names come from:
///       - every connected peer, read off their character ZDO (falling back to ZNetPeer.m_playerName);
///       - the local player on a listen server, read from the local profile;
///       - a client's own claim, sent by RPC after connecting;
///       - a one-off backfill over the world's objects, which still carry creator/owner IDs and names.
/// </summary>
public static class PlayerNames
{
        /// <summary>
        ///     Offsets after connect at which the name claim is sent; repeated in case the peer is still logging in.
        /// </summary>
        private static readonly float[] ClaimAttemptSeconds = new[] { 2f, 8f, 20f, 45f };

        /// <summary>
        /// Both sides register and invoke the RPC by this exact string, so it must match on client
        /// and server.
        /// </summary>
        private const string ClaimRpc = "EvnoBex_NameClaim";
        /// <summary>
        /// RememberName cuts longer names to this many characters.
        /// </summary>
        private const int MaxNameLength = 64;
        private const float HarvestIntervalSeconds = 10f;
        private const float BackfillDelaySeconds = 12f;
        /// <summary>
        /// Caps how many objects the backfill examines per frame. For example, 10,000 objects take
        /// four frames: 3000, 3000, 3000, then 1000, after which the bucket runs out and the scan
        /// is done.
        /// </summary>
        private const int BackfillZdosPerFrame = 3000;
        /// <summary>
        /// Case-insensitive, and IsPlaceholder trims before checking. A name that matches is never
        /// stored and never overwrites a real one.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
        {
                "Stranger",
                "...",
        };
        /// <summary>
        /// The persisted register, player ID to name. It is filled lazily by Load and written whole
        /// by Save.
        /// </summary>
        private static readonly Dictionary<long, string> Names             = new();
        /// <summary>
        /// Peer UID to player ID, in memory only. Only Record writes it, and only for a non-zero
        /// peer UID. OnlinePlayerIDs reads it only for peers that are connected now.
        /// </summary>
        private static readonly Dictionary<long, long>   Session           = new();
        /// <summary>
        /// Set before the file is read, so a missing or broken file is not retried until Reset.
        /// </summary>
        private static bool                              _loaded;
        /// <summary>
        /// While true, Save does nothing, so an unreadable file is never replaced by a partial
        /// register.
        /// </summary>
        private static bool                              _loadFailed;
        private static Coroutine                         _claim;
        private static Coroutine                         _harvest;
        private static Coroutine                         _backfill;
        private static string                            StoreDir => Path.Combine(Paths.ConfigPath, "EvnoBex");

        private static string StorePath => Path.Combine(StoreDir, "playernames.json");

        public static void OnZNetStart()
        {
                try
                {
                        // Stops the routines and clears the state of any earlier session, so a
                        // second start does not run two harvests or keep another world's names.
                        Reset();
                        if (ZRoutedRpc.instance == null)
                        {
                                return;
                        }

                        // Registered on clients and server alike. Only the server acts on a claim,
                        // because RPC_NameClaim checks IsServer.
                        ZRoutedRpc.instance.Register<long, string>(ClaimRpc, RPC_NameClaim);
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                                Load();
                                _harvest  = Plugin.Instance.StartCoroutine(HarvestRoutine());
                                _backfill = Plugin.Instance.StartCoroutine(BackfillRoutine());
                        }

                        // Runs on every instance. On a listen host, SendClaim records the local
                        // name directly instead of sending it.
                        _claim = Plugin.Instance.StartCoroutine(ClaimRoutine());
                }
                catch (Exception e)
                {
                        Plugin.Log.LogError($"EvnoBex: could not start the player-name register (non-fatal, the portal export falls back to numeric IDs). Reason: {e}");
                }
        }

        public static void Reset()
        {
            // Each call also sets the field to null, so a later start sees no stale handle.
            StopRoutine(ref _claim); StopRoutine(ref _harvest); StopRoutine(ref _backfill);
            Names.Clear();
            Session.Clear();
            _loaded     = false;
            _loadFailed = false;
        }

        /// <summary>
        /// Takes the field by ref so it is cleared even when Plugin.Instance is null and no
        /// coroutine can be stopped.
        /// </summary>
        private static void StopRoutine(ref Coroutine routine)
        {
            if (routine != null && Plugin.Instance != null)
            {
                Plugin.Instance.StopCoroutine(routine);
            }

            routine = null;
        }

        private static IEnumerator HarvestRoutine()
        {
                // Wait for the world to load.
                while (ZNet.instance == null || ZDOMan.instance == null)
                {
                        yield return null;
                }

                // Runs until Reset stops it. Each pass re-checks its own preconditions in
                // HarvestPeers.
                for (;;)
                {
                        HarvestPeers();
                        yield return new WaitForSeconds(HarvestIntervalSeconds);
                }
        }

        private static void HarvestPeers()
        {
                try
                {
                        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                        {
                                return;
                        }
                        // Names are only gathered while the portal export is on. The check is
                        // repeated on each pass, so toggling the setting takes effect within one
                        // interval.
                        if (!Configuration.enablePortalExport.Value)
                        {
                                return;
                        }
                        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                        {
                                if (peer == null || !peer.IsReady() || peer.m_characterID == ZDOID.None)
                                {
                                        continue;
                                }
                                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                                if (zdo == null || !zdo.IsValid())
                                {
                                        continue;
                                }
                                long playerID = zdo.GetLong(ZDOVars.s_playerID);
                                // A zero player ID means the character carries no ID yet, and
                                // Record would ignore it anyway.
                                if (playerID == 0)
                                {
                                        continue;
                                }
                                string name = zdo.GetString(ZDOVars.s_playerName, string.Empty);
                                if (string.IsNullOrWhiteSpace(name) || IsPlaceholder(name))
                                {
                                        // The peer's name is not checked here. Record, through
                                        // RememberName, drops it if it is blank or a placeholder.
                                        name = peer.m_playerName;
                                }
                                Record(peer.m_uid, playerID, name);
                        }

                        // A listen server's host is no peer of its own, so its name comes from the local profile.
                        if (!ZNet.instance.IsDedicated() && Game.instance != null)
                        {
                                PlayerProfile profile = Game.instance.GetPlayerProfile();
                                if (profile != null)
                                {
                                        // Peer UID 0 stores no Session entry for the host.
                                        // OnlinePlayerIDs adds the host separately from the local
                                        // profile.
                                        Record(0, profile.GetPlayerID(), profile.GetName());
                                }
                        }
                }
                catch (Exception e)
                {
                        Plugin.Log.LogError($"EvnoBex: could not read the connected players' names (non-fatal, their portals export under their numeric IDs). Reason: {e}");
                }
        }

        private static IEnumerator BackfillRoutine()
			{
				// Waits for a world and a game instance, then for a further fixed delay before
				// scanning.
				while ((ZDOMan.instance == null) || (Game.instance == null))
				{
					yield return null;
				}
				yield return new WaitForSeconds(BackfillDelaySeconds);
				BackfillState state = new BackfillState();
				// One chunk per frame, so the scan is spread out instead of stalling a single
				// frame.
				while (!state.Done)
				{
					BackfillChunk(state);
					yield return null;
				}
				// Saves once at the end, because Backfill goes through RememberName, which does
				// not write to disk.
				if (state.Named > 0)
				{
					Save();
					Plugin.Log.LogInfo($"EvnoBex: named {state.Named} player(s) from marks left in the world ({state.Scanned} objects examined).");
				}
				else
				{
					Configuration.LogDebug($"Player-name backfill found nothing new in {state.Scanned} objects.");
				}
			}

			private static void BackfillChunk(BackfillState state)
			{
				try
				{
					if (ZDOMan.instance == null)
					{
						state.Done = true;
						return;
					}
					if (!Configuration.enablePortalExport.Value)
					{
						state.Done = true;
						// Zeroing the count means a scan cut short by a disabled export does not
						// save.
						state.Named = 0;
						return;
					}
					if (state.Buckets == null)
					{
						// Copies the object values once, on the first chunk. Objects added or
						// removed during the multi-frame scan do not disturb the iteration.
						state.Buckets = new List<List<ZDO>> { new List<ZDO>(ZDOMan.instance.m_objectsByID.Values) };
					}
					int remaining = BackfillZdosPerFrame;
					while ((remaining > 0) && (state.Bucket < state.Buckets.Count))
					{
						List<ZDO> bucket = state.Buckets[state.Bucket];
						// Moving to the next bucket does not use up the per-frame budget, because
						// only examined objects decrement remaining.
						if (state.Index >= bucket.Count)
						{
							state.Bucket++;
							state.Index = 0;
							continue;
						}
						ZDO zdo = bucket[state.Index++];
						remaining--;
						state.Scanned++;
						if ((zdo == null) || !zdo.IsValid())
						{
							continue;
						}
						// The creator and owner fields are tried independently, so one object can
						// name two players and add two to Named.
						if (Backfill(zdo, ZDOVars.s_creator, ZDOVars.s_creatorName))
						{
							state.Named++;
						}
						if (Backfill(zdo, ZDOVars.s_owner, ZDOVars.s_ownerName))
						{
							state.Named++;
						}
					}
					if (state.Bucket >= state.Buckets.Count)
					{
						state.Done = true;
					}
				}
				catch (Exception e)
				{
					// Stopping still keeps Named, so names found before the error are saved by
					// BackfillRoutine.
					state.Done = true;
					Plugin.Log.LogError($"EvnoBex: the player-name backfill stopped early (non-fatal, names still arrive as their owners log in). Reason: {e}");
				}
			}

			/// <summary>
			/// The cursor that carries the scan across frames: the bucket list, its position, and
			/// the running counts.
			/// </summary>
			private class BackfillState
			{
				public List<List<ZDO>> Buckets;
				public int Bucket;
				public int Index;
				public int Scanned;
				public int Named;
				public bool Done;
			}

		/// <summary>
		/// Skips player IDs already in the register, so the backfill only adds unknown players and
		/// never replaces a name from the file or a live source. It returns whether a name was
		/// added.
		/// </summary>
		private static bool Backfill(ZDO zdo, int idKey, int nameKey)
        {
                long playerID = zdo.GetLong(idKey);
                if (playerID == 0 || Names.ContainsKey(playerID))
                {
                        return false;
                }
                return RememberName(playerID, zdo.GetString(nameKey, string.Empty));
        }

        /// <summary>
        ///     Sends this player's name claim at each of the fixed offsets once the game and network are up.
        /// </summary>
        private static IEnumerator ClaimRoutine()
        {
            while (Game.instance == null || ZNet.instance == null)
            {
                yield return null;
            }

            // Turns the absolute offsets into waits between sends: 2, 6, 12 and then 25 seconds.
            // Mathf.Max keeps a wait from going negative if an offset is smaller than the previous
            // one.
            float elapsed = 0f;
            foreach (float at in ClaimAttemptSeconds)
            {
                yield return new WaitForSeconds(Mathf.Max(0f, at - elapsed));
                elapsed = at;
                SendClaim();
            }
        }

        private static void SendClaim()
        {
                try
                {
                        if (Game.instance == null || ZNet.instance == null)
                        {
                                return;
                        }

                        PlayerProfile profile = Game.instance.GetPlayerProfile();
                        if (profile == null)
                        {
                                return;
                        }

                        long playerID = profile.GetPlayerID();
                        string name = profile.GetName();
                        // Blank or placeholder names are not claimed, so the client never sends
                        // one of them.
                        if (playerID == 0 || string.IsNullOrWhiteSpace(name) || IsPlaceholder(name))
                        {
                                return;
                        }

                        if (ZNet.instance.IsServer())
                        {
                                // A dedicated server has no player of its own to name. A listen
                                // host records its name locally, as the host is not a peer.
                                if (!ZNet.instance.IsDedicated() && Configuration.enablePortalExport.Value)
                                {
                                        Record(0, playerID, name);
                                }
                                return;
                        }

                        // Sent as a routed RPC. Any receiver that is not the server ignores it in
                        // RPC_NameClaim.
                        ZRoutedRpc.instance?.InvokeRoutedRPC(ClaimRpc, playerID, name);
                }
                catch (Exception e)
                {
                        Plugin.Log.LogError($"EvnoBex: could not send this player's name to the server (non-fatal, their portals export under their numeric ID). Reason: {e}");
                }
        }

        private static void RPC_NameClaim(long sender, long playerID, string name)
        {
                try
                {
                        if (ZNet.instance == null || !ZNet.instance.IsServer())
                        {
                                return;
                        }
                        if (!Configuration.enablePortalExport.Value)
                        {
                                return;
                        }
                        // Placeholders are not checked here. Record filters them out later in
                        // RememberName.
                        if (playerID == 0 || string.IsNullOrWhiteSpace(name))
                        {
                                return;
                        }
                        // The peer may only name the player ID its own character carries, so it
                        // cannot rename someone else.
                        if (!SenderPlaysAs(sender, playerID))
                        {
                                return;
                        }
                        Record(sender, playerID, name);
                }
                catch (Exception e)
                {
                        Plugin.Log.LogError($"EvnoBex: {nameof(RPC_NameClaim)} failed (non-fatal). Reason: {e}");
                }
        }

        // A claim only counts for the player ID on the sending peer's own character; later attempts cover a peer still logging in.
        private static bool SenderPlaysAs(long sender, long playerID)
        {
            if (ZDOMan.instance == null)
            {
                return false;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_uid != sender || peer.m_characterID == ZDOID.None)
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                // Decides on the first peer whose UID matches. An invalid or missing character ZDO
                // counts as a mismatch.
                return zdo != null && zdo.IsValid() && zdo.GetLong(ZDOVars.s_playerID) == playerID;
            }

            return false;
        }

        private static void Record(long peerUid, long playerID, string name)
        {
            if (playerID == 0)
            {
                return;
            }

            // Loads first, so the file's names are in place before this one is merged and saved.
            Load();
            if (peerUid != 0)
            {
                // Updated even when the name is rejected, so the peer still counts as online under
                // this player ID.
                Session[peerUid] = playerID;
            }

            if (RememberName(playerID, name))
            {
                Save();
            }
        }

        /// <summary>
        /// Returns true only for a real change. For example, "  Bob  " becomes "Bob" and is stored.
        /// Sending "Bob" again returns false. A 70-character name is kept as its first 64
        /// characters.
        /// </summary>
        private static bool RememberName(long playerID, string name)
        {
                if (playerID == 0)
                {
                        return false;
                }

                Load();
                name = (name ?? string.Empty).Trim();
                if (name.Length == 0 || IsPlaceholder(name))
                {
                        return false;
                }
                if (name.Length > MaxNameLength)
                {
                        name = name.Substring(0, MaxNameLength);
                }

                if (Names.TryGetValue(playerID, out string existing) && existing == name)
                {
                        return false;
                }

                Names[playerID] = name;
                Configuration.LogDebug($"Player-name register: {playerID} is '{name}'.");
                return true;
        }

        private static bool IsPlaceholder(string name) => !string.IsNullOrWhiteSpace(name) && Placeholders.Contains(name.Trim());

        /// <summary>Null when the player hasn't been seen by this server yet.</summary>
        public static string Get(long playerID)
        {
            Load();
            return Names.TryGetValue(playerID, out string name) ? name : null;
        }

        /// <summary>
        ///     Player IDs of the connected peers that have been matched to a player, plus a listen host's own
        ///     local player.
        /// </summary>
        public static HashSet<long> OnlinePlayerIDs()
        {
            HashSet<long> online = new();
            try
            {
                if (ZNet.instance == null)
                {
                    return online;
                }

                if (!ZNet.instance.IsDedicated() && Game.instance != null)
                {
                    PlayerProfile profile = Game.instance.GetPlayerProfile();
                    long playerID = profile?.GetPlayerID() ?? 0;
                    if (playerID != 0)
                    {
                        online.Add(playerID);
                    }
                }

                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && Session.TryGetValue(peer.m_uid, out long playerID))
                    {
                        online.Add(playerID);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not work out who is online (non-fatal, the export marks nobody). Reason: {e}");
            }

            return online;
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }

            // Marked as loaded before reading, so a missing file leaves an empty register that
            // later saves create.
            _loaded = true;
            try
            {
                if (!File.Exists(StorePath))
                {
                    return;
                }
                Dictionary<long, string> names =
                        JsonConvert.DeserializeObject<Dictionary<long, string>>(File.ReadAllText(StorePath));
                if (names == null)
                {
                        return;
                }
                foreach (KeyValuePair<long, string> entry in names)
                {
                        // Entries with ID 0, a blank name or a placeholder are dropped. File names
                        // are not trimmed or length-capped here.
                        if (entry.Key != 0 && !string.IsNullOrWhiteSpace(entry.Value) && !IsPlaceholder(entry.Value))
                        {
                                Names[entry.Key] = entry.Value;
                        }
                }
                Configuration.LogDebug($"Player-name register: {Names.Count} names read from disk.");
            }
            catch (Exception e)
            {
                    // Blocks every Save until Reset, as the error message states.
                    _loadFailed = true;
                    Plugin.Log.LogError($"EvnoBex: the player-name register could not be read, and will not be overwritten while that is true - fix or remove {StorePath} to start a fresh one. Reason: {e}");
            }
        }

        private static void Save()
        {
            if (_loadFailed)
            {
                return;
            }

            try
            {
                // Writes the register to a temporary file, then swaps it over the store, so the
                // store file is only ever replaced whole. File.Replace needs an existing target,
                // hence the Move for the first save.
                Directory.CreateDirectory(StoreDir);
                string tmp = StorePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Names, Formatting.Indented));
                if (File.Exists(StorePath))
                {
                    File.Replace(tmp, StorePath, null);
                }
                else
                {
                    File.Move(tmp, StorePath);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the player-name register could not be written - names will be asked for again next session. Reason: {e}");
            }
        }
}
