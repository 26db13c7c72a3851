/*
 * Registers a "storage" policy with ContainerAuthority: the first delegate grants chest access
 * only while the plugin is enabled and PlayerAccess passes, and the second asks
 * StorageContainerAuthority.TryGetOwnedInventory about the chest.
 */
using RunicAutomation;
using UnityEngine;

namespace RunicStorage.Runtime;

internal static class StorageAuthorityPolicy
{
    internal static void Register()
    {
        // The configured range is clamped before PlayerAccess sees it, so 0 becomes 1 metre and 80
        // becomes 50.
        ContainerAuthority.RegisterPolicy("storage",
            (chest, context, principal, sender) => PluginConfig.Enabled.Value &&
                                                   ContainerAuthority.PlayerAccess(chest, context, principal, sender,
                                                       Mathf.Clamp(PluginConfig.RangeMeters.Value, 1f, 50f), false),
            chest => StorageContainerAuthority.TryGetOwnedInventory(chest, false,
                out _, true));
    }
}
