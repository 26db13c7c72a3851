/*
 * Names reasons for a quick stack no-op, with None as the zero default.
 */
namespace RunicStorage.Engine;

internal enum QuickStackNoOpReason
{
    None = 0,
    InventoryEmpty = 1,
    AllStacksProtected = 2,
    NoAuthorizedContainers = 3,
    NoMatchingResources = 4,
    DestinationsUnavailable = 5,
}
