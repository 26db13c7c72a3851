using System;
using System.Collections.Generic;

namespace RunicAutomation;

/// <summary>
/// One process-wide gate, so only one local inventory mutation runs at a time. Inventories whose
/// recovery failed stay blocked, because their state can no longer be proven.
/// </summary>
internal static class MutationGate
{
    private static readonly HashSet<Inventory> Blocked = new();
    internal static MutationLease Current { get; private set; }

    internal static bool TryBegin(string owner, out MutationLease lease)
    {
        lease = Current == null ? Current = new MutationLease(owner) : null;
        return lease != null;
    }

    internal static bool IsBlocked(Inventory inventory) => inventory != null && Blocked.Contains(inventory);
    internal static void Block(Inventory inventory) { if (inventory != null) Blocked.Add(inventory); }
    internal static void Release(MutationLease lease) { if (Current == lease) Current = null; }
}

/// <summary>
/// The held gate: records the inventories an operation touches (a set, so tracking twice is
/// harmless) and how it ended; Dispose frees the gate whether or not Complete ran.
/// </summary>
internal sealed class MutationLease : IDisposable
{
    internal MutationLease(string owner) => Owner = owner;
    internal string Owner { get; }
    internal HashSet<Inventory> Tracked { get; } = new();
    internal MutationOutcome? Outcome { get; private set; }
    internal void Track(Inventory inventory) { if (inventory != null) Tracked.Add(inventory); }
    internal void Complete(MutationOutcome outcome) => Outcome = outcome;
    public void Dispose() => MutationGate.Release(this);
}

/// <summary>
/// A failed mutation whose rollback could not be proven; the inventories need inspection.
/// </summary>
internal sealed class MutationIndeterminateException : Exception
{
    internal MutationIndeterminateException(string message, Exception inner) : base(message, inner) { }
}
