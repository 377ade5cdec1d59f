using System;
using System.Collections.Generic;

namespace EvnoBex
{
    /// <summary> The zone radii and the sector query, in one place over the game's zone system and ZDO store. </summary>
    public static class ZoneCompat
    {
        /// <summary> Zones each way around a peer that are simulated, when the peer sent no distances. </summary>
        public static int ActiveArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;

        /// <summary> Zones beyond the active area from which distant objects are still sent. </summary>
        public static int ActiveDistantArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1;

        /// <summary>
        /// Appends the ZDOs of the (2·area+1)² zone block around zone, plus the distant objects up to
        /// distantArea zones beyond it (0 = none). Nothing is cleared.
        /// </summary>
        public static void FindSector(Vector2s zone, int area, int distantArea, List<ZDO> into)
        {
            ZDOMan.instance?.FindSectorObjects(zone, Math.Max(0, area), Math.Max(0, distantArea), into);
        }
    }
}
