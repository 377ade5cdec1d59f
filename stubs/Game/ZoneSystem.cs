// Stand-in for the game's zone system: 64 m zones, loaded (with their heightmap) around the reference position or when poked, generated on the server (zone control object, locations placed), the world's locations and the water level.
using System;
using System.Collections.Generic;
using UnityEngine;

// Zone coordinates.
public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// A kind of location: its prefab name and footprint.
public class ZoneLocation
{
    public string m_prefabName;
    public float m_exteriorRadius;
    public float m_interiorRadius;
    public bool m_hasInterior;

    public ZoneLocation(string prefabName, float exteriorRadius, float interiorRadius = 0f)
    {
        m_prefabName = prefabName;
        m_exteriorRadius = exteriorRadius;
        m_interiorRadius = interiorRadius;
        m_hasInterior = interiorRadius > 0f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private class LocalZone
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public static ZoneSystem instance;

    public const float ZoneSize = 64f;
    public const string ZoneCtrlPrefabName = "_ZoneCtrl";
    public const string StartLocationName = "StartTemple";

    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    // Seconds a zone stays loaded after it was last needed or poked.
    public float m_zoneTTL = 4f;
    // Host switch: load the zones around the reference position each frame.
    public bool m_autoLoad = true;

    public readonly List<ZoneLocation> m_locations = new List<ZoneLocation>
    {
        new ZoneLocation(StartLocationName, 20f),
        new ZoneLocation("Ruin", 12f),
        new ZoneLocation("Camp", 16f),
        new ZoneLocation("Tower", 10f),
        new ZoneLocation("Crypt", 14f, 24f)
    };
    public readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly Dictionary<Vector2s, LocalZone> m_zones = new Dictionary<Vector2s, LocalZone>();
    private GameObject m_terrainLod;

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) new WorldGenerator();
        GenerateLocations();
    }

    private void Start()
    {
        if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(ZoneCtrlPrefabName) == null)
            ZNetScene.instance.NewPrefab(ZoneCtrlPrefabName).AddComponent<SpawnSystem>();
        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
        {
            m_terrainLod = new GameObject("_TerrainLod");
            m_terrainLod.AddComponent<TerrainLod>();
        }
    }

    private void OnDestroy()
    {
        foreach (LocalZone zone in m_zones.Values) DestroyImmediate(zone.m_root);
        m_zones.Clear();
        if (m_terrainLod != null) DestroyImmediate(m_terrainLod);
        if (instance != this) return;
        instance = null;
        WorldGenerator.Deinitialize();
    }

    private void Update()
    {
        if (m_autoLoad && ZNet.instance != null)
        {
            Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
            // Only the m_activeArea square around the reference zone loads here, and
            // m_activeDistantArea is never read. The game also works a wider distant ring around
            // that square.
            for (int y = centre.y - m_activeArea; y <= centre.y + m_activeArea; y++)
            {
                for (int x = centre.x - m_activeArea; x <= centre.x + m_activeArea; x++)
                {
                    Vector2s zone = new Vector2s(x, y);
                    if (!m_zones.ContainsKey(zone)) SpawnZone(zone, LocalMode, out _);
                    m_zones[zone].m_ttl = Mathf.Max(m_zones[zone].m_ttl, Time.time + m_zoneTTL);
                }
            }
        }
        List<Vector2s> expired = null;
        foreach (KeyValuePair<Vector2s, LocalZone> kv in m_zones)
        {
            if (kv.Value.m_ttl < Time.time) (expired ?? (expired = new List<Vector2s>())).Add(kv.Key);
        }
        if (expired != null)
        {
            foreach (Vector2s zone in expired) UnloadZone(zone);
        }
        SnapToGround.SnappAll();
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s zone)
    {
        return new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
    }

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);

    // Generated zones are remembered; after a reload a zone counts as generated when its zone control object is there.
    public bool IsZoneGenerated(Vector2s zone)
    {
        if (m_generatedZones.Contains(zone)) return true;
        if (ZDOMan.instance == null) return false;
        List<ZDO> found = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, 0, 0, found);
        int ctrl = ZoneCtrlPrefabName.GetStableHashCode();
        if (!found.Exists(z => z.GetPrefab() == ctrl)) return false;
        m_generatedZones.Add(zone);
        return true;
    }

    // Ghost: generate (server) without loading locally. Full: generate if needed, and load the zone's ground here. Client: load only.
    public bool SpawnZone(Vector2s zone, SpawnMode mode, out GameObject root)
    {
        root = null;
        bool made = false;
        bool server = ZNet.instance == null || ZNet.instance.IsServer();
        if (server && mode != SpawnMode.Client && !IsZoneGenerated(zone))
        {
            Generate(zone, mode == SpawnMode.Ghost);
            made = true;
        }
        if (mode == SpawnMode.Ghost) return made;
        if (m_zones.TryGetValue(zone, out LocalZone have))
        {
            root = have.m_root;
            return made;
        }
        root = new GameObject("Zone " + zone.x + "," + zone.y);
        root.transform.position = GetZonePos(zone);
        root.AddComponent<Heightmap>();
        m_zones[zone] = new LocalZone { m_root = root, m_ttl = Time.time + m_zoneTTL };
        return true;
    }

    /// <summary>
    /// Generating a zone here only creates its zone control object and marks a location in the zone
    /// as placed. The game's generation also spawns the location's prefabs and the zone's
    /// vegetation.
    /// </summary>
    private void Generate(Vector2s zone, bool ghost)
    {
        m_generatedZones.Add(zone);
        if (ZDOMan.instance != null)
        {
            ZDO ctrl = ZDOMan.instance.CreateNewZDO(GetZonePos(zone), ZoneCtrlPrefabName.GetStableHashCode());
            ctrl.Persistent = true;
            if (ghost) ctrl.SetOwner(0L);
        }
        if (m_locationInstances.TryGetValue(new Vector2i(zone.x, zone.y), out LocationInstance location)) location.m_placed = true;
    }

    // Keeps a loaded zone alive for another m_zoneTTL; loads it when it is not. True when it started loading.
    public bool PokeLocalZone(Vector2s zone)
    {
        if (m_zones.TryGetValue(zone, out LocalZone have))
        {
            have.m_ttl = Mathf.Max(have.m_ttl, Time.time + m_zoneTTL);
            return false;
        }
        SpawnZone(zone, LocalMode, out _);
        return true;
    }

    // Host API: load a zone now and keep it until UnloadZone.
    public GameObject LoadZone(Vector2s zone)
    {
        SpawnZone(zone, LocalMode, out GameObject root);
        m_zones[zone].m_ttl = float.MaxValue;
        return root;
    }

    public void UnloadZone(Vector2s zone)
    {
        if (!m_zones.TryGetValue(zone, out LocalZone have)) return;
        m_zones.Remove(zone);
        Destroy(have.m_root);
    }

    private static SpawnMode LocalMode => ZNet.instance == null || ZNet.instance.IsServer() ? SpawnMode.Full : SpawnMode.Client;

    // The built ground under the point; false where no heightmap is built.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        Heightmap hm = Heightmap.FindHeightmap(p);
        return hm != null && hm.GetWorldHeight(p, out height);
    }

    public float GetGroundHeight(Vector3 p)
    {
        return GetGroundHeight(p, out float height) ? height : p.y;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location.m_prefabName == name)
            {
                pos = li.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    // Host API: a location of the named kind (added to m_locations if new) at pos; one per zone.
    public LocationInstance AddLocation(string prefabName, Vector3 pos, float exteriorRadius = 20f, float interiorRadius = 0f)
    {
        ZoneLocation kind = m_locations.Find(l => l.m_prefabName == prefabName);
        if (kind == null) m_locations.Add(kind = new ZoneLocation(prefabName, exteriorRadius, interiorRadius));
        Vector2s zone = GetZone(pos);
        LocationInstance li = new LocationInstance { m_location = kind, m_position = pos, m_placed = m_generatedZones.Contains(zone) };
        m_locationInstances[new Vector2i(zone.x, zone.y)] = li;
        return li;
    }

    // The start temple on the first dry ground spiralling out from the centre, then one location at most per
    // 1000 m cell on dry, lava-free land, chosen by the cell's hash.
    private void GenerateLocations()
    {
        // The game instead places each location kind by repeated random trials, up to that kind's
        // own quantity.
        WorldGenerator wg = WorldGenerator.instance;
        Vector3 start = Vector3.zero;
        for (int i = 0; i < 4000; i++)
        {
            float r = i * 2f, a = i * 0.5f;
            float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
            float h = wg.GetHeight(x, z);
            if (h > m_waterLevel + 2f)
            {
                start = new Vector3(x, h, z);
                break;
            }
        }
        AddLocation(StartLocationName, start);
        for (int cz = -9; cz <= 9; cz++)
        {
            for (int cx = -9; cx <= 9; cx++)
            {
                float roll = WorldGenerator.Hash(cx, cz, wg.m_seed + 101);
                if (roll < 0.2f || (cx == 0 && cz == 0)) continue;
                float x = cx * 1000f + WorldGenerator.Hash(cx, cz, 11) * 350f;
                float z = cz * 1000f + WorldGenerator.Hash(cx, cz, 12) * 350f;
                float h = wg.GetHeight(x, z);
                if (h < m_waterLevel + 2f || wg.IsLava(x, z) || x * x + z * z > 9000f * 9000f) continue;
                ZoneLocation kind = m_locations[1 + (int)((WorldGenerator.Hash(cx, cz, 13) + 1f) * 2f) % (m_locations.Count - 1)];
                AddLocation(kind.m_prefabName, new Vector3(x, h, z));
            }
        }
    }
}
