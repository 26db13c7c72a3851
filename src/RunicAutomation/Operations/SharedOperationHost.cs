/*
 * Runs registered operations on the server, all or nothing, and answers each request with its
 * outcome. Receive decodes a routed package, Execute checks the world and the journal, and Run
 * asks the handler for its kind to authorize and then plan. Apply then commits the planned
 * compare-exchange writes through Endpoints, and Receive sends the record back to the sender.
 * Handlers, Journal and Endpoints are static state shared by every call; kinds must be registered
 * before their requests arrive, and any other kind is denied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RunicAutomation.Operations;

/// <summary>
/// Server side: checks a request in a fixed order (world, id, kind, Authorize, Plan) and applies
/// the planned writes all or nothing, then answers the sender with the recorded outcome.
/// </summary>
internal static class SharedOperationHost
{
    /// <summary>
    /// One handler per kind; registering a kind a second time replaces the first handler.
    /// </summary>
    private static readonly Dictionary<string, IOwnerOperationHandler> Handlers = new();
    /// <summary>
    /// Journal and Endpoints are fields rather than constants, so another journal or store can be
    /// put in their place.
    /// </summary>
    internal static IOperationJournal Journal = new MemoryOperationJournal();
    internal static IOperationEndpoints Endpoints = new FileOperationEndpoints();

    internal static void Register(string kind, Func<string, byte[], string> authorize,
        Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan) =>
        Handlers[kind] = new RegisteredOperationHandler(authorize, plan, false);

    /// <summary>
    /// Queries may only read: a query plan that returns writes is denied.
    /// </summary>
    internal static void RegisterQuery(string kind, Func<string, byte[], string> authorize,
        Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan) =>
        Handlers[kind] = new RegisteredOperationHandler(authorize, plan, true);

    /// <summary>
    /// A package that fails to decode is dropped without any reply; otherwise the fields are read
    /// in the order world, id, kind, payload, and the actor is the sender's id as invariant text.
    /// </summary>
    internal static void Receive(long sender, ZPackage package)
    {
        string world;
        OperationRequest request;
        try
        {
            world = package.ReadString();
            request = new OperationRequest { Id = package.ReadString(), Kind = package.ReadString(),
                Payload = package.ReadByteArray(), Actor = sender.ToString(CultureInfo.InvariantCulture) };
        }
        catch (Exception) { return; }
        OperationRecord answer = Execute(world, request);
        ZPackage reply = new();
        // The reply holds the id, the status as an int, the reason ("" when null) and the result
        // (empty when null).
        reply.Write(request.Id); reply.Write((int)answer.Status); reply.Write(answer.Reason ?? "");
        reply.Write(answer.Result ?? Array.Empty<byte>());
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, InventoryOperationNetwork.ResultRpc, reply);
    }

    internal static OperationRecord Execute(string world, OperationRequest request)
    {
        // The fingerprint covers kind, actor and payload, so an id reused for a different request
        // is told apart from a plain retry.
        string print = OperationRequest.Hash(request.Kind + "\n" + request.Actor + "\n" + Convert.ToBase64String(request.Payload));
        OperationRecord Answer(OperationStatus status, string reason, byte[] result = null) =>
            new() { Key = request.Id, Print = print, Status = status, Reason = reason, Result = result };
        if (world != ZNet.instance?.GetWorldUID().ToString(CultureInfo.InvariantCulture))
            return Answer(OperationStatus.WrongWorld, "wrong-world");
        OperationRecord known = Journal.Find(request.Id);
        // A conflicting id is answered without touching the journal, so the first record under
        // that id stays.
        if (known != null && known.Print != print) return Answer(OperationStatus.IdConflict, "request-id-conflict");
        // A finished request is answered again from its record and not rerun; a known request that
        // is not terminal runs again.
        if (known is { Terminal: true }) return known;
        OperationRecord record = Run(request, Answer);
        Journal.Save(record);
        return record;
    }

    private static OperationRecord Run(OperationRequest request, Func<OperationStatus, string, byte[], OperationRecord> answer)
    {
        if (!Handlers.TryGetValue(request.Kind, out var handler)) return answer(OperationStatus.Denied, "unknown-operation", null);
        try
        {
            // The handler allows a request by giving a null reason; any other reason denies it.
            if (!handler.Authorize(request, out string reason)) return answer(OperationStatus.Denied, reason ?? "denied", null);
            OperationPlan plan = handler.Plan(request, Endpoints);
            var writes = plan.Writes ?? Array.Empty<Tuple<string, byte[], byte[]>>();
            // A query that plans even one write is denied, and nothing is written.
            if (writes.Length > 0 && handler is IReadOnlyOperationHandler { ReadOnly: true })
                return answer(OperationStatus.Denied, "read-only-operation", null);
            return Apply(writes) ? answer(OperationStatus.Committed, null, plan.Result)
                : answer(OperationStatus.Denied, "operation-conflict", null);
        }
        catch (Exception error)
        {
            // A handler marks an exception with this Data entry: "deferred" gives Busy and
            // "rejected" gives Denied, both with the exception's message; anything else is
            // reported only as "operation-failed".
            string disposition = error.Data["Runic.OperationDisposition"] as string;
            return disposition == "deferred" ? answer(OperationStatus.Busy, error.Message, null)
                : answer(OperationStatus.Denied, disposition == "rejected" ? error.Message : "operation-failed", null);
        }
    }

    /// <summary>
    /// Every expected value is checked before anything is written; should a swap still fail, the
    /// swaps already made are reverted so the operation stays all or nothing.
    /// </summary>
    private static bool Apply(Tuple<string, byte[], byte[]>[] writes)
    {
        // Each write is (key, expected, new). Duplicate keys fail the batch, and every expected
        // value is compared before anything is written; an empty batch succeeds.
        if (writes.Select(w => w.Item1).Distinct().Count() != writes.Length ||
            writes.Any(w => !OwnerOperationQueue.Same(Endpoints.Read(w.Item1), w.Item2))) return false;
        for (int i = 0; i < writes.Length; i++)
            if (!Endpoints.CompareExchange(writes[i].Item1, writes[i].Item2, writes[i].Item3))
            {
                while (--i >= 0) Endpoints.CompareExchange(writes[i].Item1, writes[i].Item3, writes[i].Item2);
                return false;
            }
        return true;
    }
}

/// <summary>
/// Adapts the mod's authorize/plan delegates to the handler interfaces the host runs.
/// </summary>
internal sealed class RegisteredOperationHandler(Func<string, byte[], string> authorize,
    Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan, bool readOnly)
    : IOwnerOperationHandler, IReadOnlyOperationHandler
{
    public bool ReadOnly => readOnly;

    /// <summary>
    /// The delegate returns a reason to deny, or null to allow.
    /// </summary>
    public bool Authorize(OperationRequest request, out string reason) =>
        (reason = authorize(request.Actor, request.Payload)) == null;

    public OperationPlan Plan(OperationRequest request, IOperationEndpoints endpoints)
    {
        // The plan delegate reads current values through the endpoints; the first item it returns
        // is the writes and the second the result.
        var planned = plan(request.Actor, request.Payload, endpoints.Read);
        return new OperationPlan { Writes = planned.Item1, Result = planned.Item2 };
    }
}

/// <summary>
/// In-memory journal: enough to answer a repeated id once with the same outcome. The oldest
/// final answers beyond a few hundred are forgotten.
/// </summary>
internal sealed class MemoryOperationJournal : IOperationJournal, ICompactOperationJournal
{
    /// <summary>
    /// Keeps insertion order, so the oldest records come first when trimming.
    /// </summary>
    private readonly OrderedDictionary<string, OperationRecord> records = new();

    public OperationRecord Find(string key) => key != null && records.TryGetValue(key, out var record) ? record : null;
    public IEnumerable<OperationRecord> Pending() => records.Values.Where(r => !r.Terminal);

    public void Save(OperationRecord record)
    {
        records[record.Key] = record;
        // Past 512 records, the oldest (count - 384) are examined, and only terminal ones are
        // removed: at 513, the oldest 129. Pending records stay, so the count can remain above
        // 384.
        if (records.Count > 512)
            foreach (string key in records.Keys.Take(records.Count - 384).ToList()) ForgetTerminal(key);
    }

    public void ForgetTerminal(string key)
    {
        if (Find(key) is { Terminal: true }) records.Remove(key);
    }
}
