// Stand-in for the game's ZNetScene: the prefabs by name and stable hash, and the live instances made from the ZDOs near the reference position.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private GameObject m_prefabHolder;

    private void Awake()
    {
        instance = this;
        // Prefabs live under an inactive holder, so only their clones wake up.
        m_prefabHolder = new GameObject("_NetScenePrefabs");
        m_prefabHolder.SetActive(false);
        m_prefabHolder.transform.SetParent(transform);
        // Only these prefabs exist, each a bare GameObject with the listed components at their
        // default field values, whereas the game registers its full set of prefab assets.
        foreach (string name in new[] { "portal_wood", "portal_stone", "portal_blackmarble", "portal" })
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<Piece>();
            go.AddComponent<WearNTear>();
            go.AddComponent<TeleportWorld>();
        }
        NewPrefab("Player_tombstone").AddComponent<TombStone>();
        foreach (string name in new[] { "bed", "piece_bed02" })
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<Piece>();
            go.AddComponent<WearNTear>();
            go.AddComponent<Bed>();
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A new prefab with its (persistent) ZNetView, registered by name; the caller adds the rest of its components.
    public GameObject NewPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(m_prefabHolder.transform);
        go.AddComponent<ZNetView>().m_persistent = true;
        AddPrefab(go);
        return go;
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView have) && have == view) m_instances.Remove(zdo);
    }

    // Removes an instance; its owner also removes the ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            RemoveInstance(zdo, view);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    // True when the point's zone and its neighbours are loaded and every ZDO of known prefab there has its instance.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null || ZoneSystem.instance == null) return false;
        Vector2s zone = ZoneSystem.GetZone(point);
        for (int y = zone.y - 1; y <= zone.y + 1; y++)
            for (int x = zone.x - 1; x <= zone.x + 1; x++)
                if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(x, y))) return false;
        List<ZDO> near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, 1, 0, near);
        foreach (ZDO zdo in near)
        {
            if (GetPrefab(zdo.GetPrefab()) != null && FindInstance(zdo) == null) return false;
        }
        return true;
    }

    private void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null) view.SyncTransform();
        }
        List<ZDO> near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZDOMan.ActiveArea, ZDOMan.ActiveDistantArea, near);
        if (ZNet.instance.IsServer())
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.GetRefPos()), ZDOMan.ActiveArea, ZDOMan.ActiveDistantArea, near);
            }
        }
        CreateObjects(near);
        RemoveObjects(near);
    }

    // Instantiates every listed ZDO that has a prefab and no instance yet.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects)
    {
        // Every listed ZDO is instantiated in this one call, with no cap on how many are created
        // per frame as the game has.
        foreach (ZDO zdo in currentNearObjects)
        {
            if (zdo == null || !zdo.IsValid() || FindInstance(zdo) != null) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            ZNetView.m_useInitZDO = true;
            try
            {
                UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.m_useInitZDO = false;
                ZNetView.m_initZDO = null;
            }
        }
    }

    // Unloads instances whose ZDO is gone or no longer near; the ZDO itself stays.
    private void RemoveObjects(List<ZDO> currentNearObjects)
    {
        HashSet<ZDO> keep = new HashSet<ZDO>(currentNearObjects);
        List<KeyValuePair<ZDO, ZNetView>> drop = new List<KeyValuePair<ZDO, ZNetView>>();
        foreach (var kv in m_instances)
        {
            if (kv.Value == null || !kv.Key.IsValid() || !keep.Contains(kv.Key)) drop.Add(kv);
        }
        foreach (var kv in drop)
        {
            m_instances.Remove(kv.Key);
            if (kv.Value != null)
            {
                kv.Value.ResetZDO();
                UnityEngine.Object.Destroy(kv.Value.gameObject);
            }
        }
    }
}
