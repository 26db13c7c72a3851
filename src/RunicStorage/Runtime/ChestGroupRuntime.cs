using System;
using System.Collections.Generic;
using System.Linq;
using RunicStorage.Engine;
using UnityEngine;

namespace RunicStorage.Runtime;

/// <summary>
/// The chests SmartSort may consider, their column protection state, and the facts items are routed
/// by.
/// </summary>
internal static class ChestGroupRuntime
{
    private static Container[] _containers = Array.Empty<Container>();

    /// <summary>
    /// The chests found by the last Refresh; one destroyed since reads as false and fails
    /// Accessible.
    /// </summary>
    internal static IEnumerable<Container> Containers => _containers;

    /// <summary>
    /// Rescans the loaded chests before a preview. Its result would be a protection error; no
    /// protection state is recorded here (see Ownership), so there is none to report.
    /// </summary>
    internal static string Refresh()
    {
        _containers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
        return null;
    }

    /// <summary>
    /// Decodes a durable column protection state: Base64 of one StorageProtectionState byte per
    /// column.
    /// </summary>
    internal static readonly Func<string, StorageProtectionState[]> DurableProtectionCodec =
        text => Convert.FromBase64String(text).Select(b => (StorageProtectionState)b).ToArray();

    /// <summary>
    /// Where a chest's column protection state lives. Nothing in this mod records one, so every
    /// chest has none.
    /// </summary>
    internal static readonly OwnershipTable Ownership = new OwnershipTable();

    internal sealed class OwnershipTable
    {
        /// <summary>
        /// Null: no column protection for this chest.
        /// </summary>
        internal string StateFor(ZDOID chest) => null;
    }

    /// <summary>
    /// The chest's ZDO id, or ZDOID.None without one.
    /// </summary>
    internal static ZDOID PersistentIdentity(Container chest) => ValheimContainerIdentity.NetworkView(chest)?.GetZDO()?.m_uid ?? ZDOID.None;

    /// <summary>
    /// Built from the item alone, so it works on the server with no local player.
    /// </summary>
    internal static InventoryItemFacts Facts(ItemDrop.ItemData item) =>
        new InventoryItemFacts { ResourceId = ValheimContainerIdentity.ResourceId(item), Type = item.m_shared.m_itemType };
}
