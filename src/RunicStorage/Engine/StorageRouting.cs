/*
 * Enumerates storage routing results: how a controller chord is reported or consumed, whether a
 * route executes or is blocked, and the named reason.
 */
namespace RunicStorage.Engine;

internal enum ControllerChordDisposition
{
    ReportWithoutConsume = 0,
    ExecuteAndConsume = 1,
    ReportAndConsume = 2,
}

internal enum StorageRouteOutcome
{
    None = 0,
    Execute = 1,
    Blocked = 2,
}

/// <summary>
/// None is zero, so an unset reason reads as None.
/// </summary>
internal enum StorageRouteReason
{
    None = 0,
    Disabled = 1,
    GameplayInputBlocked = 2,
    DraggedItem = 3,
    StoreOpen = 4,
    MapOpen = 5,
    InventoryOpen = 6,
    SortRequiresOpenedContainer = 7,
    HostAuthorityRequired = 8,
    LocalPlayerOwnershipRequired = 9,
    StoreAllRequiresOpenedContainer = 10,
}
