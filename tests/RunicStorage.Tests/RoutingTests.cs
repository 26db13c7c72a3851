/*
 * Unit tests for the storage action router, run without a game world. Select turns a set of
 * pressed input edges into one request, ranking by action priority first and by input kind second.
 * Route checks a request against a StorageRouteContext and returns Execute, Blocked with the first
 * failing reason, or None for an empty request. ControllerChordSessionPolicy.Decide maps a routed
 * result to whether the controller chord is consumed. Why wraps Route so that each rule test can
 * compare reasons alone.
 */
using RunicStorage.Engine;
using Xunit;
using static RunicStorage.Engine.StorageActionRouter;
using E = RunicStorage.Engine.StorageActionEdges;
using K = RunicStorage.Engine.StorageActionKind;
using R = RunicStorage.Engine.StorageRouteReason;

namespace RunicStorage.Tests;

public sealed class RoutingTests
{
    /// <summary>
    /// Baseline context that the tests vary with `with`. As InventoryAndOpenedContainerRules shows,
    /// it has the inventory closed and no container open, so quick stack executes under it while
    /// sorting or storing into a container is refused.
    /// </summary>
    static readonly StorageRouteContext Ok = new(true, false, false, false, false, true, true, false, false);

    /// <summary>Routes a keyboard request; Execute always pairs with reason None and Blocked with a reason.</summary>
    static R Why(K kind, StorageRouteContext c)
    {
        var d = Route(new(kind, StorageInputOrigin.Keyboard), c);
        Assert.Equal(d.Reason == R.None ? StorageRouteOutcome.Execute : StorageRouteOutcome.Blocked, d.Outcome);
        Assert.Equal(kind, d.Request.Action);
        return d.Reason;
    }

    [Fact]
    public void SelectTakesTheFirstSetActionInPriorityOrder()
    {
        // All seven keyboard edges start set. Each pass expects the next action in priority order
        // (sort, personal sort, store-all, quick stack, restock, consolidate, search) and then
        // clears that winner's edge.
        var edges = E.KeyboardQuickStack | E.KeyboardRestock | E.KeyboardSort | E.KeyboardConsolidate | E.KeyboardSearch | E.KeyboardStoreAll | E.KeyboardSortPersonal;
        foreach (var (won, kind) in new[] { (E.KeyboardSort, K.SortOpenedContainer), (E.KeyboardSortPersonal, K.SortCarriedInventory),
            (E.KeyboardStoreAll, K.StoreAllOpenedContainer), (E.KeyboardQuickStack, K.QuickStack), (E.KeyboardRestock, K.Restock),
            (E.KeyboardConsolidate, K.Consolidate), (E.KeyboardSearch, K.Search) })
        {
            Assert.Equal(new StorageActionRequest(kind, StorageInputOrigin.Keyboard), Select(edges));
            edges &= ~won;
        }
        // Once every edge is cleared, the result is the default request.
        Assert.Equal(default, Select(edges));
        // Priority between actions comes before the input kind.
        Assert.Equal(new StorageActionRequest(K.SortOpenedContainer, StorageInputOrigin.Controller), Select(E.ControllerSort | E.KeyboardQuickStack));
    }

    [Fact]
    public void KeyboardWinsOverControllerAndANoneControllerEdgeNeverMatches()
    {
        // When both origins of the same action are set, the keyboard origin is chosen.
        Assert.Equal(StorageInputOrigin.Keyboard, Select(E.KeyboardQuickStack | E.ControllerQuickStack).Origin);
        foreach (var (edge, kind) in new[] { (E.ControllerQuickStack, K.QuickStack), (E.ControllerRestock, K.Restock),
            (E.ControllerConsolidate, K.Consolidate), (E.ControllerSearch, K.Search) })
            Assert.Equal(new StorageActionRequest(kind, StorageInputOrigin.Controller), Select(edge));
        // Personal sort and store-all have a None controller edge: no edges, or only another action's, never select them.
        Assert.Equal(new StorageActionRequest(K.None, StorageInputOrigin.None), Select(E.None));
    }

