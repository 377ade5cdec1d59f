// Stand-in for the game's characters: Character (health kept on the ZDO, damage by RPC, death, the list of live characters), Humanoid (inventory, teleportability, attacks), HitData, MonsterAI (follow target), Tameable, Sadle (the saddle a rider controls a tame through) and the use/hover/controller interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface IDoodadController
{
    bool IsValid();
    Component GetControlledComponent();
    void OnUseStop(Player player);
}

public class HitData
{
    public float m_damage;

    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    // Full health; the current value lives on the ZDO (s_health).
    public float m_health = 100f;
    public ZNetView m_nview;
    protected bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;

    public bool IsTamed()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null && tame.IsTamed();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    // A hit goes to the character's owner, whose RPC_Damage applies it.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health > 0f) return;
        m_dead = true;
        OnDeath();
    }

    // A creature that dies is removed from the world.
    protected virtual void OnDeath()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public float m_attackDamage = 10f;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        m_inventory = new Inventory();
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems)
    {
        return m_inventory == null || m_inventory.IsTeleportable(allowAllItems);
    }

    // Swings at the target (none: at the air); false when no attack starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead()) return false;
        if (target != null && target != this) target.Damage(new HitData { m_damage = m_attackDamage });
        return true;
    }
}

public class MonsterAI : MonoBehaviour
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class Tameable : MonoBehaviour
{
    public bool m_tamed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("tamed", m_tamed) : m_tamed;

    public void Tame()
    {
        m_tamed = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", true);
    }

    // Host API: a tamed creature (ZNetView, Character, Tameable, MonsterAI) at position, following followTarget when given,
    // with a Sadle on a child object when saddled.
    public static Character Spawn(string name, Vector3 position, GameObject followTarget = null, bool saddled = false)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Character character = go.AddComponent<Character>();
        character.m_name = name;
        go.AddComponent<Tameable>().Tame();
        go.AddComponent<MonsterAI>().SetFollowTarget(followTarget);
        if (saddled)
        {
            GameObject saddle = new GameObject("saddle");
            saddle.transform.SetParent(go.transform, false);
            saddle.AddComponent<Sadle>();
        }
        return character;
    }
}

// The saddle: using it hands the player the controls of the tame it sits on.
public class Sadle : MonoBehaviour, IDoodadController, Interactable, Hoverable
{
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public bool IsValid() => this != null && m_character != null && !m_character.IsDead();
    public Component GetControlledComponent() => m_character;

    public void OnUseStop(Player player)
    {
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !IsValid()) return false;
        if (player.GetDoodadController() == (IDoodadController)this) player.StopDoodadControl();
        else player.StartDoodadControl(this);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize("$hud_saddle");
    public string GetHoverName() => GetHoverText();
}
