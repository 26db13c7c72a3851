/*
 * Harmony prefixes on Container that return false to skip the game's own method: Save for
 * supported chests tracked by the managed ledger, and the open, stack and take-all requests for
 * every supported chest.
 */
using HarmonyLib;
namespace RunicStorage.Runtime;
[HarmonyPatch(typeof(Container), "Save")]
static class MultiAccessStopNativeInventoryWrite
{
    /// <summary>
    /// Save runs unless the chest is supported and its ZDO is in the ledger.
    /// </summary>
    static bool Prefix(Container __instance) => !MultiAccessChestView.Supported(__instance) || !RunicAutomation.Operations.ManagedChestLedger.Managed(RunicAutomation.ContainerAuthority.View(__instance)?.GetZDO());
}

[HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
static class MultiAccessNoOpenHandoff
{
    /// <summary>
    /// Only unsupported chests reach the game's open request handling.
    /// </summary>
    static bool Prefix(Container __instance) => !MultiAccessChestView.Supported(__instance);
}

[HarmonyPatch(typeof(Container), "RPC_RequestStack")]
static class MultiAccessNoStackHandoff
{
    static bool Prefix(Container __instance) => !MultiAccessChestView.Supported(__instance);
}

[HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
static class MultiAccessNoTakeAllHandoff
{
    static bool Prefix(Container __instance) => !MultiAccessChestView.Supported(__instance);
}
