using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace EvnoBex
{
    // Carries a player's settings across a version that renamed or re-sectioned configuration keys.
    //
    // Begin() snapshots the existing file raw, before the plugin binds its entries. If the file is older than the
    // current ConfigVersion (a file with no stamp counts as 0), it is backed up beside the original as
    // "<file>.v<version>.bak" and the moves are planned.
    //
    // Finish() runs after the plugin's own Bind() calls. It writes each carried value onto its new key, reports the
    // old settings that are no longer bound anywhere, stamps the current ConfigVersion and Save()s the file.
    public static class ConfigMigration
    {
        public const int CurrentConfigVersion = 2;

        private static int _fileVersion;     // the file's own ConfigVersion BEFORE this run ; 0 = the file had no stamp
        private static bool _migrating;      // an existing file older than CurrentConfigVersion (no stamp counts as 0)

        private static string Slot(string section, string key)
        {
            return section + "::" + key;
        }

        public static void Begin(ConfigFile config)
        {
            Snapshot.Clear();
            Pending.Clear();
            Claimed.Clear();
            _fileVersion = CurrentConfigVersion;
            _migrating = false;

            try
            {
                string path = config.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return;             // first ever run: nothing to carry, and no stamp to write until Finish()
                }

                ReadRaw(path, Snapshot);
                _fileVersion = ReadStampedVersion(Snapshot);

                if (_fileVersion >= CurrentConfigVersion)
                {
                    return;             // already current
                }

                _migrating = true;
                Backup(path, _fileVersion);
                Plugin.Log.LogWarning(
                     $"EvnoBex: migrating {Path.GetFileName(path)} from config version {_fileVersion} to {CurrentConfigVersion}. " +
                     $"Your settings are carried across; the previous file has been backed up beside it.");

                PlanMoves();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: config migration could not start, settings will be read as-is. Reason: {e}");
            }
        }

        private static void PlanMoves()
        {
            for (int version = _fileVersion + 1; version <= CurrentConfigVersion; version++)
            {
                if (!Moves.TryGetValue(version, out Move[] steps))
                {
                    continue;
                }
                foreach (Move m in steps)
                {
                    string from = Slot(m.FromSection, m.FromKey);
                    if (!Snapshot.TryGetValue(from, out string raw))
                    {
                        continue;                                   // nothing saved under the old name
                    }

                    string to = Slot(m.ToSection, m.ToKey);
                    if (Snapshot.ContainsKey(to))
                    {
                        continue;                                   // the new name already has a value; never overwrite it
                    }

                    if (m.Transform != null)
                    {
                        raw = m.Transform(raw);
                    }

                    Pending.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(m.ToSection, m.ToKey), raw));
                    Claimed.Add(from);                              // consumed: it must NOT be reported as "no longer exists"
                    Plugin.Log.LogInfo($"EvnoBex: carrying [{m.FromSection}] {m.FromKey} across to [{m.ToSection}] {m.ToKey}.");
                }
            }
        }

        // Write the carried values over whatever Bind() just left there, then stamp and Save().
        //
        // Everything is wrapped: a failure is logged rather than thrown.
        public static void Finish(ConfigFile config, ConfigEntry<int> versionEntry)
        {
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> carried in Pending)
                {
                    if (!config.ContainsKey(carried.Key))
                    {
                        Plugin.Log.LogWarning($"EvnoBex: nothing bound at [{carried.Key.Section}] {carried.Key.Key}, so its carried value was dropped.");
                        continue;
                    }
                    config[carried.Key].SetSerializedValue(carried.Value);
                }

                if (_migrating)
                {
                    ReportUnclaimed(config);
                }

                if (versionEntry != null)
                {
                    versionEntry.Value = CurrentConfigVersion;
                }
                config.Save();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"EvnoBex: config migration could not finish, some settings may have reverted to defaults - check the backup beside your config file. " +
                    $"Reason: {e}");
            }
            finally
            {
                Snapshot.Clear();
                Pending.Clear();
                Claimed.Clear();
            }
        }

        // ----------------------------------------------------------------------------------------------------------
        private static void ReportUnclaimed(ConfigFile config)
        {
            var dropped = new List<string>();

            foreach (KeyValuePair<string, string> kv in Snapshot)
            {
                int split = kv.Key.IndexOf("::", StringComparison.Ordinal);
                if (split < 0)
                {
                    continue;
                }
                string section = kv.Key.Substring(0, split);
                string key = kv.Key.Substring(split + 2);

                if (config.ContainsKey(new ConfigDefinition(section, key)))
                {
                    continue;                                       // still a live key: nothing to say
                }
                if (Claimed.Contains(kv.Key))
                {
                    continue;                                       // carried across a rename
                }
                dropped.Add($"[{section}] {key} = {kv.Value}");
            }

            if (dropped.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"EvnoBex: {dropped.Count} setting(s) in your old config no longer exist in this version and are not carried anywhere. Their values are listed here and kept in the backup file:");
            foreach (string line in dropped)
            {
                sb.AppendLine("    " + line);
            }
            Plugin.Log.LogWarning(sb.ToString().TrimEnd());
        }

        private static void Backup(string path, int fromVersion)
        {
            try
            {
                string bak = path + $".v{fromVersion}.bak";
                File.Copy(path, bak, overwrite: true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not back up the config before migrating ({e.Message}). Migrating anyway.");
            }
        }

        private static int ReadStampedVersion(Dictionary<string, string> snapshot)
        {
            if (snapshot.TryGetValue(Slot("0 - Meta", "ConfigVersion"), out string raw)
             && int.TryParse(raw, out int v))
            {
                return v;
            }
            return 0;
        }

        // Minimal parser: '#' lines are comments, "[Section]" opens a section, "Key = Value" is a setting.
        // Anything else is skipped rather than thrown on.
        private static void ReadRaw(string path, Dictionary<string, string> into)
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key.Length != 0)
                {
                    into[Slot(section, key)] = value;
                }
            }
        }

        private static readonly System.Collections.Generic.Dictionary<int, Move[]> Moves =
            new System.Collections.Generic.Dictionary<int, Move[]>
            {
                { 1, new Move[0] },
                {
                    2, new[]          // the Corpse Run rework
                    {
                        new Move
                        {
                            FromSection = "6 - Corpse Run", FromKey = "CorpseRunTtlMinutes",
                            ToSection   = "6 - Corpse Run", ToKey   = "CorpseRunMaxGraveAgeMinutes",
                        },
                    }
                },
            };

        private static readonly System.Collections.Generic.Dictionary<string, string> Snapshot =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ConfigDefinition, string>> Pending
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ConfigDefinition, string>>();
        private static readonly System.Collections.Generic.HashSet<string> Claimed
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public sealed class Move
        {
            public string FromSection;
            public string FromKey;
            public string ToSection;
            public string ToKey;
            public Func<string, string> Transform;      // null = carry the value unchanged
        }
    }
}
