using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Portal prefabs this mod must NOT manage, taken from the skipPortalPrefabs setting: exact names or patterns
    /// with * wildcards, separated by ',', ';' or new lines, matched case-insensitively against the prefab name
    /// with any "(Clone)" suffix stripped. Portals the mod itself tagged with a kind are never skipped.
    /// </summary>
    public static class SkippedPortals
    {
        static string _parsedFrom;

        public static bool Any { get { Parse(); return _exact.Count > 0 || _patterns.Count > 0; } }

        /// <summary>Drop the parsed lists and the per-prefab cache (config changed, or a fresh session).</summary>
        public static void Invalidate() { _parsedFrom = null; ByHash.Clear(); }

        public static string Describe()
        {
            Parse();
            if (!Any) return "none";
            var all = new List<string>(_exact);
            foreach (System.Text.RegularExpressions.Regex r in _patterns) all.Add(r.ToString());
            return string.Join(", ", all.ToArray());
        }

        static void Parse()
        {
            string raw = Configuration.skipPortalPrefabs == null ? "" : (Configuration.skipPortalPrefabs.Value ?? "");
            if (raw == _parsedFrom) return;

            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hashes = new HashSet<int>();
            var patterns = new List<Regex>();
            foreach (string tok in raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Canonical form: trimmed, without a "(Clone)" suffix.
                string token = tok.Trim();
                if (token.EndsWith("(Clone)", StringComparison.Ordinal)) token = token.Substring(0, token.Length - 7).Trim();
                if (token.Length == 0) continue;

                if (token.IndexOf('*') >= 0)
                {
                    string regex = "^" + Regex.Escape(token).Replace("\\*", ".*") + "$";
                    patterns.Add(new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                }
                else
                {
                    exact.Add(token);
                    // An exact name is matched by its StableHashCode too, for prefabs not loaded yet.
                    hashes.Add(token.GetStableHashCode());
                }
            }
            _exact = exact;
            _exactHashes = hashes;
            _patterns = patterns;
            _parsedFrom = raw;
            ByHash.Clear();
        }

        // The verdict per prefab hash, cached until the list is parsed again.
        private static readonly Dictionary<int, bool> ByHash = new Dictionary<int, bool>();

        /// <summary>True when the PREFAB NAME is on the skip list.</summary>
        public static bool IsSkippedName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            Parse();
            if (_exact.Count == 0 && _patterns.Count == 0) return false;

            string name = prefabName;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            name = name.Trim();

            if (_exact.Contains(name)) return true;
            foreach (Regex r in _patterns) if (r.IsMatch(name)) return true;
            return false;
        }

        /// <summary>
        /// The same decision taken BY HASH, for callers that hold a numeric prefab id rather than a name. Resolved
        /// through ZNetScene once per prefab and cached; a prefab not known there falls back to the exact names'
        /// hashes.
        /// </summary>
        public static bool IsSkippedHash(int prefabHash)
        {
            Parse();
            if (_exact.Count == 0 && _patterns.Count == 0) return false;

            bool cached;
            if (ByHash.TryGetValue(prefabHash, out cached)) return cached;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab == null) return _exactHashes.Contains(prefabHash);

            bool result = IsSkippedName(prefab.name);
            ByHash[prefabHash] = result;
            return result;
        }

        public static bool IsSkipped(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            if (!Any) return false;
            // A portal this mod tagged with a kind is always its own.
            if (!string.IsNullOrEmpty(zdo.GetString("EvnoBex_kind", ""))) return false;
            return IsSkippedHash(zdo.GetPrefab());
        }

        public static bool IsSkipped(UnityEngine.Component onPortal)
        {
            if (onPortal == null) return false;
            if (!Any) return false;
            ZNetView znv = onPortal.GetComponent<ZNetView>();
            if (znv == null) znv = onPortal.GetComponentInParent<ZNetView>();
            if (znv != null && znv.IsValid()) return IsSkipped(znv.GetZDO());
            return IsSkippedName(Utils.GetPrefabName(znv != null ? znv.gameObject : onPortal.gameObject));
        }

        private static HashSet<string> _exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<int> _exactHashes = new HashSet<int>();
        private static List<Regex> _patterns = new List<Regex>();
    }
}
