/*
 * Organizes the contents of nearby chests in two presses of one key: the first press builds a
 * preview of the proposed chest contents, and a second press within 30 seconds applies it. When
 * InventoryOperationNetwork is ready, Handle and Draw go through the authority path: the preview
 * is requested as a network query, and the organize request sends back the returned preview
 * string. Otherwise a local preview runs as an iterator that Handle advances about 2 ms per call,
 * filling _pending. Apply then re-verifies every chest, writes a diagnostic snapshot file, commits
 * through SmartSortTransaction and labels the chests. _actor and _expires are shared by both paths
 * and tie a preview to one player and one deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RunicStorage.Engine;
using RunicStorage.ValheimAdapter;
using RunicAutomation;
using RunicAutomation.Operations;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RunicStorage.Runtime
{
    internal sealed class SmartSortOrganizer
    {
        /// <summary>
        /// Preview string returned by the authority; it must be exactly 64 characters and is sent
        /// back as the Rules of the organize request.
        /// </summary>
        private string authorityPreview;
        private string[] authorityLabels;
        private bool authorityWaiting;
        /// <summary>
        /// Bumped on every reset and every new query, so a network callback that captured an older
        /// value knows it is stale and does nothing.
        /// </summary>
        private int authorityGeneration;
        /// <summary>
        /// Id of the in-flight preview query, kept so that a reset can cancel it.
        /// </summary>
        private string authorityPreviewRequestId;
        private readonly ConfigEntry<KeyboardShortcut> _key;
        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<bool> _enabled;
        private Player _actor;
        /// <summary>
        /// Deadline in realtimeSinceStartup seconds, set 30 seconds after a preview becomes ready,
        /// for either path.
        /// </summary>
        private float _expires;
        /// <summary>
        /// Containers in ChestGroupRuntime that failed Accessible during the last local preview; it
        /// is shown in the panel and in the final message.
        /// </summary>
        private int _skipped;
        /// <summary>
        /// Running local preview; non-null means a preview is still being computed.
        /// </summary>
        private IEnumerator<int> _preview;
        /// <summary>
        /// Authority-path version of Handle; it returns false only when the key was not pressed, so
        /// every press is consumed even when it is ignored.
        /// </summary>
        bool AuthorityHandle(StorageRouteContext context)
        {
            bool ready = _enabled.Value && context.Enabled && !context.GameplayInputBlocked && !context.DraggedItem
                && !context.InventoryOpen && !context.StoreOpen && !context.MapOpen && context.LocalPlayerOwnershipAvailable
                && Player.m_localPlayer && !Player.m_localPlayer.IsDead();
            // Losing readiness, a change of player, Escape or an expired preview drops all
            // authority state, and the generation bump makes any pending response ignored.
            if (!ready || _actor != Player.m_localPlayer || Input.GetKeyDown(KeyCode.Escape) || (authorityPreview != null && Time.realtimeSinceStartup >= _expires))
            {
                if (authorityPreviewRequestId != null) InventoryOperationNetwork.CancelQuery(authorityPreviewRequestId);
                authorityPreviewRequestId = null;
                authorityPreview = null; authorityLabels = null; authorityWaiting = false; authorityGeneration++;
            }
            if (!_key.Value.IsDown()) return false;
            // A press while a query is in flight, or while input is blocked, is swallowed so that
            // it cannot start a second query.
            if (!ready || authorityWaiting) return true;
            _actor = Player.m_localPlayer;
            // The radius is sent as whole meters, for example a Range of 10.7 becomes 10.
            int range = Mathf.FloorToInt(Range);
            // Second press: the preview is cleared only if Submit accepts the request; otherwise
            // it stays, so another press before expiry can retry.
            if (authorityPreview != null)
            {
                if (StorageOperationClient.Submit(new StorageAuthorityRequest { Action = AuthorityStorageAction.Organize, Amount = range, Rules = authorityPreview },
                    Array.Empty<Tuple<ItemDrop.ItemData, int>>(), (accepted, _) => { if (accepted) Say("SmartSort organized the confirmed chests."); }))
                { authorityPreview = null; authorityLabels = null; }
                return true;
            }
            // The preview query carries an empty 32 by 32 inventory as its escrow.
            StorageAuthorityRequest request = new StorageAuthorityRequest { Action = AuthorityStorageAction.PreviewOrganize, Amount = range, Escrow = NativeInventoryCodec.Save(new Inventory("empty", null, 32, 32)) };
            int generation = ++authorityGeneration;
            authorityWaiting = true;
            authorityPreviewRequestId = Guid.NewGuid().ToString("N");
            // The query is scoped by the world UID; if Send fails immediately, the waiting flag
            // and request id are cleared here so the next press can try again.
            if (!InventoryOperationNetwork.Send(ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture), authorityPreviewRequestId,
                StorageAuthorityCommands.QueryKind, request.Encode(), (status, reason, response) =>
                {
                    // A reset or a newer query has changed the generation since this request was
                    // sent, so its response is dropped.
                    if (generation != authorityGeneration) return;
                    authorityPreviewRequestId = null;
                    authorityWaiting = false;
                    // A non-committed status is reported to the player, with hyphens in the reason
                    // turned into spaces.
                    if (status != (int)OperationStatus.Committed) { Say("SmartSort: " + reason.Replace('-',' ')); return; }
                    try
                    {
                        ZPackage payload = new ZPackage(response); string preview = payload.ReadString(); int count = payload.ReadInt();
                        // The response must hold a 64-character preview, then between 2 and 64
                        // labels of at most 4096 characters each; anything else throws, is logged,
                        // and stores nothing.
                        if (preview.Length != 64 || count < 2 || count > 64) throw new InvalidOperationException("Invalid preview");
                        string[] labels = new string[count];
                        for (int index = 0; index < count; index++) { labels[index] = payload.ReadString(); if (labels[index].Length > 4096) throw new InvalidOperationException("Invalid preview label"); }
                        // Preview and labels are stored only after the whole payload has been read
                        // and closed, so a malformed response never leaves half a preview.
                        OperationPacket.End(payload); authorityPreview = preview; authorityLabels = labels; _expires = Time.realtimeSinceStartup + 30f;
                        Say("SmartSort preview ready. Press " + _key.Value + " again within 30 seconds to apply.");
                    }
                    catch (Exception error) { Plugin.Log.LogError("SmartSort preview rejected: " + error); }
                }))
            { authorityWaiting = false; authorityPreviewRequestId = null; }
            return true;
        }
        /// <summary>
        /// Panel height grows by 22 pixels per label from 95, for example 5 labels give 205, and it
        /// is capped at 650 from 26 labels on.
        /// </summary>
        private void DrawAuthority()
        {
            if (authorityWaiting) { GUI.Box(new Rect(Screen.width - 370, 60, 350, 45), "SmartSort: preparing preview..."); return; }
            if (authorityLabels == null || _actor != Player.m_localPlayer || Time.realtimeSinceStartup >= _expires) return;
            GUILayout.BeginArea(new Rect(Screen.width - 420, 60, 400, Math.Min(650, 95 + authorityLabels.Length * 22)), GUI.skin.box);
            GUILayout.Label("SmartSort — proposed chest contents");
            foreach (string label in authorityLabels) GUILayout.Label(label);
            GUILayout.Label(_key.Value + " to apply · Esc to cancel");
            GUILayout.EndArea();
        }
        /// <summary>
        /// Chests of the last finished local preview, each with its planned contents; an empty list
        /// means there is nothing to apply.
        /// </summary>
        private readonly List<Chest> _pending = new List<Chest>();
        /// <summary>
        /// Binding also sets the static AuthorityEnabled and AuthorityRadius delegates, so they
        /// read this instance's config from then on.
        /// </summary>
        internal SmartSortOrganizer(ConfigFile config)
        {
            _enabled = config.Bind("SmartSort", "Enabled", true, "Enable nearby chest organization.");
            _key = config.Bind("SmartSort", "OrganizeKey", new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt),
                "Press once to preview, again within 30 seconds to apply. Close inventory first.");
            _range = config.Bind("SmartSort", "RangeMeters", 10f, new ConfigDescription("Organization radius; also capped by Storage RangeMeters.",
                new AcceptableValueRange<float>(2f, 30f)));
            AuthorityEnabled = () => _enabled.Value;
            // The radius is clamped to 2..30 here as well, independent of the config's acceptable
            // range.
            AuthorityRadius = () => Mathf.Clamp(_range.Value, 2f, 30f);
        }

        internal bool Handle(StorageRouteContext context)
        {
            if (InventoryOperationNetwork.Ready) return AuthorityHandle(context);
            // While a local preview is computing, every call returns true and either cancels it or
            // advances it.
            if (_preview != null)
            {
                // Disabling, blocked input, an open inventory, a changed or dead player, or Escape
                // discards the partial preview together with any chests collected so far.
                if (!_enabled.Value || !context.Enabled || context.GameplayInputBlocked || context.InventoryOpen || _actor != Player.m_localPlayer || !_actor || _actor.IsDead() || Input.GetKeyDown(KeyCode.Escape))
                {
                    _preview.Dispose(); _preview = null; _pending.Clear(); return true;
                }
                try
                {
                    // Steps the iterator until it finishes or about 2 ms have passed; elapsed
                    // ticks times 1000 divided by Stopwatch.Frequency gives milliseconds.
                    long start = Stopwatch.GetTimestamp();
                    do { if (!_preview.MoveNext()) { _preview.Dispose(); _preview = null; break; } }
                    while ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency < 2.0);
                }
                catch (Exception error) { _preview?.Dispose(); _preview = null; _pending.Clear(); Plugin.Log.LogError(error); Say("SmartSort preview stopped: " + error.Message); }
                return true;
            }
            // A stale preview is discarded even when the key is not pressed.
            if (_pending.Count > 0 && (Time.realtimeSinceStartup >= _expires || _actor != Player.m_localPlayer || Input.GetKeyDown(KeyCode.Escape)))
                _pending.Clear();
            if (!_enabled.Value || !_key.Value.IsDown()) return false;
            // Pressing the key in a blocked state cancels any pending preview instead of applying
            // it.
            if (!context.Enabled || context.GameplayInputBlocked || context.DraggedItem || context.InventoryOpen || context.StoreOpen
                || context.MapOpen || !context.LocalPlayerOwnershipAvailable || !Player.m_localPlayer || Player.m_localPlayer.IsDead())
            { _pending.Clear(); return true; }
            try
            {
                // Apply runs only for the same player before the deadline; otherwise the press
                // starts a new preview iterator, which runs on later calls.
                if (_pending.Count > 0 && _actor == Player.m_localPlayer && Time.realtimeSinceStartup < _expires) Apply();
                else { _actor = Player.m_localPlayer; _preview = Preview().GetEnumerator(); }
            }
            catch (Exception error)
            {
                _pending.Clear();
                Plugin.Log.LogError("SmartSort: " + error);
                // MutationIndeterminateException gets its own message pointing to the log and the
                // backup folder; other errors show their message.
                Say(error is MutationIndeterminateException
                    ? "SmartSort stopped: recovery needs inspection. Check LogOutput.log and SmartSortBackups."
                    : "SmartSort: " + error.Message);
            }
            return true;
        }
        /// <summary>
        /// Smaller of this radius (2..30) and the storage radius (1..50), for example 30 and 12
        /// give 12, and 10 and 60 give 10.
        /// </summary>
        float Range => Mathf.Min(Mathf.Clamp(_range.Value, 2f, 30f), Mathf.Clamp(PluginConfig.RangeMeters.Value, 1f, 50f));
        /// <summary>
        /// Draw shows the authority panel, a progress box or the local preview panel, in that order
        /// of precedence.
        /// </summary>
        internal void Draw()
        {
            if (InventoryOperationNetwork.Ready) { DrawAuthority(); return; }
            if (_preview != null) { GUI.Box(new Rect(Screen.width - 330, 60, 310, 45), "SmartSort: preparing preview... Esc cancels"); return; }
            if (_pending.Count == 0 || _actor != Player.m_localPlayer || Time.realtimeSinceStartup >= _expires) return;
            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = false };
            float width = Mathf.Min(440, Screen.width - 40);
            // Height allows 27 pixels for each of up to 10 listed chests on top of 160, for
            // example 3 chests give 241, and it never exceeds the screen height minus 80.
            float height = Mathf.Min(Screen.height - 80, 160 + Math.Min(10, _pending.Count) * 27);
            GUILayout.BeginArea(new Rect(Screen.width - width - 20, 60, width, height), GUI.skin.box);
            GUILayout.Label("SmartSort — proposed chest contents", style);
            GUILayout.Label($"{_pending.Count} chests within {Range:0}m; {_skipped} excluded", style);
            foreach (Chest chest in _pending.Take(10))
                GUILayout.Label($"{chest.Label} — {chest.Endpoint.Planned.GetAllItems().Count} stacks", style);
            if (_pending.Count > 10) GUILayout.Label($"+ {_pending.Count - 10} more (see LogOutput.log)", style);
            GUILayout.Label($"Press {_key.Value} to organize. Esc cancels.\nExpires in {Mathf.CeilToInt(_expires - Time.realtimeSinceStartup)}s.", style);
            GUILayout.EndArea();
        }
        /// <summary>
        /// One planned endpoint; entries for extra planned inventories have no Container, and their
        /// Authorized check always returns false.
        /// </summary>
        sealed class Chest
        {
            internal Container Container;
            internal string Rules;
            internal string Label;
            internal RunicStorage.Engine.ChestRules Policy;
            internal bool DestinationOnly;
            internal SmartSortTransaction.Endpoint Endpoint;
        }
        /// <summary>
        /// A chest qualifies when it exists, is eligible for rules, is not private, lies within
        /// Range of the local player, is not in use, and can be discovered by that player.
        /// </summary>
        bool Accessible(Container c)
        {
            return c && ChestRuleStore.Eligible(c) && c.m_privacy != Container.PrivacySetting.Private
                && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= Range
                && !c.IsInUse() && ValheimContainerService.CanDiscover(c, Player.m_localPlayer.GetPlayerID(), false, false);
        }
        /// <summary>
        /// Yields 0 to give control back to Handle between chests and while waiting for the
        /// planner; it fills _pending and sets the deadline only when it reaches the end.
        /// </summary>
        IEnumerable<int> Preview()
        {
            // Categories are cached per resource id and shared item data, so repeated stacks
            // compute their category only once.
            Dictionary<(string, object), string> categoryCache = new Dictionary<(string, object), string>();
            string CachedCategory(ItemDrop.ItemData item)
            {
                (string, object) key = (ValheimContainerIdentity.ResourceId(item), item.m_shared);
                if (!categoryCache.TryGetValue(key, out string category)) categoryCache[key] = category = SmartSortOrganizer.Category(item);
                return category;
            }
            string protectionError = ChestGroupRuntime.Refresh(); if (protectionError != null) throw new InvalidOperationException(protectionError);
            List<Container> all = ChestGroupRuntime.Containers.Where(Accessible).ToList();
            // Counted before the LockedSlots and protection checks, so _skipped is set even when
            // the preview then aborts.
            _skipped = ChestGroupRuntime.Containers.Count() - all.Count;
            if (!string.IsNullOrWhiteSpace(PluginConfig.LockedContainerSlots.Value))
                throw new InvalidOperationException("LockedSlots changes chest visibility; SmartSort is disabled while it is active.");
            // A single chest with column protection aborts the whole preview.
            if (all.Any(c => RunicStorage.Engine.StorageProtectionSnapshot.ParseVisibleIndices(
                ChestGroupRuntime.DurableProtectionCodec, c.GetInventory().GetWidth(),
                ChestGroupRuntime.Ownership.StateFor(ChestGroupRuntime.PersistentIdentity(c)), out _)))
                throw new InvalidOperationException("SmartSort does not sort chests with column protection.");
            foreach (Container c in all)
            {
                ZNetView view = ValheimContainerIdentity.NetworkView(c);
                string raw = ChestRuleStore.Raw(c);
                RunicStorage.Engine.ChestRules policy = ChestRuleStore.Read(c);
                // Planning works on a copy of the chest contents; the live inventory is read again
                // only inside Authorized and Apply.
                Inventory live = SmartSortTransaction.CopyContents(c.GetInventory(), "SmartSort:" + ValheimContainerIdentity.EndpointId(c));
                List<Inventory> planned = null;
                List<RunicStorage.Engine.InventoryItemFacts> items = SmartSortTransaction.CopyItems(live).Select(ChestGroupRuntime.Facts).ToList();
                yield return 0;
                // Aborts when the chest's policy shows the destination cannot accommodate items it
                // might receive.
                string feasibilityError = RunicStorage.Engine.SmartSortFeasibility.RejectIfDestinationCannotAccommodatePossibleItems(
                    policy, items, RunicStorage.Engine.SmartSortCategories.For);
                if (feasibilityError != null) throw new InvalidOperationException(feasibilityError);
                // The planner scores each item by the chest policy, passing whether the chest
                // already holds that resource, and hands its result to the callback; the loop
                // below yields until the callback has run.
                SmartSortTransaction.PlanOrganize(SmartSortTransaction.CopyItems(live), 20000,
                    item => policy.RoutingScore(ChestGroupRuntime.Facts(item), live.GetAllItems().Any(
                        existing => ValheimContainerIdentity.ResourceId(existing) == ValheimContainerIdentity.ResourceId(item))),
                    CachedCategory,
                    result => planned = result);
                while (planned == null) yield return 0;
                // Visible prefix of a protected chest, or int.MaxValue when none is parsed.
                int protection = RunicStorage.Engine.StorageProtectionSnapshot.ParseVisibleIndices(
                    ChestGroupRuntime.DurableProtectionCodec, c.GetInventory().GetWidth(), ChestGroupRuntime.Ownership.StateFor(ChestGroupRuntime.PersistentIdentity(c)),
                out RunicStorage.Engine.StorageProtectionSnapshot protectedItems) ? protectedItems.ModeledPrefix : int.MaxValue;
                // The predicate flags equipped, quest and locked-slot items; any error returned
                // for the plan aborts the preview.
                string corruptionError = SmartSortTransaction.RejectIfPlanLosesVisibleItems(SmartSortTransaction.CopyItems(live), planned, protection,
                    (ItemDrop.ItemData item, int index) => item.m_equipped || item.m_shared.m_questItem || protectedItems.StateAt(index) == RunicStorage.Engine.StorageProtectionState.Locked);
                if (corruptionError != null) throw new InvalidOperationException(corruptionError);
                // A chest with no source items under its policy is destination-only; its plan must
                // keep every stack, counted across all planned inventories.
                bool destinationOnly = !live.GetAllItems().Any(item => policy.IsSource(ChestGroupRuntime.Facts(item)));
                if (destinationOnly && planned.Sum(x => x.GetAllItems().Count) != live.GetAllItems().Count)
                    throw new InvalidOperationException("SmartSort preserves destination chests; use a preset to route requested items.");
                // The first planned inventory stays with the real chest, and Authorized later
                // checks the same player, continued access, unchanged rules, and stored item bytes
                // equal to the preview copy.
                _pending.Add(new Chest {
                    Container = c,
                    Rules = raw,
                    Label = Label(planned[0]),
                    Policy = policy,
                    DestinationOnly = destinationOnly,
                    Endpoint = new SmartSortTransaction.Endpoint {
                        Live = c.GetInventory(),
                        Before = live,
                        Planned = planned[0],
                        Authorized = () => Player.m_localPlayer == _actor && Accessible(c) && ChestRuleStore.Raw(c) == raw
                            && StorageInventoryPayloadComparison.MatchesLoaded(view.GetZDO().GetByteArray(ZDOVars.s_items, null), ValheimContainerService.SaveInventory(live).GetArray())
                    }
                });
                // Further non-empty planned inventories of a source chest become extra entries
                // with a new source rule set and no container.
                if (!destinationOnly)
                    for (int number = 1; number < planned.Count; number++)
                        if (planned[number].GetAllItems().Count > 0) _pending.Add(new Chest {
                            Container = null, Rules = ChestRuleStore.NewSource().Encode(),
                            Label = Label(planned[number]), Policy = ChestRuleStore.NewSource(), Endpoint = new SmartSortTransaction.Endpoint {
                                Live = null, Before = new Inventory("empty", null, 32, 32), Planned = planned[number], Authorized = () => false
                            }
                        });
            }
            _expires = Time.realtimeSinceStartup + 30f;
            Say($"SmartSort preview ready. Press {_key.Value} again within 30 seconds to apply.");
        }
        /// <summary>
        /// Pending chests are taken and cleared first, so any failure below needs a new preview
        /// rather than a retry.
        /// </summary>
        void Apply()
        {
            Chest[] apply = _pending.ToArray();
            _pending.Clear();
            if (!string.IsNullOrWhiteSpace(PluginConfig.LockedContainerSlots.Value))
                throw new InvalidOperationException("LockedSlots changed; preview again.");
            // Only one inventory mutation may hold the lease; it is released when the using block
            // exits, including on exceptions.
            if (!StorageMutationLease.TryBegin(_actor, out StorageMutationLease lease))
                throw new InvalidOperationException("Another inventory action is active; preview again.");
            using (lease)
            {
                // Every chest is authorized and checked against its preview copy before anything
                // is written.
                foreach (Chest item in apply)
                {
                    if (!item.Endpoint.Authorized()) throw new InvalidOperationException("Chest access or rules changed; preview again.");
                    item.Endpoint.Before.Verify(item.Endpoint.Live);
                }
                string directory = System.IO.Path.Combine(Paths.ConfigPath, "SmartSortBackups");
                Directory.CreateDirectory(directory);
                // The UTC timestamp with seven fractional digits keeps snapshot names distinct and
                // sorted.
                string path = System.IO.Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".txt");
                // Diagnostic snapshot, not an automatic undo (which could overwrite later user changes).
                List<string> lines = new List<string> { "RunicStorage 1.4.1 SmartSort pre-apply snapshot; diagnostic recovery data (not an automatic undo).", "World: " + ZNet.instance.GetWorldName() };
                // Tab-separated line per chest: endpoint id, position, Base64 of the UTF-8 rules,
                // and the inventory as Base64.
                foreach (Chest item in apply) lines.Add(ValheimContainerIdentity.EndpointId(item.Container) + "\t" + item.Container.transform.position + "\t"
                    + Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Rules)) + "\t" + ValheimContainerService.SaveInventory(item.Endpoint.Live).GetBase64());
                File.WriteAllLines(path, lines);
                // Commits only after the snapshot file has been written.
                SmartSortTransaction.Apply(apply.Select(c => c.Endpoint).ToArray());
                int labeled = 0;
                // Labeling failures are per chest: they are logged and skipped without undoing the
                // committed sort.
                foreach (Chest item in apply) try
                {
                    if (item.DestinationOnly) continue;
                    // Destination-only chests keep their labels; chests failing authorization or
                    // whose rules cannot be read are left unlabeled.
                    if (!item.Endpoint.Authorized() || !ChestRuleStore.Read(item.Container, out RunicStorage.Engine.ChestRules rules)) continue;
                    rules.ShowLabel = true; rules.Label = item.Label;
                    string encodedLabel = rules.Encode();
                    ZDO zdo = ValheimContainerIdentity.NetworkView(item.Container).GetZDO();
                    // The same encoded rules are stored under both the rule key and AutoRulesKey.
                    zdo.Set(ChestRuleStore.Key, encodedLabel);
                    zdo.Set(AutoRulesKey, encodedLabel);
                    ChestRuleStore.Attach(item.Container);
                    labeled++;
                }
                catch (Exception error) { Plugin.Log.LogWarning("SmartSort label skipped: " + error.Message); }
                Say($"SmartSort organized {apply.Length} chests; labeled {labeled}; skipped {_skipped}. Empty chests are marked Spare Storage.");
                Plugin.Log.LogInfo("SmartSort committed. Before-state snapshot: " + path);
            }
        }
        const string AutoRulesKey = "SmartSort.AutoRules.v1";

        static string Category(ItemDrop.ItemData item) { return RunicStorage.Engine.SmartSortCategories.For(ChestGroupRuntime.Facts(item)); }
        /// <summary>
        /// Empty gives "Spare Storage", a single resource gives its localized name, one or two
        /// categories are joined with " / ", and three or more give "Mixed Materials"; the result
        /// is normalized with "Storage" as fallback.
        /// </summary>
        internal static string Label(Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems(); if (items.Count == 0) return "Spare Storage";
            string raw;
            if (items.Select(ValheimContainerIdentity.ResourceId).Distinct().Count() == 1) raw = Localization.instance.Localize(items[0].m_shared.m_name);
            else { var categories = items.Select(Category).Distinct().Select(RunicStorage.Engine.SmartSortCategories.Display).ToArray(); raw = categories.Length <= 2 ? string.Join(" / ", categories) : "Mixed Materials"; }
            return RunicStorage.Engine.HoverLabelPolicy.NormalizeDisplayLabel(raw, "Storage");
        }
        /// <summary>
        /// Does nothing when there is no local player.
        /// </summary>
        static void Say(string message)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message, 0, null);
        }
        /// <summary>
        /// Defaults used until a SmartSortOrganizer is constructed, which replaces both with
        /// config-backed delegates.
        /// </summary>
        internal static Func<bool> AuthorityEnabled = () => false;
        internal static Func<float> AuthorityRadius = () => 10f;
    }
}
