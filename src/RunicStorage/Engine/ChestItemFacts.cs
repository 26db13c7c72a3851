namespace RunicStorage.Engine;

/// <summary>
/// What rules and categories know about an item: its resource id (prefab name) and item type. Both
/// come from the item alone, so the server can build them without a local player.
/// </summary>
internal class ChestItemFacts
{
    internal string ResourceId = "";
    internal ItemDrop.ItemData.ItemType Type;
}

/// <summary>
/// The facts of a stack taken from an inventory. It derives from ChestItemFacts so that method
/// groups taking ChestItemFacts (SmartSortCategories.For) convert to delegates over it.
/// </summary>
internal sealed class InventoryItemFacts : ChestItemFacts { }
