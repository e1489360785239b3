// Plain stand-in of the game (Valheim) for this project: networking in one process. ZNet is server
// and client at once; ZRoutedRpc and ZNetView deliver to the handlers registered in this process;
// ZDO keeps typed values; ZPackage round-trips what it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's networking inside one process, turning every value, RPC and prefab name into
/// a key through GetStableHashCode so that ZDO fields, RpcHandlers and ZNetScene lookups share one
/// hashing rule; ZNet reports a fixed local uid that ZDO ownership and RPC senders default to, and
/// ZNetView and ZRoutedRpc run the matching handler at once instead of sending anything.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint nextId;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public ZDOID m_uid = new ZDOID(1, ++nextId);
    private long owner = ZNet.LocalUid;
    public Vector3 m_position;
    public bool Persistent = true;
    public ZDOID GetZDOID() => m_uid;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.LocalUid;
    public bool HasOwner() => owner != 0;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out var v) && v is T t ? t : fallback;
    public void Set(string name, float value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(string name, int value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => values[hash] = value;
    public void Set(string name, long value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(string name, bool value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(string name, Vector3 value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void Set(string name, byte[] value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, byte[] value) => values[hash] = value;
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
}

public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(ulong v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(double v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    public void Write(char v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ulong ReadULong() => reader.ReadUInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public char ReadChar() => reader.ReadChar();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
    public void Clear() { stream = new MemoryStream(); writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
}

/// <summary>
/// Invoke has an empty body here, so nothing reaches the peer; the game's ZRpc sends the call over
/// the peer's connection.
/// </summary>
public class ZRpc { public ZNetPeer m_peer; public void Invoke(string method, params object[] parameters) { } }

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public ZRpc m_rpc = new ZRpc();
    public ZNetPeer(long uid, string name) { m_uid = uid; m_playerName = name; m_rpc.m_peer = this; }
    public bool IsReady() => true;
}

public class ZNet : MonoBehaviour
{
    public const long LocalUid = 1;
    public static ZNet instance;
    public static bool IsServerInstance = true;
    public static bool IsDedicatedInstance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public void Awake() { instance = this; }
    public bool IsServer() => IsServerInstance;
    public bool IsDedicated() => IsDedicatedInstance;
    public static bool IsSinglePlayer => instance != null && instance.m_peers.Count == 0;
    public long GetUID() => LocalUid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers;
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsConnected(long uid) => uid == LocalUid || GetPeer(uid) != null;
    public float GetWrappedDayTimeSeconds() => Time.time % 1800f;
    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
    /// <summary>
    /// Gives a fixed name in this stub, where the game gives the name of the loaded world.
    /// </summary>
    public static string GetWorldName() => "StandInWorld";
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly RpcHandlers handlers = new RpcHandlers();
    public ZRoutedRpc(bool server) { instance = this; }
    public void Register(string name, Action<long> f) => handlers.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => handlers.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => handlers.Add(name, f);
    public void Unregister(string name) => handlers.Remove(name);
    /// <summary>Delivers to this process's handler, whoever the target is: one process plays every part.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => handlers.Deliver(methodName, parameters);
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.instance != null ? ZNet.instance.GetServerPeer()?.m_uid ?? ZNet.LocalUid : ZNet.LocalUid, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, methodName, parameters);
}

/// <summary>RPC handlers by name; a call runs the handler in this process with this peer as sender and fresh copies of packages and hits (as the wire would give).</summary>
public sealed class RpcHandlers
{
    private readonly Dictionary<int, Delegate> handlers = new Dictionary<int, Delegate>();
    public void Add(string name, Delegate handler) => handlers[name.GetStableHashCode()] = handler;
    public void Remove(string name) => handlers.Remove(name.GetStableHashCode());
    public void Deliver(string name, object[] parameters, long sender = ZNet.LocalUid)
    {
        if (handlers.TryGetValue(name.GetStableHashCode(), out var handler))
            handler.DynamicInvoke(new object[] { sender }.Concat(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p is HitData hit ? hit.Clone() : p)).ToArray());
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    private ZDO m_zdo;
    private readonly RpcHandlers handlers = new RpcHandlers();
    public bool m_persistent = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_zdo = new ZDO { m_position = transform.position }; }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.LocalUid);
    public void Destroy() { m_zdo = null; UnityEngine.Object.Destroy(gameObject); }
    public void Register(string name, Action<long> f) => handlers.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => handlers.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => handlers.Add(name, f);
    public void Unregister(string name) => handlers.Remove(name);
    /// <summary>What this process sent through this object, in order (the wire, as another peer would receive it).</summary>
    public readonly List<(string method, object[] parameters)> Sent = new List<(string, object[])>();
    /// <summary>Runs the handler here: this process owns every object and hears every broadcast.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        Sent.Add((method, parameters));
        handlers.Deliver(method, parameters);
    }
    /// <summary>What arrives here when another peer calls InvokeRPC on this object.</summary>
    public void ReceiveFrom(long sender, string method, params object[] parameters) => handlers.Deliver(method, parameters, sender);
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? ZNet.LocalUid, method, parameters);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs)) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    /// <summary>
    /// Gives a fixed true in this stub, where the game checks whether the zones around the point
    /// are loaded; InActiveArea below is likewise fixed to true.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    public static bool InActiveArea(Vector2i zone, Vector3 refPoint) => true;
}
