// Stand-in for the game's inventory window, inventory grids and their cells; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIInputHandler : MonoBehaviour { }

/// <summary>Shows m_inventory (set by the GUI) as one cell per slot: a child GameObject named "x,y" holding a UIInputHandler.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory m_inventory;
    readonly List<UIInputHandler> m_elements = new();
    int _w, _h;
    public Inventory GetInventory() => m_inventory;

    void Build()
    {
        int w = m_inventory?.GetWidth() ?? 0, h = m_inventory?.GetHeight() ?? 0;
        if (w == _w && h == _h) return;
        foreach (var e in m_elements) Destroy(e.gameObject);
        m_elements.Clear(); _w = w; _h = h;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Cells are bare objects named by their position; the game's grid instead
                // instantiates an element prefab for each slot, with icon and amount visuals.
                var go = new GameObject(x + "," + y, typeof(RectTransform));
                go.transform.SetParent(transform, false);
                m_elements.Add(go.AddComponent<UIInputHandler>());
            }
    }
    void Update() => Build();
    /// <summary>The cell's position, or (-1,-1) when the object is not one of this grid's cells.</summary>
    public Vector2i GetButtonPos(GameObject go)
    {
        Build();
        int i = m_elements.FindIndex(e => e && e.gameObject == go);
        return i < 0 ? new Vector2i(-1, -1) : new Vector2i(i % _w, i / _w);
    }
    /// <summary>The cell's UIInputHandler, or null outside the grid.</summary>
    public UIInputHandler GetElement(int x, int y, int width)
    {
        Build();
        int i = y * width + x;
        return x < 0 || y < 0 || x >= width || i >= m_elements.Count ? null : m_elements[i];
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightDown(UIInputHandler element)
    {
        if (!element || !InventoryGui.instance) return;
        var pos = GetButtonPos(element.gameObject);
        var item = m_inventory?.GetItemAt(pos.x, pos.y);
        if (item != null) InventoryGui.instance.OnRightClickItem(this, item, pos);
    }
}

