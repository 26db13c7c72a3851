using System;
using System.Security.Cryptography;
using System.Text;

namespace RunicAutomation.Operations;

/// <summary>
/// One request as the server sees it; Actor is the sender's peer id (invariant text).
/// </summary>
internal sealed class OperationRequest
{
    internal string Id, Kind, Actor;
    internal byte[] Payload;

    /// <summary>
    /// Lowercase SHA-256 hex: always 64 characters and the same on every peer.
    /// </summary>
    internal static string Hash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));
}

/// <summary>
/// The answer kept for a request id; Print tells a repeat from a different request reusing the id.
/// </summary>
internal sealed class OperationRecord
{
    internal string Key, Print, Reason;
    internal OperationStatus Status;
    internal byte[] Result;
    /// <summary>
    /// A deferred (Busy) answer may be retried under the same id; every other answer is final.
    /// </summary>
    internal bool Terminal => Status is not (OperationStatus.Queued or OperationStatus.Busy);
}

/// <summary>
/// Compare-and-swap writes (endpoint, expected, replacement) and the payload returned to the
/// requester.
/// </summary>
internal sealed class OperationPlan
{
    internal Tuple<string, byte[], byte[]>[] Writes;
    internal byte[] Result;
}

/// <summary>
/// Denies a request; the message is the reason code the client receives unchanged.
/// </summary>
internal sealed class OperationRejectedException : Exception
{
    internal OperationRejectedException(string reason) : base(reason) => Data["Runic.OperationDisposition"] = "rejected";
}

/// <summary>
/// The request cannot be planned yet (state still being obtained); it answers Busy.
/// </summary>
internal sealed class OperationDeferredException : Exception
{
    internal OperationDeferredException(string reason) : base(reason) => Data["Runic.OperationDisposition"] = "deferred";
}
