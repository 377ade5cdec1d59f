/*
 * Finds a spot for a gate by sampling rings of points around an anchor and scoring each by its
 * flat distance to the nearest obstacle. Find first moves an anchor above DungeonHeight to a
 * nearby location's surface position through TryEntrance and gathers obstacles once. It then keeps
 * two candidates while it scans: the spot whose ring is nearest the wanted offset among those with
 * enough clearance, and the roomiest dry spot. Facing turns the chosen spot towards the longest
 * free run, and FixedOffset is the answer when no sample is dry ground.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Finds where a server-made gate can stand: on dry ground near an anchor, clear of other objects,
    /// facing the open side. Runs on the server, usually far from every player.
    /// </summary>
    public static class PortalPlacement
    {
        /// <summary>
        /// Points with y above this count as dungeon interiors; Find re-anchors them, and
        /// ObstacleField.Gather leaves out objects up there.
        /// </summary>
        public const float DungeonHeight = 1000f;
        /// <summary>
        /// A location is taken as an interior point's entrance only within this flat distance of
        /// it.
        /// </summary>
        private const float EntranceReach = 128f;
        /// <summary>
        /// Facing tests 1 m steps out to this distance, so any run of 4 m or more counts the same.
        /// </summary>
        private const float ExitReach = 4f;

        public struct Placement
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public bool IsGood;
            public bool ReanchoredFromInterior;
            internal float Room;
            internal float FromAnchor;
            internal bool Searched;

            public string Describe()
            {
                string text = $"{(Searched ? "placed" : "fixed offset")} at {Position.x:F1},{Position.y:F1},{Position.z:F1} facing {Rotation.eulerAngles.y:0} deg, {FromAnchor:0.0}m from the anchor";
                text += Searched ? $" with {Room:0.0}m of room" : ", room not checked";
                if (ReanchoredFromInterior)
                {
                    text += ", moved out of a dungeon interior to its entrance";
                }
                // Only a searched placement is marked short of room; a fixed offset also has
                // IsGood false but says instead that room was not checked.
                return IsGood || !Searched ? text : text + " (short of room)";
            }
        }

        /// <summary>
        /// Searches rings around anchor out to searchRadius for dry ground. Prefers the spot nearest offset
        /// from the anchor with clearance of room, else the roomiest spot; IsGood is false when even that has
        /// less than minRoom. ignore is not an obstacle; avoid points are.
        /// </summary>
        public static Placement Find(Vector3 anchor, float offset, float searchRadius, float clearance,
                                     ZDOID ignore, Vector3[] avoid, float minRoom)
        {
            // When TryEntrance fails, the out parameter still holds the old anchor, since
            // TryEntrance starts it as a copy of the point.
            bool reanchored = anchor.y > DungeonHeight && TryEntrance(anchor, out anchor);
            // Without a world generator, every sample counts as ground at the anchor's height.
            GroundProbe probe = GroundProbe.Ready ? new GroundProbe() : null;
            offset = Mathf.Max(0f, offset);
            searchRadius = Mathf.Max(searchRadius, offset);
            // Room is capped at twice the larger of clearance and minRoom plus 1 m, e.g. clearance
            // 3 and minRoom 2 give 7. Obstacles are gathered out to searchRadius plus cap, so a
            // spot on the outer ring sees every obstacle within cap of it.
            float cap = Mathf.Max(clearance, minRoom) * 2f + 1f;
            List<Vector3> obstacles = ObstacleField.Gather(anchor, searchRadius + cap, ignore, avoid);

            // This is both the ring spacing and the spacing along each ring: a searchRadius of 48
            // gives 2 m with rings at 0, 2, ..., 48, while any radius up to 24 gives 1 m.
            float step = Mathf.Max(1f, searchRadius / 24f);
            bool nearFound = false, anyFound = false;
            Vector3 near = anchor, roomiest = anchor;
            float nearMiss = 0f, nearRoom = 0f, roomiestMiss = 0f, roomiestRoom = -1f;
            // The small tolerance keeps the last ring when float steps add up to just over
            // searchRadius.
            for (float r = 0f; r <= searchRadius + 0.001f; r += step)
            {
                // The centre gets one sample; other rings get about one per step of circumference
                // and at least 6, e.g. r 10 with step 2 gives ceil(31.4) = 32.
                int count = r < 0.001f ? 1 : Mathf.Max(6, Mathf.CeilToInt(2f * Mathf.PI * r / step));
                for (int i = 0; i < count; i++)
                {
                    float angle = i * 2f * Mathf.PI / count;
                    float x = anchor.x + Mathf.Cos(angle) * r, z = anchor.z + Mathf.Sin(angle) * r;
                    float y = anchor.y;
                    // Points within 1 m above sea level and lava are skipped; without a probe, y
                    // stays at the anchor's height.
                    if (probe != null && !probe.TryGround(x, z, out y))
                    {
                        continue;
                    }
                    Vector3 spot = new Vector3(x, y, z);
                    float room = ObstacleField.RoomAt(obstacles, spot, cap);
                    float miss = Mathf.Abs(r - offset);
                    // A spot beats the current near one when its ring is more than 0.01 m closer
                    // to offset, or about as close with more room; otherwise the earlier sample is
                    // kept.
                    if (room >= clearance && (!nearFound || miss < nearMiss - 0.01f || (miss < nearMiss + 0.01f && room > nearRoom)))
                    {
                        nearFound = true;
                        near = spot;
                        nearMiss = miss;
                        nearRoom = room;
                    }
                    // roomiestRoom starts at -1, so the first dry spot is always taken. After
                    // that, more room by over 0.01 m wins, and near-equal room goes to the smaller
                    // miss.
                    if (room > roomiestRoom + 0.01f || (room > roomiestRoom - 0.01f && miss < roomiestMiss))
                    {
                        anyFound = true;
                        roomiest = spot;
                        roomiestMiss = miss;
                        roomiestRoom = room;
                    }
                }
            }

            // This can only happen when a probe rejected every sample.
            if (!anyFound)
            {
                Placement fallback = FixedOffset(anchor, offset);
                fallback.ReanchoredFromInterior = reanchored;
                return fallback;
            }
            // The near spot already meets clearance; otherwise IsGood depends on whether the
            // roomiest spot reaches minRoom.
            Vector3 at = nearFound ? near : roomiest;
            return new Placement
            {
                Position = at,
                Rotation = Facing(at, anchor, obstacles, probe),
                IsGood = nearFound || roomiestRoom >= minRoom,
                ReanchoredFromInterior = reanchored,
                Room = nearFound ? nearRoom : roomiestRoom,
                FromAnchor = ObstacleField.Flat(at, anchor),
                Searched = true
            };
        }

        /// <summary> offset metres north of the anchor, on the ground when it can be probed. Never throws. </summary>
        public static Placement FixedOffset(Vector3 anchor, float offset)
        {
            // If anything inside the try throws, this is what gets returned: the anchor with
            // identity rotation, and IsGood and Searched both false.
            Placement placement = new Placement { Position = anchor, Rotation = Quaternion.identity };
            try
            {
                // A non-finite offset is treated as 0, which puts the gate on the anchor.
                if (float.IsNaN(offset) || float.IsInfinity(offset))
                {
                    offset = 0f;
                }
                Vector3 pos = anchor + new Vector3(0f, 0f, offset);
                // Only surface points get the ground height; an interior point keeps its y.
                if (pos.y <= DungeonHeight && GroundProbe.Ready)
                {
                    pos.y = new GroundProbe().HeightAt(pos.x, pos.z);
                }
                placement.Position = pos;
                placement.FromAnchor = Mathf.Abs(offset);
            }
            catch (Exception)
            {
                // The anchor itself is still a usable answer.
            }
            return placement;
        }

        // The exterior position of the location whose interior holds the point, else the ground below it.
        private static bool TryEntrance(Vector3 inside, out Vector3 entrance)
        {
            entrance = inside;
            // best starts at EntranceReach, so the nearest location closer than that wins.
            // Locations whose own position is above DungeonHeight are skipped.
            float best = EntranceReach;
            bool found = false;
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.m_locationInstances.Values)
                {
                    float d = ObstacleField.Flat(location.m_position, inside);
                    if (location.m_position.y <= DungeonHeight && d < best)
                    {
                        best = d;
                        entrance = location.m_position;
                        found = true;
                    }
                }
            }
            // With no location near, the entrance is the ground directly below the point, and that
            // counts as found whenever the generator is ready.
            if (!found && GroundProbe.Ready)
            {
                entrance.y = new GroundProbe().HeightAt(inside.x, inside.z);
                found = true;
            }
            return found;
        }

        // Turns towards the direction with the longest free, dry run, starting from straight away from the anchor.
        private static Quaternion Facing(Vector3 at, Vector3 anchor, List<Vector3> obstacles, GroundProbe probe)
        {
            Vector3 away = at - anchor;
            // Atan2(x, z) gives Unity's yaw, with 0 along +z and 90 along +x. Spots within 0.1 m
            // of the anchor have no away direction and start at 0.
            float baseYaw = away.x * away.x + away.z * away.z > 0.01f ? Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg : 0f;
            float bestYaw = baseYaw, bestRun = -1f;
            for (int k = 0; k < 16; k++)
            {
                // (k + 1) / 2 is integer division, so the offsets run 0, +22.5, -22.5, +45, -45,
                // ... up to +180 at k = 15. This covers all 16 directions, working outward from
                // baseYaw.
                float yaw = baseYaw + (k + 1) / 2 * (k % 2 == 1 ? 22.5f : -22.5f);
                Vector3 dir = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
                float run = 0f;
                // run ends as the last step before the first point that is closer than 1 m to an
                // obstacle or off dry ground.
                for (float s = 1f; s <= ExitReach; s += 1f)
                {
                    Vector3 q = at + dir * s;
                    if (ObstacleField.RoomAt(obstacles, q, 1f) < 1f || (probe != null && !probe.TryGround(q.x, q.z, out float _)))
                    {
                        break;
                    }
                    run = s;
                }
                // Strict greater-than keeps the earlier direction on ties, which is the one
                // closest to straight away from the anchor.
                if (run > bestRun)
                {
                    bestRun = run;
                    bestYaw = yaw;
                }
            }
            // Repeat wraps the yaw into the range 0 to 360.
            return Quaternion.Euler(0f, Mathf.Repeat(bestYaw, 360f), 0f);
        }
    }
}
