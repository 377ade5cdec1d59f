// Stand-in for the game's items: Inventory (the items carried, whether they may pass a portal) and ItemDrop with its ItemData.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        m_inventory.Add(item);
        return true;
    }

    // Host API: adds stack of the item whose drop prefab is prefabName (registered with ZNetScene as an ItemDrop
    // prefab when new); teleportable is the item's own m_shared.m_teleportable.
    public ItemDrop.ItemData AddItem(string prefabName, bool teleportable, int stack = 1)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            prefab = ZNetScene.instance != null ? ZNetScene.instance.NewPrefab(prefabName) : new GameObject(prefabName);
            prefab.AddComponent<ItemDrop>();
        }
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = prefab };
        item.m_shared.m_name = "$item_" + prefabName.ToLowerInvariant();
        item.m_shared.m_teleportable = teleportable;
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems)
    {
        if (allowAllItems) return true;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (!item.m_shared.m_teleportable) return false;
        }
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
        }
    }
}
