using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Terrain answers for points nobody stands near: the world generator's height, the sea level and lava.
    /// Works on the server without loaded heightmaps.
    /// </summary>
    public class GroundProbe
    {
        /// <summary> False until the world generator exists. </summary>
        public static bool Ready => WorldGenerator.instance != null;

        public static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        public static bool IsLava(Vector3 point)
        {
            return WorldGenerator.instance != null && WorldGenerator.instance.IsLava(point.x, point.z);
        }

        public float HeightAt(float x, float z)
        {
            return WorldGenerator.instance.GetHeight(x, z);
        }

        /// <summary> Dry, lava-free ground at (x, z), or false. </summary>
        internal bool TryGround(float x, float z, out float height)
        {
            height = HeightAt(x, z);
            return height > WaterLevel + 1f && !IsLava(new Vector3(x, height, z));
        }
    }
}
