/*
 * Lets the local player mark stacks in their own inventory grid with Shift+Alt+right-click, draws
 * red overlays on the marked slots, and deletes them after confirming in a dialog opened from a
 * trashcan button. Tick rebuilds state whenever the player, GUI or inventory object changes, and
 * every 0.1 s it recaptures lock protection, prunes the selection to still-eligible items and
 * syncs the overlays. The selection, the overlay map and the locked set are shared by every path.
 * CaptureProtection has to run before Eligible, which reads _locked and _protectionKnown. Confirm
 * deletes a snapshot taken when the dialog opened, holding a mutation lease while
 * TrashDeletion.Apply runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using RunicStorage.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RunicStorage.Runtime;

internal sealed class InventoryTrash
{
    /// <summary>
    /// The most recently constructed instance; the right-click prefix and ModalOpen reach the trash
    /// through it.
    /// </summary>
    internal static InventoryTrash Active;
    private readonly ConfigEntry<bool> _enabled;
    /// <summary>
    /// Reflected InventoryGrid members may be null if lookup fails. In that case OnRightDown claims
    /// the click without selecting anything, and RefreshOutlines draws no overlay.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Position = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos", new[] { typeof(GameObject) });
    private static readonly System.Reflection.MethodInfo Element = AccessTools.Method(typeof(InventoryGrid), "GetElement", new[] { typeof(int), typeof(int), typeof(int) });
    /// <summary>
    /// A non-null m_dragItem means an item is being dragged, and selection and the dialog are
    /// refused while it is.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Drag = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private readonly TrashSelection _selection = new();
    /// <summary>
    /// One overlay GameObject for each selected item, keyed by the item reference.
    /// </summary>
    private readonly Dictionary<ItemDrop.ItemData, GameObject> _outlines = new();
    private readonly HashSet<ItemDrop.ItemData> _locked = new();
    /// <summary>
    /// False when the last protection capture failed; Eligible then rejects every item.
    /// </summary>
    private bool _protectionKnown;
    private Player _player; private Inventory _inventory; private InventoryGui _gui;
    private RectTransform _button; private GameObject _dialog; private TMP_Text _count;
    /// <summary>
    /// _confirmation is the entry snapshot Confirm deletes, not the live selection; _nextRefresh is
    /// the unscaled time of the next periodic refresh.
    /// </summary>
    private TrashSelection.Entry[] _confirmation; private float _nextRefresh;
    internal static bool ModalOpen => Active?._dialog != null;
    internal InventoryTrash(ConfigFile config)
    {
        Active = this; TrashInventoryLockGuard.ResetDiscovery();
        _enabled = config.Bind("Inventory Trash", "Enabled", true, "Shift+Alt+right-click selects eligible player stacks; click the trashcan to confirm permanent deletion.");
    }
    internal void Tick()
    {
        TrashInventoryLockGuard.EnsureInstalled();
        Player player = Player.m_localPlayer; InventoryGui gui = InventoryGui.instance;
        // If any condition fails, everything is torn down, including the button, so hiding the
        // inventory or dying discards the selection.
        if (!_enabled.Value || !PluginConfig.Enabled.Value || !player || player.IsDead() || !player.IsOwner() || !gui || !InventoryGui.IsVisible()) { Clear(); return; }
        // Entries reference items of the old inventory, so switching player, GUI or inventory
        // clears them before adopting the new objects.
        if (_player != player || _gui != gui || _inventory != player.GetInventory()) { Clear(); _player = player; _gui = gui; _inventory = player.GetInventory(); }
        if (!_button) CreateButton(); PlaceButton();
        // Unscaled time keeps the 0.1 s refresh running even when timeScale is zero.
        if (Time.unscaledTime >= _nextRefresh) { _nextRefresh = Time.unscaledTime + .1f; CaptureProtection(); _selection.Prune(_inventory, Eligible); RefreshOutlines(); }
        // The badge shows the number of selected stacks and is blank at zero.
        if (_count) _count.text = _selection.Entries.Count == 0 ? "" : _selection.Entries.Count.ToString();
        if (_dialog && ZInput.GetKeyDown(KeyCode.Escape, false)) CloseDialog();
    }
    private void CaptureProtection()
    {
        // _locked is cleared first so a failed capture leaves no stale locks. Protection states
        // are indexed in the same order as GetAllItems.
        _locked.Clear(); var items = _inventory.GetAllItems();
        _protectionKnown = StorageItemProtection.TryCapture(items, out var protection, out _);
        if (!_protectionKnown) return;
        for (int i = 0; i < items.Count; i++) if (protection.StateAt(i) == StorageProtectionState.Locked) _locked.Add(items[i]);
    }
    private bool Eligible(ItemDrop.ItemData item)
    {
        if (!_protectionKnown || item == null || item.m_shared == null) return false;
        int extraStart = -1;
        // The extra-row start comes from player custom data and stays -1 when the key is missing
        // or is not an integer.
        if (_player.m_customData.TryGetValue("runic.inventory.extra-row.v1", out string value) && int.TryParse(value, out int x)) extraStart = x;
        return TrashSelection.CellAllowed(item.m_gridPos.y, _inventory.GetHeight(), _locked.Contains(item),
            item.m_equipped || _player.IsItemEquiped(item), item.m_shared.m_questItem, item.m_stack, extraStart);
    }
    /// <summary>
    /// Only the player's own grid is claimed, and only while Alt and Shift are both held (either
    /// side).
    /// </summary>
    internal bool OwnsTrashChord(InventoryGrid grid) => _enabled.Value && PluginConfig.Enabled.Value && InventoryGui.instance &&
        grid == InventoryGui.instance.m_playerGrid && (ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false)) &&
        (ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false));
    /// <summary>
    /// Returns true whenever the chord is held on the player grid, even when the click is refused,
    /// so the game's right-click never runs then.
    /// </summary>
    internal bool OnRightDown(InventoryGrid grid, UIInputHandler clicked)
    {
        if (!OwnsTrashChord(grid)) return false;
        // Tick runs first to sync player, inventory and button; if it clears (inventory hidden),
        // _inventory is null and the click is swallowed.
        Tick(); if (_dialog || _inventory == null || Position == null || Drag == null || Drag.GetValue(_gui) != null) return true;
        // Recaptures protection here so Toggle sees current locks, not locks up to 0.1 s old.
        CaptureProtection();
        // GetButtonPos converts the clicked slot object to grid coordinates; the slot may be
        // empty.
        var p = (Vector2i)Position.Invoke(grid, new object[] { clicked.gameObject });
        _selection.Toggle(_inventory, _inventory.GetItemAt(p.x, p.y), Eligible);
        RefreshOutlines();
        return true;
    }
    private void RefreshOutlines()
    {
        // Drops overlays whose item left the selection or whose GameObject was already destroyed;
        // ToArray lets entries be removed while iterating.
        foreach (var item in _outlines.Keys.ToArray())
            if (!_selection.Entries.Any(e => e.Item == item) || !_outlines[item]) { if (_outlines[item]) UnityEngine.Object.Destroy(_outlines[item]); _outlines.Remove(item); }
        foreach (var entry in _selection.Entries)
        {
            if (_outlines.ContainsKey(entry.Item)) continue;
            // GetElement takes the inventory width to locate the slot. Items without an element
            // are not added to the map, so the next refresh retries them.
            var element = Element?.Invoke(_gui.m_playerGrid, new object[] { entry.Item.m_gridPos.x, entry.Item.m_gridPos.y, _inventory.GetWidth() }) as Component;
            if (!element) continue;
            var rect = Rect("SmartSortTrashSelection", element.transform, Vector2.zero, Vector2.zero);
            // Stretches the overlay over the slot, inset 2 px on every side.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = new Vector2(2, 2); rect.offsetMax = new Vector2(-2, -2);
            var fill = rect.gameObject.AddComponent<Image>(); fill.color = new Color(1, 0, 0, .22f); fill.raycastTarget = false;
            // Four 3 px bars anchored to the bottom, top, left and right edges; a zero sizeDelta
            // component spans the full edge length.
            Border(rect, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 3)); Border(rect, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 3));
            Border(rect, new Vector2(0, 0), new Vector2(0, 1), new Vector2(3, 0)); Border(rect, new Vector2(1, 0), new Vector2(1, 1), new Vector2(3, 0));
            _outlines[entry.Item] = rect.gameObject;
        }
    }
    private static void Border(RectTransform parent, Vector2 min, Vector2 max, Vector2 size)
    {
        var rect = Rect("Red outline", parent, Vector2.zero, size); rect.anchorMin = min; rect.anchorMax = max;
        var image = rect.gameObject.AddComponent<Image>(); image.color = Color.red; image.raycastTarget = false;
    }
    private void CreateButton()
    {
        // A 34×34 button on the player panel; the rectangles below draw a can body, lid, handle
        // and three dark stripes at x = -4, 0, 4.
        _button = Rect("SmartSortTrashTab", _gui.m_player, Vector2.zero, new Vector2(34, 34));
        Button(_button, "", () => OpenDialog()); Icon(_button, new Vector2(0, -3), new Vector2(15, 17), new Color(1, .85f, .6f));
        Icon(_button, new Vector2(0, 8), new Vector2(21, 3), new Color(1, .85f, .6f)); Icon(_button, new Vector2(0, 12), new Vector2(8, 3), new Color(1, .85f, .6f));
        for (int x = -4; x <= 4; x += 4) Icon(_button, new Vector2(x, -3), new Vector2(1, 11), new Color(.15f, .1f, .06f));
        // The count is offset toward the button's lower-right corner.
        _count = Text(_button, "", new Vector2(14, -13), new Vector2(30, 18), 12);
        var hint = _button.gameObject.AddComponent<ChestControlHint>(); hint.Font = StorageText.Resolve(null);
        hint.Help = "Trash selected items\nShift+Alt+right-click: select/unselect\nHotbar, RunicInventory armor/quick-slot row, locked, equipped and quest items are protected.";
    }
    private void PlaceButton()
    {
        // Hidden when either display is missing; otherwise centered at the midpoint of the weight
        // and armor centers and moved to the top of the draw order.
        if (!_gui.m_weight || !_gui.m_armor) { _button.gameObject.SetActive(false); return; }
        Vector3 a = _gui.m_weight.rectTransform.TransformPoint(_gui.m_weight.rectTransform.rect.center);
        Vector3 b = _gui.m_armor.rectTransform.TransformPoint(_gui.m_armor.rectTransform.rect.center);
        _button.position = (a + b) * .5f; _button.gameObject.SetActive(true); _button.SetAsLastSibling();
    }
    private void OpenDialog()
    {
        if (_dialog || Drag == null || Drag.GetValue(_gui) != null) return;
        // Revalidates before showing, so the totals count only stacks that are still eligible.
        CaptureProtection(); _selection.Prune(_inventory, Eligible); RefreshOutlines();
        if (_selection.Entries.Count == 0) { Tell("Shift+Alt+right-click items to select them for deletion."); return; }
        _confirmation = _selection.Entries.ToArray();
        // A full-screen root under the player panel's parent; its raycast-catching shade blocks
        // clicks to the inventory behind the dialog.
        var root = Rect("SmartSortTrashConfirm", _gui.m_player.parent, Vector2.zero, Vector2.zero);
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.offsetMin = root.offsetMax = Vector2.zero; _dialog = root.gameObject;
        var shade = root.gameObject.AddComponent<Image>(); shade.color = new Color(0, 0, 0, .65f); shade.raycastTarget = true;
        var panel = Rect("Panel", root, Vector2.zero, new Vector2(490, 210));
        panel.gameObject.AddComponent<Image>().color = new Color(.12f, .08f, .045f, 1);
        // Sums each entry's Before stack as a long so many large stacks cannot overflow an int.
        Text(panel, $"Permanently delete {_confirmation.Sum(e => (long)e.Before.m_stack)} items?", new Vector2(0, 55), new Vector2(450, 50), 23);
        Text(panel, $"{_confirmation.Length} selected stacks. This cannot be undone.", new Vector2(0, 8), new Vector2(450, 35), 17);
        Button(Rect("Confirm", panel, new Vector2(-150, -65), new Vector2(135, 40)), "Confirm", Confirm);
        Button(Rect("Cancel", panel, new Vector2(0, -65), new Vector2(135, 40)), "Cancel", CloseDialog);
        // Reset closes the dialog and empties the whole selection without deleting anything.
        Button(Rect("Reset", panel, new Vector2(150, -65), new Vector2(135, 40)), "Reset", () => { CloseDialog(); _selection.Entries.Clear(); RefreshOutlines(); });
        root.SetAsLastSibling();
    }
    private void Confirm()
    {
        // Every failure, including the state checks, ends in the catch, which logs, shows the
        // message, closes the dialog and re-prunes the selection.
        try
        {
            // The dialog can stay open while state changes, so player, visibility, inventory
            // identity and dragging are rechecked before deleting.
            if (!_player || _player.IsDead() || !InventoryGui.IsVisible() || _inventory != _player.GetInventory() || Drag.GetValue(_gui) != null) throw new InvalidOperationException("Inventory state changed. Nothing deleted.");
            // The total is taken from the snapshot before deletion, for the message.
            var selection = _confirmation; if (selection == null || selection.Length == 0) return; long total = selection.Sum(e => (long)e.Before.m_stack);
            // Refreshes locks so Eligible, passed into Apply, judges current state.
            CaptureProtection();
            if (!StorageMutationLease.TryBegin(_player, out var lease)) throw new InvalidOperationException("Another inventory action is active. Nothing deleted.");
            // The using block disposes the lease even if Apply throws.
            using (lease) TrashDeletion.Apply(_player, _inventory, selection, Eligible, lease);
            // The selection is cleared only after Apply returns without throwing.
            _selection.Entries.Clear(); CloseDialog(); RefreshOutlines(); Tell($"Deleted {total} items.");
            Plugin.Log.LogInfo($"Inventory trash: player confirmed deletion of {total} items.");
        }
        catch (Exception err) { Plugin.Log.LogError("Inventory trash: " + err); CloseDialog(); Tell(err.Message); CaptureProtection(); _selection.Prune(_inventory, Eligible); RefreshOutlines(); }
    }
    /// <summary>
    /// SetActive(false) hides the dialog at once, because Unity's Destroy takes effect only later
    /// in the frame.
    /// </summary>
    private void CloseDialog() { if (_dialog) { _dialog.SetActive(false); UnityEngine.Object.Destroy(_dialog); } _dialog = null; _confirmation = null; }
    internal void Clear()
    {
        CloseDialog(); _selection.Entries.Clear();
        foreach (var outline in _outlines.Values) if (outline) UnityEngine.Object.Destroy(outline);
        // Nulling the references makes the next Tick recreate the button.
        _outlines.Clear(); if (_button) UnityEngine.Object.Destroy(_button.gameObject); _button = null; _count = null; _inventory = null; _player = null; _gui = null;
    }
    /// <summary>
    /// Anchors and pivot are centered, so position is an offset from the parent's center.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform; rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.anchoredPosition = position; rect.sizeDelta = size; return rect;
    }
    private static TMP_Text Text(Transform parent, string value, Vector2 position, Vector2 size, int fontSize)
    {
        var text = StorageText.Add(Rect("Text", parent, position, size), null);
        // Rich text is off so strings render literally.
        text.text = value; text.fontSize = fontSize; text.richText = false; text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(1, .88f, .65f); text.raycastTarget = false; return text;
    }
    private static Button Button(RectTransform rect, string label, UnityAction action)
    {
        var image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.28f, .18f, .09f, .98f);
        var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(action);
        // A label is added only when non-empty; the trash button passes "" and relies on its drawn
        // icon.
        if (label.Length > 0) Text(rect, label, Vector2.zero, rect.sizeDelta, 19);
        return button;
    }
    private static void Icon(Transform parent, Vector2 position, Vector2 size, Color color)
    {
        var image = Rect("Icon", parent, position, size).gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false;
    }
    /// <summary>
    /// Does nothing when there is no local player.
    /// </summary>
    private static void Tell(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
}