/// <summary>
/// The inventory window. Awake builds its parts (player and container panels with grids, weight and armor labels,
/// TakeAll and StackAll buttons). Update: Tab toggles, Escape hides, and while visible UpdateContainer runs.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_weight, m_armor;
    public Button m_takeAllButton, m_stackAllButton;
    public Animator m_animator;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public Inventory m_dragInventory;
    public ItemDrop.ItemData m_dragItem;
    public int m_dragAmount;

    void Awake()
    {
        instance = this;
        m_animator = gameObject.AddComponent<Animator>();
        m_player = Part("Player"); m_playerGrid = m_player.gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = Part("Container").gameObject.AddComponent<InventoryGrid>();
        m_weight = Part("Weight").gameObject.AddComponent<TextMeshProUGUI>();
        m_armor = Part("Armor").gameObject.AddComponent<TextMeshProUGUI>();
        m_takeAllButton = Part("TakeAll").gameObject.AddComponent<Button>(); m_takeAllButton.onClick.AddListener(() => OnTakeAll());
        m_stackAllButton = Part("StackAll").gameObject.AddComponent<Button>(); m_stackAllButton.onClick.AddListener(() => OnStackAll());
    }
    RectTransform Part(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return (RectTransform)go.transform;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        // Tab and Escape are fixed keys here; the game reads its rebindable inventory and menu
        // buttons instead.
        if (Input.GetKeyDown(KeyCode.Tab)) { if (IsVisible()) Hide(); else Show(null); }
        else if (Input.GetKeyDown(KeyCode.Escape) && IsVisible()) Hide();
        Grids();
        if (IsVisible()) UpdateContainer(Player.m_localPlayer);
    }
    void Grids() => m_playerGrid.m_inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;

    public static bool IsVisible() => instance && instance.m_animator && instance.m_animator.GetBool("visible");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        Grids(); m_containerGrid.m_inventory = container ? container.GetInventory() : null;
    }

    /// <summary>When visible: hides, drops the drag, releases the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_animator.GetBool("visible")) return;
        m_animator.SetBool("visible", false);
        SetupDragItem(null, null, 1);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null; m_containerGrid.m_inventory = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_dragInventory != null && m_dragInventory == m_containerGrid.m_inventory) SetupDragItem(null, null, 1);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null; m_containerGrid.m_inventory = null;
    }

    /// <summary>Keeps an owned chest open and in use; otherwise closes the container panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer && m_currentContainer.IsOwner())
        {
            m_currentContainer.SetInUse(true);
            m_containerGrid.m_inventory = m_currentContainer.GetInventory();
        }
        else if (m_currentContainer || m_containerGrid.m_inventory != null) CloseContainer();
    }

    /// <summary>(null, null, 1) clears the drag.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragGo = null; m_dragItem = item; m_dragInventory = inventory; m_dragAmount = item == null ? 0 : amount;
        if (item == null) { m_dragInventory = null; return; }
        // The drag object is an empty RectTransform with no icon or amount text, unlike the
        // game's, which shows the dragged item under the cursor.
        m_dragGo = new GameObject("DragItem", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
    }

    /// <summary>
    /// While dragging: place, merge or swap at pos. Otherwise Move sends the stack to the other grid, Drop drops it,
    /// Split drags half and a plain click drags the stack.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var inv = grid ? grid.GetInventory() : null;
        if (inv == null) return;
        if (m_dragGo) { Place(inv, item, pos); SetupDragItem(null, null, 1); return; }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            var to = (grid == m_playerGrid ? m_containerGrid : m_playerGrid).GetInventory();
            if (to == null || to == inv) return;
            if (to.Put(item, item.m_stack, true, false) is var n and > 0) { item.m_equipped = false; inv.RemoveItem(item, n); }
        }
        else if (mod == InventoryGrid.Modifier.Drop) { if (Player.m_localPlayer) Player.m_localPlayer.DropItem(inv, item, item.m_stack); }
        else SetupDragItem(item, inv, mod == InventoryGrid.Modifier.Split ? System.Math.Max(1, item.m_stack / 2) : item.m_stack);
    }

    void Place(Inventory to, ItemDrop.ItemData item, Vector2i pos)
    {
        var from = m_dragInventory; var drag = m_dragItem; int n = System.Math.Min(m_dragAmount, drag?.m_stack ?? 0);
        if (from == null || drag == null || n <= 0 || !from.ContainsItem(drag) || item == drag) return;
        if (pos.x < 0 || pos.y < 0 || pos.x >= to.GetWidth() || pos.y >= to.GetHeight()) return;
        if (from != to) drag.m_equipped = false;
        if (item == null && n < drag.m_stack)
        {
            var part = drag.Clone(); part.m_stack = n; part.m_gridPos = pos; part.m_equipped = false;
            drag.m_stack -= n; to.GetAllItems().Add(part);
        }
        else if (item != null && Inventory.Same(item, drag) && item.m_stack < Inventory.Max(item))
        {
            int k = System.Math.Min(n, Inventory.Max(item) - item.m_stack);
            item.m_stack += k; drag.m_stack -= k;
            if (drag.m_stack <= 0) from.GetAllItems().Remove(drag);
        }
        else if (n == drag.m_stack)
        {
            // The whole stack moves to pos; whatever sat there takes the dragged stack's old cell.
            var old = drag.m_gridPos;
            from.GetAllItems().Remove(drag); drag.m_gridPos = pos; to.GetAllItems().Add(drag);
            if (item != null) { to.GetAllItems().Remove(item); item.m_gridPos = old; from.GetAllItems().Add(item); }
        }
        else return;
        from.Changed(false, false); if (to != from) to.Changed(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && grid && Player.m_localPlayer) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>Drops the dragged amount on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragGo && m_dragItem != null && Player.m_localPlayer) Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll() { if (m_currentContainer && Player.m_localPlayer) { SetupDragItem(null, null, 1); m_currentContainer.TakeAll(Player.m_localPlayer); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll() { if (m_currentContainer && Player.m_localPlayer) { SetupDragItem(null, null, 1); m_currentContainer.StackAll(); } }
}
