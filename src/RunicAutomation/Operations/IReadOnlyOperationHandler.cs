/*
 * Declares one getter that an operation handler implements to report a read-only flag.
 */
namespace RunicAutomation.Operations;

internal interface IReadOnlyOperationHandler
{
    bool ReadOnly { get; }
}
