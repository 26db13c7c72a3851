using System;
using System.Linq;
using RunicAutomation.Operations;

namespace RunicStorage.Runtime;

internal static class ValheimContainerService
{
    /// <summary>
    /// One line per stack (cell, count and metadata), sorted, so inventories holding the same
    /// stacks in the same cells compare equal whatever their list order, name or size.
    /// </summary>
    internal static string Fingerprint(Inventory inventory) => string.Join("\n", inventory.GetAllItems()
        .Select(i => i.m_gridPos.x + "," + i.m_gridPos.y + ":" + NativeInventoryCodec.ItemIdentity(i)).OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>
    /// Same item, quality, variant and metadata; the caller limits the amount to the room left.
    /// </summary>
    internal static bool CanMergeExact(ItemDrop.ItemData candidate, ItemDrop.ItemData existing) =>
        NativeInventoryCodec.StackIdentity(candidate) == NativeInventoryCodec.StackIdentity(existing);

    /// <summary>
    /// The game's own payload, the same bytes a chest stores under ZDOVars.s_items.
    /// </summary>
    internal static ZPackage SaveInventory(Inventory inventory)
    {
        ZPackage package = new ZPackage();
        inventory.Save(package);
        return package;
    }

    /// <summary>
    /// The chest's own privacy check, plus its ward when it checks one; the flags go to the ward
    /// check.
    /// </summary>
    internal static bool CanDiscover(Container chest, long playerId, bool flash, bool wardCheck) =>
        chest.CheckAccess(playerId) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, flash, wardCheck));

    /// <summary>
    /// Puts before back into live, but only when live provably holds either the expected state or
    /// the original one and the player still owns it under the lease; otherwise, or when the result
    /// differs from before, it throws so the caller blocks the inventory.
    /// </summary>
    internal static void RestoreKnown(Inventory live, StorageInventorySnapshot before, string expectedFingerprint,
        Func<bool> stillAuthorized, Player player, StorageMutationLease lease)
    {
        string current = Fingerprint(live);
        if (!stillAuthorized() || lease == null || !lease.Covers(player, live) || (current != expectedFingerprint && current != before.Fingerprint))
            throw new InvalidOperationException("Recovery cannot prove the inventory's state.");
        Action changed = live.m_onChanged;
        live.m_onChanged = null;
        try { before.Restore(live); }
        finally { live.m_onChanged = changed; }
        live.Changed(false, false);
        before.Verify(live);
        if (!stillAuthorized()) throw new InvalidOperationException("Inventory authority changed during recovery.");
    }
}
