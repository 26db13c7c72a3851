/*
 * Defines three storage input enums: action edges as bit flags split by keyboard and controller,
 * the action kinds, and the input origin. Each kind and origin enum starts at None as zero.
 */
using System;

namespace RunicStorage.Engine;

/// <summary>
/// Each edge is a distinct power of two so edges combine, e.g. KeyboardSort | ControllerSort is
/// 132.
/// </summary>
[Flags]
internal enum StorageActionEdges
{
    None = 0,
    KeyboardQuickStack = 1,
    KeyboardRestock = 2,
    KeyboardSort = 4,
    KeyboardConsolidate = 8,
    KeyboardSearch = 16,
    ControllerQuickStack = 32,
    ControllerRestock = 64,
    ControllerSort = 128,
    ControllerConsolidate = 256,
    ControllerSearch = 512,
    KeyboardStoreAll = 1024,
    KeyboardSortPersonal = 2048,
}

internal enum StorageActionKind
{
    None = 0,
    QuickStack = 1,
    Restock = 2,
    SortOpenedContainer = 3,
    Consolidate = 4,
    Search = 5,
    StoreAllOpenedContainer = 6,
    QuickStackSingle = 7,
    SortCarriedInventory = 8,
}

internal enum StorageInputOrigin
{
    None = 0,
    Keyboard = 1,
    Controller = 2,
}
