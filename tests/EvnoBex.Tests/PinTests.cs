/*
 * These tests cover the map pins the plug-in draws for indexed portals and the icon library a
 * hosting server shares with clients. PNG files are written into the EvnoBexPins folder beside the
 * plug-in, or into the single legacy EvnoBexPin.png. Restart makes the host scan that folder
 * again, and Portal places tagged portals that may name an icon. Looks reduces a pin to one
 * comparable string. Server tests read the RPCs sent to peers added through WorldHost, and client
 * tests feed the server's synced catalogue and chunk RPCs in by hand, then check the cache file,
 * the log and the pins.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 14 (map pins) and 15 (the shared icon library).
    public class PinTests
    {
        /// <summary>
        /// Icons are looked up relative to the plug-in's own assembly location, so the tests write
        /// them there.
        /// </summary>
        private static string PluginDir => Path.GetDirectoryName(Plugin.Instance.Info.Location);

        // A real PNG of w x h pixels in one colour, or of random pixels (poorly compressible, so large).
        private static byte[] Png(int w, int h, Color c, int noiseSeed = 0)
        {
            // When noiseSeed is 0 the Random is created but never used, and every pixel is c. The
            // 100x100 noise image used later encodes to more than one 16 KB chunk.
            var tex = new Texture2D(w, h);
            var rnd = new System.Random(noiseSeed);
            var px = new Color[w * h];
            for (int i = 0; i < px.Length; i++)
                px[i] = noiseSeed == 0 ? c : new Color((float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble(), 1f);
            tex.SetPixels(px);
            return tex.EncodeToPNG();
        }

        // Puts a file in EvnoBexPins/ beside the plug-in (or, with name null, the legacy EvnoBexPin.png).
        private static string Icon(string name, byte[] bytes)
        {
            // A null name writes the legacy single-file icon; any other name goes into the
            // icon-pack folder, which is created if it is missing.
            string path = name == null ? Path.Combine(PluginDir, "EvnoBexPin.png") : Path.Combine(PluginDir, "EvnoBexPins", name + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // The server restarts, so it scans its icon folder at start.
        private static void Restart(TestWorld world)
        {
            // The host is started again in the same world folder, so the world is kept and the
            // icon folder is read fresh, as a real restart would.
            WorldHost.Start(WorldRole.Host, Path.Combine(world.Folder, "worlds"));
            WorldHost.Run(2);
        }

        private static ZDO Portal(string name, float x, float z, string icon = "")
        {
            var piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            var at = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
            Assert.True(Player.m_localPlayer.PlacePieceAt(piece, at));
            // Unlike an exact position match, the nearest portal is taken, so a small snap by the
            // placement code still finds the right ZDO.
            ZDO zdo = ZDOMan.instance.GetPortalList().OrderBy(p => Vector3.Distance(p.GetPosition(), at)).First();
            zdo.Set(ZDOVars.s_tag, name);
            // The icon name is stored on the portal's ZDO under "GalrotroPinIcon"; an empty name
            // leaves the key unset, which stands for no icon of its own.
            if (icon != "") zdo.Set("GalrotroPinIcon", icon);
            return zdo;
        }

        private static List<Minimap.PinData> PinsNamed(string name) => Minimap.instance.GetPins().Where(p => p.m_name == name).ToList();

        // What a pin shows: its type, then the picture's size and the colour at the rune's ring (or the game sprite's name).
        private static string Looks(Minimap.PinData pin)
        {
            Texture2D t = pin.m_icon.texture;
            // Game sprites are told apart by their "mapicon_" prefix and named as they are. Custom
            // pictures are summed up by size and by one pixel near the top middle.
            if (t.name.StartsWith("mapicon_")) return pin.m_type + " " + t.name;
            Color c = t.GetPixel(t.width / 2 - 1, t.height - 4);
            // Each channel is rounded to tenths and the three numbers are written one after
            // another. For example, red (1, 0, 0) gives "1000" and blue (0, 0, 1) gives "0010".
            return $"{pin.m_type} {t.width}x{t.height} {Mathf.RoundToInt(c.r * 10)}{Mathf.RoundToInt(c.g * 10)}{Mathf.RoundToInt(c.b * 10)}";
        }

        private static List<ZNetPeer.SentRpc> Sent(ZNetPeer peer, string method) => peer.m_sentRpcs.Where(r => r.m_method == method).ToList();

        private static ZPackage Hash(string hash)
        {
            // The fetch RPC carries a package with just the icon's hash string.
            var pkg = new ZPackage();
            pkg.Write(hash);
            return pkg;
        }

        // Job 14: every indexed portal has one pin named after it, with its own icon or the configured one; the player's own pins stay.
        [Fact]
        public void EveryIndexedPortalHasOnePinWithItsIcon()
        {
            // The star icon exists before the restart, so the host's scan offers it and Alpha's
            // pin can use it.
            using var world = new TestWorld();
            Icon("star", Png(20, 20, Color.red));
            Restart(world);
            // The configured colour is blue, so the rune used for Bravo, which has no icon, reads
            // as "0010" while the star keeps its red.
            Configuration.pinColour.Value = new Color(0f, 0f, 1f, 1f);
            Minimap.instance.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon1, "Home", true, false);
            Portal("Alpha", 30f, 0f, "star");
            Portal("Bravo", -40f, 20f);
            world.RunFor(6f);

            // The player's own Home pin survives, and each portal has exactly one pin, of type
            // Icon4.
            Assert.Single(PinsNamed("Home"));
            Assert.Equal("Icon4 20x20 1000", Looks(Assert.Single(PinsNamed("Alpha"))));
            Assert.Equal("Icon4 64x64 0010", Looks(Assert.Single(PinsNamed("Bravo"))));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 14, the rules of the configured icon: a game pin type below 100, the rune, Custom's DefaultPinIcon, EvnoBexPin.png, else the rune.
        [Theory]
        [InlineData(PortalPinIcon.Icon2, "", false, "Icon2 mapicon_icon2")]
        [InlineData(PortalPinIcon.Rune, "star", true, "Icon4 64x64 3105")]
        [InlineData(PortalPinIcon.Custom, "star", true, "Icon4 20x20 1000")]
        [InlineData(PortalPinIcon.Custom, "", true, "Icon4 24x24 0100")]
        [InlineData(PortalPinIcon.Custom, "", false, "Icon4 64x64 3105")]
        [InlineData(PortalPinIcon.Custom, "nosuch", true, "Icon4 64x64 3105")]
        public void ConfiguredIconChoosesThePinPicture(PortalPinIcon style, string defaultIcon, bool legacy, string looks)
        {
            using var world = new TestWorld();
            Icon("star", Png(20, 20, Color.red));
            // The legacy file is green at 24x24, so "0100" on a 24x24 pin shows that the legacy
            // picture was chosen.
            if (legacy) Icon(null, Png(24, 24, Color.green));
            Restart(world);
            Configuration.portalPinIcon.Value = style;
            Configuration.defaultPinIcon.Value = defaultIcon;
            // Alpha names no icon of its own, so only the configured style and DefaultPinIcon
            // decide its picture.
            Portal("Alpha", 30f, 0f);
            world.RunFor(6f);
            Assert.Equal(looks, Looks(Assert.Single(PinsNamed("Alpha"))));
            // The warning about DefaultPinIcon is logged only for the name that is not installed,
            // 'nosuch'.
            Assert.Equal(defaultIcon == "nosuch", TestWorld.Logged("DefaultPinIcon is set to 'nosuch'"));
        }

        // Job 14: the pins are rebuilt only when the index, the icon library or the setting changes; the selector suspends and resumes them.
        [Fact]
        public void PinsAreRebuiltOnlyOnChange()
        {
            using var world = new TestWorld();
            // Debug logging makes every rebuild write "Persistent map markers rebuilt", so
            // rebuilds can be counted.
            Configuration.debugLogging.Value = true;
            Minimap.instance.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon1, "Home", true, false);
            ZDO alpha = Portal("Alpha", 30f, 0f, "star");
            Portal("Bravo", -40f, 20f);
            world.RunFor(6f);
            var first = PinsNamed("Alpha").Single();
            int rebuilds = TestWorld.Log.Count(l => l.Contains("Persistent map markers rebuilt"));
            world.RunFor(4f);
            // Four quiet seconds leave the same pin object and the same rebuild count, so nothing
            // was rebuilt without a change.
            Assert.Same(first, PinsNamed("Alpha").Single());
            Assert.Equal(rebuilds, TestWorld.Log.Count(l => l.Contains("Persistent map markers rebuilt")));

            // A new portal changes the index: all pins are rebuilt, once each.
            Portal("Charlie", 60f, -30f);
            // The wait covers one index refresh plus 3 s, so the new portal is in the index and
            // Alpha's pin has been replaced with a new object.
            world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 3f);
            Assert.NotSame(first, PinsNamed("Alpha").Single());
            Assert.Single(PinsNamed("Charlie"));

            // A new icon in the library (galrotro_pinreload) rebuilds too, and the portal naming it shows it.
            Assert.True(TestWorld.Logged("asks for the map icon 'star', which is not installed here"));
            Icon("star", Png(20, 20, Color.red));
            // galrotro_pinreload rescans the folder; the new star shows on Alpha's pin within 3 s,
            // as red at 20x20.
            world.Command("galrotro_pinreload");
            world.RunFor(3f);
            Assert.Equal("Icon4 20x20 1000", Looks(PinsNamed("Alpha").Single()));

            // The setting off removes only this plug-in's pins; on again brings them back.
            Configuration.showPortalPinsOnMap.Value = false;
            world.RunFor(3f);
            // Only the plug-in's pins go when the setting is off; Home stays.
            Assert.Empty(PinsNamed("Alpha"));
            Assert.Single(PinsNamed("Home"));
            Configuration.showPortalPinsOnMap.Value = true;
            world.RunFor(3f);
            Assert.Single(PinsNamed("Alpha"));

            // The selector window suspends them (showing its own), and resumes them when it closes.
            var persistent = PinsNamed("Bravo").Single();
            // Standing 2 m from Alpha opens the selector. The persistent Bravo pin is taken off
            // the map, while the selector's own Bravo pin keeps the name present once.
            Player.m_localPlayer.transform.position = alpha.GetPosition() + new Vector3(0f, 0f, 2f);
            world.RunFor(3f);
            Assert.True(PortalUIManager.IsSelectUIVisible());
            Assert.DoesNotContain(persistent, Minimap.instance.GetPins());
            Assert.Single(PinsNamed("Bravo"));
            Assert.True(GuiRecorder.Click("Close"));
            world.Run(3);
            // The player is moved far away so that the selector does not open again after Close,
            // and the persistent pins can come back.
            Player.m_localPlayer.transform.position = new Vector3(200f, WorldGenerator.instance.GetHeight(200f, 200f), 200f);
            world.RunFor(3f);
            Assert.False(PortalUIManager.IsSelectUIVisible());
            Assert.Single(PinsNamed("Bravo"));
            Assert.Single(PinsNamed("Home"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>
        /// Downloaded icons are cached under the config path by hash, so a file is found by its
        /// contents and not by its name.
        /// </summary>
        private static string CachePath(string hash) => Path.Combine(Paths.ConfigPath, "EvnoBex", "pincache", hash + ".png");

        // Delivers the server's synced values to a client world as its server sends them.
        private static void FromServer(ZPackage configSync) => WorldHost.DeliverFromPeer(WorldHost.ServerPeer, Configuration.configSync.RpcName, configSync);

        private static ZPackage Catalogue(byte version, string name, string hash, int length)
        {
            // The catalogue is the format version byte, a count of 1, then one entry: name, hash,
            // two 16s and the byte length. It is packed as the "pincatalogue" synced value.
            var pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(1);
            pkg.Write(name);
            pkg.Write(hash);
            pkg.Write(16);
            pkg.Write(16);
            pkg.Write(length);
            return ServerSync.ConfigSync.Pack(false, new Dictionary<string, string> { ["pincatalogue"] = pkg.GetBase64() });
        }

        // Job 15: a client lacking an icon asks the server for it, the server answers in 16 KB chunks, the client checks and caches it and its pin shows it.
        [Fact]
        public void ClientFetchesAMissingIconFromTheServerAndCachesIt()
        {
            byte[] png = Png(100, 100, Color.white, noiseSeed: 7);
            string hash;
            ZPackage joined;
            List<ZNetPeer.SentRpc> chunks;
            using (var server = new TestWorld())
            {
                Icon("mosaic", png);
                Restart(server);
                Portal("Alpha", 30f, 0f, "mosaic");
                server.RunFor(4f);
                ZNetPeer peer = WorldHost.AddPeer("Remote", "remote.host", false, Vector3.zero);
                // The config-sync package the server sends a peer on joining is kept, then
                // replayed to the client world as its login data.
                joined = (ZPackage)Sent(peer, Configuration.configSync.RpcName).Single().m_args[0];
                hash = GalrotroPinLibrary.Find("mosaic").Hash;
                WorldHost.DeliverFromPeer(peer, "EvnoBex_PinFetch", Hash(hash));
                server.Run(10);
                chunks = Sent(peer, "EvnoBex_PinChunk");
                // The chunk count is length divided by 16384, rounded up; a 40000-byte PNG, for
                // example, gives (40000 + 16383) / 16384 = 3.
                Assert.Equal((png.Length + 16383) / 16384, chunks.Count);
                Assert.True(chunks.Count > 1);
            }

            using var client = new TestWorld(WorldRole.Client);
            FromServer(joined);
            client.RunFor(4f);
            // Four seconds after the catalogue arrives, the client has sent exactly one fetch,
            // asking for the missing icon by hash.
            var fetch = Assert.Single(Sent(WorldHost.ServerPeer, "EvnoBex_PinFetch"));
            Assert.Equal(hash, ((ZPackage)fetch.m_args[0]).ReadString());
            foreach (var chunk in chunks) WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_PinChunk", chunk.m_args);
            // Once every chunk is delivered, the cache holds the exact server bytes under the
            // hash, and the pin then shows the 100x100 picture.
            Assert.Equal(png, File.ReadAllBytes(CachePath(hash)));
            client.RunFor(3f);
            Assert.StartsWith("Icon4 100x100", Looks(Assert.Single(PinsNamed("Alpha"))));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 15, the client's checks: a chunked file that does not hash as promised, an icon said to be too large, a catalogue of another version.
        [Fact]
        public void ClientRejectsWhatTheCatalogueDoesNotPromise()
        {
            using var client = new TestWorld(WorldRole.Client);
            byte[] promised = Png(16, 16, Color.red), other = Png(16, 16, Color.blue);
            string hash = GalrotroPinLibrary.HashOf(promised);
            FromServer(Catalogue(1, "red", hash, promised.Length));
            client.RunFor(4f);
            Assert.Single(Sent(WorldHost.ServerPeer, "EvnoBex_PinFetch"));
            // One chunk carries the blue picture under the red picture's hash, so the check of the
            // downloaded bytes against their hash must reject it.
            var chunk = new ZPackage();
            chunk.Write(hash);
            chunk.Write(0);
            chunk.Write(1);
            chunk.Write(other);
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_PinChunk", chunk);
            Assert.True(TestWorld.Logged("a downloaded icon did not match its hash and was discarded"));
            Assert.False(File.Exists(CachePath(hash)));

            // Clearing the sent RPCs lets the next assert see only fetches caused by the "huge"
            // catalogue.
            WorldHost.ServerPeer.m_sentRpcs.Clear();
            // The catalogue claims 97 KB, over the 96 KB limit the server also enforces, so the
            // client does not ask for it at all.
            FromServer(Catalogue(1, "huge", "00112233aabbccdd", 97 * 1024));
            client.RunFor(3f);
            Assert.Empty(Sent(WorldHost.ServerPeer, "EvnoBex_PinFetch"));
            Assert.True(TestWorld.Logged("not fetching 'huge' - the server says it is 97 KB"));

            // A catalogue of format 2 is rejected as a whole, leaving the library empty.
            FromServer(Catalogue(2, "red", hash, promised.Length));
            client.RunFor(3f);
            Assert.Empty(GalrotroPinLibrary.Names());
            Assert.True(TestWorld.Logged("the server's icon catalogue is format 2, not 1"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 15: the hosting server offers only real PNGs within the limits, at most 64; a restart forgets removed files; sharing off offers nothing.
        [Fact]
        public void ServerOffersOnlyValidIconsWithinTheLimits()
        {
            using var world = new TestWorld();
            // 66 valid icons plus the legacy file are more than the 64 allowed, so the cap is
            // reached and logged.
            for (int i = 0; i < 66; i++) Icon("ok" + i, Png(4, 4, Color.red));
            // 97 KB of zero bytes is reported for its size; its content is never named as the
            // reason.
            Icon("heavy", new byte[97 * 1024]);
            Icon("text", System.Text.Encoding.ASCII.GetBytes("not a picture, only a name ending in .png"));
            Icon("wide", Png(300, 8, Color.red));
            string gone = Icon(null, Png(8, 8, Color.green));
            Assert.Contains("galrotro_pinreload: now offering 64 map icon(s).", world.Command("galrotro_pinreload"));
            Assert.Equal(64, GalrotroPinLibrary.Names().Count);
            Assert.True(TestWorld.Logged("the icon pack holds more than 64 PNGs"));
            Assert.True(TestWorld.Logged("not offering 'heavy.png' - 97 KB is over the 96 KB limit"));
            Assert.True(TestWorld.Logged("not offering 'text.png' - it is not a readable PNG"));
            Assert.True(TestWorld.Logged("not offering 'wide.png' - 300x8 is over the 256x256 limit"));
            // The legacy EvnoBexPin.png is offered as the library entry "EvnoBexPin".
            Assert.Contains("EvnoBexPin", GalrotroPinLibrary.Names());

            // After the legacy file is deleted, a restart's scan drops it from the library.
            File.Delete(gone);
            Restart(world);
            Assert.DoesNotContain("EvnoBexPin", GalrotroPinLibrary.Names());

            Configuration.shareIconsFromServer.Value = false;
            world.Command("galrotro_pinreload");
            // With sharing off, the reload publishes an empty catalogue and empties the library. A
            // fetch for a hash the folder would still produce gets no chunks.
            Assert.Equal("", GalrotroPinLibrary.SyncedCatalogue.Value);
            Assert.Empty(GalrotroPinLibrary.Names());
            ZNetPeer peer = WorldHost.AddPeer("Remote", "remote.host", false, Vector3.zero);
            WorldHost.DeliverFromPeer(peer, "EvnoBex_PinFetch", Hash(GalrotroPinLibrary.HashOf(File.ReadAllBytes(Path.Combine(PluginDir, "EvnoBexPins", "ok1.png")))));
            world.Run(5);
            Assert.Empty(Sent(peer, "EvnoBex_PinChunk"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 15: galrotro_pinreload on the host, from an admin and a non-admin peer, and typed on a client.
        [Fact]
        public void PinReloadRescansForTheHostAndAdminsOnly()
        {
            using (var server = new TestWorld())
            {
                Icon("star", Png(20, 20, Color.red));
                // The host's own command rescans at once and reports the count; at this point only
                // star is present.
                Assert.Contains("galrotro_pinreload: now offering 1 map icon(s).", server.Command("galrotro_pinreload"));
                ZNetPeer admin = WorldHost.AddPeer("Boss", "boss.host", true, Vector3.zero);
                ZNetPeer guest = WorldHost.AddPeer("Guest", "guest.host", false, Vector3.zero);
                Icon("moon", Png(20, 20, Color.blue));
                // moon is added first, so an admin's rescan finds 2. The guest is answered with -1
                // and the refusal is logged with its host name.
                WorldHost.DeliverFromPeer(guest, "EvnoBex_PinReload");
                WorldHost.DeliverFromPeer(admin, "EvnoBex_PinReload");
                Assert.Equal(-1, Sent(guest, "EvnoBex_PinReloaded").Single().m_args[0]);
                Assert.Equal(2, Sent(admin, "EvnoBex_PinReloaded").Single().m_args[0]);
                Assert.True(TestWorld.Logged("refused an icon reload from guest.host - not on the adminlist"));
            }

            using var client = new TestWorld(WorldRole.Client);
            // On a client the command only sends the reload RPC; the reply, 2 or -1, is printed to
            // the console as the two lines checked below.
            Assert.Contains("galrotro_pinreload: asked the server to rescan its icon folder...", client.Command("galrotro_pinreload"));
            Assert.Single(Sent(WorldHost.ServerPeer, "EvnoBex_PinReload"));
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_PinReloaded", 2);
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_PinReloaded", -1);
            Assert.Equal(new[] { "galrotro_pinreload: the server is now offering 2 map icon(s). Players receive any they are missing on their next login.",
                                 "galrotro_pinreload: the server refused - you are not on its adminlist." }, global::Console.instance.m_lines.TakeLast(2));
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
