/*
 * Decides when a chest opens through the runic networked view instead of the native one, tracks
 * that one view, and routes GUI and container actions for it into storage requests. Open
 * authorizes the chest id, records it as the view, checks CanView and loads a snapshot when this
 * peer is not the owner. It then shows the GUI while `showing` is set, so the Show prefix can tell
 * this call apart from any other Show, which cancels the view. Hide, CloseContainer and world
 * shutdown also clear the view. The UpdateContainer transpiler swaps the ownership test for
 * CanView so non-owners keep the window open. Its prefix and the Load prefix keep the visible
 * contents in step with the ZDO snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RunicAutomation;
using RunicAutomation.Operations;
using RunicStorage.Engine;
using UnityEngine;

namespace RunicStorage.Runtime;

internal static class MultiAccessChestView
{
    /// <summary>
    /// Counts above zero while OpenNative runs Interact, so the Interact prefix lets the native
    /// open through instead of re-entering Open.
    /// </summary>
    private static int nativeOpening;
    /// <summary>
    /// Requires the plugin to be enabled and the network ready. The chest must be exactly
    /// Container, not a subclass, have an inventory descriptor on its ZDO, and have dimensions the
    /// codec accepts.
    /// </summary>
    internal static bool Supported(Container chest) =>
        (PluginConfig.Enabled?.Value ?? false) && InventoryOperationNetwork.Ready &&
        chest != null && chest.GetType() == typeof(Container) &&
        NetworkInventoryAccess.Descriptor(ContainerAuthority.View(chest)?.GetZDO()) != null &&
        chest.GetInventory() is { } inventory &&
        NativeInventoryCodec.ValidDimensions(inventory.GetWidth(), inventory.GetHeight());
    /// <summary>
    /// Open clears this set before adding to it, so it only holds the chest currently being opened
    /// or viewed.
    /// </summary>
    private static readonly HashSet<ZDOID> Authorized = new();
    private static Container runicView;
    private static Container showing;
    private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo LastRevision = AccessTools.Field(typeof(Container), "m_lastRevision");
    /// <summary>
    /// Remembers the last chest and revision whose snapshot failed, so the same revision is not
    /// reloaded and logged every frame.
    /// </summary>
    private static Container rejectedSnapshotChest;
    private static uint rejectedSnapshotRevision;
    /// <summary>
    /// Stays true only while the chest is still supported, is the tracked view and its id is
    /// authorized; CancelOpen makes it false for every chest.
    /// </summary>
    internal static bool IsRunicView(Container chest) =>
        Supported(chest) && runicView == chest && Authorized.Contains(ContainerAuthority.View(chest).GetZDO().m_uid);
    internal static bool NativeOpening => nativeOpening != 0;
    internal static Container Opened => InventoryGui.instance == null ? null : Current.GetValue(InventoryGui.instance) as Container;
    /// <summary>
    /// For any other container, it falls back to the native IsOwner test, which is what the
    /// transpiled UpdateContainer checked originally.
    /// </summary>
    internal static bool CanView(Container chest)
    {
        if (!IsRunicView(chest)) return chest != null && chest.IsOwner();
        var actor = Player.m_localPlayer;
        var zdo = ContainerAuthority.View(chest)?.GetZDO();
        // A squared distance of 25 means the player must be within 5 metres. The container's own
        // access check and, where required, the guard-stone check must also pass.
        return actor != null && zdo != null && Authorized.Contains(zdo.m_uid) &&
               (actor.transform.position - chest.transform.position).sqrMagnitude <= 25f &&
               (bool)AccessTools.Method(typeof(Container), "CheckAccess").Invoke(chest, new object[] { actor.GetPlayerID() }) &&
               (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));
    }
    internal static void Open(Container chest)
    {
        var zdo = ContainerAuthority.View(chest)?.GetZDO();
        // Open does nothing unless the chest is supported and a local player and world exist.
        if (!Supported(chest) || zdo == null || Player.m_localPlayer == null || ZNet.instance?.GetWorld() == null) return;
        // Without a ready network, the chest opens natively.
        if (!InventoryOperationNetwork.Ready) { OpenNative(chest, Player.m_localPlayer); return; }
        CancelOpen();
        Authorized.Add(zdo.m_uid);
        runicView = chest;
        // If the view check fails, for example because the player is out of range, the runic state
        // is undone and the native Interact runs with its own checks.
        if (!CanView(chest)) { CancelOpen(); OpenNative(chest, Player.m_localPlayer); return; }
        // A non-owner loads the current snapshot first, so the window opens with up-to-date
        // contents.
        if (!ContainerAuthority.View(chest).IsOwner())
            AccessTools.Method(typeof(Container), "Load").Invoke(chest, System.Array.Empty<object>());
        // `showing` is set only for the duration of Show and reset in finally, even if Show
        // throws.
        showing = chest; try { InventoryGui.instance.Show(chest); } finally { showing = null; }
    }
    internal static void Tick()
    {
        // If the tracked chest stops being supported while it is on screen, it is reopened
        // natively; if it is not on screen, only the state is dropped.
        if (runicView!=null&&!Supported(runicView)){if(Opened==runicView)OpenNative(runicView,Player.m_localPlayer);else CancelOpen();}
    }
    private static void OpenNative(Container chest, Player actor)
    {
        CancelOpen();
        // Native reopening requires the same local player, alive, not teleporting and within 5
        // metres.
        if (chest == null || actor == null || actor != Player.m_localPlayer ||
            actor.IsDead() || actor.IsTeleporting() || (actor.transform.position - chest.transform.position).sqrMagnitude > 25f) return;
        nativeOpening++;
        try { chest.Interact(actor, false, false); } finally { nativeOpening--; }
    }
    /// <summary>
    /// Any Show that is not the one started by Open for this chest ends the runic view.
    /// </summary>
    internal static void ObserveShow(Container chest) { if(showing == null || showing != chest)CancelOpen(); }
    internal static void Apply(Container chest, byte[] bytes, int width, int height)
    {
        NativeChestInterop.ApplySnapshot(chest, bytes, width, height);
    }
    /// <summary>
    /// Reloads only for a non-owner whose ZDO revision differs from the container's last loaded
    /// revision and has not already been rejected. Item data must also be present. The Load call
    /// then goes through the managed Load prefix.
    /// </summary>
    internal static void RefreshVisible(Container chest)
    {
        if (!IsRunicView(chest)) return;
        var zdo = ContainerAuthority.View(chest)?.GetZDO();
        if (zdo == null || ContainerAuthority.View(chest).IsOwner() || zdo.DataRevision == (uint)LastRevision.GetValue(chest)) return;
        if (rejectedSnapshotChest == chest && rejectedSnapshotRevision == zdo.DataRevision) return;
        if (zdo.GetByteArray(ZDOVars.s_items) == null) return;
        // The managed load prefix logs a bad snapshot and reports no load instead of throwing, so
        // that result counts as a rejection too.
        try {
            if (!(bool)AccessTools.Method(typeof(Container), "Load").Invoke(chest, System.Array.Empty<object>()))
                throw new System.InvalidOperationException("The snapshot did not load.");
        } catch (System.Exception error) {
            rejectedSnapshotChest = chest;
            rejectedSnapshotRevision = zdo.DataRevision;
            Plugin.Log?.LogError("Visible chest snapshot rejected: " + error);
        }
    }
    /// <summary>
    /// Passing null for both the item and the inventory to SetupDragItem drops whatever the GUI is
    /// dragging.
    /// </summary>
    internal static void ClearDrag() =>
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(InventoryGui.instance, new object[] { null, null, 1 });
    /// <summary>
    /// Only the chest id is sent; which items move is decided by whoever handles the request.
    /// </summary>
    internal static void TakeAll(Container chest)
    {
        if (!IsRunicView(chest)) return;
        StorageOperationClient.Submit(new StorageAuthorityRequest {
            Action = AuthorityStorageAction.TakeAll,
            Chest = ContainerAuthority.View(chest).GetZDO().m_uid });
    }
    /// <summary>
    /// Offers each player stack except equipped, quest or reserved items, row-0 hotbar items when
    /// ProtectHotbar is on, and slots the protection capture marks as locked. The capture covers
    /// the same array, so slot indices line up. If the capture fails, nothing is offered.
    /// </summary>
    internal static void StackAll(Container chest)
    {
        var actor = Player.m_localPlayer;
        if (actor == null || !IsRunicView(chest)) return;
        var items = actor.GetInventory().GetAllItems().ToArray();
        if (!StorageItemProtection.TryCapture(items, out var protection, out _)) return;
        var offers = new List<Tuple<ItemDrop.ItemData, int>>();
        for (int slot = 0; slot < items.Length; slot++) {
            if (items[slot].m_equipped || actor.IsItemEquiped(items[slot]) || items[slot].m_shared.m_questItem ||
                StoragePlayerProtection.IsReserved(actor, items[slot]) ||
                (PluginConfig.ProtectHotbar.Value && items[slot].m_gridPos.y == 0) ||
                protection.StateAt(slot) == StorageProtectionState.Locked) continue;
            offers.Add(Tuple.Create(items[slot], items[slot].m_stack));
        }
        if (offers.Count == 0) return;
        StorageOperationClient.Submit(new StorageAuthorityRequest {
            Action = AuthorityStorageAction.StackMatching,
            Chest = ContainerAuthority.View(chest).GetZDO().m_uid }, offers.ToArray());
    }
    /// <summary>
    /// Clearing both fields makes IsRunicView false everywhere, so every patch falls back to native
    /// behaviour.
    /// </summary>
    internal static void CancelOpen() { Authorized.Clear(); runicView = null; }
    internal static void HandleHide(bool wasVisible) { if (wasVisible) CancelOpen(); }
    /// <summary>
    /// Also forgets the rejected snapshot and resets presence tracking.
    /// </summary>
    internal static void Clear() { CancelOpen(); rejectedSnapshotChest = null; rejectedSnapshotRevision = 0; MultiAccessChestPresence.Clear(); }
}

[HarmonyPatch(typeof(Container), "Interact")]
internal static class MultiAccessOpenPatch
{
    /// <summary>
    /// Priority.Last lets other Interact prefixes run first; if any of them skips the original, the
    /// native path is kept.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result, bool __runOriginal)
    {
        // A native reopen started by OpenNative passes straight through.
        if (!__runOriginal || MultiAccessChestView.NativeOpening || !MultiAccessChestView.Supported(__instance)) return true;
        __result = false;
        // Hold interactions and other characters get false and no native open.
        if (hold || character != Player.m_localPlayer) return false;
        MultiAccessChestView.Open(__instance);
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class MultiAccessObserveNativeShow
{
    /// <summary>
    /// If another prefix cancels Show, the runic view is dropped, because the window will not show
    /// the chest.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Container container, bool __runOriginal)
    {
        if (__runOriginal) MultiAccessChestView.ObserveShow(container);
        else MultiAccessChestView.CancelOpen();
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
internal static class MultiAccessViewOwnershipPatch
{
    private static void Prefix(Container ___m_currentContainer, bool __runOriginal)
    {
        if (__runOriginal) MultiAccessChestView.RefreshVisible(___m_currentContainer);
    }
    /// <summary>
    /// Replaces the one IsOwner call with the static CanView(Container). The container already on
    /// the stack becomes its argument. Any count other than one throws, so patching fails instead
    /// of changing the wrong call.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var native = AccessTools.Method(typeof(Container), nameof(Container.IsOwner));
        var view = AccessTools.Method(typeof(MultiAccessChestView), nameof(MultiAccessChestView.CanView));
        int replaced = 0;
        foreach (var instruction in instructions) {
            if (instruction.Calls(native)) {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = view;
                replaced++;
            }
            yield return instruction;
        }
        if (replaced != 1) throw new System.InvalidOperationException("Native chest view ownership call did not match expected IL");
    }
}

[HarmonyPatch(typeof(Container), "Load")]
internal static class MultiAccessReadSnapshotPatch
{
    /// <summary>
    /// Handles only runic views of managed chests; everything else loads natively.
    /// </summary>
    private static bool Prefix(Container __instance, ref bool __result, uint ___m_lastRevision, bool __runOriginal)
    {
        var zdo = ContainerAuthority.View(__instance)?.GetZDO();
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(__instance) ||
            !ManagedChestLedger.Managed(zdo)) return true;
        __result = false;
        // An unchanged revision or missing item bytes reports no load without touching the
        // inventory.
        if (zdo.DataRevision == ___m_lastRevision) return false;
        var bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes == null) return false;
        // A failed apply is logged, and the result stays false.
        try { MultiAccessChestView.Apply(__instance,bytes,__instance.GetInventory().GetWidth(), __instance.GetInventory().GetHeight()); __result = true; }
        catch (System.Exception error) { Plugin.Log?.LogError("Managed chest snapshot rejected: " + error); }
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
internal static class MultiAccessTakeAllButton
{
    /// <summary>
    /// The GUI button drops any drag before submitting the request.
    /// </summary>
    private static bool Prefix(bool __runOriginal)
    {
        var chest = MultiAccessChestView.Opened;
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(chest)) return true;
        MultiAccessChestView.ClearDrag();
        MultiAccessChestView.TakeAll(chest);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
internal static class MultiAccessStackAllButton
{
    private static bool Prefix(bool __runOriginal)
    {
        var chest = MultiAccessChestView.Opened;
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(chest)) return true;
        MultiAccessChestView.ClearDrag();
        MultiAccessChestView.StackAll(chest);
        return false;
    }
}

[HarmonyPatch(typeof(Container), "StackAll")]
internal static class MultiAccessStackAllInteraction
{
    private static bool Prefix(Container __instance, bool __runOriginal)
    {
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(__instance)) return true;
        MultiAccessChestView.StackAll(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(Container), "TakeAll")]
internal static class MultiAccessTakeAllInteraction
{
    /// <summary>
    /// The result is set to true as soon as the request is submitted, before any items have moved.
    /// </summary>
    private static bool Prefix(Container __instance, ref bool __result, bool __runOriginal)
    {
        if (!__runOriginal || !MultiAccessChestView.IsRunicView(__instance)) return true;
        MultiAccessChestView.TakeAll(__instance);
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
internal static class MultiAccessViewEndWorld
{
    /// <summary>
    /// Clears all view and presence state when the network object is destroyed, so nothing carries
    /// into the next world.
    /// </summary>
    private static void Postfix() => MultiAccessChestView.Clear();
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class MultiAccessCancelPendingOpen
{
    /// <summary>
    /// GetBool is looked up on whatever type the GUI's animator field has.
    /// </summary>
    private static readonly System.Reflection.MethodInfo IsVisible =
        AccessTools.Method(AccessTools.Field(typeof(InventoryGui), "m_animator").FieldType,
        "GetBool", new[] { typeof(string) });

    private static void Prefix(object ___m_animator, bool __runOriginal)
    {
        // The window counts as visible if the animator's "visible" flag is set or a container is
        // open; only then is the view cancelled.
        if (__runOriginal) MultiAccessChestView.HandleHide(___m_animator != null &&
            (bool)IsVisible.Invoke(___m_animator, new object[] { "visible" }) ||
            MultiAccessChestView.Opened != null);
    }
}

[HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
internal static class MultiAccessCloseNativeContainer
{
    /// <summary>
    /// Closing the container through the GUI always ends the runic view.
    /// </summary>
    private static void Postfix(bool __runOriginal) { if (__runOriginal) MultiAccessChestView.CancelOpen(); }
}
