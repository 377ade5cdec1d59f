/*
 * Checks the ground-snap guard by spawning SnapToGround objects 500 m up and stepping frames or
 * seconds of engine time. The first test follows three cases: ground already built, which snaps
 * within three frames; ground whose zone is loaded later, which snaps once it is; and ground never
 * loaded, which stays pending until the time limit and is then released unmoved. The second test
 * makes FindHeightmap throw once and checks that the guard stands down, that the game's own pass
 * snaps what was waiting, and that later objects snap at once.
 */
using System;
using EvnoBex;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Job 27: the ground-snap guard over the zone system's snap pass.
    public class SnapGuardTests
    {
        private static SnapToGround Snapper(float x, float z)
        {
            GameObject go = new GameObject("Trader");
            go.transform.position = new Vector3(x, 500f, z);
            return go.AddComponent<SnapToGround>();
        }

        private static float Ground(SnapToGround s) => ZoneSystem.instance.GetGroundHeight(s.transform.position);

        // Snapped at once over built ground; held while its zone's heightmap is not there, snapped when it comes; released after 10 s.
        [Fact]
        public void ObjectsWaitForTheGroundUnderThemForAtMostTenSeconds()
        {
            using var world = new TestWorld();
            SnapToGround here = Snapper(5f, 5f);
            SnapToGround later = Snapper(2000f, 2000f);
            // This zone is never loaded, so this object measures the time limit alone.
            SnapToGround never = Snapper(-2000f, 2000f);
            world.Run(3);
            Assert.False(here.IsPending());
            Assert.Equal(Ground(here), here.transform.position.y, 3);
            Assert.True(later.IsPending() && never.IsPending());
            Assert.Equal(500f, later.transform.position.y);
            ZoneSystem.instance.LoadZone(ZoneSystem.GetZone(later.transform.position));
            world.Run(2);
            Assert.False(later.IsPending());
            Assert.Equal(Ground(later), later.transform.position.y, 3);
            // Still pending after 9 s but released by 10.2 s, which brackets the 10 s limit;
            // release leaves y at 500.
            world.RunFor(9f);
            Assert.True(never.IsPending());
            world.RunFor(1.2f);
            Assert.False(never.IsPending());
            Assert.Equal(500f, never.transform.position.y);
            Assert.Equal(0, SnapToGround.PendingCount);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>
        /// Cleared before the throw, so the fault fires once and later lookups pass through.
        /// </summary>
        private static bool _armed;

        private static void Fault(Vector3 point)
        {
            // Only the object spawned at x = 4321 trips the fault, not the one already waiting.
            if (!_armed || point.x != 4321f) return;
            _armed = false;
            throw new InvalidOperationException("heightmap lookup failed");
        }

        // A fault inside the guard stands it down for the session, and the game's own pass snaps what is waiting at once.
        [Fact]
        public void AFaultStandsTheGuardDownAndTheGamesOwnPassRuns()
        {
            using var world = new TestWorld();
            Harmony harmony = new Harmony("tests.snapguard.fault");
            try
            {
                harmony.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.FindHeightmap)), prefix: new HarmonyMethod(typeof(SnapGuardTests), nameof(Fault)));
                SnapToGround waiting = Snapper(-2000f, -2000f);
                world.Run(2);
                Assert.True(waiting.IsPending());
                // Armed only once an object is pending, so the fault strikes while the guard has
                // work queued.
                _armed = true;
                Snapper(4321f, 0f);
                world.Run(1);
                Assert.True(TestWorld.Logged("the ground-snap guard has stood down and SnappAll is back to vanilla"));
                Assert.False(waiting.IsPending());
                Assert.Equal(0, SnapToGround.PendingCount);
                SnapToGround after = Snapper(2000f, -2000f);
                world.Run(1);
                Assert.False(after.IsPending());
                Assert.Empty(EngineLoop.Exceptions);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                // The stood-down state lives in static fields, so without this reset the guard
                // would stay off for later tests.
                AccessTools.Field(typeof(SnapGuard), "_disabled").SetValue(null, false);
                AccessTools.Field(typeof(SnapGuard), "_disabledAnnounced").SetValue(null, false);
            }
        }
    }
}
