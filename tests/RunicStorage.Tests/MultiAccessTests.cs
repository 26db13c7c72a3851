/*
 * Runs chests through the multi-access view in the example host and judges each action by the
 * final chest and player lines from Show. The actions covered are opening, withdrawing,
 * depositing, rearranging, dropping, right-click use, and the TakeAll and StackAll buttons. In
 * these commands, drag names a stack and an optional count that splits it, and the next click
 * places, merges or exchanges it at the target. The last tests check that the lid and viewer count
 * follow the open view, and that a chest made managed by an Inspect request is skipped by the
 * native Save.
 */
using System.Linq;
using RunicStorage.Runtime;
using UnityEngine;
using Xunit;

namespace RunicStorage.Tests;

/// <summary>
/// Chests opened and used through the multi-access view, as the example runs them, and managed
/// chests that only the authority writes.
/// </summary>
public sealed class MultiAccessTests : World
{
    /// <summary>
    /// Stack limits are 50, 30, 20 and 10; Stone's 30 is what stops merges in the deposit and
    /// take-all traces.
    /// </summary>
    const string Setup = "item Wood 50\nitem Stone 30\nitem Flint 20\nitem Resin 10\nchest A 2 0 4 2\n";

    /// <summary>
    /// Returns the first Container in the scene with that name; First throws if none matches.
    /// </summary>
    static Container Chest(string name) => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.m_name == name);

    [Fact]
    public void OpenUsesTheViewOrTheNativePath()
    {
        Run(Setup + "chest B 0 2 3 2\nchest P 1 1 3 2 private");
        // A hold interaction neither succeeds nor opens the window. A plain one opens A in the
        // runic view, and Escape takes A out of it.
        Assert.Contains("Interact: False", Run("interact A hold"));
        Assert.Contains("window: closed", Run("show"));
        Run("interact A");
        Assert.True(MultiAccessChestView.IsRunicView(MultiAccessChestView.Opened));
        Run("press Escape");
        Assert.False(MultiAccessChestView.IsRunicView(Chest("A")));
        // The private chest P is refused with the game's can't-open message key.
        Assert.Contains("message: $msg_cantopen", Run("interact P"));
        Assert.Contains("window: closed", Run("show"));
        // With the network off, B falls back to the native window and no viewer is counted.
        Run("set Host Network off\ninteract B");
        Assert.Contains("window: open with B", Run("show"));
        Assert.Contains("viewers 0", Show("B"));
    }

    [Fact]
    public void WithdrawPlacesMergesAndExchanges()
    {
        Run(Setup + "put A 0 0 Wood 20\nput A 1 0 Stone 10\nput A 2 0 Flint 5\nput A 3 0 Wood 45\nput player 0 1 Wood 40\n" +
            "put player 1 0 Resin 3\ninteract A\nclick chest 1 0 move\ndrag chest 0 0 8\nclick player 4 2\n" +
            "drag chest 3 0\nclick player 0 1\ndrag chest 0 0\nclick player 0 1\ndrag chest 2 0\nclick player 1 0");
        // Stone 10 moves to the first free cell, 0,0. Then 8 Wood split to 4,2 (20 down to 12),
        // and Wood 45 tops the player's 40 up to 50, leaving 35. The 12 dragged onto that full
        // stack stays put, and Flint 5 and Resin 3 exchange.
        Assert.EndsWith(": Stone x10@0,0; Flint x5@1,0; Wood x50@0,1; Wood x8@4,2", Show("player"));
        Assert.EndsWith(": Wood x12@0,0; Resin x3@2,0; Wood x35@3,0", Show("A"));
    }

    [Fact]
    public void DepositPlacesMergesSwapsAndRefusesProtectedItems()
    {
        Run(Setup + "item Key 1\nitem Sword 1 OneHandedWeapon\nput A 0 0 Wood 45\nput A 1 0 Stone 30\nput player 0 1 Wood 20\n" +
            "put player 1 1 Stone 10\nput player 2 1 Flint 6\nput player 3 1 Wood 12\nput player 4 1 Flint 4\n" +
            "put player 5 1 Stone 25 locked\nput player 6 1 Key 1 quest\nput player 7 1 Sword 1 equipped\ninteract A\n" +
            "click player 0 1 move\ndrag player 2 1 4\nclick chest 3 1\ndrag player 3 1\nclick chest 2 0\ndrag player 4 1\nclick chest 0 0\n" +
            "click player 5 1 move\nclick player 6 1 move\nclick player 7 1 move");
        // A's Stone 30 is at its limit, so the Stone 10 dropped on it fails with this message and
        // nothing changes.
        Assert.Contains("message: Storage could not complete the action: drag destination full", Run("drag player 1 1\nclick chest 1 0"));
        // The moved Wood 20 fills A's 45 to 50 and puts 15 in 2,0, and 4 Flint split off to 3,1.
        // Wood 12 joins the 15 (27), and Flint 4 swaps with the full Wood 50. The locked Stone and
        // quest Key stay, while the equipped Sword moves to 3,0.
        Assert.EndsWith(": Stone x10@1,1; Flint x2@2,1; Wood x50@4,1; Stone x25@5,1 (locked); Key x1@6,1 (quest)", Show("player"));
        Assert.EndsWith(": Flint x4@0,0; Stone x30@1,0; Wood x27@2,0; Sword x1@3,0; Flint x4@3,1", Show("A"));
    }

    [Fact]
    public void RearrangeMovesSplitsMergesAndSwaps()
    {
        Run(Setup + "put A 0 0 Wood 20\nput A 1 0 Stone 10\nput A 2 0 Wood 45\nput A 3 0 Flint 5\ninteract A\n" +
            "drag chest 1 0\nclick chest 1 1\ndrag chest 0 0 5\nclick chest 0 1\ndrag chest 0 0\nclick chest 2 0\ndrag chest 3 0\nclick chest 1 1");
        // Stone moves to the empty 1,1 and 5 of the Wood 20 split off to 0,1. The remaining 15
        // fill 45 to 50, leaving 10, and Flint and Stone exchange.
        Assert.EndsWith(": Wood x10@0,0; Wood x50@2,0; Stone x10@3,0; Wood x5@0,1; Flint x5@1,1", Show("A"));
    }

    [Fact]
    public void DropLeavesTheChestAndThePlayer()
    {
        // The drop click throws out all of the Wood 20, and dropout throws the 4 dragged Stone,
        // leaving 6; the player's Wood 7 is untouched.
        Run(Setup + "put A 0 0 Wood 20\nput A 1 0 Stone 10\nput player 0 1 Wood 7\ninteract A\nclick chest 0 0 drop\ndrag chest 1 0 4\ndropout");
        Assert.EndsWith(": Wood x7@0,1", Show("player"));
        Assert.EndsWith(": Stone x6@1,0", Show("A"));
    }

    [Fact]
    public void RightClickUsesAnItemFromTheChest()
    {
        Run(Setup + "item Berry 20 Consumable\nitem Sword 1 OneHandedWeapon\nput A 0 0 Berry 5\nput A 1 0 Sword 1\ninteract A\n" +
            "rclick chest 0 0\nrclick chest 1 0");
        // Right-clicking eats one Berry (5 to 4) and equips the Sword straight into the player's
        // 0,0.
        Assert.EndsWith(": Sword x1@0,0 (equipped)", Show("player"));
        Assert.EndsWith(": Berry x4@0,0", Show("A"));
    }

    [Fact]
    public void TakeAllStopsAtTheCarriedRoom()
    {
        Run(Setup + "chest B 0 2 3 2\nput A 0 0 Wood 20\nput A 1 0 Stone 10\nput B 0 0 Wood 40\nput B 1 0 Stone 30\n" +
            "put B 2 0 Flint 5\ninteract A\nbutton TakeAll");
        Assert.EndsWith(": Wood x20@0,0; Stone x10@1,0", Show("player"));
        // Resin 10 fills every player cell from index 2 to 30 in an 8-wide grid, leaving only 7,3
        // free.
        Run(string.Concat(Enumerable.Range(2, 29).Select(i => $"put player {i % 8} {i / 8} Resin 10\n")) + "interact B\ninteract B takeall");
        Assert.EndsWith(": (empty)", Show("A"));
        Assert.EndsWith("Resin x10@6,3; Wood x10@7,3", Show("player"));
        // From B, Wood 30 tops the player's 20 up to 50 and the other 10 take 7,3, while Stone 20
        // tops 10 up to its 30. With no cell left, Stone 10 and Flint 5 stay in B.
        Assert.StartsWith("player at 0,0: Wood x50@0,0; Stone x30@1,0; Resin", Show("player"));
        Assert.EndsWith(": Stone x10@1,0; Flint x5@2,0", Show("B"));
    }

    [Fact]
    public void StackAllSkipsHotbarEquippedQuestAndLocked()
    {
        Run(Setup + "item Sword 1 OneHandedWeapon\nput A 0 0 Wood 10\nput A 1 0 Stone 10\nput A 2 0 Sword 1\nput player 0 0 Wood 5\n" +
            "put player 0 1 Wood 7\nput player 1 1 Stone 4 locked\nput player 2 1 Stone 3 quest\nput player 3 1 Sword 1 equipped\n" +
            "put player 4 1 Flint 6\nput player 5 1 Stone 2\ninteract A\nbutton StackAll");
        const string Kept = "Stone x4@1,1 (locked); Stone x3@2,1 (quest); Sword x1@3,1 (equipped); Flint x6@4,1";
        // Wood 7 and Stone 2 join A's stacks (17, 12). The row-0 Wood and the locked, quest and
        // equipped stacks stay, and Flint stays because A holds none.
        Assert.EndsWith(": Wood x5@0,0; " + Kept, Show("player"));
        Assert.EndsWith(": Wood x17@0,0; Stone x12@1,0; Sword x1@2,0", Show("A"));
        // With ProtectHotbar off, the row-0 Wood 5 joins too: 17 + 5 = 22.
        Run("set Storage ProtectHotbar false\ninteract A stackall");
        Assert.EndsWith(": " + Kept, Show("player"));
        Assert.StartsWith("Wood x22@0,0", Show("A").Split(": ")[1]);
    }

    [Fact]
    public void ViewerFlagFollowsTheOpenView()
    {
        Run(Setup + "chest B 0 2 3 2\ninteract A");
        Assert.Contains("lid open viewers 1", Show("A"));
        // Opening B closes A's view, so A's lid closes and its viewer count drops while B's rise;
        // Escape then clears B.
        Run("interact B");
        Assert.Contains("lid closed viewers 0", Show("A"));
        Assert.Contains("lid open viewers 1", Show("B"));
        Run("press Escape");
        Assert.Contains("lid closed viewers 0", Show("B"));
    }

    [Fact]
    public void NativeSaveSkipsManagedChests()
    {
        // The Inspect request makes A managed. Both chests then have their first stack set to 1
        // and saved natively: B's save lands, while A still shows 20.
        Run(Setup + "chest B 0 2 3 2\nput A 0 0 Wood 20\nput B 0 0 Wood 5\nrequest Inspect A");
        foreach (var chest in new[] { Chest("A"), Chest("B") }) { chest.GetInventory().GetAllItems()[0].m_stack = 1; chest.Save(); }
        Assert.EndsWith(": Wood x20@0,0", Show("A"));
        Assert.EndsWith(": Wood x1@0,0", Show("B"));
    }
}
