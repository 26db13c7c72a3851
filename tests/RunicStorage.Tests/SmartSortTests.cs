/*
 * Tests for SmartSort, which organizes several nearby chests. A first LeftAlt+O builds a preview
 * and a second press applies it. This works through the authority path, or through a fallback when
 * the host network is off, which also writes a backup file. SmartSortPlanner builds the proposed
 * inventories and verifies conservation. SmartSortTransaction applies them and either restores the
 * originals or blocks the chests when the outcome cannot be determined.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using RunicAutomation;
using RunicStorage.Runtime;
using Xunit;

namespace RunicStorage.Tests;

public sealed class SmartSortTests : World
{
    /// <summary>
    /// Three chests within reach: A holds Wood and Bread, B holds Stone and Wood, and C holds
    /// Resin. Bread is the only Consumable.
    /// </summary>
    const string Chests = "item Wood 50\nitem Stone 50\nitem Resin 50\nitem Bread 10 Consumable\nchest A 2 0 3 2\nchest B -2 0 3 2\n" +
        "chest C 0 2 3 2\nput A 1 0 Wood 20\nput A 0 0 Bread 5\nput B 2 1 Stone 30\nput B 1 0 Wood 10\nput C 1 1 Resin 7";

    /// <summary>
    /// Test items have a stack limit of 50, so totals above 50 must split.
    /// </summary>
    static ItemDrop.ItemData Item(string name, int stack, int x, int y = 0) =>
        new() { m_shared = new() { m_name = name, m_maxStackSize = 50 }, m_stack = stack, m_gridPos = new Vector2i(x, y) };

    static Inventory Inv(int w, int h, params ItemDrop.ItemData[] items)
    {
        var inventory = new Inventory("chest", null, w, h);
        inventory.GetAllItems().AddRange(items);
        return inventory;
    }

    static string Name(ItemDrop.ItemData i) => i.m_shared.m_name;

    [Fact]
    public void AuthorityPreviewThenApplyMovesItemsAndWritesLabels()
    {
        // Only C gets manual rules, which mark it as the destination in the preview.
        Run(Chests + "\nrequest SetRules C \"v1\\nitems=Resin\\nlabel=Mine\\nshow=1\"");
        // The first press only previews, listing each chest's proposed label and stack count.
        Assert.Contains("screen: SmartSort — proposed chest contents | Food / Wood — 2 stacks | item_stone — 1 stacks | " +
            "[destination] Mine — 1 stacks | O + LeftAlt to apply", Run("press LeftAlt+O"));
        Assert.Contains("message: SmartSort organized the confirmed chests.", Run("press LeftAlt+O"));
        // After apply, all 30 Wood from A and B is merged in A beside the Bread, B keeps only
        // Stone, and C's Resin stays at 1,1. Generated labels are saved as rules text with show=1.
        Assert.EndsWith("label \"Food / Wood\" rules v1\\nlabel=Food%20%2F%20Wood\\nshow=1: Bread x5@0,0; Wood x30@1,0", Show("A"));
        Assert.EndsWith("label \"item_stone\" rules v1\\nlabel=item_stone\\nshow=1: Stone x30@0,0", Show("B"));
        Assert.EndsWith("label \"Mine\" rules v1\\nitems=Resin\\nlabel=Mine\\nshow=1: Resin x7@1,1", Show("C"));
        var zdo = UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)
            .First(c => c.m_name == "A").GetComponent<ZNetView>().GetZDO();
        Assert.Equal(zdo.GetString("RunicStorage.ChestRules.v1"), zdo.GetString("SmartSort.AutoRules.v1"));
    }

    /// <summary>
    /// Refusals: a press after Escape and a wait gives a new preview instead of applying; a chest
    /// change between preview and apply fails; the locked-slots setting blocks organizing; and
    /// moving away leaves too few chests.
    /// </summary>
    [Theory]
    [InlineData("press LeftAlt+O\npress Escape\npress LeftAlt+O\nwait 31 1\npress LeftAlt+O", "message: SmartSort preview ready.")]
    [InlineData("press LeftAlt+O\nput A 2 1 Resin 3\npress LeftAlt+O", "message: Storage could not complete the action: organize preview changed preview again")]
    [InlineData("set Storage LockedSlots 0\npress LeftAlt+O", "message: SmartSort: organize unavailable with locked slots")]
    [InlineData("move 40 40\npress LeftAlt+O", "message: SmartSort: organize requires two to sixty four chests")]
    public void AuthorityRefusalsMoveNothing(string script, string message)
    {
        Run(Chests);
        string b = Show("B"), output = Run(script);
        Assert.Contains(message, output);
        Assert.DoesNotContain("organized", output);
        Assert.Equal(b, Show("B"));
    }

    [Fact]
    public void PlannerConservesItemsAndMetadata()
    {
        var source = new[] { Inv(2, 2, Item("Wood", 30, 0), Item("Stone", 5, 1)), Inv(2, 2, Item("Wood", 30, 0), Item("Resin", 3, 1, 1)) };
        var plan = SmartSortPlanner.Build(source, Name);
        // 60 Wood in two stacks of 30 merges into stacks of 50 and 10, and no other count changes.
        Assert.Equal(new[] { "Stone:5", "Wood:50", "Wood:10", "Resin:3" }.OrderBy(s => s),
            plan.SelectMany(i => i.GetAllItems()).Select(i => Name(i) + ":" + i.m_stack).OrderBy(s => s));
        // Removing one Wood, and then changing only quality, each makes VerifyConservation throw,
        // so it checks metadata as well as counts.
        plan[0].GetAllItems()[0].m_stack--;
        Assert.Throws<InvalidOperationException>(() => SmartSortPlanner.VerifyConservation(source, plan));
        plan[0].GetAllItems()[0].m_stack++; plan[0].GetAllItems()[0].m_quality = 2;
        Assert.Throws<InvalidOperationException>(() => SmartSortPlanner.VerifyConservation(source, plan));
    }

    [Fact]
    public void PlannerKeepsDestinationItemsAndIsDeterministic()
    {
        var source = new[] { Inv(2, 2, Item("Wood", 30, 1, 1)), Inv(2, 2, Item("Stone", 5, 0), Item("Resin", 3, 1)), Inv(1, 1) };
        // One policy per source inventory: the first ranks Stone at 0 and refuses everything else
        // with int.MaxValue, while the null entries set no policy.
        Func<ItemDrop.ItemData, int>[] policies = { i => Name(i) == "Stone" ? 0 : int.MaxValue, null, null };
        var plan = SmartSortPlanner.Build(source, Name, policies);
        // The destination keeps its own Wood in place (though its rules refuse it) and takes the Stone it ranks.
        Assert.Equal("Wood 1,1|Stone 0,0", string.Join("|", plan[0].GetAllItems().Select(i => $"{Name(i)} {i.m_gridPos.x},{i.m_gridPos.y}")));
        Assert.Equal("Resin", Name(plan.Skip(1).SelectMany(i => i.GetAllItems()).Single()));
        // A second build from the same input yields identical fingerprints chest by chest.
        var again = SmartSortPlanner.Build(source, Name, policies);
        Assert.Equal(plan.Select(ValheimContainerService.Fingerprint), again.Select(ValheimContainerService.Fingerprint));
    }

    [Fact]
    public void FallbackPreviewThenApplyWritesBackupAndLabels()
    {
        // With the host network off the fallback path runs, and its preview counts the chests in
        // range and those excluded.
        Run(Chests + "\nset Host Network off");
        Assert.Contains("| 3 chests within 10m; 0 excluded | Food / Wood — 2 stacks | Stone / Wood — 2 stacks | item_resin — 1 stacks |",
            Run("press LeftAlt+O"));
        Assert.Contains("message: SmartSort organized 3 chests; labeled 3; skipped 0.", Run("press LeftAlt+O"));
        // Apply writes a single backup file: two header lines, then three tab-separated lines of
        // four fields, matching the three chests.
        var lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(Paths.ConfigPath, "SmartSortBackups")).Single());
        Assert.Equal(5, lines.Length);
        Assert.All(lines.Skip(2), l => Assert.Equal(4, l.Split('\t').Length));
        // Here B keeps its Wood beside the Stone, and C's Resin moves to 0,0.
        Assert.EndsWith("label \"Stone / Wood\" rules v1\\nlabel=Stone%20%2F%20Wood\\nshow=1: Stone x30@0,0; Wood x10@1,0", Show("B"));
        Assert.EndsWith("label \"item_resin\" rules v1\\nlabel=item_resin\\nshow=1: Resin x7@0,0", Show("C"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TransactionRestoresAfterFailedPublicationOrBlocksOnThirdState(bool thirdState)
    {
        Inventory a = Inv(3, 1, Item("Wood", 20, 1)), b = Inv(3, 1, Item("Stone", 5, 1));
        string[] originals = { ValheimContainerService.Fingerprint(a), ValheimContainerService.Fingerprint(b) };
        // Each endpoint plans to move its single stack from column 1 to 0,0. Before is the live
        // inventory, and authorization always passes.
        var endpoints = new[] { a, b }.Select(live => new SmartSortTransaction.Endpoint { Live = live, Before = live, Authorized = () => true,
            Planned = Inv(3, 1, live.GetAllItems().Select(i => { var c = i.Clone(); c.m_gridPos = new Vector2i(0, 0); return c; }).ToArray()) }).ToArray();
        int calls = 0;
        // Either b reports once that it was not persisted, or a listener moves a's stack to a third cell.
        if (thirdState) a.m_onChanged = () => { if (calls++ == 0) a.GetAllItems()[0].m_gridPos = new Vector2i(2, 0); };
        else endpoints[1].Persisted = () => calls++ > 0;
        Assert.True(MutationGate.TryBegin("test", out var lease));
        using (lease)
        {
            var error = Record.Exception(() => SmartSortTransaction.Apply(endpoints));
            Assert.Equal(thirdState ? MutationOutcome.Indeterminate : MutationOutcome.RolledBack, lease.Outcome);
            if (!thirdState)
            {
                Assert.Equal("SmartSort stopped and restored the original inventories.", error.Message);
                Assert.Equal(originals, new[] { a, b }.Select(ValheimContainerService.Fingerprint));
                return;
            }
            Assert.IsType<MutationIndeterminateException>(error);
            // After an indeterminate result both inventories stay blocked, and a repeated Apply is
            // refused until a new preview is made.
            Assert.True(MutationGate.IsBlocked(a) && MutationGate.IsBlocked(b));
            Assert.Equal("Chest access changed; preview again.", Assert.Throws<InvalidOperationException>(() => SmartSortTransaction.Apply(endpoints)).Message);
        }
    }
}
