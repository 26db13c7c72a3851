/*
 * Decides whether a backpack cell belongs to another renderer, so that storage code leaves it in
 * place. Row markers in the player's custom data are checked first. An optional
 * EquipmentAndQuickSlots API, found by reflection and cached, is consulted next. Any exception
 * from that API counts as reserved, and the first one is logged as a warning.
 */
using System;
using System.Globalization;
using System.Reflection;
using RunicAutomation;

namespace RunicStorage.Runtime;

/// <summary>Optional preservation of backpack rows reserved by other Runic renderers.</summary>
internal static class StoragePlayerProtection
{
    /// <summary>
    /// Starts at -1 so the first RefreshOptionalApi call always scans; after that, the cached
    /// methods are reused until the loaded-assembly count changes.
    /// </summary>
    private static int assemblyCount = -1;
    private static MethodInfo? slotCell, visibleRows, fullHeight;
    /// <summary>
    /// Static, so the warning appears at most once per process.
    /// </summary>
    private static bool warned;

    internal static bool IsReserved(Player player, ItemDrop.ItemData? item)
    {
        if (player == null || item == null) return false;
        var inventory = player.GetInventory();
        // The item must be present in the player's inventory by reference; an equal item held
        // elsewhere returns false.
        if (inventory == null || !inventory.GetAllItems().Exists(candidate => ReferenceEquals(candidate, item)))
            return false;
        return IsReservedSlot(player, item.m_gridPos.x, item.m_gridPos.y);
    }

    internal static bool IsReservedSlot(Player player, int x, int row)
    {
        if (player == null) return false;
        var inventory = player.GetInventory();
        if (inventory == null) return false;
        var data = player.m_customData;
        if (data != null)
        {
            var quiverRows = TryRow(data, "runic.inventory.betterarchery.v1", out var quiverRow);
            // The quiver reservation covers two rows, quiverRow and quiverRow + 1.
            if (quiverRows && (row == quiverRow || row == quiverRow + 1)) return true;
            // When the backpack marker shares the quiver's start row, it is pushed past both
            // quiver rows: quiver 5 and backpack 5 reserve rows 5 and 6 for the quiver and row 7
            // for the backpack, while backpack 6 with quiver 5 stays at row 6.
            if (TryRow(data, "runic.inventory.extra-row.v1", out var backpack) &&
                row == backpack + (quiverRows && quiverRow == backpack ? 2 : 0))
                return true;
        }

        RefreshOptionalApi();
        // Without either API method, only the custom-data markers can reserve a cell.
        if (slotCell == null && visibleRows == null) return false;
        try
        {
            object? value;
            // The third slot receives the API's out string argument.
            var args = new object[] { x, row, null! };
            if (slotCell != null)
            {
                value = slotCell.Invoke(null, args);
                var reserved = value is bool b && b;
                if (reserved) return true;
            }

            // Rows from visible up to fullRows minus one are reserved when fullRows fits the
            // inventory; visible 4, full 6 and height 6 reserve rows 4 and 5.
            if (visibleRows is { } visibleMethod && fullHeight is { } fullMethod &&
                (value = visibleMethod.Invoke(null, null)) is int visible &&
                (value = fullMethod.Invoke(null, null)) is int fullRows &&
                visible > 0 && fullRows > visible && fullRows <= inventory.GetHeight() &&
                row >= visible && row < fullRows)
                return true;
        }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                Plugin.Log?.LogWarning(
                    "Optional quick-slot protection is unavailable; preserving those carried items: " +
                    e.GetBaseException().Message);
            }

            return true; // Ambiguity is asymmetric: preserve rather than rearrange protected cells.
        }

        return false;
    }

    private static bool TryRow(System.Collections.Generic.Dictionary<string, string> data, string key, out int row)
    {
        // NumberStyles.None rejects signs and whitespace, so "-1" and " 5" fail, as does "10"
        // because only rows 4 to 9 are accepted.
        row = -1;
        return data.TryGetValue(key, out var raw) &&
               int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out row) &&
               row is >= 4 and <= 9;
    }

    private static void RefreshOptionalApi()
    {
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        // The assembly count serves as a cheap signal for when to rescan.
        if (loadedAssemblies.Length == assemblyCount) return;
        assemblyCount = loadedAssemblies.Length;
        slotCell = null;
        visibleRows = null;
        fullHeight = null;
        foreach (var assembly in loadedAssemblies)
        {
            // The first assembly that exposes this type supplies all three methods, and any method
            // whose signature does not match stays null.
            var api = assembly.GetType("EquipmentAndQuickSlots.API", false);
            if (api == null) continue;
            slotCell = api.GetMethod("IsSlotCell", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(int), typeof(int), typeof(string).MakeByRefType() }, null);
            visibleRows = api.GetMethod("GetVisibleRows", BindingFlags.Public | BindingFlags.Static, null,
                Type.EmptyTypes, null);
            fullHeight = api.GetMethod("GetFullHeight", BindingFlags.Public | BindingFlags.Static, null,
                Type.EmptyTypes, null);
            break;
        }
    }
}
