using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Admin tooling for testing the network at a real scale.
    ///
    /// galrotro_scatter [count] [radius]   default 25 within 2000m of
    /// centre. galrotro_scatterclear removes what it made.
    ///
    /// Every FIFTH portal is raised PIN-locked with "1234" so the
    /// PIN gate can be exercised in the same sweep.
    ///
    /// Scattered portals are tagged with GalrotroScattered so the sweep
    /// finds exactly its own.
    /// </summary>
    [HarmonyPatch]
    public static class ScatterCommand
    {
        private const string ScatterKey = "GalrotroScattered";
        private const string ScatterPin = "1234";
        private const int LockEvery = 5;
        private const float MinSeparation = 64f;
        private const int MaxPerCommand = 500;
        private const int PlacementAttempts = 40;
        /// <summary>Spread the ZDO creation across frames so 500
        /// raised at once does not stall the game.</summary>
        private const int PerFrame = 4;

        private static bool _registered;
        private static Coroutine _running;

        // ---- Removing placed portals on a DEDICATED server ----
        //
        // A dedicated server executes the sweep itself when asked over
        // an RPC. The server checks the sender against its OWN
        // adminlist; the peer's say-so is never trusted.

        private const string ClearRpc = "EvnoBex_ScatterClear";
        private const string ClearReplyRpc = "EvnoBex_ScatterCleared";

        public static void OnZNetStart()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register(ClearRpc, new Action<long>(RPC_ScatterClear));
            ZRoutedRpc.instance.Register<int>(ClearReplyRpc, new Action<long, int>(RPC_ScatterCleared));
        }

        private static void RPC_ScatterClear(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                string host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
                if (!ZNet.instance.ListContainsId(ZNet.instance.m_adminList, host))
                {
                    Plugin.Log.LogWarning("EvnoBex: refused a scatter-clear from " + host
                        + " - not on the adminlist.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearReplyRpc, -1);
                    return;
                }

                int removed = SweepScattered();
                Plugin.Log.LogInfo(string.Format(
                    "EvnoBex: galrotro_scatterclear (via {0}): removed {1} scattered portal(s) server-side.",
                    host, removed));
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearReplyRpc, removed);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}",
                    nameof(RPC_ScatterClear), ex));
            }
        }

        private static void RPC_ScatterCleared(long sender, int removed)
        {
            try
            {
                string msg = removed < 0
                    ? "galrotro_scatterclear: the server refused - you are not on its adminlist."
                    : string.Format("galrotro_scatterclear: the server removed {0} scattered portal(s) across the whole world.", removed);
                if (Console.instance != null) Console.instance.Print(msg);
                Plugin.Log.LogInfo("EvnoBex: " + msg);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}",
                    nameof(RPC_ScatterCleared), ex));
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal_Postfix()
        {
            try
            {
                if (_registered) return;
                _registered = true;

                new Terminal.ConsoleCommand("galrotro_scatter",
                    "[count] [radius] - raises test portals at random spots across the world (default 25 within 2000m). Every "
                    + LockEvery + "th is PIN-locked with 1234.",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        RunScatter(args);
                    },
                    true);

                new Terminal.ConsoleCommand("galrotro_scatterclear",
                    "removes every portal raised by galrotro_scatter, leaving real ones alone.",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        RunClear(args);
                    },
                    true);

                Plugin.Log.LogInfo("EvnoBex: console commands galrotro_scatter / galrotro_scatterclear registered.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: could not register the scatter console commands. Reason: {0}", ex));
            }
        }

        private static void Say(Terminal.ConsoleEventArgs args, string msg)
        {
            try { if (args != null && args.Context != null) args.Context.AddString(msg); }
            catch { }
            Plugin.Log.LogInfo("EvnoBex: " + msg);
        }

        private static void RunScatter(Terminal.ConsoleEventArgs args)
        {
            try
            {
                if (ZNetScene.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null)
                {
                    Say(args, "galrotro_scatter: no world loaded.");
                    return;
                }
                if (_running != null)
                {
                    Say(args, "galrotro_scatter: already scattering - let it finish first.");
                    return;
                }

                int count = 25;
                float radius = 2000f;
                if (args.Length > 1) int.TryParse(args[1], out count);
                if (args.Length > 2) float.TryParse(args[2], out radius);
                count = Mathf.Clamp(count, 1, MaxPerCommand);
                radius = Mathf.Clamp(radius, 50f, 10000f);

                GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
                if (prefab == null)
                {
                    Say(args, "galrotro_scatter: could not find the portal_wood prefab.");
                    return;
                }

                Say(args, string.Format(
                    "galrotro_scatter: raising {0} portals within {1:0}m...", count, radius));

                _running = Plugin.Instance.StartCoroutine(ScatterRoutine(args, prefab, count, radius));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: galrotro_scatter failed. Reason: {0}", ex));
                Say(args, "galrotro_scatter: failed - see the log.");
            }
        }

        private static System.Collections.IEnumerator ScatterRoutine(
            Terminal.ConsoleEventArgs args, GameObject prefab, int count, float radius)
        {
            List<Vector3> placed = new List<Vector3>();
            string creator = "Scattered";
            try { if (Player.m_localPlayer != null) creator = Player.m_localPlayer.GetPlayerName(); }
            catch { }

            int made = 0, locked = 0, skipped = 0;

            for (int i = 0; i < count; i++)
            {
                Vector3 pos;
                if (!FindSpot(radius, placed, out pos))
                {
                    skipped++;
                    continue;
                }

                bool pinLocked = ((made + 1) % LockEvery) == 0;
                if (Raise(prefab, pos, made + 1, creator, pinLocked))
                {
                    placed.Add(pos);
                    made++;
                    if (pinLocked) locked++;
                }
                else
                {
                    skipped++;
                }

                if ((made % PerFrame) == 0) yield return null;
            }

            _running = null;
            Say(args, string.Format(
                "galrotro_scatter: raised {0} portal(s), {1} of them PIN-locked with {2}",
                made, locked, ScatterPin) + (skipped > 0 ? string.Format(" ({0} spot(s) rejected as water or too crowded).", skipped) : "."));
            Say(args, "The destination list refreshes on the server's next index publish - within PortalIndexRefreshSeconds.");
        }

        private static bool FindSpot(float radius, List<Vector3> placed, out Vector3 pos)
        {
            pos = Vector3.zero;
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = Mathf.Sqrt(UnityEngine.Random.value) * radius;
                float x = Mathf.Cos(angle) * dist;
                float z = Mathf.Sin(angle) * dist;

                float ground = WorldGenerator.instance.GetHeight(x, z);
                if (ground <= waterLevel + 1f) continue;

                Vector3 candidate = new Vector3(x, ground + 0.05f, z);

                bool crowded = false;
                foreach (Vector3 p in placed)
                    if (Vector3.Distance(p, candidate) < MinSeparation) { crowded = true; break; }
                if (crowded) continue;

                pos = candidate;
                return true;
            }
            return false;
        }

        private static bool Raise(GameObject prefab, Vector3 pos, int number, string creator, bool locked)
        {
            GameObject go = null;
            try
            {
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                go = UnityEngine.Object.Instantiate(prefab, pos, rot);

                ZNetView znv = go.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid())
                {
                    if (go != null) UnityEngine.Object.Destroy(go);
                    return false;
                }

                ZDO zdo = znv.GetZDO();

                // Biome as a label that means something on the boards.
                Heightmap.Biome biome = (Heightmap.Biome)0;
                try { biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false); }
                catch { }
                zdo.Set(ZDOVars.s_tag, string.Format("{0} Gate {1:000}", biome, number));
                zdo.Set(ZDOVars.s_creatorName, creator);
                if (locked) zdo.Set("PortalPIN", ScatterPin);

                zdo.Set(ScatterKey, true);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format(
                    "EvnoBex: could not raise a scattered portal at {0}. Reason: {1}", pos, ex));
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        private static void RunClear(Terminal.ConsoleEventArgs args)
        {
            try
            {
                if (ZDOMan.instance == null)
                {
                    Say(args, "galrotro_scatterclear: no world loaded.");
                    return;
                }

                bool isServer = ZNet.instance != null && ZNet.instance.IsServer();

                int removed = SweepScattered();
                Say(args, string.Format("galrotro_scatterclear: removed {0} scattered portal(s) held locally.", removed));

                if (!isServer)
                {
                    // The rest of the world lives on the server, so ask
                    // it to do its own sweep. It checks the sender
                    // against ITS OWN adminlist rather than trusting us.
                    Say(args, "Asking the server to sweep the rest of the world...");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(ClearRpc);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: galrotro_scatterclear failed. Reason: {0}", ex));
                Say(args, "galrotro_scatterclear: failed - see the log.");
            }
        }

        // Shared by the console command and the server-side RPC, so the
        // two cannot drift apart.
        private static int SweepScattered()
        {
            int removed = 0;

            foreach (ZDO zdo in PlacementPatch.GetAllPortals(false, false))
            {
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool(ScatterKey)) continue;
                try
                {
                    ZNetView znv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (znv != null && znv.IsValid())
                    {
                        ZNetScene.instance.Destroy(znv.gameObject);
                    }
                    else
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    removed++;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError(string.Format(
                        "EvnoBex: could not remove scattered portal {0}. Reason: {1}", zdo.m_uid, ex));
                }
            }

            return removed;
        }
    }
}
