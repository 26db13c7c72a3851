using System.Collections.Generic;
using RunicStorage.Engine;

namespace RunicStorage.Runtime;

/// <summary>
/// Reads the lock that RunicInventory stores on each item. Capture fails rather than guess, so
/// callers treat every item as protected when the state is unknown.
/// </summary>
internal static class StorageItemProtection
{
    internal const string LockKey = "runic.inventory.locked.v1";

    /// <summary>
    /// The snapshot is indexed like items; failure names the reason.
    /// </summary>
    internal static bool TryCapture(IReadOnlyList<ItemDrop.ItemData> items, out StorageProtectionSnapshot protection, out string failure)
    {
        protection = default; failure = null;
        if (items == null) { failure = "no items"; return false; }
        var states = new StorageProtectionState[items.Count];
        for (int i = 0; i < states.Length; i++)
        {
            if (items[i] == null) { failure = "missing item at " + i; return false; }
            states[i] = items[i].m_customData != null && items[i].m_customData.TryGetValue(LockKey, out var value) && value == "1"
                ? StorageProtectionState.Locked : StorageProtectionState.Unlocked;
        }
        protection = new StorageProtectionSnapshot(states);
        return true;
    }
}
