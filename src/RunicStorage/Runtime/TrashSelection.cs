using System;
using System.Collections.Generic;
using RunicAutomation.Operations;

namespace RunicStorage.Runtime;

/// <summary>
/// The stacks picked for the inventory trash. Each entry keeps a copy of its stack as selected,
/// so a stack that moved or changed since is never deleted by mistake.
/// </summary>
internal sealed class TrashSelection
{
    internal sealed class Entry
    {
        internal ItemDrop.ItemData Item, Before;
        /// <summary>
        /// True while the same item object still sits at its selected cell with the same count and
        /// data.
        /// </summary>
        internal bool Matches(Inventory inventory) =>
            inventory != null && ReferenceEquals(inventory.GetItemAt(Before.m_gridPos.x, Before.m_gridPos.y), Item) &&
            NativeInventoryCodec.ItemIdentity(Item) == NativeInventoryCodec.ItemIdentity(Before);
    }

    internal readonly List<Entry> Entries = new();

    /// <summary>
    /// The hotbar (row 0), rows from the RunicInventory extra row on (when set), locked, equipped
    /// and quest items are protected; only real stacks inside the grid may go.
    /// </summary>
    internal static bool CellAllowed(int row, int inventoryHeight, bool locked, bool equipped, bool questItem, int stack, int extraRowStart) =>
        row > 0 && row < inventoryHeight && (extraRowStart < 0 || row < extraRowStart) && !locked && !equipped && !questItem && stack > 0;

    /// <summary>
    /// Unselects a selected item, else selects it when eligible; a null item does nothing.
    /// </summary>
    internal void Toggle(Inventory inventory, ItemDrop.ItemData item, Func<ItemDrop.ItemData, bool> eligible)
    {
        if (item == null || Entries.RemoveAll(e => e.Item == item) > 0 || !inventory.ContainsItem(item) || !eligible(item)) return;
        Entries.Add(new Entry { Item = item, Before = item.Clone() });
    }

    internal void Prune(Inventory inventory, Func<ItemDrop.ItemData, bool> eligible) =>
        Entries.RemoveAll(e => !e.Matches(inventory) || !eligible(e.Item));
}
