/*
 * Script-driven and direct tests of chest rules. SetRules requests are checked against the chest's
 * current rules text and then steer quick stack. Inspect reads a chest and refuses any writing
 * action marked as a query. The tests also cover the ChestRules text round trip and the routing
 * score order, plus SmartSortCategories grouping, the manual-rule test, learning, and shortening
 * labels to one line.
 */
using System;
using RunicStorage.Engine;
using Xunit;

namespace RunicStorage.Tests;

/// <summary>
/// Chest rules, the read-only Inspect query, labels and item categories.
/// </summary>
public sealed class RulesTests : World
{
    [Fact]
    public void SetRulesChecksTheCurrentTextAndTheRulesSteerQuickStack()
    {
        // B starts empty, A already holds Wood, C holds Stone, and the player carries 20 Wood at
        // 0,1. This lets quick stack choose between a chest that lists Wood and one that merely
        // holds it.
        Run("""
            item Wood 50
            item Stone 50
            chest A 2 0 4 2
            chest B -2 0 4 2
            chest C 0 3 4 2
            put A 0 0 Wood 10
            put C 0 0 Stone 5
            put player 0 1 Wood 20
            """);
        const string rules = @"rules v1\nitems=Wood\nlabel=Logs\nshow=1";
        // The committed rules are shown back with the label, because show=1 is set.
        Assert.Contains("request SetRules B: Committed", Run(@"request SetRules B v1\nitems=Wood\nlabel=Logs\nshow=1"));
        Assert.Contains("label \"Logs\" " + rules + ":", Show("B"));
        // Expected text "" is stale now.
        Assert.Contains("Denied chest-rules-changed", Run(@"request SetRules B v1\nitems=Stone -"));
        // The denied request leaves B's rules as they were.
        Assert.Contains(rules, Show("B"));
        // A remembering chest learns what it holds as soon as an action reads it; a label without show stays hidden.
        Run(@"request SetRules C v1\nlabel=Rocks\nremember=1");
        Assert.EndsWith(@"viewers 0 rules v1\nitems=Stone\nlabel=Rocks\nremember=1: Stone x5@0,0", Show("C"));
        // The listed chest wins over the one that merely holds wood.
        Run("press LeftAlt+Q");
        // All 20 carried Wood lands in B, while A keeps its 10.
        Assert.EndsWith(": Wood x20@0,0", Show("B"));
        Assert.EndsWith(": Wood x10@0,0", Show("A"));
        // The label is percent-decoded for display, so %20 becomes a space.
        Run(@"request SetRules B v1\nitems=Wood\nlabel=Wood%20pile\nshow=1");
        Assert.Contains("label \"Wood pile\"", Show("B"));
        // Without show=1 the label stays in the rules but is not displayed.
        Run(@"request SetRules B v1\nitems=Wood\nlabel=Wood%20pile");
        Assert.DoesNotContain("label \"", Show("B"));
    }

    [Fact]
    public void InspectReadsTheChestAndAWritingQueryIsRefused()
    {
        Run("item Wood 50\nitem Stone 50\nchest A 2 0 3 2\nput A 1 0 Wood 3\nput A 2 1 Stone 4\nput A 0 0 Wood 10");
        string before = Show("A");
        // Inspect reports the grid size and lists the stacks in grid order, not in the order they
        // were put.
        Assert.Contains("request Inspect A: Committed 3x2: Wood x10@0,0; Wood x3@1,0; Stone x4@2,1", Run("request Inspect A"));
        // Marking a writing action as a query turns it into a denial. The chest text is compared
        // afterwards to show nothing changed.
        Assert.Contains("request Sort A: Denied invalid-read-only-action", Run("request Sort A - query"));
        Assert.Contains("Denied invalid-read-only-action", Run(@"request SetRules A v1\nitems=Stone query"));
        Assert.Equal(before, Show("A"));
    }

    [Fact]
    public void RulesRoundTripAndMalformedTextIsRefused()
    {
        var rules = new ChestRules { OnlyBiome = "Black Forest", Label = "Ore, bars = 2\n", Remember = true, Preferred = true, ShowLabel = true };
        rules.Items.UnionWith(new[] { "Wood", "Odd,Name" });
        rules.Categories.Add("resource:stone");
        rules.Excluded.Add("Flint");
        // The rules hold a comma in an item id, and a comma, an equals sign and a newline in the
        // label; all of these must survive encoding.
        string text = rules.Encode();
        Assert.True(ChestRules.TryDecode(text, out var back));
        Assert.Equal(text, back.Encode());
        // Items come back with Odd,Name first, though Wood was added first.
        Assert.Equal(new[] { "Odd,Name", "Wood" }, back.Items);
        Assert.Equal(("Black Forest", "Ore, bars = 2\n", true, true, true), (back.OnlyBiome, back.Label, back.Remember, back.Preferred, back.ShowLabel));
        // Default rules encode to an empty string, and an empty string decodes to rules with no
        // manual settings.
        Assert.Equal("", new ChestRules().Encode());
        Assert.True(ChestRules.TryDecode("", out var none) && !SmartSortCategories.HasManualRules(none));
        // Refused inputs: no version line, an unknown version, an unknown key, an empty value, an
        // empty key, remember=0, and a version line with no entries. A failed decode leaves the
        // out value null.
        foreach (string bad in new[] { "items=Wood", "v2\nitems=Wood", "v1\ncolour=red", "v1\nitems=", "v1\n=Wood", "v1\nremember=0", "v1\n" })
        {
            Assert.False(ChestRules.TryDecode(bad, out var r), bad);
            Assert.Null(r);
        }
    }

