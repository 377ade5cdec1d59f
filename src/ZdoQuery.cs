using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    /// <summary> Server-side searches over the whole ZDO store, loaded or not. </summary>
    public static class ZdoQuery
    {
        /// <summary>
        /// Walks the world a few zones per call and hands out the ZDOs whose prefab is in the set.
        /// Each lap starts from what the store holds then, so objects made later turn up on the next lap.
        /// </summary>
        public class PrefabSetSweeper
        {
            private readonly HashSet<int> _prefabs;
            private readonly List<long> _zones = new List<long>();
            private readonly HashSet<long> _seen = new HashSet<long>();
            private readonly Dictionary<long, List<ZDO>> _found = new Dictionary<long, List<ZDO>>();
            private int _next;

            public PrefabSetSweeper(List<int> prefabHashes)
            {
                _prefabs = new HashSet<int>(prefabHashes);
            }

            /// <summary> Appends the matches of up to maxSectors zones; true when that finished a lap. </summary>
            public bool Advance(int maxSectors, List<ZDO> into)
            {
                if (ZDOMan.instance == null)
                {
                    return false;
                }
                if (_next >= _zones.Count)
                {
                    StartLap();
                }
                for (int n = 0; n < Math.Max(1, maxSectors) && _next < _zones.Count; n++, _next++)
                {
                    if (!_found.TryGetValue(_zones[_next], out List<ZDO> found))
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
                return _next >= _zones.Count;
            }

            private void StartLap()
            {
                _zones.Clear();
                _seen.Clear();
                _found.Clear();
                _next = 0;
                foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                {
                    long key = ZoneKey(ZoneSystem.GetZone(zdo.GetPosition()));
                    if (_seen.Add(key))
                    {
                        _zones.Add(key);
                    }
                    if (_prefabs.Contains(zdo.GetPrefab()))
                    {
                        if (!_found.TryGetValue(key, out List<ZDO> found))
                        {
                            _found[key] = found = new List<ZDO>();
                        }
                        found.Add(zdo);
                    }
                }
                _zones.Sort();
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
            ZoneCompat.FindSector(ZoneSystem.GetZone(centre), area, 0, found);
            return found;
        }

        private static long ZoneKey(Vector2s zone)
        {
            return ((long)zone.x << 32) | (uint)zone.y;
        }
    }
}
