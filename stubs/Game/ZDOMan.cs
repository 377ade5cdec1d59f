// Stand-in for the game's ZDO store: the world's ZDOs by id and by zone, creation and destruction, and each peer's sync list.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, KeyValuePair<uint, ushort>> m_zdos = new Dictionary<ZDOID, KeyValuePair<uint, ushort>>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        // True when the peer does not hold this revision of the ZDO yet.
        public bool ShouldSend(ZDO zdo)
        {
            return !m_zdos.TryGetValue(zdo.m_uid, out var sent) || zdo.DataRevision > sent.Key || zdo.OwnerRevision > sent.Value;
        }
    }

    public static ZDOMan instance;
    private static long s_sessionID;

    internal static int ActiveArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
    internal static int ActiveDistantArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<long, List<ZDO>> m_objectsBySector = new Dictionary<long, List<ZDO>>();
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private uint m_nextUid = 1;

    // Client world only: what the server holds and has not sent yet; RequestZDO, or coming near, brings one over.
    public readonly Dictionary<ZDOID, ZDO> m_serverZDOs = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDOID> m_requested = new HashSet<ZDOID>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        AddZDO(zdo);
        return zdo;
    }

    internal void AddZDO(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.m_valid = true;
        zdo.m_sectorKey = SectorKey(zdo.GetPosition());
        Sector(zdo.m_sectorKey, true).Add(zdo);
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner removes a ZDO.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        // Only the local removal happens here, and no destroy message goes out to the peers,
        // whereas the game also sends destroyed ids to every peer.
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        if (m_objectsBySector.TryGetValue(zdo.m_sectorKey, out var list)) list.Remove(zdo);
        m_objectsByID.Remove(uid);
        zdo.m_valid = false;
        foreach (ZDOPeer peer in m_peers)
        {
            peer.m_zdos.Remove(uid);
            peer.m_forceSend.Remove(uid);
        }
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(id);
    }

    public void RequestZDO(ZDOID id)
    {
        if (m_serverZDOs.ContainsKey(id)) m_requested.Add(id);
    }

    public List<ZDO> GetPortalList()
    {
        List<int> hashes = Game.instance != null ? Game.instance.PortalPrefabHash : new List<int>();
        List<ZDO> result = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (hashes.Contains(zdo.GetPrefab())) result.Add(zdo);
        }
        return result;
    }

    // Walks a few sectors per call; true once every sector has been looked at.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int i = 0;
        int done = 0;
        foreach (List<ZDO> sector in m_objectsBySector.Values)
        {
            if (i++ < index) continue;
            foreach (ZDO zdo in sector)
            {
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
            }
            if (++done >= 64) break;
        }
        index += done;
        return index >= m_objectsBySector.Count;
    }

    // The (2*area+1)^2 zone block around sector, then the distant objects of the ring distantArea zones beyond.
    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int sx = sector.x;
        int sy = sector.y;
        int outer = area + distantArea;
        for (int y = sy - outer; y <= sy + outer; y++)
        {
            for (int x = sx - outer; x <= sx + outer; x++)
            {
                if (!m_objectsBySector.TryGetValue(Key(x, y), out var list)) continue;
                bool near = Mathf.Abs(x - sx) <= area && Mathf.Abs(y - sy) <= area;
                foreach (ZDO zdo in list)
                {
                    if (near) sectorObjects.Add(zdo);
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
        }
    }

    internal void UpdateSector(ZDO zdo)
    {
        if (!zdo.m_valid || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        long key = SectorKey(zdo.GetPosition());
        if (key == zdo.m_sectorKey) return;
        if (m_objectsBySector.TryGetValue(zdo.m_sectorKey, out var old)) old.Remove(zdo);
        zdo.m_sectorKey = key;
        Sector(key, true).Add(zdo);
    }

    private List<ZDO> Sector(long key, bool create)
    {
        if (!m_objectsBySector.TryGetValue(key, out var list) && create) m_objectsBySector[key] = list = new List<ZDO>();
        return list;
    }

    private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    private static long SectorKey(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        return Key(zone.x, zone.y);
    }

    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });
    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    // Builds a peer's send list: forced ZDOs, then what lies in the peer's active area (server) or what this client owns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOMan.ZDOPeer peer, List<ZDO> toSync)
    {
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null) toSync.Add(zdo);
        }
        List<ZDO> found = new List<ZDO>();
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            SimulationDistance sim = peer.m_peer.m_simulationDistance;
            bool wire = sim.TotalSimulationDistance > 0;
            FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.GetRefPos()), wire ? sim.NearSimulationDistance : ActiveArea,
                wire ? sim.FarSimulationDistance : ActiveDistantArea, found);
        }
        else
        {
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (zdo.IsOwner()) found.Add(zdo);
            }
        }
        foreach (ZDO zdo in found)
        {
            if (!toSync.Contains(zdo) && peer.ShouldSend(zdo)) toSync.Add(zdo);
        }
    }

    // One send pass: for each peer, builds its list and records what it would be sent.
    public void SendZDOToPeers()
    {
        // Nothing is packed or transmitted here: the revisions are stored in m_zdos and the id is
        // appended to the peer's m_sentZDOs, where the game writes the ZDO data into a package for
        // each peer.
        foreach (ZDOPeer peer in m_peers.ToArray())
        {
            List<ZDO> toSync = new List<ZDO>();
            CreateSyncList(peer, toSync);
            foreach (ZDO zdo in toSync)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                peer.m_zdos[zdo.m_uid] = new KeyValuePair<uint, ushort>(zdo.DataRevision, zdo.OwnerRevision);
                peer.m_forceSend.Remove(zdo.m_uid);
                peer.m_peer.m_sentZDOs.Add(zdo.m_uid);
            }
        }
    }

    // Per frame: in a client world, requested ZDOs and those near the reference position arrive from the server.
    internal void Update(Vector3 referencePosition)
    {
        if (m_serverZDOs.Count == 0) return;
        Vector2s zone = ZoneSystem.GetZone(referencePosition);
        List<ZDO> arrived = new List<ZDO>();
        foreach (ZDO zdo in m_serverZDOs.Values)
        {
            Vector2s z = ZoneSystem.GetZone(zdo.GetPosition());
            bool near = Mathf.Abs(z.x - zone.x) <= ActiveArea && Mathf.Abs(z.y - zone.y) <= ActiveArea;
            if (near || m_requested.Contains(zdo.m_uid)) arrived.Add(zdo);
        }
        foreach (ZDO zdo in arrived)
        {
            m_serverZDOs.Remove(zdo.m_uid);
            m_requested.Remove(zdo.m_uid);
            AddZDO(zdo);
        }
    }

    internal void Save(ZPackage pkg)
    {
        List<ZDO> persistent = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent) persistent.Add(zdo);
        }
        pkg.Write(m_nextUid);
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent) zdo.Save(pkg);
    }

    // Loaded ZDOs belong to this (server) session.
    internal void Load(ZPackage pkg)
    {
        m_nextUid = pkg.ReadUInt();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDO zdo = ZDO.Load(pkg);
            zdo.SetOwner(s_sessionID);
            AddZDO(zdo);
        }
    }
}
