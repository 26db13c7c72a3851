/*
 * Lists nine storage move failure codes numbered 0 to 8, with None as zero.
 */
namespace RunicStorage.Runtime;

internal enum StorageMoveFailure
{
    None = 0,
    InvalidInput = 1,
    OwnershipChanged = 2,
    NoCapacity = 3,
    SnapshotInvalid = 4,
    UnsupportedDrawerMetadata = 5,
    MutationBusy = 6,
    RolledBack = 7,
    Indeterminate = 8,
}
