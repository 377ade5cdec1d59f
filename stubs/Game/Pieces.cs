// Stand-in for the game's built pieces: Piece (creator, removal and targeting flags), WearNTear (health on the ZDO, damage, repair), TombStone (a dead player's grave), Bed (owner and spawn point) and EffectList (effect prefabs spawned together).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    public bool IsCreator() => Game.instance != null && Game.instance.GetPlayerProfile() != null && GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
}

public class WearNTear : MonoBehaviour
{
    // Full health; the current value lives on the ZDO (s_health).
    public float m_health = 400f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_ashDamageImmune;
    public bool m_burnable = true;
    public bool m_snowDamageImmune;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    // A hit goes to the piece's owner, whose RPC_Damage applies it.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsOwner()) return;
        ApplyDamage(hit.GetTotalDamage());
    }

    // Lowers the health; at zero the piece is destroyed. False when nothing was taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || damage <= 0f) return false;
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
        return true;
    }

    // Back to full health; false when it already was.
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
}

// A dead player's grave: holds what was carried; emptying it removes it.
public class TombStone : MonoBehaviour, Interactable, Hoverable
{
    public Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
    }

    // Stores the owner (the player ID), the name and the time of death (ZNet time ticks) on the ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName ?? "");
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    // Taking everything back empties the grave, which then goes.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid()) return false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) user.GetInventory().AddItem(item);
        m_inventory.GetAllItems().Clear();
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(GetOwnerName());
    public string GetHoverName() => GetOwnerName();
}

// Sleeping claims the bed and makes it the player's spawn point.
public class Bed : MonoBehaviour, Interactable, Hoverable
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    public Vector3 GetSpawnPoint() => transform.position;

    public bool IsMine()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && GetOwner() == profile.GetPlayerID();
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (hold || !(user is Player player) || profile == null || m_nview == null || !m_nview.IsValid()) return false;
        if (GetOwner() != 0L && !IsMine()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_owner, profile.GetPlayerID());
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, profile.GetName());
        profile.SetCustomSpawnPoint(GetSpawnPoint());
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_bed");
    public string GetHoverName() => "$piece_bed";
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    // One instance of each enabled effect prefab at the given place.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        GameObject[] made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            EffectData e = m_effectPrefabs[i];
            if (e != null && e.m_enabled && e.m_prefab != null) made[i] = Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent);
        }
        return made;
    }
}
