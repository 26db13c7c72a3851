/*
 * Drives each storage key through the example host's text commands, then reads chest and player
 * contents back with Show, whose lines end in stacks written as Name xCount@x,y with a locked,
 * equipped or quest tag. Each scenario starts from Items and adds chests and stacks with put.
 * Where a key has a blocked or refused case, that case is checked to change nothing before the
 * working case runs. The last three tests call StorageActions directly on Inventory objects built
 * by hand.
 */
using System.Linq;
using RunicStorage.Engine;
using RunicStorage.Runtime;
using Xunit;

namespace RunicStorage.Tests;

/// <summary>
/// The storage keys (quick stack, restock, sorting, store all, consolidate, search) through the
/// example host, and the rules they rest on.
/// </summary>
public sealed class ActionTests : World
{
    /// <summary>
    /// Wood and Stone stack to 50 and Bread to 10, as Restock filling Wood 35 to 50 shows. Bread is
    /// a consumable whose quoted localized name the search test matches. Chest A is within reach of
    /// the starting player and has a 4 by 2 grid.
    /// </summary>
    const string Items = "item Wood 50\nitem Stone 50\nitem Bread 10 Consumable \"Honey bread\"\nchest A 2 0 4 2\n";

    [Fact]
    public void QuickStackFillsChestsHoldingTheItemAndLeavesTheRest()
    {
        Run(Items + """
            chest B -2 0 4 2
            put A 0 0 Wood 10
            put B 0 0 Stone 10
            put player 0 0 Wood 3
            put player 0 1 Wood 20
            put player 1 1 Bread 2
            put player 2 1 Stone 4 locked
            """);
        // Only A holds Wood, so the Wood 20 in row 1 goes there (10 + 20 = 30) and makes up the
        // whole count. The row-0 Wood 3, the Bread that no chest holds and the locked Stone all
        // stay, so B's Stone 10 gets nothing.
        Assert.Contains("stored 20 items", Run("press LeftAlt+Q"));
        Assert.EndsWith(": Wood x30@0,0", Show("A"));
        Assert.EndsWith(": Stone x10@0,0", Show("B"));
        const string rest = ": Wood x3@0,0; Bread x2@1,1; Stone x4@2,1 (locked)";
        Assert.EndsWith(rest, Show("player"));
        // Out of range: the server's no-destinations message, and nothing moves.
        Run("move 100 100");
        Assert.Contains("no accessible chests were found within Quick Stack range", Run("press LeftAlt+Q"));
        Assert.EndsWith(rest, Show("player"));
        Assert.EndsWith(": Wood x30@0,0", Show("A"));
    }

    [Fact]
    public void ControllerChordIsReportedWhileBlockedAndRunsOnceFree()
    {
        // F5 is bound to QuickStack under the Controller settings. With chest A open, the chord
        // only asks for the inventory to close; after Escape, the same press moves the Wood 20
        // into A.
        Run(Items + "put A 0 0 Wood 10\nput player 0 1 Wood 20\nset Controller QuickStack F5\ninteract A");
        Assert.Contains("Close the inventory first.", Run("press F5"));
        Assert.EndsWith(": Wood x10@0,0", Show("A"));
        Run("press Escape\npress F5");
        Assert.EndsWith(": Wood x30@0,0", Show("A"));
    }

    [Fact]
    public void SingleStackShortcutMovesOnlyTheClickedStack()
    {
        // Tab opens the inventory, and a click with LeftAlt held sends just that stack. The 20 at
        // 0,1 joins A's 10, while the Wood 6 at 2,1 stays even though A holds Wood.
        Run(Items + "put A 0 0 Wood 10\nput player 0 1 Wood 20\nput player 2 1 Wood 6\npress Tab\nhold LeftAlt\nclick player 0 1\nrelease LeftAlt");
        Assert.EndsWith(": Wood x6@2,1", Show("player"));
        Assert.EndsWith(": Wood x30@0,0", Show("A"));
    }

    [Fact]
    public void RestockTopsUpPartialStacksOnly()
    {
        Run(Items + "put A 0 0 Wood 30\nput A 1 0 Stone 10\nput player 0 1 Wood 35\nput player 1 1 Stone 50");
        // Wood 35 needs 15 to reach its limit of 50 and takes them from A's 30, leaving 15. The
        // Stone is already full, so A's Stone 10 is untouched and the total is 15.
        Assert.Contains("Restock took 15 items", Run("press LeftAlt+R"));
        Assert.EndsWith(": Wood x50@0,1; Stone x50@1,1", Show("player"));
        Assert.EndsWith(": Wood x15@0,0; Stone x10@1,0", Show("A"));
    }

