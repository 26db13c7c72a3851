using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicStorage.Runtime;

/// <summary>
/// An inventory's contents as they were. Items are kept as clones and handed out as fresh clones,
/// so later edits to live items or to a shadow never change the snapshot.
/// </summary>
internal sealed class StorageInventorySnapshot
{
    private readonly string _name;
    private readonly int _width, _height;
    private readonly List<ItemDrop.ItemData> _items;
    internal readonly string Fingerprint;

    internal StorageInventorySnapshot(Inventory live)
    {
        _name = live.GetName(); _width = live.GetWidth(); _height = live.GetHeight();
        _items = Clones(live.GetAllItems());
        Fingerprint = ValheimContainerService.Fingerprint(live);
    }

    /// <summary>
    /// SmartSort endpoints take their Before straight from an Inventory.
    /// </summary>
    public static implicit operator StorageInventorySnapshot(Inventory live) => new StorageInventorySnapshot(live);

    private static List<ItemDrop.ItemData> Clones(IEnumerable<ItemDrop.ItemData> items) => items.Select(i => i.Clone()).ToList();

    /// <summary>
    /// A detached inventory of the same name and size holding the items at their cells.
    /// </summary>
    internal Inventory CreateShadow()
    {
        Inventory shadow = new Inventory(_name, null, _width, _height);
        shadow.GetAllItems().AddRange(Clones(_items));
        return shadow;
    }

    /// <summary>
    /// Throws when live no longer holds exactly these stacks at these cells.
    /// </summary>
    internal void Verify(Inventory live)
    {
        if (ValheimContainerService.Fingerprint(live) != Fingerprint)
            throw new InvalidOperationException("Inventory contents changed.");
    }

    /// <summary>
    /// Replaces live's items without notifying; the caller mutes m_onChanged and raises Changed
    /// itself.
    /// </summary>
    internal void Restore(Inventory live)
    {
        live.GetAllItems().Clear();
        live.GetAllItems().AddRange(Clones(_items));
    }
}
