using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// The server's library of map icons, so a marker set anywhere on the map shows the same
    /// picture for everyone.
    ///
    /// A marker's icon is a file the player's OWN game loads out of their BepInEx folder. Their
    /// file and yours can differ - replace the PNG, rename it, or clear a stale copy left from
    /// before - and the picture never reaches them.
    ///
    /// What is actually SENT here is the FILE, not a name.
    ///
    /// The server publishes a catalogue of the PNGs it is offering, on the `pincatalogue` synced
    /// value. A client that is missing an icon asks for it and the server answers in chunks on
    /// ZRoutedRpc, so no single call carries a large block of bytes.
    ///
    /// Every received blob is verified against the SHA-1 in the catalogue before it is used. The
    /// catalogue is data from another machine; it must not be able to plant an arbitrary file.
    /// </summary>
    [HarmonyPatch]
    public static class GalrotroPinLibrary
    {
        /// <summary>Catalogue format version. A client ignores a catalogue of any other version.</summary>
        private const byte CatalogueVersion = 1;

        private const string FetchRpc = "EvnoBex_PinFetch";
        private const string ChunkRpc = "EvnoBex_PinChunk";

        /// <summary>One chunk, in bytes.</summary>
        private const int ChunkBytes = 16 * 1024;

        /// <summary>
        /// The largest file a client will accept, so a bad catalogue cannot make it pull something huge.
        /// A marker icon is drawn 48 pixels across; anything near this size is not an icon.
        /// </summary>
        private const int MaxIconBytes = 96 * 1024;

        /// <summary>
        /// The largest dimension a client will accept for an icon PNG. A marker is drawn 48 pixels
        /// across, so anything near this is not an icon - and it costs real GPU memory to draw, so
        /// the catalogue cannot be used to make a client allocate an arbitrary bitmap.
        /// </summary>
        private const int MaxIconDimension = 256;

        /// <summary>Most icons the server will catalogue. A marker set cannot use hundreds of distinct icons.</summary>
        private const int MaxIcons = 64;

        /// <summary>How long a client waits for a requested icon before asking again.</summary>
        private const float TransferTimeoutSeconds = 15f;

        /// <summary>name -> (hash, length), decoded from the catalogue.</summary>
        private static readonly Dictionary<string, Entry> Catalogue = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>hash -> the file this server holds and offers.</summary>
        private static readonly Dictionary<string, string> ServerBlobs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Hashes this client holds already, or will not fetch.</summary>
        private static readonly HashSet<string> Have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Hashes requested and not yet delivered, with the time each was asked.</summary>
        private static readonly Dictionary<string, float> Requested = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>hash -> chunks received so far.</summary>
        private static readonly Dictionary<string, Incoming> Transfers = new Dictionary<string, Incoming>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The last catalogue string that was decoded, so a changed value re-decodes and an unchanged one is free.</summary>
        private static string _decodedFrom;

        /// <summary>The client pump coroutine, so a rejoin does not stack two.</summary>
        private static Coroutine _pump;

        /// <summary>Bumped whenever the catalogue or the held icons change, so anything drawing them notices.</summary>
        public static int Revision { get; private set; }

        /// <summary>One offered icon.</summary>
        public sealed class Entry
        {
            public string Name;
            public string Hash;
            public int Width;
            public int Height;
            public int Length;
        }

        /// <summary>The icon the server offers under this name, or null if it offers none.</summary>
        public static Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            EnsureDecoded();
            if (!Catalogue.TryGetValue(name, out Entry e))
                return null;
            return e;
        }

        /// <summary>The directory a downloaded icon is written to.</summary>
        private static string CacheDir
        {
            get { return Path.Combine(Paths.ConfigPath, "EvnoBex", "pincache"); }
        }

        private static string CachePath(string hash)
        {
            return Path.Combine(CacheDir, hash + ".png");
        }

        // ==================================================================
        // Catalogue
        // ==================================================================

        /// <summary>
        /// Gather everything the server has a valid, count-bounded, size-bounded set of files for; PublishCatalogue sends it.
        /// One icon per PNG in the pack folder.
        /// </summary>
        public static int ScanServerPack()
        {
            ServerBlobs.Clear();
            PackEntries.Clear();
            _serverScanned = true;
            try
            {
                string root = Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "";
                string folder = Path.Combine(root, "EvnoBexPins");

                List<string> files = new List<string>();
                if (Directory.Exists(folder))
                    files.AddRange(Directory.GetFiles(folder, "*.png", SearchOption.TopDirectoryOnly));
                string legacy = Path.Combine(root, "EvnoBexPin.png");
                if (File.Exists(legacy))
                    files.Insert(0, legacy);

                int offered = 0;
                foreach (string file in files)
                {
                    if (offered >= MaxIcons)
                    {
                        Plugin.Log.LogWarning("EvnoBex: the icon pack holds more than " + MaxIcons + " PNGs - the rest are not offered to clients.");
                        break;
                    }
                    if (RegisterPackFile(file))
                        offered++;
                }

                Plugin.Log.LogInfo("EvnoBex: offering " + offered + " map icon(s) to clients from " + "EvnoBexPins" + ".");
                return offered;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not scan the server's icon pack (non-fatal, clients use their own files). Reason: " + ex);
                return 0;
            }
        }

        /// <summary>
        /// Validate one PNG against the same safety rules a client applies, hash it, and add it
        /// to the catalogue this server offers. Returns false if it is not acceptable.
        /// </summary>
        private static bool RegisterPackFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (info.Length > MaxIconBytes)
                {
                    Plugin.Log.LogWarning("EvnoBex: not offering '" + Path.GetFileName(path) + "' - " + (info.Length / 1024) + " KB is over the " + (MaxIconBytes / 1024) + " KB limit for an icon.");
                    return false;
                }
                byte[] bytes = File.ReadAllBytes(path);
                if (!ReadPngHeader(bytes, out int width, out int height))
                {
                    Plugin.Log.LogWarning("EvnoBex: not offering '" + Path.GetFileName(path) + "' - it is not a readable PNG.");
                    return false;
                }
                if (width > MaxIconDimension || height > MaxIconDimension)
                {
                    Plugin.Log.LogWarning("EvnoBex: not offering '" + Path.GetFileName(path) + "' - " + width + "x" + height + " is over the " + MaxIconDimension + "x" + MaxIconDimension + " limit. A marker is drawn 48 pixels across.");
                    return false;
                }

                string name = Path.GetFileNameWithoutExtension(path);
                string hash = HashOf(bytes);
                ServerBlobs[hash] = path;

                // One entry per name, replacing any earlier file of the same name.
                PackEntries.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
                PackEntries.Add(new Entry { Name = name, Hash = hash, Width = width, Height = height, Length = bytes.Length });
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not read the icon '" + path + "' (non-fatal, it is skipped). Reason: " + ex);
                return false;
            }
        }

        /// <summary>The icons the server offers, one per name.</summary>
        private static readonly List<Entry> PackEntries = new List<Entry>();

        /// <summary>
        /// Publish the catalogue to clients via the synced value. Server only.
        /// Clears it if sharing is off, so an old catalogue does not linger.
        /// </summary>
        public static void PublishCatalogue()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return;

                if (Configuration.shareIconsFromServer != null && !Configuration.shareIconsFromServer.Value)
                {
                    SyncedCatalogue.Value = "";
                    Configuration.LogDebug("Icon sharing is off - published an empty catalogue.");
                    return;
                }

                if (!_serverScanned)
                    ScanServerPack();

                ZPackage pkg = new ZPackage();
                pkg.Write(CatalogueVersion);
                pkg.Write(PackEntries.Count);
                foreach (Entry e in PackEntries)
                {
                    pkg.Write(e.Name);
                    pkg.Write(e.Hash);
                    pkg.Write(e.Width);
                    pkg.Write(e.Height);
                    pkg.Write(e.Length);
                }
                SyncedCatalogue.Value = pkg.GetBase64();
                Configuration.LogDebug("Published icon catalogue (" + PackEntries.Count + " icon(s)).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: publishing the icon catalogue failed (non-fatal, clients keep the previous one). Reason: " + ex);
            }
        }

        /// <summary>The catalogue string the server publishes to clients.</summary>
        public static readonly ServerSync.CustomSyncedValue<string> SyncedCatalogue =
            new ServerSync.CustomSyncedValue<string>(Configuration.configSync, "pincatalogue", "");

        private static bool _serverScanned;

        // ==================================================================
        // Client side: decode, verify cache, request
        // ==================================================================

        /// <summary>
        /// Decode the synced catalogue into <see cref="Catalogue"/>. Cheap when unchanged.
        /// A malformed catalogue is ignored whole, never half-applied.
        /// </summary>
        private static void EnsureDecoded()
        {
            string src = SyncedCatalogue.Value ?? "";
            if (src == _decodedFrom)
                return;
            _decodedFrom = src;
            Catalogue.Clear();

            try
            {
                if (string.IsNullOrEmpty(src))
                    return;

                ZPackage pkg = new ZPackage(src);
                byte version = pkg.ReadByte();
                if (version != CatalogueVersion)
                {
                    Plugin.Log.LogWarning("EvnoBex: the server's icon catalogue is format " + version + ", not " + CatalogueVersion + " - its markers will use local icons only.");
                    return;
                }
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    Entry e = new Entry
                    {
                        Name = pkg.ReadString(),
                        Hash = pkg.ReadString(),
                        Width = pkg.ReadInt(),
                        Height = pkg.ReadInt(),
                        Length = pkg.ReadInt()
                    };
                    if (string.IsNullOrEmpty(e.Name) || string.IsNullOrEmpty(e.Hash))
                        continue;
                    Catalogue[e.Name] = e;
                }
                Configuration.LogDebug("Icon catalogue: " + Catalogue.Count + " icon(s) offered by the server.");
                Revision++;
                GalrotroPinIcon.ForgetServerIcons();
            }
            catch (Exception ex)
            {
                Catalogue.Clear();
                Plugin.Log.LogError("EvnoBex: the server's icon catalogue could not be read (non-fatal, markers use local icons). Reason: " + ex);
            }
        }

        /// <summary>Every icon the server offers, by name, alphabetical. For the console commands.</summary>
        public static List<string> Names()
        {
            EnsureDecoded();
            List<string> names = new List<string>(Catalogue.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>True when this client already holds the file with this hash.</summary>
        public static bool HasBlob(string hash)
        {
            return !string.IsNullOrEmpty(hash) && File.Exists(CachePath(hash));
        }

        /// <summary>The cached path of a blob by hash, for the pin's icon loader.</summary>
        public static string BlobPath(string hash)
        {
            return CachePath(hash);
        }

        /// <summary>Logs that the icon catalogue is registered. Called explicitly at startup.</summary>
        public static void Init()
        {
            Configuration.LogDebug("Portal icon catalogue registered (" + SyncedCatalogue.Identifier + ").");
        }

        /// <summary>
        /// Called from every OnZNetStart: registers the RPC handlers and starts the client download
        /// pump. A rejoin calls this again, so each step must tolerate being done twice.
        /// </summary>
        public static void OnZNetStart()
        {
            try
            {
                if (ZRoutedRpc.instance == null)
                    return;

                ZRoutedRpc.instance.Register<ZPackage>(FetchRpc, RPC_PinFetch);
                ZRoutedRpc.instance.Register<ZPackage>(ChunkRpc, RPC_PinChunk);
                ZRoutedRpc.instance.Register(ReloadRpc, RPC_PinReload);
                ZRoutedRpc.instance.Register<int>(ReloadReplyRpc, RPC_PinReloaded);

                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    ScanServerPack();
                    PublishCatalogue();
                }

                if (_pump != null)
                    Plugin.Instance.StopCoroutine(_pump);
                _pump = Plugin.Instance.StartCoroutine(ClientPump());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not start the map icon library (non-fatal, markers use local files only). Reason: " + ex);
            }
        }

        /// <summary>
        /// Tears down the library's state when the network shuts down. Nothing on disk is cleared -
        /// a downloaded icon is reused next time, because the cache is keyed by hash.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPostfix]
        private static void ZNet_Shutdown_Postfix()
        {
            try
            {
                if (_pump != null && Plugin.Instance != null)
                    Plugin.Instance.StopCoroutine(_pump);
                _pump = null;
                Catalogue.Clear();
                ServerBlobs.Clear();
                Have.Clear();
                Requested.Clear();
                Transfers.Clear();
                _decodedFrom = null;
                _serverScanned = false;
                Revision++;
                GalrotroPinIcon.Reset();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: tearing down the map icon library failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Background loop on the client: re-reads the catalogue, then works through it one icon at
        /// a time, asking the server for any file it does not have on disk.
        /// </summary>
        private static IEnumerator ClientPump()
        {
            // Runs on the server too (single player hosts itself), but a server has nothing to fetch.
            while (ZNet.instance == null)
                yield return null;
            if (ZNet.instance.IsServer())
            {
                SeedHaveFromServer();
            }
            else
            {
                while (ZNet.instance != null && ZNet.instance.GetPeers().Count == 0)
                    yield return null;
                yield return new WaitForSeconds(2f);
            }

            while (true)
            {
                yield return new WaitForSeconds(1f);
                PumpOnce();
            }
        }

        /// <summary>
        /// A hosting server's own blobs are already on disk.
        /// Treat them as held so it does not ask another machine for its own files.
        /// </summary>
        private static void SeedHaveFromServer()
        {
            foreach (string h in ServerBlobs.Keys)
                Have.Add(h);
        }

        /// <summary>
        /// One pass of the client pump: abandon a stalled transfer, then request the next missing
        /// icon - one in flight at a time, so the link is not flooded.
        /// </summary>
        private static void PumpOnce()
        {
            try
            {
                EnsureDecoded();
                if (Catalogue.Count == 0)
                    return;

                // Give up on anything that stopped arriving, so a stalled transfer cannot block the rest.
                if (Requested.Count > 0)
                {
                    List<string> stalled = null;
                    foreach (KeyValuePair<string, float> kv in Requested)
                    {
                        float last;
                        if (Transfers.TryGetValue(kv.Key, out Incoming partial))
                            last = partial.LastChunkAt;
                        else
                            last = kv.Value;
                        if (Time.realtimeSinceStartup - last > TransferTimeoutSeconds)
                            (stalled ?? (stalled = new List<string>())).Add(kv.Key);
                    }
                    if (stalled != null)
                    {
                        foreach (string h in stalled)
                        {
                            bool hadPartial = Transfers.Remove(h);
                            Requested.Remove(h);
                            Plugin.Log.LogWarning(hadPartial
                                ? "EvnoBex: an icon download stalled part-way and was abandoned - it will be asked for again."
                                : "EvnoBex: an icon request went unanswered - it will be asked for again.");
                        }
                    }
                }

                if (Transfers.Count > 0)
                    return; // one at a time

                foreach (Entry e in Catalogue.Values)
                {
                    if (Have.Contains(e.Hash) || Requested.ContainsKey(e.Hash))
                        continue;
                    if (File.Exists(CachePath(e.Hash)))
                    {
                        Have.Add(e.Hash);
                        Revision++;
                        continue;
                    }
                    if (GalrotroPinIcon.LocalHashMatches(e.Name, e.Hash))
                    {
                        Have.Add(e.Hash);
                        continue;
                    }
                    Request(e);
                    return; // one at a time
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: the icon download pump failed (non-fatal, markers use local icons). Reason: " + ex);
            }
        }

        /// <summary>Ask the server for one icon. It answers in chunks.</summary>
        private static void Request(Entry e)
        {
            try
            {
                if (e.Length > MaxIconBytes)
                {
                    Plugin.Log.LogWarning("EvnoBex: not fetching '" + e.Name + "' - the server says it is " + (e.Length / 1024) + " KB, over the " + (MaxIconBytes / 1024) + " KB limit.");
                    Have.Add(e.Hash);
                    return;
                }

                Requested[e.Hash] = Time.realtimeSinceStartup;
                ZPackage pkg = new ZPackage();
                pkg.Write(e.Hash);
                ZRoutedRpc.instance?.InvokeRoutedRPC(FetchRpc, pkg);
                Configuration.LogDebug("Asked the server for icon '" + e.Name + "' (" + e.Length + " bytes).");
            }
            catch (Exception ex)
            {
                Requested.Remove(e.Hash);
                Plugin.Log.LogError("EvnoBex: asking for the icon '" + e.Name + "' failed (non-fatal). Reason: " + ex);
            }
        }

        // ==================================================================
        // Server side: serve a blob in chunks
        // ==================================================================

        private static void RPC_PinFetch(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return;
                if (pkg == null)
                    return;
                if (Configuration.shareIconsFromServer != null && !Configuration.shareIconsFromServer.Value)
                    return;

                string hash = pkg.ReadString();
                if (string.IsNullOrEmpty(hash))
                    return;
                if (!ServerBlobs.TryGetValue(hash, out string path) || !File.Exists(path))
                {
                    Configuration.LogDebug("Icon fetch for an unknown hash from " + sender + " - ignored.");
                    return;
                }

                Plugin.Instance.StartCoroutine(SendBlob(sender, hash, path));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: " + nameof(RPC_PinFetch) + " failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Send a file to one client as numbered chunks, one per frame, so a large pack does not
        /// arrive as a single block of bytes.
        /// </summary>
        private static IEnumerator SendBlob(long target, string hash, string path)
        {
            byte[] bytes = null;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not read '" + path + "' to send it (non-fatal). Reason: " + ex);
            }
            if (bytes == null || bytes.Length == 0)
                yield break;

            int total = Mathf.Max(1, Mathf.CeilToInt(bytes.Length / (float)ChunkBytes));
            for (int i = 0; i < total; i++)
            {
                int offset = i * ChunkBytes;
                int length = Mathf.Min(ChunkBytes, bytes.Length - offset);
                byte[] part = new byte[length];
                Buffer.BlockCopy(bytes, offset, part, 0, length);

                try
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(hash);
                    pkg.Write(i);
                    pkg.Write(total);
                    pkg.Write(part);
                    ZRoutedRpc.instance?.InvokeRoutedRPC(target, ChunkRpc, pkg);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("EvnoBex: sending an icon chunk failed (non-fatal, the client will retry). Reason: " + ex);
                    yield break;
                }
                yield return null;
            }
        }

        // ==================================================================
        // Client side: receive and assemble chunks
        // ==================================================================

        /// <summary>One icon being assembled.</summary>
        private sealed class Incoming
        {
            public byte[][] Chunks;
            public int Received;
            public int Total;
            public float LastChunkAt;
        }

        private static void RPC_PinChunk(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null)
                    return;
                // Server and client are the same process in single player; the host already has every blob.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    return;

                string hash = pkg.ReadString();
                int index = pkg.ReadInt();
                int total = pkg.ReadInt();
                byte[] part = pkg.ReadByteArray();
                if (string.IsNullOrEmpty(hash) || part == null)
                    return;

                // A length from the network must not be trusted to size an allocation.
                if (total <= 0 || index < 0 || index >= total)
                    return;
                if (total > (MaxIconBytes / ChunkBytes) + 1 || part.Length > ChunkBytes)
                    return;
                if (!Requested.ContainsKey(hash))
                    return; // unsolicited, or left over from a transfer we already gave up on

                if (!Transfers.TryGetValue(hash, out Incoming t))
                {
                    t = new Incoming { Chunks = new byte[total][], Total = total };
                    Transfers[hash] = t;
                }

                if (t.Total != total || t.Chunks[index] != null)
                    return; // mismatched or duplicate chunk

                t.Chunks[index] = part;
                t.Received++;
                t.LastChunkAt = Time.realtimeSinceStartup;

                if (t.Received < t.Total)
                    return;

                Transfers.Remove(hash);
                Requested.Remove(hash);
                Complete(hash, t);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: " + nameof(RPC_PinChunk) + " failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Reassemble, verify the hash, and write the icon into the cache. A file that does not
        /// hash to what the catalogue promised is discarded.
        /// </summary>
        private static void Complete(string hash, Incoming t)
        {
            try
            {
                int size = 0;
                foreach (byte[] c in t.Chunks)
                    size += c.Length;
                if (size > MaxIconBytes)
                    return;

                byte[] bytes = new byte[size];
                int at = 0;
                foreach (byte[] c in t.Chunks)
                {
                    Buffer.BlockCopy(c, 0, bytes, at, c.Length);
                    at += c.Length;
                }

                if (!string.Equals(HashOf(bytes), hash, StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogWarning("EvnoBex: a downloaded icon did not match its hash and was discarded.");
                    return;
                }

                // Re-validate the PNG here; the bytes came over the wire.
                if (!ReadPngHeader(bytes, out int width, out int height) || width > MaxIconDimension || height > MaxIconDimension)
                {
                    Plugin.Log.LogWarning("EvnoBex: a downloaded icon was not a PNG of a sensible size and was discarded.");
                    return;
                }

                Directory.CreateDirectory(CacheDir);
                File.WriteAllBytes(CachePath(hash), bytes);
                Have.Add(hash);
                Revision++;
                GalrotroPinIcon.ForgetServerIcons();
                Configuration.LogDebug("Icon " + hash + " received (" + width + "x" + height + ", " + bytes.Length + " bytes) and cached.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: storing a downloaded icon failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>The first eight bytes of a file's SHA-1, as sixteen lowercase hex digits.</summary>
        public static string HashOf(byte[] bytes)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] digest = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    sb.Append(digest[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Read width and height from a PNG header, without an image library.</summary>
        public static bool ReadPngHeader(byte[] b, out int width, out int height)
        {
            width = 0;
            height = 0;

            // 8-byte signature, then the IHDR chunk: 4 length, 4 type ("IHDR"), then width and height.
            if (b == null || b.Length < 24)
                return false;
            if (b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71 || b[4] != 13 || b[5] != 10 || b[6] != 26 || b[7] != 10)
                return false;
            if (b[12] != (byte)'I' || b[13] != (byte)'H' || b[14] != (byte)'D' || b[15] != (byte)'R')
                return false;

            width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return width > 0 && height > 0 && width <= ChunkBytes && height <= ChunkBytes;
        }
        private const string ReloadRpc = "EvnoBex_PinReload";
        private const string ReloadReplyRpc = "EvnoBex_PinReloaded";
        private static bool _commandRegistered;

        /// <summary>
        /// Rescan and republish the icon catalogue. Server only; the caller checks.
        /// Returns how many icons are now offered.
        /// </summary>
        public static int Reload()
        {
            GalrotroPinIcon.Reset();
            int count = ScanServerPack();
            PublishCatalogue();
            Revision++;
            return count;
        }

        /// <summary>Console command, on the server, asking it to pick up new map icons without a restart.</summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Terminal_InitTerminal_Postfix()
        {
            try
            {
                if (_commandRegistered)
                    return;
                _commandRegistered = true;

                new Terminal.ConsoleCommand(
                    "galrotro_pinreload",
                    "rescans the server's EvnoBexPins folder and offers any new map icons to every player, without a restart.",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        try
                        {
                            if (ZNet.instance != null && ZNet.instance.IsServer())
                            {
                                int n = Reload();
                                args.Context?.AddString("galrotro_pinreload: now offering " + n + " map icon(s).");
                                return;
                            }
                            ZRoutedRpc.instance?.InvokeRoutedRPC(ReloadRpc);
                            args.Context?.AddString("galrotro_pinreload: asked the server to rescan its icon folder...");
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogError("EvnoBex: galrotro_pinreload failed (non-fatal). Reason: " + ex);
                        }
                    });
                Plugin.Log.LogInfo("EvnoBex: console command galrotro_pinreload registered.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: could not register galrotro_pinreload. Reason: " + ex);
            }
        }

        private static void RPC_PinReload(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return;

                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                string host = peer?.m_socket != null ? peer.m_socket.GetHostName() : "";
                if (!ZNet.instance.ListContainsId(ZNet.instance.m_adminList, host))
                {
                    Plugin.Log.LogWarning("EvnoBex: refused an icon reload from " + host + " - not on the adminlist.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReloadReplyRpc, -1);
                    return;
                }

                int n = Reload();
                Plugin.Log.LogInfo("EvnoBex: galrotro_pinreload (via " + host + "): now offering " + n + " map icon(s).");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReloadReplyRpc, n);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: " + nameof(RPC_PinReload) + " failed (non-fatal). Reason: " + ex);
            }
        }

        private static void RPC_PinReloaded(long sender, int count)
        {
            try
            {
                string line = count < 0
                    ? "galrotro_pinreload: the server refused - you are not on its adminlist."
                    : "galrotro_pinreload: the server is now offering " + count + " map icon(s). Players receive any they are missing on their next login.";
                if (Console.instance != null)
                    Console.instance.Print(line);
                Plugin.Log.LogInfo("EvnoBex: " + line);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("EvnoBex: " + nameof(RPC_PinReloaded) + " failed (non-fatal). Reason: " + ex);
            }
        }
    }
}
