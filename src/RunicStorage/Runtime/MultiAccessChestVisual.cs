/*
 * Drives the per-frame ticks of the runic chest view and presence, and the chest lid visuals. Each
 * network update first ticks the view and then presence, so presence sees a view already dropped
 * in the same frame. The native in-use flag is not set for runic views. Instead, the lid shows as
 * open whenever the shared viewer flag is set or this client has the chest open in the runic view.
 */
using HarmonyLib;
using RunicAutomation;
using RunicAutomation.Operations;
using UnityEngine;

namespace RunicStorage.Runtime;

[HarmonyPatch(typeof(ZNet), "Update")]
internal static class MultiAccessPresenceTick
{
    private static void Postfix()
    {
        MultiAccessChestView.Tick();
        MultiAccessChestPresence.Tick();
    }
}

[HarmonyPatch(typeof(Container), "SetInUse")]
internal static class MultiAccessLocalInUse
{
    /// <summary>
    /// Skipping SetInUse leaves the native in-use state untouched for runic views; the presence
    /// flag drives the lid instead.
    /// </summary>
    private static bool Prefix(Container __instance, bool inUse, ref bool ___m_inUse, bool __runOriginal)
    {
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(__instance)) return true;
        return false;
    }
}

[HarmonyPatch(typeof(Container), "UpdateUseVisual")]
internal static class MultiAccessLidVisual
{
    private static void Postfix(Container __instance, bool __runOriginal)
    {
        // The postfix returns early unless the plugin is enabled, the chest has a ZDO, and either
        // some viewer is recorded or this client is showing it in the runic view.
        if (!__runOriginal || !(PluginConfig.Enabled?.Value ?? false) ||
            ContainerAuthority.View(__instance)?.GetZDO() is not { } zdo ||
            (zdo.GetInt(MultiAccessChestPresence.ViewerKey) == 0 &&
             !(MultiAccessChestView.IsRunicView(__instance) && MultiAccessChestView.Opened == __instance))) return;
        // The lid is forced open after the native visual update, so it overrides whatever the
        // native code chose.
        if (__instance.m_open != null) __instance.m_open.SetActive(true);
        if (__instance.m_closed != null) __instance.m_closed.SetActive(false);
    }
}
