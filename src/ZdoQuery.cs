using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex;

/// <summary> Server-side searches over the whole ZDO store, loaded or not. </summary>
public static class ZdoQuery
{
    /// <summary>
    /// Walks the world a few zones per call and hands out the ZDOs whose prefab is in the set.
    /// Each lap starts from what the store holds then, so objects made later turn up on the next lap.
    /// </summary>
    public class PrefabSetSweeper
    {
        private readonly HashSet<int> m_prefabs;
        private readonly List<long> m_zones = new List<long>();
        private readonly HashSet<long> m_seen = new HashSet<long>();
        private readonly Dictionary<long, List<ZDO>> m_found = new Dictionary<long, List<ZDO>>();
        private int m_next;

        public PrefabSetSweeper(List<int> prefabHashes)
        {
            m_prefabs = new HashSet<int>(prefabHashes);
        }

        /// <summary> Appends the matches of up to maxSectors zones; true when that finished a lap. </summary>
        public bool Advance(int maxSectors, List<ZDO> into)
        {
            if (ZDOMan.instance == null)
            {
                return false;
            }
            if (m_next >= m_zones.Count)
            {
                StartLap();
            }
            for (int n = 0; n < Math.Max(1, maxSectors) && m_next < m_zones.Count; n++, m_next++)
            {
                if (!m_found.TryGetValue(m_zones[m_next], out List<ZDO> found))
                {
                    continue;
                }
                foreach (ZDO zdo in found)
                {
                    if (ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
                    {
                        into.Add(zdo);
                    }
                }
            }
            return m_next >= m_zones.Count;
        }

        private void StartLap()
        {
            m_zones.Clear();
            m_seen.Clear();
            m_found.Clear();
            m_next = 0;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                long key = ZoneKey(ZoneSystem.GetZone(zdo.GetPosition()));
                if (m_seen.Add(key))
                {
                    m_zones.Add(key);
                }
                if (m_prefabs.Contains(zdo.GetPrefab()))
                {
                    if (!m_found.TryGetValue(key, out List<ZDO> found))
                    {
                        m_found[key] = found = new List<ZDO>();
                    }
                    found.Add(zdo);
                }
            }
            m_zones.Sort();
        }
    }

    /// <summary> ZDOs within radius of centre that pass filter (null passes all). </summary>
    public static IEnumerable<ZDO> FindNear(Vector3 centre, float radius, Func<ZDO, bool> filter)
    {
        List<ZDO> result = InZonesAround(centre, radius);
        float r2 = radius * radius;
        result.RemoveAll(zdo => (zdo.GetPosition() - centre).sqrMagnitude > r2 || (filter != null && !filter(zdo)));
        return result;
    }

    // Every ZDO of the zones a circle of radius around centre touches.
    internal static List<ZDO> InZonesAround(Vector3 centre, float radius)
    {
        List<ZDO> found = new List<ZDO>();
        int area = Mathf.CeilToInt(Mathf.Clamp(radius, 0f, 10000f) / ZoneSystem.ZoneSize);
        ZDOMan.instance?.FindSectorObjects(ZoneSystem.GetZone(centre), area, 0, found);
        return found;
    }

    private static long ZoneKey(Vector2s zone)
    {
        return ((long)zone.x << 32) | (uint)zone.y;
    }
}
