/*
 * Declares one getter that an operation handler implements to report a revision-guarded flag.
 */
namespace RunicAutomation.Operations;

internal interface IRevisionGuardedOperationHandler
{
    bool RevisionGuarded { get; }
}
