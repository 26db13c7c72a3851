using RunicStorage.Engine;

namespace RunicStorage.Runtime;

/// <summary>
/// Player-facing words for actions that did not run. Null means the player already knows why
/// (the mod is off, or another window has the keyboard), so nothing is shown.
/// </summary>
internal static class StorageActionDiagnostics
{
    internal static string RouteFeedback(StorageRouteReason reason) => reason switch
    {
        StorageRouteReason.DraggedItem => "Put down the item you are dragging first.",
        StorageRouteReason.StoreOpen => "Close the trader first.",
        StorageRouteReason.MapOpen => "Close the map first.",
        StorageRouteReason.InventoryOpen => "Close the inventory first.",
        StorageRouteReason.SortRequiresOpenedContainer => "Open a chest to sort it.",
        StorageRouteReason.StoreAllRequiresOpenedContainer => "Open a chest to store your items in it.",
        StorageRouteReason.HostAuthorityRequired => "Storage is not connected yet. Try again in a moment.",
        StorageRouteReason.LocalPlayerOwnershipRequired => "Your inventory is busy. Try again in a moment.",
        _ => null,
    };

    /// <summary>
    /// Only the no-ops found before anything is sent; the server's reasons have their own texts.
    /// </summary>
    internal static string QuickStackFeedback(QuickStackNoOpReason reason) => reason switch
    {
        QuickStackNoOpReason.InventoryEmpty => "Quick Stack: you carry nothing to store.",
        QuickStackNoOpReason.AllStacksProtected => "Quick Stack: every carried stack is protected (hotbar, equipped, quest, reserved or locked).",
        _ => null,
    };
}
