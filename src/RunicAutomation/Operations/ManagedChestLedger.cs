using System;
using System.Collections.Generic;
using System.IO;

namespace RunicAutomation.Operations;

/// <summary>
/// Server-side ledger of managed chests. The first read enrols a chest from its native items;
/// from then on only committed operations write its ZDO, and the native Save is skipped.
/// </summary>
internal static class ManagedChestLedger
{
    private const string WidthKey = "RunicAutomation.Ledger.Width", HeightKey = "RunicAutomation.Ledger.Height",
        RulesKey = "RunicStorage.ChestRules.v1", AutoRulesKey = "SmartSort.AutoRules.v1";
    private static readonly Dictionary<string, ZDOID> Endpoints = new();

    /// <summary>
    /// The decoded endpoint body: grid size, native item payload and both rule texts.
    /// </summary>
    internal sealed class Image
    {
        internal int Width, Height;
        internal byte[] Items;
        internal string Rules, AutoRules;

        internal static Image Decode(byte[] body)
        {
            ZPackage package = new(body);
            Image image = new() { Width = package.ReadInt(), Height = package.ReadInt(), Items = package.ReadByteArray(),
                Rules = package.ReadString(), AutoRules = package.ReadString() };
            OperationPacket.End(package);
            return image;
        }

        /// <summary>
        /// The endpoint bytes: version 1, then the body. Equal images give equal bytes.
        /// </summary>
        internal byte[] Encode()
        {
            ZPackage body = new(), envelope = new();
            body.Write(Width); body.Write(Height); body.Write(Items); body.Write(Rules ?? ""); body.Write(AutoRules ?? "");
            envelope.Write(1); envelope.Write(body.GetArray());
            return envelope.GetArray();
        }
    }

    /// <summary>
    /// Null (no view) is never managed, so the native path keeps it.
    /// </summary>
    internal static bool Managed(ZDO zdo) => zdo != null && zdo.GetInt(WidthKey) > 0;

    internal static string Endpoint(ZDOID id)
    {
        string name = "chest:" + id;
        Endpoints[name] = id;
        return name;
    }

    internal static ZDO Zdo(string endpoint) =>
        Endpoints.TryGetValue(endpoint, out ZDOID id) ? ZDOMan.instance.GetZDO(id) : null;

    internal static byte[] Read(ZDO zdo)
    {
        if (zdo == null) throw new OperationRejectedException("chest-unavailable");
        if (!Managed(zdo)) Enrol(zdo);
        return new Image { Width = zdo.GetInt(WidthKey), Height = zdo.GetInt(HeightKey), Items = zdo.GetByteArray(ZDOVars.s_items),
            Rules = zdo.GetString(RulesKey), AutoRules = zdo.GetString(AutoRulesKey) }.Encode();
    }

    /// <summary>
    /// The grid size comes from the loaded chest, so enrolment waits until one is loaded here and
    /// this peer holds its live inventory.
    /// </summary>
    private static void Enrol(ZDO zdo)
    {
        Container chest = NetworkInventoryAccess.Chest(zdo);
        if (chest == null || !ContainerAuthority.Owned(chest)) throw new OperationDeferredException("container-enrollment-pending");
        int width = chest.GetInventory().GetWidth(), height = chest.GetInventory().GetHeight();
        byte[] native = zdo.GetByteArray(ZDOVars.s_items), items;
        try { items = NativeInventoryCodec.Save(native == null ? new Inventory(chest.m_name, null, width, height) : NativeInventoryCodec.Load(native, width, height)); }
        catch (Exception) { throw new OperationRejectedException("container-native-inventory-invalid"); }
        zdo.Set(ZDOVars.s_items, items);
        zdo.Set(HeightKey, height);
        zdo.Set(WidthKey, width);
    }

    /// <summary>
    /// Deterministic, so a preview and its later commit produce the same bytes; omitted auto rules
    /// are kept.
    /// </summary>
    internal static byte[] Next(byte[] before, Inventory items, string rules, string autoRules = null)
    {
        Image image = Image.Decode(FileOperationEndpoints.Inventory(before));
        image.Items = NativeInventoryCodec.Save(items);
        image.Rules = rules ?? "";
        image.AutoRules = autoRules ?? image.AutoRules;
        return image.Encode();
    }

    /// <summary>
    /// Writes a committed image to the ZDO and refreshes this process's loaded chest in place.
    /// Items that do not load at the chest's size are refused before anything is written.
    /// </summary>
    internal static void Write(ZDO zdo, Image image)
    {
        NativeInventoryCodec.Load(image.Items, image.Width, image.Height);
        zdo.Set(ZDOVars.s_items, image.Items);
        zdo.Set(RulesKey, image.Rules ?? "");
        zdo.Set(AutoRulesKey, image.AutoRules ?? "");
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        if (NetworkInventoryAccess.Chest(zdo) is { } chest) NativeChestInterop.ApplySnapshot(chest, image.Items, image.Width, image.Height);
    }
}

/// <summary>
/// The host's endpoints: each is one managed chest, read and swapped through the ledger.
/// </summary>
internal sealed class FileOperationEndpoints : IOperationEndpoints
{
    public byte[] Read(string endpoint) => ManagedChestLedger.Read(ManagedChestLedger.Zdo(endpoint));

    public bool CompareExchange(string endpoint, byte[] expected, byte[] replacement)
    {
        ZDO zdo = ManagedChestLedger.Zdo(endpoint);
        if (!OwnerOperationQueue.Same(ManagedChestLedger.Read(zdo), expected)) return false;
        ManagedChestLedger.Write(zdo, ManagedChestLedger.Image.Decode(Inventory(replacement)));
        return true;
    }

    /// <summary>
    /// The body of an endpoint's bytes, for Image.Decode.
    /// </summary>
    internal static byte[] Inventory(byte[] endpointBytes)
    {
        ZPackage package = new(endpointBytes);
        if (package.ReadInt() != 1) throw new InvalidDataException("endpoint-version");
        byte[] body = package.ReadByteArray();
        OperationPacket.End(package);
        return body;
    }
}

/// <summary>
/// Byte equality used to skip unchanged writes and to compare swap values.
/// </summary>
internal static class OwnerOperationQueue
{
    internal static bool Same(byte[] a, byte[] b) => a == b || a != null && b != null && a.AsSpan().SequenceEqual(b);
}
