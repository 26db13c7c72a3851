using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicStorage.Engine;

/// <summary>
/// A chest's routing settings. The encoded text is stored on the chest and is also the server's
/// optimistic check, so equal rules always encode to equal text (sets are sorted) and a chest
/// without settings encodes to "".
/// </summary>
internal sealed class ChestRules
{
    /// <summary>
    /// Listed resource ids (prefab names), listed category ids, and resource or category ids the
    /// chest refuses.
    /// </summary>
    internal readonly SortedSet<string> Items = new(StringComparer.Ordinal), Categories = new(StringComparer.Ordinal), Excluded = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept as a setting only: items carry no biome, so it does not change routing.
    /// </summary>
    internal string OnlyBiome = "";
    internal string Label = "";
    internal bool Remember, Preferred, ShowLabel;

    /// <summary>
    /// "v1" then one key=value line per non-default setting; values are URI-escaped and lists
    /// comma-separated, so labels and ids may hold any character.
    /// </summary>
    internal string Encode()
    {
        List<string> lines = new();
        void Add(string key, string value) { if (value.Length != 0) lines.Add(key + "=" + value); }
        Add("items", Join(Items)); Add("categories", Join(Categories)); Add("excluded", Join(Excluded));
        Add("biome", Uri.EscapeDataString(OnlyBiome)); Add("label", Uri.EscapeDataString(Label));
        Add("remember", Remember ? "1" : ""); Add("preferred", Preferred ? "1" : ""); Add("show", ShowLabel ? "1" : "");
        return lines.Count == 0 ? "" : "v1\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// Empty text is a chest without rules. Other text must be "v1" then key=value lines of known
    /// keys, else false.
    /// </summary>
    internal static bool TryDecode(string text, out ChestRules rules)
    {
        rules = new ChestRules();
        if (string.IsNullOrEmpty(text)) return true;
        string[] lines = text.Split('\n');
        bool ok = lines[0] == "v1";
        for (int i = 1; ok && i < lines.Length; i++)
        {
            int eq = lines[i].IndexOf('=');
            ok = eq > 0 && eq < lines[i].Length - 1 && rules.Set(lines[i].Substring(0, eq), lines[i].Substring(eq + 1));
        }
        if (!ok) rules = null;
        return ok;
    }

    private bool Set(string key, string value)
    {
        switch (key)
        {
            case "items": Items.UnionWith(Split(value)); return true;
            case "categories": Categories.UnionWith(Split(value)); return true;
            case "excluded": Excluded.UnionWith(Split(value)); return true;
            case "biome": OnlyBiome = Uri.UnescapeDataString(value); return true;
            case "label": Label = Uri.UnescapeDataString(value); return true;
            case "remember": return Remember = value == "1";
            case "preferred": return Preferred = value == "1";
            case "show": return ShowLabel = value == "1";
            default: return false;
        }
    }

    private static string Join(IEnumerable<string> ids) => string.Join(",", ids.Select(Uri.EscapeDataString));

    private static IEnumerable<string> Split(string value) => value.Split(',').Where(id => id.Length != 0).Select(Uri.UnescapeDataString);

    /// <summary>
    /// Only a remembering chest learns: each resource it holds becomes a listed item, so it keeps
    /// attracting that resource after it runs out.
    /// </summary>
    internal void Learn(IEnumerable<string> resourceIds)
    {
        if (Remember) Items.UnionWith(resourceIds.Where(id => !string.IsNullOrEmpty(id)));
    }

    /// <summary>
    /// Lowest first; int.MaxValue refuses. Excluded items are refused; listed resources rank first,
    /// then listed categories, then a resource the chest already holds; anything else is refused,
    /// so a chest without rules only takes what it already holds. A Preferred chest wins within
    /// each tier.
    /// </summary>
    internal int RoutingScore(ChestItemFacts facts, bool chestAlreadyHoldsResource)
    {
        string category = SmartSortCategories.For(facts);
        int tier = Excluded.Contains(facts.ResourceId) || Excluded.Contains(category) ? -1
            : Items.Contains(facts.ResourceId) ? 0 : Categories.Contains(category) ? 1 : chestAlreadyHoldsResource ? 2 : -1;
        return tier < 0 ? int.MaxValue : tier * 2 + (Preferred ? 0 : 1);
    }

    /// <summary>
    /// An item may leave the chest unless the chest's rules ask for it by resource or category.
    /// </summary>
    internal bool IsSource(ChestItemFacts facts) => RoutingScore(facts, false) == int.MaxValue;
}
