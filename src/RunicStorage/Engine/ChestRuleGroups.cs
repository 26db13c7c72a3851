using System;
using System.Collections.Generic;
using System.Linq;
using ItemType = ItemDrop.ItemData.ItemType;

namespace RunicStorage.Engine;

/// <summary>
/// One category's rule: the item types it accepts (none listed = any) and, when words are listed, a
/// word the prefab name must contain. Names are matched case-sensitively because prefab names are
/// PascalCase ("Ore" must not match "Core").
/// </summary>
internal sealed class ChestRuleGroup
{
    internal readonly string Display;
    private readonly ItemType[] _types;
    private readonly string[] _words;

    internal ChestRuleGroup(string display, ItemType[] types, params string[] words) { Display = display; _types = types; _words = words; }

    internal bool Matches(ChestItemFacts facts) =>
        (_types.Length == 0 || Array.IndexOf(_types, facts.Type) >= 0) &&
        (_words.Length == 0 || _words.Any(w => facts.ResourceId.Contains(w, StringComparison.Ordinal)));
}

/// <summary>
/// The rule group of each category id in SmartSortCategories.Order. Groups may overlap; the order
/// there decides, so the keyword groups come first and the type-only groups catch the rest.
/// </summary>
internal static class ChestRuleGroups
{
    private static readonly ItemType[] Any = Array.Empty<ItemType>(), Material = { ItemType.Material }, Consumable = { ItemType.Consumable };

    private static readonly Dictionary<string, ChestRuleGroup> Groups = new()
    {
        ["resource:wood"] = new("Wood", Material, "Wood", "RoundLog", "ElderBark"),
        ["resource:stone"] = new("Stone", Material, "Stone", "Flint", "Obsidian", "Marble", "Grausten"),
        ["resource:ores"] = new("Ores", Material, "Ore", "Scrap"),
        ["resource:bars"] = new("Metal Bars", Material, "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal"),
        ["resource:seeds"] = new("Seeds", Any, "Seed", "Cone", "Acorn"),
        ["resource:crops"] = new("Crops", Material, "Carrot", "Turnip", "Onion", "Barley", "Flax", "Thistle", "Dandelion"),
        ["resource:animal"] = new("Animal Parts", Material, "Leather", "Hide", "Pelt", "Feather", "Bone", "Chitin", "Scale", "Entrails", "Meat"),
        ["other:trophies"] = new("Trophies", new[] { ItemType.Trophy }),
        ["consumable:potions"] = new("Potions", Consumable, "Mead", "Potion"),
        ["food:all"] = new("Food", Consumable),
        ["equipment:tools"] = new("Tools", new[] { ItemType.Tool, ItemType.Torch }),
        ["equipment:weapons"] = new("Weapons", new[] { ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.Bow }),
        ["equipment:shields"] = new("Shields", new[] { ItemType.Shield }),
        ["equipment:armor"] = new("Armor", new[] { ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Hands, ItemType.Shoulder, ItemType.Utility }),
        ["ammo:all"] = new("Ammo", new[] { ItemType.Ammo }),
        ["other:valuables"] = new("Valuables", Any, "Coins", "Ruby", "Amber", "Pearl", "Necklace"),
        ["other:ingredients"] = new("Ingredients", Material, "Honey", "Egg", "Flour", "Dough", "Sap", "Resin", "Coal", "Ooze", "Guck"),
    };

    /// <summary>
    /// Throws for an id outside SmartSortCategories.Order; callers only pass those.
    /// </summary>
    internal static ChestRuleGroup Find(string categoryId) => Groups[categoryId];

    internal static string Display(string categoryId) => Groups.TryGetValue(categoryId, out ChestRuleGroup group) ? group.Display : categoryId;
}
