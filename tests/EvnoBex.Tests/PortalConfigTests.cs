using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EvnoBex;
using ServerSync;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 9 and 11: the portal configuration window (SecurityPatch, PortalUIManager), the PIN typed as portal text,
    // the skip list, and the per-player portal cap (PlacementPatch), driven through the plug-in as the host loads it.
    public class PortalConfigTests
    {
        private static Player Me => Player.m_localPlayer;

        // Places a piece as the build input does; null when the placement was refused.
        private static Piece Place(Vector3 pos, string prefab = "portal_wood")
        {
            var before = Object.FindObjectsOfType<Piece>().ToList();
            if (!Me.PlacePieceAt(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), pos)) return null;
            return Object.FindObjectsOfType<Piece>().Single(p => !before.Contains(p));
        }

        private static TeleportWorld Portal(Vector3 pos) => Place(pos).GetComponent<TeleportWorld>();

        private static ZDO Zdo(Component portal) => portal.GetComponent<ZNetView>().GetZDO();

        private static bool ConfigWindowShown() => GuiRecorder.Shows("Portal Configuration");

        // Job 9: E on one's own portal opens the window; name, icon, PIN lock with PIN and favourite are edited; Save writes them.
        [Fact]
        public void EOnOwnPortal_EditAndSave_WritesNamePinIconAndFavourite()
        {
            using var world = new TestWorld();
            string pins = Path.Combine(Paths.PluginPath, "EvnoBexPins");
            Directory.CreateDirectory(pins);
            File.WriteAllBytes(Path.Combine(pins, "Tower.png"), new Texture2D(8, 8).EncodeToPNG());
            world.Command("galrotro_pinreload");
            Vector3 at = new Vector3(21f, 31f, -17f);
            TeleportWorld portal = Portal(at);

            Assert.True(portal.Interact(Me, false, false));
            world.Run(2);
            Assert.True(ConfigWindowShown());
            Assert.True(GuiRecorder.Type("EvnoBex.ConfigName", "Home by the long lake"));
            Assert.True(GuiRecorder.Click("PIN lock:  OFF"));
            Assert.True(GuiRecorder.Click("Favorite:  OFF"));
            Rect tower = GuiRecorder.Items.Where(i => i.Kind == "Button" && i.Text == "").ElementAt(1).Rect;
            GuiRecorder.ClickAt(tower.center);
            world.Run(2);
            Assert.True(GuiRecorder.Shows("Tower"));
            Assert.True(GuiRecorder.Type("EvnoBex.ConfigPin", "2468"));
            world.Run(1);
            Assert.True(GuiRecorder.Click("Save"));
            world.Run(2);

            ZDO zdo = Zdo(portal);
            Assert.Equal("Home by the long lak", zdo.GetString(ZDOVars.s_tag, ""));
            Assert.Equal("2468", zdo.GetString("PortalPIN", ""));
            Assert.Equal("Tower", zdo.GetString("GalrotroPinIcon", ""));
            Assert.True(Favorites.IsFavorite(zdo.GetPosition()));
            Assert.Equal("Portal configuration saved.", Me.m_messages.Last());
            Assert.False(ConfigWindowShown());
            Assert.False(PortalUIManager.IsUIVisible());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 9: on anyone else's portal E opens nothing, and holding E does nothing.
        [Fact]
        public void EOnAnothersPortal_OpensNothing_AndHoldingEDoesNothing()
        {
            using var world = new TestWorld();
            TeleportWorld portal = Portal(new Vector3(-23f, 31f, 14f));
            Zdo(portal).Set(ZDOVars.s_creator, 4242L);

            Assert.True(portal.Interact(Me, false, false));
            Assert.False(portal.Interact(Me, true, false));
            world.Run(2);
            Assert.False(PortalUIManager.IsUIVisible());
            Assert.False(ConfigWindowShown());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Who may configure: the creator, an admin (AdminBypass on, hosting), not a portal with no creator. The selector's
        // Configure button follows the same rule; there the lock switched off removes the PIN and Save returns to the selector.
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, true, true)]
        [InlineData(false, false, false)]
        public void WhoMayConfigure_CreatorOrAdmin(bool mine, bool admin, bool opens)
        {
            using var world = new TestWorld();
            Configuration.adminBypass.Value = admin;
            TeleportWorld portal = Portal(new Vector3(30f, 31f, 30f));
            Place(new Vector3(-40f, 31f, 40f));
            if (!mine) Zdo(portal).Set(ZDOVars.s_creator, 0L);
            Zdo(portal).Set("PortalPIN", "1111");

            Assert.True(portal.Interact(Me, false, false));
            world.Run(2);
            Assert.Equal(opens, ConfigWindowShown());
            if (opens) Assert.True(GuiRecorder.Click("Cancel"));
            world.Run(2);
            Assert.False(PortalUIManager.IsUIVisible());

            Me.transform.position = portal.m_proximityRoot.position + portal.transform.forward * 1.5f;
            world.RunFor(1f);
            Assert.True(PortalUIManager.IsSelectUIVisible());
            Assert.Equal(opens, GuiRecorder.Click("Configure"));
            if (opens)
            {
                world.Run(2);
                Assert.True(GuiRecorder.Click("PIN lock:  ON"));
                world.Run(1);
                Assert.True(GuiRecorder.Click("Save"));
                world.Run(2);
                Assert.True(PortalUIManager.IsSelectUIVisible());
                Assert.Equal("", Zdo(portal).GetString("PortalPIN", "x"));
                Assert.Equal("Portal configuration saved.", Me.m_messages.Last());
            }
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Typed portal text becomes the PIN ("" removes it) and leaves the name; a ZDO another peer owns is claimed first.
        [Fact]
        public void TypedPortalText_SetsAndRemovesThePin_ClaimingTheZdo()
        {
            using var world = new TestWorld();
            TeleportWorld portal = Portal(new Vector3(12f, 31f, 44f));
            ZDO zdo = Zdo(portal);
            zdo.Set(ZDOVars.s_tag, "Gate");

            portal.SetText("1357");
            Assert.Equal("1357", zdo.GetString("PortalPIN", ""));
            Assert.Equal("Portal PIN set.", Me.m_messages.Last());
            portal.SetText("");
            Assert.Equal("", zdo.GetString("PortalPIN", "x"));
            Assert.Equal("Portal lock removed.", Me.m_messages.Last());
            Assert.Equal("Gate", zdo.GetString(ZDOVars.s_tag, ""));

            ZNetPeer other = WorldHost.AddPeer("Other", "other-host", false, Vector3.zero);
            zdo.SetOwner(other.m_uid);
            portal.SetText("9999");
            Assert.Equal("9999", zdo.GetString("PortalPIN", ""));
            Assert.True(zdo.IsOwner());
            Assert.Equal("Portal PIN set.", Me.m_messages.Last());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // SkipPortalPrefabs: names or * patterns split by , ; or new lines, any case, "(Clone)" ignored. A skipped portal keeps
        // the game's own E and typed text (the text becomes its tag); any other is managed (the text becomes its PIN).
        [Theory]
        [InlineData("portal_wood", true)]
        [InlineData("PORTAL_WOOD(Clone)", true)]
        [InlineData("portal_stone; *_Wo*", true)]
        [InlineData("x,\nportal_*", true)]
        [InlineData("portal_stone,portal_w?od", false)]
        public void SkipList_LeavesMatchingPrefabsToTheGame(string skip, bool skipped)
        {
            using var world = new TestWorld();
            Configuration.skipPortalPrefabs.Value = skip;
            TeleportWorld portal = Portal(new Vector3(-15f, 31f, -35f));
            ZDO zdo = Zdo(portal);

            Assert.True(portal.Interact(Me, false, false));
            Assert.False(portal.Interact(Me, true, false));
            world.Run(2);
            Assert.Equal(!skipped, ConfigWindowShown());
            portal.SetText("1234");
            Assert.Equal(skipped ? "1234" : "", zdo.GetString(ZDOVars.s_tag, ""));
            Assert.Equal(skipped ? "" : "1234", zdo.GetString("PortalPIN", ""));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 11: past MaxPortalsPerPlayer a placement is refused with the centre message, logged once per cap and count.
        [Fact]
        public void PlacingPastTheCap_IsRefusedWithAMessage_AndLoggedOnce()
        {
            using var world = new TestWorld();
            Configuration.maxPortalsPerPlayer.Value = 3;
            for (int i = 0; i < 3; i++) Assert.NotNull(Place(new Vector3(10f * i, 31f, 60f)));
            int pieces = Object.FindObjectsOfType<Piece>().Length;

            Assert.Null(Place(new Vector3(30f, 31f, 60f)));
            Assert.Null(Place(new Vector3(40f, 31f, 60f)));
            Assert.Equal(pieces, Object.FindObjectsOfType<Piece>().Length);
            Assert.Equal("Maximum portals reached (3).", Me.m_messages.Last());
            Assert.Equal("Maximum portals reached (3).", MessageHud.instance.m_messageCenterText.text);
            Assert.Single(TestWorld.Log, l => l.Contains("refused a portal") && l.Contains("owns 3 of a maximum 3"));
            Configuration.maxPortalsPerPlayer.Value = 2;
            Assert.Null(Place(new Vector3(30f, 31f, 60f)));
            Assert.Equal("Maximum portals reached (2).", Me.m_messages.Last());
            Assert.Single(TestWorld.Log, l => l.Contains("refused a portal") && l.Contains("owns 3 of a maximum 2"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The cap's edges: 0 is unlimited, admins are exempt, one below is placed; others' portals and other pieces don't count.
        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        [InlineData(3, false)]
        public void Cap_Edges(int cap, bool admin)
        {
            using var world = new TestWorld();
            Configuration.adminBypass.Value = admin;
            Configuration.maxPortalsPerPlayer.Value = cap;
            Zdo(Place(new Vector3(-60f, 31f, 0f))).Set(ZDOVars.s_creator, 777L);

            for (int i = 0; i < 3; i++) Assert.NotNull(Place(new Vector3(-60f, 31f, 20f + 10f * i)));
            Assert.NotNull(Place(new Vector3(-60f, 31f, 60f), "bed"));
            Assert.DoesNotContain(Me.m_messages, m => m.StartsWith("Maximum portals"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // On a client the cap is the server's, and the portals counted include those the server's index lists as this
        // player's though they are not loaded here; a client the server calls admin is exempt.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnAClient_TheServersCapCountsTheIndex(bool admin)
        {
            string index;
            using (var host = new TestWorld())
            {
                Place(new Vector3(300f, 31f, 300f));
                Place(new Vector3(310f, 31f, 300f));
                host.RunFor(4f);
                index = PortalRegistry.SyncedIndex.Value;
            }
            using var world = new TestWorld(WorldRole.Client);
            var values = new Dictionary<string, string>
            {
                [ConfigSync.EntryKey(Configuration.maxPortalsPerPlayer.Definition)] = "2",
                [ConfigSync.EntryKey(Configuration.adminBypass.Definition)] = "true",
                [PortalRegistry.SyncedIndex.Identifier] = index
            };
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, Configuration.configSync.RpcName, ConfigSync.Pack(admin, values));
            world.Run(1);
            Assert.Equal(2, Configuration.maxPortalsPerPlayer.Value);
            Assert.Equal(2, PortalRegistry.GetEntries().Count);
            Assert.Empty(Object.FindObjectsOfType<TeleportWorld>());

            Assert.Equal(admin, Place(new Vector3(0f, 31f, 30f)) != null);
            if (!admin) Assert.Equal("Maximum portals reached (2).", Me.m_messages.Last());
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
