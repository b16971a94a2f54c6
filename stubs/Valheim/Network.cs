// Stand-in for Valheim's networking (game server and peers, not served here): only the members src/ uses.
// Every session (the server and each joined client) lives in this process and shares one world of objects
// and ZDOs; an RPC is delivered at once by switching the statics to the receiving session while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// A ZNet made by Join takes its creator as server. Each new ZNet, like Use, first stores the
/// current local player on the session it replaces and then makes itself current. Code has to call
/// Use on a session before acting as that session, or it reads another session's player, ZDO owner
/// id and routed RPC table.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = default;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool IsNone() => this == None;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode(), s_inUse = "InUse".GetStableHashCode(),
        s_items = "items".GetStableHashCode(), s_rightItem = "RightItem".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    internal int prefab;
    internal long owner;
    Vector3 position;
    readonly Dictionary<int, object> values = new();
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 p) => position = p;
    void Put(int key, object value) => values[key] = value;
    T Get<T>(int key, T fallback) => values.TryGetValue(key, out object v) && v is T t ? t : fallback;
    public void Set(string key, int v) => Put(key.GetStableHashCode(), v);
    public void Set(string key, long v) => Put(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Put(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Put(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Put(key.GetStableHashCode(), v);
    public void Set(string key, byte[] v) => Put(key.GetStableHashCode(), v);
    public void Set(int key, int v) => Put(key, v);
    public void Set(int key, long v) => Put(key, v);
    public void Set(int key, float v) => Put(key, v);
    public void Set(int key, bool v) => Put(key, v);
    public void Set(int key, string v) => Put(key, v);
    public void Set(int key, byte[] v) => Put(key, v);
    public int GetInt(string key, int d = 0) => GetInt(key.GetStableHashCode(), d);
    public int GetInt(int key, int d = 0) => Get(key, d);
    public long GetLong(string key, long d = 0) => GetLong(key.GetStableHashCode(), d);
    public long GetLong(int key, long d = 0) => Get(key, d);
    public float GetFloat(string key, float d = 0) => GetFloat(key.GetStableHashCode(), d);
    public float GetFloat(int key, float d = 0) => Get(key, d);
    public bool GetBool(string key, bool d = false) => GetBool(key.GetStableHashCode(), d);
    public bool GetBool(int key, bool d = false) => Get(key, d);
    public string GetString(string key, string d = "") => GetString(key.GetStableHashCode(), d);
    public string GetString(int key, string d = "") => Get(key, d);
    public byte[] GetByteArray(string key) => GetByteArray(key.GetStableHashCode());
    public byte[] GetByteArray(int key) => Get<byte[]>(key, null);
}

public class ZDOMan
{
    public static ZDOMan instance;
    internal static long s_session;
    readonly Dictionary<ZDOID, ZDO> zdos = new();
    uint next;
    public static long GetSessionID() => s_session;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : zdos.GetValueOrDefault(id);
    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_session, ++next), prefab = prefab, owner = s_session };
        zdo.SetPosition(position);
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }
    internal void DestroyZDO(ZDO zdo) => zdos.Remove(zdo.m_uid);
    /// <summary>Every session already sees the one shared ZDO, so there is nothing to send.</summary>
    public void ForceSendZDO(ZDOID id) { }
}

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }
    public byte[] GetArray() => stream.ToArray();
    public int Size() => (int)stream.Length;
    public void SetPos(int pos) => stream.Position = pos;
    void End() => stream.Position = stream.Length;
    public void Write(int v) { End(); writer.Write(v); }
    public void Write(long v) { End(); writer.Write(v); }
    public void Write(bool v) { End(); writer.Write(v); }
    public void Write(float v) { End(); writer.Write(v); }
    public void Write(string v) { End(); writer.Write(v ?? ""); }
    public void Write(byte[] v) { End(); writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { End(); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZDOID v) { End(); writer.Write(v.UserID); writer.Write(v.ID); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
    /// <summary>What crosses the wire is a copy, as if it had been serialized.</summary>
    internal static object[] Wire(object[] args) => args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly List<ZNet> s_sessions = new();
    static long s_lastSession = 1000;
    static ZNet s_joining;

    ZNet m_server;
    long m_sessionID;
    ZRoutedRpc m_routedRpc;
    Player m_player;
    /// <summary>Session ids the server treats as admins.</summary>
    public readonly List<long> m_adminList = new();

    void Awake()
    {
        if (instance) instance.m_player = Player.m_localPlayer;
        m_server = s_joining;
        m_sessionID = ++s_lastSession;
        ZDOMan.instance ??= new ZDOMan();
        s_sessions.Add(this);
        instance = this;
        ZDOMan.s_session = m_sessionID;
        ZRoutedRpc.instance = m_routedRpc = new ZRoutedRpc();
        Player.m_localPlayer = null;
    }
    void OnDestroy() { s_sessions.Remove(this); if (instance == this) instance = null; }
    void Update() { }

    /// <summary>Host side: opens a client session joined to this server; the joined session becomes current.</summary>
    public ZNet Join()
    {
        s_joining = this;
        try { return new GameObject("_ZNet client", typeof(ZNet)).GetComponent<ZNet>(); }
        finally { s_joining = null; }
    }

    /// <summary>Host side: makes this session the current one, with its own local player.</summary>
    public void Use()
    {
        if (instance) instance.m_player = Player.m_localPlayer;
        instance = this;
        ZDOMan.s_session = m_sessionID;
        ZRoutedRpc.instance = m_routedRpc;
        Player.m_localPlayer = m_player;
    }

    internal static void Deliver(long target, Action<ZNet> run)
    {
        ZNet from = instance;
        foreach (ZNet session in s_sessions.ToArray())
        {
            if (target != 0 && session.m_sessionID != target) continue;
            session.Use();
            try { run(session); }
            finally { from.Use(); }
        }
    }

    public bool IsServer() => m_server == null;
    public long GetUID() => m_sessionID;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
    public ZNetPeer GetServerPeer() => m_server ? new ZNetPeer { m_uid = m_server.m_sessionID } : null;
    public ZNetPeer GetPeer(long uid)
    {
        ZNet client = IsServer() ? s_sessions.FirstOrDefault(s => s.m_server == this && s.m_sessionID == uid) : null;
        if (!client) return null;
        Player player = client == instance ? Player.m_localPlayer : client.m_player;
        ZNetView view = player ? player.GetComponent<ZNetView>() : null;
        return new ZNetPeer { m_uid = uid, m_characterID = view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None };
    }
    public bool IsAdmin(long uid) => m_adminList.Contains(uid);
    internal bool OnAdminList => (m_server ? m_server : this).IsAdmin(m_sessionID);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly Dictionary<string, Action<long, object[]>> handlers = new();
    public void Register(string name, Action<long> f) => handlers[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => handlers[name] = (s, a) => f(s, (T1)a[0], (T2)a[1]);
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => handlers[name] = (s, a) => f(s, (T1)a[0], (T2)a[1], (T3)a[2]);
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        long sender = ZDOMan.GetSessionID();
        ZNet.Deliver(target, _ => { if (instance.handlers.TryGetValue(name, out var f)) f(sender, ZPackage.Wire(args)); });
    }
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(ZNet.instance ? ZNet.instance.GetServerPeer()?.m_uid ?? ZDOMan.GetSessionID() : 0, name, args);
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public const long Everybody = 0;
    public bool m_persistent;
    ZDO m_zdo;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new();

    void Awake()
    {
        // When init is disabled or no ZDOMan exists, this stub keeps the component alive with no
        // ZDO, so IsValid returns false. Valheim instead destroys the ZNetView component at this
        // point.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    /// <summary>The owner keeps the ZDO where the object is, as the game's transform sync does.</summary>
    void LateUpdate() { if (IsValid() && IsOwner()) m_zdo.SetPosition(transform.position); }
    void OnDestroy() => ResetZDO();
    internal void ResetZDO()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.m_instances.Remove(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public bool HasOwner() => m_zdo != null && m_zdo.GetOwner() != 0;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = (s, a) => f(s, (T1)a[0], (T2)a[1]);
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name] = (s, a) => f(s, (T1)a[0], (T2)a[1], (T3)a[2]);

    /// <summary>Runs on the owner's session.</summary>
    public void InvokeRPC(string name, params object[] args) => InvokeRPC(m_zdo == null ? ZDOMan.GetSessionID() : m_zdo.GetOwner(), name, args);
    public void InvokeRPC(long target, string name, params object[] args)
    {
        long sender = ZDOMan.GetSessionID();
        ZNet.Deliver(target, _ => { if (this && m_functions.TryGetValue(name, out var f)) f(sender, ZPackage.Wire(args)); });
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
    /// <summary>Zones are 64 m squares; a point is active within two zones of the reference point.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 reference) =>
        Math.Abs(Zone(point.x) - Zone(reference.x)) <= 2 && Math.Abs(Zone(point.z) - Zone(reference.z)) <= 2;
    static int Zone(float v) => Mathf.FloorToInt((v + 32f) / 64f);
}