    [Fact]
    public void SortNeedsAnOpenChestAndKeepsLockedSlots()
    {
        // LockedSlots 1 marks slot index 1, counted row by row as y * width + x. In this 4-wide
        // chest that is 1,0, which holds the Bread.
        Run(Items + "set Storage LockedSlots 1\nput A 3 0 Wood 10\nput A 1 0 Bread 2\nput A 2 1 Stone 5\nput A 0 1 Wood 7");
        const string before = ": Bread x2@1,0; Wood x10@3,0; Wood x7@0,1; Stone x5@2,1";
        Assert.Contains("Open a chest to sort it.", Run("press LeftAlt+S"));
        Assert.EndsWith(before, Show("A"));
        Run("interact A\npress LeftAlt+S");
        // The Bread keeps its locked cell, the two Wood stacks merge to 7 + 10 = 17, and the free
        // stacks pack from 0,0 as Stone, then Wood.
        Assert.EndsWith(": Stone x5@0,0; Bread x2@1,0; Wood x17@2,0", Show("A"));
    }

    [Fact]
    public void StoreAllEmptiesUnprotectedStacksIntoTheOpenChest()
    {
        Run(Items + """
            put A 0 0 Wood 10
            put player 0 0 Wood 3
            put player 0 1 Wood 20
            put player 1 1 Stone 5
            put player 2 1 Stone 4 locked
            put player 3 1 Stone 2 equipped
            """);
        Assert.Contains("Open a chest to store your items in it.", Run("press LeftAlt+D"));
        Assert.EndsWith(": Wood x10@0,0", Show("A"));
        // With A open, the Wood 20 tops up A's Wood and the Stone 5 takes the next free cell, for
        // 20 + 5 = 25. The row-0 Wood and the locked and equipped Stone are kept.
        Assert.Contains("Stored 25 items in the chest.", Run("interact A\npress LeftAlt+D"));
        Assert.EndsWith(": Wood x3@0,0; Stone x4@2,1 (locked); Stone x2@3,1 (equipped)", Show("player"));
        Assert.EndsWith(": Wood x30@0,0; Stone x5@1,0", Show("A"));
    }

    [Fact]
    public void SortCarriedInventoryKeepsProtectedCellsAndNoChestChanges()
    {
        Run(Items + "put A 0 0 Wood 10\nput player 5 0 Bread 1\nput player 4 2 Wood 7\nput player 1 1 Stone 5\nput player 3 1 Wood 20\nput player 0 2 Stone 3 locked\nput player 6 1 Bread 2");
        Assert.Contains("Inventory sorted.", Run("press LeftAlt+I"));
        // Row 0 (Bread 1 at 5,0) and the locked Stone at 0,2 keep their cells. Wood 20 + 7 merges
        // to 27, the rest packs from 0,1 as Stone, Wood, Bread, and A is left alone.
        Assert.EndsWith(": Bread x1@5,0; Stone x5@0,1; Wood x27@1,1; Bread x2@2,1; Stone x3@0,2 (locked)", Show("player"));
        Assert.EndsWith(": Wood x10@0,0", Show("A"));
    }

    [Fact]
    public void ConsolidateMergesCarriedPartialStacksOnlyWithTheInventoryClosed()
    {
        // Row 0 and the locked Wood are left out. Each partial stack fills the earlier one of its
        // kind in row-major order: 3,1 gives 20 to 1,1 (50 and 10), and 4,2 gives all 5 to 0,2
        // (12).
        Run(Items + "put A 0 0 Wood 10\nput player 0 0 Wood 3\nput player 1 1 Wood 30\nput player 3 1 Wood 30\nput player 4 2 Stone 5\nput player 0 2 Stone 7\nput player 5 2 Wood 4 locked");
        const string after = ": Wood x3@0,0; Wood x50@1,1; Wood x10@3,1; Stone x12@0,2; Wood x4@5,2 (locked)";
        // Both stacks that gave items count, the emptied Stone and the Wood that kept 10.
        Assert.Contains("Consolidate merged 2 stacks.", Run("press LeftAlt+C"));
        Assert.EndsWith(after, Show("player"));
        Assert.EndsWith(": Wood x10@0,0", Show("A"));
        // Wood 10 is now the only movable partial Wood and Stone 12 the only Stone, so nothing
        // pairs.
        Assert.Contains("no partial stacks to merge", Run("press LeftAlt+C"));
        // A merge that empties no stack is still a merge.
        Assert.Contains("Consolidate merged 1 stacks.", Run("put player 2 3 Stone 45\npress LeftAlt+C"));
        // The new Stone 45 gives 38 to fill 0,2 to 50 and keeps 7.
        Assert.EndsWith("Stone x50@0,2; Wood x4@5,2 (locked); Stone x7@2,3", Show("player"));
        // Tab opens the inventory, and consolidate then refuses.
        Assert.Contains("Close the inventory first.", Run("press Tab\npress LeftAlt+C"));
    }

    /// <summary>
    /// Collects the second word (the name) of every show line marked glowing, joined by commas; an
    /// empty string means nothing glows.
    /// </summary>
    string Glowing() => string.Join(",", Run("show").Split('\n').Where(l => l.Contains(" glowing")).Select(l => l.Split(' ')[1]));

