// Stand-in for the game's grass and clutter: patches on built ground above the water around a point, kept while something asks for them.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Records each grass-patch cell within m_distance of the reference point whose ground lies above
/// water, stamping it with Time.time, and drops cells not refreshed for over a second; no grass is
/// built or drawn.
/// </summary>
public class ClutterSystem : MonoBehaviour
{
    public enum Quality
    {
        Disabled,
        Low,
        Med,
        High
    }

    public static ClutterSystem instance;

    public Quality m_quality = Quality.High;
    public float m_distance = 40f;
    public float m_grassPatchSize = 10f;
    // Patch cell -> time it was last asked for; patches not asked for in a second go.
    public readonly Dictionary<Vector2i, float> m_patches = new Dictionary<Vector2i, float>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_quality != Quality.Disabled && ZNet.instance != null) GeneratePatches(false, ZNet.instance.GetReferencePosition());
        List<Vector2i> stale = new List<Vector2i>();
        foreach (KeyValuePair<Vector2i, float> kv in m_patches)
        {
            if (Time.time - kv.Value > 1f) stale.Add(kv.Key);
        }
        foreach (Vector2i cell in stale) m_patches.Remove(cell);
    }

    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        if (rebuildAll) m_patches.Clear();
        if (m_quality == Quality.Disabled || ZoneSystem.instance == null) return;
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        int cx = Mathf.FloorToInt(center.x / m_grassPatchSize), cz = Mathf.FloorToInt(center.z / m_grassPatchSize);
        for (int z = cz - reach; z <= cz + reach; z++)
        {
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                Vector3 p = new Vector3((x + 0.5f) * m_grassPatchSize, center.y, (z + 0.5f) * m_grassPatchSize);
                if (new Vector2(p.x - center.x, p.z - center.z).magnitude > m_distance) continue;
                if (ZoneSystem.instance.GetGroundHeight(p, out float ground) && ground > ZoneSystem.instance.m_waterLevel)
                    m_patches[new Vector2i(x, z)] = Time.time;
            }
        }
    }
}
