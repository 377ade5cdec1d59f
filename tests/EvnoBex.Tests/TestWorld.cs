using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EvnoBex;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex.Tests
{
    // Loads the plug-in as BepInEx does into a fresh stand-in world, one per test; Dispose tears both down.
    public sealed class TestWorld : IDisposable
    {
        public readonly string Folder;
        public readonly Plugin Plugin;

        public string ConfigFilePath => Path.Combine(Paths.ConfigPath, Plugin.PluginGUID + ".cfg");

        // config: lines written to the .cfg before the plug-in loads, e.g. "[2 - Portals]\nMaxPortalsPerPlayer = 2".
        public TestWorld(WorldRole role = WorldRole.Host, string config = null, string playerName = "Tester")
        {
            Reset();
            Folder = Path.Combine(Path.GetTempPath(), "evnobex-test-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Path.Combine(Folder, "BepInEx"));
            if (config != null) File.WriteAllText(ConfigFilePath, config);
            Plugin = Chainloader.LoadPlugin<Plugin>(Path.Combine(Paths.PluginPath, "EvnoBex.dll"));
            WorldHost.Start(role, Path.Combine(Folder, "worlds"), playerName: playerName);
            WorldHost.Run(2);
        }

        public static List<string> Log => ManualLogSource.Lines.Select(l => l.Text).ToList();

        public static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Text.Contains(text));

        public void Run(int frames) => WorldHost.Run(frames);

        public void RunFor(float seconds) => EngineLoop.RunFor(seconds);

        // Types a line at the game's console and steps a few frames; returns what the console printed meanwhile.
        public List<string> Command(string line, int frames = 5)
        {
            int before = global::Console.instance.m_lines.Count;
            global::Console.instance.TryRunCommand(line);
            WorldHost.Run(frames);
            return global::Console.instance.m_lines.Skip(before).ToList();
        }

        private static void Reset()
        {
            if (WorldHost.Running) WorldHost.Stop();
            EngineLoop.Reset();
            new Harmony(Plugin.PluginGUID).UnpatchAll(Plugin.PluginGUID);
            ManualLogSource.ClearLines();
            UnityEngine.Random.InitState(1234);
            // The favourites are read once per process: each test starts as a fresh process would.
            AccessTools.Field(typeof(Favorites), "_loaded").SetValue(null, false);
            ((HashSet<string>)AccessTools.Field(typeof(Favorites), "Keys").GetValue(null)).Clear();
            // The portal index and icon catalogue are static synced values: no world's are left for the next.
            if (Configuration.configSync == null) return;
            PortalRegistry.SyncedIndex.Value = "";
            GalrotroPinLibrary.SyncedCatalogue.Value = "";
        }

        public void Dispose()
        {
            Reset();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
