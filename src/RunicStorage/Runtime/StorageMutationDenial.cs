/*
 * Lists four mutation denial codes; None is zero, the default value.
 */
namespace RunicStorage.Runtime;

internal enum StorageMutationDenial
{
    None = 0,
    InvalidOwner = 1,
    RecoveryRequired = 2,
    OperationActive = 3,
}
