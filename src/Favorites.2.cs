/*
 * Keeps the player's starred portal destinations in a set of "world|x,y,z" strings, mirrored to a
 * text file. IsFavorite and Toggle first call EnsureLoaded, which reads the file once per process.
 * While reading, it drops entries in the old id-based shape and rewrites the file if it found any.
 * Toggle changes the set and then rewrites the whole file. Read and write errors are logged and
 * swallowed, so callers always get an answer from whatever the set holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// The player's starred destinations, kept on this machine. Valheim assigns
    /// object ids afresh every time a world loads, so an id saved in one session
    /// never resolves in the next. Position is what a portal holds constant, so
    /// together with the world name it is the key.
    /// </summary>
    public static class Favorites
    {
        /// <summary>
        /// Once true, the file is never read again this process; from then on it is only written.
        /// </summary>
        private static bool _loaded;

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "weldevex.EvnoBex.favorites.txt"); }
        }

        private static string WorldKey()
        {
            // If there is no network instance or the lookup throws, the key is built without a
            // world name, so no exception reaches IsFavorite or Toggle.
            try { return ZNet.instance == null ? "" : (ZNet.instance.GetWorldName() ?? ""); }
            catch { return ""; }
        }

        /// <summary>
        /// Example: a portal at (12.34, 5.0, -7.06) in world "W" gives "W|12.3,5.0,-7.1". The
        /// invariant culture keeps a dot as the decimal mark in any locale, so the comma stays a
        /// clean field separator.
        /// </summary>
        private static string Key(Vector3 pos)
        {
            // One decimal place is the identity: comfortably coarser than float
            // noise, and a portal does not move.
            return WorldKey() + "|" +
                (pos.x.ToString("F1", CultureInfo.InvariantCulture)) + "," +
                (pos.y.ToString("F1", CultureInfo.InvariantCulture)) + "," +
                (pos.z.ToString("F1", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One entry per destination, in the form "world|x,y,z".
        /// </summary>
        private static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);

        public static bool IsFavorite(Vector3 pos)
        {
            EnsureLoaded();
            return Keys.Contains(Key(pos));
        }

        public static void Toggle(Vector3 pos)
        {
            EnsureLoaded();
            string key = Key(pos);
            // Add returns false when the key is already present, so a single call stars an
            // unstarred destination and unstars a starred one.
            if (!Keys.Add(key)) Keys.Remove(key);
            Save();
        }

        /// <summary>
        /// The shape favorites used to be saved in: the object id of each portal
        /// beside its world name, such as "world|34090:-1942196099". The colon after
        /// the last pipe is what distinguishes it from the "world|x,y,z" form, so
        /// the old entries can be deleted rather than lingering as lines that can
        /// never match anything again.
        /// </summary>
        private static bool IsLegacyKey(string key)
        {
            int lastPipe = key.LastIndexOf('|');
            // The colon is searched for only after the last pipe, so a colon inside a world name
            // never marks a position key as legacy.
            return lastPipe >= 0 && key.IndexOf(':', lastPipe) >= 0;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // This is set before the read, so a missing or failing file is not retried on every
            // call. A read that throws partway leaves the lines already added in the set.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                int dropped = 0;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    // Trimming and skipping blanks keeps stray whitespace from creating keys that
                    // never match; duplicate lines collapse in the set.
                    string key = raw.Trim();
                    if (key.Length == 0) continue;
                    if (IsLegacyKey(key)) { dropped++; continue; }
                    Keys.Add(key);
                }
                // Entries keyed by object id can never match again, so they are
                // dropped and the file is rewritten without them.
                if (dropped > 0)
                {
                    Plugin.Log.LogWarning(string.Format("EvnoBex: dropped {0} favorite(s) saved in the old format. They were keyed by object id, which Valheim reassigns every time a world loads - which is why stars kept vanishing between sessions. Favorites are keyed by position now and will stick. Star them once more and it is the last time.", dropped));
                    Save();
                }
                Configuration.LogDebug(string.Format("Loaded {0} favorite(s) from {1}.", Keys.Count, Path.GetFileName(FilePath)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: could not read the favorites file (non-fatal, starting empty). Reason: {0}", e));
            }
        }

        private static void Save()
        {
            try
            {
                string[] lines = new string[Keys.Count];
                // CopyTo follows the set's enumeration order, so the order of lines in the file
                // carries no meaning.
                Keys.CopyTo(lines);
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e)
            {
                // The set keeps the change, so the next Toggle that saves successfully writes it
                // out along with everything else.
                Plugin.Log.LogError(string.Format("EvnoBex: could not save the favorites file (non-fatal, the star still applies this session). Reason: {0}", e));
            }
        }
    }
}
