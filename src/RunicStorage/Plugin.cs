using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RunicAutomation;
using RunicStorage.Engine;
using RunicStorage.Runtime;
using RunicStorage.ValheimAdapter;
using UnityEngine;

namespace RunicStorage;

/// <summary>
/// The mod's start: binds the settings, applies every patch of this assembly, registers the
/// storage handlers and access policy, and drives the per-frame work (trash, diagnostics, storage
/// keys, search panel, chest labels, SmartSort).
/// </summary>
[BepInPlugin("lannenex.RunicStorage", "RunicStorage", "1.4.1")]
internal sealed class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    /// <summary>
    /// Null until Awake has finished, so patches leave clicks alone while the mod starts.
    /// </summary>
    internal static StorageActions ActiveActions;
    internal static bool SearchPanelOpen => StorageSearchPanel.Open;
    private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private InventoryTrash _trash;
    private SmartSortOrganizer _organizer;
    private Harmony _harmony;
    private float _nextLabels;

    private void Awake()
    {
        PluginConfig.Bind(Config);
        Log = Logger;
        SmartSortDiagnostics.Bind(Config);
        _trash = new InventoryTrash(Config);
        _organizer = new SmartSortOrganizer(Config);
        _harmony = new Harmony("lannenex.RunicStorage");
        _harmony.PatchAll(typeof(Plugin).Assembly);
        StorageAuthorityCommands.Register();
        StorageAuthorityPolicy.Register();
        MultiAccessChestPresence.Register();
        ActiveActions = new StorageActions();
        Log.LogInfo($"RunicStorage 1.4.1 loaded; {_harmony.GetPatchedMethods().Count()} methods patched.");
    }

    /// <summary>
    /// Removing the patches lets a host start the plugin again without patching twice.
    /// </summary>
    private void OnDestroy() { ActiveActions = null; StorageSearchPanel.Close(); _harmony?.UnpatchAll(_harmony.Id); }

    private void Update()
    {
        _trash.Tick();
        SmartSortDiagnostics.Tick();
        // The open search panel owns the keyboard, so storage keys are read only while it is
        // closed.
        if (StorageSearchPanel.Open) StorageSearchPanel.Update(); else RouteInput();
        // Labels written by the server reach every loaded chest within a second.
        if (Time.unscaledTime >= _nextLabels)
        {
            _nextLabels = Time.unscaledTime + 1f;
            foreach (var chest in FindObjectsByType<Container>(FindObjectsSortMode.None)) ChestRuleStore.Attach(chest);
        }
        _organizer.Handle(CaptureRouteContext());
    }

    private void OnGUI()
    {
        _organizer.Draw();
        StorageSearchPanel.Draw();
    }

    /// <summary>
    /// Keyboard bindings and controller chords become one request. A controller chord counts as
    /// part of an active session while the inventory is open: there a blocked chord is consumed
    /// too, elsewhere it passes on to the game.
    /// </summary>
    private static void RouteInput()
    {
        var edges = StorageActionEdges.None;
        foreach (var (key, edge) in PluginConfig.Bindings) if (key.Value.IsDown()) edges |= edge;
        var request = StorageActionRouter.Select(edges);
        if (!request.IsPresent) return;
        var context = CaptureRouteContext();
        var decision = StorageActionRouter.Route(request, context);
        if (request.Origin == StorageInputOrigin.Controller &&
            ControllerChordSessionPolicy.Decide(context.InventoryOpen, decision) != ControllerChordDisposition.ReportWithoutConsume)
            Input.ResetInputAxes();
        try
        {
            if (decision.Outcome == StorageRouteOutcome.Execute) ActiveActions?.Execute(request.Action);
            else if (StorageActionDiagnostics.RouteFeedback(decision.Reason) is { Length: > 0 } feedback)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, feedback);
        }
        catch (Exception error) { Log.LogError("Storage action " + request.Action + " stopped: " + error); }
    }

    internal static StorageRouteContext CaptureRouteContext()
    {
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        bool inventoryOpen = InventoryGui.IsVisible();
        return new StorageRouteContext(
            PluginConfig.Enabled?.Value == true,
            player == null || player.IsDead() || InventoryTrash.ModalOpen || StorageSearchPanel.Open,
            gui != null && DragItem.GetValue(gui) != null,
            StoreGui.IsVisible(),
            Minimap.IsOpen(),
            player != null && player.IsOwner() && !MutationGate.IsBlocked(player.GetInventory()),
            InventoryOperationNetwork.Ready,
            inventoryOpen,
            inventoryOpen && MultiAccessChestView.Opened != null);
    }
}
