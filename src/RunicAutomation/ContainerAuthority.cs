using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RunicAutomation;

/// <summary>
/// Named access policies for chests; a chest is reachable through the framework only when every
/// registered policy allows it.
/// </summary>
internal static class ContainerAuthority
{
    private static readonly Dictionary<string, Func<Container, string, Player, long, bool>> Policies = new();
    private static readonly Dictionary<string, Func<Container, bool>> Owners = new();

    internal static void RegisterPolicy(string name, Func<Container, string, Player, long, bool> access,
        Func<Container, bool> owned) { Policies[name] = access; Owners[name] = owned; }

    internal static bool Allowed(Container chest, string context, Player principal, long sender) =>
        Policies.Values.All(access => access(chest, context, principal, sender));

    /// <summary>
    /// A chest is enrolled only while every policy says this peer holds its live inventory.
    /// </summary>
    internal static bool Owned(Container chest) => Owners.Values.All(owned => owned(chest));

    internal static ZNetView View(Container chest) => chest == null ? null : chest.gameObject.GetComponent<ZNetView>() is { } view && view != null ? view : null;

    /// <summary>
    /// The native rules a player must pass in person: alive, near, allowed by the chest and by any
    /// ward.
    /// </summary>
    internal static bool PlayerAccess(Container chest, string context, Player principal, long sender,
        float rangeMeters, bool flash) =>
        chest != null && principal != null && !principal.IsDead() &&
        Vector3.Distance(principal.transform.position, chest.transform.position) <= rangeMeters &&
        chest.CheckAccess(principal.GetPlayerID()) &&
        (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, flash, false));
}
