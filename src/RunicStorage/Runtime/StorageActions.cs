using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RunicAutomation;
using RunicAutomation.Operations;
using RunicStorage.Engine;

namespace RunicStorage.Runtime;

/// <summary>
/// Runs the storage actions that routing allowed. Chest changes go to the storage authority, which
/// checks and applies them; the player's own inventory is changed here under a mutation lease.
/// </summary>
internal sealed class StorageActions
{
    internal void Execute(StorageActionKind kind)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var inventory = player.GetInventory();
        switch (kind)
        {
            case StorageActionKind.QuickStack: QuickStack(player, inventory, false, null); break;
            case StorageActionKind.Restock: Restock(inventory); break;
            case StorageActionKind.SortOpenedContainer:
                if (ContainerAuthority.View(MultiAccessChestView.Opened)?.GetZDO() is { } zdo)
                    Submit(new StorageAuthorityRequest { Action = AuthorityStorageAction.Sort, Chest = zdo.m_uid }, null, "Chest sorted.");
                break;
            case StorageActionKind.StoreAllOpenedContainer: StoreAll(player, inventory, MultiAccessChestView.Opened); break;
            case StorageActionKind.SortCarriedInventory:
                Local(player, () => { ApplySortExact(inventory, ProtectedCells(player, inventory)); return "Inventory sorted."; });
                break;
            case StorageActionKind.Consolidate:
                Local(player, () =>
                {
                    var cells = ProtectedCells(player, inventory);
                    var before = inventory.GetAllItems().Select(i => (Item: i, Stack: i.m_stack)).ToList();
                    Merge(inventory.GetAllItems().Where(i => !cells[Cell(inventory, i)]).OrderBy(i => Cell(inventory, i)).ToList());
                    int merged = before.Count(s => s.Item.m_stack < s.Stack);
                    inventory.GetAllItems().RemoveAll(i => i.m_stack <= 0);
                    return merged == 0 ? "Consolidate: no partial stacks to merge." : $"Consolidate merged {merged} stacks.";
                });
                break;
            case StorageActionKind.Search: StorageSearchPanel.Toggle(); break;
        }
    }

    /// <summary>
    /// The single-stack shortcut: only the clicked stack is offered, with the same protections.
    /// </summary>
    internal void QuickStackSingle(Inventory inventory, ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (player != null && inventory == player.GetInventory()) QuickStack(player, inventory, true, item);
    }

    private static void QuickStack(Player player, Inventory inventory, bool single, ItemDrop.ItemData selected)
    {
        var items = QuickStackSelection.Capture(inventory.GetAllItems(), single, selected);
        var offers = Offers(player, items);
        var reason = items.Count == 0 ? QuickStackNoOpReason.InventoryEmpty
            : offers.Count == 0 ? QuickStackNoOpReason.AllStacksProtected : QuickStackNoOpReason.None;
        if (reason != QuickStackNoOpReason.None) { Say(StorageActionDiagnostics.QuickStackFeedback(reason)); return; }
        Submit(new StorageAuthorityRequest { Action = AuthorityStorageAction.QuickStack }, offers, "Quick Stack stored {0} items in nearby chests.");
    }

    /// <summary>
    /// Asks for what each partial carried stack lacks, summed per resource id (the name Matches
    /// compares on the server).
    /// </summary>
    private static void Restock(Inventory inventory)
    {
        var request = new StorageAuthorityRequest { Action = AuthorityStorageAction.Restock };
        foreach (var item in inventory.GetAllItems().Where(i => i.m_stack < i.m_shared.m_maxStackSize))
        {
            string id = ValheimContainerIdentity.ResourceId(item);
            request.Desired[id] = (request.Desired.TryGetValue(id, out int wanted) ? wanted : 0) + item.m_shared.m_maxStackSize - item.m_stack;
        }
        if (request.Desired.Count == 0) { Say("Restock: no partial stacks to top up."); return; }
        Submit(request, null, "Restock took {0} items from nearby chests.");
    }

    /// <summary>
    /// A chest open through the multi-access view takes a deposit through the authority; a chest
    /// opened natively takes whole stacks locally.
    /// </summary>
    private static void StoreAll(Player player, Inventory inventory, Container chest)
    {
        if (chest == null) return;
        var offers = Offers(player, inventory.GetAllItems());
        if (offers.Count == 0) { Say("Store All: no unprotected stacks to store."); return; }
        if (MultiAccessChestView.IsRunicView(chest))
        {
            Submit(new StorageAuthorityRequest { Action = AuthorityStorageAction.Deposit, Chest = ContainerAuthority.View(chest).GetZDO().m_uid },
                offers, "Stored {0} items in the chest.");
            return;
        }
        Local(player, () =>
        {
            int before = Count(inventory);
            foreach (var offer in offers)
                if (chest.GetInventory().AddItem(offer.Item1.Clone())) inventory.GetAllItems().Remove(offer.Item1);
            return string.Format(CultureInfo.InvariantCulture, "Stored {0} items in the chest.", before - Count(inventory));
        });
    }

    /// <summary>
    /// The same protections as stack all: equipped, quest, reserved, locked and, when protected,
    /// hotbar stacks stay. Unknown lock state offers nothing.
    /// </summary>
    private static List<Tuple<ItemDrop.ItemData, int>> Offers(Player player, List<ItemDrop.ItemData> items)
    {
        var offers = new List<Tuple<ItemDrop.ItemData, int>>();
        if (!StorageItemProtection.TryCapture(items, out var protection, out _)) return offers;
        for (int i = 0; i < items.Count; i++)
            if (!Protected(player, items[i], protection.StateAt(i))) offers.Add(Tuple.Create(items[i], items[i].m_stack));
        return offers;
    }

    private static bool Protected(Player player, ItemDrop.ItemData item, StorageProtectionState state) =>
        item.m_equipped || player.IsItemEquiped(item) || item.m_shared.m_questItem || StoragePlayerProtection.IsReserved(player, item) ||
        (PluginConfig.ProtectHotbar.Value && item.m_gridPos.y == 0) || state == StorageProtectionState.Locked;

    /// <summary>
    /// Cells a local change must leave alone: reserved rows, the hotbar when protected and every
    /// protected stack; all of them when the lock state cannot be read.
    /// </summary>
    private static bool[] ProtectedCells(Player player, Inventory inventory)
    {
        int width = inventory.GetWidth();
        var cells = new bool[width * inventory.GetHeight()];
        var items = inventory.GetAllItems();
        bool known = StorageItemProtection.TryCapture(items, out var protection, out _);
        for (int i = 0; i < cells.Length; i++)
            cells[i] = !known || StoragePlayerProtection.IsReservedSlot(player, i % width, i / width) || (PluginConfig.ProtectHotbar.Value && i < width);
        for (int i = 0; i < items.Count; i++)
            if (Protected(player, items[i], protection.StateAt(i))) cells[Cell(inventory, items[i])] = true;
        return cells;
    }

    private static int Cell(Inventory inventory, ItemDrop.ItemData item) => item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x;

    private static int Count(Inventory inventory) => inventory.GetAllItems().Sum(i => i.m_stack);

    /// <summary>
    /// Sends the request and, once it is committed, says how many carried items changed.
    /// </summary>
    private static void Submit(StorageAuthorityRequest request, List<Tuple<ItemDrop.ItemData, int>> take, string done)
    {
        int before = Count(Player.m_localPlayer.GetInventory());
        StorageOperationClient.Submit(request, take?.ToArray(), (ok, _) =>
        {
            if (ok && Player.m_localPlayer != null)
                Say(string.Format(CultureInfo.InvariantCulture, done, Math.Abs(before - Count(Player.m_localPlayer.GetInventory()))));
        });
    }

    /// <summary>
    /// Changes the player's own inventory while holding the storage lease, raises one change and
    /// shows the text the change returns.
    /// </summary>
    private static void Local(Player player, Func<string> change)
    {
        if (!StorageMutationLease.TryBegin(player, out var lease)) { Say("Another inventory action is active. Try again in a moment."); return; }
        string done;
        using (lease) { done = change(); player.GetInventory().Changed(false, false); }
        Say(done);
    }

    private static void Say(string text) { if (Player.m_localPlayer != null && text != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }

    /// <summary>
    /// Tops up earlier stacks from later ones with the exact same item data; emptied stacks keep 0.
    /// </summary>
    private static void Merge(List<ItemDrop.ItemData> items)
    {
        for (int i = 0; i < items.Count; i++)
            for (int j = i + 1; j < items.Count && items[i].m_stack < items[i].m_shared.m_maxStackSize; j++)
                if (items[j].m_stack > 0 && NativeInventoryCodec.StackIdentity(items[j]) == NativeInventoryCodec.StackIdentity(items[i]))
                {
                    int moved = Math.Min(items[j].m_stack, items[i].m_shared.m_maxStackSize - items[i].m_stack);
                    items[i].m_stack += moved; items[j].m_stack -= moved;
                }
    }

    /// <summary>
    /// True when the chest item is the named resource (a prefab name, as Restock sends it).
    /// </summary>
    internal static bool Matches(ItemDrop.ItemData item, string restockName) =>
        item != null && ValheimContainerIdentity.ResourceId(item) == restockName;

    /// <summary>
    /// Slot numbers from 0, row by row, separated by commas or spaces; anything else or outside
    /// the chest is ignored. The result is indexed y * width + x.
    /// </summary>
    internal static bool[] ParseLockedSlots(string setting, int width, int height)
    {
        var locked = new bool[Math.Max(0, width * height)];
        foreach (var part in (setting ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int slot) && slot < locked.Length) locked[slot] = true;
        return locked;
    }

    /// <summary>
    /// Sorts by item type and name, merges exact stacks and fills free cells row by row. Stacks in
    /// locked cells stay where they are, and empty locked cells stay empty.
    /// </summary>
    internal static void ApplySortExact(Inventory chest, bool[] locked)
    {
        int width = chest.GetWidth();
        bool Held(int cell) => locked != null && cell < locked.Length && locked[cell];
        var all = chest.GetAllItems();
        var moving = all.Where(i => !Held(Cell(chest, i))).OrderBy(i => (int)i.m_shared.m_itemType)
            .ThenBy(i => i.m_shared.m_name, StringComparer.Ordinal).ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack).ToList();
        Merge(moving);
        all.RemoveAll(moving.Contains);
        int next = 0;
        foreach (var item in moving.Where(i => i.m_stack > 0))
        {
            while (Held(next) || chest.GetItemAt(next % width, next / width) != null) next++;
            item.m_gridPos = new Vector2i(next % width, next / width);
            all.Add(item);
        }
    }
}
