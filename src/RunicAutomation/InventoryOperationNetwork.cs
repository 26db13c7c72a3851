using System;
using System.Collections.Generic;
using RunicAutomation.Operations;

namespace RunicAutomation;

/// <summary>
/// Client transport: a request travels as a routed RPC to the server peer and its answer comes
/// back as another, so even a host sees the result on a later frame.
/// </summary>
internal static class InventoryOperationNetwork
{
    internal const string RequestRpc = "RunicAutomation.Request", ResultRpc = "RunicAutomation.Result";
    private static readonly Dictionary<string, Action<int, string, byte[]>> Pending = new();
    private static ZRoutedRpc registered;

    /// <summary>
    /// True while a world's network runs; registers both RPCs once per RPC instance. Requests of an
    /// earlier instance can no longer be answered, so they end as Denied.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            if (registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance;
                var lost = new List<Action<int, string, byte[]>>(Pending.Values);
                Pending.Clear();
                registered.Register(RequestRpc, SharedOperationHost.Receive);
                registered.Register(ResultRpc, Result);
                foreach (var completed in lost) completed?.Invoke((int)OperationStatus.Denied, "network-reset", Array.Empty<byte>());
            }
            return true;
        }
    }

    /// <summary>
    /// False means not sent: no network, no id, or the id is already waiting.
    /// </summary>
    internal static bool Send(string worldUid, string requestId, string kind, byte[] payload,
        Action<int, string, byte[]> completed)
    {
        if (!Ready || requestId == null || Pending.ContainsKey(requestId)) return false;
        ZPackage package = new();
        package.Write(worldUid ?? ""); package.Write(requestId); package.Write(kind ?? "");
        package.Write(payload ?? Array.Empty<byte>());
        Pending[requestId] = completed;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeerID(), RequestRpc, package);
        return true;
    }

    /// <summary>
    /// Forgets the callback, so a late answer is dropped.
    /// </summary>
    internal static void CancelQuery(string requestId) { if (requestId != null) Pending.Remove(requestId); }

    private static void Result(long sender, ZPackage package)
    {
        string id = package.ReadString();
        int status = package.ReadInt();
        string reason = package.ReadString();
        byte[] result = package.ReadByteArray();
        if (Pending.Remove(id, out var completed)) completed?.Invoke(status, reason, result);
    }
}
