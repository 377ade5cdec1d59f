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
        private const string Snap = "PortalSnapshot";

        private static ZDO Place(Vector3 pos)
        {
            Piece piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            Assert.True(Player.m_localPlayer.PlacePieceAt(piece, pos));
            return ZDOMan.instance.GetPortalList().First(z => z.GetPosition() == pos);
        }

        private static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

        // A portal built earlier, far from anybody: its ZDO only.
        private static ZDO Stored(string tag, float x, float z, byte[] photo = null)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Ground(x, z), "portal_wood".GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_tag, tag);
            if (photo != null) zdo.Set(Snap, photo);
            return zdo;
        }

        private static Texture2D Photo(ZDO zdo)
        {
            byte[] jpg = zdo.GetByteArray(Snap, null);
            Assert.True(jpg != null && jpg.Length > 3, "no photo");
            Texture2D tex = new Texture2D(2, 2);
            Assert.True(tex.LoadImage(jpg));
            return tex;
        }

        private static bool HasPhoto(ZDO zdo) => zdo.GetByteArray(Snap, null)?.Length > 3;

        // Steps the world for the given seconds, running act before each frame.
        private static void RunWhile(float seconds, System.Action act)
        {
            for (float t = 0f; t < seconds; t += 1f / 30f)
            {
                act();
                WorldHost.Step();
            }
        }

        private static Texture2D Noise(int w, int h, int amp)
        {
            System.Random r = new System.Random(7);
            Color32[] px = new Color32[w * h];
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
            pkg.Write((byte)1);
            pkg.Write(portals.Length);
            foreach (ZDO z in portals)
            {
                pkg.Write(z.m_uid); pkg.Write(z.GetString(ZDOVars.s_tag, "")); pkg.Write("Builder");
                pkg.Write(z.GetPosition()); pkg.Write(z.GetRotation()); pkg.Write(false);
            }
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, Configuration.configSync.RpcName,
                ServerSync.ConfigSync.Pack(false, new Dictionary<string, string> { { "portalindex", pkg.GetBase64() } }));
        }

        private static List<Vector3> Subscriptions() => WorldHost.ServerPeer.m_sentRpcs
            .Where(r => r.m_method == SectorSubscription.RpcName).Select(r => (Vector3)r.m_args[0]).ToList();

        // Job 12: a placed portal is photographed half a second later, at the configured size.
        [Fact]
        public void PlacedPortalGetsItsPhotoHalfASecondLater()
        {
            using var world = new TestWorld();
            Configuration.cameraResolution.Value = "960x540";
            ZDO zdo = Place(Player.m_localPlayer.transform.position + new Vector3(6f, 0f, 0f));
            world.RunFor(0.4f);
            Assert.False(HasPhoto(zdo));
            world.RunFor(0.3f);
            Texture2D tex = Photo(zdo);
            Assert.Equal((960, 540), (tex.width, tex.height));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 12: the background pass photographs two loaded portals a lap; the refresh re-photographs loaded ones only when on.
        [Fact]
        public void BackgroundPassBackfillsTwoALapAndRefreshesOnTheInterval()
        {
            using var world = new TestWorld();
            Configuration.enablePortalCameraShot.Value = false;
            Configuration.snapshotRefreshIntervalMinutes.Value = 0;
            Vector3 p = Player.m_localPlayer.transform.position;
            ZDO stale = Place(p + new Vector3(0f, 0f, -8f));
            stale.Set(Snap, new byte[] { 1, 2, 3 });
            ZDO[] fresh = { Place(p + new Vector3(8f, 0f, 0f)), Place(p + new Vector3(-8f, 0f, 0f)), Place(p + new Vector3(0f, 0f, 8f)) };
            Configuration.enablePortalCameraShot.Value = true;
            world.RunFor(10f);
            Assert.DoesNotContain(fresh, HasPhoto);
            world.RunFor(1f);
            Assert.Equal(2, fresh.Count(HasPhoto));
            world.RunFor(10.5f);
            Assert.All(fresh, z => Photo(z));
            EngineLoop.RunFor(45f, 0.1f);
            Assert.Equal(3, stale.GetByteArray(Snap, null).Length);
            Configuration.snapshotRefreshIntervalMinutes.Value = 1;
            EngineLoop.RunFor(11f, 0.1f);
            Photo(stale);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 12, far pass on a hosting server: only the unphotographed portal that is not loaded is anchored, under its own sky.
        [Fact]
        public void FarPassOnAServerAnchorsTheUnphotographedPortalAndPhotographsIt()
        {
            using var world = new TestWorld();
            Configuration.anchorRing.Value = 1;
            ZDO far = Stored("Far", 700f, 300f);
            ZDO done = Stored("Done", -600f, 400f, new byte[] { 1, 2, 3 });
            ZDO near = Stored("Near", 10f, 10f);
            world.RunFor(10.6f);
            Assert.True(HasPhoto(near));
            Assert.True(SnapshotAnchor.IsActive);
            Assert.Equal(far.GetPosition(), SnapshotAnchor.Position);
            world.RunFor(8f);
            Assert.Equal((640, 360), (Photo(far).width, Photo(far).height));
            Assert.Equal(3, done.GetByteArray(Snap, null).Length);
            Assert.False(SnapshotAnchor.IsActive);
            Assert.Single(TestWorld.Log, l => l.StartsWith("EvnoBex: far pass: anchoring"));
            Assert.True(TestWorld.Logged("far pass: photographed 'Far'"));
            Assert.True(TestWorld.Logged("anchored sky applied at (700,300)"));
            world.Run(2);
            Assert.Null(ZNetScene.instance.FindInstance(far));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 12, far pass on a client: an index entry 250 m or more away is fetched with its sectors, photographed, and released.
        [Fact]
        public void FarPassOnAClientFetchesAFarEntryThroughTheSubscription()
        {
            using var world = new TestWorld(WorldRole.Client);
            Configuration.anchorRing.Value = 1;
            ZDO near = WorldHost.AddServerZDO("portal_wood", Ground(230f, 0f), Quaternion.identity);
            ZDO far = WorldHost.AddServerZDO("portal_wood", Ground(-500f, 400f), Quaternion.identity);
            near.Set(ZDOVars.s_tag, "Near");
            far.Set(ZDOVars.s_tag, "Far");
            PublishIndex(near, far);
            world.RunFor(11f);
            Assert.Equal(new[] { far.GetPosition() }, Subscriptions());
            world.RunFor(8f);
            Assert.Equal(640, Photo(far).width);
            Assert.Equal(new[] { far.GetPosition(), Vector3.zero }, Subscriptions());
            Assert.True(ZDOMan.instance.m_serverZDOs.ContainsKey(near.m_uid));
            Assert.True(TestWorld.Logged("anchoring 'Far' at (-500,400) via sector subscription"));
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
            bool Sent(float dx)
            {
                ZDO z = Stored("x", at.x + dx, at.z);
                world.Run(2);
                return peer.m_sentZDOs.Contains(z.m_uid);
            }
            Assert.False(Sent(0f));
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, at);
            Assert.True(Sent(1f));
            world.Run(30);
            Vector2s zone = ZoneSystem.GetZone(at);
            Assert.True(ZoneSystem.instance.IsZoneGenerated(new Vector2s(zone.x - 2, zone.y - 2)) && ZoneSystem.instance.IsZoneGenerated(new Vector2s(zone.x + 2, zone.y + 2)));
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
            world.RunFor(9f);
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, at);
            world.RunFor(10f);
            Assert.True(Sent(2f));
            world.RunFor(5f);
            Assert.False(Sent(3f));
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, at);
            Assert.True(Sent(4f));
            WorldHost.DeliverFromPeer(peer, SectorSubscription.RpcName, Vector3.zero);
            Assert.False(Sent(5f));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The settle rule: while the anchored sectors still stream in, no half-loaded picture is stored; once still, the next lap shoots.
        [Fact]
        public void FarShotWaitsForTheAreaToSettle()
        {
            using var world = new TestWorld();
            Configuration.anchorRing.Value = 1;
            ZDO far = Stored("Far", 700f, 300f);
            world.RunFor(10.6f);
            int rock = "rock".GetStableHashCode();
            RunWhile(8.5f, () => ZDOMan.instance.CreateNewZDO(far.GetPosition() + Vector3.right, rock));
            Assert.False(SnapshotAnchor.IsActive);
            Assert.False(HasPhoto(far));
            Assert.True(TestWorld.Logged("arrived but had not settled within 8s"));
            world.RunFor(15f);
            Photo(far);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The quality ladder: a shot over the wire budget at 85 steps down until it fits; past it at the lowest rung it is dropped.
        [Fact]
        public void QualityStepsDownToFitTheBudgetAndAnOversizedShotIsDiscarded()
        {
            using var world = new TestWorld();
            Configuration.cameraResolution.Value = "1280x720";
            Texture2D scene = Noise(1280, 720, 128);
            Assert.True(scene.EncodeToJPG(85).Length > 450560);
            Camera.onPreRender += cam => { if (cam.targetTexture != null) Graphics.Blit(scene, cam.targetTexture); };
            ZDO zdo = Place(Player.m_localPlayer.transform.position + new Vector3(6f, 0f, 0f));
            world.RunFor(0.7f);
            Assert.InRange(zdo.GetByteArray(Snap, null).Length, 4, 450560);
            Assert.True(TestWorld.Logged("needed quality 75 to fit inside the 440KB wire budget"));
            var encode = HarmonyLib.AccessTools.Method(typeof(PlacementPatch), "EncodeWithinWireBudget");
            Assert.Null(encode.Invoke(null, new object[] { Noise(1920, 1080, 255), Vector3.zero }));
            Assert.True(TestWorld.Logged("discarding it rather than storing a picture that cannot cross the wire"));
        }
    }
}
