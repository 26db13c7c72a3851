// Stand-in for the game's characters, containers, wards, messages, localization and small helpers; not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_dead, m_teleporting;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
}

public class Humanoid : Character { }

/// <summary>Awake takes the object's ZNetView and makes an 8×4 inventory. Equipment is the item's m_equipped flag.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    public long m_playerID;
    public Dictionary<string, string> m_customData = new();
    Inventory m_inventory;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory("Inventory", null, 8, 4); s_players.Add(this); }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public Inventory GetInventory() => m_inventory;
    public long GetPlayerID() => m_playerID;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    /// <summary>No equip actions are queued here, so there is never one to remove.</summary>
    public bool RemoveEquipAction(ItemDrop.ItemData item) => false;
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }
    /// <summary>Takes amount off the stack (unequipping it); the dropped items leave the game.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        UnequipItem(item, false);
        return inventory.RemoveItem(item, amount);
    }
    /// <summary>Consumables are eaten (one unit); equipment toggles m_equipped; anything else does nothing.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item)) return;
        var type = item.m_shared?.m_itemType ?? ItemDrop.ItemData.ItemType.None;
        if (type == ItemDrop.ItemData.ItemType.Consumable) inventory.RemoveItem(item, 1);
        else if (type is not (ItemDrop.ItemData.ItemType.None or ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Ammo or
            ItemDrop.ItemData.ItemType.Trophy or ItemDrop.ItemData.ItemType.Misc)) { item.m_equipped = !item.m_equipped; inventory.Changed(false, false); }
    }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.Messages.Add(msg);
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
    /// <summary>Every message shown through Player.Message, oldest first.</summary>
    public static readonly List<string> Messages = new();
}

/// <summary>
/// A chest. Awake makes the inventory (saved to the ZDO on change when owner) and loads the ZDO's items. Opening,
/// stacking and taking go through the RPC_Request* handlers, called directly since this process owns every ZDO it sees.
/// </summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public GameObject m_open, m_closed;
    public long m_creator;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_inUse, m_loading;
    uint m_lastRevision = uint.MaxValue;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height) { m_onChanged = OnContainerChanged };
        if (m_nview && m_nview.GetZDO()?.GetByteArray(ZDOVars.s_items) != null) Load();
    }
    void Update() => UpdateUseVisual();
    void OnContainerChanged() { if (!m_loading && IsOwner()) Save(); }
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsOwner() => m_nview && m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    /// <summary>Private: only m_creator may open; Group and Public: anyone.</summary>
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || playerID == m_creator;
    bool Allowed(Player p) =>
        p && CheckAccess(p.GetPlayerID()) && (!m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, true, false));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player p) return false;
        if (!Allowed(p)) { p.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        RPC_RequestOpen(ZDOMan.GetSessionID(), p.GetPlayerID());
        return true;
    }

    /// <summary>Reloads from the ZDO's s_items when its revision differs from the last one loaded or saved; malformed bytes throw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        var zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        var bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes == null || bytes.Length == 0) return true;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(bytes)); } finally { m_loading = false; }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage(); m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) { m_inUse = inUse; UpdateUseVisual(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUseVisual()
    {
        if (m_open) m_open.SetActive(m_inUse);
        if (m_closed) m_closed.SetActive(!m_inUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll() { if (Player.m_localPlayer) RPC_RequestStack(ZDOMan.GetSessionID(), Player.m_localPlayer.GetPlayerID()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character)
    {
        if (character is not Player p) return false;
        RPC_RequestTakeAll(ZDOMan.GetSessionID(), p.GetPlayerID());
        return true;
    }

    /// <summary>Owner side: refused when access fails or another viewer has the chest in use, else the GUI shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        var p = Requester(playerID);
        if (!p || !IsOwner()) return;
        if (!Allowed(p)) p.Message(MessageHud.MessageType.Center, "$msg_cantopen");
        else if (m_inUse && InventoryGui.instance && InventoryGui.instance.m_currentContainer != this) p.Message(MessageHud.MessageType.Center, "$msg_inuse");
        else { m_nview.GetZDO().SetOwner(uid); if (InventoryGui.instance) InventoryGui.instance.Show(this); }
    }

    /// <summary>Moves every unequipped player stack whose kind the chest already holds into the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        var p = Requester(playerID);
        if (!p || !IsOwner() || !Allowed(p)) return;
        var from = p.GetInventory(); int moved = 0;
        foreach (var item in from.GetAllItems().ToArray())
            if (!item.m_equipped && m_inventory.HasStackOf(item) && m_inventory.Put(item, item.m_stack, true, false) is var n and > 0) { from.RemoveItem(item, n); moved += n; }
        p.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
    }

    /// <summary>Moves every chest stack that fits into the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        var p = Requester(playerID);
        if (!p || !IsOwner() || !Allowed(p)) return;
        foreach (var item in m_inventory.GetAllItems().ToArray())
            if (p.GetInventory().Put(item, item.m_stack, true, false) is var n and > 0) m_inventory.RemoveItem(item, n);
    }

    static Player Requester(long playerID) => Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == playerID);
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32;
    public bool m_protected;
    /// <summary>False when a live, active, protected ward's radius covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(a => a.m_protected && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class Localization
{
    public static Localization instance = new();
    readonly Dictionary<string, string> _words = new();
    public void AddWord(string key, string text) => _words[key.TrimStart('$')] = text;
    /// <summary>The registered word for the text (leading $ ignored), else the text without its leading $.</summary>
    public string Localize(string text) => _words.TryGetValue(text.TrimStart('$'), out var word) ? word : text.TrimStart('$');
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name; int i = name.IndexOf("(Clone)");
        return i >= 0 ? name[..i].TrimEnd() : name;
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
