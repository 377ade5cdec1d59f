using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    /// <summary> What stands in the way on the ground: objects, points to keep clear of, and location footprints. </summary>
    public static class ObstacleField
    {
        /// <summary> Footprint radius of a location on the surface. </summary>
        public static float ExteriorRadiusOf(ZoneSystem.LocationInstance location)
        {
            return location.m_location != null ? Mathf.Max(0f, location.m_location.m_exteriorRadius) : 0f;
        }

        /// <summary> Surface objects within radius of centre (flat distance), except ignore, plus the avoid points. </summary>
        internal static List<Vector3> Gather(Vector3 centre, float radius, ZDOID ignore, Vector3[] avoid)
        {
            List<Vector3> points = new List<Vector3>();
            foreach (ZDO zdo in ZdoQuery.InZonesAround(centre, radius))
            {
                Vector3 p = zdo.GetPosition();
                if (zdo.m_uid != ignore && p.y <= PortalPlacement.DungeonHeight && Flat(p, centre) <= radius)
                {
                    points.Add(p);
                }
            }
            if (avoid != null)
            {
                points.AddRange(avoid);
            }
            return points;
        }

        /// <summary> Flat distance from p to the nearest obstacle, at most cap. </summary>
        internal static float RoomAt(List<Vector3> obstacles, Vector3 p, float cap)
        {
            float room = cap;
            foreach (Vector3 o in obstacles)
            {
                room = Mathf.Min(room, Flat(o, p));
            }
            return room;
        }

        internal static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
