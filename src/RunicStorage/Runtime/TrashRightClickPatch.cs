/*
 * Harmony prefix ordered early on InventoryGrid.OnRightDown; when the trash claims the click or
 * throws, it returns false, skipping the game's handler.
 */
using System;
using HarmonyLib;
using RunicStorage.Engine;
using UnityEngine;

namespace RunicStorage.Runtime;

[HarmonyPatch(typeof(InventoryGrid), "OnRightDown", new[] { typeof(UIInputHandler) })]
internal static class TrashRightClickPatch
{
    [HarmonyPriority(900)]
    [HarmonyBefore("lannenex.RunicInventory")]
    private static bool Prefix(InventoryGrid __instance, UIInputHandler __0)
    {
        try { return !(InventoryTrash.Active?.OnRightDown(__instance, __0) ?? false); }
        catch (Exception error) { Plugin.Log.LogError("Trash selection rejected: " + error); return false; }
    }
}
