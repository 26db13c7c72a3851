/*
 * Lists seven explicitly numbered statuses an automation operation can take, with Queued as zero.
 */
namespace RunicAutomation.Operations;

internal enum OperationStatus
{
    Queued = 0,
    Busy = 1,
    Committed = 2,
    Denied = 3,
    RecoveryPending = 4,
    IdConflict = 5,
    WrongWorld = 6,
}
