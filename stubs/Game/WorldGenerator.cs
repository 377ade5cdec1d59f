// Stand-in for the game's world generator: smooth seeded terrain (sea, land, mountains), biomes and lava in the ash lands, all from x and z.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public const float WorldRadius = 10000f;
    public const float BaseWaterLevel = 30f;
    public const float SectorSize = 1024f;

    public readonly int m_seed;
    private readonly float m_ox;
    private readonly float m_oz;
    private readonly List<Vector4> m_flats = new List<Vector4>();
    private readonly Dictionary<long, BiomeSector> m_sectors = new Dictionary<long, BiomeSector>();

    public WorldGenerator(int seed = 0)
    {
        m_seed = seed;
        m_ox = Hash(seed, 1, 7) * 50000f;
        m_oz = Hash(seed, 2, 7) * 50000f;
        instance = this;
        World world = ZNet.World;
        if (world != null && world.m_biomeData == null)
        {
            world.m_biomeData = new AltBiomeWorldData();
            foreach (Heightmap.Biome biome in new[] { Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth })
            {
                BiomeTypeInfo info = new BiomeTypeInfo();
                info.Sectors.Add(new BiomeSector(biome, new Vector2i(0, biome == Heightmap.Biome.AshLands ? -1000 : 1000)));
                world.m_biomeData.Biomes[biome] = info;
            }
        }
    }

    public static void Deinitialize()
    {
        instance = null;
    }

    // Host API: level ground at height within radius of centre (blending over 4 m beyond it); the heightmaps there rebuild.
    public void Flatten(Vector3 centre, float radius, float height)
    {
        m_flats.Add(new Vector4(centre.x, centre.z, radius, height));
        Heightmap.PokeArea(centre, radius + 4f);
    }

    public void ClearFlattened()
    {
        foreach (Vector4 f in m_flats) Heightmap.PokeArea(new Vector3(f.x, 0f, f.y), f.z + 4f);
        m_flats.Clear();
    }

    public float GetHeight(float x, float z)
    {
        float h = GetBaseHeight(x, z);
        foreach (Vector4 f in m_flats)
        {
            float d = Mathf.Sqrt((x - f.x) * (x - f.x) + (z - f.y) * (z - f.y));
            if (d < f.z + 4f) h = Mathf.Lerp(f.w, h, Mathf.Clamp01((d - f.z) / 4f));
        }
        return h;
    }

    // Continents with sea between them, gentle hills, and mountains on the high ground; the spawn area is always land.
    private float GetBaseHeight(float x, float z)
    {
        float sx = x + m_ox, sz = z + m_oz;
        float d = Mathf.Sqrt(x * x + z * z);
        float land = Fbm(sx / 2400f, sz / 2400f, 3) * 1.3f + 0.05f
            + 0.6f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(500f, 1500f, d)))
            - 2f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(WorldRadius - 500f, WorldRadius + 500f, d));
        float h = BaseWaterLevel + land * 30f + Fbm(sx / 180f, sz / 180f, 3) * 6f;
        float m = Fbm(sx / 1100f + 17f, sz / 1100f + 31f, 2);
        if (m > 0.15f && land > 0.2f)
        {
            float k = Mathf.Clamp01((m - 0.15f) / 0.45f);
            h += k * k * 260f * Mathf.Clamp01((land - 0.2f) * 4f);
        }
        return h;
    }

    public static bool IsAshlands(float x, float z)
    {
        return z < -6000f + Noise(x / 900f, 3.5f) * 300f;
    }

    public static bool IsDeepnorth(float x, float z)
    {
        return z > 6000f + Noise(x / 900f, 8.5f) * 300f;
    }

    public bool IsLava(float x, float z)
    {
        return IsAshlands(x, z) && Fbm((x + m_ox) / 60f, (z + m_oz) / 60f, 2) > 0.3f
            && GetHeight(x, z) > WaterLevel;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    // Below the water by more than oceanLevel * 100 m (or at all, with waterAlwaysOcean) is ocean.
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = GetHeight(x, z);
        float water = WaterLevel;
        if (h < water - oceanLevel * 100f || (waterAlwaysOcean && h < water)) return Heightmap.Biome.Ocean;
        if (IsAshlands(x, z)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(x, z)) return Heightmap.Biome.DeepNorth;
        if (h > water + 90f) return Heightmap.Biome.Mountain;
        float ring = Mathf.Sqrt(x * x + z * z) + Noise((x + m_ox) / 700f, (z + m_oz) / 700f) * 500f;
        bool low = h < water + 8f && Noise((x + m_ox) / 400f + 5f, (z + m_oz) / 400f) > 0f;
        if (ring < 1600f) return Heightmap.Biome.Meadows;
        if (ring < 3200f) return low ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (ring < 5000f) return low ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    // A biome's stretch of land: the biome at the point within a 1024 m cell; the same object for the same stretch.
    // With altUnderwater, a point under the water in the ash lands or the deep north takes that biome's sea sector.
    public BiomeSector GetBiomeSector(Vector3 point, bool altUnderwater)
    {
        Heightmap.Biome biome = GetBiome(point.x, point.z);
        if (altUnderwater && GetHeight(point.x, point.z) < WaterLevel && (IsAshlands(point.x, point.z) || IsDeepnorth(point.x, point.z)))
        {
            AltBiomeWorldData data = ZNet.World?.m_biomeData;
            Heightmap.Biome alt = IsAshlands(point.x, point.z) ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
            if (data != null && data.Biomes.TryGetValue(alt, out BiomeTypeInfo info) && info.Sectors.Count > 0) return info.Sectors[0];
        }
        Vector2i cell = new Vector2i(Mathf.FloorToInt(point.x / SectorSize), Mathf.FloorToInt(point.z / SectorSize));
        long key = ((long)cell.x << 40) ^ ((long)(cell.y & 0xFFFFF) << 16) ^ (long)biome;
        if (!m_sectors.TryGetValue(key, out BiomeSector sector)) m_sectors[key] = sector = new BiomeSector(biome, cell);
        return sector;
    }

    private static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : BaseWaterLevel;

    // Value noise in [-1, 1] over the integer lattice.
    internal static float Hash(int x, int y, int salt)
    {
        unchecked
        {
            uint h = (uint)x * 374761393u + (uint)y * 668265263u + (uint)salt * 2246822519u;
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / (float)0x7FFFFF - 1f;
        }
    }

    internal static float Noise(float x, float y)
    {
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float tx = x - x0, ty = y - y0;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        float a = Mathf.Lerp(Hash(x0, y0, 0), Hash(x0 + 1, y0, 0), tx);
        float b = Mathf.Lerp(Hash(x0, y0 + 1, 0), Hash(x0 + 1, y0 + 1, 0), tx);
        return Mathf.Lerp(a, b, ty);
    }

    private static float Fbm(float x, float y, int octaves)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += Noise(x, y) * amp;
            norm += amp;
            amp *= 0.5f;
            x = x * 2f + 13.7f;
            y = y * 2f + 7.3f;
        }
        return sum / norm;
    }
}

// A stretch of one biome; the environment rolls per sector.
public class BiomeSector
{
    public readonly Heightmap.Biome m_biome;
    public readonly Vector2i m_cell;

    public BiomeSector(Heightmap.Biome biome, Vector2i cell)
    {
        m_biome = biome;
        m_cell = cell;
    }

    public override string ToString() => m_biome + " " + m_cell.x + "," + m_cell.y;
}

// The world's alternative biome data: per biome, its sea sectors.
public class AltBiomeWorldData
{
    public Dictionary<Heightmap.Biome, BiomeTypeInfo> Biomes = new Dictionary<Heightmap.Biome, BiomeTypeInfo>();
}

public class BiomeTypeInfo
{
    public List<BiomeSector> Sectors = new List<BiomeSector>();
}
