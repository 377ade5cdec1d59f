// Stand-in for the game's ZDO (a networked object's record: id, owner, prefab, position, typed values by key hash), with ZDOID, ZDOVars and ZDOExtraData.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each ZDO keeps its typed values in its own dictionaries keyed by hash, and bools are stored as
/// ints. DataRevision goes up only when a stored value actually changes, except for byte arrays and
/// connections, which raise it on every call. OwnerRevision goes up when the owner changes, and a
/// move asks ZDOMan to update the ZDO's sector. Save and Load write and read the whole record in
/// one fixed field order, and Load marks the result persistent.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// The value keys src reads and writes as ints; each is its string key's stable hash.
public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }
}

public class ZDO
{
    public enum ObjectType : byte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;

    internal bool m_valid = true;
    internal long m_sectorKey;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    internal readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        DataRevision++;
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        DataRevision++;
        ZDOMan.instance?.UpdateSector(this);
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        DataRevision++;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        DataRevision++;
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }

    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T v) ? v : defaultValue;

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);

    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
        DataRevision++;
    }

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_byteArrays, hash, defaultValue);

    public override string ToString() => "ZDO " + m_uid;

    // Whole record, for the world file and for peers.
    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Distant);
        pkg.Write((byte)Type);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? new byte[0]); }
        pkg.Write(m_connections.Count);
        foreach (var kv in m_connections) { pkg.Write((byte)kv.Key); pkg.Write(kv.Value); }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDO zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.Distant = pkg.ReadBool();
        zdo.Type = (ObjectType)pkg.ReadByte();
        zdo.Persistent = true;
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_connections[(ZDOExtraData.ConnectionType)pkg.ReadByte()] = pkg.ReadZDOID();
        return zdo;
    }
}
