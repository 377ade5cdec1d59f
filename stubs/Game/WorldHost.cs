// Host-facing API of the game stand-in: builds a world in one role, adds remote peers, delivers their RPCs, steps frames, saves and stops.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum WorldRole
{
    Host,
    Dedicated,
    Client
}

public static class WorldHost
{
    private static long s_nextUID = 1000000;
    private static readonly List<GameObject> s_singletons = new List<GameObject>();

    // Raised once ZNet (with ZRoutedRpc) exists, before the world's first frame; and when a remote peer joins a server world (ServerSync uses both).
    public static event Action WorldStarting;
    public static event Action<ZNetPeer> PeerJoined;

    public static bool Running => ZNet.instance != null;
    public static WorldRole Role => ZNet.instance != null ? ZNet.instance.m_role : ZNet.s_role;

    // In a client world: the server it is connected to.
    public static ZNetPeer ServerPeer => ZNet.instance?.GetServerPeer();

    internal static long NewUID() => ++s_nextUID;

    // Builds the world (its files in folder), runs the first frame (every Start, ZNet.Start among them),
    // then spawns the local player for Host and Client at spawnPoint (default: the ground at the origin).
    public static void Start(WorldRole role, string folder, string worldName = "TestWorld", string playerName = "Tester", Vector3? spawnPoint = null)
    {
        if (Running) Stop();
        WorldGenerator.Deinitialize();
        ZNet.s_role = role;
        ZNet.s_world = new World { m_name = worldName, m_folder = folder };
        Make<ZNet>();
        WorldStarting?.Invoke();
        Make<ZNetScene>();
        Make<ZoneSystem>();
        Make<EnvMan>();
        Make<ClutterSystem>();
        Make<GameCamera>();
        Make<Game>();
        Make<Minimap>();
        Make<MessageHud>();
        Make<Chat>();
        Make<Console>();
        EngineLoop.Step();
        if (role != WorldRole.Dedicated)
        {
            Vector3 at = spawnPoint ?? new Vector3(0f, WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(0f, 0f) : 0f, 0f);
            Player.SpawnLocal(playerName, at);
        }
    }

    private static T Make<T>() where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        s_singletons.Add(go);
        return go.AddComponent<T>();
    }

    // Runs ZNet.Shutdown (a server saves), then destroys the world's objects: the local player, every networked instance and the singletons.
    public static void Stop()
    {
        if (ZNet.instance != null) ZNet.instance.Shutdown();
        if (Player.m_localPlayer != null) UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
        {
            if (view != null) UnityEngine.Object.DestroyImmediate(view.gameObject);
        }
        for (int i = s_singletons.Count - 1; i >= 0; i--)
        {
            if (s_singletons[i] != null) UnityEngine.Object.DestroyImmediate(s_singletons[i]);
        }
        s_singletons.Clear();
        WorldGenerator.Deinitialize();
    }

    public static void Step(float dt = 1f / 30f) => EngineLoop.Step(dt);
    public static void Run(int frames, float dt = 1f / 30f) => EngineLoop.Run(frames, dt);

    // Saves the world now (WorldSaveStarted first); servers only.
    public static void Save() => ZNet.instance?.Save();

    // A remote player joins a server world: a peer with a character ZDO (s_playerID, s_playerName) at position.
    public static ZNetPeer AddPeer(string playerName, string hostName, bool admin, Vector3 position)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) throw new InvalidOperationException("AddPeer needs a running server world.");
        ZNetPeer peer = new ZNetPeer
        {
            m_uid = NewUID(),
            m_playerName = playerName,
            m_refPos = position,
            m_socket = new ZNetPeer.Socket { m_hostName = hostName }
        };
        ZDO character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        character.SetOwner(peer.m_uid);
        character.Set(ZDOVars.s_playerID, peer.m_uid * 10L + 7L);
        character.Set(ZDOVars.s_playerName, playerName);
        peer.m_characterID = character.m_uid;
        if (admin && !ZNet.instance.m_adminList.Contains(hostName)) ZNet.instance.m_adminList.Add(hostName);
        ZNet.instance.AddPeer(peer);
        PeerJoined?.Invoke(peer);
        return peer;
    }

    // The peer leaves; its character ZDO goes with it.
    public static void RemovePeer(ZNetPeer peer)
    {
        ZNet.instance?.RemovePeer(peer);
        ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        if (character != null)
        {
            character.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(character);
        }
    }

    // Moves a peer (and its character ZDO) in the world.
    public static void MovePeer(ZNetPeer peer, Vector3 position)
    {
        peer.m_refPos = position;
        ZDOMan.instance?.GetZDO(peer.m_characterID)?.SetPosition(position);
    }

    // Runs this instance's handler as if peer had sent the RPC (sender = peer.m_uid).
    public static void DeliverFromPeer(ZNetPeer peer, string method, params object[] args)
    {
        ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, ZDOID.None, method, args ?? new object[0]);
    }

    public static void DeliverFromPeer(ZNetPeer peer, ZDOID target, string method, params object[] args)
    {
        ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, target, method, args ?? new object[0]);
    }

    // Client world: a ZDO the server holds, owned by it; it arrives here on RequestZDO or when the reference position comes near.
    public static ZDO AddServerZDO(string prefab, Vector3 position, Quaternion rotation)
    {
        ZNetPeer server = ServerPeer ?? throw new InvalidOperationException("AddServerZDO needs a client world.");
        ZDO zdo = new ZDO(new ZDOID(server.m_uid, (uint)NewUID()), position)
        {
            Persistent = true
        };
        zdo.SetPrefab(prefab.GetStableHashCode());
        zdo.SetRotation(rotation);
        zdo.SetOwner(server.m_uid);
        ZDOMan.instance.m_serverZDOs[zdo.m_uid] = zdo;
        return zdo;
    }
}
