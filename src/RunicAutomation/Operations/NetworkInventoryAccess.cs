using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RunicAutomation.Operations;

/// <summary>
/// A supported inventory object as the network knows it.
/// </summary>
internal sealed class InventoryDescriptor
{
    internal ZDOID Id;
    internal int Width, Height;
    internal string Prefab;
}

/// <summary>
/// The server's view of actors and inventory objects: actors are found by the peer that owns
/// their player, chests by their loaded instance, and access runs every registered policy.
/// </summary>
internal static class NetworkInventoryAccess
{
    /// <summary>
    /// Every object in range, not only chests.
    /// </summary>
    internal static IEnumerable<ZDO> Nearby(Vector3 center, float radius) =>
        ZDOMan.instance?.GetObjectsNear(center, radius) ?? Enumerable.Empty<ZDO>();

    /// <summary>
    /// The local player comes first, as on a host every player object is owned by this peer.
    /// </summary>
    internal static bool TryPosition(string actor, out Player player, out Vector3 position)
    {
        player = Player.GetAllPlayers().OrderBy(p => p != Player.m_localPlayer).FirstOrDefault(p => p != null && p.gameObject.GetComponent<ZNetView>() is { } view &&
            view != null && view.GetZDO()?.GetOwner().ToString(CultureInfo.InvariantCulture) == actor);
        position = player != null ? player.transform.position : Vector3.zero;
        return player != null;
    }

    /// <summary>
    /// The loaded chest of exact type Container behind a ZDO, else null.
    /// </summary>
    internal static Container Chest(ZDO zdo)
    {
        ZNetView view = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        Container chest = view == null ? null : view.gameObject.GetComponent<Container>();
        return chest != null && chest.GetType() == typeof(Container) && chest.GetInventory() != null ? chest : null;
    }

    internal static InventoryDescriptor Descriptor(ZDO zdo) => Chest(zdo) is { } chest
        ? new InventoryDescriptor { Id = zdo.m_uid, Width = chest.GetInventory().GetWidth(),
            Height = chest.GetInventory().GetHeight(), Prefab = Utils.GetPrefabName(chest.gameObject) }
        : null;

    /// <summary>
    /// The reason names the first failed check; the policies see context "view" for viewers, else
    /// "operation".
    /// </summary>
    internal static bool CanAccess(string actor, ZDO target, float range, bool viewer, bool flash, out string reason)
    {
        Container chest = Chest(target);
        reason = chest == null ? "chest-unavailable"
            : !TryPosition(actor, out Player player, out Vector3 position) ? "actor-unavailable"
            : Vector3.Distance(position, chest.transform.position) > range ? "chest-out-of-range"
            : !ContainerAuthority.Allowed(chest, viewer ? "view" : "operation", player,
                long.Parse(actor, CultureInfo.InvariantCulture)) ? "chest-access-denied" : null;
        return reason == null;
    }
}
