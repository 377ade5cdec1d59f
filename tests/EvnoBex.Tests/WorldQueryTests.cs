/*
 * Runs the world-query helpers against a dedicated-server TestWorld and checks what each one
 * returns. xUnit builds a new class instance for every test, so each test gets its own world,
 * which Dispose releases. The fixtures OpenGround and Shore find anchors by sampling
 * WorldGenerator heights, so the placement tests start from known dry or wet ground. The
 * PortalPlacement tests compare results with GroundProbe heights, with the distance band set by
 * the arguments, and with the clearance from nearby ZDOs. The sweeper, FindNear and FindSector
 * tests check which ZDOs each query collects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvnoBex;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests;

// PortalPlacement, GroundProbe, ZdoQuery, ZoneCompat and ObstacleField over a dedicated server's stand-in world, plug-in loaded.
public class WorldQueryTests : IDisposable
{
    /// <summary>
    /// Prefab hashes used as ZDO prefab ids: rocks serve as obstacles, and tombstones are the
    /// prefab the sweeper collects.
    /// </summary>
    private static readonly int Rock = "rock".GetStableHashCode();
    private static readonly int Tomb = "Player_tombstone".GetStableHashCode();
    private readonly TestWorld _world = new TestWorld(WorldRole.Dedicated);

    public void Dispose()
    {
        _world.Dispose();
    }

    [Fact]
    public void Find_PutsTheGateOnDryGroundNearTheAnchor()
    {
        Assert.True(GroundProbe.Ready);
        Vector3 anchor = OpenGround();
        PortalPlacement.Placement p = PortalPlacement.Find(anchor, 4f, 24f, 3f, ZDOID.None, null, 1.5f);
        Assert.True(p.IsGood);
        Assert.False(p.ReanchoredFromInterior);
        // A precision of 3 requires y to equal the probed terrain height to three decimals, so the
        // gate rests on the ground rather than at the anchor's height.
        Assert.Equal(new GroundProbe().HeightAt(p.Position.x, p.Position.z), p.Position.y, 3);
        Assert.InRange(Flat(p.Position, anchor), 3f, 5f);
        // The rotated up vector must stay vertical, so only yaw is allowed.
        Assert.True((p.Rotation * Vector3.up).y > 0.999f);
        Assert.Contains("from the anchor", p.Describe());

        // An anchor in the sea: the gate goes up the shore, never below the water line.
        Vector3 wet = Shore();
        Assert.True(wet.y < GroundProbe.WaterLevel);
        PortalPlacement.Placement shore = PortalPlacement.Find(wet, 0f, 60f, 2f, ZDOID.None, null, 1f);
        Assert.True(shore.Position.y > GroundProbe.WaterLevel + 1f);
        Assert.False(GroundProbe.IsLava(shore.Position));
    }

    [Fact]
    public void Find_KeepsClearOfObjectsAndAvoidPoints_ButNotOfTheIgnoredOne()
    {
        Vector3 anchor = OpenGround();
        ZDO grave = ZDOMan.instance.CreateNewZDO(anchor, Tomb);
        // With the tombstone ignored, the anchor spot is free and the gate stays within 0.5 m of
        // it. Without ignoring it, the tombstone pushes the gate out by at least the 3 m
        // clearance.
        Assert.True(Flat(PortalPlacement.Find(anchor, 0f, 24f, 3f, grave.m_uid, null, 1f).Position, anchor) < 0.5f);
        Assert.True(Flat(PortalPlacement.Find(anchor, 0f, 24f, 3f, ZDOID.None, null, 1f).Position, anchor) >= 3f);

        // Nine rocks at x+4, from z-4 to z+4, wall off the east side at the 4 m distance, and the
        // avoid point blocks the west side, so the search has to choose another part of the ring.
        for (int k = -4; k <= 4; k++)
        {
            ZDOMan.instance.CreateNewZDO(Ground(anchor.x + 4f, anchor.z + k), Rock);
        }
        Vector3 avoid = anchor + new Vector3(-4f, 0f, 0f);
        PortalPlacement.Placement p = PortalPlacement.Find(anchor, 4f, 24f, 3f, grave.m_uid, new[] { avoid }, 1f);
        Assert.True(p.IsGood);
        Assert.InRange(Flat(p.Position, anchor), 3f, 5f);
        Assert.True(Flat(p.Position, avoid) >= 3f);
        // exit is 2 m ahead of the gate along its facing. Every other ZDO must be at least 3 m
        // from the gate and 1 m from that point.
        Vector3 exit = p.Position + p.Rotation * Vector3.forward * 2f;
        foreach (ZDO zdo in ZdoQuery.FindNear(p.Position, 30f, z => z != grave))
        {
            Assert.True(Flat(zdo.GetPosition(), p.Position) >= 3f);
            Assert.True(Flat(zdo.GetPosition(), exit) >= 1f);
        }
    }

    [Fact]
    public void Find_StillAnswersWhereNothingOffersMinRoom_AndFixedOffsetNeverThrows()
    {
        Vector3 anchor = OpenGround();
        // A 33 x 33 grid of rocks at 1 m spacing fills every point within 16 m, so nothing inside
        // the 8 m search radius has 3 m of room.
        for (int x = -16; x <= 16; x++)
        {
            for (int z = -16; z <= 16; z++)
            {
                ZDOMan.instance.CreateNewZDO(Ground(anchor.x + x, anchor.z + z), Rock);
            }
        }
        PortalPlacement.Placement p = PortalPlacement.Find(anchor, 3f, 8f, 3f, ZDOID.None, null, 2f);
        // Even when the result is not good, Find still returns a grounded position inside the
        // search radius; the extra 0.01 allows for rounding.
        Assert.False(p.IsGood);
        Assert.True(Flat(p.Position, anchor) <= 8.01f);
        Assert.Equal(new GroundProbe().HeightAt(p.Position.x, p.Position.z), p.Position.y, 3);
        Assert.NotEmpty(p.Describe());

        // FixedOffset places the point exactly 3 m from the anchor horizontally, at terrain
        // height.
        PortalPlacement.Placement f = PortalPlacement.FixedOffset(anchor, 3f);
        Assert.Equal(3f, Flat(f.Position, anchor), 3);
        Assert.Equal(new GroundProbe().HeightAt(f.Position.x, f.Position.z), f.Position.y, 3);
        // NaN coordinates and an infinite offset must not throw, including when Describe formats
        // the result.
        Assert.Null(Record.Exception(() => PortalPlacement.FixedOffset(new Vector3(float.NaN, 5000f, 1f), float.PositiveInfinity).Describe()));
    }

    [Fact]
    public void Find_MovesAnInteriorAnchorOutToTheLocationEntrance()
    {
        Vector3 entrance = OpenGround();
        // Of the location's two values, 14 is what ObstacleField reports as the exterior radius.
        ZoneSystem.LocationInstance crypt = ZoneSystem.instance.AddLocation("TestCrypt", entrance, 14f, 24f);
        Assert.Equal(14f, ObstacleField.ExteriorRadiusOf(crypt));
        // Raising the point 5000 m above the entrance makes it the interior anchor that Find has
        // to move.
        Vector3 inside = entrance + new Vector3(6f, 5000f, -3f);
        ZDOMan.instance.CreateNewZDO(inside, Tomb);

        PortalPlacement.Placement p = PortalPlacement.Find(inside, 3f, 24f, 3f, ZDOID.None, null, 1f);
        Assert.True(p.ReanchoredFromInterior);
        Assert.True(p.IsGood);
        // After the move, the 3 m offset is measured from the entrance, so the gate lands 2 to 4 m
        // from it.
        Assert.InRange(Flat(p.Position, entrance), 2f, 4f);
        Assert.Equal(new GroundProbe().HeightAt(p.Position.x, p.Position.z), p.Position.y, 3);
        Assert.Contains("entrance", p.Describe());
        // An anchor already on the ground at the entrance is left where it is.
        Assert.False(PortalPlacement.Find(entrance, 3f, 24f, 3f, ZDOID.None, null, 1f).ReanchoredFromInterior);
    }

    [Fact]
    public void Sweeper_KeepsCyclingAndFindsATombstonePlacedAfterAFullPass()
    {
        // The two ZDOs are far apart, and only Tomb is in the sweeper's prefab set.
        ZDO first = ZDOMan.instance.CreateNewZDO(new Vector3(300f, 40f, 300f), Tomb);
        ZDO rock = ZDOMan.instance.CreateNewZDO(new Vector3(-500f, 40f, 200f), Rock);
        var sweeper = new ZdoQuery.PrefabSetSweeper(new List<int> { Tomb });

        // calls > 1 shows that, with a budget of 1 per Advance, a lap takes several steps rather
        // than one scan.
        List<ZDO> lap = Lap(sweeper, out int calls);
        Assert.True(calls > 1);
        Assert.Contains(first, lap);
        Assert.DoesNotContain(rock, lap);

        // A tombstone created after a full lap must appear on the next lap alongside the first, so
        // the sweeper starts over instead of stopping.
        ZDO later = ZDOMan.instance.CreateNewZDO(new Vector3(-900f, 40f, -700f), Tomb);
        lap = Lap(sweeper, out calls);
        Assert.Contains(later, lap);
        Assert.Contains(first, lap);
    }

    [Fact]
    public void FindNear_KeepsToItsRadius_AcrossZoneBorders()
    {
        Vector3 c = OpenGround();
        // With ZoneSize 64 and x = 200, this gives 192 + 32 - 1 = 223, so the rock 3 m east at 226
        // falls across the zone border, as the next assertion checks.
        c.x = Mathf.Floor(c.x / ZoneSystem.ZoneSize) * ZoneSystem.ZoneSize + ZoneSystem.ZoneSize / 2f - 1f;
        ZDO inside = ZDOMan.instance.CreateNewZDO(c + new Vector3(3f, 0f, 0f), Rock);
        ZDO outside = ZDOMan.instance.CreateNewZDO(c + new Vector3(0f, 0f, -6f), Rock);
        Assert.NotEqual(ZoneSystem.GetZone(c), ZoneSystem.GetZone(inside.GetPosition()));

        List<ZDO> near = ZdoQuery.FindNear(c, 5f, null).ToList();
        Assert.Contains(inside, near);
        Assert.DoesNotContain(outside, near);
        Assert.All(near, z => Assert.True(Vector3.Distance(z.GetPosition(), c) <= 5f));
        // The predicate keeps only matching ZDOs, and at radius 10 the rock 6 m south now counts.
        Assert.Equal(new[] { outside }, ZdoQuery.FindNear(c, 10f, z => z == outside));
    }

    [Fact]
    public void FindSector_AppendsTheZoneBlockAndTheDistantRing()
    {
        Assert.Equal(ZoneSystem.instance.m_activeArea, ZoneCompat.ActiveArea);
        Assert.Equal(ZoneSystem.instance.m_activeDistantArea, ZoneCompat.ActiveDistantArea);
        var zone = new Vector2s(50, -50);
        var markers = new Dictionary<ZDO, int>();
        ZDO distant = null;
        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                // One rock sits in each zone of the 5 x 5 block around (50, -50), 5 m off the zone
                // position, and is recorded with its ring distance max(|dx|, |dy|).
                ZDO zdo = ZDOMan.instance.CreateNewZDO(ZoneSystem.GetZonePos(new Vector2s(zone.x + dx, zone.y + dy)) + new Vector3(5f, 0f, 5f), Rock);
                markers[zdo] = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Only the rock two zones east is flagged Distant.
                if (dx == 2 && dy == 0)
                {
                    zdo.Distant = true;
                    distant = zdo;
                }
            }
        }

        ZDO kept = ZDOMan.instance.CreateNewZDO(Vector3.zero, Rock);
        var into = new List<ZDO> { kept };
        // With active area 1 and distant area 0, the nine zones of the 3 x 3 block are appended
        // after the existing entry, which stays first.
        ZoneCompat.FindSector(zone, 1, 0, into);
        Assert.Same(kept, into[0]);
        Assert.Equal(9, into.Count(markers.ContainsKey));
        Assert.All(into.Where(markers.ContainsKey), z => Assert.True(markers[z] <= 1));

        into.Clear();
        // Distant area 1 adds only the Distant rock from ring 2, giving 10. The other ring-2 rocks
        // stay out.
        ZoneCompat.FindSector(zone, 1, 1, into);
        Assert.Equal(10, into.Count(markers.ContainsKey));
        Assert.Contains(distant, into);
    }

    private static List<ZDO> Lap(ZdoQuery.PrefabSetSweeper sweeper, out int calls)
    {
        var found = new List<ZDO>();
        calls = 0;
        // Advance returns true when a lap ends. The 100000 cap keeps a broken sweeper from hanging
        // the test, and the final call that returned true is counted after the loop.
        while (!sweeper.Advance(1, found) && calls < 100000)
        {
            calls++;
        }
        calls++;
        return found;
    }

    /// <summary>
    /// Horizontal distance; height is ignored.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
    {
        return Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
    }

    private static Vector3 Ground(float x, float z)
    {
        return new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
    }

    private static bool Dry(float x, float z)
    {
        // Ground counts as dry when it is more than 2 m above the water level and not lava.
        return WorldGenerator.instance.GetHeight(x, z) > ZoneSystem.instance.m_waterLevel + 2f && !WorldGenerator.instance.IsLava(x, z);
    }

    // A dry, empty spot with dry ground 30 m around it, away from zone centres and locations.
    private static Vector3 OpenGround()
    {
        // Walks the line z = 20 + 0.37x in 41 m steps. A candidate needs no ZDO within 45 m, dry
        // ground at all 24 sample points on the 12 m and 30 m circles, and no location within 60
        // m.
        for (float x = 150f; x < 5000f; x += 41f)
        {
            float z = 20f + x * 0.37f;
            bool open = ZdoQuery.FindNear(Ground(x, z), 45f, null).Count() == 0;
            for (int i = 0; i < 24 && open; i++)
            {
                float a = i * Mathf.PI / 12f;
                open = Dry(x + Mathf.Cos(a) * 30f, z + Mathf.Sin(a) * 30f) && Dry(x + Mathf.Cos(a) * 12f, z + Mathf.Sin(a) * 12f);
            }
            if (open && Dry(x, z) && ZoneSystem.instance.m_locationInstances.Values.All(l => Flat(l.m_position, new Vector3(x, 0f, z)) > 60f))
            {
                return Ground(x, z);
            }
        }
        throw new InvalidOperationException("no open ground in the stand-in world");
    }

    // A point 2 m out into the sea from the first shore east of the centre.
    private static Vector3 Shore()
    {
        // Steps east along z = 0, one metre at a time, until the ground is half a metre under
        // water, then moves 2 m further out.
        for (float x = 0f; x < 9000f; x += 1f)
        {
            if (WorldGenerator.instance.GetHeight(x, 0f) < ZoneSystem.instance.m_waterLevel - 0.5f)
            {
                return Ground(x + 2f, 0f);
            }
        }
        throw new InvalidOperationException("no shore in the stand-in world");
    }
}
