/*
 * Runs a repeating server coroutine that scans every portal ZDO, turns each problem into a Finding
 * with a severity, and stores the latest complete list in a static field that the report, the log
 * summary and the repair planner all read. Repair turns that list into RepairAction closures, caps
 * how many run, and writes nothing unless a pre-repair snapshot first returns a string starting
 * with "ok". A rescan follows every applied repair and every restore. Snapshots are JSON files
 * keyed by rounded position, so Restore pairs saved entries with live portals by where they stand
 * rather than by ZDO id. On the server a console line goes straight to Execute; on a client it
 * travels to the server by routed RPC, is checked against the admin list there, and the text reply
 * comes back to be printed. OnZNetStart sets up the RPCs, the scan loop and the save hook, and
 * Reset tears down the loop and the hook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// The operator's portal health desk.
    ///
    /// Two jobs that share one server-side scan:
    ///
    /// HEALTH. Every portal is found (on a scheduled pass and on demand) and checked:
    ///   - buried below the terrain it stands on (outside locations), or standing at dungeon height;
    ///   - carrying a photograph too big to ride a ZDO;
    ///   - naming a map icon this server does not offer;
    ///   - PIN-locked and owned by nobody, or built by a player past <c>maxPortalsPerPlayer</c>;
    ///   - sharing its name with another portal;
    ///   - a stray corpse gate, a scattered portal or a concealed gate.
    /// Findings are logged, kept for <c>galrotro_health</c>, and offered to <c>galrotro_repair</c>.
    ///
    /// REPAIR writes nothing without an explicit <c>--apply</c>:
    ///   - a buried portal is LIFTED to the terrain it actually stands on - never moved sideways;
    ///   - a too-big photograph is STRIPPED and logged, and nothing else about the portal changes;
    ///   - an icon nobody offers is cleared to the default;
    ///   - a stray corpse gate is removed through <see cref="PortalMint"/>.
    /// Every other category is REPORTED and never auto-fixed.
    ///
    /// SNAPSHOT / RESTORE. <c>galrotro_repair --apply</c> (and a world save, when configured) first
    /// writes a JSON snapshot of everything a player typed - name, creator, PIN, icon, position,
    /// rotation, prefab - keyed by position, under the BepInEx config folder. Photographs are kept as
    /// their own .jpg files beside it, ONLY for the portals a following repair strips them from, so a
    /// restore can put back anything a repair removed. Automatic snapshots are pruned past
    /// <c>snapshotRetain</c>. <c>galrotro_restore &lt;name&gt;</c> rewrites the saved fields server-side
    /// and reports what it changed; it only recreates a missing portal when <c>--recreate</c> is given.
    /// </summary>
    [HarmonyPatch]
    public static class PortalHealth
    {
        /// <summary>
        /// Ordered so a higher value is more serious. Scan sorts findings by this value in
        /// descending order, so Error comes first and Info last. LogSummary prints each non-Info
        /// finding on its own line but only counts Info ones.
        /// </summary>
        public enum Severity
        {
            Info = 0,
            Warning = 1,
            Error = 2
        }

        /// <summary>
        /// One problem from a scan. Per-portal categories carry exactly one id in Portals, while
        /// grouped categories (OverCap, DuplicateName, Unowned, Scattered, Concealed) list every
        /// portal involved. PlanActions walks Portals for every finding but matches Category
        /// against exact strings, so renaming a category silently stops its repair.
        /// </summary>
        public sealed class Finding
        {
            public Severity Severity;
            public string Category;
            public string Detail;
            public List<ZDOID> Portals = new List<ZDOID>();
        }

        /// <summary>
        /// One planned write, built by PlanActions and executed by Run. StripsPhoto marks the
        /// portal whose photograph the pre-repair snapshot must save as a .jpg before Apply empties
        /// it. Apply is a closure over whatever was captured at planning time: a ZDOID for lifts,
        /// the ZDO itself for the other remedies.
        /// </summary>
        private sealed class RepairAction
        {
            public string Description;
            public ZDOID Portal;
            public bool StripsPhoto;
            public Action Apply;
        }

        /// <summary>
        /// Replaced wholesale at the end of each Scan rather than edited in place, so readers
        /// always see one complete scan. It is left empty by Reset, and also by a scan run with no
        /// ZDOMan.
        /// </summary>
        private static List<Finding> _findings = new List<Finding>();
        /// <summary>
        /// MinValue means no scan has completed. Report, and Execute's galrotro_repair case, test
        /// for it to choose between "no scan yet" and scanning first.
        /// </summary>
        private static DateTime _lastScanUtc = DateTime.MinValue;

        /// <summary>
        /// Because Scan swaps in a new list, a caller holding this reference keeps seeing the scan
        /// it was taken from.
        /// </summary>
        public static IReadOnlyList<Finding> Findings => _findings;

        /// <summary>
        /// Kept so a second OnZNetStart can stop the old loop before starting a new one; otherwise
        /// two scan loops would run side by side.
        /// </summary>
        private static UnityEngine.Coroutine _routine;
        /// <summary>
        /// Guards against subscribing the world-save handler twice. Reset clears it after
        /// unsubscribing.
        /// </summary>
        private static bool _saveHooked;
        /// <summary>
        /// Set on the first InitTerminal postfix and never cleared, not even by Reset, so the
        /// console commands are added once per process.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// The server handles OpsRpc and replies under OpsReplyRpc. Both peers register both names,
        /// so the strings must match on client and server.
        /// </summary>
        private const string OpsRpc = "EvnoBex_Ops";
        private const string OpsReplyRpc = "EvnoBex_OpsReply";

        /// <summary>How far a portal may sit below the ground before it counts as buried.</summary>
        private const float BuriedMeters = 1.0f;

        /// <summary>Headroom below the engine's 450 KB per-ZDO send clamp for the photograph.</summary>
        private const int PhotoWireBudgetBytes = 1024 * 440;

        // ------------------------------------------------------------------
        // Scheduling
        // ------------------------------------------------------------------

        public static void OnZNetStart()
        {
            // Registered on every peer, client or server. A client needs the reply handler, and
            // the server needs the ops handler.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<string>(OpsRpc, RPC_Ops);
                ZRoutedRpc.instance.Register<string>(OpsReplyRpc, RPC_OpsReply);
            }

            // Everything below is server-only; a client stops here with just the RPC handlers in
            // place.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Stops a loop left over from an earlier start, so only one ServerRoutine runs at a
            // time.
            if (_routine != null) Plugin.Instance.StopCoroutine(_routine);
            _routine = Plugin.Instance.StartCoroutine(ServerRoutine());

            // Subscribed only once. A failure here costs only the pre-save snapshots and is logged
            // as a warning.
            if (!_saveHooked)
            {
                try
                {
                    ZNet.WorldSaveStarted += OnWorldSaveStarted;
                    _saveHooked = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        "EvnoBex: could not hook the world save for pre-save snapshots (non-fatal). Reason: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the scan state to its pre-start values, so the next world starts with no
        /// findings and a scan time of MinValue. Plugin.Instance is checked because it may already
        /// be gone when this runs. The RPC registrations and the _registered flag are left as they
        /// are.
        /// </summary>
        public static void Reset()
        {
            if (_routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_routine);
            _routine = null;
            _findings = new List<Finding>();
            _lastScanUtc = DateTime.MinValue;
            if (_saveHooked)
            {
                try { ZNet.WorldSaveStarted -= OnWorldSaveStarted; } catch { }
                _saveHooked = false;
            }
        }

        /// <summary>
        /// Yields once per frame until ZDOMan and Game exist, then waits a fixed 20 seconds, then
        /// scans forever. The interval is re-read from config on every cycle and clamped to
        /// 10..3600 seconds: a configured 0 scans every 10 seconds, and 7200 scans hourly. A
        /// changed value takes effect only after the wait already in progress ends.
        /// </summary>
        private static System.Collections.IEnumerator ServerRoutine()
        {
            while (ZDOMan.instance == null || Game.instance == null) yield return null;

            // Let ZoneSystem and the shipped data settle before the first scan counts locations.
            yield return new WaitForSeconds(20f);

            while (true)
            {
                RunScheduled();
                yield return new WaitForSeconds(Mathf.Clamp(
                    Configuration.healthScanIntervalSeconds.Value, 10f, 3600f));
            }
        }

        /// <summary>
        /// Scan, log, then optionally repair. With autoRepair on, repairDryRunDefault true produces
        /// only a dry-run report. With it false, Run(apply: true) is called, which still takes its
        /// pre-repair snapshot first. Every exception is caught here so a failed pass cannot end
        /// the coroutine's loop.
        /// </summary>
        private static void RunScheduled()
        {
            try
            {
                Scan();
                LogSummary("scheduled scan");

                if (Configuration.autoRepair.Value)
                {
                    // The scheduled pass is cautious by its own flag: dry run unless the operator
                    // has asked for writes on their own schedule too.
                    bool dry = Configuration.repairDryRunDefault.Value;
                    string report = Run(apply: !dry);
                    Plugin.Log.LogInfo("EvnoBex: automatic repair pass (" + (dry ? "report only" : "applying") + "): " + report);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"EvnoBex: the scheduled health scan failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Passes null for the photo set, so a pre-save snapshot records only each photograph's
        /// presence and size and writes no .jpg files. Exceptions are logged here and never reach
        /// the code raising the save event.
        /// </summary>
        private static void OnWorldSaveStarted()
        {
            try
            {
                if (Configuration.snapshotOnWorldSave.Value) TakeSnapshot("pre-save-" + Stamp(), null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the pre-save snapshot failed (non-fatal). Reason: {e}");
            }
        }

        private static string Stamp()
        {
            // Fixed-width UTC stamp, year first, with literal T and Z. Names sharing a prefix and
            // built from it therefore sort by time under ordinal comparison, which is the order
            // ListSnapshots relies on.
            return DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------
        // Scan
        // ------------------------------------------------------------------

        /// <summary>Gather and check every portal in the world.</summary>
        public static void Scan()
        {
            // Results are collected locally and published only at the end, so a scan that throws
            // partway leaves the previous findings in place.
            var found = new List<Finding>();

            // With no world loaded the published list is empty, but _lastScanUtc is not touched,
            // so Report still says no scan has run.
            if (ZDOMan.instance == null)
            {
                _findings = found;
                return;
            }

            List<ZDO> portals = PlacementPatch.GetAllPortals(true, true);
            // Without a ready probe, every burial check in this pass is skipped, so no portal is
            // reported as Buried.
            GroundProbe probe = GroundProbe.Ready ? new GroundProbe() : null;
            List<ZoneSystem.LocationInstance> locations = LocationList();
            // If this list is empty, the unknown-icon check below is disabled entirely (the Count
            // > 0 test), so no icon is ever flagged.
            List<string> offeredIcons = GalrotroPinLibrary.Names();
            // A cap of zero or less turns the OverCap check off.
            int cap = Configuration.maxPortalsPerPlayer.Value;

            var perBuilder = new Dictionary<long, List<ZDOID>>();
            // Ordinal comparison, so "Home" and "home" are separate names and never count as
            // duplicates.
            var perName = new Dictionary<string, List<ZDOID>>(StringComparer.Ordinal);
            var unowned = new List<ZDOID>();
            var scattered = new List<ZDOID>();
            var concealedStanding = new List<ZDOID>();
            int concealedFound = 0;

            foreach (ZDO zdo in portals)
            {
                if (zdo == null || !zdo.IsValid()) continue;

                Vector3 pos = zdo.GetPosition();
                string where = Where(zdo);

                // Corpse gates are judged only by whether this server run raised them.
                if (CorpseRun.IsCorpseGate(zdo))
                {
                    // A tracked gate is skipped silently; an untracked one produces a single
                    // warning. Either way, the continue keeps corpse gates out of the builder,
                    // name, burial, photo and icon checks.
                    if (!CorpseRun.IsTracked(zdo.m_uid))
                        found.Add(Make(Severity.Warning, "StrayCorpseGate",
                            "corpse gate at " + where + " is not one this server run raised (a leftover from a previous run)" +
                            (Configuration.enableCorpseRun.Value ? "; the corpse run reaps these on its own" : "") + ".",
                            zdo.m_uid));
                    continue;
                }

                // A concealed gate is left out of the generic checks below and reported on its own:
                // it records no builder and carries no icon on purpose. Only burial is checked.
                if (ConcealedPortals.IsConcealed(zdo))
                {
                    // Every concealed gate is counted here, whether or not anyone has found it.
                    concealedStanding.Add(zdo.m_uid);

                    // A gate counts as found if either marker is set: the EvnoBex_foundall bool or
                    // a non-empty EvnoBex_found string. Each gate is counted at most once.
                    bool theirs = zdo.GetBool("EvnoBex_foundall", false)
                               || (zdo.GetString("EvnoBex_found", "") ?? "").Length > 0;
                    if (theirs) concealedFound++;

                    // Uses the same burial rule as ordinary portals, but a concealed gate above
                    // dungeon height is simply skipped rather than reported as Interior.
                    if (probe != null && pos.y <= PortalPlacement.DungeonHeight && !InsideLocation(pos, locations))
                    {
                        float ground = probe.HeightAt(pos.x, pos.z);
                        // The test is strict. With ground at 30.0 and BuriedMeters 1, a gate at y
                        // 28.9 is reported as 1.1m below, while one at y 29.0 is not.
                        if (pos.y < ground - BuriedMeters)
                            found.Add(Make(Severity.Warning, "Buried",
                                $"concealed gate at {where} is {ground - pos.y:0.0}m below the terrain - " +
                                "nobody can find what they cannot see.",
                                zdo.m_uid));
                    }
                    continue;
                }

                // 0 is both the default and the "no builder" marker. Such portals join the Unowned
                // group and never count against any player's cap.
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creator == 0L)
                    unowned.Add(zdo.m_uid);
                else
                {
                    if (!perBuilder.TryGetValue(creator, out var list))
                        perBuilder[creator] = list = new List<ZDOID>();
                    list.Add(zdo.m_uid);
                }

                string name = (zdo.GetString(ZDOVars.s_tag, "") ?? "");
                // Unnamed portals are left out of duplicate detection, so any number of
                // blank-named gates never produce a DuplicateName finding.
                if (name.Length > 0)
                {
                    if (!perName.TryGetValue(name, out var list))
                        perName[name] = list = new List<ZDOID>();
                    list.Add(zdo.m_uid);
                }

                if (zdo.GetBool("GalrotroScattered", false)) scattered.Add(zdo.m_uid);

                // Dungeon portals sit far above the world surface; the terrain probe says nothing about them.
                if (pos.y > PortalPlacement.DungeonHeight)
                {
                    found.Add(Make(Severity.Warning, "Interior",
                        $"portal '{name}' at {where} stands at dungeon height - a trip to it lands inside an instance.",
                        zdo.m_uid));
                }
                else if (probe != null && !InsideLocation(pos, locations))
                {
                    // Inside a location is not "buried" - underground floors there are by design.
                    float ground = probe.HeightAt(pos.x, pos.z);
                    // Same strict rule as for concealed gates. A portal within 1 m below the
                    // probed surface is treated as standing on it.
                    if (pos.y < ground - BuriedMeters)
                        found.Add(Make(Severity.Warning, "Buried",
                            $"portal '{name}' at {where} is {ground - pos.y:0.0}m below the terrain.",
                            zdo.m_uid));
                }

                var photo = zdo.GetByteArray("PortalSnapshot", null);
                // 440 KB is 450,560 bytes: a photo of exactly that size passes, and one byte more
                // is an Error. The KB figure in the message uses integer division, so 460,000
                // bytes is shown as 449KB.
                if (photo != null && photo.Length > PhotoWireBudgetBytes)
                    found.Add(Make(Severity.Error, "OversizedPhoto",
                        $"portal '{name}' at {where} carries a {photo.Length / 1024}KB photograph, " +
                        $"over the {PhotoWireBudgetBytes / 1024}KB a ZDO can be sent in - a client walking near it " +
                        "can be disconnected in a loop.",
                        zdo.m_uid));

                string icon = zdo.GetString("GalrotroPinIcon", "") ?? "";
                // A blank icon means the default and is never flagged. Names are compared ignoring
                // case, so "Boat" matches an offered "boat".
                if (icon.Length > 0 && offeredIcons.Count > 0 &&
                    !offeredIcons.Contains(icon, StringComparer.OrdinalIgnoreCase))
                    found.Add(Make(Severity.Info, "UnknownIcon",
                        $"portal '{name}' at {where} asks for the map icon '{icon}', which this server does not offer - " +
                        "clients show the default marker.",
                        zdo.m_uid));

                // Such a portal is also in the Unowned group because its creator is 0, so it
                // appears in two findings.
                if (!string.IsNullOrEmpty(zdo.GetString("PortalPIN", "")) && creator == 0L)
                    found.Add(Make(Severity.Info, "LockedUnowned",
                        $"portal '{name}' at {where} is PIN-locked and records no builder - only an admin can change it.",
                        zdo.m_uid));
            }

            // Only builders strictly over the cap are reported. With a cap of 5, a player holding
            // 5 portals is fine, while one holding 6 gets a single finding listing all six ids.
            // The name shown falls back to the raw creator id when PlayerNames has none.
            if (cap > 0)
            {
                foreach (var kv in perBuilder)
                {
                    if (kv.Value.Count <= cap) continue;

                    string who = PlayerNames.Get(kv.Key) ?? kv.Key.ToString(CultureInfo.InvariantCulture);
                    Finding f = Make(Severity.Warning, "OverCap",
                        $"{who} holds {kv.Value.Count} portals against a cap of {cap} - " +
                        "reported only, their gates are not touched.",
                        ZDOID.None);
                    // Make adds nothing for ZDOID.None, so after Clear the list holds exactly this
                    // builder's portals.
                    f.Portals.Clear();
                    f.Portals.AddRange(kv.Value);
                    found.Add(f);
                }
            }

            foreach (var kv in perName)
            {
                // A name held by a single portal is skipped. Two or more portals sharing a name
                // give one Info finding for that name, listing them all.
                if (kv.Value.Count < 2) continue;
                Finding f = Make(Severity.Info, "DuplicateName",
                    $"{kv.Value.Count} portals share the name '{kv.Key}'.",
                    ZDOID.None);
                f.Portals.Clear();
                f.Portals.AddRange(kv.Value);
                found.Add(f);
            }

            if (unowned.Count > 0)
            {
                Finding f = Make(Severity.Info, "Unowned",
                    $"{unowned.Count} portal(s) record no builder (admin-spawned, or older than the field).",
                    ZDOID.None);
                f.Portals.Clear();
                f.Portals.AddRange(unowned);
                found.Add(f);
            }

            if (scattered.Count > 0)
            {
                Finding f = Make(Severity.Info, "Scattered",
                    $"{scattered.Count} portal(s) raised by galrotro_scatter are still standing - galrotro_scatterclear removes them.",
                    ZDOID.None);
                f.Portals.Clear();
                f.Portals.AddRange(scattered);
                found.Add(f);
            }

            if (concealedStanding.Count > 0)
            {
                Finding f = Make(Severity.Info, "Concealed",
                    $"{concealedStanding.Count} concealed gate(s) standing, {concealedFound} of them found by " +
                    "somebody. They are withheld from the portal index on purpose - galrotro_concealed reports who has " +
                    "found what, galrotro_concealedclear removes them.",
                    ZDOID.None);
                f.Portals.Clear();
                f.Portals.AddRange(concealedStanding);
                found.Add(f);
            }

            // List.Sort is not stable, so findings of equal severity may appear in a different
            // order from one scan to the next. Only the Error, Warning, Info order is guaranteed,
            // and Run's action cap depends on it.
            found.Sort((a, b) => b.Severity.CompareTo(a.Severity));
            _findings = found;
            // Stamped only after a full pass has been published.
            _lastScanUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Passing ZDOID.None yields a finding with an empty Portals list, which the grouped
        /// findings then fill themselves.
        /// </summary>
        private static Finding Make(Severity severity, string category, string detail, ZDOID portal)
        {
            var f = new Finding { Severity = severity, Category = category, Detail = detail };
            if (portal != ZDOID.None) f.Portals.Add(portal);
            return f;
        }

        /// <summary>
        /// Rounded to whole metres and used only in messages. This is not the half-metre key that
        /// snapshots use.
        /// </summary>
        private static string Where(ZDO zdo)
        {
            var p = zdo.GetPosition();
            return $"({p.x:0},{p.y:0},{p.z:0})";
        }

        /// <summary>
        /// The values are copied so the scan iterates a private list. On failure the list is empty,
        /// InsideLocation then returns false everywhere, and every surface portal gets the burial
        /// check.
        /// </summary>
        private static List<ZoneSystem.LocationInstance> LocationList()
        {
            var result = new List<ZoneSystem.LocationInstance>();
            try
            {
                if (ZoneSystem.instance != null)
                    result.AddRange(ZoneSystem.instance.m_locationInstances.Values);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EvnoBex: the location list is unavailable to the health scan (non-fatal). Reason: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Compares horizontal distance only; y is ignored, so a portal anywhere above or below a
        /// location's footprint counts as inside. The radius is the exterior radius plus a 5 m
        /// margin. For example, an exterior radius of 20 gives 25, and a portal offset dx 15, dz 20
        /// gives 225 + 400 = 625 &lt;= 625, so it is inside.
        /// </summary>
        private static bool InsideLocation(Vector3 pos, List<ZoneSystem.LocationInstance> locations)
        {
            foreach (var li in locations)
            {
                float r = ObstacleField.ExteriorRadiusOf(li) + 5f;
                float dx = li.m_position.x - pos.x;
                float dz = li.m_position.z - pos.z;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// If every finding is Info, this logs one info line. Any error or warning turns the
        /// headline into a warning and lists each non-Info finding after it. Info notes are only
        /// counted, never listed here.
        /// </summary>
        private static void LogSummary(string what)
        {
            int errors = 0, warnings = 0, info = 0;
            foreach (var f in _findings)
            {
                if (f.Severity == Severity.Error) errors++;
                else if (f.Severity == Severity.Warning) warnings++;
                else info++;
            }

            if (errors == 0 && warnings == 0)
                Plugin.Log.LogInfo($"EvnoBex: portal health {what}: nothing wrong ({info} note(s)).");
            else
            {
                Plugin.Log.LogWarning(
                    $"EvnoBex: portal health {what}: {errors} error(s), {warnings} warning(s), {info} note(s) - galrotro_health lists them.");
                foreach (var f in _findings)
                    if (f.Severity != Severity.Info)
                        Plugin.Log.LogWarning($"EvnoBex:   [{f.Severity}] {f.Category}: {f.Detail}");
            }
        }

        // ------------------------------------------------------------------
        // galrotro_health / galrotro_repair
        // ------------------------------------------------------------------

        /// <summary>The last scan, for <c>galrotro_health</c>. Read-only.</summary>
        public static string Report()
        {
            // Reports only what the last scan stored; it never scans on its own.
            if (_lastScanUtc == DateTime.MinValue)
                return "galrotro_health: no scan has run yet.";

            var sb = new System.Text.StringBuilder();
            // Shows only the time of day, not the date of the scan.
            sb.Append($"galrotro_health: {_findings.Count} finding(s) as of {_lastScanUtc:HH:mm:ss} UTC");
            foreach (var f in _findings)
                sb.Append('\n').Append($"[{f.Severity}] {f.Category}: {f.Detail}");
            // When there are no findings, " - nothing wrong." is appended to the header line
            // itself.
            if (_findings.Count == 0) sb.Append(" - nothing wrong.");
            return sb.ToString();
        }

        /// <summary>Repair the portals with a known remedy. Dry run unless <paramref name="apply"/>;
        /// a snapshot is ALWAYS written first when it applies.</summary>
        public static string Run(bool apply)
        {
            if (ZDOMan.instance == null) return "galrotro_repair: no world loaded.";

            // Plans from the stored findings, not a fresh scan. A ZDO that is no longer valid is
            // dropped while planning, and a lift re-probes the ground when it runs.
            List<RepairAction> actions = PlanActions();
            if (actions.Count == 0) return "galrotro_repair: nothing to fix.";

            // At least one action runs even if the setting is 0 or negative. Because findings are
            // sorted by severity, photo strips come first. With a cap of 3 and planned actions
            // [strip, lift, lift, icon], the icon clear waits for a later run.
            int cap = Mathf.Max(1, Configuration.repairMaxActionsPerRun.Value);
            var planned = actions.Take(cap).ToList();

            // A dry run writes nothing at all, not even a snapshot.
            if (!apply)
            {
                var dry = new System.Text.StringBuilder();
                dry.Append($"galrotro_repair: DRY RUN - {planned.Count} action(s){(actions.Count > planned.Count ? $" of {actions.Count}" : "")}:");
                foreach (var a in planned)
                    dry.Append('\n').Append("  ").Append(a.Description);
                dry.Append("\nRe-run with --apply to write them (a snapshot is taken first).");
                return dry.ToString();
            }

            // A snapshot first, and a FAILED snapshot stops the repair: the whole point of the
            // flow is that every write has a known-good copy of what was there before it.
            var stripping = new HashSet<ZDOID>();
            // Built from the capped list only, so the .jpg files saved match exactly the
            // photographs this run is about to strip.
            foreach (var a in planned)
                if (a.StripsPhoto) stripping.Add(a.Portal);

            string name = "pre-repair-" + Stamp();
            string snap = TakeSnapshot(name, stripping);
            // TakeSnapshot signals success only with a string beginning "ok"; any other string is
            // exception text.
            if (!snap.StartsWith("ok", StringComparison.Ordinal))
                return "galrotro_repair: refused - the pre-repair snapshot failed (" + snap + "). Nothing was written.";

            int done = 0;
            foreach (var a in planned)
            {
                // Each action runs in its own try, so one failure is logged and the rest still
                // run. done counts only actions that returned without throwing.
                try
                {
                    a.Apply();
                    done++;
                    Plugin.Log.LogInfo("EvnoBex: repair applied - " + a.Description);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("EvnoBex: repair action failed (" + a.Description + "). Reason: " + e.GetType().Name + ": " + e.Message);
                }
            }

            // Rescans so galrotro_health shows the world after the writes, not the findings that
            // were just repaired.
            Scan();
            return $"galrotro_repair: applied {done}/{planned.Count}, snapshot '{name}' saved first - galrotro_restore {name} undoes it.";
        }

        /// <summary>Turn findings into concrete, individually-logged writes.</summary>
        private static List<RepairAction> PlanActions()
        {
            // A portal listed in several findings can get several actions, one for each category
            // with a remedy. Grouped categories such as OverCap, DuplicateName or Unowned match no
            // case and add nothing.
            var list = new List<RepairAction>();

            foreach (var f in _findings)
            {
                foreach (var id in f.Portals)
                {
                    // Each ZDO is looked up again by id, so a portal removed since the scan is
                    // dropped here.
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo == null || !zdo.IsValid()) continue;

                    string name = zdo.GetString(ZDOVars.s_tag, "");
                    string where = Where(zdo);

                    switch (f.Category)
                    {
                        case "Buried":
                        {
                            // Captures the id rather than the ZDO. LiftToGround fetches the ZDO
                            // and re-probes the ground at apply time.
                            list.Add(new RepairAction
                            {
                                Portal = id,
                                Description = $"lift '{name}' at {where} to the ground",
                                Apply = () => LiftToGround(id)
                            });
                            break;
                        }
                        case "OversizedPhoto":
                        {
                            // Writes an empty array instead of removing the key. An empty photo is
                            // treated as no photo both by the snapshot's HasPhoto test and by
                            // Restore's put-back test.
                            list.Add(new RepairAction
                            {
                                Portal = id,
                                StripsPhoto = true,
                                Description = $"strip the oversized photograph from '{name}' at {where} " +
                                              "(kept beside the snapshot; re-photographed on a later pass)",
                                Apply = () => ServerPeers.ClaimAndWrite(zdo, z =>
                                    z.Set("PortalSnapshot", new byte[0]))
                            });
                            break;
                        }
                        case "UnknownIcon":
                        {
                            // The empty string is the value Scan treats as "no icon", so a cleared
                            // portal is not flagged again.
                            list.Add(new RepairAction
                            {
                                Portal = id,
                                Description = $"clear the unknown icon '{zdo.GetString("GalrotroPinIcon", "")}' from '{name}' at {where}",
                                Apply = () => ServerPeers.ClaimAndWrite(zdo, z => z.Set("GalrotroPinIcon", ""))
                            });
                            break;
                        }
                        case "StrayCorpseGate":
                        {
                            // Captures the ZDO found while planning, not the id.
                            list.Add(new RepairAction
                            {
                                Portal = id,
                                Description = $"remove the stray corpse gate at {where}",
                                // Through PortalMint, not a raw ZDO destroy.
                                Apply = () => PortalMint.Destroy(zdo)
                            });
                            break;
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>Lift a buried portal onto the ground it stands on - position only, everything
        /// else the player set is left byte-for-byte.</summary>
        private static void LiftToGround(ZDOID id)
        {
            // Re-fetches and re-probes when it runs, so it acts on the world as it is now rather
            // than as it was at scan time.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsValid() || !GroundProbe.Ready) return;

            Vector3 pos = zdo.GetPosition();
            var probe = new GroundProbe();
            // The target is 3 cm above the probed surface. With ground at 30.0, a portal at y 28.5
            // is moved to (x, 30.03, z). If the ground now reads at or below the portal, for
            // example because an earlier action already lifted it, nothing is written.
            float ground = probe.HeightAt(pos.x, pos.z) + 0.03f;
            if (ground <= pos.y) return; // Re-probed: already clear, do not write.

            // Only the position changes: x and z are kept, and rotation and every other field are
            // not touched.
            ServerPeers.ClaimAndWrite(zdo, z => z.SetPosition(new Vector3(pos.x, ground, pos.z)));
        }

        // ------------------------------------------------------------------
        // Snapshot / restore
        // ------------------------------------------------------------------

        private static string SnapshotDir => Path.Combine(Paths.ConfigPath, "EvnoBex", "snapshots");

        /// <summary>The stable per-portal key a snapshot and a restore both use: where the portal
        /// stands, to the nearest half metre. A portal that never moves keeps its key.</summary>
        public static string PositionId(Vector3 p)
        {
            // x and z are rounded to the nearest 0.5 m, and y is ignored. For example, x 12.3
            // doubles to 24.6, rounds to 25 and halves to 12.5; z -7.76 becomes -15.52, then -16,
            // then -8.0, giving "12.5:-8.0". Lifting a portal changes only y, so it keeps its key
            // across a repair. Two portals in the same half-metre cell share a key.
            return $"{Mathf.Round(p.x * 2f) / 2f:0.0}:{Mathf.Round(p.z * 2f) / 2f:0.0}";
        }

        /// <summary>Write a snapshot of every portal. <paramref name="savePhotosFor"/> names the
        /// portals whose photograph is about to be stripped, so THOSE bytes survive their own repair.</summary>
        public static string TakeSnapshot(string name, HashSet<ZDOID> savePhotosFor)
        {
            if (ZDOMan.instance == null) return "no world loaded";

            try
            {
                // A missing name gets a "manual-" prefix, which PruneAutoSnapshots never matches,
                // so such snapshots are kept. Only invalid file-name characters are replaced.
                string safe = Sanitize(string.IsNullOrEmpty(name) ? "manual-" + Stamp() : name);

                // WorldUid is recorded so Restore can refuse a snapshot from another world. It is
                // 0 when ZNet is not up, and Restore treats 0 as unknown.
                var file = new SnapshotFile
                {
                    CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Source = "EvnoBex 1.6.1",
                    WorldName = ZNet.instance != null ? ZNet.instance.GetWorldName() : "",
                    WorldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L
                };

                // Creating a folder that already exists does nothing, so this runs before every
                // snapshot.
                Directory.CreateDirectory(SnapshotDir);
                int photos = 0;

                foreach (ZDO zdo in PlacementPatch.GetAllPortals(false, false))
                {
                    if (zdo == null || !zdo.IsValid()) continue;

                    Vector3 pos = zdo.GetPosition();
                    var photo = zdo.GetByteArray("PortalSnapshot", null);
                    // Photograph bytes never go into the JSON; only their presence and size are
                    // recorded.
                    var entry = new SnapshotEntry
                    {
                        Id = PositionId(pos),
                        X = pos.x, Y = pos.y, Z = pos.z,
                        RotY = zdo.GetRotation().eulerAngles.y,
                        Prefab = zdo.GetPrefab(),
                        Name = zdo.GetString(ZDOVars.s_tag, "") ?? "",
                        Creator = zdo.GetLong(ZDOVars.s_creator, 0L),
                        CreatorName = zdo.GetString(ZDOVars.s_creatorName, "") ?? "",
                        Pin = zdo.GetString("PortalPIN", "") ?? "",
                        Icon = zdo.GetString("GalrotroPinIcon", "") ?? "",
                        HasPhoto = photo != null && photo.Length > 0,
                        PhotoBytes = photo != null ? photo.Length : 0
                    };

                    // A .jpg is written only for portals in the caller's set, so a manual or
                    // pre-save snapshot (null set) keeps no photographs.
                    if (entry.HasPhoto && savePhotosFor != null && savePhotosFor.Contains(zdo.m_uid))
                    {
                        // The key's ':' is replaced because colons are not allowed in Windows file
                        // names. Files are named <snapshot>.<key>.jpg, which is the pattern
                        // PruneAutoSnapshots deletes by.
                        string file2 = safe + "." + entry.Id.Replace(':', '_') + ".jpg";
                        File.WriteAllBytes(Path.Combine(SnapshotDir, file2), photo);
                        entry.PhotoFile = file2;
                        photos++;
                    }

                    file.Portals.Add(entry);
                }

                string json = JsonConvert.SerializeObject(file, Formatting.Indented);
                WriteAtomic(Path.Combine(SnapshotDir, safe + ".json"), json);
                // Pruning runs after the new file exists. Since files are sorted newest first,
                // even a retention of 1 keeps the snapshot just written.
                PruneAutoSnapshots();

                Plugin.Log.LogInfo(
                    $"EvnoBex: snapshot '{safe}' written ({file.Portals.Count} portal(s){(photos > 0 ? $", {photos} photograph(s) kept beside it" : "")}).");
                // The "ok - " prefix is both the success flag Run checks and the five characters
                // that Execute's galrotro_snapshot case removes with Substring(5).
                return $"ok - snapshot '{safe}' saved ({file.Portals.Count} portal(s)).";
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: taking a snapshot failed. Reason: {e}");
                // The exception's type name comes first, so this string never begins with "ok".
                return e.GetType().Name + ": " + e.Message;
            }
        }

        private static void WriteAtomic(string path, string content)
        {
            // The whole text is written to a .tmp sibling first and then swapped in, so a failed
            // write leaves the previous snapshot file as it was. A leftover .tmp never appears in
            // listings, which match only *.json.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            if (File.Exists(path))
            {
                // File.Replace needs an existing target, which is why the first write of a name
                // takes the plain Move branch.
                try { File.Replace(tmp, path, null); }
                catch (PlatformNotSupportedException) { File.Delete(path); File.Move(tmp, path); }
            }
            else File.Move(tmp, path);
        }

        /// <summary>Remove the OLDEST scheduled/pre-repair snapshots past the retention cap.
        /// Operator snapshots (typed name) are never pruned - they were asked for on purpose.</summary>
        private static void PruneAutoSnapshots()
        {
            try
            {
                // Keeps at least one, even if the setting is 0 or negative.
                int keep = Mathf.Max(1, Configuration.snapshotRetain.Value);
                if (!Directory.Exists(SnapshotDir)) return;

                // Only names starting with pre-save- or pre-repair- are candidates, sorted newest
                // first by last write time. With a retention of 3 and five such files, the two
                // oldest are removed.
                var auto = Directory.GetFiles(SnapshotDir, "*.json")
                    .Where(p => Path.GetFileName(p).StartsWith("pre-save-", StringComparison.Ordinal)
                             || Path.GetFileName(p).StartsWith("pre-repair-", StringComparison.Ordinal))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .ToList();

                foreach (var old in auto.Skip(keep))
                {
                    try
                    {
                        string stem = Path.GetFileNameWithoutExtension(old);
                        File.Delete(old);
                        // Also removes that snapshot's own photographs, matched by the file-name
                        // stem. A failed delete is ignored so the remaining old files are still
                        // pruned.
                        foreach (var jpg in Directory.GetFiles(SnapshotDir, stem + ".*.jpg"))
                            File.Delete(jpg);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EvnoBex: pruning old snapshots failed (non-fatal). Reason: " + e.Message);
            }
        }

        /// <summary>The snapshot names on disk, in reverse name order, for <c>galrotro_snapshots</c>.</summary>
        public static string[] ListSnapshots()
        {
            try
            {
                // Sorted by name descending with ordinal comparison. Within one prefix the
                // timestamps put the newest first; across prefixes the order follows the prefix
                // letters. Any IO error yields an empty array, which the console reports as "none
                // yet".
                if (!Directory.Exists(SnapshotDir)) return Array.Empty<string>();
                return Directory.GetFiles(SnapshotDir, "*.json")
                    .Select(Path.GetFileNameWithoutExtension)
                    .OrderByDescending(n => n, StringComparer.Ordinal)
                    .ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>Rewrite the snapshot's fields onto the portals the world has now, server-side.
        /// Touches only what differs.</summary>
        public static string Restore(string name, bool recreate)
        {
            if (ZDOMan.instance == null) return "galrotro_restore: no world loaded.";
            if (string.IsNullOrEmpty(name)) return "galrotro_restore: which snapshot? galrotro_snapshots lists them.";

            // Sanitized the same way as when the file was written, so a typed name maps to the
            // same file.
            string path = Path.Combine(SnapshotDir, Sanitize(name) + ".json");
            if (!File.Exists(path)) return "galrotro_restore: no snapshot named '" + name + "' in " + SnapshotDir + ".";

            try
            {
                var file = JsonConvert.DeserializeObject<SnapshotFile>(File.ReadAllText(path));
                if (file == null) return "galrotro_restore: the snapshot file could not be parsed.";

                // Refuses only when both uids are known and differ. A snapshot recorded with uid 0
                // is applied to whatever world is loaded.
                if (ZNet.instance != null && file.WorldUid != 0 && file.WorldUid != ZNet.instance.GetWorldUID())
                    return $"galrotro_restore: refused - that snapshot was taken on a different world (uid {file.WorldUid}, this one is {ZNet.instance.GetWorldUID()}).";

                // Index what exists now, by where it stands.
                var now = new Dictionary<string, ZDO>(StringComparer.Ordinal);
                // If two live portals produce the same key, the later one enumerated replaces the
                // earlier in this index.
                foreach (ZDO zdo in PlacementPatch.GetAllPortals(false, false))
                    if (zdo != null && zdo.IsValid()) now[PositionId(zdo.GetPosition())] = zdo;

                int rewritten = 0, unchanged = 0, missing = 0, recreated = 0, photos = 0;

                foreach (var e in file.Portals)
                {
                    if (!now.TryGetValue(e.Id, out ZDO live))
                    {
                        // Without --recreate, a saved portal with no live match is counted as
                        // missing and left alone.
                        if (!recreate) { missing++; continue; }

                        // Raised with an empty string and creator 0. The name, creator, creator
                        // name, PIN and icon are then written from the entry in the same pass
                        // below.
                        live = PortalMint.Create(new Vector3(e.X, e.Y, e.Z),
                            Quaternion.Euler(0f, e.RotY, 0f), e.Name, "", 0L, false, false);
                        if (live == null) { missing++; continue; }
                        // Added to the index so a later entry with the same key reuses this portal
                        // instead of raising another.
                        now[e.Id] = live;
                        recreated++;
                    }

                    // Set from inside the write callback and read immediately after ClaimAndWrite
                    // returns.
                    bool changed = false;
                    var pos = live.GetPosition();
                    var want = new Vector3(e.X, e.Y, e.Z);

                    ServerPeers.ClaimAndWrite(live, z =>
                    {
                        // Each field is compared first and written only if it differs, so a portal
                        // that already matches gets no writes and counts as unchanged.
                        if ((z.GetString(ZDOVars.s_tag, "") ?? "") != e.Name) { z.Set(ZDOVars.s_tag, e.Name); changed = true; }
                        if (z.GetLong(ZDOVars.s_creator, 0L) != e.Creator) { z.Set(ZDOVars.s_creator, e.Creator); changed = true; }
                        if ((z.GetString(ZDOVars.s_creatorName, "") ?? "") != e.CreatorName)
                        { z.Set(ZDOVars.s_creatorName, e.CreatorName); changed = true; }
                        if ((z.GetString("PortalPIN", "") ?? "") != e.Pin) { z.Set("PortalPIN", e.Pin); changed = true; }
                        if ((z.GetString("GalrotroPinIcon", "") ?? "") != e.Icon) { z.Set("GalrotroPinIcon", e.Icon); changed = true; }

                        // A squared distance above 0.01 means more than 0.1 m apart. A portal
                        // lifted 0.5 m by a repair is therefore moved back to the snapshot height.
                        if ((pos - want).sqrMagnitude > 0.01f) { z.SetPosition(want); changed = true; }

                        // A photograph a repair stripped comes back from the bytes saved beside
                        // the snapshot - but never over one the portal still has.
                        if (!string.IsNullOrEmpty(e.PhotoFile))
                        {
                            var have = z.GetByteArray("PortalSnapshot", null);
                            string from = Path.Combine(SnapshotDir, e.PhotoFile);
                            // The saved bytes are put back only if the portal's photograph is
                            // currently empty and the .jpg still exists, so a newer photograph is
                            // never overwritten.
                            if ((have == null || have.Length == 0) && File.Exists(from))
                            {
                                z.Set("PortalSnapshot", File.ReadAllBytes(from));
                                photos++;
                                changed = true;
                            }
                        }
                    });

                    if (changed) rewritten++; else unchanged++;
                }

                // Rescans so the stored findings reflect the restored fields.
                Scan();

                return $"galrotro_restore '{name}': {rewritten} portal(s) rewritten, {unchanged} already matched, " +
                       $"{missing} missing{(recreate ? "" : " (not recreated; add --recreate)")}, " +
                       $"{recreated} recreated{(photos > 0 ? $", {photos} photograph(s) put back" : "")}.";
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: restore failed. Reason: {e}");
                return "galrotro_restore: failed - " + e.GetType().Name + ": " + e.Message;
            }
        }

        private static string Sanitize(string name)
        {
            // Each invalid file-name character becomes '_', so "a/b" is stored and looked up as
            // "a_b". Spaces and dots are kept.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        // ------------------------------------------------------------------
        // Console command plumbing
        // ------------------------------------------------------------------

        public static string Execute(string line)
        {
            try
            {
                // Splits on spaces and lower-cases the verb. Flags are recognised anywhere after
                // the verb, and the target is the first token not starting with "--". For example,
                // "galrotro_restore --recreate pre-repair-X" gives target pre-repair-X with
                // recreate true.
                string[] tokens = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0) return "galrotro: nothing to do.";

                string verb = tokens[0].ToLowerInvariant();
                bool apply = tokens.Skip(1).Any(t => t.Equals("--apply", StringComparison.OrdinalIgnoreCase));
                bool recreate = tokens.Skip(1).Any(t => t.Equals("--recreate", StringComparison.OrdinalIgnoreCase));
                string target = tokens.Skip(1).FirstOrDefault(t => !t.StartsWith("--", StringComparison.Ordinal));

                switch (verb)
                {
                    case "galrotro_health":
                        // Always rescans, so galrotro_health shows the world as it is now.
                        Scan();
                        LogSummary("on-demand scan");
                        return Report();

                    case "galrotro_repair":
                        // Scans only if no scan has ever completed. Otherwise it repairs from the
                        // stored findings, which may be up to one scan interval old.
                        if (_lastScanUtc == DateTime.MinValue) Scan();
                        return Run(apply);

                    case "galrotro_snapshot":
                    {
                        string snap = TakeSnapshot(target, null);
                        // Strips the "ok - " prefix so the reply reads as the snapshot's own
                        // message.
                        return snap.StartsWith("ok", StringComparison.Ordinal) ? "galrotro_snapshot: " + snap.Substring(5) : "galrotro_snapshot: failed - " + snap;
                    }

                    case "galrotro_snapshots":
                    {
                        string[] names = ListSnapshots();
                        return names.Length == 0
                            ? "galrotro_snapshots: none yet (they go in " + SnapshotDir + ")."
                            : $"galrotro_snapshots: {names.Length} in {SnapshotDir}\n" + string.Join("\n", names);
                    }

                    case "galrotro_restore":
                        return Restore(target, recreate);

                    default:
                        return "galrotro: unknown verb '" + verb + "'.";
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: '{line}' failed. Reason: {e}");
                // The reply carries no exception detail; the full exception goes to the server log
                // above.
                return line + ": failed - see the server log.";
            }
        }

        /// <summary>
        /// Acts only on the server. The sender must pass the admin check before anything runs, and
        /// both a refusal and the result are routed back to that sender alone. Execute runs against
        /// the server's world, so clients see server-side results.
        /// </summary>
        private static void RPC_Ops(long sender, string line)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                if (!ServerPeers.IsAdminPeer(sender, out string who))
                {
                    Plugin.Log.LogWarning($"EvnoBex: refused '{line}' from {who} - not on the adminlist.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, OpsReplyRpc,
                        line + ": the server refused - you are not on its adminlist.");
                    return;
                }

                Plugin.Log.LogInfo($"EvnoBex: '{line}' via {who}.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, OpsReplyRpc, Execute(line));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"EvnoBex: {nameof(RPC_Ops)} failed (non-fatal). Reason: {e}");
            }
        }

        /// <summary>
        /// Runs on the peer that sent the command. It prints the reply to the local console if one
        /// exists and always logs it.
        /// </summary>
        private static void RPC_OpsReply(long sender, string text)
        {
            try
            {
                if (Console.instance != null) Console.instance.Print(text);
                Plugin.Log.LogInfo("EvnoBex: " + text);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"EvnoBex: {nameof(RPC_OpsReply)} failed (non-fatal). Reason: {e}");
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal_Postfix()
        {
            try
            {
                // Guarded so commands are registered only once, however many times InitTerminal
                // runs.
                if (_registered) return;
                _registered = true;

                Register("galrotro_health", "scans every portal in the world for trouble - buried gates, oversized " +
                         "photographs, unknown icons, players over the cap, stray corpse gates - and lists what it found.");
                Register("galrotro_repair", "[--apply] - fixes what galrotro_health found. Without --apply it only " +
                         "reports what it would do; with --apply it writes, after taking a snapshot.");
                Register("galrotro_snapshot", "[name] - saves every portal's name, PIN, icon, builder and position " +
                         "to BepInEx/config/EvnoBex/snapshots.");
                Register("galrotro_snapshots", "lists the saved snapshots.");
                Register("galrotro_restore", "<name> [--recreate] - puts every portal back the way the snapshot has " +
                         "it; --recreate also raises portals that have since vanished.");

                Plugin.Log.LogInfo("EvnoBex: console commands " +
                                   "galrotro_health / galrotro_repair / galrotro_snapshot / galrotro_snapshots / galrotro_restore registered.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"EvnoBex: could not register the portal health console commands. Reason: {e}");
            }
        }

        private static void Register(string command, string description)
        {
            // The ConsoleCommand object is not kept here. Each command hands its full typed line
            // to RunCommand, where Execute parses the verb again.
            new Terminal.ConsoleCommand(command, description, (Terminal.ConsoleEventArgs args) => RunCommand(args));
        }

        /// <summary>
        /// On the server the line runs locally and the answer is shown at once. On a client only
        /// "Asking the server..." is shown here; the real answer arrives later through
        /// RPC_OpsReply, not through args.
        /// </summary>
        private static void RunCommand(Terminal.ConsoleEventArgs args)
        {
            try
            {
                // FullLine includes the verb, which Execute parses again to pick the command.
                string line = args == null ? "" : (args.FullLine ?? "");

                // Checked on both client and server, so a client at the main menu gets an answer
                // without any RPC being sent.
                if (ZNet.instance == null || ZDOMan.instance == null)
                {
                    Say(args, "galrotro: no world loaded.");
                    return;
                }

                if (ZNet.instance.IsServer())
                {
                    Say(args, Execute(line));
                    return;
                }

                Say(args, "Asking the server...");
                ZRoutedRpc.instance?.InvokeRoutedRPC(OpsRpc, new object[] { line });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the console command failed. Reason: {e}");
                Say(args, "galrotro: failed - see the log.");
            }
        }

        private static void Say(Terminal.ConsoleEventArgs args, string msg)
        {
            // Console output is best effort; the message is still logged even if the console write
            // throws.
            try { if (args != null && args.Context != null) args.Context.AddString(msg); }
            catch { }
            Plugin.Log.LogInfo("EvnoBex: " + msg);
        }

        // ------------------------------------------------------------------
        // Snapshot wire shape
        // ------------------------------------------------------------------

        /// <summary>One portal as the snapshot remembers it: the ZDO fields a player set, plus a
        /// position <see cref="Id"/> that is stable across restarts because it is place, not identity.</summary>
        public sealed class SnapshotEntry
        {
            /// <summary>
            /// The key PositionId produced from the portal's x and z when the snapshot was taken;
            /// Restore matches live portals against it.
            /// </summary>
            public string Id = "";
            /// <summary>
            /// Restore uses RotY only when raising a missing portal; it does not rewrite the
            /// rotation of portals that still exist.
            /// </summary>
            public float X, Y, Z, RotY;
            public int Prefab;
            public string Name = "";
            public long Creator;
            public string CreatorName = "";
            public string Pin = "";
            public string Icon = "";
            /// <summary>
            /// Record only whether a photograph existed and its size; the bytes themselves are
            /// never in the JSON.
            /// </summary>
            public bool HasPhoto;
            public int PhotoBytes;
            /// <summary>
            /// Empty unless a .jpg was saved beside the snapshot for this portal. Restore tries to
            /// put a photograph back only when this is set.
            /// </summary>
            public string PhotoFile = "";
        }

        /// <summary>
        /// The whole JSON document, written with indentation. Restore reads only WorldUid and
        /// Portals from it.
        /// </summary>
        public sealed class SnapshotFile
        {
            public int SchemaVersion = 1;
            public string CreatedUtc = "";
            public string Source = "";
            public string WorldName = "";
            /// <summary>
            /// 0 means the world was unknown at snapshot time, and Restore then skips its world
            /// check.
            /// </summary>
            public long WorldUid;
            public List<SnapshotEntry> Portals = new List<SnapshotEntry>();
        }
    }
}
