// Stand-in for the game's Game singleton (portal prefab list, the local player's profile, player stats), with Utils and the stable string hash.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public List<int> PortalPrefabHash = new List<int>();
    public string m_StartLocation = "StartTemple";
    public PlayerProfile m_playerProfile;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake()
    {
        instance = this;
        FindPortalPrefabs();
    }

    private void Start()
    {
        if (PortalPrefabHash.Count == 0) FindPortalPrefabs();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Every registered prefab with a TeleportWorld is a portal.
    private void FindPortalPrefabs()
    {
        if (ZNetScene.instance == null) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            int hash = prefab.name.GetStableHashCode();
            if (prefab.GetComponent<TeleportWorld>() != null && !PortalPrefabHash.Contains(hash)) PortalPrefabHash.Add(hash);
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool showMessage = true)
    {
        m_playerStats.TryGetValue(stat, out float have);
        m_playerStats[stat] = have + amount;
    }
}

public static class Utils
{
    // The prefab's name: the object's name up to "(Clone)" or a space.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

public static class StringExtensionMethods
{
    // Deterministic across runs and processes, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}
