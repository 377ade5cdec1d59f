using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace EvnoBex.Tests
{
    // Jobs 14 (map pins) and 15 (the shared icon library).
    public class PinTests
    {
        private readonly ITestOutputHelper _out;
        public PinTests(ITestOutputHelper o) { _out = o; }

        private static string PluginDir => Path.GetDirectoryName(Plugin.Instance.Info.Location);

        // A real PNG of w x h pixels in one colour, or of random pixels (poorly compressible, so large).
        private static byte[] Png(int w, int h, Color c, int noiseSeed = 0)
        {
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
            string path = name == null ? Path.Combine(PluginDir, "EvnoBexPin.png") : Path.Combine(PluginDir, "EvnoBexPins", name + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // The server restarts, so it scans its icon folder at start.
        private static void Restart(TestWorld world, WorldRole role = WorldRole.Host)
        {
            WorldHost.Start(role, Path.Combine(world.Folder, "worlds"));
            WorldHost.Run(2);
        }

        private static ZDO Portal(string name, float x, float z, string icon = "")
        {
            var piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            var at = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
            Assert.True(Player.m_localPlayer.PlacePieceAt(piece, at));
            ZDO zdo = ZDOMan.instance.GetPortalList().OrderBy(p => Vector3.Distance(p.GetPosition(), at)).First();
            zdo.Set(ZDOVars.s_tag, name);
            if (icon != "") zdo.Set("GalrotroPinIcon", icon);
            return zdo;
        }

        private static List<Minimap.PinData> PinsNamed(string name) => Minimap.instance.GetPins().Where(p => p.m_name == name).ToList();

        // What a pin shows: its type, then the picture's size and the colour at the rune's ring (or the game sprite's name).
        private static string Looks(Minimap.PinData pin)
        {
            Texture2D t = pin.m_icon.texture;
            if (t.name.StartsWith("mapicon_")) return pin.m_type + " " + t.name;
            Color c = t.GetPixel(t.width / 2 - 1, t.height - 4);
            return $"{pin.m_type} {t.width}x{t.height} {Mathf.RoundToInt(c.r * 10)}{Mathf.RoundToInt(c.g * 10)}{Mathf.RoundToInt(c.b * 10)}";
        }

        private static List<ZNetPeer.SentRpc> Sent(ZNetPeer peer, string method) => peer.m_sentRpcs.Where(r => r.m_method == method).ToList();

        private static ZPackage Hash(string hash)
        {
            var pkg = new ZPackage();
            pkg.Write(hash);
            return pkg;
        }

        // Job 14: every indexed portal has one pin named after it, with its own icon or the configured one; the player's own pins stay.
        [Fact]
        public void EveryIndexedPortalHasOnePinWithItsIcon()
        {
            using var world = new TestWorld();
            Icon("star", Png(20, 20, Color.red));
            Restart(world);
            Configuration.pinColour.Value = new Color(0f, 0f, 1f, 1f);
            Minimap.instance.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon1, "Home", true, false);
            Portal("Alpha", 30f, 0f, "star");
            Portal("Bravo", -40f, 20f);
            world.RunFor(6f);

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
            if (legacy) Icon(null, Png(24, 24, Color.green));
            Restart(world);
            Configuration.portalPinIcon.Value = style;
            Configuration.defaultPinIcon.Value = defaultIcon;
            Portal("Alpha", 30f, 0f);
            world.RunFor(6f);
            Assert.Equal(looks, Looks(Assert.Single(PinsNamed("Alpha"))));
            Assert.Equal(defaultIcon == "nosuch", TestWorld.Logged("DefaultPinIcon is set to 'nosuch'"));
        }

        // Job 14: the pins are rebuilt only when the index, the icon library or the setting changes; the selector suspends and resumes them.
        [Fact]
        public void PinsAreRebuiltOnlyOnChange()
        {
            using var world = new TestWorld();
            Configuration.debugLogging.Value = true;
            Minimap.instance.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon1, "Home", true, false);
            ZDO alpha = Portal("Alpha", 30f, 0f, "star");
            Portal("Bravo", -40f, 20f);
            world.RunFor(6f);
            var first = PinsNamed("Alpha").Single();
            int rebuilds = TestWorld.Log.Count(l => l.Contains("Persistent map markers rebuilt"));
            world.RunFor(4f);
            Assert.Same(first, PinsNamed("Alpha").Single());
            Assert.Equal(rebuilds, TestWorld.Log.Count(l => l.Contains("Persistent map markers rebuilt")));

            // A new portal changes the index: all pins are rebuilt, once each.
            Portal("Charlie", 60f, -30f);
            world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 3f);
            Assert.NotSame(first, PinsNamed("Alpha").Single());
            Assert.Single(PinsNamed("Charlie"));

            // A new icon in the library (galrotro_pinreload) rebuilds too, and the portal naming it shows it.
            Assert.True(TestWorld.Logged("asks for the map icon 'star', which is not installed here"));
            Icon("star", Png(20, 20, Color.red));
            world.Command("galrotro_pinreload");
            world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 3f);
            Assert.Equal("Icon4 20x20 1000", Looks(PinsNamed("Alpha").Single()));

            // The setting off removes only this plug-in's pins; on again brings them back.
            Configuration.showPortalPinsOnMap.Value = false;
            world.RunFor(3f);
            Assert.Empty(PinsNamed("Alpha"));
            Assert.Single(PinsNamed("Home"));
            Configuration.showPortalPinsOnMap.Value = true;
            world.RunFor(3f);
            Assert.Single(PinsNamed("Alpha"));

            // The selector window suspends them (showing its own), and resumes them when it closes.
            var persistent = PinsNamed("Bravo").Single();
            Player.m_localPlayer.transform.position = alpha.GetPosition() + new Vector3(0f, 0f, 2f);
            world.RunFor(3f);
            Assert.True(PortalUIManager.IsSelectUIVisible());
            Assert.DoesNotContain(persistent, Minimap.instance.GetPins());
            Assert.Single(PinsNamed("Bravo"));
            Assert.True(GuiRecorder.Click("Close"));
            world.Run(3);
            Player.m_localPlayer.transform.position = new Vector3(200f, WorldGenerator.instance.GetHeight(200f, 200f), 200f);
            world.RunFor(3f);
            Assert.Single(PinsNamed("Bravo"));
            Assert.Single(PinsNamed("Home"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void Explore()
        {
            using var world = new TestWorld();
            Configuration.debugLogging.Value = true;
            Portal("Alpha", 30f, 0f);
            world.RunFor(6f);
            foreach (var p in Minimap.instance.GetPins()) _out.WriteLine(p.m_name + " " + Looks(p));
            _out.WriteLine(string.Join("\n", TestWorld.Log.TakeLast(30)));
            _out.WriteLine(string.Join("\n", EngineLoop.Exceptions));
        }
    }
}
