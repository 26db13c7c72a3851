/*
 * Moves items between a chest and the local player's inventory by building
 * StorageAuthorityRequests and handing them to StorageOperationClient.Submit. Move chooses
 * Withdraw, ExchangeWithdraw or Deposit from the source inventory and the target slot's occupant.
 * Drop withdraws first, then drops the arrived stacks from its completion callback.
 * ProcessDelivery puts a targeted withdrawal's delivered item into the requested slot.
 */
using System;
using System.Linq;
using HarmonyLib;
using RunicAutomation;
using RunicAutomation.Operations;
using RunicStorage.Engine;
using UnityEngine;

namespace RunicStorage.Runtime;

internal static class MultiAccessChestClicks
{
    /// <summary>
    /// Returns true on every path and acts only for targeted withdrawals delivering exactly one
    /// item. An empty target receives a clone and the delivery is emptied. A matching stack is
    /// topped up, e.g. target 45 of max 50 with 10 delivered moves 5 and leaves 5 in the delivery.
    /// A different occupant leaves both untouched.
    /// </summary>
    internal static bool ProcessDelivery(Player player, byte[] payload, Inventory delivery)
    {
        var request = StorageAuthorityRequest.Decode(payload);
        if ((request.Action != AuthorityStorageAction.Withdraw &&
             request.Action != AuthorityStorageAction.ExchangeWithdraw) ||
            request.Target.x < 0 || request.Target.y < 0 || delivery.NrOfItems() != 1)
            return true;
        Inventory inventory = player.GetInventory();
        // A target outside the grid is ignored.
        if (request.Target.x >= inventory.GetWidth() || request.Target.y >= inventory.GetHeight()) return true;
        ItemDrop.ItemData target = inventory.GetItemAt(request.Target.x, request.Target.y);
        ItemDrop.ItemData item = delivery.GetAllItems()[0];
        if (target == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_gridPos = request.Target;
            inventory.GetAllItems().Add(placed);
            delivery.GetAllItems().Clear();
        }
        else if (NativeInventoryCodec.StackIdentity(target) == NativeInventoryCodec.StackIdentity(item))
        {
            int amount = Math.Min(item.m_stack, Math.Max(0, target.m_shared.m_maxStackSize - target.m_stack));
            target.m_stack += amount; item.m_stack -= amount;
            if (item.m_stack == 0) delivery.GetAllItems().Clear();
        }
        NativeInventoryCodec.Validate(inventory); return true;
    }

