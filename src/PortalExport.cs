using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace EvnoBex
{
    // What each player has built, written where the bot reads it: every
    // interval, to BepInEx/config/EvnoBex/portals/
    // altetec_portals.json. Server-only and overwritten in place, so the
    // directory cannot grow.
    //
    // An unattributed portal has no creator on record and counts toward no
    // one.
    //
    // CONTRACT between this mod and the bot's read side: the keys are
    // generated_at, source, cap, cap_enabled, total_portals,
    // unattributed_portals, players, and each player record carries
    // player_id, name, online, portal_count, at_cap and over_cap. player_id
    // arrives as an integer, string keys mirror it. online is whether that
    // player is logged on now; offline creators are included too. cap is null
    // and cap_enabled false when plan limits are off.
    public static class PortalExport
    {
        private static Coroutine _routine;

        private static string ExportDir
        {
            get { return Path.Combine(Paths.ConfigPath, "EvnoBex", "portals"); }
        }

        private static string ExportPath
        {
            get { return Path.Combine(ExportDir, "altetec_portals.json"); }
        }

        public static void OnZNetStart()
        {
            try
            {
                Reset();
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return;
                if (!Configuration.enablePortalExport.Value)
                    return;

                _routine = Plugin.Instance.StartCoroutine(ExportRoutine());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not start the portal export (non-fatal). Reason: {e}");
            }
        }

        public static void Reset()
        {
            if (_routine != null && Plugin.Instance != null)
                Plugin.Instance.StopCoroutine(_routine);
            _routine = null;
        }

        private static IEnumerator ExportRoutine()
        {
            while (ZDOMan.instance == null || Game.instance == null)
                yield return null;

            yield return new WaitForSeconds(5f);

            while (true)
            {
                Write();
                yield return new WaitForSeconds(Mathf.Max(15f, Configuration.portalExportIntervalSeconds.Value));
            }
        }

        private static void Write()
        {
            try
            {
                if (ZDOMan.instance == null)
                    return;

                var portals = PlacementPatch.GetAllPortals(false, false);

                // A creator of 0 means none is on record.
                var counts = new Dictionary<long, int>();
                int unattributed = 0;
                foreach (var zdo in portals)
                {
                    long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                    if (creator == 0L)
                    {
                        unattributed++;
                        continue;
                    }
                    counts.TryGetValue(creator, out int so_far);
                    counts[creator] = so_far + 1;
                }

                var online = PlayerNames.OnlinePlayerIDs();
                foreach (var id in online)
                {
                    if (!counts.ContainsKey(id))
                        counts[id] = 0;
                }

                int cap = Configuration.maxPortalsPerPlayer.Value;
                bool capEnabled = cap > 0;

                var players = new Dictionary<string, object>();
                foreach (var pair in counts.OrderByDescending(p => p.Value))
                {
                    players[pair.Key.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>
                    {
                        ["player_id"] = pair.Key,
                        ["name"] = PlayerNames.Get(pair.Key),
                        ["online"] = online.Contains(pair.Key),
                        ["portal_count"] = pair.Value,
                        ["at_cap"] = capEnabled && pair.Value >= cap,
                        ["over_cap"] = capEnabled && pair.Value > cap,
                    };
                }

                // Exactly the contract listed above; adding or renaming a key
                // here is an edit to that contract and to the bot's read side.
                var root = new Dictionary<string, object>
                {
                    ["generated_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    ["source"] = "EvnoBex 1.6.1",
                    ["cap"] = capEnabled ? (object)cap : null,
                    ["cap_enabled"] = capEnabled,
                    ["total_portals"] = portals.Count,
                    ["unattributed_portals"] = unattributed,
                    ["players"] = players,
                };

                Save(JsonConvert.SerializeObject(root, Formatting.Indented));
                Configuration.LogDebug($"Portal export written: {counts.Count} players, {portals.Count} portals.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the portal export could not be built (non-fatal, the previous file stands). Reason: {e}");
            }
        }

        private static void Save(string json)
        {
            Directory.CreateDirectory(ExportDir);
            var tmp = ExportPath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(ExportPath))
                File.Replace(tmp, ExportPath, null);
            else
                File.Move(tmp, ExportPath);
        }
    }
}
