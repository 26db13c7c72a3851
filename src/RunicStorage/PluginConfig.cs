/*
 * Declares the mod's settings as static config entries and creates them in Bind from the plugin's
 * ConfigFile. Bind also builds Bindings, which pairs each shortcut entry with the action edge it
 * sets, keyboard ones first and controller ones last. Every entry is null, and Bindings empty,
 * until Bind has run.
 */
using BepInEx.Configuration;
using RunicStorage.Engine;
using UnityEngine;

namespace RunicStorage;

/// <summary>
/// The mod-wide settings. Entries stay null until Bind runs, which is why some readers use ?.
/// </summary>
internal static class PluginConfig
{
    internal static ConfigEntry<bool> Enabled, ProtectHotbar;
    internal static ConfigEntry<float> RangeMeters;
    internal static ConfigEntry<int> MaximumCandidates;
    internal static ConfigEntry<string> LockedContainerSlots, QuickStackPrefabIds, PullPrefabIds;
    internal static ConfigEntry<StorageSearchMenuFontColor> SearchMenuFontColor;
    internal static ConfigEntry<KeyboardShortcut> QuickStackSingleModifier;
    /// <summary>
    /// Each binding with the edge it sets. Controller chords are shortcuts of joystick buttons and
    /// start unbound, so a chord only acts once the player assigns one.
    /// </summary>
    internal static (ConfigEntry<KeyboardShortcut> Key, StorageActionEdges Edge)[] Bindings = System.Array.Empty<(ConfigEntry<KeyboardShortcut>, StorageActionEdges)>();

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Storage", "Enabled", true, "Enable Runic Storage actions and multi-access chests.");
        // The range makes 1 to 50 meters the valid values.
        RangeMeters = config.Bind("Storage", "RangeMeters", 10f, new ConfigDescription("Reach in meters (1–50) of Quick Stack, Restock, Search and chest access; it also caps SmartSort.", new AcceptableValueRange<float>(1f, 50f)));
        // Read as slot indices from 0, row by row: "0,1,2" keeps the first three slots in place.
        LockedContainerSlots = config.Bind("Storage", "LockedSlots", "", "Chest slots that Sort leaves in place: slot numbers from 0, counted row by row, separated by commas (e.g. 0,1,2). SmartSort is off while any are set.");
        MaximumCandidates = config.Bind("Storage", "MaximumCandidates", 32, "Most chests, nearest first, that Quick Stack, Restock and SmartSort consider (1–128).");
        QuickStackPrefabIds = config.Bind("Storage", "QuickStackPrefabIds", "", "Drawer prefab names, separated by commas, that Quick Stack may fill.");
        PullPrefabIds = config.Bind("Storage", "PullPrefabIds", "", "Drawer prefab names, separated by commas, that Restock may take from.");
        ProtectHotbar = config.Bind("Storage", "ProtectHotbar", true, "Keep the hotbar row out of Quick Stack, Store All, Stack All and inventory sorting.");
        SearchMenuFontColor = config.Bind("Storage", "SearchMenuFontColor", StorageSearchMenuFontColor.LightGray, "Text colour of the storage search panel.");
        // Defaults to Left Alt alone, with no modifier.
        QuickStackSingleModifier = config.Bind("Keys", "QuickStackSingleModifier", new KeyboardShortcut(KeyCode.LeftAlt), "Hold while left-clicking a carried item to quick stack only that stack.");
        ConfigEntry<KeyboardShortcut> Key(string section, string name, KeyCode key, string description) =>
            config.Bind(section, name, key == KeyCode.None ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(key, KeyCode.LeftAlt), description);
        // The same names appear under both "Keys" and "Controller"; the section tells them apart
        // in the file.
        Bindings = new[]
        {
            (Key("Keys", "QuickStack", KeyCode.Q, "Store carried stacks in nearby chests that hold the same items."), StorageActionEdges.KeyboardQuickStack),
            (Key("Keys", "Restock", KeyCode.R, "Top up partial carried stacks from nearby chests."), StorageActionEdges.KeyboardRestock),
            (Key("Keys", "SortContainer", KeyCode.S, "Sort the opened chest."), StorageActionEdges.KeyboardSort),
            (Key("Keys", "Consolidate", KeyCode.C, "Merge partial carried stacks of the same item (inventory closed)."), StorageActionEdges.KeyboardConsolidate),
            (Key("Keys", "Search", KeyCode.F, "Open the storage search panel."), StorageActionEdges.KeyboardSearch),
            (Key("Keys", "StoreAll", KeyCode.D, "Store every unprotected carried stack in the opened chest."), StorageActionEdges.KeyboardStoreAll),
            (Key("Keys", "SortInventory", KeyCode.I, "Sort the carried inventory."), StorageActionEdges.KeyboardSortPersonal),
            (Key("Controller", "QuickStack", KeyCode.None, "Controller chord for Quick Stack."), StorageActionEdges.ControllerQuickStack),
            (Key("Controller", "Restock", KeyCode.None, "Controller chord for Restock."), StorageActionEdges.ControllerRestock),
            (Key("Controller", "SortContainer", KeyCode.None, "Controller chord for sorting the opened chest."), StorageActionEdges.ControllerSort),
            (Key("Controller", "Consolidate", KeyCode.None, "Controller chord for Consolidate."), StorageActionEdges.ControllerConsolidate),
            (Key("Controller", "Search", KeyCode.None, "Controller chord for the search panel."), StorageActionEdges.ControllerSearch),
        };
    }
}
