/*
 * Runs storage operations on the authority side: it registers an operation kind and a read-only
 * query kind with the shared host, and it routes escrow deliveries for the operation kind to the
 * multi-access chest handler. Authorize screens a request by configuration, organizer enablement,
 * actor position and, for single-chest actions, chest access; it returns null to allow and a
 * reason string to refuse. Plan decodes the same payload and loads the carried escrow and an
 * optional receiver snapshot. It resolves chests through Resolve, applies the action to in-memory
 * inventories, and returns write triples plus a result payload. Organize actions go through
 * PlanOrganize instead, where the final Organize must echo the hash from an earlier preview.
 */
namespace RunicStorage.Runtime;

using RunicAutomation.Operations;
using RunicStorage.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class StorageAuthorityCommands
{
    /// <summary>
    /// The operation kind is used both for host registration and for the escrow delivery processor,
    /// so deliveries from these operations reach MultiAccessChestClicks.ProcessDelivery.
    /// </summary>
    internal const string Kind = "storage.operation.v2";
    internal const string QueryKind = "storage.query.v2";

    private static bool Organizing(AuthorityStorageAction action) =>
        action is AuthorityStorageAction.PreviewOrganize or AuthorityStorageAction.Organize;

    internal static void Register()
    {
        SharedOperationHost.Register(Kind, Authorize, Plan);
        CharacterOperationEscrow.RegisterDeliveryProcessor(Kind, MultiAccessChestClicks.ProcessDelivery);
        // The query kind reuses Authorize and Plan but only admits Inspect and PreviewOrganize,
        // the two actions whose plans return an empty write list; any decode failure becomes a
        // fixed query error.
        SharedOperationHost.RegisterQuery(QueryKind,
            (actor, bytes) =>
            {
                try
                {
                    AuthorityStorageAction action = StorageAuthorityRequest.Decode(bytes).Action;
                    return action is AuthorityStorageAction.Inspect or AuthorityStorageAction.PreviewOrganize
                        ? Authorize(actor, bytes)
                        : "invalid-read-only-action";
                }
                catch { return "invalid-storage-query"; }
            }, Plan);
    }

    /// <summary>
    /// Returns null to allow the request, otherwise a reason string; a payload that fails to
    /// decode, or any other exception here, becomes invalid-storage-request.
    /// </summary>
    private static string Authorize(string actor, byte[] payload)
    {
        try
        {
            StorageAuthorityRequest request = StorageAuthorityRequest.Decode(payload);
            // With the plugin disabled, or its setting absent, only these seven plain chest
            // interactions still pass; Sort, SetRules, QuickStack, Restock and both organize
            // actions are refused.
            if (!(PluginConfig.Enabled?.Value ?? false) &&
                request.Action != AuthorityStorageAction.Inspect &&
                request.Action != AuthorityStorageAction.Deposit &&
                request.Action != AuthorityStorageAction.Withdraw &&
                request.Action != AuthorityStorageAction.TakeAll &&
                request.Action != AuthorityStorageAction.StackMatching &&
                request.Action != AuthorityStorageAction.MoveSlot &&
                request.Action != AuthorityStorageAction.ExchangeWithdraw)
                return "storage-disabled";
            if (Organizing(request.Action) && !SmartSortOrganizer.AuthorityEnabled())
                return "organize-disabled-on-server";
            // Even broad actions need a position, because Resolve searches for chests around it.
            if (!NetworkInventoryAccess.TryPosition(actor, out _, out Vector3 position)) return "actor-unavailable";
            // Broad actions name no single chest, so their per-chest access checks happen inside
            // Resolve for each candidate.
            if (request.Action == AuthorityStorageAction.QuickStack || request.Action == AuthorityStorageAction.Restock ||
                Organizing(request.Action)) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(request.Chest);
            // Single-chest actions must be within 5 m of the named chest, and the access reason is
            // passed back unchanged as the refusal.
            return NetworkInventoryAccess.CanAccess(actor, zdo, 5f, false, false, out string reason) ? null : reason;
        }
        catch (Exception) { return "invalid-storage-request"; }
    }

    private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(
        string actor, byte[] payload, Func<string, byte[]> read)
    {
        // Plan throws OperationRejectedException to refuse; otherwise it returns the write triples
        // and the bytes returned to the actor.
        StorageAuthorityRequest request = StorageAuthorityRequest.Decode(payload);
        Inventory delivery;
        try { delivery = NativeInventoryCodec.Load(request.Escrow); }
        catch (Exception) { throw new OperationRejectedException("unsupported-carried-items"); }
        // Only deposit-style actions start by adopting a carried stack; every
        // other action must not encounter leftover escrow.
        if (request.Action != AuthorityStorageAction.Deposit &&
            request.Action != AuthorityStorageAction.QuickStack &&
            request.Action != AuthorityStorageAction.StackMatching &&
            request.Action != AuthorityStorageAction.ExchangeWithdraw &&
            delivery.NrOfItems() != 0)
            throw new OperationRejectedException("unexpected-carried-items");
        // The receiver snapshot is optional; without it, Capacity is limited only by room in the
        // delivery inventory and Commit does nothing.
        Inventory receiver = request.Receiver is { Length: > 0 }
            ? NativeInventoryCodec.Load(request.Receiver, request.ReceiverWidth, request.ReceiverHeight) : null;
        // Baseline stack count, so Capacity can tell how many of the previewed empty slots Commit
        // has used up during this plan.
        int initialReceiverStacks = receiver?.NrOfItems() ?? 0;
        // Running total of units committed to the receiver per item identity, checked against each
        // identity's previewed budget.
        Dictionary<string, int> received = new(StringComparer.Ordinal);
        // Smallest of the wanted amount, the delivery room, the receiver room, the previewed
        // budget left for this identity, and the slot room the preview allows. Example: 2 empty
        // slots at preview, 1 already filled by Commit, max stack 50 gives 50. A matching partial
        // stack of 30 adds 20, so the slot room is 70. A budget of 100 with 40 moved leaves 60, so
        // wanting 80 yields 60. An identity absent from ReceiverCapacity gets 0; a negative
        // ReceiverEmptySlots skips the preview limits.
        int Capacity(ItemDrop.ItemData item, int wanted)
        {
            int amount = Math.Min(wanted, NativeInventoryCodec.CapacityFor(delivery, item));
            if (receiver == null) return amount;
            amount = Math.Min(amount, NativeInventoryCodec.CapacityFor(receiver, item));
            if (request.ReceiverEmptySlots < 0) return amount;
            if (!request.ReceiverCapacity.TryGetValue(NativeInventoryCodec.ItemIdentity(item), out int atPreview))
                return 0;
            received.TryGetValue(NativeInventoryCodec.ItemIdentity(item), out int alreadyMoved);
            // Computed as long so that slot count times stack size cannot overflow int.
            long empty = (long)Math.Max(0, request.ReceiverEmptySlots - (receiver.NrOfItems() - initialReceiverStacks)) *
                Math.Max(0, item.m_shared.m_maxStackSize);
            string identity = NativeInventoryCodec.StackIdentity(item);
            foreach (ItemDrop.ItemData existing in receiver.GetAllItems())
                if (NativeInventoryCodec.StackIdentity(existing) == identity)
                    empty += Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
            // The cast back to int holds because the result is never above amount, which is an
            // int.
            return (int)Math.Min(amount, Math.Min(Math.Max(0, atPreview - alreadyMoved), empty));
        }
        // Mirrors each planned transfer into the receiver snapshot so later Capacity calls see the
        // reduced room; a failed exact add rejects the plan, and an overflowing running total
        // throws.
        void Commit(ItemDrop.ItemData item, int amount)
        {
            if (receiver == null) return;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            if (!NativeInventoryCodec.AddExact(receiver, copy)) throw new OperationRejectedException("inventory-full");
            received.TryGetValue(NativeInventoryCodec.ItemIdentity(item), out int total);
            received[NativeInventoryCodec.ItemIdentity(item)] = checked(total + amount);
        }
        // The summary exists only for QuickStack and only feeds the diagnostic log.
        QuickStackSummary quickStack = request.Action == AuthorityStorageAction.QuickStack ? new() : null;
        List<Chest> chests = Resolve(actor, request, quickStack);
        // Organize planning returns here, before the per-chest write loop below.
        if (Organizing(request.Action)) return PlanOrganize(request, chests);
        // Inspect answers with the width, the height and the saved inventory of the one resolved
        // chest, and writes nothing.
        if (request.Action == AuthorityStorageAction.Inspect)
        {
            ZPackage package = new();
            package.Write(chests[0].Inventory.GetWidth());
            package.Write(chests[0].Inventory.GetHeight());
            package.Write(NativeInventoryCodec.Save(chests[0].Inventory));
            return Tuple.Create(Array.Empty<Tuple<string, byte[], byte[]>>(), package.GetArray());
        }
        switch (request.Action)
        {
            case AuthorityStorageAction.MoveSlot:
                // Rejected when the source slot or the destination no longer holds the identities
                // the client saw.
                if (!NativeInventoryCodec.MoveSlot(chests[0].Inventory, request.Slot, request.Identity,
                    request.Amount, request.Target, request.TargetIdentity))
                    throw new OperationRejectedException("selected-stack-or-destination-changed");
                break;
            case AuthorityStorageAction.Deposit:
                // A target with either coordinate non-negative means a drag onto a specific slot;
                // otherwise the whole escrow goes wherever capacity allows. Anything that does not
                // fit stays in delivery and is returned in the result payload.
                if (request.Target.x >= 0 || request.Target.y >= 0)
                    DepositAt(request, delivery, chests[0].Inventory);
                else
                    Deposit(delivery, chests[0].Inventory, item => true);
                break;
            case AuthorityStorageAction.StackMatching:
                // The client names a deliberate destination. Only stacks
                // already carried by that named storage are eligible.
                Deposit(delivery, chests[0].Inventory,
                    item => chests[0].Inventory.GetAllItems().Any(x => Resource(x) == Resource(item)));
                break;
            case AuthorityStorageAction.QuickStack:
                PlanQuickStack(delivery, chests, quickStack);
                break;
            case AuthorityStorageAction.Withdraw:
            {
                // The slot must still hold at least Amount of the expected identity. Amount is
                // then cut to what Capacity allows, and zero means no room to receive it.
                ItemDrop.ItemData source = chests[0].Inventory.GetItemAt(request.Slot.x, request.Slot.y);
                if (source == null || source.m_stack < request.Amount ||
                    NativeInventoryCodec.ItemIdentity(source) != request.Identity)
                    throw new OperationRejectedException("selected-stack-changed");
                request.Amount = Capacity(source, request.Amount);
                if (request.Amount == 0) throw new OperationRejectedException("inventory-full");
                if (!NativeInventoryCodec.Transfer(chests[0].Inventory, delivery, request.Slot, request.Identity, request.Amount))
                    throw new OperationRejectedException("selected-stack-changed");
                break;
            }
            case AuthorityStorageAction.ExchangeWithdraw:
            {
                // The carried stack and the selected slot swap in place.
                ItemDrop.ItemData selected = chests[0].Inventory.GetItemAt(request.Slot.x, request.Slot.y);
                // The selected stack must still match exactly in amount and identity, and exactly
                // one stack may be carried.
                if (selected == null || selected.m_stack != request.Amount ||
                    NativeInventoryCodec.ItemIdentity(selected) != request.Identity ||
                    delivery.NrOfItems() != 1) throw new OperationRejectedException("selected-stack-changed");
                ItemDrop.ItemData carried = delivery.GetAllItems()[0].Clone();
                carried.m_gridPos = request.Slot;
                chests[0].Inventory.RemoveItem(selected);
                // The list is edited directly, bypassing normal placement, so Validate checks the
                // resulting chest layout afterwards.
                chests[0].Inventory.GetAllItems().Add(carried);
                delivery.GetAllItems().Clear();
                selected.m_gridPos = new Vector2i(0, 0);
                delivery.GetAllItems().Add(selected);
                NativeInventoryCodec.Validate(chests[0].Inventory);
                break;
            }
            case AuthorityStorageAction.TakeAll:
                // Iterates over a copy because Transfer changes the chest list. Commit runs before
                // Transfer, but a failed Transfer rejects the whole plan anyway.
                foreach (ItemDrop.ItemData item in chests[0].Inventory.GetAllItems().ToArray())
                {
                    int amount = Capacity(item, item.m_stack);
                    if (amount == 0) continue;
                    Commit(item, amount);
                    if (!NativeInventoryCodec.Transfer(chests[0].Inventory, delivery,
                        item.m_gridPos, NativeInventoryCodec.ItemIdentity(item), amount))
                        throw new OperationRejectedException("selected-stack-changed");
                }
                break;
            case AuthorityStorageAction.Restock:
                // Each desired key drains matching stacks across chests in Resolve order, nearest
                // first, until its count is met or Capacity stops it. A desired count of zero
                // takes nothing, because every Capacity call then returns zero.
                foreach (KeyValuePair<string, int> wanted in request.Desired)
                {
                    int remaining = wanted.Value;
                    foreach (Chest chest in chests)
                    {
                        foreach (ItemDrop.ItemData item in chest.Inventory.GetAllItems()
                            .Where(x => StorageActions.Matches(x, wanted.Key)).ToArray())
                        {
                            int amount = Capacity(item, Math.Min(remaining, item.m_stack));
                            if (amount == 0) continue;
                            Commit(item, amount);
                            if (!NativeInventoryCodec.Transfer(chest.Inventory, delivery,
                                item.m_gridPos, NativeInventoryCodec.ItemIdentity(item), amount))
                                throw new OperationRejectedException("restock-source-changed");
                            remaining -= amount;
                            if (remaining == 0) break;
                        }
                        if (remaining == 0) break;
                    }
                }
                break;
            case AuthorityStorageAction.Sort:
                // Sorting keeps the configured locked slots, parsed for this chest's dimensions.
                StorageActions.ApplySortExact(chests[0].Inventory,
                    StorageActions.ParseLockedSlots(PluginConfig.LockedContainerSlots.Value,
                        chests[0].Inventory.GetWidth(), chests[0].Inventory.GetHeight()));
                break;
            case AuthorityStorageAction.SetRules:
                // The chest's stored rules text must equal the rules the client expected to
                // replace, and the new rules must decode; otherwise the edit is refused.
                if (chests[0].OriginalRules != request.ExpectedRules ||
                    !ChestRules.TryDecode(request.Rules, out ChestRules parsed))
                    throw new OperationRejectedException("chest-rules-changed");
                chests[0].Rules = parsed;
                break;
        }
        // Remember rules learn the final contents. A write is emitted only when the saved items or
        // encoded rules differ from the prior ledger image, and it carries the endpoint, the prior
        // bytes and the next bytes.
        List<Tuple<string, byte[], byte[]>> writes = new();
        foreach (Chest chest in chests)
        {
            if (chest.Rules.Remember)
                chest.Rules.Learn(chest.Inventory.GetAllItems().Select(Resource));
            ManagedChestLedger.Image before = ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(chest.Before));
            byte[] items = NativeInventoryCodec.Save(chest.Inventory);
            string rules = chest.Rules.Encode();
            if (!OwnerOperationQueue.Same(items, before.Items) || rules != before.Rules)
                writes.Add(Tuple.Create(ManagedChestLedger.Endpoint(chest.Zdo.m_uid), chest.Before,
                    ManagedChestLedger.Next(chest.Before, chest.Inventory, rules)));
        }
        // The delivery inventory is what goes back to the actor, so its saved form is capped at
        // 65536 bytes.
        byte[] resultPayload = NativeInventoryCodec.Save(delivery);
        if (resultPayload.Length > 65536) throw new OperationRejectedException("delivery-too-large");
        return Tuple.Create(writes.ToArray(), resultPayload);
    }

    // Every eligible destination is evaluated against every carried stack.
    private static void PlanQuickStack(
        Inventory delivery, List<Chest> chests, QuickStackSummary summary)
    {
        // Totals are taken before and after routing; their difference is the number of units
        // moved, which decides the result.
        int offered = delivery.GetAllItems().Sum(item => item.m_stack);
        int deliveredStacks = delivery.NrOfItems();
        int matchingStacks = 0;
        int matchedPairs = 0;
        int fullPairs = 0;
        int incompatiblePairs = 0;
        // Chests are ordered by ascending routing score, computed once when iteration starts. The
        // skip check below rescores against current contents, and int.MaxValue means the chest's
        // rules exclude this item.
        foreach (ItemDrop.ItemData item in delivery.GetAllItems().ToArray())
        {
            ChestItemFacts facts = ChestGroupRuntime.Facts(item);
            bool matched = false;
            foreach (Chest chest in chests
                .OrderBy(x => x.Rules.RoutingScore(facts, ContainsResource(x.Inventory, item))))
            {
                // Stops visiting chests once this carried stack is no longer in the delivery
                // inventory.
                if (!delivery.ContainsItem(item)) break;
                if (chest.Rules.RoutingScore(facts, ContainsResource(chest.Inventory, item)) == int.MaxValue) continue;
                matched = true;
                matchedPairs++;
                int amount = Math.Min(item.m_stack, NativeInventoryCodec.CapacityFor(chest.Inventory, item));
                // A matched chest with no room counts as incompatible when it already holds a
                // non-full stack of the same resource that still cannot take the item, otherwise
                // as full.
                if (amount == 0)
                {
                    if (chest.Inventory.GetAllItems().Any(existing =>
                        Resource(existing) == Resource(item) &&
                        existing.m_stack < existing.m_shared.m_maxStackSize))
                        incompatiblePairs++;
                    else fullPairs++;
                    continue;
                }
                if (!NativeInventoryCodec.Transfer(delivery, chest.Inventory,
                    item.m_gridPos, NativeInventoryCodec.ItemIdentity(item), amount))
                    throw new OperationRejectedException("inventory-plan-changed");
            }
            if (matched) matchingStacks++;
        }
        int deliveredAfter = delivery.GetAllItems().Sum(item => item.m_stack);
        int moved = offered - deliveredAfter;
        // Example: nothing moved, 3 accessible chests, 2 routing pairs, 0 incompatible gives
        // quick-stack-destinations-full. Any positive move gives planned.
        string result = moved > 0 ? "planned"
            : chests.Count == 0 ? "quick-stack-no-destinations"
            : matchedPairs == 0 ? "quick-stack-no-routing-match"
            : incompatiblePairs > 0 ? "quick-stack-destinations-incompatible"
            : "quick-stack-destinations-full";
        Plugin.Log?.LogInfo($"Quick Stack authority plan: result={result} offered={offered} moved={moved} returned={deliveredAfter} " +
            $"stacks={deliveredStacks} matchingStacks={matchingStacks} candidates={summary.Candidates} accessible={chests.Count} " +
            $"accessDenied={summary.AccessDenied} drawerFiltered={summary.DrawerFiltered} routingPairs={matchedPairs} " +
            $"fullPairs={fullPairs} incompatiblePairs={incompatiblePairs}");
        // A quick stack that moves nothing is refused with the chosen reason rather than producing
        // an unchanged plan.
        if (moved == 0) throw new OperationRejectedException(result);
    }

    private static List<Chest> Resolve(
        string actor, StorageAuthorityRequest request, QuickStackSummary quickStack = null)
    {
        // Authorize has already required a position for this actor.
        NetworkInventoryAccess.TryPosition(actor, out _, out Vector3 position);
        bool broad = request.Action == AuthorityStorageAction.QuickStack ||
            request.Action == AuthorityStorageAction.Restock || Organizing(request.Action);
        // A requested organization radius is only an upper bound; the
        // authority clamps every request independently.
        float range = broad
            ? Mathf.Clamp(PluginConfig.RangeMeters.Value, 1f, 50f) : 5f;
        if (Organizing(request.Action))
            range = Math.Min(range, Math.Min(SmartSortOrganizer.AuthorityRadius(),
                Mathf.Clamp(request.Amount, 2, 30)));
        // Broad candidates are nearby objects with a descriptor, ordered by squared distance and
        // then by uid string. The list is cut to MaximumCandidates clamped to 1–128. Single-chest
        // actions use only the named chest. The ordering fixes the chest order that PlanOrganize
        // hashes.
        ZDO[] candidates = broad
            ? NetworkInventoryAccess.Nearby(position, range)
                .Where(x => NetworkInventoryAccess.Descriptor(x) != null).OrderBy(x => (x.GetPosition() - position).sqrMagnitude)
                .ThenBy(x => x.m_uid.ToString(), StringComparer.Ordinal)
                .Take(Math.Max(1, Math.Min(128, PluginConfig.MaximumCandidates.Value))).ToArray()
            : new[] { ZDOMan.instance.GetZDO(request.Chest) };
        if (quickStack != null) quickStack.Candidates = candidates.Length;
        // Production policies are read only for organize actions; a candidate whose policy is
        // excluded is skipped.
        Dictionary<ZDOID, ProductionChestPolicy> productionPolicies = Organizing(request.Action)
            ? ProductionChestPolicy.Read(candidates, position, range) : null;
        List<Chest> result = new();
        bool deferred = false, transientAccessFailure = false;
        foreach (ZDO candidate in candidates)
        {
            ProductionChestPolicy production = null;
            if (productionPolicies != null &&
                productionPolicies.TryGetValue(candidate.m_uid, out production) &&
                production.Excluded) continue;
            // In broad actions drawers are always skipped when organizing. Quick stack keeps a
            // drawer only if its prefab is in QuickStackPrefabIds, and restock only if it is in
            // PullPrefabIds.
            if (ManagedDrawerInventory.IsDrawer(NetworkInventoryAccess.Descriptor(candidate)) && broad &&
                (Organizing(request.Action) ||
                 !ManagedDrawerInventory.Listed(candidate, request.Action == AuthorityStorageAction.QuickStack
                    ? PluginConfig.QuickStackPrefabIds.Value
                    : PluginConfig.PullPrefabIds.Value)))
            {
                if (quickStack != null) quickStack.DrawerFiltered++;
                continue;
            }
            // Each candidate is checked against the same range used to find it.
            if (!NetworkInventoryAccess.CanAccess(actor, candidate, range, false, false, out string denied))
            {
                // A nearby object denied by its access policy is skipped.
                if (quickStack != null) quickStack.AccessDenied++;
                continue;
            }
            byte[] bytes;
            // Ledger read failures marked deferred skip the candidate. Any message other than the
            // two pending-state messages counts as transient. For QuickStack and Restock, a
            // rejected unavailable or invalid native snapshot is also skipped as transient. Every
            // other failure propagates.
            try { bytes = ManagedChestLedger.Read(candidate); }
            catch (Exception ex) when ((string)ex.Data["Runic.OperationDisposition"] == "deferred")
            {
                deferred = true;
                transientAccessFailure |=
                    ex.Message != "container-enrollment-pending" &&
                    ex.Message != "container-live-state-requested";
                continue;
            }
            catch (Exception ex)
            when ((request.Action == AuthorityStorageAction.QuickStack ||
                   request.Action == AuthorityStorageAction.Restock) &&
                  (ex.Message == "container-native-snapshot-unavailable" ||
                   ex.Message == "container-native-inventory-invalid") &&
                  (string)ex.Data["Runic.OperationDisposition"] == "rejected")
            {
                deferred = true;
                transientAccessFailure = true;
                continue;
            }
            // Unreadable rules or items reject the whole plan rather than skipping the chest.
            ManagedChestLedger.Image image = ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(bytes));
            if (!ChestRules.TryDecode(image.Rules, out ChestRules rules))
                throw new OperationRejectedException("invalid-chest-rules");
            Inventory inventory;
            try { inventory = NativeInventoryCodec.Load(image.Items, image.Width, image.Height); }
            catch (Exception) { throw new OperationRejectedException("unsupported-chest-items"); }
            // Learning here means a Remember chest can receive a rules write from learning alone.
            // OriginalRules keeps the stored text for the SetRules check and manual detection.
            if (rules.Remember)
                rules.Learn(inventory.GetAllItems().Select(Resource));
            result.Add(new Chest { Zdo = candidate, Before = bytes, Inventory = inventory, Rules = rules, OriginalRules = image.Rules, Production = production });
        }
        // Skipped chests only stop the plan when nothing resolved, the action names one chest, or
        // an organizer is planning. Transient failures then reject with chest-unavailable; pending
        // states defer with a live-state request. A quick stack with some chests resolved proceeds
        // with those.
        if (deferred && (result.Count == 0 || !broad ||
            Organizing(request.Action))) // no organizer may plan from incomplete authority
            if (transientAccessFailure) throw new OperationRejectedException("chest-unavailable");
            else throw new OperationDeferredException(
                "container-live-state-requested");
        // A single-chest action whose chest was denied or filtered out ends with zero chests and
        // is refused here.
        if (!broad && result.Count != 1)
            throw new OperationRejectedException("chest-access-changed");
        return result;
    }

    private static string Resource(ItemDrop.ItemData item) => ValheimContainerIdentity.ResourceId(item);

    /// <summary>
    /// Membership for routing: the drawer's assignment equals the item's drop prefab name, or the
    /// inventory already holds the same resource.
    /// </summary>
    private static bool ContainsResource(Inventory inventory, ItemDrop.ItemData item) =>
        // An assigned drawer is a membership claim even while its only item has
        // been temporarily withdrawn.
        ManagedDrawerInventory.Assignment(inventory) == item.m_dropPrefab?.name ||
        inventory.GetAllItems().Any(i => Resource(i) == Resource(item));

    /// <summary>
    /// Places exactly one carried stack at an in-bounds target slot whose current contents must
    /// still be what the client saw. An empty slot takes the stack, a matching stack is topped up,
    /// and a different stack is swapped into escrow at 0,0.
    /// </summary>
    private static void DepositAt(
        StorageAuthorityRequest request, Inventory escrow, Inventory chest)
    {
        if (escrow.NrOfItems() != 1 || request.Target.x < 0 || request.Target.y < 0 ||
            request.Target.x >= chest.GetWidth() || request.Target.y >= chest.GetHeight())
            throw new OperationRejectedException("invalid-drag-destination");
        ItemDrop.ItemData item = escrow.GetAllItems()[0];
        ItemDrop.ItemData destination = chest.GetItemAt(request.Target.x, request.Target.y);
        if ((destination == null ? "" : NativeInventoryCodec.ItemIdentity(destination)) != request.TargetIdentity)
            throw new OperationRejectedException("drag-destination-changed");
        if (destination == null)
        {
            escrow.GetAllItems().Clear();
            item.m_gridPos = request.Target;
            chest.GetAllItems().Add(item);
        }
        else if (NativeInventoryCodec.StackIdentity(item) ==
            NativeInventoryCodec.StackIdentity(destination))
        {
            // Example: carrying 30 onto a stack of 40 with a max of 50 accepts 10, leaving 50 in
            // the chest and 20 in escrow to return to the actor.
            int accepted = Math.Min(item.m_stack,
                destination.m_shared.m_maxStackSize - destination.m_stack);
            if (accepted < 1) throw new OperationRejectedException("drag-destination-full");
            destination.m_stack += accepted;
            item.m_stack -= accepted;
            if (item.m_stack == 0) escrow.GetAllItems().Clear();
        }
        else
        {
            // Swapping requires request Amount to be 1; any other value is refused.
            if (request.Amount != 1)
                throw new OperationRejectedException("partial-stack-cannot-swap");
            chest.GetAllItems().Remove(destination);
            escrow.GetAllItems().Clear();
            destination.m_gridPos = new Vector2i(0, 0);
            escrow.GetAllItems().Add(destination);
            item.m_gridPos = request.Target;
            chest.GetAllItems().Add(item);
        }
        // Both lists were edited directly, so both layouts are validated before the plan
        // continues.
        NativeInventoryCodec.Validate(chest);
        NativeInventoryCodec.Validate(escrow);
    }

    /// <summary>
    /// Moves each eligible source stack up to the target's capacity. Eligibility is fixed for all
    /// stacks before any transfer, and whatever does not fit stays in the source.
    /// </summary>
    private static void Deposit(Inventory source, Inventory target, Func<ItemDrop.ItemData, bool> eligible)
    {
        foreach (ItemDrop.ItemData item in source.GetAllItems().Where(eligible).ToArray())
        {
            int amount = Math.Min(item.m_stack, NativeInventoryCodec.CapacityFor(target, item));
            if (amount > 0 && !NativeInventoryCodec.Transfer(source, target,
                item.m_gridPos, NativeInventoryCodec.ItemIdentity(item), amount))
                throw new OperationRejectedException("inventory-plan-changed");
        }
    }

    // Destinations are redistributed from their combined contents. Manual
    // rules and production policies retain precedence.
    private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> PlanOrganize(
        StorageAuthorityRequest request, List<Chest> chests)
    {
        // Refused while any container slots are locked; also limited to 2–64 chests holding at
        // most 2048 stacks in total.
        if (!string.IsNullOrWhiteSpace(PluginConfig.LockedContainerSlots.Value))
            throw new OperationRejectedException("organize-unavailable-with-locked-slots");
        if (chests.Count is < 2 or > 64 || chests.Sum(x => x.Inventory.NrOfItems()) > 2048)
            throw new OperationRejectedException("organize-requires-two-to-sixty-four-chests-with-at-most-2048-stacks");
        // Prior ledger images supply each chest's recorded auto rules.
        ManagedChestLedger.Image[] bodies = chests.Select(
            c => ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(c.Before))).ToArray();
        // A chest counts as manual when its rules have manual entries and its stored rules differ
        // from the auto rules recorded in its ledger.
        bool[] manual = chests.Select((c, i) =>
            SmartSortCategories.HasManualRules(c.Rules) && bodies[i].AutoRules != c.OriginalRules).ToArray();
        // Priority functions stay null for unconstrained chests. Production chests return
        // int.MaxValue for items their policy ranks as excluded, manual chests return their
        // routing score, and accepted items in non-manual production chests score 0.
        Func<ItemDrop.ItemData, int>[] priorities = chests.Select((c, i) =>
            manual[i] || c.Production != null
                ? new Func<ItemDrop.ItemData, int>(item =>
                    c.Production != null && c.Production.Rank(item) == int.MaxValue ? int.MaxValue
                    : manual[i] ? c.Rules.RoutingScore(ChestGroupRuntime.Facts(item),
                        c.Inventory.GetAllItems().Any(existing => Resource(existing) == Resource(item))) : 0)
                : null).ToArray();
        // The planner returns one new inventory per input chest, in the same order, so plan[i]
        // replaces chests[i].
        List<Inventory> plan = SmartSortPlanner.Build(chests.Select(c => c.Inventory).ToArray(),
            item => SmartSortCategories.For(ChestGroupRuntime.Facts(item)), priorities);
        List<Tuple<string, byte[], byte[]>> writes = new();
        List<string> labels = new();
        for (int i = 0; i < chests.Count; i++)
        {
            Chest chest = chests[i];
            string autoRules = bodies[i].AutoRules;
            // Only unconstrained chests are relabelled from their planned contents, and only they
            // get new auto rules; manual and production chests keep the ledger's auto rules.
            if (!manual[i] && chest.Production == null)
            {
                chest.Rules.ShowLabel = true;
                chest.Rules.Label = SmartSortOrganizer.Label(plan[i]);
                if (chest.Rules.Remember)
                    chest.Rules.Learn(plan[i].GetAllItems().Select(Resource));
                autoRules = chest.Rules.Encode();
            }
            string manualRules = chest.Rules.Encode();
            labels.Add((chest.Production != null ? "[production input] " : manual[i] ? "[destination] " : "") +
                chest.Rules.Label + " — " + plan[i].NrOfItems() + " stacks");
            // Unlike Plan's loop, organizing writes every chest, even one whose contents are
            // unchanged.
            writes.Add(Tuple.Create(ManagedChestLedger.Endpoint(chest.Zdo.m_uid), chest.Before,
                ManagedChestLedger.Next(chest.Before, plan[i], manualRules, autoRules)));
        }
        // The hash covers every write plus each chest's uid and production signature in order. Any
        // change in contents, candidates, order or policy between preview and Organize produces a
        // different hash.
        string planHash = OperationRequest.Hash(string.Join("\n", writes.Select(x => x.Item1 + ":" +
            Convert.ToBase64String(x.Item2) + ":" + Convert.ToBase64String(x.Item3))) + "\n" +
            string.Join("\n", chests.Select(c => c.Zdo.m_uid.ToString() + ":" + (c.Production?.Signature ?? "general"))));
        if (request.Action == AuthorityStorageAction.Organize)
        {
            // Organize must carry the preview's hash in request.Rules; a mismatch asks the client
            // to preview again.
            if (request.Rules != planHash) throw new OperationRejectedException("organize-preview-changed-preview-again");
            // Nothing is returned to the actor, so the payload is a saved empty 32 by 32
            // inventory.
            return Tuple.Create(writes.ToArray(), NativeInventoryCodec.Save(new Inventory("empty", null, 32, 32)));
        }
        // The preview payload holds the hash, the label count and each label, with no writes.
        ZPackage preview = new();
        preview.Write(planHash);
        preview.Write(labels.Count);
        foreach (string label in labels) preview.Write(label);
        return Tuple.Create(Array.Empty<Tuple<string, byte[], byte[]>>(), preview.GetArray());
    }

    /// <summary>
    /// Working state per resolved chest. Before holds the raw ledger bytes, used as the base for
    /// each write. Inventory and Rules are mutated by planning. OriginalRules keeps the stored
    /// rules text.
    /// </summary>
    private sealed class Chest
    {
        internal ZDO Zdo;
        internal byte[] Before;
        internal Inventory Inventory;
        internal ChestRules Rules;
        internal ProductionChestPolicy Production;
        internal string OriginalRules;
    }

    /// <summary>
    /// Counters gathered during Resolve for the quick stack diagnostic log line.
    /// </summary>
    private sealed class QuickStackSummary
    {
        internal int Candidates;
        internal int AccessDenied;
        internal int DrawerFiltered;
    }
}
