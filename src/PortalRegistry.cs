using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// The synced list of portal DESTINATIONS - name + creator + position + rotation + whether a
    /// right-click will ask for a PIN - published by the server and read by every client.
    /// 
    /// Why not just iterate ZDOMan: filtering ~2,000 ZDOs per map-open is wasteful, and the PIN bit
    /// can't be kept current client-side, because PIN-ness lives in the server's private PortalPIN key.
    /// 
    /// Wire format (one blob in one synced value):
    ///   byte  IndexFormatVersion
    ///   int   count
    ///   then per entry: ZDOID | string tag | string creator | Vec3 pos | Quat rot | bool locked
    ///   then, appended (absent from a server still running the older format - its blob simply ends here):
    ///     byte  ExtensionVersion
    ///     int   icon count
    ///     then per icon: int index | string icon
    ///   then, appended after the icons:
    ///     byte  CreatorExtensionVersion
    ///     int   count
    ///     then per entry, in row order: long creator id
    /// </summary>
    public static class PortalRegistry
    {
        /// <summary>Bump whenever <see cref="Encode"/>/<see cref="Decode"/>'s layout changes. A
        /// mismatch is not an exception - it logs a warning and the destination list comes back empty.</summary>
        private const byte IndexFormatVersion = 1;

        /// <summary>The optional trailing block. A version marker of its own: a server from before an
        /// extension simply doesn't have one, and that must read as "no icons" rather than as a corrupt
        /// blob.</summary>
        private const byte ExtensionVersion = 1;

        /// <summary>The creator block, separately versioned for the same reason.</summary>
        private const byte CreatorExtensionVersion = 1;

        public static readonly ServerSync.CustomSyncedValue<string> SyncedIndex = new ServerSync.CustomSyncedValue<string>(Configuration.configSync, "portalindex", "");

        public sealed class Entry
        {
            public ZDOID Id;
            public string Tag;
            public string Creator;
            /// <summary>The portal's creator id as the server recorded it on the ZDO. 0 when the ZDO
            /// never recorded a creator or the server's blob has no creator block.</summary>
            public long CreatorId;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool Locked;
            /// <summary>From the optional trailing icon block (absent → "").</summary>
            public string Icon;
            /// <summary>True for an entry that came from the concealed list, not the live index.</summary>
            public bool Concealed;
        }

        private static string _decodedFrom;
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Entry> ConcealedEntries = new List<Entry>();
        private static readonly List<Entry> Merged = new List<Entry>();
        private static string _mergedFrom;
        private static int _mergedRevision = -1;
        private static bool _mergedValid;

        public static int ConcealedRevision { get; private set; }

        public static int ConcealedCount
        {
            get { return ConcealedEntries.Count; }
        }

        /// <summary>
        /// Logs that <see cref="SyncedIndex"/> is registered (the CustomSyncedValue itself is
        /// constructed in the static initializer above).
        /// </summary>
        public static void Init()
        {
            Configuration.LogDebug($"Portal index registered ({SyncedIndex.Identifier}).");
        }

        /// <summary>
        /// Every portal the SERVER says the world has right now, followed by the concealed entries.
        /// 
        /// Decoding is cached against the SAME blob it decodes, and the union against the blob and the
        /// concealed revision, so repeated calls don't re-read every entry's strings each time.
        /// </summary>
        public static List<Entry> GetEntries()
        {
            string blob = SyncedIndex.Value ?? "";
            if (blob != _decodedFrom)
            {
                try { Decode(blob, Entries); }
                catch (Exception e)
                {
                    Entries.Clear();
                    Plugin.Log.LogError($"EvnoBex: portal index could not be read, destination list will be empty until the next server publish. Reason: {e}");
                }
                _decodedFrom = blob;
                _mergedValid = false;
            }
            if (_mergedValid && _mergedFrom == blob && _mergedRevision == ConcealedRevision) { return Merged; }
            Merged.Clear();
            Merged.AddRange(Entries);
            Merged.AddRange(ConcealedEntries);
            _mergedFrom = blob;
            _mergedRevision = ConcealedRevision;
            _mergedValid = true;
            return Merged;
        }

        /// <summary>
        /// Replaces the concealed mirror wholesale - it is a snapshot, not an accumulating history. Bumps
        /// the revision so the cached union above is rebuilt, even when the blob is unchanged.
        /// </summary>
        public static void SetConcealed(List<Entry> entries)
        {
            ConcealedEntries.Clear();
            if (entries != null) { ConcealedEntries.AddRange(entries); }
            ConcealedRevision++;
            _mergedValid = false;
        }

        public static void ClearConcealed()
        {
            if (ConcealedEntries.Count == 0) { return; }
            ConcealedEntries.Clear();
            ConcealedRevision++;
            _mergedValid = false;
        }

        public static bool IsConcealedKnown(ZDOID id)
        {
            if (id == ZDOID.None) { return false; }
            for (int ci = 0; ci < ConcealedEntries.Count; ci++) { if (ConcealedEntries[ci].Id == id) { return true; } }
            return false;
        }

        /// <summary>Reads the whole blob back into <paramref name="into"/> (cleared first). A blob whose
        /// version doesn't match is logged here and leaves the list empty.</summary>
        private static void Decode(string blob, List<Entry> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(blob)) { return; }
            var pkg = new ZPackage(blob);
            byte version = pkg.ReadByte();
            if (version != IndexFormatVersion)
            {
                Plugin.Log.LogWarning($"EvnoBex: portal index format {version} is not the expected {IndexFormatVersion} - the server is running a different version of the mod.");
                return;
            }
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var e = new Entry();
                e.Id = pkg.ReadZDOID();
                e.Tag = pkg.ReadString();
                e.Creator = pkg.ReadString();
                e.Pos = pkg.ReadVector3();
                e.Rot = pkg.ReadQuaternion();
                e.Locked = pkg.ReadBool();
                e.Icon = "";
                into.Add(e);
            }
            if (DecodeIconExtension(pkg, into))
            {
                DecodeCreatorExtension(pkg, into);
            }
        }

        /// <summary>
        /// The optional icon block. Returns whether one was present. An older server's blob simply ENDS
        /// here, which must read as "no icons" rather than as a corrupt blob, so the position is checked
        /// against the size before reading.
        /// </summary>
        private static bool DecodeIconExtension(ZPackage pkg, List<Entry> into)
        {
            try
            {
                if (pkg.GetPos() >= pkg.Size()) { return false; }
                if (pkg.ReadByte() != ExtensionVersion)
                {
                    return false;
                }
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    int index = pkg.ReadInt();
                    string icon = pkg.ReadString();
                    if (index >= 0 && index < into.Count) { into[index].Icon = icon; }
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EvnoBex: the portal index's icon block could not be read - the destinations are fine, their markers just use the default icon. Reason: {e}");
                return false;
            }
        }

        /// <summary>
        /// The optional CREATOR block, after the icons: hands each entry, in row order, the creator id the
        /// server read from the portal's ZDO. Absent on an older server's blob, where entries keep 0.
        /// </summary>
        private static void DecodeCreatorExtension(ZPackage pkg, List<Entry> into)
        {
            try
            {
                if (pkg.GetPos() >= pkg.Size()) { return; }
                if (pkg.ReadByte() != CreatorExtensionVersion) { return; }
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    long creator = pkg.ReadLong();
                    if (i < into.Count) { into[i].CreatorId = creator; }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EvnoBex: the portal index's creator block could not be read - destinations are fine, but the per-player cap falls back to only the portals this client can see nearby. Reason: {e}");
            }
        }

        // ---------------- server side ----------------

        private static Coroutine _serverRoutine;

        /// <summary>
        /// Stops the previous world's publisher; on a server, starts the routine that publishes the index.
        /// </summary>
        public static void OnZNetStart()
        {
            if (_serverRoutine != null) { Plugin.Instance.StopCoroutine(_serverRoutine); }
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            _serverRoutine = Plugin.Instance.StartCoroutine(ServerIndexRoutine());
        }

        /// <summary>
        /// Waits for ZDOMan and Game to exist, publishes after a short delay, then publishes on
        /// portalIndexRefreshSeconds (at least every 5 seconds). A freshly started server publishes
        /// within seconds rather than leaving its first clients pin-less until the interval elapses.
        /// </summary>
        private static IEnumerator ServerIndexRoutine()
        {
            while (ZDOMan.instance == null || Game.instance == null) { yield return null; }
            yield return new WaitForSeconds(3f);
            Publish(force: true);
            while (true)
            {
                yield return new WaitForSeconds(Mathf.Max(5f, Configuration.portalIndexRefreshSeconds.Value));
                Publish(force: false);
            }
        }

        /// <summary>
        /// Re-encodes the index. Skips the write when nothing changed since the last publish - a
        /// re-publish of an identical blob would still mark the synced value dirty and send it to everyone.
        /// </summary>
        private static void Publish(bool force)
        {
            try
            {
                if (ZDOMan.instance == null) { return; }
                string blob = Encode(PlacementPatch.GetAllPortals(false, false));
                if (!force && blob == SyncedIndex.Value) { return; }
                SyncedIndex.Value = blob;
                Configuration.LogDebug($"Published portal index ({blob.Length} chars, {_lastNamedCount}/{_lastPortalCount} owners named){(force ? " - startup backfill." : ".")}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: portal index publish failed (non-fatal, clients keep the previous list). Reason: {e}");
            }
        }

        private static int _lastNamedCount;
        private static int _lastPortalCount;

        private static string Encode(List<ZDO> portals)
        {
            _lastNamedCount = 0;
            _lastPortalCount = portals.Count;
            var pkg = new ZPackage();
            pkg.Write(IndexFormatVersion);
            pkg.Write(portals.Count);
            foreach (var zdo in portals)
            {
                pkg.Write(zdo.m_uid);
                pkg.Write(zdo.GetString(ZDOVars.s_tag, "") ?? "");
                string creator = CreatorNameOf(zdo);
                if (creator.Length > 0) { _lastNamedCount++; }
                pkg.Write(creator);
                pkg.Write(zdo.GetPosition());
                pkg.Write(zdo.GetRotation());
                pkg.Write(!string.IsNullOrEmpty(zdo.GetString("PortalPIN", "")));
            }

            EncodeIconExtension(pkg, portals);
            EncodeCreatorExtension(pkg, portals);

            return pkg.GetBase64();
        }

        /// <summary>The portal's creator name, preferring the one stored on the ZDO. The player name
        /// registry, looked up by the ZDO's creator id, is the fallback; "" when neither knows.</summary>
        private static string CreatorNameOf(ZDO zdo)
        {
            try
            {
                string live = zdo.GetString(ZDOVars.s_creatorName, "");
                if (!string.IsNullOrEmpty(live)) { return live; }
                long creatorId = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creatorId == 0L) { return ""; }
                return PlayerNames.Get(creatorId) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The optional icon block: for each row that has an icon, its index into the row list and the
        /// icon string.
        /// </summary>
        private static void EncodeIconExtension(ZPackage pkg, List<ZDO> portals)
        {
            var marked = new List<int>();
            var icons = new List<string>();
            for (int i = 0; i < portals.Count; i++)
            {
                string iconName = portals[i].GetString("GalrotroPinIcon", "");
                if (!string.IsNullOrEmpty(iconName))
                {
                    marked.Add(i);
                    icons.Add(iconName);
                }
            }
            pkg.Write(ExtensionVersion);
            pkg.Write(marked.Count);
            for (int i = 0; i < marked.Count; i++)
            {
                pkg.Write(marked[i]);
                pkg.Write(icons[i]);
            }
        }

        /// <summary>
        /// The creator block: one creator id per row, in row order. Kept after the destination rows so a
        /// reader that doesn't know it can simply stop before it.
        /// </summary>
        private static void EncodeCreatorExtension(ZPackage pkg, List<ZDO> portals)
        {
            pkg.Write(CreatorExtensionVersion);
            pkg.Write(portals.Count);
            foreach (var zdo in portals) { pkg.Write(zdo.GetLong(ZDOVars.s_creator, 0L)); }
        }
    }
}