    /// <summary>
    /// Returns false when refused before submission; otherwise it returns Submit's result.
    /// </summary>
    internal static bool Move(Container chest, Inventory source, ItemDrop.ItemData item, int amount, Action<ItemDrop.ItemData> afterWithdrawal = null, Vector2i? target = null)
    {
        Player player = Player.m_localPlayer;
        // Amount must lie in 1..stack, and quest items are never moved.
        if (player == null || item == null || amount < 1 || amount > item.m_stack || item.m_shared.m_questItem) return false;
        if (CharacterOperationEscrow.Busy)
        {
            player.Message(MessageHud.MessageType.Center, CharacterOperationEscrow.Status); return false;
        }
        // The chest is named by the ZDO id of its authority view.
        var authority = new StorageAuthorityRequest { Chest = ContainerAuthority.View(chest).GetZDO().m_uid };
        // A source equal to the chest inventory means a withdrawal.
        if (source == chest.GetInventory())
        {
            authority.Action = AuthorityStorageAction.Withdraw;
            authority.Slot = item.m_gridPos;
            authority.Identity = NativeInventoryCodec.ItemIdentity(item);
            authority.Amount = amount;
            var exchange = Array.Empty<Tuple<ItemDrop.ItemData, int>>();
            if (target != null)
            {
                authority.Target = target.Value;
                ItemDrop.ItemData occupying = player.GetInventory().GetItemAt(target.Value.x, target.Value.y);
                // Same stack identity: amount is capped to the room left, e.g. occupant 18 of max
                // 20 and amount 5 gives 2; a full occupant gives 0 and the move is refused.
                if (occupying != null && NativeInventoryCodec.StackIdentity(occupying) ==
                    NativeInventoryCodec.StackIdentity(item))
                {
                    authority.Amount = Math.Min(amount, Math.Max(0,
                        occupying.m_shared.m_maxStackSize - occupying.m_stack));
                    if (authority.Amount == 0) return false;
                }
                else if (occupying != null)
                {
                    // A partial pickup cannot exchange places.
                    if (amount != item.m_stack || occupying.m_equipped || occupying.m_shared.m_questItem ||
                        !StorageItemProtection.TryCapture(new[] { occupying }, out var protection, out _) ||
                        protection.StateAt(0) == StorageProtectionState.Locked)
                        return false;
                    // Swapping needs a whole-stack pickup and an unequipped, non-quest, unlocked
                    // occupant whose protection could be captured. The occupant's full stack goes
                    // in the exchange list.
                    authority.Action = AuthorityStorageAction.ExchangeWithdraw;
                    exchange = new[] { Tuple.Create(occupying, occupying.m_stack) };
                }
            }
            return StorageOperationClient.Submit(authority, exchange,
                (accepted, _) =>
                {
                    // Runs only on acceptance; it passes the first player stack whose identity
                    // matches, which may be an older stack of the same kind.
                    if (!accepted || afterWithdrawal == null || Player.m_localPlayer == null) return;
                    var identity = NativeInventoryCodec.StackIdentity(item);
                    ItemDrop.ItemData placed = Player.m_localPlayer.GetInventory()
                        .GetAllItems().FirstOrDefault(x => NativeInventoryCodec.StackIdentity(x) == identity);
                    if (placed != null) afterWithdrawal(placed);
                });
        }
        // Deposit path: the item must still be in the player's inventory and not locked; any other
        // source is refused.
        if (source != player.GetInventory() || !source.ContainsItem(item) ||
            !StorageItemProtection.TryCapture(new[] { item }, out var inventoryProtection, out _) ||
            inventoryProtection.StateAt(0) == StorageProtectionState.Locked)
            return false;
        // Pending equip actions are cancelled and the item unequipped before it is submitted.
        player.RemoveEquipAction(item);
        player.UnequipItem(item, false);
        authority.Action = AuthorityStorageAction.Deposit;
        if (target != null)
        {
            authority.Target = target.Value;
            ItemDrop.ItemData occupying = chest.GetInventory().GetItemAt(target.Value.x, target.Value.y);
            // TargetIdentity is empty when the chest slot is empty.
            authority.TargetIdentity = occupying == null ? "" : NativeInventoryCodec.ItemIdentity(occupying);
            // For targeted deposits Amount is 1 for a whole stack and 0 otherwise; the real count
            // travels in the deposit tuple.
            authority.Amount = amount == item.m_stack ? 1 : 0;
        }
        return StorageOperationClient.Submit(authority, new[] { Tuple.Create(item, amount) }, null);
    }

    internal static void Drop(Container chest, ItemDrop.ItemData item, int amount)
    {
        // The identity is taken before Move so the callback can find the arrived stacks.
        string identity = NativeInventoryCodec.StackIdentity(item);
        Move(chest, chest.GetInventory(), item, amount, _ =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int remaining = amount;
            // Drops from matching stacks in order until amount is met or a drop fails, e.g. amount
            // 30 over stacks 20 and 15 drops 20, then 10.
            foreach (ItemDrop.ItemData moved in player.GetInventory().GetAllItems()
                .Where(x => NativeInventoryCodec.StackIdentity(x) == identity).ToArray())
            {
                int slice = Math.Min(remaining, moved.m_stack);
                if (!player.DropItem(player.GetInventory(), moved, slice)) break;
                remaining -= slice;
                if (remaining == 0) break;
            }
        });
    }
}
