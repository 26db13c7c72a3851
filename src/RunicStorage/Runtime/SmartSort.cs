/*
 * Plans a new layout for a set of chest inventories and publishes it into the live chests.
 * SmartSortPlanner clones every stack into fresh inventories. Chests with a destination policy
 * keep their own stacks and receive pooled stacks by rank. The other stacks are merged in a shared
 * pool and packed by category. Every plan must pass a per-signature count check before it is
 * handed on. SmartSortTransaction copies chests, plans one chest alone and vets that plan, and
 * Apply swaps planned contents into the live chests under an active MutationGate lease. If that
 * fails, Apply restores the Before snapshots, or blocks the chests when their state cannot be
 * proven.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RunicAutomation;

namespace RunicStorage.Runtime;

internal static class SmartSortPlanner
{
  /// <summary>
  /// Drains BuildSteps in one go, ignoring the yielded points, and returns the list BuildSteps
  /// passed to its completion callback; any failure propagates as the exception BuildSteps threw.
  /// </summary>
  internal static System.Collections.Generic.List<Inventory> Build(
    System.Collections.Generic.IReadOnlyList<Inventory> source,
    System.Func<ItemDrop.ItemData, string> category,
    System.Collections.Generic.IReadOnlyList<System.Func<ItemDrop.ItemData, int>>? destinations = null)
  {
    System.Collections.Generic.List<Inventory>? completed = null;
    foreach (var point in BuildSteps(
      source,
      category,
      destinations,
      result => completed = result))
    {
    }
    return completed!;
  }

  /// <summary>
  /// An iterator, so nothing runs, not even the argument check, until the first MoveNext. It yields
  /// before each source stack and once before verification, and calls completed only after
  /// VerifyConservation passes.
  /// </summary>
  internal static System.Collections.Generic.IEnumerable<int> BuildSteps(
    System.Collections.Generic.IReadOnlyList<Inventory> source,
    System.Func<ItemDrop.ItemData, string> category,
    System.Collections.Generic.IReadOnlyList<System.Func<ItemDrop.ItemData, int>>? destinations,
    System.Action<System.Collections.Generic.List<Inventory>> completed)
  {
    // A null entry in destinations means that chest is packed from the shared pool. A non-null
    // entry ranks stacks for that chest, where int.MaxValue means refuse.
    if (destinations != null && destinations.Count != source.Count)
      throw new System.ArgumentException("Destination policies must match chests.");

    // Result chests start empty with each source chest's name, width and height, so the source
    // inventories are only read.
    System.Collections.Generic.List<Inventory> result = source
      .Select(i => new Inventory(i.GetName(), null, i.GetWidth(), i.GetHeight()))
      .ToList();
    System.Collections.Generic.List<ItemDrop.ItemData> pool = new();
    // Per chest, how many original stacks each category had, e.g. 3 wood and 1 stone gives
    // {wood:3, stone:1}; used later as a tie-breaker for pool placement.
    var affinity = source
      .Select(i => i.GetAllItems().GroupBy(category).ToDictionary(g => g.Key, g => g.Count()))
      .ToList();

    for (int chestIndex = 0; chestIndex < source.Count; chestIndex++)
    {
      Inventory inventory = source[chestIndex];
      // Cell keys such as "2:1" detect two stacks claiming the same cell.
      var occupied = new System.Collections.Generic.HashSet<string>();
      foreach (ItemDrop.ItemData original in inventory.GetAllItems())
      {
        // A null stack, missing shared data, a count outside 1..max stack, a cell off the grid or
        // a repeated cell aborts the plan before the callback, so no result is produced.
        if (original == null || original.m_shared == null ||
          original.m_stack <= 0 || original.m_stack > original.m_shared.m_maxStackSize ||
          original.m_gridPos.x < 0 || original.m_gridPos.y < 0 ||
          original.m_gridPos.x >= inventory.GetWidth() || original.m_gridPos.y >= inventory.GetHeight() ||
          !occupied.Add(original.m_gridPos.x + ":" + original.m_gridPos.y))
          throw new System.InvalidOperationException("Unsupported or overlapping inventory stacks; nothing changed.");

        yield return 0;
        // All later count and cell changes are made on candidate, not on original.
        ItemDrop.ItemData candidate = original.Clone();
        // A policy chest keeps its own stacks at their original cells; with no destinations at
        // all, every stack goes to the pool.
        if (destinations?[chestIndex] != null)
        {
          result[chestIndex].GetAllItems().Add(candidate);
          continue;
        }
        // Tops up earlier pooled stacks that CanMergeExact accepts. E.g. max 50, existing 40,
        // candidate 25 gives existing 50 and candidate 15, which moves on to the next match or
        // becomes its own pool entry.
        foreach (ItemDrop.ItemData existing in pool)
          if (ValheimContainerService.CanMergeExact(candidate, existing))
          {
            int amount = System.Math.Min(candidate.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
            existing.m_stack += amount;
            candidate.m_stack -= amount;
            if (candidate.m_stack == 0) break;
          }
        if (candidate.m_stack > 0) pool.Add(candidate);
      }
    }

    // Offers each pooled stack to the policy chests that accept it, lowest rank first and ties by
    // chest index. Deposit lowers item.m_stack, and any remainder stays in the pool.
    if (destinations != null)
      foreach (ItemDrop.ItemData item in pool)
      {
        foreach (int target in Enumerable.Range(0, result.Count)
          .Where(i => destinations[i] != null)
          .Select(i => new { Index = i, Rank = destinations[i]!(item) })
          .Where(x => x.Rank < int.MaxValue)
          .OrderBy(x => x.Rank)
          .ThenBy(x => x.Index)
          .Select(x => x.Index))
        {
          Deposit(result[target], item);
          if (item.m_stack == 0) break;
        }
      }

    // Drops stacks that policy chests absorbed completely.
    pool.RemoveAll(i => i.m_stack == 0);
    // Categories with more stacks are placed first, and ties go by ordinal name. Inside a
    // category, stacks go by resource id, quality and variant, with bigger stacks first.
    foreach (var group in pool.GroupBy(category).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, System.StringComparer.Ordinal))
    {
      var items = new System.Collections.Generic.Queue<ItemDrop.ItemData>(
        group.OrderBy(ValheimContainerIdentity.ResourceId, System.StringComparer.Ordinal)
          .ThenBy(i => i.m_quality)
          .ThenBy(i => i.m_variant)
          .ThenByDescending(i => i.m_stack));
      while (items.Count > 0)
      {
        // Picks a pool chest with a free slot, counting stacks against width times height. It
        // prefers chests already holding this category, then empty ones, then higher original
        // affinity, then the lowest index; -1 means none fits.
        int target = Enumerable.Range(0, result.Count)
          .Where(i => destinations?[i] == null && result[i].GetAllItems().Count < source[i].GetWidth() * source[i].GetHeight())
          .OrderByDescending(i => result[i].GetAllItems().Any(x => category(x) == group.Key))
          .ThenByDescending(i => result[i].GetAllItems().Count == 0)
          .ThenByDescending(i => affinity[i].TryGetValue(group.Key, out int value) ? value : 0)
          .ThenBy(i => i)
          .DefaultIfEmpty(-1)
          .First();
        // Throwing here means completed is never called, so the caller gets no plan.
        if (target < 0) throw new System.InvalidOperationException("Insufficient space; nothing changed.");
        Inventory inv = result[target]; int capacity = inv.GetWidth() * inv.GetHeight();
        // Fills the chosen chest until it is full; the outer loop then picks another chest for the
        // rest of the category.
        while (items.Count > 0 && inv.GetAllItems().Count < capacity)
        {
          ItemDrop.ItemData item = items.Dequeue();
          int index = inv.GetAllItems().Count;
          // Cells are filled row by row from the stack count, e.g. width 8 and index 10 gives cell
          // (2,1).
          item.m_gridPos = new Vector2i(index % inv.GetWidth(), index / inv.GetWidth());
          inv.GetAllItems().Add(item);
        }
      }
    }
    yield return 0;
    // Compares all source chests against all result chests together, so stacks may move between
    // chests but no signature count may change.
    VerifyConservation(source, result);
    completed(result);
  }

  /// <summary>
  /// Moves as much of source as fits into target, first topping up compatible stacks in reading
  /// order, then filling empty cells. E.g. 120 with max 50 and no match fills three cells with 50,
  /// 50 and 20; anything left stays in source.m_stack.
  /// </summary>
  private static void Deposit(Inventory target, ItemDrop.ItemData source)
  {
    foreach (ItemDrop.ItemData stack in target.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
    {
      if (!ValheimContainerService.CanMergeExact(source, stack)) continue;
      int amount = System.Math.Min(source.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
      source.m_stack -= amount;
      stack.m_stack += amount;
      if (source.m_stack == 0) return;
    }
    for (int y = 0; y < target.GetHeight() && source.m_stack > 0; y++)
      for (int x = 0; x < target.GetWidth() && source.m_stack > 0; x++)
      {
        if (target.GetItemAt(x, y) != null) continue;
        ItemDrop.ItemData created = source.Clone();
        created.m_gridPos = new Vector2i(x, y);
        created.m_stack = System.Math.Min(source.m_stack, source.m_shared.m_maxStackSize);
        source.m_stack -= created.m_stack;
        target.GetAllItems().Add(created);
      }
  }

  internal static void VerifyConservation(System.Collections.Generic.IEnumerable<Inventory> before,
    System.Collections.Generic.IEnumerable<Inventory> after)
  {
    // Throws unless both sides have exactly the same signatures with equal totals.
    var originalTotals = Totals(before); var newTotals = Totals(after);
    if (originalTotals.Count != newTotals.Count || originalTotals.Any(
      p => !newTotals.TryGetValue(p.Key, out long n) || n != p.Value))
      throw new System.InvalidOperationException("Item/metadata conservation failed; nothing changed.");
  }

  private static System.Collections.Generic.Dictionary<string, long> Totals(
    System.Collections.Generic.IEnumerable<Inventory> inventories)
  {
    var totals = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
    foreach (ItemDrop.ItemData item in inventories.SelectMany(i => i.GetAllItems()))
    {
      // A signature is the fingerprint of a 1x1 inventory holding a clone with count 1 at cell
      // (0,0), so stacks differing only in count or position share a key. Counts are summed
      // checked, so overflow throws.
      ItemDrop.ItemData metadata = item.Clone();
      metadata.m_stack = 1; metadata.m_gridPos = new Vector2i(0, 0);
      var inventory = new Inventory("signature", null, 1, 1); inventory.GetAllItems().Add(metadata);
      string key = ValheimContainerService.Fingerprint(inventory);
      totals.TryGetValue(key, out long count); totals[key] = checked(count + item.m_stack);
    }
    return totals;
  }
}

internal static class SmartSortTransaction
{
  /// <summary>
  /// Looked up by reflection and may be null; Apply refuses to run without it.
  /// </summary>
  private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed",
    new System.Type[] { typeof(bool), typeof(bool) });

  /// <summary>
  /// One chest in a publication: the live inventory, its planned contents, the snapshot the plan
  /// was built from, an access recheck and an optional persistence check.
  /// </summary>
  internal sealed class Endpoint
  {
    internal Inventory Live;
    internal Inventory Planned;
    internal StorageInventorySnapshot Before;
    internal System.Func<bool> Authorized;
    internal System.Func<bool>? Persisted;
  }

  /// <summary>
  /// Copies of a chest's items that remember the chest's grid, so a plan can lay them out in it.
  /// </summary>
  internal sealed class ItemCopies : System.Collections.Generic.List<ItemDrop.ItemData> { internal int Width, Height; }

  /// <summary>
  /// A detached copy of the same size holding clones in the same order and cells, so it saves to
  /// the same payload as the chest and later edits to either never reach the other.
  /// </summary>
  internal static Inventory CopyContents(Inventory source, string name)
  {
    Inventory copy = new Inventory(name, null, source.GetWidth(), source.GetHeight());
    copy.GetAllItems().AddRange(source.GetAllItems().Select(i => i.Clone()));
    return copy;
  }

  internal static ItemCopies CopyItems(Inventory inventory)
  {
    // Clones in the chest's own order, keeping its grid size for PlanOrganize.
    ItemCopies copies = new ItemCopies { Width = inventory.GetWidth(), Height = inventory.GetHeight() };
    copies.AddRange(inventory.GetAllItems().Select(i => i.Clone()));
    return copies;
  }

  /// <summary>
  /// Plans one chest on its own. planned[0] is the chest: the stacks its score keeps, ordered by
  /// category, resource and size and laid out row by row; planned[1] (32x32) holds the stacks it
  /// refuses, which would have to go elsewhere. Stacks are never merged or split, so a chest that
  /// keeps everything keeps its stack count. The plan is finished and completed called before this
  /// returns, since the preview only waits for the callback. budget caps the stacks planned.
  /// </summary>
  internal static void PlanOrganize(ItemCopies items, int budget, System.Func<ItemDrop.ItemData, int> score,
    System.Func<ItemDrop.ItemData, string> category, System.Action<System.Collections.Generic.List<Inventory>> completed)
  {
    // The budget check comes before any layout, so an oversized chest produces no plan.
    if (items.Count > budget) throw new System.InvalidOperationException("Too many stacks to plan; nothing changed.");
    var planned = new System.Collections.Generic.List<Inventory> {
      new Inventory("SmartSort", null, items.Width, items.Height), new Inventory("SmartSort", null, 32, 32) };
    foreach (ItemDrop.ItemData item in items.OrderBy(category, System.StringComparer.Ordinal)
      .ThenBy(ValheimContainerIdentity.ResourceId, System.StringComparer.Ordinal).ThenByDescending(i => i.m_stack))
    {
      // A score of int.MaxValue sends the stack to the 32x32 overflow grid; the stack's cell is
      // set on the copy itself.
      Inventory target = planned[score(item) == int.MaxValue ? 1 : 0];
      int index = target.GetAllItems().Count;
      item.m_gridPos = new Vector2i(index % target.GetWidth(), index / target.GetWidth());
      target.GetAllItems().Add(item);
    }
    completed(planned);
  }

  /// <summary>
  /// Returns why a plan is unsafe, or null. Every stack must reappear with its count and metadata,
  /// and a pinned stack (asked only below protectedPrefix) must stay in the chest itself,
  /// planned[0].
  /// </summary>
  internal static string RejectIfPlanLosesVisibleItems(ItemCopies original, System.Collections.Generic.List<Inventory> planned,
    int protectedPrefix, System.Func<ItemDrop.ItemData, int, bool> pinned)
  {
    // Kept identities form a multiset, so two identical pinned stacks need two matching kept
    // stacks.
    var kept = planned[0].GetAllItems().Select(RunicAutomation.Operations.NativeInventoryCodec.ItemIdentity).ToList();
    for (int i = 0; i < original.Count; i++)
      if (i < protectedPrefix && pinned(original[i], i) && !kept.Remove(RunicAutomation.Operations.NativeInventoryCodec.ItemIdentity(original[i])))
        return "SmartSort would move an equipped, quest or locked item out of its chest; nothing changed.";
    // The 32x32 inventory only wraps the originals for VerifyConservation, which reads items
    // without regard to the grid.
    Inventory before = new Inventory("original", null, 32, 32);
    before.GetAllItems().AddRange(original);
    try { SmartSortPlanner.VerifyConservation(new[] { before }, planned); }
    catch (System.InvalidOperationException error) { return error.Message; }
    return null;
  }

  internal static void Apply(System.Collections.Generic.IReadOnlyList<Endpoint> endpoints)
  {
    // Every chest is tracked on the current lease, and the outcome is reported to it.
    if (MutationGate.Current == null)
      throw new System.InvalidOperationException("SmartSort requires an active inventory lease.");
    if (Changed == null) throw new System.MissingMethodException("Inventory.Changed");
    // Duplicate live chests would be cleared and filled twice, so they are rejected.
    if (endpoints.Count == 0 || endpoints.Select(e => e.Live).Distinct().Count() != endpoints.Count)
      throw new System.InvalidOperationException("Invalid SmartSort endpoints.");
    foreach (Endpoint endpoint in endpoints)
    {
      if (!endpoint.Authorized() || MutationGate.IsBlocked(endpoint.Live))
        throw new System.InvalidOperationException("Chest access changed; preview again.");
      // Throws if the live chest no longer matches the snapshot the plan was made from.
      endpoint.Before.Verify(endpoint.Live); MutationGate.Current?.Track(endpoint.Live);
    }
    SmartSortPlanner.VerifyConservation(endpoints.Select(e => e.Live), endpoints.Select(e => e.Planned));
    // Fingerprints taken before any write let the later checks tell planned, original and other
    // states apart.
    string[] expected = endpoints.Select(e => ValheimContainerService.Fingerprint(e.Planned)).ToArray();
    string[] before = endpoints.Select(e => ValheimContainerService.Fingerprint(e.Live)).ToArray();
    // Fresh clones keep live chests from sharing item objects with the plans.
    var replacements = endpoints.Select(e => e.Planned.GetAllItems().Select(i => i.Clone()).ToList()).ToArray();
    var actions = endpoints.Select(e => e.Live.m_onChanged).ToArray();
    try
    {
      for (int i = 0; i < endpoints.Count; i++)
      {
        // Change callbacks are detached so none runs while other chests still hold old contents;
        // they are reattached and fired once each only after every chest is swapped.
        Inventory live = endpoints[i].Live; live.m_onChanged = null; live.GetAllItems().Clear();
        live.GetAllItems().AddRange(replacements[i]); Changed.Invoke(live, new object[] { false, false });
      }
      for (int i = 0; i < endpoints.Count; i++) endpoints[i].Live.m_onChanged = actions[i];
      for (int i = 0; i < endpoints.Count; i++) actions[i]?.Invoke();
      // Each chest must still be authorized, match its planned fingerprint and, if checked, report
      // itself persisted.
      for (int i = 0; i < endpoints.Count; i++)
        if (!endpoints[i].Authorized() || ValheimContainerService.Fingerprint(endpoints[i].Live) != expected[i]
          || endpoints[i].Persisted?.Invoke() == false)
          throw new System.InvalidOperationException("A chest changed during SmartSort publication.");
      MutationGate.Current?.Complete(MutationOutcome.Committed);
    }
    catch (System.Exception applyFailure)
    {
      for (int i = 0; i < endpoints.Count; i++) endpoints[i].Live.m_onChanged = actions[i];
      try
      {
        for (int i = 0; i < endpoints.Count; i++)
        {
          string current = ValheimContainerService.Fingerprint(endpoints[i].Live);
          // Rollback proceeds only if every chest is exactly planned or exactly original; anything
          // else is unknown.
          if (!endpoints[i].Authorized() || (current != expected[i] && current != before[i]))
            throw new System.InvalidOperationException("Recovery cannot prove every chest's state.");
        }
        foreach (Endpoint e in endpoints) e.Live.m_onChanged = null;
        foreach (Endpoint e in endpoints) { e.Before.Restore(e.Live); Changed.Invoke(e.Live, new object[] { false, false }); }
        for (int i = 0; i < endpoints.Count; i++) endpoints[i].Live.m_onChanged = actions[i];
        foreach (var action in actions) action?.Invoke();
        foreach (Endpoint e in endpoints)
        {
          e.Before.Verify(e.Live);
          if (!e.Authorized() || e.Persisted?.Invoke() == false)
            throw new System.InvalidOperationException("Restored chest was not persisted exactly.");
        }
        MutationGate.Current?.Complete(MutationOutcome.RolledBack);
      }
      catch (System.Exception recovery)
      {
        // Blocked chests fail the IsBlocked check in any later Apply until unblocked.
        foreach (Endpoint e in endpoints) MutationGate.Block(e.Live);
        MutationGate.Current?.Complete(MutationOutcome.Indeterminate);
        throw new MutationIndeterminateException("SmartSort recovery failed",
          new System.AggregateException(applyFailure, recovery));
      }
      // Even after a clean rollback, the caller gets an exception wrapping the first failure.
      throw new System.InvalidOperationException("SmartSort stopped and restored the original inventories.", applyFailure);
    }
    finally
    {
      // Runs on every path, so each chest ends with its original callback attached.
      for (int i = 0; i < endpoints.Count; i++) endpoints[i].Live.m_onChanged = actions[i];
    }
  }
}
