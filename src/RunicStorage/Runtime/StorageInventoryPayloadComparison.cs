/*
 * Decides whether a persisted inventory payload equals a freshly loaded one by passing both
 * through InventoryMetadataComparison.ForPayload and comparing the results byte by byte.
 */
using RunicAutomation.Operations;

namespace RunicStorage.Runtime;

internal static class StorageInventoryPayloadComparison
{
    internal static bool MatchesLoaded(byte[]? persisted, byte[]? loaded)
    {
        // A null on either side counts as a mismatch, even when both are null.
        if (persisted == null || loaded == null) return false;
        try
        {
            var persistedForComparison = ForComparison(persisted);
            var loadedForComparison = ForComparison(loaded);
            // A length difference settles the result before any bytes are compared.
            if (persistedForComparison.Length != loadedForComparison.Length) return false;
            for (var index = 0; index < persistedForComparison.Length; ++index)
                if (persistedForComparison[index] != loadedForComparison[index])
                    return false;

            return true;
        }
        catch
        {
            // Any exception while the payloads are normalised is reported as a mismatch instead of
            // being thrown.
            return false;
        }
    }

    internal static byte[] ForComparison(byte[] bytes)
    {
        return InventoryMetadataComparison.ForPayload(bytes);
    }
}
