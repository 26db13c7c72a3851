/*
 * Backed by a byte; NotApplicable is zero, so it is the default.
 */
namespace RunicStorage.Engine;

internal enum StorageProtectionState : byte
{
    NotApplicable = 0,
    Unlocked = 1,
    Locked = 2,
}
