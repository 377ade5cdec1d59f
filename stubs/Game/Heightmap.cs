// Stand-in for the game's terrain heightmaps: one per loaded 64 m zone, sampled from the world generator when (re)built, with queued rebuilds; and the distant terrain (TerrainLod).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    // Samples per side and metres between them: 64 m, a zone.
    public int m_width = 32;
    public float m_scale = 2f;

    private float[] m_heights;
    private bool m_queuedRebuild;
    private float m_rebuildAt;

    // A new heightmap has no ground until its first build, queued for its first Update.
    private void Awake()
    {
        s_heightmaps.Add(this);
        m_heights = null;
        Poke(false);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    private void Update()
    {
        if (m_queuedRebuild && Time.time >= m_rebuildAt) Regenerate();
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm != null && hm.isActiveAndEnabled && hm.IsPointInside(point)) return hm;
        }
        return null;
    }

    // True when a heightmap reaching within radius of point waits for a rebuild.
    public static bool HaveQueuedRebuild(Vector3 point, float radius)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm != null && hm.m_queuedRebuild && hm.DistanceTo(point) <= radius) return true;
        }
        return false;
    }

    public static void PokeArea(Vector3 point, float radius)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm != null && hm.DistanceTo(point) <= radius) hm.Poke(false);
        }
    }

    public bool HaveQueuedRebuild() => m_queuedRebuild;

    public bool IsBuilt() => m_heights != null;

    // Queues a rebuild (delayed: half a second later); until then the old ground stays.
    public void Poke(bool delayed)
    {
        m_queuedRebuild = true;
        m_rebuildAt = Time.time + (delayed ? 0.5f : 0f);
    }

    /// <summary>
    /// Only a grid of heights is sampled from the world generator, as the game's heightmap does
    /// when it regenerates; unlike it, no terrain mesh, collider or biome colours are built and no
    /// terrain edits are applied.
    /// </summary>
    public void Regenerate()
    {
        m_queuedRebuild = false;
        int n = m_width + 1;
        float[] heights = new float[n * n];
        Vector3 origin = Origin;
        for (int j = 0; j < n; j++)
        {
            for (int i = 0; i < n; i++)
            {
                heights[j * n + i] = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(origin.x + i * m_scale, origin.z + j * m_scale)
                    : 0f;
            }
        }
        m_heights = heights;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - half - radius && point.x <= c.x + half + radius
            && point.z >= c.z - half - radius && point.z <= c.z + half + radius;
    }

    // The built ground at the point, bilinear between samples; false outside or before the first build.
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        Vector3 origin = Origin;
        float fx = Mathf.Clamp((worldPos.x - origin.x) / m_scale, 0f, m_width);
        float fz = Mathf.Clamp((worldPos.z - origin.z) / m_scale, 0f, m_width);
        int x0 = Mathf.Min((int)fx, m_width - 1), z0 = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        int n = m_width + 1;
        float a = Mathf.Lerp(m_heights[z0 * n + x0], m_heights[z0 * n + x0 + 1], tx);
        float b = Mathf.Lerp(m_heights[(z0 + 1) * n + x0], m_heights[(z0 + 1) * n + x0 + 1], tx);
        height = Mathf.Lerp(a, b, tz);
        return true;
    }

    private Vector3 Origin
    {
        get
        {
            float half = m_width * m_scale * 0.5f;
            return transform.position - new Vector3(half, 0f, half);
        }
    }

    private float DistanceTo(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        float dx = Mathf.Max(0f, Mathf.Abs(point.x - c.x) - half);
        float dz = Mathf.Max(0f, Mathf.Abs(point.z - c.z) - half);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

// The distant terrain around a point: its regions rebuild one per frame after a move, then it reads Done.
public class TerrainLod : MonoBehaviour
{
    public enum HeightmapState
    {
        NeedsRebuild,
        ReadyToRebuild,
        Done
    }

    public class HeightmapWithOffset
    {
        public Vector3 m_offset;
        public HeightmapState m_state = HeightmapState.NeedsRebuild;
        public float m_height;
    }

    public float m_terrainSize = 2400f;
    public int m_regionsPerAxis = 3;
    public float m_vertexDistance = 10f;
    public Material m_material;
    public float m_updateStepDistance = 256f;
    public Vector3 m_lastPoint;
    public List<HeightmapWithOffset> m_heightmaps;
    public HeightmapState m_heightmapState = HeightmapState.NeedsRebuild;

    private void Awake()
    {
        m_heightmaps = new List<HeightmapWithOffset>();
        float region = m_terrainSize / Mathf.Max(1, m_regionsPerAxis);
        for (int j = 0; j < m_regionsPerAxis; j++)
        {
            for (int i = 0; i < m_regionsPerAxis; i++)
            {
                float half = (m_regionsPerAxis - 1) * 0.5f;
                m_heightmaps.Add(new HeightmapWithOffset { m_offset = new Vector3((i - half) * region, 0f, (j - half) * region) });
            }
        }
        m_heightmapState = HeightmapState.NeedsRebuild;
    }

    private void Update()
    {
        if (m_updateStepDistance < float.MaxValue && ZNet.instance != null)
        {
            Vector3 p = ZNet.instance.GetReferencePosition();
            p.y = 0f;
            if (m_heightmapState == HeightmapState.Done && Vector3.Distance(p, m_lastPoint) > m_updateStepDistance)
            {
                m_lastPoint = p;
                foreach (HeightmapWithOffset hm in m_heightmaps) hm.m_state = HeightmapState.NeedsRebuild;
                m_heightmapState = HeightmapState.NeedsRebuild;
            }
        }
        // Each region keeps a single height sampled at its offset from the last point, and no mesh
        // or material is built, unlike the game's distant terrain.
        foreach (HeightmapWithOffset hm in m_heightmaps)
        {
            if (hm.m_state == HeightmapState.Done) continue;
            Vector3 at = m_lastPoint + hm.m_offset;
            hm.m_height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : 0f;
            hm.m_state = HeightmapState.Done;
            return;
        }
        m_heightmapState = HeightmapState.Done;
    }
}
