/*
 * Builds, sends and parses storage action requests for an authority that moves items between
 * chests and the player. Submit stops early when there is no local player or the character escrow
 * is busy. For withdraw, take-all and restock actions it records the player's inventory and
 * per-item room. It then hands the encoded request to the escrow, and turns a failure reason into
 * a center-screen message. Encode writes fields in a fixed order behind a version number, and
 * Decode reads that same order back. Decode accepts versions 3 to 5 and throws
 * InvalidDataException on out-of-range values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RunicStorage.Runtime;

static class StorageOperationClient
{
    /// <summary>
    /// Returns true only when the escrow accepts the operation. The outcome arrives later through
    /// finished, which gets the escrow's success flag and reason string.
    /// </summary>
    internal static bool Submit(StorageAuthorityRequest request, Tuple<ItemDrop.ItemData, int>[] take = null, Action<bool, string> finished = null)
    {
        var player = Player.m_localPlayer; if (player == null) return false;
        if (RunicAutomation.Operations.CharacterOperationEscrow.Busy) { player.Message(MessageHud.MessageType.Center, RunicAutomation.Operations.CharacterOperationEscrow.Status); return false; }
        // These three actions move items toward the player, so the request carries the player's
        // grid size, encoded inventory and empty-slot count.
        if (request.Action == AuthorityStorageAction.Withdraw || request.Action == AuthorityStorageAction.TakeAll || request.Action == AuthorityStorageAction.Restock)
        {
            var inventory = player.GetInventory();
            request.ReceiverWidth = inventory.GetWidth(); request.ReceiverHeight = inventory.GetHeight();
            request.Receiver = RunicAutomation.Operations.NativeInventoryCodec.Save(inventory);
            request.ReceiverEmptySlots = Math.Max(0, inventory.GetEmptySlots());
            request.ReceiverCapacity.Clear();
            // Restock scans every networked container within the configured range, with a floor of
            // 1 meter. The other two actions use only the container whose ZDO id equals
            // request.Chest. Each item identity is stored once: the first item seen sets its
            // capacity and later stacks of the same identity are skipped.
            foreach (ItemDrop.ItemData item in UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None).Where(chest => chest != null && ValheimContainerIdentity.NetworkView(chest)?.GetZDO() != null && (request.Action == AuthorityStorageAction.Restock ? UnityEngine.Vector3.Distance(player.transform.position, chest.transform.position) <= Math.Max(1f, PluginConfig.RangeMeters.Value) : ValheimContainerIdentity.NetworkView(chest).GetZDO().m_uid == request.Chest)).SelectMany(chest => chest.GetInventory().GetAllItems()))
            {
                string identity = RunicAutomation.Operations.NativeInventoryCodec.ItemIdentity(item);
                if (!request.ReceiverCapacity.ContainsKey(identity)) request.ReceiverCapacity.Add(identity, RunicAutomation.Operations.NativeInventoryCodec.CapacityFor(inventory, item)); 
            }
        }
        // Escrow is assigned inside the encoder callback, before Encode runs, so the encoded
        // request carries the escrow bytes that Begin supplies.
        bool accepted = RunicAutomation.Operations.CharacterOperationEscrow.Begin(StorageAuthorityCommands.Kind, escrow => { request.Escrow = escrow; return request.Encode(); }, take, (ok, reason) =>
        {
            if (!ok && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, FailureMessage(request.Action, reason));
            finished?.Invoke(ok, reason);
        });
        if (!accepted) player.Message(MessageHud.MessageType.Center, "Storage is not ready to start this action.");
        return accepted;
    }
    /// <summary>
    /// Quick stack reasons map to fixed texts that say the items stayed in the inventory. Other
    /// reasons, or unmatched quick stack reasons, fall through to the generic text. For example,
    /// "slot-blocked" becomes "Storage could not complete the action: slot blocked", and a null
    /// reason becomes "unknown reason".
    /// </summary>
    static string FailureMessage(AuthorityStorageAction action, string reason)
    {
        if (action == AuthorityStorageAction.QuickStack)
        {
            string message = reason switch { "chest-unavailable" => "Runic Storage: no nearby chest is available yet. Your items stayed in your inventory.", "quick-stack-no-destinations" => "Runic Storage: no accessible chests were found within Quick Stack range. Your items stayed in your inventory.", "quick-stack-no-routing-match" => "Runic Storage: nearby chests have no matching items or accepting Quick Stack rules. Your items stayed in your inventory.", "quick-stack-destinations-full" => "Runic Storage: matching chests are full. Your items stayed in your inventory.", "quick-stack-destinations-incompatible" => "Runic Storage: matching chests are full or their remaining stacks have different item data. Your items stayed in your inventory.", _ => null };
            if (message != null) return message;
        }
        return reason == "chest-unavailable" ? "This chest is not available yet. Any offered items have been returned." : "Storage could not complete the action: " + (reason ?? "unknown reason").Replace('-', ' ');
    }
}

sealed class StorageAuthorityRequest
{
    /// <summary>
    /// Target starts at (-1,-1) and the identities start empty, so unset values still encode as
    /// plain ints and empty strings.
    /// </summary>
    internal AuthorityStorageAction Action; internal ZDOID Chest; internal Vector2i Slot; internal Vector2i Target = new(-1,-1); internal string TargetIdentity = ""; internal string Identity = ""; internal int Amount;
    internal string Rules = ""; internal string ExpectedRules = ""; internal readonly Dictionary<string,int> Desired = new(StringComparer.Ordinal);
    internal byte[] Escrow; internal byte[] Receiver; internal int ReceiverWidth; internal int ReceiverHeight;
    /// <summary>
    /// -1 is the lowest value Decode allows and is what the field keeps when a request is older
    /// than version 5.
    /// </summary>
    internal int ReceiverEmptySlots = -1;
    internal readonly Dictionary<string, int> ReceiverCapacity = new(StringComparer.Ordinal);
    internal byte[] Encode()
    {
        // Always writes version 5. Every Write here must match Decode's read order one-to-one.
        var pkg = new ZPackage(); pkg.Write(5); pkg.Write((int)Action); pkg.Write(Chest);
        pkg.Write(Slot.x); pkg.Write(Slot.y); pkg.Write(Identity); pkg.Write(Amount);
        pkg.Write(Target.x); pkg.Write(Target.y); pkg.Write(TargetIdentity); pkg.Write(Rules); pkg.Write(ExpectedRules);
        // Ordinal key sorting makes equal dictionaries encode to identical bytes regardless of
        // insertion order.
        pkg.Write(Desired.Count); foreach (var item in Desired.OrderBy(x => x.Key, StringComparer.Ordinal)) { pkg.Write(item.Key); pkg.Write(item.Value); }
        // A null Receiver is written as an empty array so the reader always finds a byte field.
        pkg.Write(Escrow); pkg.Write(ReceiverWidth); pkg.Write(ReceiverHeight); pkg.Write(Receiver ?? Array.Empty<byte>());
        pkg.Write(ReceiverEmptySlots); pkg.Write(ReceiverCapacity.Count); foreach (var item in ReceiverCapacity.OrderBy(x => x.Key, StringComparer.Ordinal)) { pkg.Write(item.Key); pkg.Write(item.Value); }
        return pkg.GetArray();
    }
    internal static StorageAuthorityRequest Decode(byte[] bytes)
    {
        var pkg = new ZPackage(bytes); int version = pkg.ReadInt();
        // Versions 3 and 4 lack later fields, and the version checks below leave those fields at
        // their defaults.
        if (version < 3 || version > 5) throw new InvalidDataException("Unsupported storage request");
        var request = new StorageAuthorityRequest { Action = (AuthorityStorageAction)pkg.ReadInt(), Chest = pkg.ReadZDOID(), Slot = new Vector2i(pkg.ReadInt(), pkg.ReadInt()), Identity = pkg.ReadString(), Amount = pkg.ReadInt(), Target = new Vector2i(pkg.ReadInt(), pkg.ReadInt()), TargetIdentity = pkg.ReadString(), Rules = pkg.ReadString(), ExpectedRules = pkg.ReadString() };
        // The action must be a defined enum value, and Amount cannot be negative. Identity strings
        // are capped at 128 characters, rule strings at 16384, and the desired count at 0 to 128.
        int desired = pkg.ReadInt(); if (!Enum.IsDefined(typeof(AuthorityStorageAction), request.Action) || desired < 0 || desired > 128 || request.Identity.Length > 128 || request.TargetIdentity.Length > 128 || request.Rules.Length > 16384 || request.ExpectedRules.Length > 16384 || request.Amount < 0) throw new InvalidDataException("Invalid storage request");
        // Desired entries need non-empty names of up to 128 characters, amounts of at least 1, and
        // no duplicates. Any bad entry rejects the whole request.
        for (int i = 0; i < desired; i++) { string name = pkg.ReadString(); int amount = pkg.ReadInt(); if (name.Length == 0 || name.Length > 128 || amount < 1 || request.Desired.ContainsKey(name)) throw new InvalidDataException("Invalid restock request"); request.Desired.Add(name, amount); }
        request.Escrow = RunicAutomation.Operations.OperationPacket.Bytes(pkg, 65536);
        if (version >= 4) { request.ReceiverWidth = pkg.ReadInt(); request.ReceiverHeight = pkg.ReadInt(); request.Receiver = RunicAutomation.Operations.OperationPacket.Bytes(pkg, 65536); }
        if (version >= 5)
        {
            request.ReceiverEmptySlots = pkg.ReadInt(); int count = pkg.ReadInt();
            // The capacity count is capped at 65535. Each capacity entry may be zero but not
            // negative, and names follow the same rules as desired entries.
            if (request.ReceiverEmptySlots < -1 || count < 0 || count > 65535) throw new InvalidDataException("Invalid receiving capacity");
            for (int i = 0; i < count; i++) { string name = pkg.ReadString(); int capacity = pkg.ReadInt(); if (name.Length == 0 || name.Length > 128 || capacity < 0 || request.ReceiverCapacity.ContainsKey(name)) throw new InvalidDataException("Invalid receiving capacity"); request.ReceiverCapacity.Add(name, capacity); }
        }
        RunicAutomation.Operations.OperationPacket.End(pkg); return request;
    }
}
