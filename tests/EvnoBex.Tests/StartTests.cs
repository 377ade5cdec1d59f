using System.Linq;
using Xunit;

namespace EvnoBex.Tests
{
    public class StartTests
    {
        // Job 1: loaded as BepInEx loads it into a hosted world, every patch class is patched and the console has the commands.
        [Fact]
        public void PluginLoadsPatchesEveryClassAndRegistersTheCommands()
        {
            using var world = new TestWorld();
            Assert.True(TestWorld.Logged("EvnoBex v1.6.1 loaded successfully."));
            Assert.DoesNotContain(TestWorld.Log, l => l.Contains("Failed to patch"));
            Assert.Equal(21, TestWorld.Log.Count(l => l.StartsWith("EvnoBex: Patched ")));
            foreach (var command in new[] { "galrotro_health", "galrotro_repair", "galrotro_snapshot", "galrotro_snapshots", "galrotro_restore",
                                            "galrotro_scatter", "galrotro_scatterclear", "galrotro_scatterconcealed", "galrotro_concealedclear",
                                            "galrotro_concealed", "galrotro_pinreload" })
                Assert.True(Terminal.commands.ContainsKey(command), command);
        }
    }
}
