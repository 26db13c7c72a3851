/*
 * Reduces a set of pressed input edges to at most one storage action request, then decides whether
 * that request executes or is blocked, and with what reason. Select checks actions in a fixed
 * priority so that simultaneous presses resolve to a single action. Route applies global gates
 * before the per-action checks of inventory and container state. Every decision carries the
 * original request, so callers can report which action was refused. A separate policy turns the
 * route outcome into whether a controller chord input is consumed.
 */
namespace RunicStorage.Engine
{
    using System;

    internal static class StorageActionRouter
    {
        /// <summary>
        /// Actions are checked in this order: sort, personal sort, store all, quick stack, restock,
        /// consolidate, search. For example, a keyboard sort edge together with a controller
        /// restock edge yields only a keyboard SortOpenedContainer request. If nothing matches, the
        /// final search call returns the empty request.
        /// </summary>
        internal static StorageActionRequest Select(StorageActionEdges edges)
        {
            var request = Select(
                edges,
                StorageActionEdges.KeyboardSort,
                StorageActionEdges.ControllerSort,
                StorageActionKind.SortOpenedContainer);
            if (request.IsPresent)
            {
                return request;
            }

            // Personal sort has no controller edge here, so None is passed in its place.
            request = Select(
                edges,
                StorageActionEdges.KeyboardSortPersonal,
                StorageActionEdges.None,
                StorageActionKind.SortCarriedInventory);
            if (request.IsPresent)
            {
                return request;
            }

            request = Select(
                edges,
                StorageActionEdges.KeyboardStoreAll,
                StorageActionEdges.None,
                StorageActionKind.StoreAllOpenedContainer);
            if (request.IsPresent)
            {
                return request;
            }

            request = Select(
                edges,
                StorageActionEdges.KeyboardQuickStack,
                StorageActionEdges.ControllerQuickStack,
                StorageActionKind.QuickStack);
            if (request.IsPresent)
            {
                return request;
            }

            request = Select(
                edges,
                StorageActionEdges.KeyboardRestock,
                StorageActionEdges.ControllerRestock,
                StorageActionKind.Restock);
            if (request.IsPresent)
            {
                return request;
            }

            request = Select(
                edges,
                StorageActionEdges.KeyboardConsolidate,
                StorageActionEdges.ControllerConsolidate,
                StorageActionKind.Consolidate);
            if (request.IsPresent)
            {
                return request;
            }

            return Select(
                edges,
                StorageActionEdges.KeyboardSearch,
                StorageActionEdges.ControllerSearch,
                StorageActionKind.Search);
        }

