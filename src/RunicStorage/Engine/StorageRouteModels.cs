namespace RunicStorage.Engine;

/// <summary>
/// One selected action and the input it came from. The empty request (None) is what Select returns
/// when no edge is set, and Route never blocks it.
/// </summary>
internal readonly record struct StorageActionRequest(StorageActionKind Action, StorageInputOrigin Origin)
{
    internal bool IsPresent => Action != StorageActionKind.None;
}

/// <summary>
/// What Route decided for a request; the reason is None unless the route is blocked.
/// </summary>
internal readonly record struct StorageRouteDecision(StorageRouteOutcome Outcome, StorageActionRequest Request, StorageRouteReason Reason);

/// <summary>
/// A snapshot of this frame's gating conditions, taken once so every check of one route sees the
/// same state. MutationAuthorityAvailable is the storage authority being reachable;
/// LocalPlayerOwnershipAvailable is the local player owning its own inventory.
/// </summary>
internal readonly record struct StorageRouteContext(bool Enabled, bool GameplayInputBlocked, bool DraggedItem, bool StoreOpen,
    bool MapOpen, bool LocalPlayerOwnershipAvailable, bool MutationAuthorityAvailable, bool InventoryOpen, bool OpenedContainer);
