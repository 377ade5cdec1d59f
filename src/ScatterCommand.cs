using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// galrotro_scatter - raises test portals at random land spots across the world (default 25 of them within
    /// 2000m), so the destination list can be tested without building them by hand. Every 5th one is PIN-locked
    /// (1234) so locked portals get exercised too. galrotro_scatterclear removes them again.
    ///
    /// Each portal is a plain instantiated portal_wood with its network view, placed on land only (sampled height
    /// above the sea level), named after its biome, stamped with the local player as creator and flagged with a
    /// scatter marker so the clear command can find it.
    /// </summary>
    [HarmonyPatch]
    public static class ScatterCommand
    {
        private const string ScatterKey = "GalrotroScattered"; // marks a portal as raised by the scatter command
        private const string ScatterPin = "1234";            // PIN applied to every 5th scattered portal
        private const int LockEvery = 5;
        private const float MinSeparation = 64f;             // keep them from overlapping
        private const int MaxPerCommand = 500;
        private const int PlacementAttempts = 40;            // land-sample tries per portal before skipping it
        private const int PerFrame = 4;                      // portals raised per coroutine tick (keeps the frame responsive)

        private static bool _registered;
        private static Coroutine _running;    // the in-flight scatter, so a second run can't stack on top of it

        // Whole-world clear - galrotro_scatterclear on a CLIENT can't sweep the host's world, so it asks the server
        // over a routed RPC and the server sweeps its own world (its answer carries a count). A host running the
        // command clears its own world directly.
        private const string ClearRpc = "EvnoBex_ScatterClear";
        private const string ClearReplyRpc = "EvnoBex_ScatterCleared";
        public static void OnZNetStart()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register(ClearRpc, new Action<long>(RPC_ScatterClear));
            ZRoutedRpc.instance.Register<int>(ClearReplyRpc, new Action<long, int>(RPC_ScatterCleared));
        }

        // Server side: wipe every scattered portal on the world, then tell the asker SPECIFICALLY how many there
        // were (a reply, not a broadcast). Only askers on the adminlist are served; others get -1.
        private static void RPC_ScatterClear(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ZNetPeer asker = ZNet.instance.GetPeer(sender);
                string host = asker != null && asker.m_socket != null ? asker.m_socket.GetHostName() : "";
                if (!ZNet.instance.ListContainsId(ZNet.instance.m_adminList, host))
                {
                    Plugin.Log.LogWarning($"EvnoBex: refused a scatter-clear from {host} - not on the adminlist.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearReplyRpc, -1);
                    return;
                }
                int removed = SweepScattered();
                Plugin.Log.LogInfo($"EvnoBex: galrotro_scatterclear (via {host}): removed {removed} scattered portal(s) server-side.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearReplyRpc, removed);
            }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(RPC_ScatterClear)} failed (non-fatal). Reason: {e}"); }
        }

        // Client side of the cross-client clear: print the server-confirmed count.
        private static void RPC_ScatterCleared(long sender, int removed)
        {
            try
            {
                string msg = removed < 0
                    ? "galrotro_scatterclear: the server refused - you are not on its adminlist."
                    : $"galrotro_scatterclear: the server removed {removed} scattered portal(s) across the whole world.";
                if (Console.instance != null) Console.instance.Print(msg);
                Plugin.Log.LogInfo($"EvnoBex: {msg}");
            }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(RPC_ScatterCleared)} failed (non-fatal). Reason: {e}"); }
        }

        // ---- console commands (registered once the terminal exists) ---------------------------------
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal_Postfix()
        {
            try
            {
                if (_registered) return;
                _registered = true;
                new Terminal.ConsoleCommand("galrotro_scatter",
                    $"[count] [radius] - raises test portals at random spots across the world (default 25 within 2000m). Every {LockEvery}th is PIN-locked with {ScatterPin}.",
                    args => RunScatter(args), isCheat: true);
                new Terminal.ConsoleCommand("galrotro_scatterclear",
                    "removes every portal raised by galrotro_scatter, leaving real ones alone.",
                    args => RunClear(args), isCheat: true);
                Plugin.Log.LogInfo("EvnoBex: console commands galrotro_scatter / galrotro_scatterclear registered.");
            }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: could not register the scatter console commands. Reason: {e}"); }
        }

        // Echo to the console window AND the log.
        private static void Say(Terminal.ConsoleEventArgs args, string msg)
        {
            try { if (args != null && args.Context != null) args.Context.AddString(msg); } catch { /* the log is the fallback */ }
            Plugin.Log.LogInfo($"EvnoBex: {msg}");
        }

        private static void RunScatter(Terminal.ConsoleEventArgs args)
        {
            try
            {
                if (ZNetScene.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null)
                { Say(args, "galrotro_scatter: no world loaded."); return; }
                if (_running != null) { Say(args, "galrotro_scatter: already scattering - let it finish first."); return; }

                int count = 25; float radius = 2000f;
                if (args.Length > 1 && int.TryParse(args[1], out int typedCount)) count = typedCount;
                if (args.Length > 2 && float.TryParse(args[2], out float typedRadius)) radius = typedRadius;
                count = Mathf.Clamp(count, 1, MaxPerCommand);
                radius = Mathf.Clamp(radius, 50f, 10000f);

                GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
                if (prefab == null) { Say(args, "galrotro_scatter: could not find the portal_wood prefab."); return; }

                Say(args, $"galrotro_scatter: raising {count} portals within {radius:0}m...");
                _running = Plugin.Instance.StartCoroutine(ScatterRoutine(args, prefab, count, radius));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: galrotro_scatter failed. Reason: {e}");
                Say(args, "galrotro_scatter: failed - see the log.");
            }
        }

        private static IEnumerator ScatterRoutine(Terminal.ConsoleEventArgs args, GameObject prefab, int count, float radius)
        {
            yield return null; // a run that never yields would clear _running before RunScatter stores it, refusing every later scatter
            var placed = new List<Vector3>();
            string creator = "Scattered";
            try { if (Player.m_localPlayer != null) creator = Player.m_localPlayer.GetPlayerName(); } catch { /* fine */ }

            int made = 0, locked = 0, skipped = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 spot;
                if (!FindSpot(radius, placed, out spot)) { skipped++; continue; }

                if (Raise(prefab, spot, made + 1, creator, locked: (made + 1) % LockEvery == 0))
                {
                    placed.Add(spot);
                    made++;
                    if (made % LockEvery == 0) locked++;
                }
                else skipped++;

                if (made % PerFrame == 0) yield return null;
            }

            _running = null;
            Say(args, $"galrotro_scatter: raised {made} portal(s), {locked} of them PIN-locked with {ScatterPin}"
                      + (skipped > 0 ? $" ({skipped} spot(s) rejected as water or too crowded)." : "."));
            Say(args, "The destination list refreshes on the server's next index publish - within PortalIndexRefreshSeconds.");
        }

        // A random land spot within `radius` of world centre, at least MinSeparation from the ones already placed.
        // Sampled heights are judged against the live sea level, so an island world still yields spots on islands.
        private static bool FindSpot(float radius, List<Vector3> placed, out Vector3 pos)
        {
            pos = Vector3.zero;
            float seaLevel = GroundProbe.WaterLevel;
            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                // uniform over the disc area (sqrt on the radius) rather than clumping at the centre
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = Mathf.Sqrt(UnityEngine.Random.value) * radius;
                float x = Mathf.Cos(angle) * distance, z = Mathf.Sin(angle) * distance;
                float ground = WorldGenerator.instance.GetHeight(x, z);
                if (ground <= seaLevel + 1f) continue; // underwater or no solid ground - try again

                var candidate = new Vector3(x, ground + 0.05f, z);
                bool crowded = false;
                foreach (Vector3 other in placed)
                    if (Vector3.Distance(other, candidate) < MinSeparation) { crowded = true; break; }
                if (crowded) continue;

                pos = candidate;
                return true;
            }
            return false;
        }

        // One portal: instantiate it, then write its tag, creator, optional PIN and scatter marker into its ZDO.
        private static bool Raise(GameObject prefab, Vector3 pos, int number, string creator, bool locked)
        {
            GameObject go = null;
            try
            {
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                go = UnityEngine.Object.Instantiate(prefab, pos, rot);

                ZNetView znv = go.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid())
                { if (go != null) UnityEngine.Object.Destroy(go); return false; }

                ZDO zdo = znv.GetZDO();
                Heightmap.Biome biome = Heightmap.Biome.None;
                try { biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false); } catch { /* fine */ }

                zdo.Set(ZDOVars.s_tag, $"{biome} Gate {number:000}");
                zdo.Set(ZDOVars.s_creatorName, creator);
                if (locked) zdo.Set("PortalPIN", ScatterPin);
                zdo.Set(ScatterKey, true);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not raise a scattered portal at {pos}. Reason: {e}");
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        private static void RunClear(Terminal.ConsoleEventArgs args)
        {
            try
            {
                if (ZDOMan.instance == null) { Say(args, "galrotro_scatterclear: no world loaded."); return; }
                bool isServer = ZNet.instance != null && ZNet.instance.IsServer();

                // Local sweep first (instant visual feedback, and covers a host sweeping its own world). On a
                // dedicated server's console this IS the whole world, so it's already authoritative.
                int removed = SweepScattered();
                Say(args, $"galrotro_scatterclear: removed {removed} scattered portal(s) held locally.");

                // A connected client can only see what it holds - the host's world still carries them, so ask the
                // server to sweep it and it reports its own (possibly larger) count back.
                if (!isServer)
                {
                    Say(args, "Asking the server to sweep the rest of the world...");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(ClearRpc);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: galrotro_scatterclear failed. Reason: {e}");
                Say(args, "galrotro_scatterclear: failed - see the log.");
            }
        }

        // Destroy every portal flagged by the scatter command: through its instance when one is loaded, else by
        // taking ownership of the ZDO and destroying it.
        private static int SweepScattered()
        {
            int removed = 0;
            foreach (ZDO zdo in PlacementPatch.GetAllPortals(false, false))
            {
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool(ScatterKey, false)) continue;
                try
                {
                    ZNetView znv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (znv != null && znv.IsValid())
                        ZNetScene.instance.Destroy(znv.gameObject);
                    else
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    removed++;
                }
                catch (Exception e) { Plugin.Log.LogError($"EvnoBex: could not remove scattered portal {zdo.m_uid}. Reason: {e}"); }
            }
            return removed;
        }
    }
}