    [Fact]
    public void SearchHighlightsOnlyNearbyChestsHoldingAMatch()
    {
        // Far at 40,0 holds Wood but is out of range, so only A counts. The backslash-b and
        // backslash-n sequences given to type act as backspace and Enter.
        Run(Items + "chest B -2 0 4 2\nchest C 0 3 4 2\nchest Far 40 0 4 2\nput A 0 0 Wood 10\nput B 0 0 Stone 10\nput C 0 0 Bread 3\nput Far 0 0 Wood 10");
        Assert.Contains("Search storage:", Run("press LeftAlt+F"));
        Assert.Contains("\"wood\" found in 1 nearby chests.", Run("type wood\\n"));
        Assert.Equal("A", Glowing());
        // The localized name matches too, and a new search replaces the last highlights.
        Run("type \\b\\b\\b\\bhoney\\n");
        Assert.Equal("C", Glowing());
        // Five backspaces clear "honey", and an empty search leaves nothing glowing.
        Run("type \\b\\b\\b\\b\\b\\n");
        Assert.Equal("", Glowing());
        Run("type bre\\n");
        // Escape closes the search screen and also drops the highlights from the bre search.
        Assert.Contains("screen: (nothing)", Run("press Escape"));
        Assert.Equal("", Glowing());
    }

    [Fact]
    public void BlockedRoutesShowTheirFeedbackOrStaySilent()
    {
        Run(Items + "put A 0 0 Wood 10\nput player 1 1 Wood 5\nset Host Network off");
        Assert.Contains("message: Storage is not connected yet.", Run("press LeftAlt+Q"));
        // Disabled: the player knows why, so nothing is said.
        Assert.DoesNotContain("message:", Run("set Host Network on\nset Storage Enabled false\npress LeftAlt+Q"));
        // Dragging an item blocks the key with its own message, and across all three blocked
        // presses A keeps its Wood 10.
        Assert.Contains("message: Put down the item you are dragging first.", Run("set Storage Enabled true\ndrag player 1 1\npress LeftAlt+Q"));
        Assert.EndsWith(": Wood x10@0,0", Show("A"));
        // GameplayInputBlocked and None have no feedback text, so those routes stay silent.
        Assert.Null(StorageActionDiagnostics.RouteFeedback(StorageRouteReason.GameplayInputBlocked));
        Assert.Null(StorageActionDiagnostics.RouteFeedback(StorageRouteReason.None));
    }

    /// <summary>
    /// Builds a bare item at x,y whose stack limit is always 50 whatever its type, so Bread built
    /// here is not limited to 10.
    /// </summary>
    static ItemDrop.ItemData Item(string name, int stack, int x, int y, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material) =>
        new() { m_shared = new() { m_name = name, m_maxStackSize = 50, m_itemType = type }, m_stack = stack, m_gridPos = new(x, y) };

    [Fact]
    public void LockedSlotsParseAndSortKeepsThemWhileMergingTheRest()
    {
        // Indices count row by row in a 3 by 2 grid. Commas, semicolons and spaces all separate,
        // and x, -1 and 99 are skipped, so 0, 3, 5 and 2 are set. Null gives width * height cells,
        // all false.
        Assert.Equal(new[] { true, false, true, true, false, true }, StorageActions.ParseLockedSlots("0, 3;x,-1,99 5 2", 3, 2));
        Assert.Equal(new bool[4], StorageActions.ParseLockedSlots(null, 2, 2));
        var chest = new Inventory("c", null, 3, 2);
        chest.GetAllItems().AddRange(new[] { Item("bread", 2, 1, 0, ItemDrop.ItemData.ItemType.Consumable), Item("wood", 40, 0, 1), Item("wood", 20, 1, 1), Item("stone", 5, 2, 1) });
        // Locks 1,0 and 2,0. The Bread stays at 1,0, 2,0 stays empty, Stone moves to 0,0, and Wood
        // 40 + 20 becomes 50 and 10 in row 1.
        StorageActions.ApplySortExact(chest, StorageActions.ParseLockedSlots("1,2", 3, 2));
        Assert.Equal("stone 5 0,0|bread 2 1,0|wood 50 0,1|wood 10 1,1", string.Join("|", chest.GetAllItems()
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_shared.m_name} {i.m_stack} {i.m_gridPos.x},{i.m_gridPos.y}")));
    }

    [Fact]
    public void MatchesComparesThePrefabNameOfTheChestItem()
    {
        var wood = Item("$item_wood", 1, 0, 0);
        Assert.True(StorageActions.Matches(wood, "$item_wood"));
        // Once the item has a drop prefab, its name without the (Clone) suffix is compared instead
        // of m_name; a null item never matches.
        wood.m_dropPrefab = new UnityEngine.GameObject("Wood(Clone)");
        Assert.True(StorageActions.Matches(wood, "Wood"));
        Assert.False(StorageActions.Matches(wood, "$item_wood"));
        Assert.False(StorageActions.Matches(wood, "Stone"));
        Assert.False(StorageActions.Matches(null, "Wood"));
    }
}