    [Fact]
    public void SharedBlockersComeFirstInTheirOrderAndAnEmptyRequestIsNeverBlocked()
    {
        var c = new StorageRouteContext(false, true, true, true, true, false, false, true, false);
        // Every blocker is active, yet the default (empty) request still comes back with outcome
        // None and reason None rather than Blocked.
        Assert.Equal(new StorageRouteDecision(StorageRouteOutcome.None, default, R.None), Route(default, c));
        // Consolidate also lacks ownership here, which is reported only after every shared blocker.
        Assert.Equal(R.Disabled, Why(K.Consolidate, c));
        // Each `c = c with` keeps the earlier changes, so clearing one blocker per step exposes
        // the next in order: Disabled, gameplay input, dragged item, store, map.
        Assert.Equal(R.GameplayInputBlocked, Why(K.Consolidate, c = c with { Enabled = true }));
        Assert.Equal(R.DraggedItem, Why(K.Consolidate, c = c with { GameplayInputBlocked = false }));
        Assert.Equal(R.StoreOpen, Why(K.Consolidate, c = c with { DraggedItem = false }));
        Assert.Equal(R.MapOpen, Why(K.Consolidate, c = c with { StoreOpen = false }));
        Assert.Equal(R.LocalPlayerOwnershipRequired, Why(K.Consolidate, c = c with { MapOpen = false }));
    }

    [Fact]
    public void OwnershipGatesConsolidateAndCarriedSortAndAuthorityGatesTheRest()
    {
        // With neither ownership nor authority, carried-inventory sort reports the ownership
        // reason while quick stack reports the authority reason.
        var noOwner = Ok with { LocalPlayerOwnershipAvailable = false, MutationAuthorityAvailable = false };
        Assert.Equal(R.LocalPlayerOwnershipRequired, Why(K.SortCarriedInventory, noOwner));
        Assert.Equal(R.HostAuthorityRequired, Why(K.QuickStack, noOwner));
        // Without authority, but with the inventory and a container open.
        var c = Ok with { MutationAuthorityAvailable = false, InventoryOpen = true, OpenedContainer = true };
        foreach (var k in new[] { K.QuickStack, K.Restock, K.SortOpenedContainer, K.QuickStackSingle })
            Assert.Equal(R.HostAuthorityRequired, Why(k, c));
        foreach (var k in new[] { K.Search, K.StoreAllOpenedContainer, K.SortCarriedInventory })
            Assert.Equal(R.None, Why(k, c));
        // Consolidate is not gated by authority. It is blocked here only because the inventory is
        // open, and it executes once the inventory is closed.
        Assert.Equal(R.InventoryOpen, Why(K.Consolidate, c));
        Assert.Equal(R.None, Why(K.Consolidate, c with { InventoryOpen = false }));
    }

    [Fact]
    public void InventoryAndOpenedContainerRules()
    {
        var open = Ok with { InventoryOpen = true };
        var both = open with { OpenedContainer = true };
        var chestOnly = Ok with { OpenedContainer = true };
        // Sort and store-all need the inventory and a container open together; either one alone is
        // refused.
        Assert.Equal(R.SortRequiresOpenedContainer, Why(K.SortOpenedContainer, open));
        Assert.Equal(R.SortRequiresOpenedContainer, Why(K.SortOpenedContainer, chestOnly));
        Assert.Equal(R.None, Why(K.SortOpenedContainer, both));
        Assert.Equal(R.StoreAllRequiresOpenedContainer, Why(K.StoreAllOpenedContainer, open));
        Assert.Equal(R.StoreAllRequiresOpenedContainer, Why(K.StoreAllOpenedContainer, chestOnly));
        Assert.Equal(R.None, Why(K.StoreAllOpenedContainer, both));
        // Single-stack quick stack is the reverse of quick stack: it needs the inventory open and
        // reports InventoryOpen when the inventory is closed.
        Assert.Equal(R.InventoryOpen, Why(K.QuickStackSingle, Ok));
        Assert.Equal(R.None, Why(K.QuickStackSingle, open));
        // Quick stack runs with the inventory closed, or open without a container.
        Assert.Equal(R.None, Why(K.QuickStack, Ok));
        Assert.Equal(R.None, Why(K.QuickStack, open));
        Assert.Equal(R.InventoryOpen, Why(K.QuickStack, both));
    }

    [Fact]
    public void ControllerChordIsConsumedWhenExecutedOrBlockedInASession()
    {
        var run = Route(new(K.Search, StorageInputOrigin.Controller), Ok);
        var blocked = Route(new(K.Search, StorageInputOrigin.Controller), Ok with { Enabled = false });
        // An executed route is consumed even with false as the first argument; a blocked route is
        // consumed only with true.
        Assert.Equal(ControllerChordDisposition.ExecuteAndConsume, ControllerChordSessionPolicy.Decide(false, run));
        Assert.Equal(ControllerChordDisposition.ReportAndConsume, ControllerChordSessionPolicy.Decide(true, blocked));
        Assert.Equal(ControllerChordDisposition.ReportWithoutConsume, ControllerChordSessionPolicy.Decide(false, blocked));
        // A None outcome is never consumed, even with true.
        Assert.Equal(ControllerChordDisposition.ReportWithoutConsume, ControllerChordSessionPolicy.Decide(true, StorageRouteOutcome.None));
    }
}
