using UnityEngine;
using Xunit;
namespace EvnoBex.Tests
{
    public class OperatorScratchN10
    {
        [Fact]
        public void Other()
        {
            using var world = new TestWorld();
            float g = WorldGenerator.instance.GetHeight(300f, 300f);
            ZDO a = ZDOMan.instance.CreateNewZDO(new Vector3(300f, g, 300f), "portal_wood".GetStableHashCode()); a.Set(ZDOVars.s_tag, "Dup"); a.Set("PortalPIN", "1");
            ZDO b = ZDOMan.instance.CreateNewZDO(new Vector3(310f, g, 300f), "portal_stone".GetStableHashCode()); b.Set(ZDOVars.s_tag, "Dup"); b.Set("GalrotroScattered", true);
            ZDO c = ZDOMan.instance.CreateNewZDO(new Vector3(320f, g - 5f, 300f), "portal_wood".GetStableHashCode()); c.Set("EvnoBex_kind", "concealed"); c.Set("EvnoBex_foundall", true);
            foreach (var l in world.Command("galrotro_health")) System.Console.WriteLine("H> " + l);
            foreach (var l in world.Command("galrotro_repair")) System.Console.WriteLine("R> " + l);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
