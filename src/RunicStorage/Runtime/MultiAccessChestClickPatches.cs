/*
 * Turns inventory-GUI clicks on a chest shown through the runic view into storage operations, so
 * the native GUI does not move the items itself. Each prefix first checks that no earlier prefix
 * has skipped the original and that the open container is the runic view. If either check fails,
 * it returns true and the game's handler runs. When a prefix handles the click, it returns false.
 * For drags, it also clears the GUI's drag state so no item stays attached to the cursor.
 */
using System;
using HarmonyLib;
using RunicAutomation;
using RunicAutomation.Operations;
using UnityEngine;

namespace RunicStorage.Runtime;

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class MultiAccessClickPatch
{
    [HarmonyPriority(-100)]
    [HarmonyBefore("lannenex.RunicInteraction")]
    private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
        InventoryGrid.Modifier mod, Container ___m_currentContainer,
        GameObject ___m_dragGo, Inventory ___m_dragInventory,
        ItemDrop.ItemData ___m_dragItem, int ___m_dragAmount, bool __runOriginal)
    {
        // The native handler runs if another prefix already cancelled it or if the open container
        // is not the runic view.
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(___m_currentContainer)) return true;
        var chestInventory = ___m_currentContainer.GetInventory();

        // A drag concerns the chest when the dragged item came from the chest or when the click
        // lands on the chest's own grid.
        if (___m_dragGo != null &&
            (ReferenceEquals(___m_dragInventory, chestInventory) || ReferenceEquals(grid.GetInventory(), chestInventory)))
        {
            // A drag from the chest back onto the chest becomes a MoveSlot request. It carries the
            // source slot, the amount, the target cell and both item identities; the target
            // identity is empty when the cell is empty.
            if (ReferenceEquals(___m_dragInventory, chestInventory) &&
                ReferenceEquals(grid.GetInventory(), chestInventory))
            {
                if (___m_dragItem != null)
                {
                    StorageOperationClient.Submit(new StorageAuthorityRequest
                    {
                        Action = AuthorityStorageAction.MoveSlot,
                        Chest = ContainerAuthority.View(___m_currentContainer).GetZDO().m_uid,
                        Slot = ___m_dragItem.m_gridPos,
                        Identity = NativeInventoryCodec.ItemIdentity(___m_dragItem),
                        Amount = ___m_dragAmount,
                        Target = pos,
                        TargetIdentity = item == null ? "" : NativeInventoryCodec.ItemIdentity(item)
                    });
                }
            }
            else
                MultiAccessChestClicks.Move(___m_currentContainer, ___m_dragInventory, ___m_dragItem,
                    ___m_dragAmount, null, pos);
            // The drag is cleared on every branch, even when nothing was submitted because the
            // dragged item was null.
            MultiAccessChestView.ClearDrag();
            return false;
        }
        // Clicks on empty cells without a drag are left to the game.
        if (item == null) return true;
        // A Move-modifier click sends the whole stack from whichever grid was clicked, whether the
        // player's or the chest's.
        if (mod == InventoryGrid.Modifier.Move)
        {
            MultiAccessChestClicks.Move(___m_currentContainer, grid.GetInventory(), item, item.m_stack);
            return false;
        }
        // The Drop modifier is only taken over for items in the chest grid; drops from the
        // player's grid stay native.
        if (mod == InventoryGrid.Modifier.Drop && ReferenceEquals(grid.GetInventory(), chestInventory))
        {
            MultiAccessChestClicks.Drop(___m_currentContainer, item, item.m_stack);
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class MultiAccessUseItemPatch
{
    [HarmonyPriority(-100)]
    private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item,
        Container ___m_currentContainer, bool __runOriginal)
    {
        // Right-clicks are only taken over on the chest's own grid of a runic view.
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(___m_currentContainer) ||
            !ReferenceEquals(grid.GetInventory(), ___m_currentContainer.GetInventory())) return true;
        // One unit is moved out, and the callback uses the delivered item from the local player's
        // inventory once it arrives.
        MultiAccessChestClicks.Move(___m_currentContainer, grid.GetInventory(), item, 1,
            delivered => Player.m_localPlayer?.UseItem(Player.m_localPlayer.GetInventory(), delivered, true), null);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
internal static class MultiAccessDropOutsidePatch
{
    private static bool Prefix(Container ___m_currentContainer, GameObject ___m_dragGo,
        Inventory ___m_dragInventory, ItemDrop.ItemData ___m_dragItem, int ___m_dragAmount, bool __runOriginal)
    {
        // Only drags that started in the runic chest's inventory are intercepted.
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(___m_currentContainer) ||
            ___m_dragGo == null || !ReferenceEquals(___m_dragInventory, ___m_currentContainer.GetInventory()))
            return true;
        // The full dragged amount is dropped through the storage path rather than the native drop.
        MultiAccessChestClicks.Drop(___m_currentContainer, ___m_dragItem, ___m_dragAmount);
        MultiAccessChestView.ClearDrag();
        return false;
    }
}
