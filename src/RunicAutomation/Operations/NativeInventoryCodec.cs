using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RunicAutomation.Operations;

/// <summary>
/// The inventory wire form is the game's own Inventory.Save payload; the exact item operations
/// refuse to act when the named stack is no longer what the client saw.
/// </summary>
internal static class NativeInventoryCodec
{
    internal static byte[] Save(Inventory inventory)
    {
        ZPackage package = new();
        inventory.Save(package);
        return package.GetArray();
    }

    /// <summary>
    /// Without dimensions the largest grid is used, as for escrow.
    /// </summary>
    internal static Inventory Load(byte[] bytes) => Load(bytes, 32, 32);

    internal static Inventory Load(byte[] bytes, int width, int height)
    {
        if (bytes == null || !ValidDimensions(width, height)) throw new InvalidDataException("inventory-invalid");
        Inventory inventory = new("runic", null, width, height);
        inventory.Load(new ZPackage(bytes));
        Validate(inventory);
        return inventory;
    }

    internal static bool ValidDimensions(int width, int height) => width is >= 1 and <= 32 && height is >= 1 and <= 32;

    /// <summary>
    /// Every stack in its own cell inside the grid, with a count from 1 to its maximum.
    /// </summary>
    internal static void Validate(Inventory inventory)
    {
        var items = inventory.GetAllItems();
        if (items.Any(i => i?.m_shared == null || i.m_stack < 1 || i.m_stack > Max(i) || i.m_gridPos.x < 0 ||
                i.m_gridPos.y < 0 || i.m_gridPos.x >= inventory.GetWidth() || i.m_gridPos.y >= inventory.GetHeight()) ||
            items.Select(i => (i.m_gridPos.x, i.m_gridPos.y)).Distinct().Count() != items.Count)
            throw new InvalidDataException("inventory-invalid");
    }

    /// <summary>
    /// Everything that decides whether two stacks may merge; long forms are hashed so identities
    /// stay short.
    /// </summary>
    internal static string StackIdentity(ItemDrop.ItemData item)
    {
        string text = string.Join("|", item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name,
            item.m_quality, item.m_variant, item.m_durability.ToString(CultureInfo.InvariantCulture), item.m_crafterID,
            item.m_crafterName, string.Join(";", (item.m_customData ?? new()).OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => x.Key + "=" + x.Value)));
        return text.Length <= 96 ? text : "#" + OperationRequest.Hash(text);
    }

    /// <summary>
    /// A stack's identity including its count (never its cell); at most 108 characters.
    /// </summary>
    internal static string ItemIdentity(ItemDrop.ItemData item) =>
        item.m_stack.ToString(CultureInfo.InvariantCulture) + "*" + StackIdentity(item);

    /// <summary>
    /// How much of the item the target can still take: room on same stacks plus empty cells.
    /// </summary>
    internal static int CapacityFor(Inventory target, ItemDrop.ItemData item)
    {
        string identity = StackIdentity(item);
        long room = (long)Math.Max(0, target.GetWidth() * target.GetHeight() - target.NrOfItems()) * Max(item);
        foreach (var existing in target.GetAllItems())
            if (StackIdentity(existing) == identity) room += Math.Max(0, Max(existing) - existing.m_stack);
        return (int)Math.Min(int.MaxValue, room);
    }

    /// <summary>
    /// Moves amount of the stack at slot when it still has the named identity and all of it fits.
    /// </summary>
    internal static bool Transfer(Inventory from, Inventory to, Vector2i slot, string itemIdentity, int amount)
    {
        ItemDrop.ItemData source = from.GetItemAt(slot.x, slot.y);
        if (source == null || ItemIdentity(source) != itemIdentity || amount < 1 || amount > source.m_stack ||
            CapacityFor(to, source) < amount) return false;
        Put(to, source, amount);
        if ((source.m_stack -= amount) == 0) from.GetAllItems().Remove(source);
        return true;
    }

    /// <summary>
    /// Adds a copy of the whole stack, or nothing.
    /// </summary>
    internal static bool AddExact(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_stack < 1 || CapacityFor(inventory, item) < item.m_stack) return false;
        Put(inventory, item, item.m_stack);
        return true;
    }

    /// <summary>
    /// A drag inside one inventory: place or split into an empty cell, merge into a matching stack
    /// as far as it has room, or swap whole stacks. Both cells must still hold what the client saw.
    /// </summary>
    internal static bool MoveSlot(Inventory chest, Vector2i slot, string identity, int amount, Vector2i target, string targetIdentity)
    {
        ItemDrop.ItemData source = chest.GetItemAt(slot.x, slot.y), destination = chest.GetItemAt(target.x, target.y);
        if (source == null || ItemIdentity(source) != identity || amount < 1 || amount > source.m_stack ||
            target.x < 0 || target.y < 0 || target.x >= chest.GetWidth() || target.y >= chest.GetHeight() ||
            (destination == null ? "" : ItemIdentity(destination)) != targetIdentity) return false;
        if (destination == source) return true;
        if (destination == null)
        {
            if (amount == source.m_stack) { source.m_gridPos = target; return true; }
            ItemDrop.ItemData part = source.Clone();
            part.m_stack = amount; part.m_gridPos = target; source.m_stack -= amount;
            chest.GetAllItems().Add(part);
            return true;
        }
        if (StackIdentity(destination) == StackIdentity(source))
        {
            int moved = Math.Min(amount, Max(destination) - destination.m_stack);
            if (moved < 1) return false;
            destination.m_stack += moved;
            if ((source.m_stack -= moved) == 0) chest.GetAllItems().Remove(source);
            return true;
        }
        if (amount != source.m_stack) return false;
        destination.m_gridPos = slot; source.m_gridPos = target;
        return true;
    }

    private static int Max(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    /// <summary>
    /// Merges into matching stacks first, then fills empty cells row by row; capacity is checked by
    /// the caller.
    /// </summary>
    private static void Put(Inventory to, ItemDrop.ItemData item, int amount)
    {
        string identity = StackIdentity(item);
        foreach (var existing in to.GetAllItems())
        {
            int moved = amount > 0 && StackIdentity(existing) == identity ? Math.Min(amount, Max(existing) - existing.m_stack) : 0;
            if (moved > 0) { existing.m_stack += moved; amount -= moved; }
        }
        for (int y = 0; y < to.GetHeight() && amount > 0; y++)
            for (int x = 0; x < to.GetWidth() && amount > 0; x++)
                if (to.GetItemAt(x, y) == null)
                {
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = Math.Min(amount, Max(item)); copy.m_gridPos = new Vector2i(x, y);
                    to.GetAllItems().Add(copy);
                    amount -= copy.m_stack;
                }
    }
}

