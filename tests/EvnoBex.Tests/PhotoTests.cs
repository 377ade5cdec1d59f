/*
 * These tests drive the plug-in inside a simulated world (TestWorld, WorldHost, EngineLoop) and
 * check two things: the photos it stores on portal ZDOs under the "PortalSnapshot" key, and its
 * live preview. The helpers make portals in three ways: placed by the local player, written
 * straight into ZDOMan far from anyone, or held by a simulated server for client worlds. In a
 * client world, PublishIndex hands over the server's portal index as a synced config value. Each
 * test moves time forward with RunFor, Run or RunWhile. It then reads the ZDO bytes, the anchor
 * and preview state, the RPCs sent to peers and the log, and most tests end by requiring that the
 * engine loop caught no exceptions.
 */
using System.Collections.Generic;
using System.Linq;
using EvnoBex;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Job 12 (portal photos) and job 13 (the live preview), through the plug-in as the host loads it.
    public class PhotoTests
    {
        /// <summary>
        /// The tests write three-byte placeholders { 1, 2, 3 } under this key. HasPhoto wants more
        /// than three bytes, so a placeholder reads as no photo, while its length still shows
        /// whether the plug-in overwrote it.
        /// </summary>
        private const string Snap = "PortalSnapshot";

        private static ZDO Place(Vector3 pos)
        {
            // The portal goes through the player's normal build path, so whatever the plug-in
            // hooks on placement runs. The assert stops the test if placement is refused.
            Piece piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            Assert.True(Player.m_localPlayer.PlacePieceAt(piece, pos));
            // The ZDO is matched by exact position, so First throws if no portal landed exactly at
            // pos.
            return ZDOMan.instance.GetPortalList().First(z => z.GetPosition() == pos);
        }

        /// <summary>
        /// The height comes from the world generator and not from a loaded heightmap, so this works
        /// for far places whose zones are not loaded.
        /// </summary>
        private static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

        // A portal built earlier, far from anybody: its ZDO only.
        private static ZDO Stored(string tag, float x, float z, byte[] photo = null)
        {
            // The ZDO is made directly from the prefab hash, so no GameObject exists for it until
            // its zone loads; this is how the far-pass tests get a portal that is not loaded.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Ground(x, z), "portal_wood".GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_tag, tag);
            if (photo != null) zdo.Set(Snap, photo);
            return zdo;
        }

        // Client world: a portal the server holds.
        private static ZDO ServerPortal(string tag, float x, float z, byte[] photo = null)
        {
            // The server holds this ZDO; the client far-pass test later finds it in
            // ZDOMan.m_serverZDOs.
            ZDO zdo = WorldHost.AddServerZDO("portal_wood", Ground(x, z), Quaternion.identity);
            zdo.Set(ZDOVars.s_tag, tag);
            if (photo != null) zdo.Set(Snap, photo);
            return zdo;
        }

        private static Texture2D Photo(ZDO zdo)
        {
            // LoadImage resizes the texture to the decoded picture, so the 2x2 start size is
            // replaced and width and height then give the stored resolution.
            Texture2D tex = new Texture2D(2, 2);
            // HasPhoto runs first, so LoadImage is never handed null; a missing, placeholder or
            // undecodable array fails with "no photo".
            Assert.True(HasPhoto(zdo) && tex.LoadImage(zdo.GetByteArray(Snap, null)), "no photo");
            return tex;
        }

        /// <summary>
        /// With no array, ?. gives null and the lifted comparison null &gt; 3 is false, so an
        /// absent photo and a three-byte placeholder both count as none.
        /// </summary>
        private static bool HasPhoto(ZDO zdo) => zdo.GetByteArray(Snap, null)?.Length > 3;

        private static void RunWhile(float seconds, System.Action act)
        {
            // Time moves in 1/30 s frames, and act runs before every frame; 1.4 s gives about 42
            // calls, one per step.
            for (float t = 0f; t < seconds; t += 1f / 30f)
            {
                act();
                WorldHost.Step();
            }
        }

        private static Texture2D Noise(int w, int h, int amp)
        {
            // The fixed seed 7 gives the same pixels on every run, so the encoded size, and the
            // quality it needs, stay the same.
            System.Random r = new System.Random(7);
            Color32[] px = new Color32[w * h];
            // Each channel lies in 128 - amp/2 through 128 + amp/2. With amp 128 that is 64 to
            // 192, wide enough that JPEG compresses it badly.
            byte V() => (byte)(128 - amp / 2 + r.Next(amp + 1));
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(V(), V(), V(), 255);
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.SetPixels32(px);
            return tex;
        }

        // Client world: the server publishes its portal index (entries as the server encodes them).
        private static void PublishIndex(params ZDO[] portals)
        {
            ZPackage pkg = new ZPackage();
            // The entry layout follows the server's encoding: a leading byte 1, then the count,
            // then for each portal its uid, tag, an empty string, position, rotation and false.
            pkg.Write((byte)1);
            pkg.Write(portals.Length);
            foreach (ZDO z in portals)
            {
                pkg.Write(z.m_uid); pkg.Write(z.GetString(ZDOVars.s_tag, "")); pkg.Write(""); pkg.Write(z.GetPosition()); pkg.Write(z.GetRotation()); pkg.Write(false);
            }
            // The index travels as the "portalindex" value in a config-sync package delivered from
            // the server peer, the same path the server's synced values take.
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, Configuration.configSync.RpcName,
                ServerSync.ConfigSync.Pack(false, new Dictionary<string, string> { { "portalindex", pkg.GetBase64() } }));
        }

        /// <summary>
        /// These are the arguments of every sector-subscription RPC the client sent, in order.
        /// Vector3.zero is the release that the dedicated-server test shows ends a subscription.
        /// </summary>
        private static List<Vector3> Subscriptions() => WorldHost.ServerPeer.m_sentRpcs
            .Where(r => r.m_method == SectorSubscription.RpcName).Select(r => (Vector3)r.m_args[0]).ToList();

        // Job 12: a placed portal is photographed half a second later, at the configured size.
        [Fact]
        public void PlacedPortalGetsItsPhotoHalfASecondLater()
        {
            using var world = new TestWorld();
            Configuration.cameraResolution.Value = "960x540";
            Vector3 eye = Vector3.zero;
            // Each render overwrites eye, so after the shot it holds the position of the last
            // camera rendered.
            Camera.onPreRender += cam => eye = cam.transform.position;
            Vector3 at = Player.m_localPlayer.transform.position + new Vector3(6f, 0f, 0f);
            ZDO zdo = Place(at);
            // At 0.4 s there is still no photo and at 0.7 s there is one, which brackets the
            // half-second delay.
            world.RunFor(0.4f);
            Assert.False(HasPhoto(zdo));
            world.RunFor(0.3f);
            Texture2D tex = Photo(zdo);
            Assert.Equal((960, 540), (tex.width, tex.height));
            // The shot is taken from 1.7 m above and 2 m along +z from the portal's position,
            // within 1 cm.
            Assert.True((eye - (at + new Vector3(0f, 1.7f, 2f))).magnitude < 0.01f);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 12: the background pass photographs two loaded portals a lap; the refresh re-photographs three loaded ones in turn, only when on.
        [Fact]
        public void BackgroundPassBackfillsTwoALapAndRefreshesOnTheInterval()
        {
            using var world = new TestWorld();
            // Shots are off while the portals are built, so none is photographed on placement and
            // only the background pass can fill them. An interval of 0 keeps the refresh off.
            Configuration.enablePortalCameraShot.Value = false;
            Configuration.snapshotRefreshIntervalMinutes.Value = 0;
            Vector3 p = Player.m_localPlayer.transform.position;
            ZDO stale = Place(p + new Vector3(0f, 0f, -8f));
            stale.Set(Snap, new byte[] { 1, 2, 3 });
            ZDO[] fresh = { Place(p + new Vector3(8f, 0f, 0f)), Place(p + new Vector3(-8f, 0f, 0f)), Place(p + new Vector3(0f, 0f, 8f)) };
            Configuration.enablePortalCameraShot.Value = true;
            // No photo exists by 10 s and two exist by 11 s, so the first lap runs between those
            // times and photographs two portals.
            world.RunFor(10f);
            Assert.DoesNotContain(fresh, HasPhoto);
            world.RunFor(1f);
            Assert.Equal(2, fresh.Count(HasPhoto));
            world.RunFor(10.5f);
            Assert.All(fresh, z => Photo(z));
            // After 45 s more with the refresh off, the stale portal still has its three bytes:
            // the backfill never touches a portal that already has something stored.
            EngineLoop.RunFor(45f, 0.1f);
            Assert.Equal(3, stale.GetByteArray(Snap, null).Length);
            ZDO[] all = fresh.Append(stale).ToArray();
            // All four portals are reset to placeholders, so only the refresh, now set to every
            // minute, can photograph them.
            foreach (ZDO z in all) z.Set(Snap, new byte[] { 1, 2, 3 });
            Configuration.snapshotRefreshIntervalMinutes.Value = 1;
            // Three of the four are photographed within 11 s of switching the refresh on.
            EngineLoop.RunFor(11f, 0.1f);
            Assert.Equal(3, all.Count(HasPhoto));
            // The next refresh goes on to the fourth loaded portal.
            EngineLoop.RunFor(70f, 0.1f);
            // After 70 s more, the next refresh has photographed the fourth portal too.
            Assert.All(all, z => Photo(z));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 12, far pass on a hosting server: only the unphotographed portal that is not loaded is anchored, under its own sky;
        // while its sectors still stream in no half-loaded picture is stored, and a later lap shoots once the area has settled.
        [Fact]
        public void FarPassOnAServerPhotographsTheUnphotographedFarPortalOnceItsAreaSettles()
        {
            using var world = new TestWorld();
            // Far and Done are hundreds of metres from the player and not loaded; Done already has
            // bytes and Near is within reach.
            ZDO far = Stored("Far", 700f, 300f);
            ZDO done = Stored("Done", -600f, 400f, new byte[] { 1, 2, 3 });
            ZDO near = Stored("Near", 10f, 10f);
            // The run passes 10.6 s so that the pass runs during the streaming window that
            // follows.
            world.RunFor(10.6f);
            // Every frame adds a new rock ZDO beside Far, so its area keeps changing and never
            // counts as settled.
            void Streaming() => ZDOMan.instance.CreateNewZDO(far.GetPosition() + Vector3.right, "rock".GetStableHashCode());
            RunWhile(1.4f, Streaming);
            Assert.True(HasPhoto(near));
            // The anchor sits on Far's position and has loaded its zone and spawned its instance;
            // Near was photographed without an anchor.
            Assert.Equal(far.GetPosition(), SnapshotAnchor.Position);
            Vector2s zone = ZoneSystem.GetZone(far.GetPosition());
            Assert.True(SnapshotAnchor.IsActive && ZoneSystem.instance.IsZoneLoaded(zone));
            Assert.NotNull(ZNetScene.instance.FindInstance(far));
            // Streaming goes on for 8.4 s in total, past the 8 s settle window, so the anchor is
            // dropped and nothing is stored.
            RunWhile(7f, Streaming);
            Assert.False(SnapshotAnchor.IsActive || HasPhoto(far));
            Assert.True(TestWorld.Logged("arrived but had not settled within 8s"));
            // Streaming has stopped, and a later lap photographs Far. Done keeps its three bytes,
            // because only unphotographed portals are anchored.
            world.RunFor(16f);
            Photo(far);
            Assert.Equal(3, done.GetByteArray(Snap, null).Length);
            Assert.False(SnapshotAnchor.IsActive);
            // Every "anchoring" log line names 'Far', so Done and Near were never anchored.
            Assert.All(TestWorld.Log.Where(l => l.Contains("far pass: anchoring")), l => Assert.Contains("'Far'", l));
            Assert.True(TestWorld.Logged("anchored sky applied at (700,300)"));
            // Five seconds after the shot, Far's instance and zone are unloaded again, showing
            // that the anchor's hold has ended.
            world.RunFor(5f);
            Assert.Null(ZNetScene.instance.FindInstance(far));
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 12, far pass on a client: entries 250 m or more away are fetched; the unphotographed one is anchored through the subscription.
        [Fact]
        public void FarPassOnAClientFetchesAFarEntryThroughTheSubscription()
        {
            using var world = new TestWorld(WorldRole.Client);
            // Near is 230 m from the origin, below the 250 m cut. Far is about 640 m away and has
            // no photo; Done is about 671 m away and already has one.
            ZDO[] portals = { ServerPortal("Near", 230f, 0f), ServerPortal("Done", 600f, -300f, new byte[] { 1, 2, 3 }), ServerPortal("Far", -500f, 400f) };
            PublishIndex(portals);
            world.RunFor(27f);
            // With the resolution setting left as it is, the fetched portal's photo is 640 pixels
            // wide.
            Assert.Equal(640, Photo(portals[2]).width);
            // Exactly two subscriptions were sent: Far's position, then Vector3.zero to release
            // it. Neither Near nor Done was subscribed.
            Assert.Equal(new[] { portals[2].GetPosition(), Vector3.zero }, Subscriptions());
            Assert.Equal(3, portals[1].GetByteArray(Snap, null).Length);
            // The already-photographed far entry is still known to the client and its bytes are
            // untouched; Near's ZDO stays among the server's ZDOs.
            Assert.NotNull(ZDOMan.instance.GetZDO(portals[1].m_uid));
            Assert.True(ZDOMan.instance.m_serverZDOs.ContainsKey(portals[0].m_uid));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The server end: a subscribed peer is sent the ring's ZDOs (its ungenerated zones ghost-spawned, one a build)
        // for 15 s per renewal; a lapse or a release ends it.
        [Fact]
        public void SubscriptionFeedsThePeerForFifteenSecondsPerRenewal()
        {
            using var world = new TestWorld(WorldRole.Dedicated);
            ZNetPeer peer = WorldHost.AddPeer("Remote", "remote-host", false, Vector3.zero);
            Vector3 at = Ground(900f, -300f);
            // Each call stores a new ZDO dx metres from the target and runs two frames. The
            // different offsets give a fresh ZDO every time, so an earlier send cannot satisfy a
            // later check.
            bool Sent(float dx)
            {
                ZDO z = Stored("x", at.x + dx, at.z);
                world.Run(2);
                return peer.m_sentZDOs.Contains(z.m_uid);
            }
            // Before any subscription, a ZDO 900 m from the peer is not sent to it.
            Assert.False(Sent(0f));
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, at);
            Assert.True(Sent(1f));
            // After 30 frames, the diagonal neighbours of the target zone are generated, so the
            // ring covers the 3x3 block of zones around it.
            world.Run(30);
            Vector2s zone = ZoneSystem.GetZone(at);
            Assert.True(ZoneSystem.instance.IsZoneGenerated(new Vector2s(zone.x - 1, zone.y - 1)) && ZoneSystem.instance.IsZoneGenerated(new Vector2s(zone.x + 1, zone.y + 1)));
            world.RunFor(9f);
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, at);
            world.RunFor(10f);
            Assert.True(Sent(2f));
            world.RunFor(5f);
            Assert.False(Sent(3f));
            // A new subscription restarts the feed at once, and a subscription at Vector3.zero
            // releases it immediately.
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, at);
            Assert.True(Sent(4f));
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, Vector3.zero);
            Assert.False(Sent(5f));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The quality ladder: a shot over the wire budget at 85 steps down until it fits; past it at the lowest rung it is dropped.
        [Fact]
        public void QualityStepsDownToFitTheBudgetAndAnOversizedShotIsDiscarded()
        {
            using var world = new TestWorld();
            Configuration.cameraResolution.Value = "1280x720";
            // Mid-grey noise at full resolution compresses badly, which pushes the JPEG over the
            // wire budget at the first quality tried.
            Texture2D scene = Noise(1280, 720, 128);
            // Every camera that renders into a texture has the noise blitted over its output, so
            // the photo holds this noise and not the scene.
            Camera.onPreRender += cam => { if (cam.targetTexture != null) Graphics.Blit(scene, cam.targetTexture); };
            ZDO zdo = Place(Player.m_localPlayer.transform.position + new Vector3(6f, 0f, 0f));
            world.RunFor(0.7f);
            // The stored size must be at least 4 bytes, so a placeholder fails, and at most 450560
            // bytes, which is 440 x 1024, the 440KB named in the log.
            Assert.InRange(zdo.GetByteArray(Snap, null).Length, 4, 450560);
            Assert.True(TestWorld.Logged("needed quality 75 to fit inside the 440KB wire budget"));
            // EncodeWithinWireBudget is private, so it is called by reflection with full-range
            // 1920x1080 noise, which does not fit even at the lowest quality; null means the shot
            // was dropped.
            var encode = HarmonyLib.AccessTools.Method(typeof(PlacementPatch), "EncodeWithinWireBudget");
            Assert.Null(encode.Invoke(null, new object[] { Noise(1920, 1080, 255), Vector3.zero }));
            Assert.True(TestWorld.Logged("discarding it rather than storing a picture that cannot cross the wire"));
        }

        /// <summary>
        /// FirstOrDefault gives a plain null when no camera has this name, which is how the
        /// teardown checks look for the preview camera.
        /// </summary>
        private static Camera LiveCam() => UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "EvnoBex_LiveCam");

        // Walks up to a portal of one's own, picks the destination and clicks its photo: the full-size preview opens.
        private static void OpenPreview(TestWorld world, Vector3 source, string destination)
        {
            // Standing 2 m from one's own portal opens the selector within the 20 frames that
            // follow.
            Player.m_localPlayer.transform.position = source + new Vector3(0f, 0f, 2f);
            world.Run(20);
            Assert.True(GuiRecorder.Click(destination));
            world.Run(5);
            Assert.True(GuiRecorder.Shows("click the image to view it full size"));
            // The 64-pixel-wide texture is the destination's stored thumbnail, since the tests
            // store 64x36 JPEGs; clicking it opens the full-size preview.
            GuiRecorder.ClickAt(GuiRecorder.Items.First(i => i.Kind == "Texture" && i.Image?.width == 64).Rect.center);
            world.Run(2);
        }

        // Job 13: the preview anchors the destination, goes live, renders there, turns, zooms and steps on, drives the
        // spawners around the anchor, and closing the window tears it all down.
        [Fact]
        public void LivePreviewGoesLiveAtTheDestinationAndTearsDownWhenClosed()
        {
            using var world = new TestWorld();
            Configuration.anchoredSpawning.Value = true;
            // A small stored JPEG gives each destination a thumbnail, which OpenPreview needs in
            // order to click into the preview.
            byte[] jpg = new Texture2D(64, 36).EncodeToJPG();
            Vector3 home = Ground(30f, 0f);
            Place(home);
            ZDO vista = Stored("Vista", 700f, 300f, jpg);
            ZDO cove = Stored("Cove", -500f, 600f, jpg);
            // Zones generated with nobody there: their spawners have no owner.
            Vector2s zone = ZoneSystem.GetZone(vista.GetPosition());
            // Ghost spawning creates the 3x3 zones around Vista without a player there, so their
            // spawners start with no owner.
            for (int y = -1; y <= 1; y++)
                for (int x = -1; x <= 1; x++) ZoneSystem.instance.SpawnZone(new Vector2s(zone.x + x, zone.y + y), ZoneSystem.SpawnMode.Ghost, out _);
            SpawnSystem.SpawnData boar = new SpawnSystem.SpawnData { m_name = "Boar", m_prefab = new GameObject("Boar"), m_spawnInterval = 1f };
            // A Boar entry with a one-second interval is added to the zone-control prefab's
            // SpawnSystem, so a spawn shows up within the few seconds the test waits.
            ZNetScene.instance.GetPrefab(ZoneSystem.ZoneCtrlPrefabName).GetComponent<SpawnSystem>().m_spawners.Add(boar);
            world.RunFor(4f);
            OpenPreview(world, home, "Vista");
            // Opening the preview turns on all four states at once: the preview, the snapshot
            // anchor, the anchor's presence and its environment.
            Assert.True(LivePreview.Active && SnapshotAnchor.IsActive && AnchorPresence.IsActive && AnchorEnvironment.IsActive);
            Assert.Equal(vista.GetPosition(), SnapshotAnchor.Position);
            world.RunFor(1f);
            Texture live = LivePreview.CurrentTexture(vista.m_uid);
            Assert.Equal((640, 360), (live.width, live.height));
            Assert.True(GuiRecorder.Shows("LIVE"));
            Camera cam = LiveCam();
            // A 1 s window should take 10 to 30 renders, so the live camera renders continuously
            // rather than taking a single shot.
            int rendered = cam.renderCount;
            world.RunFor(1f);
            Assert.InRange(cam.renderCount - rendered, 10, 30);
            Assert.True((cam.transform.position - (vista.GetPosition() + new Vector3(0f, 1.7f, 2f))).magnitude < 0.01f);

            Vector2 body = GuiRecorder.Items.First(i => i.Image == live).Rect.center;
            // A 100-pixel drag to the right on the image turns the camera to Euler (8, 22, 0), and
            // a scroll of 2 sets the field of view to 83.
            GuiRecorder.Drag(body, new Vector2(100f, 0f), 1);
            world.Run(2);
            Assert.True(Quaternion.Angle(cam.transform.rotation, Quaternion.Euler(8f, 22f, 0f)) < 0.1f);
            GuiRecorder.Scroll(body, 2f);
            world.Run(2);
            Assert.Equal(83f, cam.fieldOfView, 3);

            world.RunFor(4f);
            SpawnSystem spawner = SpawnSystem.m_instances.First(s => ZoneSystem.GetZone(s.transform.position) == zone);
            // The spawner in Vista's zone is now owned, which it was not after the ghost spawn. It
            // has made exactly one Boar, 30 to 90 m from the anchor.
            Assert.True(spawner.m_nview.IsOwner());
            GameObject spawned = spawner.GetSpawned(spawner.m_spawners[0]).Single();
            Assert.InRange(Vector3.Distance(spawned.transform.position, vista.GetPosition()), 30f, 90f);

            // The right arrow steps to the next destination, Cove. The anchor moves there and the
            // old camera is destroyed; Unity's overloaded == makes cam compare equal to null.
            GuiRecorder.Key(KeyCode.RightArrow);
            world.RunFor(1f);
            Assert.Equal(cove.GetPosition(), SnapshotAnchor.Position);
            Assert.NotNull(LivePreview.CurrentTexture(cove.m_uid));
            Assert.True(cam == null);

            // A click on the image body closes the window; after 15 frames, every state is off and
            // no live camera remains.
            GuiRecorder.ClickAt(body);
            world.Run(15);
            Assert.False(LivePreview.Active || SnapshotAnchor.IsActive || AnchorPresence.IsActive || AnchorEnvironment.IsActive);
            Assert.True(LiveCam() == null);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 13 on a client: the preview asks the server for the destination's sectors, renews every 5 s, goes live at the
        // latest when the settle budget is spent, and releases the subscription on close.
        [Fact]
        public void LivePreviewOnAClientRenewsTheSubscriptionAndReleasesItOnClose()
        {
            using var world = new TestWorld(WorldRole.Client);
            ZDO home = ServerPortal("Home", 30f, 0f);
            ZDO vista = ServerPortal("Vista", 700f, 300f, new Texture2D(64, 36).EncodeToJPG());
            PublishIndex(home, vista);
            world.Run(5);
            OpenPreview(world, home.GetPosition(), "Vista");
            // The destination's terrain keeps rebuilding: the preview goes live only when the settle budget is spent.
            void Rebuilding() => Heightmap.FindHeightmap(vista.GetPosition())?.Poke(true);
            // Each frame pokes Vista's heightmap, so its terrain never settles; after 7.5 s the
            // preview is open but has no texture yet.
            RunWhile(7.5f, Rebuilding);
            Assert.True(LivePreview.Active);
            Assert.Null(LivePreview.CurrentTexture(vista.m_uid));
            // By about 10.5 s, the settle budget is spent and the preview goes live anyway,
            // logging that reason.
            RunWhile(3f, Rebuilding);
            Assert.NotNull(LivePreview.CurrentTexture(vista.m_uid));
            Assert.True(TestWorld.Logged("(settle budget spent)"));
            // Three subscriptions at Vista by about 10.5 s: the first request, then renewals every
            // 5 s.
            Assert.Equal(Enumerable.Repeat(vista.GetPosition(), 3), Subscriptions());
            // The preview is closed by a click at the screen centre; the last subscription sent is
            // the Vector3.zero release.
            GuiRecorder.ClickAt(new Vector2(Screen.width / 2f, Screen.height / 2f));
            world.Run(15);
            Assert.False(LivePreview.Active || SnapshotAnchor.IsActive);
            Assert.Equal(Vector3.zero, Subscriptions().Last());
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
