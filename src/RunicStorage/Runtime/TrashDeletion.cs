/*
 * Deletes chosen items from an inventory as a checked transaction. It first requires the local
 * owning player, a lease covering the inventory, no block on the inventory, and a selection of
 * distinct, still-matching, eligible items. It then rehearses the removal on a shadow inventory to
 * get the expected fingerprint. The real removal runs with change callbacks suppressed, fires one
 * change notification and compares the result with that fingerprint. On any failure it restores
 * the snapshot; if restoring also fails, the inventory is blocked and an indeterminate error is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicStorage;
using HarmonyLib;

namespace RunicStorage.Runtime
{
    internal static class TrashDeletion
    {
        internal static void Apply(Player player, Inventory inventory, IReadOnlyList<TrashSelection.Entry> selected,
            Func<ItemDrop.ItemData, bool> eligible, StorageMutationLease lease)
        {
            if (player == null || !player.IsOwner() || player != Player.m_localPlayer || lease == null || !lease.Covers(player, inventory) ||
                RunicAutomation.MutationGate.IsBlocked(inventory))
            {
                throw new InvalidOperationException("Inventory authority changed. Nothing deleted.");
            }
            // Duplicate items are rejected, because each entry removes exactly one item and the
            // rehearsed plan would no longer match the live removal.
            if (selected.Count == 0 || selected.Select(e => e.Item).Distinct().Count() != selected.Count ||
                selected.Any(e => !e.Matches(inventory) || !eligible(e.Item)))
            {
                throw new InvalidOperationException("Selected items moved, changed, or became protected. Nothing deleted.");
            }
            StorageInventorySnapshot before = new StorageInventorySnapshot(inventory);
            Inventory shadow = before.CreateShadow();
            foreach (TrashSelection.Entry entry in selected)
            {
                // Entries are looked up in the shadow by their recorded grid position; an empty
                // slot or a failed removal means the plan no longer holds.
                ItemDrop.ItemData item = shadow.GetItemAt(entry.Before.m_gridPos.x, entry.Before.m_gridPos.y);
                if (item == null || !shadow.GetAllItems().Remove(item))
                {
                    throw new InvalidOperationException("Deletion plan changed.");
                }
            }
            string plannedHash = ValheimContainerService.Fingerprint(shadow);
            System.Reflection.MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed",
                new System.Type[] { typeof(bool), typeof(bool) });
            if (changed == null)
            {
                throw new MissingMethodException("Inventory.Changed");
            }
            RunicAutomation.MutationLease mutation = RunicAutomation.MutationGate.Current;
            mutation?.Track(inventory);
            Action originalChanged = inventory.m_onChanged;
            try
            {
                // Clearing the callback stops each single removal from raising its own change
                // event. Exactly one notification is raised through Changed after all removals.
                inventory.m_onChanged = null;
                foreach (TrashSelection.Entry entry in selected)
                {
                    inventory.GetAllItems().Remove(entry.Item);
                }
                inventory.m_onChanged = originalChanged;
                changed.Invoke(inventory, new object[] { false, false });
                // Ownership is checked again, and the fingerprint must equal the rehearsed one, so
                // any other change made during removal counts as a failure.
                if (!player.IsOwner() || ValheimContainerService.Fingerprint(inventory) != plannedHash)
                {
                    throw new InvalidOperationException("Inventory changed during deletion.");
                }
                mutation?.Complete(RunicAutomation.MutationOutcome.Committed);
            }
            catch (Exception deleteFailure)
            {
                inventory.m_onChanged = originalChanged;
                try
                {
                    ValheimContainerService.RestoreKnown(inventory, before, plannedHash,
                        delegate { return player == Player.m_localPlayer && player.IsOwner(); }, player, lease);
                    mutation?.Complete(RunicAutomation.MutationOutcome.RolledBack);
                }
                catch (Exception restoreFailure)
                {
                    RunicAutomation.MutationGate.Block(inventory);
                    mutation?.Complete(RunicAutomation.MutationOutcome.Indeterminate);
                    throw new RunicAutomation.MutationIndeterminateException(
                        "Trash deletion recovery needs inspection",
                        new AggregateException(deleteFailure, restoreFailure));
                }
                // After a successful restore, the original failure is rethrown to the caller.
                throw;
            }
            finally
            {
                // The original callback is put back on every path, including a throw from inside
                // the catch.
                inventory.m_onChanged = originalChanged;
            }
        }
    }
}
