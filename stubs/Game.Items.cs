// Stand-in for the game's items, inventory grid and item database; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's item data, inventory grid and item database: Inventory keeps one flat list
/// of stacks, each carrying its own grid position. Put first tops up stacks of the same name,
/// quality and variant, then fills free cells row by row. Save writes every item into a ZPackage.
/// Load rebuilds items from their ObjectDB.instance prefabs and replaces the list only after every
/// entry has been read.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();

        /// <summary>A new object: value fields copied, m_shared shared, m_customData deep-copied.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? null : new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public ItemType m_itemType = ItemType.Material;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }
    }
}

/// <summary>A width×height grid of stacks. GetAllItems is the live list in insertion order; editing it does not raise m_onChanged.</summary>
public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void Changed(bool a, bool b) => m_onChanged?.Invoke();
    void Changed() => Changed(false, false);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(); return true;
    }

    /// <summary>Takes amount off the stack; the stack goes at 0.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(); return true;
    }

    /// <summary>All or nothing: merges into same-item stacks, then the item itself takes the first free cell (row by row).</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || Room(item, true) < item.m_stack) return false;
        Put(item, item.m_stack, true, true); return true;
    }

    internal static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared?.m_name == b.m_shared?.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant;
    internal static int Max(ItemDrop.ItemData item) => Math.Max(1, item.m_shared?.m_maxStackSize ?? 1);
    internal bool HasStackOf(ItemDrop.ItemData item) => m_inventory.Exists(s => Same(s, item));
    Vector2i? FreeCell()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }
    int Room(ItemDrop.ItemData item, bool cells)
    {
        int free = 0;
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) free++;
        return m_inventory.Where(s => Same(s, item)).Sum(s => Math.Max(0, Max(s) - s.m_stack)) + (cells ? free * Max(item) : 0);
    }

    /// <summary>Places up to n of the item's kind: same stacks first, then free cells (own: the item object takes the first one, else clones). Returns the amount placed.</summary>
    internal int Put(ItemDrop.ItemData item, int n, bool cells, bool own)
    {
        int left = n;
        foreach (var s in m_inventory)
            if (left > 0 && Same(s, item) && Max(s) - s.m_stack is var k and > 0) { k = Math.Min(k, left); s.m_stack += k; left -= k; }
        while (cells && left > 0 && FreeCell() is { } cell)
        {
            var s = own ? item : item.Clone(); own = false;
            s.m_stack = Math.Min(left, Max(item)); s.m_gridPos = cell; s.m_equipped = false;
            m_inventory.Add(s); left -= s.m_stack;
        }
        if (left != n) Changed();
        return n - left;
    }

    /// <summary>Native payload: version 1, count, then per item prefab name, stack, durability, x, y, equipped, quality, variant, crafter id and name, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        var w = pkg.Writer;
        w.Write(1); w.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            w.Write(i.m_dropPrefab ? i.m_dropPrefab.name : ""); w.Write(i.m_stack); w.Write(i.m_durability);
            w.Write(i.m_gridPos.x); w.Write(i.m_gridPos.y); w.Write(i.m_equipped); w.Write(i.m_quality); w.Write(i.m_variant);
            w.Write(i.m_crafterID); w.Write(i.m_crafterName ?? "");
            w.Write(i.m_customData?.Count ?? 0);
            foreach (var kv in i.m_customData ?? new()) { w.Write(kv.Key); w.Write(kv.Value ?? ""); }
        }
    }

    /// <summary>Rebuilds every item from its ObjectDB prefab; throws on an unknown prefab or malformed data, leaving the inventory unchanged.</summary>
    public void Load(ZPackage pkg)
    {
        var r = pkg.Reader;
        if (r.ReadInt32() is var version && version != 1) throw new InvalidDataException("Unknown inventory version " + version);
        int count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException("Negative item count");
        var items = new List<ItemDrop.ItemData>();
        for (int n = 0; n < count; n++)
        {
            var name = r.ReadString();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) throw new InvalidDataException("Unknown item prefab '" + name + "'");
            var i = drop.m_itemData.Clone();
            i.m_dropPrefab = prefab; i.m_stack = r.ReadInt32(); i.m_durability = r.ReadSingle();
            i.m_gridPos = new Vector2i(r.ReadInt32(), r.ReadInt32()); i.m_equipped = r.ReadBoolean();
            i.m_quality = r.ReadInt32(); i.m_variant = r.ReadInt32(); i.m_crafterID = r.ReadInt64(); i.m_crafterName = r.ReadString();
            i.m_customData = new();
            for (int c = r.ReadInt32(); c > 0; c--) i.m_customData[r.ReadString()] = r.ReadString();
            items.Add(i);
        }
        m_inventory.Clear(); m_inventory.AddRange(items); Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
}
