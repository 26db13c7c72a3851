/*
 * Defines the possible results of a mutation, along with the contracts for a journal of operation
 * records and for endpoints whose bytes are read and compare-exchanged. It also declares owner
 * handlers that authorize and plan requests, and handlers that can be marked as background work.
 */
namespace RunicAutomation
{
    public enum MutationOutcome
    {
        RejectedWithoutChanges,
        Committed,
        RolledBack,
        Indeterminate
    }
}

namespace RunicAutomation.Operations
{
    using System.Collections.Generic;

    internal interface ICompactOperationJournal
    {
        void ForgetTerminal(string key);
    }

    internal interface IOperationJournal
    {
        OperationRecord Find(string key);
        IEnumerable<OperationRecord> Pending();
        void Save(OperationRecord record);
    }

    internal interface IOperationEndpoints
    {
        byte[] Read(string endpoint);
        bool CompareExchange(string endpoint, byte[] expected, byte[] replacement);
    }

    internal interface IOwnerOperationHandler
    {
        bool Authorize(OperationRequest request, out string reason);
        /// <summary>
        /// Planning receives the endpoints, so a handler can read current endpoint bytes while it
        /// builds the plan.
        /// </summary>
        OperationPlan Plan(OperationRequest request, IOperationEndpoints endpoints);
    }

    internal interface IBackgroundOperationHandler
    {
        bool Background { get; }
    }
}
