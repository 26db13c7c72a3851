using System;
using System.Linq;
using RunicAutomation.Operations;

namespace RunicStorage.Runtime;

/// <summary>
/// Drawers are containers that hold one kind of item. This world has none, but the routing code
/// already asks about them.
/// </summary>
internal static class ManagedDrawerInventory
{
    internal static bool IsDrawer(InventoryDescriptor descriptor) =>
        descriptor?.Prefab != null && descriptor.Prefab.IndexOf("drawer", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// True when the chest's prefab is named in the comma-separated setting.
    /// </summary>
    internal static bool Listed(ZDO candidate, string prefabIds) =>
        NetworkInventoryAccess.Descriptor(candidate)?.Prefab is { } prefab &&
        (prefabIds ?? "").Split(',').Any(id => string.Equals(id.Trim(), prefab, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The prefab name of the one kind of item the inventory holds, "" when empty or mixed. Never
    /// null, so an item without a drop prefab never counts as assigned.
    /// </summary>
    internal static string Assignment(Inventory inventory)
    {
        var names = inventory.GetAllItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "").Distinct().ToArray();
        return names.Length == 1 ? names[0] : "";
    }
}
