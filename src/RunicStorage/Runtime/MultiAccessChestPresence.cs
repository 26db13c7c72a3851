/*
 * Tracks which players have a chest open, so every client can show it as in use. On the client,
 * Tick compares the chest currently shown through the runic view with the chest from the previous
 * tick. When it changes, Tick sends a close query for the old chest, and while a chest stays open
 * it sends a heartbeat query every two seconds. On the server, Plan records each viewer with an
 * expiry six seconds ahead. Update then prunes viewers and writes a single 0/1 flag onto the chest
 * ZDO. The flag is force-sent only when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicAutomation;
using RunicAutomation.Operations;
using UnityEngine;

namespace RunicStorage.Runtime;

internal static class MultiAccessChestPresence
{
    /// <summary>
    /// Holds 1 while at least one viewer remains and 0 otherwise; the lid visual reads it.
    /// </summary>
    internal const string ViewerKey = "runic.storage.viewers.v2";
    private const string Kind = "storage.viewer.v2";
    /// <summary>
    /// Server-side map from chest id to actor and expiry time, in realtimeSinceStartup seconds.
    /// </summary>
    private static readonly Dictionary<ZDOID, Dictionary<string, float>> Viewers = new();
    private static ZDOID lastChest;
    private static float nextHeartbeat;
    /// <summary>
    /// At most one heartbeat and one close request are tracked at a time; each slot is emptied by
    /// its completion callback or by Cancel.
    /// </summary>
    private static PresenceRequest pendingHeartbeat, pendingClose;
    private sealed class PresenceRequest
    {
        internal string Id, World;
        internal ZDOID Chest;
        internal bool Open, Sent;
        internal float Retry;
    }

    internal static void Register()
    {
        SharedOperationHost.RegisterQuery(Kind, Authorize, Plan);
    }

    /// <summary>
    /// Reads the chest id and then the open flag; a chest that ZDOMan cannot resolve is rejected.
    /// </summary>
    private static Tuple<ZDO, bool> Decode(byte[] bytes)
    {
        var p = new ZPackage(bytes); var z = ZDOMan.instance.GetZDO(p.ReadZDOID());
        var open = p.ReadBool(); OperationPacket.End(p);
        if (z == null) throw new OperationRejectedException("chest-unavailable");
        return Tuple.Create(z, open);
    }

    /// <summary>
    /// Returns null to allow the query or a reason string to refuse it; any decode failure becomes
    /// a generic rejection.
    /// </summary>
    private static string Authorize(string actor, byte[] bytes)
    {
        try
        {
            var request = Decode(bytes);
            return NetworkInventoryAccess.CanAccess(actor, request.Item1, 5f,
                true, false, out var reason) ? null : reason;
        }
        catch { return "invalid-viewer-request"; }
    }

    /// <summary>
    /// An open flag sets the actor's expiry to six seconds from now, so a heartbeat every two
    /// seconds keeps the entry alive with margin. A close removes the actor. Plan returns no
    /// sub-operations and an empty result.
    /// </summary>
    private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(string actor, byte[] bytes,
        Func<string, byte[]> _)
    {
        var request = Decode(bytes);
        var id = request.Item1.m_uid;
        if (!Viewers.TryGetValue(id, out var actors)) Viewers[id] = actors = new Dictionary<string, float>();
        if (request.Item2) actors[actor] = Time.realtimeSinceStartup + 6;
        else actors.Remove(actor);
        Update(id, actors);
        return Tuple.Create(Array.Empty<Tuple<string, byte[], byte[]>>(), Array.Empty<byte>());
    }

    /// <summary>
    /// Removes actors whose expiry has passed or whose position cannot be resolved, then collapses
    /// the rest to a 0/1 flag. For example, if one of two viewers expires, the count stays 1, the
    /// ZDO value is unchanged and nothing is sent.
    /// </summary>
    private static void Update(ZDOID id, Dictionary<string, float> actors)
    {
        var z = ZDOMan.instance.GetZDO(id);
        // The chest no longer exists, so its viewer entry is dropped.
        if (z == null) { Viewers.Remove(id); return; }
        foreach (var actor in actors.Where(x =>
            x.Value < Time.realtimeSinceStartup ||
            !NetworkInventoryAccess.TryPosition(x.Key, out _, out _)).Select(x => x.Key).ToArray())
            actors.Remove(actor);
        var count = actors.Count > 0 ? 1 : 0;
        if (z.GetInt(ViewerKey) != count) { z.Set(ViewerKey, count);
            ZDOMan.instance.ForceSendZDO(id); }
        if (count == 0) Viewers.Remove(id);
    }

    /// <summary>
    /// Only the server prunes every chest each tick; the client part below runs on every peer that
    /// has a local player.
    /// </summary>
    internal static void Tick()
    {
        if (!InventoryOperationNetwork.Ready) return;
        if (ZNet.instance.IsServer())
            foreach (var item in Viewers.ToArray()) Update(item.Key, item.Value);
        var view = MultiAccessChestView.Opened;
        // Resolves to ZDOID.None when the view is not runic, cannot be viewed, or the local player
        // is dead or missing.
        var chest = MultiAccessChestView.IsRunicView(view) && MultiAccessChestView.CanView(view) &&
                    Player.m_localPlayer?.IsDead() == false ? ContainerAuthority.View(view).GetZDO().m_uid : ZDOID.None;
        // A change cancels both pending queries, queues a close for the previous chest, and resets
        // the timer so the new chest's heartbeat goes out at once.
        if (lastChest != chest)
        {
            Cancel(ref pendingHeartbeat); Cancel(ref pendingClose);
            if (!lastChest.IsNone()) pendingClose = Create(lastChest, false);
            lastChest = chest; nextHeartbeat = 0;
        }
        // A new heartbeat waits until the previous one has completed and two seconds have passed
        // since it was created.
        if (!chest.IsNone() && pendingHeartbeat == null && Time.realtimeSinceStartup >= nextHeartbeat)
        {
            nextHeartbeat = Time.realtimeSinceStartup + 2; pendingHeartbeat = Create(chest, true);
        }
        Send(pendingClose); Send(pendingHeartbeat);
    }

    private static PresenceRequest Create(ZDOID id, bool open)
    {
        return new PresenceRequest { Id = Guid.NewGuid().ToString("N"),
            Chest = id, Open = open, World = ZNet.instance.GetWorldUID().ToString(
                System.Globalization.CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// Resends every 0.25 seconds until the network accepts the query. The callback only empties a
    /// slot that still holds this exact request, so a request that Cancel has already replaced does
    /// not clear its successor.
    /// </summary>
    private static void Send(PresenceRequest request)
    {
        if (request == null || request.Sent || Time.realtimeSinceStartup < request.Retry) return;
        request.Retry = Time.realtimeSinceStartup + .25f;
        var p = new ZPackage(); p.Write(request.Chest); p.Write(request.Open);
        request.Sent = InventoryOperationNetwork.Send(request.World, request.Id, Kind, p.GetArray(),
            (_, __, ___) => { if (pendingHeartbeat == request) pendingHeartbeat = null;
                if (pendingClose == request) pendingClose = null; });
    }

    private static void Cancel(ref PresenceRequest request)
    {
        if (request != null) InventoryOperationNetwork.CancelQuery(request.Id);
        request = null;
    }

    /// <summary>
    /// Resets all client and server presence state, for example when the world shuts down.
    /// </summary>
    internal static void Clear()
    {
        Cancel(ref pendingHeartbeat); Cancel(ref pendingClose);
        Viewers.Clear(); lastChest = ZDOID.None; nextHeartbeat = 0;
    }
}
