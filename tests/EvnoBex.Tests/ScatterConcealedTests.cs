using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 20 and 21: galrotro_scatter / galrotro_scatterclear, and the concealed gates (seed, list, claim by E, clear).
    public class ScatterConcealedTests
    {
        /// <summary>
        /// Lists every portal ZDO known on this side, ordinary ones included, which is why a portal
        /// made by Build still appears after the clear commands.
        /// </summary>
        private static List<ZDO> Portals() => ZDOMan.instance.GetPortalList();

        /// <summary>
        /// Concealed gates are told apart only by the EvnoBex_kind string; the empty default keeps
        /// ordinary portals out.
        /// </summary>
        private static List<ZDO> Concealed() => Portals().Where(z => z.GetString("EvnoBex_kind", "") == "concealed").ToList();

        /// <summary>
        /// Distance in the ground plane, ignoring height; for example (0,50,0) and (3,0,4) are 5
        /// apart, so spacing rules are not affected by terrain height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Uses a substring match because the seeding summary line goes on past the count with
        /// rejection details.
        /// </summary>
        private static bool Printed(List<string> lines, string text) => lines.Any(l => l.Contains(text));

        private static void AssertApart(List<ZDO> zdos, float metres)
        {
            // Checks each unordered pair once, since j starts at i+1; an empty or one-element list
            // passes.
            for (int i = 0; i < zdos.Count; i++)
                for (int j = i + 1; j < zdos.Count; j++)
                    Assert.True(Flat(zdos[i].GetPosition(), zdos[j].GetPosition()) >= metres);
        }

        private static ZDO Build(string name, float x, float z)
        {
            // Takes the height from the world generator so the portal stands on the generated
            // terrain.
            var at = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
            Assert.True(Player.m_localPlayer.PlacePieceAt(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>(), at));
            // PlacePieceAt only returns a bool, so the new ZDO is taken to be the portal nearest
            // the requested point; this assumes no other portal lies closer.
            ZDO zdo = Portals().OrderBy(p => Vector3.Distance(p.GetPosition(), at)).First();
            // Writes the tag straight into the ZDO rather than through typed text, which this
            // plug-in would turn into a PIN.
            zdo.Set(ZDOVars.s_tag, name);
            return zdo;
        }

        private static void StandAt(TestWorld world, Vector3 p)
        {
            // Snaps the target to the ground so the player is neither buried nor floating.
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            Player.m_localPlayer.transform.position = p;
            // Gives the world 20 updates after the move before the test looks up instances or
            // sends a claim.
            world.Run(20);
        }

        /// <summary>
        /// Returns null when the ZDO has no loaded instance on this side.
        /// </summary>
        private static TeleportWorld Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo)?.GetComponent<TeleportWorld>();

        // What a routed RPC to a peer carried: the reveal packages' gate tags.
        private static List<List<string>> Reveals(ZNetPeer peer) => peer.m_sentRpcs.Where(r => r.m_method == "EvnoBex_ConcealedReveal").Select(r =>
        {
            var pkg = (ZPackage)r.m_args[0];
            // Rewinds so reading begins at the version byte, whatever read position the package
            // was left at.
            pkg.SetPos(0);
            pkg.ReadByte();
            var tags = new List<string>();
            // Reads the gate count once, in the loop initialiser; a count of zero yields an empty
            // list, which the clear checks rely on.
            for (int n = pkg.ReadInt(), i = 0; i < n; i++)
            {
                // Reads each field in the order Reveal writes them and keeps only the tag.
                pkg.ReadZDOID(); tags.Add(pkg.ReadString()); pkg.ReadVector3(); pkg.ReadQuaternion(); pkg.ReadBool(); pkg.ReadString();
            }
            return tags;
        }).ToList();

        /// <summary>
        /// The first argument of each report RPC, in the order they were sent.
        /// </summary>
        private static List<string> Reports(ZNetPeer peer) => peer.m_sentRpcs.Where(r => r.m_method == "EvnoBex_ConcealedReport").Select(r => (string)r.m_args[0]).ToList();

        // The server's reveal of one gate, in the given format version.
        private static ZPackage Reveal(byte version, ZDO z)
        {
            var pkg = new ZPackage();
            // The byte overload writes the version, then an int count of one gate.
            pkg.Write(version); pkg.Write(1);
            // The trailing bool and string are fixed values that these tests never vary.
            pkg.Write(z.m_uid); pkg.Write(z.GetString(ZDOVars.s_tag, "")); pkg.Write(z.GetPosition()); pkg.Write(z.GetRotation()); pkg.Write(false); pkg.Write("");
            return pkg;
        }

        // Job 20 on a hosting server: a cheat command raising named land portals (every fifth locked), published, then cleared.
        [Fact]
        public void ScatterRaisesLandPortalsThatReachTheIndexAndClearRemovesOnlyThem()
        {
            using var world = new TestWorld();
            ZDO home = Build("Home", 8f, 8f);
            // Before devcommands is on, the command is refused.
            Assert.Contains("'galrotro_scatter' needs devcommands.", world.Command("galrotro_scatter 10 500"));
            world.Command("devcommands");
            var said = world.Command("galrotro_scatter 10 500", 10);
            // Ten portals with every fifth one locked gives two locked ones, numbers 5 and 10.
            Assert.Contains("galrotro_scatter: raised 10 portal(s), 2 of them PIN-locked with 1234.", said);

            // Sorting by tag lines index i up with the number in its name, so i=0 is "Gate 001".
            var raised = Portals().Where(z => z.GetBool("GalrotroScattered", false)).OrderBy(z => z.GetString(ZDOVars.s_tag, "")).ToList();
            Assert.Equal(10, raised.Count);
            AssertApart(raised, 64f);
            for (int i = 0; i < raised.Count; i++)
            {
                Vector3 p = raised[i].GetPosition();
                Assert.Equal($"{WorldGenerator.instance.GetBiome(p.x, p.z)} Gate {i + 1:000}", raised[i].GetString(ZDOVars.s_tag, ""));
                Assert.True(WorldGenerator.instance.GetHeight(p.x, p.z) > 31f && Flat(p, Vector3.zero) <= 500f);
                Assert.Equal("Tester", raised[i].GetString(ZDOVars.s_creatorName, ""));
                // (i+1)%5 is zero only for i=4 and i=9, the two portals expected to carry the PIN.
                Assert.Equal((i + 1) % 5 == 0 ? "1234" : "", raised[i].GetString("PortalPIN", ""));
            }

            // Waits one index refresh period plus a second, so the new portals are in the
            // published index.
            world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 1f);
            var index = PortalRegistry.GetEntries();
            // Eleven entries: the ten raised portals plus Home.
            Assert.Equal(11, index.Count);
            Assert.Equal(2, index.Count(e => e.Tag.Contains(" Gate ") && e.Locked && e.Creator == "Tester"));

            Assert.Contains("galrotro_scatterclear: removed 10 scattered portal(s) held locally.", world.Command("galrotro_scatterclear"));
            // The clear removes only the scattered portals, so Home is the only portal left.
            Assert.Equal(new[] { home }, Portals());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 20, both ends of the whole-world clear: a client asks and prints the answer; the server sweeps for admins, -1 for others.
        [Fact]
        public void ScatterClearOnAClientAsksTheServerWhichSweepsForAdminsOnly()
        {
            using (var client = new TestWorld(WorldRole.Client))
            {
                client.Command("devcommands");
                Assert.Contains("Asking the server to sweep the rest of the world...", client.Command("galrotro_scatterclear"));
                // The client does not sweep anything itself; it sends the request to the server
                // peer.
                Assert.Equal("EvnoBex_ScatterClear", WorldHost.ServerPeer.m_sentRpcs.Last().m_method);
                WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_ScatterCleared", 4);
                // A count prints as a removal line, while -1 prints the adminlist refusal.
                WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_ScatterCleared", -1);
                Assert.Contains("galrotro_scatterclear: the server removed 4 scattered portal(s) across the whole world.", global::Console.instance.m_lines);
                Assert.Contains("galrotro_scatterclear: the server refused - you are not on its adminlist.", global::Console.instance.m_lines);
            }

            using var world = new TestWorld(WorldRole.Dedicated);
            world.Command("devcommands");
            world.Command("galrotro_scatter 4 2000", 5);
            Assert.Equal(4, Portals().Count);
            var ann = WorldHost.AddPeer("Ann", "host-ann", true, new Vector3(10f, 40f, 10f));
            var bob = WorldHost.AddPeer("Bob", "host-bob", false, new Vector3(10f, 40f, 10f));
            WorldHost.DeliverFromPeer(bob, "EvnoBex_ScatterClear");
            // Bob is not admin, so he gets -1 and nothing is removed.
            Assert.Equal(-1, (int)bob.m_sentRpcs.Last(r => r.m_method == "EvnoBex_ScatterCleared").m_args[0]);
            Assert.Equal(4, Portals().Count);
            WorldHost.DeliverFromPeer(ann, "EvnoBex_ScatterClear");
            // Ann's request removes all four portals, and the number removed is sent back to her.
            Assert.Equal(4, (int)ann.m_sentRpcs.Last(r => r.m_method == "EvnoBex_ScatterCleared").m_args[0]);
            Assert.Empty(Portals());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 21 on a hosting server: seed, hidden from index and map, silent hover, claim far (refused) and near, status, clear.
        [Fact]
        public void ConcealedGatesAreSeededHiddenFoundByEAndCleared()
        {
            using var world = new TestWorld();
            ZDO home = Build("Home", 8f, 8f);
            var said = world.Command("galrotro_scatterconcealed 3 1000", 10);
            Assert.Contains("galrotro_scatterconcealed: seeding 3 concealed gate(s) within 1000m. The log names each one.", said);
            Assert.True(Printed(said, "galrotro_scatterconcealed: seeded 3 concealed gate(s)."));

            var gates = Concealed();
            Assert.Equal(3, gates.Count);
            // Home is added to the list so the 128 m spacing is checked against the existing
            // portal as well as between the gates.
            AssertApart(gates.Append(home).ToList(), 128f);
            foreach (var g in gates)
            {
                Vector3 p = g.GetPosition();
                // The tag carries the biome at the gate's spot; the numbers 001 to 003 may come in
                // any order because the list is not sorted.
                Assert.Matches(new Regex($"^Forgotten {WorldGenerator.instance.GetBiome(p.x, p.z)} Gate 00[1-3]$"), g.GetString(ZDOVars.s_tag, ""));
                Assert.True(p.y > 31f && !WorldGenerator.instance.IsLava(p.x, p.z));
                // Every seeded gate is PIN-locked.
                Assert.True(PortalGuard.IsLocked(g.m_uid));
            }

            world.RunFor(Configuration.portalIndexRefreshSeconds.Value + 1f);
            Assert.Equal(new[] { "Home" }, PortalRegistry.GetEntries().Select(e => e.Tag));
            Assert.DoesNotContain(Minimap.instance.GetPins(), p => p.m_name.StartsWith("Forgotten"));

            ZDO gate = gates[0];
            string tag = gate.GetString(ZDOVars.s_tag, "");
            // 40 m off is too far for a claim: the claim is refused and logged, and the found
            // marker stays empty.
            StandAt(world, gate.GetPosition() + new Vector3(40f, 0f, 0f));
            TeleportWorld portal = Instance(gate);
            Assert.StartsWith("Silent gate", portal.GetHoverText());
            Assert.True(portal.Interact(Player.m_localPlayer, false, false));
            world.Run(3);
            Assert.Equal("", gate.GetString("EvnoBex_found", ""));
            Assert.True(TestWorld.Logged("refused a concealed-gate claim from Tester - the gate is "));

            StandAt(world, gate.GetPosition() + new Vector3(3f, 0f, 0f));
            Assert.False(PortalUIManager.IsUIVisible());
            Assert.True(portal.Interact(Player.m_localPlayer, false, false));
            world.Run(3);
            long me = Player.m_localPlayer.GetPlayerID();
            // In per-player discovery the found marker holds the local player's ID as text.
            Assert.Equal(me.ToString(), gate.GetString("EvnoBex_found", ""));
            Assert.Contains("Gate found: " + tag, Player.m_localPlayer.m_messages);
            Assert.True(PortalUIManager.IsUIVisible());
            Assert.DoesNotContain("Silent gate", portal.GetHoverText());
            // Waits three seconds before checking that the gate now has a map pin named after its
            // tag.
            world.RunFor(3f);
            Assert.Contains(Minimap.instance.GetPins(), p => p.m_name.StartsWith(tag));

            said = world.Command("galrotro_concealed");
            Assert.Equal("galrotro_concealed: this client has been shown 1 gate(s).", said[0]);
            Assert.StartsWith("galrotro_concealed: 3 gate(s) standing, 0 revealed to everyone. Discovery is per-player, the feature is on.\n  ", said[1]);
            // The status line ends with the per-gate found count, here 1 for the gate just
            // claimed.
            Assert.EndsWith(": 1 found", said[1]);

            Assert.Contains("galrotro_concealedclear: removed 3 concealed gate(s) across the whole world.", world.Command("galrotro_concealedclear"));
            Assert.Equal(new[] { home }, Portals());
            // The clear also resets the locally known concealed count to zero.
            Assert.Equal(0, PortalRegistry.ConcealedCount);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 21, the client end: commands and the claim go to the server; its report prints, its reveal opens the window;
        // a reveal in another format version is ignored.
        [Fact]
        public void OnAClientTheCommandsAndClaimGoToTheServerAndItsRevealIsApplied()
        {
            using var world = new TestWorld(WorldRole.Client);
            ZNetPeer server = WorldHost.ServerPeer;
            var at = new Vector3(6f, WorldGenerator.instance.GetHeight(6f, 0f), 0f);
            // A gate that the server owns, marked concealed only through its kind string.
            ZDO gate = WorldHost.AddServerZDO("portal_wood", at, Quaternion.identity);
            gate.Set("EvnoBex_kind", "concealed");
            gate.Set(ZDOVars.s_tag, "Forgotten Meadows Gate 001");
            // Gives the client 20 updates to spawn an instance of the server's gate.
            world.Run(20);
            TeleportWorld portal = Instance(ZDOMan.instance.GetZDO(gate.m_uid));
            Assert.StartsWith("Silent gate", portal.GetHoverText());

            foreach (var (line, request) in new[] { ("galrotro_scatterconcealed", "seed 25 4000"), ("galrotro_scatterconcealed 999 5", "seed 999 5"),
                                                    ("galrotro_concealedclear", "clear"), ("galrotro_concealed", "status") })
            {
                Assert.Contains("Asked the server - its answer prints here when it arrives.", world.Command(line));
                Assert.Equal(("EvnoBex_ConcealedCommand", request), (server.m_sentRpcs.Last().m_method, (string)server.m_sentRpcs.Last().m_args[0]));
            }
            WorldHost.DeliverFromPeer(server, "EvnoBex_ConcealedReport", "galrotro_concealed: 1 gate(s) standing");
            Assert.Equal("galrotro_concealed: 1 gate(s) standing", global::Console.instance.m_lines.Last());

            Assert.True(portal.Interact(Player.m_localPlayer, false, false));
            Assert.Equal(("EvnoBex_ConcealedClaim", gate.m_uid), (server.m_sentRpcs.Last().m_method, (ZDOID)server.m_sentRpcs.Last().m_args[0]));
            Assert.Equal("", gate.GetString("EvnoBex_found", ""));

            // A format-2 reveal is ignored and logged, so no gate becomes known and no window
            // opens.
            WorldHost.DeliverFromPeer(server, "EvnoBex_ConcealedReveal", Reveal(2, gate));
            Assert.Equal(0, PortalRegistry.ConcealedCount);
            Assert.True(TestWorld.Logged("a concealed-gate reveal arrived in format 2, not 1"));
            Assert.False(PortalUIManager.IsUIVisible());

            // A format-1 reveal is applied: the gate becomes known, the window opens and the
            // silent hover text goes away.
            WorldHost.DeliverFromPeer(server, "EvnoBex_ConcealedReveal", Reveal(1, gate));
            world.Run(3);
            Assert.True(PortalRegistry.IsConcealedKnown(gate.m_uid));
            Assert.True(PortalUIManager.IsUIVisible());
            Assert.DoesNotContain("Silent gate", portal.GetHoverText());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 21, the server end with remote peers: admins only for the commands; a claim counts within 30 m of the server's
        // reading of the character; per-player discovery reveals to the finder, shared to everybody; the 5 s push; clear empties all.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheServerServesAdminsAndGrantsClaimsNearTheGate(bool shared)
        {
            using var world = new TestWorld(WorldRole.Dedicated);
            Configuration.concealedDiscoveryShared.Value = shared;
            var ann = WorldHost.AddPeer("Ann", "host-ann", true, new Vector3(10f, 40f, 10f));
            var bob = WorldHost.AddPeer("Bob", "host-bob", false, new Vector3(10f, 40f, 10f));
            WorldHost.DeliverFromPeer(bob, "EvnoBex_ConcealedCommand", "seed 2 1000");
            // Bob, not admin, gets a single refusal report and nothing is seeded.
            Assert.Equal(new[] { "The server refused - you are not on its adminlist." }, Reports(bob));
            WorldHost.DeliverFromPeer(ann, "EvnoBex_ConcealedCommand", "seed 2 1000");
            world.Run(5);
            Assert.Equal("galrotro_scatterconcealed: seeding 2 concealed gate(s) within 1000m. The log names each one.", Reports(ann)[0]);
            Assert.StartsWith("galrotro_scatterconcealed: seeded 2 concealed gate(s).", Reports(ann)[1]);
            ZDO gate = Concealed()[0];
            string tag = gate.GetString(ZDOVars.s_tag, "");

            // 31 m is just past the 30 m claim range, so Bob gets no message and no reveal.
            WorldHost.MovePeer(bob, gate.GetPosition() + new Vector3(31f, 0f, 0f));
            WorldHost.DeliverFromPeer(bob, "EvnoBex_ConcealedClaim", gate.m_uid);
            Assert.Empty(bob.m_messages);
            Assert.Empty(Reveals(bob));
            // At 29 m the claim is granted.
            WorldHost.MovePeer(bob, gate.GetPosition() + new Vector3(29f, 0f, 0f));
            WorldHost.DeliverFromPeer(bob, "EvnoBex_ConcealedClaim", gate.m_uid);
            Assert.Equal(new[] { "Gate found: " + tag }, bob.m_messages);
            Assert.Equal(shared, gate.GetBool("EvnoBex_foundall", false));
            // Shared discovery sets the everyone flag and leaves the found marker empty;
            // per-player discovery stores an identifier derived from Bob's uid.
            Assert.Equal(shared ? "" : (bob.m_uid * 10L + 7L).ToString(), gate.GetString("EvnoBex_found", ""));
            Assert.Equal(new[] { tag }, Reveals(bob).Last());
            // Ann receives the tag straight away only when discovery is shared.
            Assert.Equal(shared, Reveals(ann).Any(r => r.Contains(tag)));

            // Six seconds covers the 5 s push, after which Ann has received a reveal in either
            // mode.
            world.RunFor(6f);
            Assert.NotEmpty(Reveals(ann));

            WorldHost.DeliverFromPeer(ann, "EvnoBex_ConcealedCommand", "status");
            // In shared mode one gate counts as revealed to everyone; otherwise none do.
            Assert.StartsWith($"galrotro_concealed: 2 gate(s) standing, {(shared ? 1 : 0)} revealed to everyone.", Reports(ann).Last());
            WorldHost.DeliverFromPeer(ann, "EvnoBex_ConcealedCommand", "clear");
            Assert.Equal("galrotro_concealedclear: removed 2 concealed gate(s) across the whole world.", Reports(ann).Last());
            // After the clear, the last reveal sent to each peer is empty, so their known gates
            // are emptied too.
            Assert.Empty(Reveals(bob).Last());
            Assert.Empty(Reveals(ann).Last());
            Assert.Empty(Portals());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The argument defaults and clamps of both commands, and the refusals while seeding or switched off.
        [Fact]
        public void ArgumentsAreDefaultedAndClampedAndSeedingRefusesWhileBusyOrOff()
        {
            using var world = new TestWorld();
            world.Command("devcommands");
            // With no arguments the defaults are 25 portals within 2000 m.
            Assert.Contains("galrotro_scatter: raising 25 portals within 2000m...", world.Command("galrotro_scatter", 0));
            // While the first scatter is still running, a second one is refused.
            Assert.Contains("galrotro_scatter: already scattering - let it finish first.", world.Command("galrotro_scatter 0 10", 20));
            // "0 10" is clamped up to 1 portal within 50 m.
            Assert.Contains("galrotro_scatter: raising 1 portals within 50m...", world.Command("galrotro_scatter 0 10", 2));
            // A single argument keeps the default radius of 2000 m.
            Assert.Contains("galrotro_scatter: raising 1 portals within 2000m...", world.Command("galrotro_scatter 1", 2));

            Assert.Contains("galrotro_scatterconcealed: seeding 25 concealed gate(s) within 4000m. The log names each one.", world.Command("galrotro_scatterconcealed", 0));
            Assert.Contains("galrotro_scatterconcealed: already seeding - let it finish first.", world.Command("galrotro_scatterconcealed 2", 30));
            // "0 99999" becomes 1 gate within 10000 m.
            Assert.Contains("galrotro_scatterconcealed: seeding 1 concealed gate(s) within 10000m. The log names each one.", world.Command("galrotro_scatterconcealed 0 99999", 3));
            // "999 5" becomes 200 gates within 100 m.
            Assert.Contains("galrotro_scatterconcealed: seeding 200 concealed gate(s) within 100m. The log names each one.", world.Command("galrotro_scatterconcealed 999 5", 205));

            Configuration.enableConcealedPortals.Value = false;
            int before = Concealed().Count;
            Assert.Contains("galrotro_scatterconcealed: EnableConcealedPortals is off, so nothing would ever be discovered. Turn it on first.",
                            world.Command("galrotro_scatterconcealed 1", 3));
            // With the feature switched off the command refuses, and the gate count is unchanged.
            Assert.Equal(before, Concealed().Count);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Scatter: ground must stand more than 1 m above the water, and its portals 64 m apart.
        [Theory]
        [InlineData(31f)]
        [InlineData(32f)]
        public void ScatterRejectsWaterAndCrowdedSpots(float ground)
        {
            using var world = new TestWorld();
            // Flattens the area around the origin to the given height, so every candidate spot
            // within 50 m shares it.
            WorldGenerator.instance.Flatten(Vector3.zero, 60f, ground);
            world.Command("devcommands");
            var said = world.Command("galrotro_scatter 6 50", 10);
            var raised = Portals();
            // Ground at 31 rejects every spot; at 32 some are accepted, but the 64 m spacing lets
            // at most four fit within a 50 m radius.
            if (ground <= 31f) Assert.Empty(raised);
            else Assert.InRange(raised.Count, 1, 4);
            AssertApart(raised, 64f);
            // Every spot not raised is counted as rejected; for example, 3 raised means 3
            // rejected.
            Assert.Contains($"galrotro_scatter: raised {raised.Count} portal(s), 0 of them PIN-locked with 1234 ({6 - raised.Count} spot(s) rejected as water or too crowded).", said);
        }

        // Concealed seeding: water is rejected, and so is any spot within 128 m of a portal.
        [Theory]
        [InlineData(31f, false)]
        [InlineData(40f, true)]
        [InlineData(40f, false)]
        public void ConcealedSeedingRejectsWaterAndSpotsNearAPortal(float ground, bool portalAtCentre)
        {
            using var world = new TestWorld();
            WorldGenerator.instance.Flatten(Vector3.zero, 130f, ground);
            // Every spot within 100 m of the origin lies within 128 m of this portal, so all of
            // them are rejected.
            if (portalAtCentre) Build("Centre", 0f, 0f);
            var said = world.Command("galrotro_scatterconcealed 6 100", 10);
            int seeded = Concealed().Count;
            if (ground <= 31f || portalAtCentre) Assert.Equal(0, seeded);
            else Assert.InRange(seeded, 1, 4);
            // The summary counts water, lava and proximity rejections together as 6 minus the
            // number seeded.
            Assert.True(Printed(said, $"seeded {seeded} concealed gate(s), {6 - seeded} spot(s) rejected as water, lava or too near another portal."));
        }
    }
}
