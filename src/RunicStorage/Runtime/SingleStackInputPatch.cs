/*
 * A last-priority Harmony prefix on InventoryGui.OnSelectedItem. While the left mouse button and
 * the shortcut are held, it routes a QuickStackSingle request and then either quick-stacks the
 * clicked item or shows the router's feedback. Returning false skips the game's own click
 * handling.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Runic.Localization;
using RunicStorage.Engine;
using UnityEngine;

namespace RunicStorage.Runtime;

// Clicking an item in the player's inventory while the configured single-stack shortcut is held
// quick-stacks that item. The exact configured key chord must be held this frame; left and right
// modifier keys count alike.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem), typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier))]
internal static class SingleStackInputPatch
{
    /// <summary>
    /// Running last and honouring __runOriginal lets a click that another prefix already cancelled
    /// stay cancelled.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(InventoryGrid __0, ItemDrop.ItemData __1, bool __runOriginal)
    {
        // Any unmet condition returns true, leaving the game's normal click behaviour untouched.
        if (!__runOriginal || Plugin.ActiveActions is null || PluginConfig.Enabled?.Value != true ||
            !Input.GetMouseButton(0) || !Held(PluginConfig.QuickStackSingleModifier.Value)) return true;
        var player = Player.m_localPlayer;
        // Clicks are handled only in the local player's own inventory grid, not in a container
        // grid.
        if (player == null || __0 == null || __1 is null || __0.GetInventory() != player.GetInventory()) return true;
        try
        {
            // With the search panel open, the click is swallowed and nothing is done.
            if (Plugin.SearchPanelOpen) return false;
            var decision = StorageActionRouter.Route(new StorageActionRequest(StorageActionKind.QuickStackSingle, StorageInputOrigin.Keyboard), Plugin.CaptureRouteContext());
            if (decision.Outcome == StorageRouteOutcome.Execute)
                Plugin.ActiveActions.QuickStackSingle(player.GetInventory(), __1);
            else if (StorageActionDiagnostics.RouteFeedback(decision.Reason) is { Length: > 0 } feedback)
                player.Message(MessageHud.MessageType.Center, feedback);
        }
        catch (Exception exception) { Plugin.Log?.LogError("Single-stack Quick Stack stopped: " + exception); player.Message(MessageHud.MessageType.Center, RunicText.Get("text_02145dcee5cc")); }
        // Once the checks pass, the click is consumed even after an error; the error is logged and
        // a localized message is shown.
        return false;
    }

    private static bool Held(KeyboardShortcut shortcut)
    {
        // KeyCode.None means no shortcut is set, so it never matches.
        if (shortcut.MainKey == KeyCode.None || !KeyHeld(shortcut.MainKey)) return false;
        // Every configured modifier must also be down.
        foreach (var modifier in shortcut.Modifiers) if (!KeyHeld(modifier)) return false;
        return true;
    }

    /// <summary>
    /// Either side of Control, Alt or Shift satisfies the key, so a chord set with LeftControl also
    /// fires with RightControl.
    /// </summary>
    private static bool KeyHeld(KeyCode key) => key switch
    {
        KeyCode.LeftControl or KeyCode.RightControl => Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl),
        KeyCode.LeftAlt or KeyCode.RightAlt => Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt),
        KeyCode.LeftShift or KeyCode.RightShift => Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift),
        _ => Input.GetKey(key)
    };
}
