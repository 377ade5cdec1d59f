// Stand-in for the game's Player (the local player: spawning, teleporting, placing pieces, dying and respawning, messages, riding) and its PlayerProfile.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType
{
    PortalsUsed
}

public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName ?? "";
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCustomSpawnPoint()
    {
        m_haveCustomSpawnPoint = false;
        m_customSpawnPoint = Vector3.zero;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    // Seconds since the last landing (or since spawning).
    public float m_teleportCooldown;
    // How long a distant trip keeps the player teleporting (the loading screen).
    public float m_teleportDelay = 1f;
    // Seconds from death to respawn.
    public float m_respawnDelay = 2f;
    public GameObject m_tombstone;
    public GameObject m_placementMarkerInstance;
    public IDoodadController m_doodadController;
    // Where the player respawns without a custom spawn point.
    public Vector3 m_homePoint;
    // Every message shown to this player, oldest first.
    public readonly List<string> m_messages = new List<string>();

    private bool m_teleporting;
    private float m_teleportTimer;
    private float m_teleportWait;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private float m_respawnTimer = -1f;
    private bool m_attached;
    private Piece m_buildPiece;
    private Vector3 m_placementPos;
    private Quaternion m_placementRot = Quaternion.identity;
    private bool m_placeRequested;
    private bool m_lastPlaced;

    // Host API: creates the local player (ZNetView + ZDO with s_playerID and s_playerName, inventory, profile)
    // at position, makes it Game's profile and Player.m_localPlayer, and raises OnSpawned.
    // The player ID is derived from the name: 0x100000000 + (uint)name.GetStableHashCode().
    public static Player SpawnLocal(string playerName, Vector3 position)
    {
        PlayerProfile profile = new PlayerProfile(playerName, 0x100000000L + (uint)playerName.GetStableHashCode());
        if (Game.instance != null) Game.instance.m_playerProfile = profile;
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        ZNetView nview = go.AddComponent<ZNetView>();
        if (nview.IsValid())
        {
            nview.GetZDO().Set(ZDOVars.s_playerID, profile.GetPlayerID());
            nview.GetZDO().Set(ZDOVars.s_playerName, profile.GetName());
        }
        Player player = go.AddComponent<Player>();
        player.m_name = playerName;
        player.m_homePoint = position;
        if (ZNetScene.instance != null)
        {
            player.m_tombstone = ZNetScene.instance.m_prefabs.Find(p => p != null && p.GetComponent<TombStone>() != null);
        }
        m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int, string, int>("Message", RPC_Message);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (m_buildPiece != null) UpdatePlacement(false, dt);
        if (m_respawnTimer >= 0f)
        {
            m_respawnTimer -= dt;
            if (m_respawnTimer < 0f) Respawn();
        }
    }

    public override bool IsPlayer() => true;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDist)
            {
                best = p;
                bestDist = d;
            }
        }
        return best;
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_name) : m_name;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unused = false)
    {
        m_messages.Add(msg);
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The game's "Message" RPC: (int)MessageHud.MessageType, text, amount.
    private void RPC_Message(long sender, int type, string msg, int amount)
    {
        Message((MessageHud.MessageType)type, msg, amount);
    }

    // ---- Teleport ----

    // The player moves at once (so what travels along stays near it); IsTeleporting holds until UpdateTeleport
    // ends the trip, after m_teleportDelay seconds for a distant one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportWait = distantTeleport ? m_teleportDelay : 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        MoveTo(pos, rot);
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportWait) return;
        MoveTo(m_teleportTargetPos, m_teleportTargetRot);
        m_teleporting = false;
        m_teleportCooldown = 0f;
    }

    private void MoveTo(Vector3 pos, Quaternion rot)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview != null && m_nview.IsOwner())
        {
            m_nview.GetZDO().SetPosition(pos);
            m_nview.GetZDO().SetRotation(rot);
        }
    }

    // ---- Spawning and death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_teleportCooldown = 0f;
    }

    // Leaves a tombstone holding the inventory; the player respawns m_respawnDelay seconds later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        CreateTombStone();
        m_respawnTimer = m_respawnDelay;
    }

    private void CreateTombStone()
    {
        if (m_tombstone == null) return;
        GameObject go = Instantiate(m_tombstone, transform.position, transform.rotation);
        TombStone tomb = go.GetComponent<TombStone>();
        if (tomb == null) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) tomb.m_inventory.AddItem(item);
        m_inventory.GetAllItems().Clear();
        tomb.Setup(GetPlayerName(), GetPlayerID());
    }

    // At the custom spawn point (the bed) when the profile has one, else at the home point.
    private void Respawn()
    {
        m_respawnTimer = -1f;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        Vector3 at = profile != null && profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : m_homePoint;
        MoveTo(at, transform.rotation);
        m_dead = false;
        SetHealth(m_health);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        OnSpawned();
    }

    // ---- Building ----

    // Host API: selects piece (a prefab's Piece) and places it at pos facing yaw degrees, the way the build input does;
    // true when it was placed.
    public bool PlacePieceAt(Piece piece, Vector3 pos, float yaw = 0f)
    {
        m_buildPiece = piece;
        m_placementPos = pos;
        m_placementRot = Quaternion.Euler(0f, yaw, 0f);
        m_placeRequested = true;
        m_lastPlaced = false;
        UpdatePlacement(true, 0f);
        return m_lastPlaced;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (m_buildPiece == null) return;
        if (m_placementMarkerInstance == null) m_placementMarkerInstance = new GameObject("PlaceMarker");
        m_placementMarkerInstance.transform.position = m_placementPos;
        if (!takeInput || !m_placeRequested) return;
        m_placeRequested = false;
        m_lastPlaced = TryPlacePiece(m_buildPiece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || IsDead()) return false;
        PlacePiece(piece, m_placementPos);
        return true;
    }

    // The piece's prefab is instantiated (its ZNetView makes the ZDO) and the creator recorded on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
        GameObject go = Instantiate(prefab != null ? prefab : piece.gameObject, pos, m_placementRot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creatorName, GetPlayerName());
    }

    // Host API: removes a placed piece as the hammer does; false when the piece may not be removed.
    public bool RemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        else Destroy(piece.gameObject);
        return true;
    }

    // ---- Riding ----

    public void StartDoodadControl(IDoodadController controller)
    {
        m_doodadController = controller;
        m_attached = true;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        IDoodadController was = m_doodadController;
        m_doodadController = null;
        was.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController is Sadle && m_doodadController.IsValid();
    public bool IsAttached() => m_attached;

    public void AttachStop()
    {
        m_attached = false;
    }
}
