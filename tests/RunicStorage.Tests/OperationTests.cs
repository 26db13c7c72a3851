/*
 * Checks the pieces under the authority's chest jobs directly. These are NativeInventoryCodec
 * saving, loading, naming and validating stacks; StorageAuthorityRequest encoding across versions
 * and limits; SharedOperationHost's all-or-nothing compare-and-swap writes and its memory of
 * request ids; and the client escrow that holds carried items until a job answers. Helpers find
 * chests by name, submit payloads under world 42 as the current session, and use a saved empty 32
 * by 32 inventory as escrow.
 */
using System;
using System.IO;
using System.Linq;
using RunicAutomation.Operations;
using RunicStorage.Runtime;
using UnityEngine;
using Xunit;

namespace RunicStorage.Tests;

/// <summary>The rules the chest jobs rest on: codec, request packets, compare-and-swap, request ids, escrow, receiver room.</summary>
public sealed class OperationTests : World
{
    static Container Chest(string name) => UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.m_name == name);
    /// <summary>
    /// Chests are addressed by the uid of their ZNetView's ZDO.
    /// </summary>
    static ZDOID Id(string name) => Chest(name).GetComponent<ZNetView>().GetZDO().m_uid;
    static byte[] Empty => NativeInventoryCodec.Save(new Inventory("escrow", null, 32, 32));
    /// <summary>
    /// Submits as the current session. World 42 is the default, and world 41 is answered WrongWorld
    /// below.
    /// </summary>
    static OperationRecord Execute(string id, byte[] payload, string kind = StorageAuthorityCommands.Kind, string world = "42") =>
        SharedOperationHost.Execute(world, new OperationRequest { Id = id, Kind = kind, Payload = payload, Actor = ZDOMan.GetSessionID().ToString() });

    [Fact]
    public void CodecRoundTripsAndIdentifiesStacks()
    {
        Run("item Wood 50\nchest A 2 0 4 2\nput A 0 0 Wood 20\nput A 1 0 Wood 20 locked\nput A 3 1 Wood 50");
        var inv = Chest("A").GetInventory();
        byte[] bytes = NativeInventoryCodec.Save(inv);
        var back = NativeInventoryCodec.Load(bytes, 4, 2);
        Assert.Equal(bytes, NativeInventoryCodec.Save(back));
        Assert.Equal(inv.GetAllItems().Select(NativeInventoryCodec.ItemIdentity), back.GetAllItems().Select(NativeInventoryCodec.ItemIdentity));
        // ItemIdentity includes the count and StackIdentity does not, but StackIdentity does
        // include the lock. So the plain 20 and the full 50 share a StackIdentity, and the locked
        // 20 does not.
        var (a, locked, full) = (back.GetAllItems()[0], back.GetAllItems()[1], back.GetAllItems()[2]);
        Assert.NotEqual(NativeInventoryCodec.StackIdentity(a), NativeInventoryCodec.StackIdentity(locked));
        Assert.Equal(NativeInventoryCodec.StackIdentity(a), NativeInventoryCodec.StackIdentity(full));
        Assert.NotEqual(NativeInventoryCodec.ItemIdentity(a), NativeInventoryCodec.ItemIdentity(full));
        // CapacityFor counts room for a's kind: 5 empty cells of 50 plus 30 left on a itself, 250
        // + 30 = 280. The locked 20 is another kind and the 50 is full.
        Assert.Equal(5 * 50 + 30, NativeInventoryCodec.CapacityFor(back, a));
        // A stack that changed since it was named is not moved.
        string seen = NativeInventoryCodec.ItemIdentity(a);
        a.m_stack = 19;
        Assert.False(NativeInventoryCodec.Transfer(back, inv, new Vector2i(0, 0), seen, 1));
        // A 200-character crafter name still gives a 65-character StackIdentity.
        a.m_crafterName = new string('c', 200);
        Assert.Equal(65, NativeInventoryCodec.StackIdentity(a).Length);
        // Loading into a grid 3 wide, too narrow for the stack at 3,1, or 33 wide is refused.
        Assert.Throws<InvalidDataException>(() => NativeInventoryCodec.Load(bytes, 3, 2));
        Assert.Throws<InvalidDataException>(() => NativeInventoryCodec.Load(bytes, 33, 2));
        // Validate rejects a stack above its limit of 50, and two stacks in one cell once full is
        // moved onto a's 0,0.
        full.m_stack = 51;
        Assert.Throws<InvalidDataException>(() => NativeInventoryCodec.Validate(back));
        full.m_stack = 1; full.m_gridPos = new Vector2i(0, 0);
        Assert.Throws<InvalidDataException>(() => NativeInventoryCodec.Validate(back));
    }

    [Fact]
    public void RequestDecodesVersionsThreeToFiveWithinItsLimits()
    {
        var request = new StorageAuthorityRequest { Action = AuthorityStorageAction.Withdraw, Chest = new ZDOID(3, 4), Slot = new Vector2i(1, 2),
            Identity = "5*Wood", Amount = 5, Escrow = new byte[3], ReceiverWidth = 8, ReceiverHeight = 4, ReceiverEmptySlots = 2 };
        byte[] v5 = request.Encode();
        Assert.Equal(v5, StorageAuthorityRequest.Decode(v5).Encode());
        // Older versions end before the receiver fields they do not have.
        byte[] As(int version, int cut) { var b = v5[..^cut]; b[0] = (byte)version; return b; }
        // Without its last 8 bytes, v4 keeps the receiver size but reads empty slots as -1.
        var v4 = StorageAuthorityRequest.Decode(As(4, 8));
        Assert.Equal((8, 4, -1), (v4.ReceiverWidth, v4.ReceiverHeight, v4.ReceiverEmptySlots));
        // Cutting 20 bytes also drops the receiver size, read as width 0, while Amount and
        // Identity survive.
        var v3 = StorageAuthorityRequest.Decode(As(3, 20));
        Assert.Equal((0, -1, 5, "5*Wood"), (v3.ReceiverWidth, v3.ReceiverEmptySlots, v3.Amount, v3.Identity));
        // Versions 2 and 6 are refused, and so is a v5 with one byte too many.
        Assert.Throws<InvalidDataException>(() => StorageAuthorityRequest.Decode(As(2, 20)));
        Assert.Throws<InvalidDataException>(() => StorageAuthorityRequest.Decode(As(6, 0)));
        Assert.Throws<InvalidDataException>(() => StorageAuthorityRequest.Decode([.. v5, 0]));
        var edge = StorageAuthorityRequest.Decode(v5);
        // These values sit exactly at the limits (a 128-character identity, -1 empty slots, zero
        // capacity, a 65536-byte escrow) and still round-trip.
        edge.Identity = new string('i', 128); edge.ReceiverEmptySlots = -1; edge.ReceiverCapacity["W"] = 0; edge.Escrow = new byte[65536];
        Assert.Equal(0, StorageAuthorityRequest.Decode(edge.Encode()).ReceiverCapacity["W"]);
        // Each case pushes one field just past its limit on a fresh decode of v5. The throw may
        // come from Encode or from Decode, since both run inside the asserted lambda.
        foreach (Action<StorageAuthorityRequest> bad in new Action<StorageAuthorityRequest>[] {
            r => r.Action = (AuthorityStorageAction)99, r => r.Amount = -1, r => r.Identity = new string('i', 129),
            r => r.Rules = new string('r', 16385), r => r.Desired[""] = 1, r => r.Desired["Wood"] = 0,
            r => { for (int i = 0; i < 129; i++) r.Desired["k" + i] = 1; }, r => r.Escrow = new byte[65537],
            r => r.ReceiverEmptySlots = -2, r => r.ReceiverCapacity["W"] = -1 })
        {
            var r = StorageAuthorityRequest.Decode(v5);
            bad(r);
            Assert.Throws<InvalidDataException>(() => StorageAuthorityRequest.Decode(r.Encode()));
        }
    }

    [Fact]
    public void StaleCompareAndSwapWritesNothing()
    {
        Run("item Wood 50\nchest A 2 0 4 2\nchest B 0 2 3 2\nput A 0 0 Wood 20\nput B 0 0 Wood 5");
        string a = ManagedChestLedger.Endpoint(Id("A")), b = ManagedChestLedger.Endpoint(Id("B"));
        // Derives the next ledger bytes that replace a chest's contents with an empty 3 by 2
        // inventory.
        byte[] Emptied(byte[] before) => ManagedChestLedger.Next(before, new Inventory("n", null, 3, 2), "");
        // A's write is current, B's expects bytes B never held: neither lands.
        SharedOperationHost.Register("test.cas", (_, _) => null, (_, _, read) => Tuple.Create(new[] {
            Tuple.Create(a, read(a), Emptied(read(a))), Tuple.Create(b, Emptied(read(b)), Emptied(read(b))) }, Array.Empty<byte>()));
        // One mismatched expectation fails the whole batch, so A, whose expected bytes did match,
        // stays at 20.
        var record = Execute("cas-" + Guid.NewGuid(), [], "test.cas");
        Assert.Equal((OperationStatus.Denied, "operation-conflict"), (record.Status, record.Reason));
        Assert.EndsWith(": Wood x20@0,0", Show("A"));
        Assert.EndsWith(": Wood x5@0,0", Show("B"));
        // The file endpoints' CompareExchange also returns false when the expected bytes differ
        // from what B holds.
        Assert.False(new FileOperationEndpoints().CompareExchange(b, Emptied(new FileOperationEndpoints().Read(b)), new byte[1]));
    }

    [Fact]
    public void RepeatedRequestIdAnswersOnce()
    {
        Run("item Wood 50\nchest A 2 0 4 2\nput A 0 0 Wood 20");
        // Identity names the Wood 20 stack at 0,0 as it is now.
        var request = new StorageAuthorityRequest { Action = AuthorityStorageAction.Withdraw, Chest = Id("A"), Amount = 5, Escrow = Empty,
            Identity = NativeInventoryCodec.ItemIdentity(Chest("A").GetInventory().GetItemAt(0, 0)) };
        byte[] payload = request.Encode();
        string id = Guid.NewGuid().ToString("N");
        var first = Execute(id, payload);
        Assert.Equal(OperationStatus.Committed, first.Status);
        // The same id and payload return the very same record and withdraw only once: 20 - 5 = 15.
        Assert.Same(first, Execute(id, payload));
        Assert.EndsWith(": Wood x15@0,0", Show("A"));
        request.Amount = 4;
        // Reusing the id with a different Amount is an IdConflict, not a second job.
        Assert.Equal(OperationStatus.IdConflict, Execute(id, request.Encode()).Status);
        // A fresh id with the old payload names a stack of 20 that is now 15, so the job is
        // denied.
        var again = Execute(Guid.NewGuid().ToString("N"), payload);
        Assert.Equal((OperationStatus.Denied, "selected-stack-changed"), (again.Status, again.Reason));
        Assert.Equal(OperationStatus.WrongWorld, Execute(Guid.NewGuid().ToString("N"), payload, world: "41").Status);
    }

    [Fact]
    public void DeniedOrUnsentEscrowReturnsTheItems()
    {
        // At 9,0 the player is out of reach of A at 2,0.
        Run("item Wood 50\nchest A 2 0 4 2\nput player 3 2 Wood 20\nmove 9 0");
        var carried = Player.m_localPlayer.GetInventory();
        bool Deposit() => StorageOperationClient.Submit(new StorageAuthorityRequest { Action = AuthorityStorageAction.Deposit, Chest = Id("A") },
            [Tuple.Create(carried.GetItemAt(3, 2), 20)]);
        // Submit hands the Wood 20 to escrow at once, so the carried inventory empties and escrow
        // stays busy until the answer arrives.
        Assert.True(Deposit());
        Assert.True(CharacterOperationEscrow.Busy);
        Assert.Equal(0, carried.NrOfItems());
        // After the denial, the escrow is released and the Wood returns to 3,2.
        string output = Run("wait 0.2");
        Assert.Contains("message: Storage could not complete the action: chest out of range", output);
        Assert.False(CharacterOperationEscrow.Busy);
        Assert.EndsWith(": Wood x20@3,2", Show("player"));
        // With the network off, Submit returns false and the items never leave.
        Run("set Host Network off");
        Assert.False(Deposit());
        Assert.EndsWith(": Wood x20@3,2", Show("player"));
    }

    [Fact]
    public void TakeAllKeepsToTheReceiversPreviewedRoom()
    {
        Run("item Wood 50\nitem Stone 30\nchest A 2 0 4 2\nput A 0 0 Wood 30\nput A 1 0 Wood 30\nput A 2 0 Stone 10");
        // One free slot and a preview allowance for wood only: 30, then 20 onto that stack; no stone.
        var request = new StorageAuthorityRequest { Action = AuthorityStorageAction.TakeAll, Chest = Id("A"), Escrow = Empty, ReceiverWidth = 8,
            ReceiverHeight = 4, Receiver = NativeInventoryCodec.Save(new Inventory("p", null, 8, 4)), ReceiverEmptySlots = 1 };
        // The allowance of 100 would fit all 60 Wood, so the single free cell of 50 is what caps
        // the take.
        request.ReceiverCapacity[NativeInventoryCodec.ItemIdentity(Chest("A").GetInventory().GetItemAt(0, 0))] = 100;
        var record = Execute(Guid.NewGuid().ToString("N"), request.Encode());
        Assert.Equal(OperationStatus.Committed, record.Status);
        // Result holds the 50 taken items, and A keeps 10 of the second Wood stack and all its
        // Stone.
        Assert.Equal(50, NativeInventoryCodec.Load(record.Result).GetAllItems().Sum(i => i.m_stack));
        Assert.EndsWith(": Wood x10@1,0; Stone x10@2,0", Show("A"));
    }
}
