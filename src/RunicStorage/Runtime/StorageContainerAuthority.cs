using RunicAutomation;

namespace RunicStorage.Runtime;

internal static class StorageContainerAuthority
{
    /// <summary>
    /// The storage policy's owned check: the chest's inventory when this peer owns it (or when
    /// foreign owners are allowed); exactType leaves out Container subclasses as the view does.
    /// </summary>
    internal static bool TryGetOwnedInventory(Container chest, bool allowForeign, out Inventory inventory, bool exactType)
    {
        inventory = chest != null && (!exactType || chest.GetType() == typeof(Container)) &&
            (allowForeign || ContainerAuthority.View(chest)?.IsOwner() == true) ? chest.GetInventory() : null;
        return inventory != null;
    }
}
