/*
 * Tests for deleting stacks from the carried inventory. Stacks are marked with LeftShift+LeftAlt
 * right-clicks, listed on the trash tab, and deleted on Confirm. TrashSelection holds the marked
 * entries and drops any that changed, and CellAllowed decides which cells may be marked.
 * TrashDeletion.Apply removes the stacks under a mutation lease, rolling back or blocking the
 * inventory if something else changes it mid-deletion.
 */
using RunicAutomation;
using RunicStorage.Runtime;
using Xunit;

namespace RunicStorage.Tests;

public sealed class TrashTests : World
{
    const string Carried = "item Wood 50\nitem Stone 50\nitem Sword 1 OneHandedWeapon\nput player 0 0 Wood 10\nput player 1 1 Wood 20\n" +
        "put player 2 1 Stone 30\nput player 3 1 Stone 4 locked\nput player 4 2 Sword 1 equipped\nput player 5 3 Wood 1\npress Tab";

    [Fact]
    public void SelectThenConfirmDeletesExactlyTheSelectedStacks()
    {
        // Setting the extra row to 3 makes row 3 ineligible, so the Wood at 5,3 cannot be marked.
        Player.m_localPlayer.m_customData["runic.inventory.extra-row.v1"] = "3";
        Run(Carried + "\nhold LeftShift+LeftAlt\nrclick player 1 1\nrclick player 2 1\nrclick player 0 0\nrclick player 3 1\n" +
            "rclick player 4 2\nrclick player 5 3\nrelease LeftShift+LeftAlt");
        // Only 1,1 and 2,1 are marked; row 0, the locked stack, the equipped stack and the row-3
        // stack are refused.
        Assert.EndsWith(": Wood x10@0,0; Wood x20@1,1 (marked); Stone x30@2,1 (marked); Stone x4@3,1 (locked); Sword x1@4,2 (equipped); Wood x1@5,3", Show("player"));
        // The dialog totals 20 + 30 = 50 items in 2 stacks.
        Assert.Contains("texts: 2 | Permanently delete 50 items? | 2 selected stacks.", Run("button SmartSortTrashTab\nshow"));
        Assert.Contains("message: Deleted 50 items.", Run("button Confirm"));
        Assert.EndsWith(": Wood x10@0,0; Stone x4@3,1 (locked); Sword x1@4,2 (equipped); Wood x1@5,3", Show("player"));
    }

    [Fact]
    public void CellAllowedOnlyForPlainBackpackStacks()
    {
        // With 4 as the second argument, rows 1 to 3 qualify unless the row equals the extra row.
        static bool Allowed(int row = 1, bool locked = false, bool equipped = false, bool quest = false, int stack = 5, int extra = -1) =>
            TrashSelection.CellAllowed(row, 4, locked, equipped, quest, stack, extra);
        Assert.True(Allowed() && Allowed(row: 3) && Allowed(row: 2, extra: 3));
        // Row 0, row 4, the extra row, locked, equipped or quest stacks, and an empty stack are
        // all refused.
        Assert.False(Allowed(row: 0) || Allowed(row: 4) || Allowed(row: 3, extra: 3) || Allowed(locked: true) || Allowed(equipped: true)
            || Allowed(quest: true) || Allowed(stack: 0));
    }

    [Fact]
    public void StackMovedBeforeConfirmIsNotDeletedAndIsUnselected()
    {
        // The marked Wood is dragged from 1,1 to 6,2 after the trash tab opens.
        Run(Carried + "\nhold LeftShift+LeftAlt\nrclick player 1 1\nrelease LeftShift+LeftAlt\nbutton SmartSortTrashTab\ndrag player 1 1\nclick player 6 2");
        Assert.Contains("message: Selected items moved, changed, or became protected. Nothing deleted.", Run("button Confirm"));
        Assert.Contains("Wood x20@6,2;", Show("player"));
        Assert.DoesNotContain("marked", Show("player"));
    }

    [Fact]
    public void PruneDropsEntriesThatChangedOrBecameIneligible()
    {
        var inventory = new Inventory("player", null, 8, 4);
        var items = new ItemDrop.ItemData[4];
        for (int x = 0; x < 4; x++) inventory.GetAllItems().Add(items[x] = new() { m_stack = 5, m_gridPos = new Vector2i(x, 1) });
        var selection = new TrashSelection();
        // All four stacks are marked. items[3] is then unmarked, and its third toggle adds nothing
        // because eligibility fails.
        foreach (var item in items) selection.Toggle(inventory, item, _ => true);
        selection.Toggle(inventory, items[3], _ => true);
        selection.Toggle(inventory, items[3], _ => false);
        // items[0] changes stack size and items[1] fails the prune predicate, so only items[2]
        // survives.
        items[0].m_stack = 4;
        selection.Prune(inventory, item => item != items[1]);
        Assert.Same(items[2], Assert.Single(selection.Entries).Item);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ChangeDuringDeletionRestoresOrBlocksTheInventory(bool thirdState)
    {
        Run("item Wood 50\nput player 1 1 Wood 20\nput player 2 1 Wood 30");
        Player player = Player.m_localPlayer; Inventory inventory = player.GetInventory();
        string before = Show("player");
        var selection = new TrashSelection();
        ItemDrop.ItemData wood = inventory.GetItemAt(1, 1), kept = inventory.GetItemAt(2, 1);
        selection.Toggle(inventory, wood, _ => true);
        int calls = 0;
        // Another listener puts the deleted stack back (equipped, which the fingerprint does not see) or moves the kept one.
        inventory.m_onChanged += () => { if (calls++ == 0) { if (thirdState) kept.m_gridPos = new Vector2i(3, 1); else { var back = wood.Clone(); back.m_equipped = true; inventory.GetAllItems().Add(back); } } };
        Assert.True(StorageMutationLease.TryBegin(player, out var lease));
        using (lease)
        {
            var error = Record.Exception(() => TrashDeletion.Apply(player, inventory, selection.Entries, _ => true, lease));
            // A re-added stack ends in a rollback to the original text; a moved kept stack is
            // Indeterminate and leaves the inventory blocked.
            Assert.Equal(thirdState ? MutationOutcome.Indeterminate : MutationOutcome.RolledBack, MutationGate.Current.Outcome);
            Assert.Equal(thirdState, error is MutationIndeterminateException);
            Assert.Equal(thirdState, MutationGate.IsBlocked(inventory));
        }
        if (!thirdState) Assert.Equal(before, Show("player"));
    }
}
