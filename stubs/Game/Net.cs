// Stand-in for the game's networking: ZDOID, ZDO (networked key/value data), ZDOMan (session id),
// ZNetView (an object's data and RPCs), ZNet/ZNetPeer/ZRpc (server or client joined to an
// in-process server) and ZNetScene (prefab tables and instances). One process holds one world:
// an RPC runs the handler registered on the object, as the owner's peer, with the sender's id.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public ZDOID m_uid;
    public bool Persistent = true;
    public uint DataRevision;
    private readonly int prefab;
    private long owner;

    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; this.prefab = prefab; this.owner = owner; }
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    private T Get<T>(string name, T fallback) => values.TryGetValue(name, out object value) && value is T typed ? typed : fallback;
    private void Put(string name, object value) { values[name] = value; DataRevision++; }
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
    public void Set(string name, int value) => Put(name, value);
    public void Set(string name, long value) => Put(name, value);
    public void Set(string name, bool value) => Put(name, value);
    public void Set(string name, string value) => Put(name, value);
    public void Set(string name, ZDOID value) => Put(name, value);
}

public class ZDOMan
{
    private static long sessionID = 1L;
    private static uint nextID = 1u;
    public static long GetSessionID() => sessionID;

    /// <summary>Stand-in only: the host switches the local peer (e.g. a second player's client).</summary>
    public static void SetSessionID(long uid) => sessionID = uid;

    internal static ZDO Create(int prefab) => new ZDO(new ZDOID(sessionID, nextID++), prefab, sessionID);

    /// <summary>Runs an action as another peer, as the owner's side of an RPC does.</summary>
    internal static void RunAs(long uid, Action action)
    {
        long previous = sessionID;
        sessionID = uid;
        try { action(); }
        finally { sessionID = previous; }
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Placement ghosts and prefab templates get no network data.</summary>
    public static bool m_forceDisableInit;
    private readonly Dictionary<string, Action<long, object[]>> rpcs = new Dictionary<string, Action<long, object[]>>();
    private ZDO zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        string name = gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal) ? gameObject.name.Substring(0, gameObject.name.Length - 7) : gameObject.name;
        zdo = ZDOMan.Create(name.GetStableHashCode());
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(zdo);

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.IsOwner();

    public void Register(string name, Action<long> handler) => rpcs[name] = (sender, args) => handler(sender);
    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0], (U)args[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0], (U)args[1], (V)args[2]);
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0], (U)args[1], (V)args[2], (W)args[3]);
    public void Register<T, U, V, W, X>(string name, Action<long, T, U, V, W, X> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0], (U)args[1], (V)args[2], (W)args[3], (X)args[4]);

    /// <summary>Delivered to this object's handler on the owner's side, with the sender's peer id.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // Unlike the game's ZNetView, which routes the call over the network to the owning peer,
        // this stub sends nothing: it calls the handler at once, inside the caller, with the
        // session id switched to the owner's for the duration of the call.
        if (zdo == null || !rpcs.TryGetValue(method, out Action<long, object[]> handler)) return;
        long sender = ZDOMan.GetSessionID();
        ZDOMan.RunAs(zdo.GetOwner(), () => handler(sender, parameters));
    }

    /// <summary>Delivered to one peer's side, e.g. a response to the requester.</summary>
    public void InvokeRPC(long targetPeer, string method, params object[] parameters)
    {
        // The game routes this call over the network to the target peer; here the handler on this
        // same object runs at once, with the session id switched to targetPeer.
        if (zdo == null || !rpcs.TryGetValue(method, out Action<long, object[]> handler)) return;
        long sender = ZDOMan.GetSessionID();
        ZDOMan.RunAs(targetPeer, () => handler(sender, parameters));
    }
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> handlers = new Dictionary<string, Action<ZRpc, object[]>>();
    /// <summary>The other end of the in-process connection.</summary>
    public ZRpc m_remote;

    public static void Pair(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }
    public void Register(string name, Action<ZRpc> handler) => handlers[name] = (rpc, args) => handler(rpc);
    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = (rpc, args) => handler(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters)
    {
        // The game's ZRpc serializes the call and sends it over a connection; this stub calls the
        // paired object's handler directly and at once.
        if (m_remote != null && m_remote.handlers.TryGetValue(method, out Action<ZRpc, object[]> handler))
            handler(m_remote, parameters);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZNetPeer(ZRpc rpc, long uid) { m_rpc = rpc; m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private bool server = true;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => server;
    public ZNetPeer GetPeer(long uid) => peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => server ? null : peers.Count > 0 ? peers[0] : null;
    public List<ZNetPeer> GetPeers() => peers;

    /// <summary>
    /// Stand-in only: joins this ZNet as a client to an in-process server ZNet through a pair of
    /// ZRpc objects, the way a connection handshake would.
    /// </summary>
    public void ConnectTo(ZNet host, long clientUid, long serverUid)
    {
        server = false;
        ZRpc mine = new ZRpc(), theirs = new ZRpc();
        ZRpc.Pair(mine, theirs);
        ZNetPeer toServer = new ZNetPeer(mine, serverUid), toClient = new ZNetPeer(theirs, clientUid);
        peers.Add(toServer);
        host.peers.Add(toClient);
        host.OnNewConnection(toClient);
        OnNewConnection(toServer);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer) => peer.m_rpc.Register("Disconnect", rpc => peers.Remove(peer));
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();

    /// <summary>The host fills m_prefabs before adding the component, as the scene asset does.</summary>
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() => Shutdown();

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo.m_uid] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) instances.Remove(zdo.m_uid); }

    public void Shutdown()
    {
        instances.Clear();
        if (instance == this) instance = null;
    }
}
