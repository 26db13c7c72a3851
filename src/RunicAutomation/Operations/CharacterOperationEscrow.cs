using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RunicAutomation.Operations;

/// <summary>
/// Client side of item-carrying requests: the offered stacks leave the local player's inventory
/// while the request is in flight, so they cannot be used twice. A committed answer delivers the
/// result; any other answer returns the offered stacks.
/// </summary>
internal static class CharacterOperationEscrow
{
    private static readonly Dictionary<string, Func<Player, byte[], Inventory, bool>> Processors = new();
    private static List<Tuple<ItemDrop.ItemData, Vector2i>> held;

    internal static bool Busy => held != null;
    internal static string Status => Busy ? "Storage is still completing your last action." : "";

    /// <summary>
    /// A processor places a committed result first; it receives the request bytes that encode
    /// produced.
    /// </summary>
    internal static void RegisterDeliveryProcessor(string kind, Func<Player, byte[], Inventory, bool> processor) =>
        Processors[kind] = processor;

    /// <summary>
    /// False means nothing was taken and nothing sent.
    /// </summary>
    internal static bool Begin(string kind, Func<byte[], byte[]> encode, Tuple<ItemDrop.ItemData, int>[] take,
        Action<bool, string> finished)
    {
        Player player = Player.m_localPlayer;
        take ??= Array.Empty<Tuple<ItemDrop.ItemData, int>>();
        if (Busy || !InventoryOperationNetwork.Ready || player == null) return false;
        Inventory carried = player.GetInventory();
        if (take.Any(t => t?.Item1 == null || !carried.ContainsItem(t.Item1) || t.Item2 < 1 || t.Item2 > t.Item1.m_stack) ||
            take.Select(t => t.Item1).Distinct().Count() != take.Length) return false;
        // The escrow is built from copies first, so a request that cannot be sent leaves the
        // player's inventory untouched.
        Inventory escrow = new("escrow", null, 32, 32);
        var taken = new List<Tuple<ItemDrop.ItemData, Vector2i>>();
        for (int i = 0; i < take.Length; i++)
        {
            ItemDrop.ItemData part = take[i].Item1.Clone();
            part.m_stack = take[i].Item2;
            part.m_gridPos = new Vector2i(i % 32, i / 32);
            escrow.GetAllItems().Add(part);
            taken.Add(Tuple.Create(part, take[i].Item1.m_gridPos));
        }
        byte[] request = encode(NativeInventoryCodec.Save(escrow));
        if (!InventoryOperationNetwork.Send(ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
                Guid.NewGuid().ToString("N"), kind, request,
                (status, reason, result) => Finish(kind, request, status, reason, result, finished)))
            return false;
        foreach (var offer in take) carried.RemoveItem(offer.Item1, offer.Item2);
        held = taken;
        return true;
    }

    private static void Finish(string kind, byte[] request, int status, string reason, byte[] result, Action<bool, string> finished)
    {
        var taken = held;
        held = null;
        bool ok = status == (int)OperationStatus.Committed;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Inventory carried = player.GetInventory();
            var back = taken;
            if (ok)
            {
                Inventory delivery = NativeInventoryCodec.Load(result);
                if (Processors.TryGetValue(kind, out var processor)) processor(player, request, delivery);
                // What the server sent back goes to the cell of an offered stack of the same item,
                // so a stack it did not move stays where it was; a single offered stack's cell
                // takes whatever was swapped for it.
                back = delivery.GetAllItems().Select(item => Tuple.Create(item, taken.FirstOrDefault(t =>
                    NativeInventoryCodec.StackIdentity(t.Item1) == NativeInventoryCodec.StackIdentity(item))?.Item2 ??
                    (taken.Count == 1 ? taken[0].Item2 : new Vector2i(-1, -1)))).ToList();
            }
            // Returned stacks go back to their cells when free; otherwise they merge where they
            // fit.
            foreach (var (item, cell) in back)
                if (cell.x >= 0 && cell.x < carried.GetWidth() && cell.y < carried.GetHeight() && carried.GetItemAt(cell.x, cell.y) == null)
                {
                    item.m_gridPos = cell;
                    carried.GetAllItems().Add(item);
                    carried.Changed(false, false);
                }
                else carried.AddItem(item);
        }
        finished?.Invoke(ok, ok ? null : reason);
    }
}
