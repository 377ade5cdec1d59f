/*
 * Drives a test world through portal placement, config changes, player movement and trader spawns,
 * then checks what results: the rune effect objects, the vanilla flames and light, the frame
 * colours and the trader heights. Portal places a portal_wood piece through the local player, Part
 * looks up children by name, and RuneRenderers gathers one renderer for each name in RuneParts. A
 * missing child therefore throws inside GetComponent instead of failing an assertion. Each test
 * owns its TestWorld through using, advances it with RunFor or Run, and changes Configuration
 * values while the world stays live.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 3, 24 and 26: live settings, the rune portal effect, sunken traders.
    public class EffectsTests
    {
        /// <summary>
        /// Child names the rune effect adds under a portal; every caller of RuneRenderers expects
        /// all thirteen to exist.
        /// </summary>
        private static readonly string[] RuneParts =
        {
            "RuneVeil", "RuneRingA", "RuneRingB", "RuneSpoke0", "RuneSpoke1", "RuneSpoke2", "RuneSpoke3",
            "SigilOuter", "SigilInner", "SigilRunes", "RuneMotes", "SwirlRunes", "SwirlGlow"
        };

        private static Player Me => Player.m_localPlayer;

        // A portal the local player places on the ground at (x, z).
        private static TeleportWorld Portal(float x, float z)
        {
            // PlacePieceAt must succeed; the TeleportWorld is then picked as the one nearest the
            // spot, because earlier portals in the same world are live too.
            var piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
            // Height comes from the world generator, so the piece sits on the terrain at (x, z).
            var at = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
            Assert.True(Me.PlacePieceAt(piece, at));
            return Object.FindObjectsOfType<TeleportWorld>().OrderBy(p => Vector3.Distance(p.transform.position, at)).First();
        }

        private static Transform Part(TeleportWorld portal, string name) => portal.transform.Find(name);

        private static Renderer[] RuneRenderers(TeleportWorld portal) => RuneParts.Select(n => Part(portal, n).GetComponent<Renderer>()).ToArray();

        // The local player stands at the given distance in front of the portal.
        private static void StandAt(TeleportWorld portal, float distance)
        {
            // Forward is the portal's facing, so distance 0 puts the player on the portal's own
            // spot and larger values step out in front; the y is then reset to ground height.
            Vector3 p = portal.transform.position + portal.transform.forward * distance;
            Me.transform.position = new Vector3(p.x, WorldGenerator.instance.GetHeight(p.x, p.z), p.z);
        }

        private static void AssertVanilla(TeleportWorld portal, bool shown)
        {
            // With shown true, the flames must be playing with their renderer on and the point
            // light on; with false, all three must be off.
            var flames = Part(portal, "blue flames").GetComponent<ParticleSystem>();
            Assert.Equal(shown, flames.isPlaying);
            Assert.Equal(shown, flames.GetComponent<Renderer>().enabled);
            Assert.Equal(shown, Part(portal, "Point light").GetComponent<Light>().enabled);
        }

        private static void AssertColour(Color expected, Color actual)
        {
            // Only r, g and b are compared, each within 0.001, so alpha is never checked.
            Assert.True(Mathf.Abs(expected.r - actual.r) < 1e-3f && Mathf.Abs(expected.g - actual.g) < 1e-3f
                && Mathf.Abs(expected.b - actual.b) < 1e-3f, $"expected {expected}, got {actual}");
        }

        // Job 24: a spawned portal loses its vanilla effects and gets the rune effect in VfxColour, asleep until a player comes near; walking in does not teleport.
        [Fact]
        public void SpawnedPortalShowsTheRuneEffectInItsColour()
        {
            // The hex colour is expected below as (0.2, 0.4, 1).
            using var world = new TestWorld(config: "[3 - Portal Effects]\nVfxColour = 3366FFFF\n");
            var colour = new Color(0.2f, 0.4f, 1f);
            TeleportWorld portal = Portal(30f, 0f);
            // One second lets the effect replace the vanilla flames before anything is inspected.
            world.RunFor(1f);

            AssertVanilla(portal, false);
            Assert.NotNull(portal.GetComponent<EvnoBexRuneVFX>());
            foreach (var r in RuneRenderers(portal))
            {
                AssertColour(colour, r.sharedMaterial.color);
                // Off at this point, because the effect sleeps until a player comes within the
                // wake distance.
                Assert.False(r.enabled);
            }
            AssertColour(colour, Part(portal, "RuneRingA").GetComponent<LineRenderer>().startColor);
            // The veil texture must be a square atlas, split into four columns for the sheet
            // animation.
            var atlas = (Texture2D)Part(portal, "RuneVeil").GetComponent<Renderer>().sharedMaterial.mainTexture;
            Assert.Equal(4, Part(portal, "RuneVeil").GetComponent<ParticleSystem>().textureSheetAnimation.numTilesX);
            Assert.Equal(atlas.width, atlas.height);
            // 1.5 is the orb height with no offset; LiveSettingsRepaintTheLoadedPortals expects 2
            // after a 0.5 offset.
            Assert.Equal(1.5f, Part(portal, "RuneVeil").localPosition.y, 3);

            // Walking into the connected portal's mouth sends nobody anywhere.
            TeleportWorld other = Portal(-40f, 20f);
            // The connection is written straight onto the ZDO, pointing at the second portal's
            // uid, so HaveTarget is true below.
            portal.GetComponent<ZNetView>().GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, other.GetComponent<ZNetView>().GetZDO().m_uid);
            world.RunFor(1f);
            // Standing at distance 0 wakes the effect and puts the player in the mouth; the
            // position is recorded afterwards, so any teleport would show as a move.
            StandAt(portal, 0f);
            Vector3 at = Me.transform.position;
            world.RunFor(1f);
            Assert.True(portal.HaveTarget());
            Assert.False(Me.IsTeleporting());
            Assert.Equal(at, Me.transform.position);
            // Still awake, because the player has not left the portal.
            Assert.All(RuneRenderers(portal), r => Assert.True(r.enabled));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 24, effect off: a spawned portal keeps its vanilla effects.
        [Fact]
        public void WithTheEffectOffAPortalKeepsTheVanillaEffects()
        {
            // With the effect off from the start, no component is added and no RuneVeil child
            // exists.
            using var world = new TestWorld(config: "[3 - Portal Effects]\nEnableCustomVFX = false\n");
            TeleportWorld portal = Portal(30f, 0f);
            world.RunFor(1f);
            AssertVanilla(portal, true);
            Assert.Null(portal.GetComponent<EvnoBexRuneVFX>());
            Assert.Null(Part(portal, "RuneVeil"));
        }

        // Job 3: each live setting changed while portals are loaded takes effect on them at once.
        [Fact]
        public void LiveSettingsRepaintTheLoadedPortals()
        {
            using var world = new TestWorld();
            TeleportWorld a = Portal(30f, 0f), b = Portal(-30f, 10f);
            world.RunFor(1f);

            // Both values change before any frame runs, and two Run steps are enough for both
            // portals to pick them up.
            Configuration.vfxColour.Value = Color.red;
            Configuration.vfxOrbHeightOffset.Value = 0.5f;
            world.Run(2);
            foreach (var portal in new[] { a, b })
            {
                // Exactly one RuneVeil, counting inactive children too, so a repaint leaves no
                // duplicate effect tree.
                Assert.Single(portal.GetComponentsInChildren<Transform>(true), t => t.name == "RuneVeil");
                AssertColour(Color.red, Part(portal, "SigilRunes").GetComponent<Renderer>().sharedMaterial.color);
                // The 1.5 base plus the 0.5 offset.
                Assert.Equal(2f, Part(portal, "RuneVeil").localPosition.y, 3);
            }

            Configuration.vfxTintPortalFrame.Value = true;
            world.Run(2);
            // Red scaled by 0.3, as in TheFrameTintFollowsTheColourAndIsRestored, lands in the
            // model material's _EmissionColor.
            AssertColour(new Color(0.3f, 0f, 0f), a.m_model.material.GetColor("_EmissionColor"));

            // Turning the effect off must bring back the flames and light, remove the component
            // and its children, and reset the unconnected colour to black.
            Configuration.enableCustomVFX.Value = false;
            world.Run(2);
            foreach (var portal in new[] { a, b })
            {
                AssertVanilla(portal, true);
                Assert.Null(portal.GetComponent<EvnoBexRuneVFX>());
                Assert.Null(Part(portal, "RuneVeil"));
                Assert.Equal(Color.black, portal.m_colorUnconnected);
            }
            Configuration.enableCustomVFX.Value = true;
            world.Run(2);
            AssertVanilla(a, false);
            Assert.NotNull(Part(a, "RuneVeil"));

            var piece = a.GetComponent<Piece>();
            // No frame runs in between, so the Piece target flags change as soon as the setting is
            // set.
            Configuration.selfHealingPortals.Value = true;
            Assert.False(piece.m_randomTarget || piece.m_primaryTarget);
            Configuration.selfHealingPortals.Value = false;
            Assert.True(piece.m_randomTarget);

            // Each of these three settings logs a settled line carrying all three current values,
            // so the lines show the order of the changes; the first still reads AdminBypass=False
            // and LockConfiguration=True.
            Configuration.maxPortalsPerPlayer.Value = 3;
            Configuration.adminBypass.Value = true;
            Configuration.lockConfiguration.Value = false;
            Assert.True(TestWorld.Logged("EvnoBex: MaxPortalsPerPlayer settled - portal cap 3, AdminBypass=False, LockConfiguration=True."));
            Assert.True(TestWorld.Logged("EvnoBex: AdminBypass settled - portal cap 3, AdminBypass=True, LockConfiguration=True."));
            Assert.True(TestWorld.Logged("EvnoBex: LockConfiguration settled - portal cap 3, AdminBypass=True, LockConfiguration=False."));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Waking and sleeping: the effect shows while a player is within VfxWakeDistance and hides again once they leave and its particles fade.
        [Theory]
        [InlineData(8f, 6f, true)]
        [InlineData(8f, 10f, false)]
        [InlineData(20f, 15f, true)]
        public void TheEffectWakesWithinTheWakeDistanceAndSleepsAfter(float wakeDistance, float playerDistance, bool wakes)
        {
            // Cases 8/6 and 20/15 place the player inside the wake distance; 8/10 places them
            // outside.
            using var world = new TestWorld(config: $"[3 - Portal Effects]\nVfxWakeDistance = {wakeDistance}\n");
            TeleportWorld portal = Portal(60f, 0f);
            StandAt(portal, playerDistance);
            world.RunFor(1f);
            Assert.All(RuneRenderers(portal), r => Assert.Equal(wakes, r.enabled));

            // 40 m is beyond every case's wake distance, and 12 s covers the particles fading
            // before the renderers switch off.
            StandAt(portal, 40f);
            world.RunFor(12f);
            Assert.All(RuneRenderers(portal), r => Assert.False(r.enabled));
        }

        // The frame tint follows the colour and, turned off, gives back the frame's own colours.
        [Fact]
        public void TheFrameTintFollowsTheColourAndIsRestored()
        {
            using var world = new TestWorld(config: "[3 - Portal Effects]\nVfxTintPortalFrame = true\nVfxColour = FF0000FF\n");
            TeleportWorld portal = Portal(30f, 0f);
            world.Run(2);
            // The expected values are the colour scaled by 0.3 for unconnected and by 1.6 for
            // target found.
            AssertColour(new Color(0.3f, 0f, 0f), portal.m_colorUnconnected);
            AssertColour(new Color(1.6f, 0f, 0f), portal.m_colorTargetfound);

            // Blue under the same 0.3 scale gives (0, 0, 0.3).
            Configuration.vfxColour.Value = Color.blue;
            world.Run(2);
            AssertColour(new Color(0f, 0f, 0.3f), portal.m_colorUnconnected);

            // Checked without a frame: turning the tint off writes back black and (3, 3, 3, 1) at
            // once.
            Configuration.vfxTintPortalFrame.Value = false;
            Assert.Equal(Color.black, portal.m_colorUnconnected);
            Assert.Equal(new Color(3f, 3f, 3f, 1f), portal.m_colorTargetfound);
        }

        // A trader at (x, z) standing depth metres under the ground there; the zone is not loaded yet.
        private static Trader SunkenTrader(float x, float z, float depth)
        {
            var go = new GameObject("Haldor");
            // The height is set depth below the generator height, and no zone is loaded there yet.
            go.transform.position = new Vector3(x, WorldGenerator.instance.GetHeight(x, z) - depth, z);
            go.AddComponent<SnapToGround>();
            return go.AddComponent<Trader>();
        }

        // Job 26: a trader that started under ground not yet built is put back on it once the ground exists, and only once.
        [Fact]
        public void SunkenTraderIsPutBackOnTheGroundOnce()
        {
            using var world = new TestWorld();
            Trader trader = SunkenTrader(512f, 512f, 3f);
            // Twelve seconds with the zone unloaded: the trader must not move, because there is no
            // ground to snap to yet.
            world.RunFor(12f);
            float ground = WorldGenerator.instance.GetHeight(512f, 512f);
            Assert.Equal(ground - 3f, trader.transform.position.y, 2);

            // Loading the trader's zone builds the ground the repair waits for.
            ZoneSystem.instance.LoadZone(ZoneSystem.GetZone(trader.transform.position));
            world.RunFor(2f);
            Assert.Equal(ground, trader.transform.position.y, 1);
            Assert.True(TestWorld.Logged("EvnoBex: Haldor was standing 3.0m under the ground at (512,512) and has been put back on it."));

            // Pushed down 3 m again; the repair has already run once, so the trader must stay
            // down.
            trader.transform.position -= Vector3.up * 3f;
            world.RunFor(5f);
            Assert.Equal(ground - 3f, trader.transform.position.y, 1);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The trader is left as she is when the repair is off, when she is less than 0.5 m under, or when the ground comes after the 30 s watch.
        [Theory]
        [InlineData(false, 3f, 12f)]
        [InlineData(true, 0.4f, 12f)]
        [InlineData(true, 3f, 32f)]
        public void TraderIsLeftAlone(bool repair, float depth, float groundAfter)
        {
            // The repair is off, or the depth of 0.4 is under the 0.5 threshold, or the zone loads
            // at 32 s, past the 30 s watch; each case leaves the height as spawned.
            using var world = new TestWorld(config: $"[1 - Portal Rules]\nRepairSunkenTraders = {repair.ToString().ToLowerInvariant()}\n");
            Trader trader = SunkenTrader(512f, 512f, depth);
            world.RunFor(groundAfter);
            ZoneSystem.instance.LoadZone(ZoneSystem.GetZone(trader.transform.position));
            world.RunFor(3f);
            Assert.Equal(WorldGenerator.instance.GetHeight(512f, 512f) - depth, trader.transform.position.y, 2);
            // No case may log the repair line.
            Assert.False(TestWorld.Logged("has been put back on it"));
        }
    }
}
