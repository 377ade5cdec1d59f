// Stand-in for the game's ZNet: the session in its role (server with a local player, dedicated server, or client), the world, network time, peers and the admin list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name;
    public string m_folder;
    public long m_uid;
    public AltBiomeWorldData m_biomeData;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static event Action WorldSaveStarted;

    // Set by the host before the ZNet component is added.
    internal static WorldRole s_role = WorldRole.Host;
    internal static World s_world;

    public static World World => instance != null ? instance.m_world : null;

    public World m_world;
    public WorldRole m_role;
    public double m_netTime = 2040.0;
    public Vector3 m_referencePosition;
    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_serverUID;

    private void Awake()
    {
        instance = this;
        m_role = s_role;
        m_world = s_world ?? new World { m_name = "TestWorld" };
        long session = WorldHost.NewUID();
        new ZDOMan(session);
        new ZRoutedRpc();
        if (IsServer())
        {
            m_serverUID = session;
            Load();
            if (m_world.m_uid == 0L) m_world.m_uid = Math.Abs((long)Guid.NewGuid().GetHashCode() * 7919L) + 1;
        }
        else
        {
            m_serverUID = WorldHost.NewUID();
            ZNetPeer server = new ZNetPeer
            {
                m_uid = m_serverUID,
                m_server = true,
                m_playerName = "Server",
                m_socket = new ZNetPeer.Socket { m_hostName = "server" }
            };
            AddPeer(server);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (ZDOMan.instance == null) return;
        ZDOMan.instance.Update(GetReferencePosition());
        ZDOMan.instance.SendZDOToPeers();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    // Leaves the session; a server saves the world first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        // Saving is all this stub does, while the game's Shutdown also stops the connections to
        // its peers.
        if (IsServer()) Save();
    }

    public bool IsServer() => m_role != WorldRole.Client;
    public bool IsDedicated() => m_role == WorldRole.Dedicated;
    public string GetWorldName() => m_world.m_name;
    public long GetWorldUID() => m_world.m_uid;
    public long GetServerUID() => m_serverUID;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    }

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_peers.Find(p => p.m_server);

    public bool IsAdmin(string hostName) => ListContainsId(m_adminList, hostName);
    public bool ListContainsId(List<string> list, string id) => list != null && !string.IsNullOrEmpty(id) && list.Contains(id);

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZDOMan.instance.AddPeer(peer);
    }

    internal void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZDOMan.instance?.RemovePeer(peer);
    }

    private string WorldFile => string.IsNullOrEmpty(m_world.m_folder) ? null : Path.Combine(m_world.m_folder, m_world.m_name + ".db");

    // Writes the world's persistent ZDOs, its uid and time to <folder>/<name>.db; WorldSaveStarted goes first.
    public void Save()
    {
        if (!IsServer()) return;
        WorldSaveStarted?.Invoke();
        if (WorldFile == null || ZDOMan.instance == null) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_world.m_uid);
        pkg.Write(m_netTime);
        ZDOMan.instance.Save(pkg);
        Directory.CreateDirectory(m_world.m_folder);
        File.WriteAllBytes(WorldFile, pkg.GetArray());
    }

    private void Load()
    {
        if (WorldFile == null || !File.Exists(WorldFile)) return;
        ZPackage pkg = new ZPackage(File.ReadAllBytes(WorldFile));
        pkg.ReadInt();
        m_world.m_uid = pkg.ReadLong();
        m_netTime = pkg.ReadDouble();
        ZDOMan.instance.Load(pkg);
    }
}