/// <summary>
/// Reduces a stored payload to each item kind's total, ordered by identity, so two payloads compare
/// equal when they hold the same items however those are split into stacks or laid out in cells.
/// </summary>
internal static class InventoryMetadataComparison
{
    internal static byte[] ForPayload(byte[] payload)
    {
        ZPackage normalized = new();
        foreach (var kind in NativeInventoryCodec.Load(payload).GetAllItems().GroupBy(NativeInventoryCodec.StackIdentity)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        { normalized.Write(kind.Key); normalized.Write(kind.Sum(i => (long)i.m_stack)); }
        return normalized.GetArray();
    }
}

/// <summary>
/// Replaces a loaded chest's live inventory in place from a snapshot, as the native Load would.
/// </summary>
internal static class NativeChestInterop
{
    private static readonly FieldInfo LastRevision =
        typeof(Container).GetField("m_lastRevision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// The snapshot is checked against the size first, so a bad one leaves the chest untouched.
    /// </summary>
    internal static void ApplySnapshot(Container chest, byte[] snapshot, int width, int height)
    {
        NativeInventoryCodec.Load(snapshot, width, height);
        chest.GetInventory().Load(new ZPackage(snapshot));
        ZDO zdo = ContainerAuthority.View(chest)?.GetZDO();
        if (zdo != null) LastRevision?.SetValue(chest, zdo.DataRevision);
    }
}

/// <summary>
/// Bounded reads for request packets, so a peer cannot make the server take oversized fields or
/// trailing data.
/// </summary>
internal static class OperationPacket
{
    internal static byte[] Bytes(ZPackage package, int maxLength)
    {
        int start = package.GetPos(), length = package.ReadInt();
        if (length < 0 || length > maxLength) throw new InvalidDataException("packet-field-too-large");
        package.SetPos(start);
        return package.ReadByteArray();
    }

    internal static void End(ZPackage package)
    {
        if (package.GetPos() != package.Size()) throw new InvalidDataException("packet-trailing-data");
    }
}