    /// <summary>
    /// Builds item facts from an id, with Material as the default type.
    /// </summary>
    static ChestItemFacts Facts(string id, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material) => new() { ResourceId = id, Type = type };

    [Fact]
    public void RoutingScoreOrdersListedThenCategoryThenHeldAndRefusesTheRest()
    {
        var wood = Facts("Wood");
        ChestRules Rules(Action<ChestRules> set) { var r = new ChestRules(); set(r); return r; }
        var plain = new ChestRules();
        var listed = Rules(r => r.Items.Add("Wood"));
        var category = Rules(r => r.Categories.Add("resource:wood"));
        // Score for a chest with no rules that already holds the item.
        int held = plain.RoutingScore(wood, true);
        // Lower scores win: a preferred listing beats a plain listing, which beats a category,
        // which beats merely holding the item. int.MaxValue means the chest is refused.
        Assert.True(Rules(r => { r.Items.Add("Wood"); r.Preferred = true; }).RoutingScore(wood, false) < listed.RoutingScore(wood, false));
        Assert.True(listed.RoutingScore(wood, false) < category.RoutingScore(wood, false));
        Assert.True(category.RoutingScore(wood, false) < held && held < int.MaxValue);
        Assert.Equal(int.MaxValue, plain.RoutingScore(wood, false));
        // An exclusion, by item id or by category, overrides both a listing and holding the item.
        Assert.Equal(int.MaxValue, Rules(r => { r.Items.Add("Wood"); r.Excluded.Add("Wood"); }).RoutingScore(wood, true));
        Assert.Equal(int.MaxValue, Rules(r => r.Excluded.Add("resource:wood")).RoutingScore(wood, true));
        // A chest without rules may give items up as a source; a chest with category rules may
        // not.
        Assert.True(plain.IsSource(wood));
        Assert.False(category.IsSource(wood));
    }

    [Fact]
    public void CategoryIsTheFirstMatchingGroupElseMisc()
    {
        // Each id maps to the first group that its name and item type match.
        Assert.Equal("resource:wood", SmartSortCategories.For(Facts("FineWood")));
        Assert.Equal("resource:ores", SmartSortCategories.For(Facts("IronOre")));
        Assert.Equal("resource:seeds", SmartSortCategories.For(Facts("CarrotSeeds")));
        Assert.Equal("food:all", SmartSortCategories.For(Facts("CookedMeat", ItemDrop.ItemData.ItemType.Consumable)));
        Assert.Equal("consumable:potions", SmartSortCategories.For(Facts("MeadHealth", ItemDrop.ItemData.ItemType.Consumable)));
        Assert.Equal("equipment:weapons", SmartSortCategories.For(Facts("Bow", ItemDrop.ItemData.ItemType.Bow)));
        Assert.Equal("other:trophies", SmartSortCategories.For(Facts("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy)));
        // Names match case-sensitively: "Core" is no ore.
        Assert.Equal("other:misc", SmartSortCategories.For(Facts("SurtlingCore")));
        // Display turns a category key into its shown title.
        Assert.Equal("Other Materials", SmartSortCategories.Display("other:misc"));
        Assert.Equal("Metal Bars", SmartSortCategories.Display("resource:bars"));
    }

    [Fact]
    public void AnyManualSettingCountsButShowLabelAloneAndOnlyRememberLearns()
    {
        foreach (Action<ChestRules> set in new Action<ChestRules>[] { r => r.Items.Add("Wood"), r => r.Categories.Add("food:all"),
            r => r.Excluded.Add("Wood"), r => r.OnlyBiome = "Swamp", r => r.Remember = true, r => r.Preferred = true, r => r.Label = "Logs" })
        {
            var rules = new ChestRules(); set(rules);
            Assert.True(SmartSortCategories.HasManualRules(rules));
        }
        // ShowLabel alone only controls display and does not count as a manual rule.
        Assert.False(SmartSortCategories.HasManualRules(new ChestRules { ShowLabel = true }));
        var learner = new ChestRules();
        // Learn adds nothing unless Remember is set. Once Remember is set, empty and null ids are
        // skipped.
        learner.Learn(new[] { "Wood" });
        Assert.Empty(learner.Items);
        learner.Remember = true;
        learner.Learn(new[] { "Wood", "", null });
        Assert.Equal(new[] { "Wood" }, learner.Items);
    }

    [Fact]
    public void DisplayLabelsBecomeOneShortLine()
    {
        // Runs of whitespace, including newlines and tabs, collapse to one space, and the ends are
        // trimmed.
        Assert.Equal("Wood and Stone", HoverLabelPolicy.NormalizeDisplayLabel("  Wood\n\tand   Stone ", "Storage"));
        // Null or blank input falls back to the given default.
        Assert.Equal("Storage", HoverLabelPolicy.NormalizeDisplayLabel(null, "Storage"));
        Assert.Equal("Storage", HoverLabelPolicy.NormalizeDisplayLabel(" \r\n ", "Storage"));
        // Labels longer than 64 characters are cut. 63 a's plus " bbbb" (68 characters) keeps the
        // 63 a's, and 100 x's with no space become exactly 64 characters.
        Assert.Equal(new string('a', 63), HoverLabelPolicy.NormalizeDisplayLabel(new string('a', 63) + " bbbb", "Storage"));
        Assert.Equal(64, HoverLabelPolicy.NormalizeDisplayLabel(new string('x', 100), "Storage").Length);
    }
}
