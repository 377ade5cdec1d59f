using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EvnoBex;
using ServerSync;
using Xunit;

namespace EvnoBex.Tests
{
    // The settings file as the plug-in binds it (job 1) and the config migration (job 2), driven as the plug-in runs:
    // Paths rooted in a temp folder, then new ConfigFile(path, true) and Configuration.Init.
    public class ConfigurationTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "evnobex-cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Paths.SetRoot(_root);
            Plugin.Log = new ManualLogSource("EvnoBex");
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static string CfgPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGUID + ".cfg");

        private static ConfigFile Load()
        {
            var cfg = new ConfigFile(CfgPath, true);
            Configuration.Init(cfg);
            return cfg;
        }

        private static FieldInfo[] EntryFields() => typeof(Configuration)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
            .ToArray();

        [Fact]
        public void Init_OnEmptyFolder_WritesEveryKey()
        {
            Assert.False(File.Exists(CfgPath));
            Load();

            Assert.True(File.Exists(CfgPath));
            string[] lines = File.ReadAllLines(CfgPath);
            FieldInfo[] fields = EntryFields();
            Assert.True(fields.Length >= 60, $"only {fields.Length} entries");
            foreach (FieldInfo f in fields)
            {
                var entry = (ConfigEntryBase)f.GetValue(null);
                Assert.NotNull(entry);
                string key = char.ToUpperInvariant(f.Name[0]) + f.Name.Substring(1);
                Assert.Equal(key, entry.Definition.Key);
                Assert.Contains(lines, l => l.StartsWith(key + " = ", StringComparison.Ordinal));
            }
            Assert.Equal("0 - Meta", Configuration.configVersion.Definition.Section);
            Assert.Equal("6 - Corpse Run", Configuration.corpseRunMaxGraveAgeMinutes.Definition.Section);
            Assert.Contains("ConfigVersion = 2", lines);
            Assert.Empty(Directory.GetFiles(Paths.ConfigPath, "*.bak"));
            Assert.NotNull(Configuration.configSync);
        }

        [Fact]
        public void Init_OnVersion1File_BacksUpAndCarriesTheRenamedKey()
        {
            string old = "[0 - Meta]\nConfigVersion = 1\n\n[6 - Corpse Run]\nCorpseRunTtlMinutes = 45\n";
            File.WriteAllText(CfgPath, old);

            Load();

            Assert.True(File.Exists(CfgPath + ".v1.bak"));
            Assert.Equal(old, File.ReadAllText(CfgPath + ".v1.bak"));
            Assert.Equal(45f, Configuration.corpseRunMaxGraveAgeMinutes.Value);
            string[] lines = File.ReadAllLines(CfgPath);
            Assert.Contains("CorpseRunMaxGraveAgeMinutes = 45", lines);
            Assert.Contains("ConfigVersion = 2", lines);
            Assert.Equal(45f, new ConfigFile(CfgPath, false).Bind("6 - Corpse Run", "CorpseRunMaxGraveAgeMinutes", 0f).Value);
        }

        [Fact]
        public void Init_OnVersion2File_MakesNoBackup()
        {
            File.WriteAllText(CfgPath, "[0 - Meta]\nConfigVersion = 2\n\n[6 - Corpse Run]\nCorpseRunMaxGraveAgeMinutes = 20\n");

            Load();

            Assert.Empty(Directory.GetFiles(Paths.ConfigPath, "*.bak"));
            Assert.Equal(20f, Configuration.corpseRunMaxGraveAgeMinutes.Value);
            Assert.Contains("ConfigVersion = 2", File.ReadAllLines(CfgPath));
        }

        [Fact]
        public void ConfigFile_RoundTripsValues_KeepsUnboundLines_RaisesSettingChanged()
        {
            string path = Path.Combine(Paths.ConfigPath, "roundtrip.cfg");
            File.WriteAllText(path, "[A]\nColour = FF000080\nMode = bypassall\nOther = kept\n");
            var cfg = new ConfigFile(path, true);
            ConfigEntry<UnityEngine.Color> colour = cfg.Bind("A", "Colour", UnityEngine.Color.white, "c");
            ConfigEntry<FilterMode> mode = cfg.Bind("A", "Mode", FilterMode.None, "m");
            ConfigEntry<string> text = cfg.Bind("B", "Text", "a\nb", "t");
            ConfigEntry<int> range = cfg.Bind("B", "Range", 5, new ConfigDescription("r", new AcceptableValueRange<int>(1, 10)));
            Assert.Equal(new UnityEngine.Color(1f, 0f, 0f, 128f / 255f), colour.Value);
            Assert.Equal(FilterMode.BypassAll, mode.Value);

            int entryEvents = 0, fileEvents = 0;
            range.SettingChanged += (s, e) => entryEvents++;
            cfg.SettingChanged += (s, e) => fileEvents++;
            range.Value = 50;
            Assert.Equal(10, range.Value);
            range.Value = 10;
            Assert.Equal(1, entryEvents);
            Assert.Equal(1, fileEvents);

            var again = new ConfigFile(path, false);
            Assert.Equal("kept", again.OrphanedEntries[new ConfigDefinition("A", "Other")]);
            Assert.False(again.ContainsKey(new ConfigDefinition("a", "other")));
            Assert.Equal("a\nb", again.Bind("B", "Text", "").Value);
            Assert.Equal(10, again.Bind("B", "Range", 0).Value);
            Assert.Equal(colour.Value, again.Bind("A", "Colour", UnityEngine.Color.black).Value);
        }
        // ServerSync: a server sends its synced entries and custom values to a joining peer, then each change.
        [Fact]
        public void ServerSync_Server_SendsFullStateOnJoin_ThenChanges()
        {
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "sync-server.cfg"), true);
            var sync = new ConfigSync("test.sync.server");
            ConfigEntry<bool> locked = cfg.Bind("A", "Lock", true);
            ConfigEntry<int> cap = cfg.Bind("A", "Cap", 3);
            sync.AddLockingConfigEntry(locked);
            sync.AddConfigEntry(cap);
            var index = new CustomSyncedValue<string>(sync, "index", "") { Value = "hello" };
            try
            {
                WorldHost.Start(WorldRole.Dedicated, Path.Combine(_root, "world"));
                ZNetPeer peer = WorldHost.AddPeer("Bob", "bob-host", true, UnityEngine.Vector3.zero);
                List<ZNetPeer.SentRpc> sent = peer.m_sentRpcs.Where(r => r.m_method == sync.RpcName).ToList();
                Dictionary<string, string> state = ConfigSync.Unpack((ZPackage)Assert.Single(sent).m_args[0], out bool admin);
                Assert.True(admin);
                Assert.Equal("hello", state["index"]);
                Assert.Equal("3", state["[A] Cap"]);
                Assert.Equal("true", state["[A] Lock"]);

                cap.Value = 7;
                index.Value = "changed";
                sent = peer.m_sentRpcs.Where(r => r.m_method == sync.RpcName).ToList();
                Assert.Equal(3, sent.Count);
                Assert.Equal("7", ConfigSync.Unpack((ZPackage)sent[1].m_args[0], out _)["[A] Cap"]);
                Assert.Equal("changed", ConfigSync.Unpack((ZPackage)sent[2].m_args[0], out _)["index"]);
            }
            finally
            {
                WorldHost.Stop();
            }
        }

        // ServerSync: a client takes its server's values while the server's lock is on, keeps them out of its own file,
        // returns to its own values when the lock is off, and learns from the server whether it is an admin.
        [Fact]
        public void ServerSync_Client_AppliesServerValuesWhileLocked()
        {
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "sync-client.cfg"), true);
            var sync = new ConfigSync("test.sync.client");
            ConfigEntry<bool> locked = cfg.Bind("A", "Lock", false);
            ConfigEntry<int> cap = cfg.Bind("A", "Cap", 3);
            sync.AddLockingConfigEntry(locked);
            sync.AddConfigEntry(cap);
            var index = new CustomSyncedValue<string>(new ConfigSync("test.sync.client"), "index", "");
            int changes = 0;
            index.ValueChanged += () => changes++;
            try
            {
                WorldHost.Start(WorldRole.Client, Path.Combine(_root, "world"));
                Assert.False(sync.IsAdmin);
                WorldHost.DeliverFromPeer(WorldHost.ServerPeer, sync.RpcName, ConfigSync.Pack(true,
                    new Dictionary<string, string> { ["[A] Lock"] = "true", ["[A] Cap"] = "9", ["index"] = "blob" }));
                Assert.True(sync.IsAdmin);
                Assert.True(sync.IsLocked);
                Assert.Equal(9, cap.Value);
                Assert.Equal("blob", index.Value);
                Assert.Equal(1, changes);
                Assert.Contains("Cap = 3", File.ReadAllLines(cfg.ConfigFilePath));

                WorldHost.DeliverFromPeer(WorldHost.ServerPeer, sync.RpcName, ConfigSync.Pack(true,
                    new Dictionary<string, string> { ["[A] Lock"] = "false" }));
                Assert.Equal(3, cap.Value);
            }
            finally
            {
                WorldHost.Stop();
            }
        }
    }
}
