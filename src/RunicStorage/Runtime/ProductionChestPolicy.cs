/*
 * Builds per-chest sorting roles from the link records of a separately loaded RunicProduction
 * assembly, reached only through reflection. Read walks production stations near a point, reads
 * each station's links for roles 1 to 4, and matches each link to one of the given chest ZDOs.
 * Roles 1 and 2 add the item ids the station consumes to that chest's Inputs, while roles 3 and 4
 * mark the chest Excluded. Rank then places input items first and everything else last, and
 * Signature gives a stable text key for the resulting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RunicAutomation.Operations;
using UnityEngine;

namespace RunicStorage.Runtime;

// SmartSort treats Production's read-only link snapshots as an optional role service.
internal sealed class ProductionChestPolicy
{
    /// <summary>
    /// Set by any role 3 or 4 link; Read never clears it, and Inputs may still be filled by other
    /// links to the same chest.
    /// </summary>
    internal bool Excluded;
    internal readonly HashSet<string> Inputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorting makes the key independent of insertion order: Excluded false with Inputs {Wood,
    /// Coal} gives "input:Coal,Wood".
    /// </summary>
    internal string Signature => (Excluded ? "excluded:" : "input:") + string.Join(",", Inputs.OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// Only two ranks exist, so listed inputs are not ordered among themselves.
    /// </summary>
    internal int Rank(ItemDrop.ItemData item)
    {
        var id = ValheimContainerIdentity.ResourceId(item);
        return Inputs.Contains(id) ? 0 : int.MaxValue;
    }

    internal static Dictionary<ZDOID, ProductionChestPolicy> Read(IReadOnlyList<ZDO> chests, Vector3 center, float radius)
    {
        var result = new Dictionary<ZDOID, ProductionChestPolicy>();
        // The assembly is looked up by simple name at runtime, so nothing breaks when it is not
        // loaded.
        var production = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "RunicProduction");
        if (production is null || chests.Count == 0) return result;
        try
        {
            // throwOnError true makes a renamed or missing type throw, and the catch below wraps
            // it.
            var storeType = production.GetType("RunicProduction.Integration.ProductionRoleLinkCatalogStore", true);
            var roleType = production.GetType("RunicProduction.Contracts.ProductionLinkRole", true);
            var readMethod = AccessTools.Method(storeType, "ReadWithLegacy");
            // The search reaches 30 units past radius, so a station just outside the area whose
            // linked chests lie inside it still counts.
            foreach (var station in NetworkInventoryAccess.Nearby(center, radius + 30f))
            {
                var prefab = ZNetScene.instance.GetPrefab(station.GetPrefab());
                // Only prefabs carrying one of these six station components are read. Beehive
                // passes this filter, but Accepted adds nothing for it, so its links give a chest
                // an empty Inputs set.
                if (prefab == null || (!prefab.GetComponent<Fireplace>() && !prefab.GetComponent<Smelter>() && !prefab.GetComponent<CookingStation>() && !prefab.GetComponent<Fermenter>() && !prefab.GetComponent<CraftingStation>() && !prefab.GetComponent<Beehive>())) continue;
                for (var roleNumber = 1; roleNumber <= 4; roleNumber++)
                {
                    // The third slot is the out parameter; after Invoke, args[2] holds the catalog
                    // whose Links are read next.
                    var args = new object?[] { station, Enum.ToObject(roleType, roleNumber), null };
                    // Any status other than "Valid" aborts the whole read instead of returning a
                    // partial map.
                    if (readMethod.Invoke(null, args)!.ToString() != "Valid") throw new InvalidOperationException("Production links could not be read for SmartSort.");
                    foreach (var link in (System.Collections.IEnumerable)AccessTools.Property(args[2]!.GetType(), "Links").GetValue(args[2])!)
                    {
                        var linkType = link.GetType();
                        var token = (string)AccessTools.Field(linkType, "TargetToken").GetValue(link)!;
                        var prefabHash = (int)AccessTools.Field(linkType, "TargetPrefabHash").GetValue(link)!;
                        var id = (ZDOID)AccessTools.Field(linkType, "Target").GetValue(link)!;
                        var position = (Vector3)AccessTools.Field(linkType, "ExpectedPosition").GetValue(link)!;
                        // The prefab hash must match. Without a token, the link needs the same
                        // ZDOID and a position within 0.1 units: an offset of 0.05 gives
                        // sqrMagnitude 0.0025 < .01. With a token, the chest's stored token string
                        // must be equal.
                        foreach (var chest in chests.Where(c => c.GetPrefab() == prefabHash && (string.IsNullOrEmpty(token) ? c.m_uid == id && (c.GetPosition() - position).sqrMagnitude < .01f : c.GetString("runic.transactions.world-object.token") == token)))
                        {
                            if (!result.TryGetValue(chest.m_uid, out var policy)) result[chest.m_uid] = policy = new ProductionChestPolicy();
                            // Role 2 adds fuel only; role 1 adds fuel plus conversion and recipe
                            // inputs.
                            if (roleNumber >= 3) policy.Excluded = true;
                            else policy.Inputs.UnionWith(Accepted(prefab, roleNumber == 2));
                        }
                    }
                }
            }
        }
        catch (Exception exception) { throw new InvalidOperationException("SmartSort could not read Production chest roles: " + exception.GetBaseException().Message, exception); }
        return result;
    }

    /// <summary>
    /// Collects the prefab names of items the station consumes; fuelOnly drops every source except
    /// fuel.
    /// </summary>
    private static IEnumerable<string> Accepted(GameObject prefab, bool fuelOnly)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        void Add(ItemDrop? item) { if (item != null) ids.Add(Utils.GetPrefabName(item.gameObject)); }
        var fireplace = prefab.GetComponent<Fireplace>();
        var smelter = prefab.GetComponent<Smelter>();
        var cooking = prefab.GetComponent<CookingStation>();
        var fermenter = prefab.GetComponent<Fermenter>();
        var crafting = prefab.GetComponent<CraftingStation>();
        if (fireplace) Add(fireplace.m_fuelItem);
        if (smelter) { Add(smelter.m_fuelItem); if (!fuelOnly) foreach (var c in smelter.m_conversion) Add(c.m_from); }
        // Cooking fuel counts only when the station uses fuel.
        if (cooking) { if (cooking.m_useFuel) Add(cooking.m_fuelItem); if (!fuelOnly) foreach (var c in cooking.m_conversion) Add(c.m_from); }
        if (fermenter && !fuelOnly) foreach (var c in fermenter.m_conversion) Add(c.m_from);
        // Requires ObjectDB; without it, crafting stations add nothing. Recipes match by station
        // name, and resources used only for upgrades are skipped.
        if (crafting && !fuelOnly && ObjectDB.instance)
            foreach (var r in ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_craftingStation && r.m_craftingStation.m_name == crafting.m_name))
                foreach (var req in r.m_resources)
                    if (req.m_resItem && !req.m_upgraderResource) Add(req.m_resItem);
        return ids;
    }
}
