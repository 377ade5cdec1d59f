/*
 * Checks the settings binding and its migration against real files. Each test instance gets its
 * own temp root and log. Load opens the plug-in's settings file with BepInEx and runs
 * Configuration.Init, and the assertions then read the file back from disk. The empty-folder test
 * compares every ConfigEntry field on Configuration with its key and its written line. The other
 * two tests seed version-1 and version-2 files and check the backups and the carried values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EvnoBex;
using Xunit;

namespace EvnoBex.Tests
{
    // The settings file as the plug-in binds it (job 1) and the config migration (job 2), driven as the plug-in runs:
    // Paths rooted in a temp folder, then new ConfigFile(path, true) and Configuration.Init.
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// This gives each test a fresh folder, because xUnit builds a new instance of this class
        /// for each test, so no test sees another's settings file.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "evnobex-cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Paths.SetRoot(_root);
            Plugin.Log = new ManualLogSource("EvnoBex");
        }

        public void Dispose()
        {
            // A file still held open would throw IOException; it is ignored so that cleanup cannot
            // fail a test that passed.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static string CfgPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGUID + ".cfg");

        private static ConfigFile Load()
        {
            // With true, BepInEx writes the file at once if it is missing; an existing file is
            // read first.
            var cfg = new ConfigFile(CfgPath, true);
            Configuration.Init(cfg);
            return cfg;
        }

        /// <summary>
        /// Every public static field whose type derives from ConfigEntryBase, such as a
        /// ConfigEntry&lt;float&gt;, counts as one setting.
        /// </summary>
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
                // The expected key is the field name with its first letter upper-cased:
                // corpseRunMaxGraveAgeMinutes gives CorpseRunMaxGraveAgeMinutes.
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
            // A second ConfigFile that does not save on creation rereads the file, which proves
            // the carried value reached disk and not only memory.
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
    }
}
