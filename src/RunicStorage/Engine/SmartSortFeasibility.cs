using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicStorage.Engine;

internal static class SmartSortFeasibility
{
    /// <summary>
    /// Without the authority each chest is planned on its own, so the only items it can end up with
    /// are its own. One that its rules refuse has nowhere to go, so the preview stops and names it
    /// instead of planning a move that Apply would refuse.
    /// </summary>
    internal static string RejectIfDestinationCannotAccommodatePossibleItems(ChestRules policy, List<InventoryItemFacts> items,
        Func<ChestItemFacts, string> categoryOf)
    {
        InventoryItemFacts refused = items.FirstOrDefault(item => policy.RoutingScore(item, true) == int.MaxValue);
        return refused == null ? null : "A chest's rules exclude " + refused.ResourceId + " (" +
            SmartSortCategories.Display(categoryOf(refused)) + ") that it holds; move it out or change the rules.";
    }
}
