using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 4-8, 10 and 25: the portal index, the destination selector, PINs, favourites, the map, the item filter, tames and mounts.
    public class TravelTests
    {
        // A portal the local player places on the ground at (x, z), named, locked and iconed as its window's Save does.
        private static ZDO Portal(string name, float x, float z, string pin = "", string icon = "", float yaw = 0f)
        {
            var piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            var at = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
            Assert.True(Player.m_localPlayer.PlacePieceAt(piece, at, yaw));
            ZDO zdo = ZDOMan.instance.GetPortalList().OrderBy(p => Vector3.Distance(p.GetPosition(), at)).First();
            zdo.Set(ZDOVars.s_tag, name); zdo.Set("PortalPIN", pin); zdo.Set("GalrotroPinIcon", icon);
            return zdo;
        }

        private static Player Me => Player.m_localPlayer;

        // The local player walks to a point (offset on the ground) and stays there for some frames.
        private static void WalkTo(Vector3 p, float dx = 0f, float dz = 2f, int frames = 20)
        {
            Me.transform.position = new Vector3(p.x + dx, WorldGenerator.instance.GetHeight(p.x + dx, p.z + dz), p.z + dz);
            WorldHost.Run(frames);
        }

        // Off to one side until the trip is long over, then up to a gate.
        private static void LeaveFor(Vector3 left, Vector3 gate) { WalkTo(left, 25f, 0f, 260); WalkTo(gate); }

        private static bool Near(Vector3 a, Vector3 b, float d = 3f) => Vector3.Distance(a, b) <= d;
        private static bool At(Vector3 p) => Near(Me.transform.position, p);

        private static void Click(string text, int frames = 3)
        {
            Assert.True(GuiRecorder.Click(text), "no control " + text);
            WorldHost.Run(frames);
        }

        private static void Type(string field, string value) { Assert.True(GuiRecorder.Type(field, value)); WorldHost.Run(2); }

        private static string LastMessage => Me.m_messages.LastOrDefault();

        // Nothing thrown in an engine-called method, nothing logged as a warning or an error.
        private static void Clean()
        {
            Assert.Empty(EngineLoop.Exceptions);
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Level <= LogLevel.Warning);
        }

        // Source "Alpha" at (30, 0), the player beside it; destinations east of it (right of the window on the map).
        private static (ZDO alpha, ZDO bravo, ZDO charlie) ThreePortals(TestWorld world, string bravoPin = "")
        {
            ZDO a = Portal("Alpha", 30f, 0f), b = Portal("Bravo", 100f, 30f, bravoPin, yaw: 90f), c = Portal("Charlie", 90f, -40f);
            world.RunFor(4f);
            return (a, b, c);
        }

        private static List<string> Rows() => GuiRecorder.Items.Where(i => i.Kind == "Button" && i.Text.Contains("·")).Select(i => i.Text.Split('\n')[0]).ToList();

        // The index blob as the server writes it: version, rows, then the optional icon and creator blocks.
        private static string Blob(byte version, (ZDOID id, string tag, Vector3 pos, bool locked)[] rows, string[] icons = null, long[] creators = null)
        {
            var pkg = new ZPackage();
            pkg.Write(version); pkg.Write(rows.Length);
            foreach (var r in rows) { pkg.Write(r.id); pkg.Write(r.tag); pkg.Write("Builder"); pkg.Write(r.pos); pkg.Write(Quaternion.identity); pkg.Write(r.locked); }
            if (icons != null) { pkg.Write((byte)1); pkg.Write(icons.Length); for (int i = 0; i < icons.Length; i++) { pkg.Write(i); pkg.Write(icons[i]); } }
            if (creators != null) { pkg.Write((byte)1); pkg.Write(creators.Length); foreach (long c in creators) pkg.Write(c); }
            return pkg.GetBase64();
        }

        // Client world: the server's ServerSync update of the index arrives.
        private static void ServerSends(string blob) => WorldHost.DeliverFromPeer(WorldHost.ServerPeer, Configuration.configSync.RpcName,
            ServerSync.ConfigSync.Pack(false, new Dictionary<string, string> { ["portalindex"] = blob }));

        // Job 4: the hosting server publishes every portal but corpse and concealed gates; a peer gets it, and a client decodes it.
        [Fact]
        public void ServerPublishesThePortalIndexAndAClientReadsIt()
        {
            string blob;
            using (var world = new TestWorld())
            {
                ZNetPeer peer = WorldHost.AddPeer("Remote", "remote-host", false, new Vector3(500f, 0f, 500f));
                ZDO a = Portal("Alpha", 30f, 0f, yaw: 45f);
                Portal("Bravo", -40f, 20f, "1234", "mushroom");
                Portal("Corpse", 60f, 30f).Set("EvnoBex_kind", "corpse:origin");
                Portal("Hidden", -60f, -30f).Set("EvnoBex_kind", "concealed");
                world.RunFor(4f);
                var entries = PortalRegistry.GetEntries();
                Assert.Equal(new[] { "Alpha", "Bravo" }, entries.Select(e => e.Tag).OrderBy(t => t));
                var alpha = entries.Single(e => e.Tag == "Alpha");
                Assert.Equal((a.m_uid, a.GetPosition(), a.GetRotation()), (alpha.Id, alpha.Pos, alpha.Rot));
                Assert.Equal(("Tester", Me.GetPlayerID(), false, ""), (alpha.Creator, alpha.CreatorId, alpha.Locked, alpha.Icon));
                Assert.Equal((true, "mushroom"), entries.Where(e => e.Tag == "Bravo").Select(e => (e.Locked, e.Icon)).Single());

                // A portal built later is in the index by the next refresh, and the peer receives each publish.
                Portal("Delta", 80f, -20f);
                world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 1f);
                Assert.Contains(PortalRegistry.GetEntries(), e => e.Tag == "Delta");
                blob = peer.m_sentRpcs.Where(r => r.m_method == Configuration.configSync.RpcName)
                    .Select(r => ServerSync.ConfigSync.Unpack((ZPackage)r.m_args[0], out _)).Last(v => v.ContainsKey("portalindex"))["portalindex"];
                Assert.Equal(PortalRegistry.SyncedIndex.Value, blob);
                Clean();
            }
            using (new TestWorld(WorldRole.Client))
            {
                ServerSends(blob);
                Assert.Equal(new[] { "Alpha", "Bravo", "Delta" }, PortalRegistry.GetEntries().Select(e => e.Tag).OrderBy(t => t));
            }
        }

        // Job 4: a host's publisher stops with its world, so a client joined later in the same game keeps the server's list.
        [Fact]
        public void AClientAfterAHostedWorldKeepsTheServersIndex()
        {
            using var world = new TestWorld();
            Portal("Alpha", 30f, 0f);
            world.RunFor(4f);
            WorldHost.Stop();
            WorldHost.Start(WorldRole.Client, Path.Combine(world.Folder, "client"));
            WorldHost.AddServerZDO("portal_wood", new Vector3(40f, 60f, 0f), Quaternion.identity).Set(ZDOVars.s_tag, "Nearby");
            ServerSends(Blob(1, new[] { (new ZDOID(7L, 1u), "Remote", new Vector3(900f, 40f, 900f), false) }));
            world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 1f);
            Assert.Equal(new[] { "Remote" }, PortalRegistry.GetEntries().Select(e => e.Tag));
        }

        // Job 5: walking up opens the selector; it lists the others, searches, shows details and travels; the arrival gate stays shut.
        [Fact]
        public void WalkingUpOpensTheSelectorWhichTravelsToTheChosenPortal()
        {
            using var world = new TestWorld();
            Portal("alpine", 40f, 200f);
            var (alpha, bravo, _) = ThreePortals(world);
            WalkTo(alpha.GetPosition());
            Assert.True(GuiRecorder.Shows("Total Portal Control"));
            Assert.Equal(new[] { "alpine", "Bravo", "Charlie" }, Rows());
            Assert.Contains(GuiRecorder.Items, i => i.Text.StartsWith("Bravo\nMeadows") && i.Text.EndsWith("m   ·   Tester"));

            Type("EvnoBex.Search", "ALP");
            Assert.Equal(new[] { "alpine" }, Rows());
            Type("EvnoBex.Search", "zulu");
            Assert.True(GuiRecorder.Shows("Nothing matches that search."));
            Type("EvnoBex.Search", "");

            Click("Bravo");
            foreach (var key in new[] { "Owner", "Biome", "Distance", "Position", "Status", "Tester", "Open", "click the image to view it full size" })
                Assert.Contains(key, GuiRecorder.Texts());
            Click("Teleport");
            Assert.False(PortalUIManager.IsUIVisible());
            world.RunFor(2f);
            Assert.True(Near(Me.transform.position, bravo.GetPosition() + new Vector3(1f, 1f, 0f), 0.1f));
            Assert.False(PortalUIManager.IsUIVisible());

            // Walking away and back (once the trip is well over) opens the arrival gate's window; walking off closes it.
            LeaveFor(bravo.GetPosition(), bravo.GetPosition());
            Assert.True(PortalUIManager.IsUIVisible());
            Assert.Contains("Alpha", Rows());
            WalkTo(bravo.GetPosition(), 8f, 0f);
            Assert.False(PortalUIManager.IsUIVisible());
            Clean();
        }

        // Job 6: a locked destination asks for its PIN in the details and in the modal; admins are not asked.
        [Fact]
        public void ALockedDestinationTravelsOnlyWithItsPin()
        {
            using var world = new TestWorld();
            var (alpha, bravo, _) = ThreePortals(world, "1234");
            WalkTo(alpha.GetPosition());
            Click("Bravo");
            Assert.True(GuiRecorder.Shows("Locked"));
            Type("EvnoBex.Pin", "9999");
            Click("Unlock & Teleport");
            Assert.Equal("Incorrect PIN!", LastMessage);
            Assert.True(At(alpha.GetPosition()));
            Type("EvnoBex.Pin", "1234");
            Click("Unlock & Teleport");
            Assert.True(At(bravo.GetPosition()));

            // The modal from the map: a second click on the selected locked marker asks for the PIN.
            LeaveFor(bravo.GetPosition(), alpha.GetPosition());
            Assert.True(Minimap.instance.ClickAt(bravo.GetPosition())); world.Run(2);
            Assert.True(Minimap.instance.ClickAt(bravo.GetPosition())); world.Run(2);
            Assert.True(GuiRecorder.Shows("PIN Required"));
            Type("EvnoBex.PinModal", "0000");
            Click("Unlock");
            Assert.Equal("Wrong PIN!", LastMessage);
            Type("EvnoBex.PinModal", "1234");
            Click("Unlock");
            Assert.True(At(bravo.GetPosition()));

            // An admin (AdminBypass on the hosting player) gets a plain Teleport.
            Configuration.adminBypass.Value = true;
            LeaveFor(bravo.GetPosition(), alpha.GetPosition());
            Click("Bravo");
            Assert.DoesNotContain(GuiRecorder.Items, i => i.ControlName == "EvnoBex.Pin");
            Click("Teleport");
            Assert.True(At(bravo.GetPosition()));
            Clean();
        }

        // Job 7: the heart marks a favourite in the favourites file; loaded again it is still there, and the slim view travels in one click.
        [Fact]
        public void TheHeartKeepsAFavouriteAcrossRunsAndTheSlimViewTravels()
        {
            string saved;
            using (var world = new TestWorld())
            {
                var (alpha, _, charlie) = ThreePortals(world);
                WalkTo(alpha.GetPosition());
                Assert.Equal(new[] { "Bravo", "Charlie" }, Rows());
                var hearts = GuiRecorder.Items.Where(i => i.Image != null && i.Image.name.StartsWith("GalrotroUI.Heart")).ToList();
                GuiRecorder.ClickAt(hearts[1].Rect.center); world.Run(3);
                Assert.Equal(new[] { "Charlie", "Bravo" }, Rows());
                saved = File.ReadAllText(Path.Combine(Paths.ConfigPath, "weldevex.EvnoBex.favorites.txt"));
                Vector3 c = charlie.GetPosition();
                Assert.Equal($"TestWorld|{c.x:F1},{c.y:F1},{c.z:F1}", saved.Trim());
            }
            using (var world = new TestWorld())
            {
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "weldevex.EvnoBex.favorites.txt"), saved);
                Configuration.openFavoritesView.Value = true;
                var (alpha, _, charlie) = ThreePortals(world);
                WalkTo(alpha.GetPosition());
                Assert.True(GuiRecorder.Shows("Favorites"));
                Assert.Equal(new[] { "Charlie" }, Rows());
                Click("Charlie");
                Assert.True(At(charlie.GetPosition()));
                Clean();
            }
        }

        // Job 8: map markers select and travel; input over the window stays with it; messages move aside; chat and camera yield.
        [Fact]
        public void TheMapWorksWithTheOpenWindow()
        {
            using var world = new TestWorld();
            var (alpha, _, charlie) = ThreePortals(world);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Me.Message(MessageHud.MessageType.Center, "hello");
            world.Run(2);
            float rest = MessageHud.instance.m_messageCenterText.rectTransform.anchoredPosition.x;
            WalkTo(alpha.GetPosition());
            Assert.Equal(new[] { "Alpha  (here)", "Bravo", "Charlie" }, Minimap.instance.GetPins().Select(p => p.m_name).OrderBy(n => n));
            Assert.True(MessageHud.instance.m_messageCenterText.rectTransform.anchoredPosition.x > rest + 100f);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // A click and the wheel over the window leave the map alone.
            var map = (Minimap.instance.GetPins().Count, Minimap.instance.m_largeZoom);
            Minimap.instance.ClickScreen(new Vector3(300f, 540f, 0f)); world.Run(2);
            Input.SetScroll(new Vector2(0f, 1f)); world.Run(2);
            Assert.Equal(map, (Minimap.instance.GetPins().Count, Minimap.instance.m_largeZoom));

            // Chat reports focus while the search field holds the keyboard.
            Assert.False(Chat.instance.HasFocus());
            Type("EvnoBex.Search", "c");
            Assert.True(Chat.instance.HasFocus());
            Type("EvnoBex.Search", "");

            Assert.True(Minimap.instance.ClickAt(charlie.GetPosition())); world.Run(2);
            Assert.True(GuiRecorder.Shows("Position"));
            Assert.True(At(alpha.GetPosition()));
            Assert.True(Minimap.instance.ClickAt(charlie.GetPosition())); world.Run(2);
            Assert.True(At(charlie.GetPosition()));
            Assert.False(Chat.instance.HasFocus());
            world.Run(2);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.DoesNotContain(Minimap.instance.GetPins(), p => p.m_name == "Alpha  (here)");
            Assert.Equal(rest, MessageHud.instance.m_messageCenterText.rectTransform.anchoredPosition.x);
            Clean();
        }

        // Job 10: what the player carries decides whether the selector opens at all.
        [Fact]
        public void TheItemFilterDecidesWhetherTheSelectorOpens()
        {
            using var world = new TestWorld();
            var (alpha, _, _) = ThreePortals(world);
            Configuration.filterMode.Value = FilterMode.WhitelistBlacklist;
            Configuration.blacklistItems.Value = "Wood";
            Configuration.whitelistItems.Value = "IronOre";
            var wood = Me.GetInventory().AddItem("Wood", true);
            WalkTo(alpha.GetPosition());
            Assert.False(PortalUIManager.IsUIVisible());
            WalkTo(alpha.GetPosition(), 20f, 0f);
            Me.GetInventory().RemoveItem(wood);
            Me.GetInventory().AddItem("IronOre", false);
            WalkTo(alpha.GetPosition());
            Assert.True(PortalUIManager.IsUIVisible());
            Clean();
        }

        // Job 25: following tames in range arrive with the player; a ridden mount travels and the rider is back in the saddle.
        [Fact]
        public void TamesAndTheMountTravelWithThePlayer()
        {
            using var world = new TestWorld();
            var (alpha, bravo, _) = ThreePortals(world);
            WalkTo(alpha.GetPosition(), 0f, 2f, 1);
            Character wolf = Tameable.Spawn("Wolf", Me.transform.position + new Vector3(3f, 0f, 0f), Me.gameObject);
            Character stray = Tameable.Spawn("Stray", Me.transform.position + new Vector3(-3f, 0f, 0f));
            Character far = Tameable.Spawn("Far", Me.transform.position + new Vector3(0f, 0f, 15f), Me.gameObject);
            Character lox = Tameable.Spawn("Lox", Me.transform.position, null, true);
            Assert.True(lox.GetComponentInChildren<Sadle>().Interact(Me, false, false));
            world.Run(20);
            Click("Bravo");
            Click("Teleport");
            Assert.False(Me.IsRiding());
            world.RunFor(3f);
            Vector3 there = bravo.GetPosition();
            Assert.True(Near(Me.transform.position, there));
            Assert.True(Near(wolf.transform.position, there, 5f));
            Assert.True(Near(lox.transform.position, there, 5f));
            Assert.True(Me.IsRiding());
            Assert.True(Near(stray.transform.position, alpha.GetPosition(), 6f));
            Assert.True(Near(far.transform.position, alpha.GetPosition(), 20f));
            Clean();
        }

        // The index blob: read with and without its trailing icon and creator blocks; another format version reads as empty.
        [Fact]
        public void TheIndexBlobReadsItsOptionalBlocksAndRefusesAnotherVersion()
        {
            using var world = new TestWorld(WorldRole.Client);
            var rows = new[] { (new ZDOID(7L, 1u), "One", new Vector3(1f, 2f, 3f), true), (new ZDOID(7L, 2u), "Two", Vector3.zero, false) };
            ServerSends(Blob(1, rows));
            var e = PortalRegistry.GetEntries();
            Assert.Equal(("One", "Builder", true, "", 0L), (e[0].Tag, e[0].Creator, e[0].Locked, e[0].Icon, e[0].CreatorId));
            Assert.Equal(new Vector3(1f, 2f, 3f), e[0].Pos);
            ServerSends(Blob(1, rows, new[] { "rune", "axe" }));
            Assert.Equal(new[] { "rune", "axe" }, PortalRegistry.GetEntries().Select(x => x.Icon));
            ServerSends(Blob(1, rows, new[] { "rune", "axe" }, new[] { 11L, 22L }));
            Assert.Equal(new[] { 11L, 22L }, PortalRegistry.GetEntries().Select(x => x.CreatorId));
            ServerSends(Blob(2, rows));
            Assert.Empty(PortalRegistry.GetEntries());
            Assert.True(TestWorld.Logged("portal index format 2 is not the expected 1"));
        }

        // The allow and deny lists, BypassAll, admins and the off mode, for a character and for a bare inventory.
        [Theory]
        [InlineData(FilterMode.None, "Ore", "", false, false)]
        [InlineData(FilterMode.None, "", "", true, true)]
        [InlineData(FilterMode.WhitelistBlacklist, "", "Wood", true, true)]
        [InlineData(FilterMode.WhitelistBlacklist, " Ore ,", "", false, true)]
        [InlineData(FilterMode.WhitelistBlacklist, "", "", false, false)]
        [InlineData(FilterMode.WhitelistBlacklist, "Ore", "Wood", false, false)]
        [InlineData(FilterMode.WhitelistBlacklist, "Wood,Ore", "Ore", false, false)]
        [InlineData(FilterMode.BypassAll, "", "Wood", false, true)]
        public void TheItemRulesDecideTeleportability(FilterMode mode, string allow, string deny, bool admin, bool expected)
        {
            using var world = new TestWorld();
            Configuration.filterMode.Value = mode;
            Configuration.whitelistItems.Value = allow;
            Configuration.blacklistItems.Value = deny;
            Configuration.adminBypass.Value = admin;
            Me.GetInventory().AddItem("Wood", true);
            Me.GetInventory().AddItem("Ore", false);
            Assert.Equal(expected, Me.IsTeleportable(false));
            Assert.Equal(expected, Me.GetInventory().IsTeleportable(false));
            Assert.True(Me.IsTeleportable(true));
        }

        // The PIN's other branches on a client: still reading the portal, and a portal the server never sends.
        [Fact]
        public void APinIsNotCheckedBeforeThePortalIsRead()
        {
            using var world = new TestWorld(WorldRole.Client);
            Vector3 here = Me.transform.position + new Vector3(4f, 0f, 0f);
            ZDO source = WorldHost.AddServerZDO("portal_wood", here, Quaternion.identity);
            ZDO locked = WorldHost.AddServerZDO("portal_wood", new Vector3(300f, 60f, 0f), Quaternion.identity);
            locked.Set("PortalPIN", "42");
            ServerSends(Blob(1, new[] { (source.m_uid, "Source", here, false), (locked.m_uid, "Vault", locked.GetPosition(), true),
                                        (new ZDOID(99L, 9u), "Gone", new Vector3(200f, 60f, 0f), true) }));
            WalkTo(here, 0f, 1f);
            Click("Vault", 1);
            Assert.True(GuiRecorder.Type("EvnoBex.Pin", "42") && GuiRecorder.Click("Unlock & Teleport"));
            world.Run(1);
            Assert.Equal("Still reading that portal...", LastMessage);
            world.RunFor(1f);
            Click("Unlock & Teleport");
            Assert.True(At(locked.GetPosition()));
            LeaveFor(locked.GetPosition(), here);
            Click("Gone");
            world.RunFor(7f);
            Click("Unlock & Teleport");
            Assert.Equal("That portal could not be reached.", LastMessage);
            Clean();
        }
    }
}
