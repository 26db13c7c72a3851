using System;
using RunicStorage.Engine;
using RunicStorage.Runtime;

namespace RunicStorage.ValheimAdapter;

/// <summary>
/// A chest's rules as stored on its ZDO, the same string the authority's ledger reads and writes.
/// </summary>
internal static class ChestRuleStore
{
    internal const string Key = "RunicStorage.ChestRules.v1";

    /// <summary>
    /// Only a chest with a live ZDO holds rules and can be compared and written back.
    /// </summary>
    internal static bool Eligible(Container chest) => ValheimContainerIdentity.NetworkView(chest)?.GetZDO() != null;

    /// <summary>
    /// The stored rules text; "" (no rules) when the chest has none or no ZDO.
    /// </summary>
    internal static string Raw(Container chest) => ValheimContainerIdentity.NetworkView(chest)?.GetZDO()?.GetString(Key, "") ?? "";

    /// <summary>
    /// Throws on unreadable rules, so a preview stops rather than treating them as none.
    /// </summary>
    internal static ChestRules Read(Container chest) =>
        Read(chest, out ChestRules rules) ? rules : throw new InvalidOperationException("A chest's rules are unreadable; nothing changed.");

    internal static bool Read(Container chest, out ChestRules rules) => ChestRules.TryDecode(Raw(chest), out rules);

    /// <summary>
    /// Rules with no settings: every item may leave and the chest only takes what it holds.
    /// </summary>
    internal static ChestRules NewSource() => new ChestRules();

    /// <summary>
    /// Adds the exterior label once; from then on it follows the chest's rules by itself.
    /// </summary>
    internal static void Attach(Container chest)
    {
        if (!chest.GetComponent<ChestExteriorLabel>()) chest.gameObject.AddComponent<ChestExteriorLabel>();
    }
}
