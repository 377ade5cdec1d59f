// Stand-in for the game's zone spawner (on each zone control object): for the zone's owner, with a player in the zone, spawns its creatures at points found around a player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        // None: any biome.
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        // Percent.
        public float m_spawnChance = 100f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public float m_groundOffset = 0.5f;
    }

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    // Shared by every clone of the zone control prefab, as the game's spawn lists are: a host adds its spawn data
    // to the prefab's list (ZNetScene.instance.GetPrefab(ZoneSystem.ZoneCtrlPrefabName)).
    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_updateInterval = 4f;
    public ZNetView m_nview;

    private float m_updateTimer;
    private Dictionary<SpawnData, List<GameObject>> m_spawned;
    private Dictionary<SpawnData, float> m_lastSpawn;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawned = new Dictionary<SpawnData, List<GameObject>>();
        m_lastSpawn = new Dictionary<SpawnData, float>();
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < m_updateInterval) return;
        m_updateTimer = 0f;
        UpdateSpawning();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        List<Player> players = new List<Player>();
        GetPlayersInZone(players);
        if (players.Count == 0) return;
        foreach (SpawnData spawn in m_spawners)
        {
            if (!spawn.m_enabled || spawn.m_prefab == null || GetSpawned(spawn).Count >= spawn.m_maxSpawned) continue;
            if (m_lastSpawn.TryGetValue(spawn, out float last) && Time.time - last < spawn.m_spawnInterval) continue;
            m_lastSpawn[spawn] = Time.time;
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance) continue;
            if (!FindBaseSpawnPoint(spawn, out Vector3 spawnCenter, out Player targetPlayer)) continue;
            GameObject go = Instantiate(spawn.m_prefab, spawnCenter, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            GetSpawned(spawn).Add(go);
        }
    }

    // What this spawner made that still exists.
    public List<GameObject> GetSpawned(SpawnData spawn)
    {
        if (!m_spawned.TryGetValue(spawn, out List<GameObject> list)) m_spawned[spawn] = list = new List<GameObject>();
        list.RemoveAll(go => go == null);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetPlayersInZone(List<Player> players)
    {
        Vector2s zone = ZoneSystem.GetZone(transform.position);
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && ZoneSystem.GetZone(player.transform.position) == zone) players.Add(player);
        }
    }

    // Up to twenty points around a player in the zone, within the spawn's radii (40 to 80 m where unset).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindBaseSpawnPoint(SpawnData spawn, out Vector3 spawnCenter, out Player targetPlayer)
    {
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        List<Player> players = new List<Player>();
        GetPlayersInZone(players);
        if (players.Count == 0) return false;
        Player player = players[UnityEngine.Random.Range(0, players.Count)];
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        float max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        for (int i = 0; i < 20; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            Vector3 candidate = player.transform.position + dir * UnityEngine.Random.Range(min, max);
            if (IsSpawnPointGood(spawn, ref candidate))
            {
                spawnCenter = candidate;
                targetPlayer = player;
                return true;
            }
        }
        return false;
    }

    // Built ground above the water, in the spawn's biome; the point is moved onto the ground.
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(spawnPoint, out float ground)) return false;
        if (ground < ZoneSystem.instance.m_waterLevel) return false;
        if (spawn.m_biome != Heightmap.Biome.None && WorldGenerator.instance != null
            && (WorldGenerator.instance.GetBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        spawnPoint.y = ground + spawn.m_groundOffset;
        return true;
    }
}
