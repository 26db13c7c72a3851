/*
 * Wraps a shared "storage" lease from MutationGate for the local player's inventory. TryBegin
 * checks ownership, then whether the inventory is blocked, then acquires the gate, and sets an out
 * denial value to the first check that failed. Covers lets callers confirm that the lease is still
 * held for a given player and inventory. Dispose releases the shared lease exactly once.
 */
using System;
using System.Threading;
using RunicAutomation;

namespace RunicStorage.Runtime;

/// <summary>Owns local vanilla inventory mutation across awaited sort, sync, and save work.</summary>
internal sealed class StorageMutationLease : IDisposable
{
    private readonly MutationLease _shared;
    /// <summary>
    /// 1 while the lease is held; the first Dispose sets it to 0, after which Covers returns false.
    /// </summary>
    private int _owned = 1;

    private StorageMutationLease(Player player, MutationLease shared, bool trackPlayer)
    {
        _shared = shared;
        Player = player;
        Inventory = player.GetInventory();
        if (trackPlayer) _shared.Track(Inventory);
    }

    internal Player Player { get; }
    internal Inventory Inventory { get; }

    internal static bool TryBegin(Player player, out StorageMutationLease? lease)
    {
        return TryBegin(player, out lease, out _);
    }

    internal static bool TryBegin(Player player, out StorageMutationLease? lease,
        out StorageMutationDenial denial, bool trackPlayer = true)
    {
        lease = null;
        // Each denial is assigned before its check, so a false return reports the step that
        // failed; for example, a remote player yields InvalidOwner.
        denial = StorageMutationDenial.InvalidOwner;
        if (player == null || player != Player.m_localPlayer || !player.IsOwner()) return false;
        denial = StorageMutationDenial.RecoveryRequired;
        // When trackPlayer is false, the blocked-inventory check is skipped along with Track.
        if (trackPlayer && MutationGate.IsBlocked(player.GetInventory())) return false;
        denial = StorageMutationDenial.OperationActive;
        if (!MutationGate.TryBegin("storage", out var shared)) return false;
        try
        {
            lease = new StorageMutationLease(player, shared, trackPlayer);
        }
        catch
        {
            shared.Dispose();
            throw;
        }

        denial = StorageMutationDenial.None;
        return true;
    }

    internal bool Covers(Player player, Inventory inventory)
    {
        return Volatile.Read(ref _owned) == 1 && Player == player && Inventory == inventory;
    }

    public void Dispose()
    {
        // The exchange lets only the first of several or concurrent Dispose calls reach the shared
        // lease.
        if (Interlocked.Exchange(ref _owned, 0) != 1) return;
        _shared.Dispose();
    }
}
