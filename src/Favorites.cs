/*
 * Keeps a set of favourite portal keys, each made of a world name and a position rounded to one
 * decimal. The set is loaded lazily from a text file in the BepInEx config folder. IsFavorite and
 * Toggle both load the set before touching it, and Toggle writes the whole set back after every
 * change. Read and write failures are logged, and the in-memory set keeps working.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Star-marked portal favorites.
    ///
    /// - Keyed by POSITION. Object ids are reassigned every time a world
    ///   loads, so they cannot identify a portal between sessions; its
    ///   position can.
    ///
    /// - File next to the other mod data (BepInEx/config/) rather than
    ///   inside the save.
    /// </summary>
    public static class Favorites
    {
        /// <summary>
        /// Ordinal comparison, so keys match character for character, including the case of the
        /// world name.
        /// </summary>
        // One entry per destination, in the form "world|x,y,z".
        static readonly HashSet<string> Keys = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Set before reading, so a failed read is never retried this session.
        /// </summary>
        static bool _loaded;

        static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "weldevex.EvnoBex.favorites.txt");

        // Namespaces positions by world as well, so the same coordinates in
        // two different worlds stay apart.
        static string WorldKey()
        {
            // Without a network instance, or if the call throws, every position falls into one
            // shared unnamed namespace.
            try { return ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Example: world W at (12.34, 30.0, -5.06) gives W|12.3,30.0,-5.1. Invariant culture keeps
        /// '.' as the decimal mark, and the rounding maps positions that differ by less than about
        /// 0.05 to one key.
        /// </summary>
        static string Key(Vector3 pos) =>
            WorldKey() + "|" +
            pos.x.ToString("F1", CultureInfo.InvariantCulture) + "," +
            pos.y.ToString("F1", CultureInfo.InvariantCulture) + "," +
            pos.z.ToString("F1", CultureInfo.InvariantCulture);

        public static bool IsFavorite(Vector3 pos)
        {
            EnsureLoaded();
            return Keys.Contains(Key(pos));
        }

        public static void Toggle(Vector3 pos)
        {
            EnsureLoaded();
            var key = Key(pos);
            // Add returns false when the key is already present, and the key is then removed, so
            // each call flips the state.
            if (!Keys.Add(key)) Keys.Remove(key);
            Save();
        }

        // Keys of the old, id-based format have a ':' after the last '|';
        // a position key never does.
        static bool IsLegacyKey(string key)
        {
            var bar = key.LastIndexOf('|');
            // Example: W|1.0,2.0,3.0 has no ':' after its last '|' and is kept, while W|ab:12 is
            // counted as lost.
            return bar >= 0 && key.IndexOf(':', bar) >= 0;
        }

        static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;

            try
            {
                if (!File.Exists(FilePath)) return;
                var lost = 0;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var trimmed = line.Trim();
                    // Lines are trimmed before use, and blank or whitespace-only lines are
                    // skipped.
                    if (trimmed.Length == 0) continue;
                    if (IsLegacyKey(trimmed)) lost++;
                    else Keys.Add(trimmed);
                }

                // The file is rewritten only when something was dropped, so a clean load leaves it
                // untouched.
                if (lost > 0)
                {
                    Plugin.Log.LogWarning($"EvnoBex: dropped {lost} favorite(s) saved in the old format. They were keyed by object id, which Valheim reassigns every time a world loads - which is why stars kept vanishing between sessions. Favorites are keyed by position now and will stick. Star them once more and it is the last time.");
                    Save(); // rewrite the file without the dead weight
                }
                Configuration.LogDebug($"Loaded {Keys.Count} favorite(s) from {Path.GetFileName(FilePath)}.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not read the favorites file (non-fatal, starting empty). Reason: {e}");
            }
        }

        static void Save()
        {
            try
            {
                var lines = new string[Keys.Count];
                // HashSet order is unspecified, so the order of lines in the file can change
                // between saves.
                Keys.CopyTo(lines);
                File.WriteAllLines(FilePath, lines);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not save the favorites file (non-fatal, the star still applies this session). Reason: {e}");
            }
        }
    }
}