        /// <summary>
        /// Gates run in a fixed order, and the first one that fails names the reason. A disabled
        /// feature therefore reports Disabled even if the map is also open.
        /// </summary>
        internal static StorageRouteDecision Route(
            StorageActionRequest request,
            StorageRouteContext context)
        {
            // An absent request is not treated as a refusal: it yields outcome None rather than
            // Blocked.
            if (!request.IsPresent)
            {
                return new StorageRouteDecision(
                    StorageRouteOutcome.None,
                    request,
                    StorageRouteReason.None);
            }

            if (!context.Enabled)
            {
                return Blocked(request, StorageRouteReason.Disabled);
            }

            if (context.GameplayInputBlocked)
            {
                return Blocked(request, StorageRouteReason.GameplayInputBlocked);
            }

            if (context.DraggedItem)
            {
                return Blocked(request, StorageRouteReason.DraggedItem);
            }

            if (context.StoreOpen)
            {
                return Blocked(request, StorageRouteReason.StoreOpen);
            }

            if (context.MapOpen)
            {
                return Blocked(request, StorageRouteReason.MapOpen);
            }

            // These two actions require local player ownership, and the next check exempts them
            // from host authority.
            if ((request.Action == StorageActionKind.Consolidate ||
                    request.Action == StorageActionKind.SortCarriedInventory) &&
                !context.LocalPlayerOwnershipAvailable)
            {
                return Blocked(request, StorageRouteReason.LocalPlayerOwnershipRequired);
            }

            // Search, consolidate, personal sort and store all skip this check. Every other
            // action, including QuickStackSingle, needs mutation authority.
            if (request.Action != StorageActionKind.Search &&
                request.Action != StorageActionKind.Consolidate &&
                request.Action != StorageActionKind.SortCarriedInventory &&
                request.Action != StorageActionKind.StoreAllOpenedContainer &&
                !context.MutationAuthorityAvailable)
            {
                return Blocked(request, StorageRouteReason.HostAuthorityRequired);
            }

            if (request.Action == StorageActionKind.SortCarriedInventory)
            {
                return Execute(request);
            }

            if (request.Action == StorageActionKind.SortOpenedContainer)
            {
                if (!context.InventoryOpen || !context.OpenedContainer)
                {
                    return Blocked(request, StorageRouteReason.SortRequiresOpenedContainer);
                }

                return Execute(request);
            }

            // Select never produces QuickStackSingle, so this branch serves requests built by
            // callers. Unlike the branches below, it requires the inventory to be open.
            if (request.Action == StorageActionKind.QuickStackSingle)
            {
                if (!context.InventoryOpen)
                {
                    return Blocked(request, StorageRouteReason.InventoryOpen);
                }

                return Execute(request);
            }

            if (request.Action == StorageActionKind.StoreAllOpenedContainer)
            {
                if (!context.InventoryOpen || !context.OpenedContainer)
                {
                    return Blocked(request, StorageRouteReason.StoreAllRequiresOpenedContainer);
                }

                return Execute(request);
            }

            // Restock and search execute whether or not the inventory or a container is open.
            if (request.Action == StorageActionKind.Restock ||
                request.Action == StorageActionKind.Search)
            {
                return Execute(request);
            }

            // With the inventory open, quick stack executes only when no container is open. With a
            // container open, it falls through to the InventoryOpen block below.
            if (request.Action == StorageActionKind.QuickStack &&
                context.InventoryOpen &&
                !context.OpenedContainer)
            {
                return Execute(request);
            }

            // Remaining actions, such as Consolidate or QuickStack beside an open container, are
            // refused while the inventory is open and execute otherwise.
            if (context.InventoryOpen)
            {
                return Blocked(request, StorageRouteReason.InventoryOpen);
            }

            return Execute(request);
        }

        /// <summary>
        /// Keyboard wins when both edges of the pair are set, so the origin is reported as
        /// Keyboard. When neither is set, the request is (None, None), which callers detect through
        /// IsPresent.
        /// </summary>
        private static StorageActionRequest Select(
            StorageActionEdges edges,
            StorageActionEdges keyboard,
            StorageActionEdges controller,
            StorageActionKind action)
        {
            if ((edges & keyboard) != 0)
            {
                return new StorageActionRequest(action, StorageInputOrigin.Keyboard);
            }

            if ((edges & controller) == 0)
            {
                return new StorageActionRequest(
                    StorageActionKind.None,
                    StorageInputOrigin.None);
            }

            return new StorageActionRequest(action, StorageInputOrigin.Controller);
        }

        private static StorageRouteDecision Execute(StorageActionRequest request)
        {
            return new StorageRouteDecision(
                StorageRouteOutcome.Execute,
                request,
                StorageRouteReason.None);
        }

        private static StorageRouteDecision Blocked(
            StorageActionRequest request,
            StorageRouteReason reason)
        {
            return new StorageRouteDecision(StorageRouteOutcome.Blocked, request, reason);
        }
    }

    /// <summary>
    /// Maps a route outcome to whether the controller chord input is consumed and whether the
    /// result is reported.
    /// </summary>
    internal static class ControllerChordSessionPolicy
    {
        internal static ControllerChordDisposition Decide(
            bool sessionActive,
            StorageRouteDecision decision)
        {
            return Decide(sessionActive, decision.Outcome);
        }

        /// <summary>
        /// Execute always consumes. Blocked consumes only during an active session. Blocked without
        /// a session, or outcome None, gives ReportWithoutConsume; for example, Blocked with
        /// sessionActive false is reported without consuming.
        /// </summary>
        internal static ControllerChordDisposition Decide(
            bool sessionActive,
            StorageRouteOutcome outcome)
        {
            if (outcome == StorageRouteOutcome.Execute)
            {
                return ControllerChordDisposition.ExecuteAndConsume;
            }

            if (sessionActive && outcome == StorageRouteOutcome.Blocked)
            {
                return ControllerChordDisposition.ReportAndConsume;
            }

            return ControllerChordDisposition.ReportWithoutConsume;
        }
    }
}
