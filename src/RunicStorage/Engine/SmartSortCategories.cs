/*
 * Assigns a chest item to a smart-sort category by testing rule groups in a fixed priority order.
 * It also maps category ids to display names and reports whether chest rules hold any manual
 * setting.
 */
namespace RunicStorage.Engine
{
    using System.Linq;

    internal static class SmartSortCategories
    {
        private static readonly string[] Order =
        {
            "resource:wood",
            "resource:stone",
            "resource:ores",
            "resource:bars",
            "resource:seeds",
            "resource:crops",
            "resource:animal",
            "other:trophies",
            "consumable:potions",
            "food:all",
            "equipment:tools",
            "equipment:weapons",
            "equipment:shields",
            "equipment:armor",
            "ammo:all",
            "other:valuables",
            "other:ingredients"
        };

        /// <summary>
        /// The first matching id wins, so an item that matches both wood and tools sorts as wood;
        /// an item matching none falls back to other:misc.
        /// </summary>
        internal static string For(ChestItemFacts facts) =>
            Order.FirstOrDefault(id => ChestRuleGroups.Find(id).Matches(facts)) ?? "other:misc";

        /// <summary>
        /// The other:misc fallback is not in Order, so its display name is supplied here.
        /// </summary>
        internal static string Display(string category) =>
            category == "other:misc" ? "Other Materials" : ChestRuleGroups.Display(category);

        internal static bool HasManualRules(ChestRules rules) =>
            rules.Items.Count != 0 ||
            rules.Categories.Count != 0 ||
            rules.Excluded.Count != 0 ||
            rules.OnlyBiome.Length != 0 ||
            rules.Remember ||
            rules.Preferred ||
            rules.Label.Length != 0;
    }
}
