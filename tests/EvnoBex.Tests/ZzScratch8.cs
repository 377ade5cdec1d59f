using System.Linq;
using EvnoBex;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
namespace EvnoBex.Tests
{
    public class ZzScratch8
    {
        private readonly ITestOutputHelper _out;
        public ZzScratch8(ITestOutputHelper o) { _out = o; }
        static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
        static ZDO Stored(string tag, float x, float z, byte[] photo)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Ground(x, z), "portal_wood".GetStableHashCode());
            zdo.Persistent = true; zdo.Set(ZDOVars.s_tag, tag); zdo.Set("PortalSnapshot", photo);
            return zdo;
        }
        [Fact]
        public void Preview()
        {
            using var world = new TestWorld();
            byte[] jpg = new Texture2D(64, 36).EncodeToJPG();
            var piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            Vector3 home = Ground(30f, 0f);
            Player.m_localPlayer.PlacePieceAt(piece, home);
            var vista = Stored("Vista", 700f, 300f, jpg);
            var cove = Stored("Cove", -500f, 600f, jpg);
            world.RunFor(4f);
            Player.m_localPlayer.transform.position = home + new Vector3(0, 0, 2f);
            world.Run(20);
            _out.WriteLine(string.Join("\n", GuiRecorder.Items.Select(i => i.ToString())));
            Assert.True(GuiRecorder.Click("Vista")); world.Run(3);
            GuiRecorder.ClickAt(GuiRecorder.Items.First(i => i.Kind == "Texture" && i.Image?.width == 64).Rect.center);
            for (int k = 0; k < 12; k++) { world.Run(5); _out.WriteLine($"t {Time.realtimeSinceStartup} active {LivePreview.Active} anchor {SnapshotAnchor.IsActive} live {LivePreview.CurrentTexture(vista.m_uid) != null} badge {GuiRecorder.Shows("LIVE")}"); }
            _out.WriteLine(string.Join("\n", GuiRecorder.Items.Where(i => i.Kind != "Texture" || i.Image?.width > 1).Select(i => i.ToString() + " img " + i.Image?.width)));
            _out.WriteLine(string.Join("\n", TestWorld.Log.Where(l => !l.Contains("Patched"))));
            _out.WriteLine(string.Join("\n", EngineLoop.Exceptions));
        }
    }
}
