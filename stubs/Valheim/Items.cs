// Stand-in for the game's item database, items and inventory: the members the mod and the host's
// part call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = string.Empty;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>Adds a stack of the item that the prefab drops.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // Every call appends a new stack with no merging into existing stacks and no check on size
        // or free space, unlike the game's inventory, which fills existing stacks and can refuse
        // items.
        ItemDrop.ItemData item = new ItemDrop.ItemData
        {
            m_stack = amount,
            m_dropPrefab = prefab,
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared
        };
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se.name.GetStableHashCode() == nameHash);
    }
}
