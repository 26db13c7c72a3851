// Stand-in for the game's network layer: ZNet, routed RPCs, the ZDO store, network views and packages; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class World { public string m_name; public long m_uid; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public string m_worldName = "";
    public long m_worldUID;
    World _world;
    void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    /// <summary>Null while m_worldName is empty.</summary>
    public World GetWorld() => string.IsNullOrEmpty(m_worldName) ? null :
        _world != null && _world.m_name == m_worldName && _world.m_uid == m_worldUID ? _world : _world = new World { m_name = m_worldName, m_uid = m_worldUID };
    /// <summary>One process is one peer, the server itself.</summary>
    public long GetServerPeerID() => ZDOMan.GetSessionID();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() => ZRoutedRpc.instance?.Deliver();
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Routed RPCs within one process: queued on invoke, delivered by ZNet.Update on a later frame. Sender = target = this session.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> _handlers = new();
    readonly List<(string method, byte[] data)> _queue = new();
    /// <summary>The new router becomes instance.</summary>
    public ZRoutedRpc() => instance = this;
    public void Register(string method, Action<long, ZPackage> handler) => _handlers[method] = handler;
    /// <summary>
    /// targetPeerID is ignored and every message goes back to this process's own handlers, whereas
    /// the game's router sends the call to the given peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, ZPackage package) => _queue.Add((method, package.GetArray()));
    /// <summary>Delivers only the messages queued before this call; unknown methods are dropped.</summary>
    public void Deliver()
    {
        var batch = _queue.ToArray(); _queue.Clear();
        foreach (var (method, data) in batch)
            if (_handlers.TryGetValue(method, out var handler)) handler(ZDOMan.GetSessionID(), new ZPackage(data));
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's data. DataRevision goes up whenever a Set changes a value.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal int Prefab;
    Vector3 _position;
    long _owner;
    readonly Dictionary<int, object> _data = new();
    public uint DataRevision { get; private set; }

    /// <summary>FNV-1a over the UTF-16 code units: the one stable hash for string keys and prefab names.</summary>
    internal static int Hash(string s) { uint h = 2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return (int)h; }
    void Put(int key, object value, bool same) { if (same) return; _data[key] = value; DataRevision++; }
    public void Set(string name, int value) => Put(Hash(name), value, _data.TryGetValue(Hash(name), out var v) && v is int i && i == value);
    public void Set(string name, string value) => Put(Hash(name), value, _data.TryGetValue(Hash(name), out var v) && v is string s && s == value);
    public void Set(int hash, byte[] value) => Put(hash, value?.ToArray(), _data.TryGetValue(hash, out var v) && v is byte[] b && value != null && b.SequenceEqual(value));
    public int GetInt(string name, int defaultValue = 0) => _data.TryGetValue(Hash(name), out var v) && v is int i ? i : defaultValue;
    public string GetString(string name, string defaultValue = "") => _data.TryGetValue(Hash(name), out var v) && v is string s ? s : defaultValue;
    /// <summary>A copy of the stored bytes; the default (null unless given) when absent.</summary>
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _data.TryGetValue(hash, out var v) && v is byte[] b ? b.ToArray() : defaultValue;
    public int GetPrefab() => Prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
}

public static class ZDOVars { public static readonly int s_items = ZDO.Hash("items"); }

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> _zdos = new();
    uint _next;
    /// <summary>The new store becomes instance.</summary>
    public ZDOMan() => instance = this;
    /// <summary>A fixed non-zero id of this process.</summary>
    public static long GetSessionID() => 1;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++_next), Prefab = prefabHash };
        zdo.SetPosition(position); zdo.SetOwner(GetSessionID());
        return _zdos[zdo.m_uid] = zdo;
    }
    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out var zdo) ? zdo : null;
    /// <summary>
    /// Does nothing here, since one process has no peer to send to; the game's ForceSendZDO pushes
    /// the ZDO to connected peers.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    /// <summary>Every ZDO within radius, in creation order.</summary>
    public IEnumerable<ZDO> GetObjectsNear(Vector3 center, float radius) =>
        _zdos.Values.Where(z => Vector3.Distance(z.GetPosition(), center) <= radius).OrderBy(z => z.m_uid.ID).ToList();
    public void DestroyZDO(ZDO zdo) { if (zdo != null) _zdos.Remove(zdo.m_uid); }
}

/// <summary>Awake creates the ZDO (prefab hash of the object name without "(Clone)") and registers with ZNetScene.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake()
    {
        m_zdo = ZDOMan.instance?.CreateNewZDO(transform.position, ZDO.Hash(Utils.GetPrefabName(gameObject)));
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.Instances[m_zdo] = this;
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.Instances.Remove(m_zdo); }
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> Instances = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && ZDO.Hash(p.name) == hash);
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && Instances.TryGetValue(zdo, out var view) && view ? view : null;
}

/// <summary>A binary package. Writes append at the position; reads throw EndOfStreamException past the end.</summary>
public class ZPackage
{
    readonly MemoryStream _stream = new();
    internal readonly BinaryWriter Writer;
    internal readonly BinaryReader Reader;
    public ZPackage() { Writer = new BinaryWriter(_stream, Encoding.UTF8); Reader = new BinaryReader(_stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { _stream.Write(data); _stream.Position = 0; }
    public void Write(int value) => Writer.Write(value);
    public void Write(uint value) => Writer.Write(value);
    public void Write(long value) => Writer.Write(value);
    public void Write(bool value) => Writer.Write(value);
    public void Write(string value) => Writer.Write(value);
    /// <summary>Length-prefixed; null throws.</summary>
    public void Write(byte[] value) { Writer.Write(value.Length); Writer.Write(value); }
    public void Write(ZDOID id) { Writer.Write(id.UserID); Writer.Write(id.ID); }
    public int ReadInt() => Reader.ReadInt32();
    public uint ReadUInt() => Reader.ReadUInt32();
    public long ReadLong() => Reader.ReadInt64();
    public bool ReadBool() => Reader.ReadBoolean();
    public string ReadString() => Reader.ReadString();
    public ZDOID ReadZDOID() => new(Reader.ReadInt64(), Reader.ReadUInt32());
    public byte[] ReadByteArray()
    {
        int n = Reader.ReadInt32();
        if (n < 0 || n > _stream.Length - _stream.Position) throw new EndOfStreamException("Byte array length " + n + " runs past the end");
        return Reader.ReadBytes(n);
    }
    public byte[] GetArray() => _stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
}

public class DungeonGenerator : MonoBehaviour { }
public class ZoneSystem : MonoBehaviour { }
