// Stand-in for the survival game's own assembly (global namespace). The real game assembly cannot be
// had here; these are plain classes written from what the plug-in calls, doing the plain work behind
// each call (packages really serialize, ZDOs keep values, inventories count and stack, ...). No
// renderer, physics, audio or networking: everything runs in one process, driven by the host.
//
// Host-only members (not in the real game, or not public there):
//   ZNet          Listen(port) / Connect(address, port, name, playerID) join a host and its clients in
//                 separate processes over TCP, Poll() handles what arrived (call it every frame),
//                 SendRPC(target, name, data), RpcReceived (the RPCs that came in);
//                 SetWorld(name, uid), AddPeer/RemovePeer(peer),
//                 SetNetTime(double) moves world time (nothing else does), LastWorldSave (what Save
//                 wrote), LoadWorld(byte[]) reads such a save back (time + ZDOs).
//   ZDOMan        new ZDOMan(sessionID) (ZNet.Awake makes one when none exists; ZNet.OnDestroy drops it),
//                 GetAllZDOs(), SaveZDOs(ZPackage)/LoadZDOs(ZPackage), DestroyZDO(zdo).
//   ZDO           Save(ZPackage)/Load(ZPackage) (used by ZDOMan.SaveZDOs/LoadZDOs).
//   ZNetView      s_forceDisableInit (Awake makes no ZDO while set), EnsureZDO().
//   ZNetScene     Destroy(GameObject) also drops the object's ZDO (the game does this too);
//                 CreateObjects() makes the objects of loaded ZDOs whose prefab it knows.
//   WorldGenerator Initialize(int seed) / Deinitialize().
//   EnvMan        GetDayFraction() (0 = midnight, 0.5 = noon; night before 0.25 and after 0.75).
//   ZoneSystem    m_groundHeight decides GetGroundHeight; SetGlobalKey (on a client it goes to the host,
//                 which sets it and sends its keys to every client, as in the game).
//   RandEventSystem StartRandomEvent(name) / ResetRandomEvent().
//   Localization  Initialize(language), SetLanguage(language), AddWord(key, text) (English table).
//                 Unknown $tokens come out as [token]; "$KEY_Use" gives "E".
//   Player        SetLocalPlayer(), SetPlayerID(id, name), m_controlledShip, TakeMessages() drains what
//                 Message() showed, GetSkills().
//   Character     Damage(HitData) (sets m_lastHit, kills at 0 health), m_dead/m_health/m_boss/m_tamed/
//                 m_inInterior fields, SetTamed(bool).
//   HitData       SetAttacker(Character).
//   Skills        SetSkillLevel(skill, level) (rule: each RaiseSkill(amount) adds amount * IncreaseStep to
//                 an accumulator; the level goes up by 1 each time the accumulator passes 1 + level/2,
//                 capped at 100).
//   SEMan         Update(dt) ages effects and drops expired ones.
//   ZInput        Press(key) marks a key down for this frame, Release(key) (no held state is kept), EndFrame().
//   ZNetPeer      constructors (uid, name[, characterID]).
//   GetStableHashCode is FNV-1a: stable, but its values are not the game's.
// Prefabs: a GameObject with a ZNetView makes a ZDO in Awake when it is active and a ZDOMan exists, as
// in the game. Keep host prefabs inactive (or under an inactive parent), create them before ZNet, or
// set ZNetView.s_forceDisableInit while building them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: stable across runs and processes.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int i = name.IndexOf('(');
        if (i >= 0) name = name.Substring(0, i);
        return name.Trim();
    }
}

// ------------------------------------------------------------------ network data

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

// Values are written and read in order, little-endian, strings as UTF-8 with a length prefix.
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true); m_reader = new BinaryReader(m_stream, Encoding.UTF8, true); }
    public ZPackage(byte[] data) : this() { if (data != null) { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; } }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { array ??= Array.Empty<byte>(); m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("byte array length " + n);
        return m_reader.ReadBytes(n);
    }
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

// A networked object's data, kept by key hash. String keys are hashed with GetStableHashCode.
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    // Nothing sets ints, floats or vectors; Save/Load still carry them so world saves keep their format.
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();

    public ZDO() { }
    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool Persistent { get; set; }
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public int GetPrefab() => m_prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;

    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value == null ? null : (byte[])value.Clone();

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) && v != null ? (byte[])v.Clone() : defaultValue;

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_owner); pkg.Write(Persistent); pkg.Write(m_position);
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count); foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vecs.Count); foreach (var kv in m_vecs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); m_owner = pkg.ReadLong(); Persistent = pkg.ReadBool(); m_position = pkg.ReadVector3();
        int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_byteArrays[k] = pkg.ReadByteArray(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_vecs[k] = pkg.ReadVector3(); }
    }
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_overrideHoverName = "override_hover_name".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long s_sessionID;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_objects = new List<ZDO>();   // creation order; the iterative scan walks it

    // Work done per call of GetAllZDOsWithPrefabIterative before it hands back false.
    public static int s_scanChunk = 64;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    internal static void Release(ZDOMan man)
    {
        if (instance == man) { instance = null; s_sessionID = 0L; }
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[id] = zdo;
        m_objects.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : (m_objectsByID.TryGetValue(id, out var z) ? z : null);

    // Adds the ZDOs of this prefab to zdos, s_scanChunk objects per call from index on. Returns false
    // while objects remain to be looked at, true once the scan has reached the end.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index < 0) index = 0;
        int end = Math.Min(m_objects.Count, index + Math.Max(1, s_scanChunk));
        for (; index < end; index++)
            if (m_objects[index].GetPrefab() == hash) zdos.Add(m_objects[index]);
        return index >= m_objects.Count;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_objects.Remove(zdo);
    }

    public IReadOnlyList<ZDO> GetAllZDOs() => m_objects;

    public void SaveZDOs(ZPackage pkg)
    {
        var kept = m_objects.FindAll(z => z.Persistent);
        pkg.Write(kept.Count);
        foreach (var z in kept) z.Save(pkg);
    }

    // Replaces every ZDO held with the ones in the package.
    public void LoadZDOs(ZPackage pkg)
    {
        m_objects.Clear(); m_objectsByID.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var z = new ZDO();
            z.Load(pkg);
            m_objectsByID[z.m_uid] = z;
            m_objects.Add(z);
            if (z.m_uid.UserID == m_sessionID && z.m_uid.ID >= m_nextUid) m_nextUid = z.m_uid.ID + 1;
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public ZNetPeer(long uid, string playerName) { m_uid = uid; m_playerName = playerName ?? ""; }
    public ZNetPeer(long uid, string playerName, ZDOID characterID) : this(uid, playerName) { m_characterID = characterID; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private bool m_isServer = true;
    private ZNetPeer m_serverPeer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;
    private long m_worldUID = 1;
    private string m_worldName = "World";
    private ZDOMan m_zdoMan;

    public byte[] LastWorldSave { get; private set; }

    private void Awake()
    {
        instance = this;
        m_zdoMan = ZDOMan.instance ?? new ZDOMan(NewSessionID());
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZDOMan.Release(m_zdoMan);
        m_listener?.Stop();
        foreach (var l in m_links) l.Tcp.Close();
    }

    private static long NewSessionID() => BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;

    public bool IsServer() => m_isServer;
    public long GetUID() => ZDOMan.GetSessionID();
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;

    public void SetWorld(string name, long uid) { m_worldName = name ?? ""; m_worldUID = uid; }
    public void AddPeer(ZNetPeer peer) { if (peer != null && !m_peers.Contains(peer)) m_peers.Add(peer); }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
    public void SetNetTime(double time) => m_netTime = time;

    // Writes the world (time and every ZDO) into LastWorldSave. Only the server saves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (!m_isServer || ZDOMan.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_netTime);
        ZDOMan.instance.SaveZDOs(pkg);
        LastWorldSave = pkg.GetArray();
    }

    // ---- A host and its clients in separate processes, over TCP. Frames are a length, a kind
    // (1 hello, 2 welcome, 3 time, 4 RPC, 5 global keys) and a package; they are handled in Poll, on
    // the main thread.
    public static Action<string, long, ZPackage> RpcReceived;   // RPC name, sender, package
    private sealed class Link { public TcpClient Tcp; public ZNetPeer Peer; }
    private TcpListener m_listener;
    private readonly List<Link> m_links = new List<Link>();
    private readonly ConcurrentQueue<(Link link, byte kind, ZPackage pkg)> m_inbox = new ConcurrentQueue<(Link, byte, ZPackage)>();

    public void Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Any, port);
        m_listener.Start();
        new Thread(() =>
        {
            try { while (true) Accept(m_listener.AcceptTcpClient()); }
            catch (Exception) { }   // stopped
        }) { IsBackground = true }.Start();
    }

    public int GetListenPort() => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    // Joins the host's world: the welcome brings its uid, world, seed and time.
    public bool Connect(string address, int port, string playerName, long playerID, int timeoutMs = 10000)
    {
        m_isServer = false;
        var link = Accept(new TcpClient(address, port));
        var hello = new ZPackage();
        hello.Write(GetUID()); hello.Write(playerName ?? ""); hello.Write(playerID);
        Send(link, 1, hello);
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (m_serverPeer == null && DateTime.UtcNow < until) { Poll(); Thread.Sleep(5); }
        return m_serverPeer != null;
    }

    private Link Accept(TcpClient tcp)
    {
        var link = new Link { Tcp = tcp };
        lock (m_links) m_links.Add(link);
        new Thread(() =>
        {
            var r = new BinaryReader(tcp.GetStream());
            try { while (true) { int n = r.ReadInt32(); byte kind = r.ReadByte(); m_inbox.Enqueue((link, kind, new ZPackage(r.ReadBytes(n)))); } }
            catch (Exception) { m_inbox.Enqueue((link, 0, null)); }
        }) { IsBackground = true }.Start();
        return link;
    }

    private static void Send(Link link, byte kind, ZPackage pkg)
    {
        var data = pkg.GetArray();
        var frame = new byte[data.Length + 5];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        frame[4] = kind;
        data.CopyTo(frame, 5);
        try { lock (link) link.Tcp.GetStream().Write(frame, 0, frame.Length); }
        catch (Exception) { }   // the reader sees the link go
    }

    // Global keys: the host sends all of its keys to a client that joins and to every client after a
    // change; a client sends a key it sets to the host.
    internal void SendGlobalKeys(List<string> keys)
    {
        var pkg = new ZPackage();
        pkg.Write(keys.Count);
        foreach (var k in keys) pkg.Write(k);
        lock (m_links) foreach (var l in m_links) if (l.Peer != null) Send(l, 5, pkg);
    }

    // Sends an RPC to a peer in another process; false when no link leads to it.
    public bool SendRPC(long target, string name, byte[] data)
    {
        Link link;
        lock (m_links) link = m_links.Find(l => l.Peer != null && l.Peer.m_uid == target);
        if (link == null) return false;
        var pkg = new ZPackage();
        pkg.Write(name); pkg.Write(data);
        Send(link, 4, pkg);
        return true;
    }

    // What a frame of the game's ZNet does: handles what arrived, and the host tells the time.
    public void Poll()
    {
        while (m_inbox.TryDequeue(out var m))
        {
            var (link, kind, pkg) = m;
            if (kind == 0) Drop(link);
            else if (kind == 1 && m_isServer)
            {
                var zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
                long uid = pkg.ReadLong();
                string name = pkg.ReadString();
                zdo.Set(ZDOVars.s_playerID, pkg.ReadLong());
                link.Peer = new ZNetPeer(uid, name, zdo.m_uid);
                AddPeer(link.Peer);
                var w = new ZPackage();
                w.Write(GetUID()); w.Write(m_worldUID); w.Write(m_worldName);
                w.Write(WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0); w.Write(m_netTime);
                Send(link, 2, w);
                if (ZoneSystem.instance != null) SendGlobalKeys(ZoneSystem.instance.GetGlobalKeys());
            }
            else if (kind == 2)
            {
                link.Peer = new ZNetPeer(pkg.ReadLong(), "Server");
                m_worldUID = pkg.ReadLong(); m_worldName = pkg.ReadString();
                WorldGenerator.Initialize(pkg.ReadInt());
                m_netTime = pkg.ReadDouble();
                m_serverPeer = link.Peer;
            }
            else if (kind == 3) m_netTime = pkg.ReadDouble();
            else if (kind == 4 && link.Peer != null) RpcReceived?.Invoke(pkg.ReadString(), link.Peer.m_uid, new ZPackage(pkg.ReadByteArray()));
            else if (kind == 5 && ZoneSystem.instance != null)
                for (int n = pkg.ReadInt(), i = 0; i < n; i++) ZoneSystem.instance.TakeGlobalKey(pkg.ReadString());
        }
        if (!m_isServer) return;
        var t = new ZPackage();
        t.Write(m_netTime);
        lock (m_links) foreach (var l in m_links) if (l.Peer != null) Send(l, 3, t);
    }

    private void Drop(Link link)
    {
        lock (m_links) m_links.Remove(link);
        link.Tcp.Close();
        if (link.Peer == null) return;
        RemovePeer(link.Peer);
        if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(link.Peer.m_characterID));
        if (m_serverPeer == link.Peer) m_serverPeer = null;
    }

    public void LoadWorld(byte[] save)
    {
        var pkg = new ZPackage(save);
        if (pkg.ReadInt() != 1) throw new InvalidDataException("unknown world save format");
        m_netTime = pkg.ReadDouble();
        (ZDOMan.instance ?? (m_zdoMan = new ZDOMan(NewSessionID()))).LoadZDOs(pkg);
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool s_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;   // a clone must not share the original's ZDO
        if (s_forceDisableInit || !gameObject.activeInHierarchy) return;
        EnsureZDO();
    }

    public ZDO EnsureZDO()
    {
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
        }
        return m_zdo;
    }

    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    internal void SetZDO(ZDO zdo) => m_zdo = zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    internal static event Action<ZNetScene> Awoken;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; Awoken?.Invoke(this); }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        foreach (var p in m_prefabs) if (p != null && p.name == name) return p;
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (var p in m_prefabs) if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }

    // Makes the object of every loaded ZDO whose prefab it knows and that has none yet, as the game
    // does around the player after a world is loaded.
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        var have = new HashSet<ZDO>();
        foreach (var v in FindObjectsOfType<ZNetView>()) if (v.GetZDO() != null) have.Add(v.GetZDO());
        foreach (var zdo in new List<ZDO>(ZDOMan.instance.GetAllZDOs()))
        {
            var prefab = have.Contains(zdo) ? null : GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_forceDisableInit = true;
            try
            {
                var go = Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
                go.name = prefab.name;
                go.SetActive(true);
                var nview = go.GetComponent<ZNetView>();
                if (nview != null) nview.SetZDO(zdo);
            }
            finally { ZNetView.s_forceDisableInit = false; }
        }
    }

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(nview.GetZDO());
            nview.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

// ------------------------------------------------------------------ world

public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }
    private readonly int m_seed;
    private WorldGenerator(int seed) { m_seed = seed; }
    public static void Initialize(int seed) => instance = new WorldGenerator(seed);
    public static void Deinitialize() => instance = null;
    public int GetSeed() => m_seed;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1200L;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    // 0 at midnight, 0.5 at noon, from ZNet's world time.
    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        long len = Math.Max(1L, m_dayLengthSec);
        double f = (t % len) / len;
        if (f < 0) f += 1.0;
        return (float)f;
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;
    public float m_groundHeight = 35f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public bool GetGlobalKey(string name) => name != null && m_globalKeys.Contains(name);
    // The keys belong to the host: a client's key goes to the host, which sets it and passes its keys on.
    public void SetGlobalKey(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        if (ZNet.instance != null && !ZNet.instance.IsServer()) ZNet.instance.SendGlobalKeys(new List<string> { name });
        else if (m_globalKeys.Add(name)) ZNet.instance?.SendGlobalKeys(GetGlobalKeys());
    }
    // A key that came over the network: the host sets it, a client keeps the host's.
    internal void TakeGlobalKey(string name)
    {
        if (ZNet.instance.IsServer()) SetGlobalKey(name);
        else m_globalKeys.Add(name);
    }
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
}

public class RandomEvent
{
    public string m_name = "";
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; private set; }
    private RandomEvent m_activeEvent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
    public RandomEvent StartRandomEvent(string name) => m_activeEvent = new RandomEvent { m_name = name ?? "" };
    public void ResetRandomEvent() => m_activeEvent = null;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
}

// ------------------------------------------------------------------ text and input

public class Localization
{
    public static Localization instance { get; private set; }
    // language -> token (without '$') -> text; filled by Jotunn's LocalizationManager and AddWord.
    internal static readonly Dictionary<string, Dictionary<string, string>> s_words =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)", RegexOptions.Compiled);
    private string m_language = "English";

    public static void Initialize(string language = "English") { instance = new Localization(); instance.SetLanguage(language); }

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = string.IsNullOrEmpty(language) ? "English" : language;
    public void AddWord(string key, string text) => AddWords("English", new Dictionary<string, string> { { key.TrimStart('$'), text } });

    internal static void AddWords(string language, Dictionary<string, string> words)
    {
        if (!s_words.TryGetValue(language, out var table)) s_words[language] = table = new Dictionary<string, string>();
        foreach (var kv in words) table[kv.Key.TrimStart('$')] = kv.Value;
    }

    public bool TryTranslate(string word, out string translated)
    {
        word = (word ?? "").TrimStart('$');
        if (s_words.TryGetValue(m_language, out var t) && t.TryGetValue(word, out translated)) return true;
        if (s_words.TryGetValue("English", out t) && t.TryGetValue(word, out translated)) return true;
        if (word == "KEY_Use") { translated = "E"; return true; }
        translated = null;
        return false;
    }

    public string Translate(string word) => TryTranslate(word, out var s) ? s : "[" + (word ?? "").TrimStart('$') + "]";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => Translate(m.Groups[1].Value));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    public static Vector2 pointerPosition { get; }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key);

    public static void Press(KeyCode key) => s_down.Add(key);
    public static void Release(KeyCode key) { }
    public static void EndFrame() => s_down.Clear();
}

public interface Hoverable { }

public interface Interactable { }

// ------------------------------------------------------------------ items

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Each instance gets its own ItemData (an Instantiate copy would otherwise share the original's).
    private void Awake()
    {
        m_itemData = m_itemData == null ? new ItemData() : m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // The copy shares m_shared (as items of one prefab do) but not the custom data.
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        public Sprite GetIcon()
        {
            var icons = m_shared?.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Math.Max(0, Math.Min(m_variant, icons.Length - 1))];
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

// Items by slot; a stack holds up to m_shared.m_maxStackSize. Free slots = width * height - items.
public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => Math.Max(0, m_width * m_height - m_inventory.Count);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    // How many of this item fit: room left in matching stacks plus empty slots.
    private long Room(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        long room = (long)GetEmptySlots() * max;
        if (max > 1)
            foreach (var it in m_inventory)
                if (it != item && SameStack(it, item)) room += Math.Max(0, max - it.m_stack);
        return room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return false;
        return CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return Room(item) >= stack;
    }

    // Tops up matching stacks, then fills empty slots. Adds nothing and returns false if it does not fit.
    // The item object itself goes into the first new slot it needs.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        Place(item);
        Changed();
        return true;
    }

    private ItemDrop.ItemData Place(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        int left = item.m_stack;
        ItemDrop.ItemData last = null;
        if (max > 1)
            foreach (var it in m_inventory)
            {
                if (left <= 0) break;
                if (!SameStack(it, item) || it.m_stack >= max) continue;
                int put = Math.Min(left, max - it.m_stack);
                it.m_stack += put; left -= put; last = it;
            }
        bool first = true;
        while (left > 0)
        {
            var slot = first ? item : item.Clone();
            first = false;
            slot.m_stack = Math.Min(left, max);
            left -= slot.m_stack;
            m_inventory.Add(slot);
            last = slot;
        }
        return last;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (!CanAddItem(item)) return null;
        var placed = Place(item);
        Changed();
        return placed;
    }

    // name is the item's prefab name in ObjectDB. Returns the item that received the last of the
    // amount (a new slot, or the stack topped up), or null (nothing added) when it does not all fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, int worldLevel = 0)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_worldLevel = worldLevel;
        item.m_durability = item.GetMaxDurability();
        if (!CanAddItem(item)) return null;
        var placed = Place(item);
        Changed();
        return placed;
    }

    // Takes amount across the stacks with this shared name (smallest stacks first).
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var stacks = m_inventory.FindAll(it => it.m_shared.m_name == name && (itemQuality < 0 || it.m_quality == itemQuality));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (var it in stacks)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, it.m_stack);
            it.m_stack -= take; amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    private void Changed() => m_onChanged?.Invoke();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    internal static event Action<ObjectDB> Awoken;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; Awoken?.Invoke(this); }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var p in m_items) if (p != null && p.name == name) return p;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

// ------------------------------------------------------------------ status effects and skills

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone()
    {
        var c = UnityEngine.Object.Instantiate(this);
        c.name = name;   // the name hash identifies the effect
        return c;
    }
    public virtual void Setup(Character character) { m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public void ResetTime() => m_time = 0f;
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    // Finds the effect in ObjectDB by name hash; null if it is not registered there.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return proto == null ? null : AddStatusEffect(proto, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        var se = statusEffect.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increaseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public float GetNextLevelRequirement() => 1f + m_level * 0.5f;
    }

    // Skill definitions registered from outside (Jotunn's SkillManager); unknown skills step by 1.
    internal static readonly Dictionary<SkillType, SkillDef> s_defs = new Dictionary<SkillType, SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skills(Player player) { }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var s))
        {
            if (!s_defs.TryGetValue(skillType, out var def)) def = new SkillDef { m_skill = skillType };
            m_skillData[skillType] = s = new Skill { m_info = def };
        }
        return s;
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : (m_skillData.TryGetValue(skillType, out var s) ? s.m_level : 0f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || factor <= 0f) return;
        var s = GetSkill(skillType);
        if (s.m_level >= 100f) return;
        s.m_accumulator += factor * s.m_info.m_increaseStep;
        while (s.m_level < 100f && s.m_accumulator >= s.GetNextLevelRequirement())
        {
            s.m_accumulator -= s.GetNextLevelRequirement();
            s.m_level = Math.Min(100f, s.m_level + 1f);
        }
        if (s.m_level >= 100f) s.m_accumulator = 0f;
    }

    public void SetSkillLevel(SkillType skillType, float level)
    {
        var s = GetSkill(skillType);
        s.m_level = Math.Max(0f, Math.Min(100f, level));
        s.m_accumulator = 0f;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);
}

// ------------------------------------------------------------------ characters

public class HitData
{
    public float m_damage;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
    }

    public Character GetAttacker() => m_attackerCharacter;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    public bool m_tamed;
    public bool m_dead;
    public bool m_inInterior;
    public HitData m_lastHit;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        m_lastHit = null;
    }

    protected virtual void OnDestroy() { }

    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool InInterior() => m_inInterior;
    public void SetLevel(int level) { }   // nothing reads a level here
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // Applies a hit: remembers it in m_lastHit and dies when health runs out.
    public void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        m_lastHit = hit;
        m_health -= hit.m_damage;
        if (m_health <= 0f) OnDeath();
    }

    // A creature dies: marked dead, its ZDO and object removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory ??= new Inventory("Inventory", null, 8, 4);

    // Moves the ItemDrop's item into the inventory and removes the dropped object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (m_dead || go == null) return false;
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return false;
        var item = drop.m_itemData;
        if (item.m_dropPrefab == null && ObjectDB.instance != null)
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!GetInventory().AddItem(item)) return false;
        drop.m_itemData = null;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly List<string> s_messages = new List<string>();

    public Ship m_controlledShip;
    private long m_playerID;
    private string m_playerName = "Player";
    private Skills m_skills;
    private HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        m_knownBiome = new HashSet<Heightmap.Biome>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
        base.OnDestroy();
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = float.MaxValue;
        foreach (var p in s_players)
        {
            if (p == null || p.IsDead()) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= maxRange && d < bestDist) { best = p; bestDist = d; }
        }
        return best;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name ?? ""; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills ??= new Skills(this);
    public Ship GetControlledShip() => m_controlledShip;

    public override float GetSkillLevel(Skills.SkillType skill) => GetSkills().GetSkillLevel(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills().RaiseSkill(skill, value);

    // Shown text is kept (localized) until the host drains it.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        s_messages.Add(text);
    }

    public static List<string> TakeMessages()
    {
        var list = new List<string>(s_messages);
        s_messages.Clear();
        return list;
    }

    public bool IsBiomeKnown(BiomeSector biome) => biome != null && m_knownBiome.Contains(biome.Biome);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector biome)
    {
        if (biome != null) m_knownBiome.Add(biome.Biome);
    }

    // The player dies: marked dead, the object stays (the host decides what happens next).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
    }

    // Builds the piece: a live copy of its prefab at pos, with a ZNetView (and so a ZDO).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        if (go.transform.parent != null) go.transform.SetParent(null, true);
        go.SetActive(true);
        var nview = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        nview.EnsureZDO();
        return true;
    }

    // Eats or drinks one of the item: takes one from the inventory and applies its status effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item)) return false;
        inventory.RemoveOneItem(item);
        if (item.m_shared.m_consumeStatusEffect != null) GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }
}

// ------------------------------------------------------------------ other game objects

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public bool m_allowedInDungeons;
    public bool m_clipGround;
    public bool m_noInWater;
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public int m_price = 1;
    }

    public string m_name = "";

    // Only the plug-in's patch does something here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item)
    {
    }
}

public class Tameable : MonoBehaviour
{
    private bool m_tamed;

    public bool IsTamed()
    {
        var c = GetComponent<Character>();
        return c != null ? c.IsTamed() : m_tamed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        m_tamed = true;
        var c = GetComponent<Character>();
        if (c != null) c.SetTamed(true);
    }
}

public class BaseAI : MonoBehaviour
{
    private bool m_huntPlayer;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool HuntPlayer() => m_huntPlayer;
    // The plug-in calls it by reflection; nothing reads the alert.
    protected virtual void SetAlerted(bool alert) { }
}

public class Ship : MonoBehaviour { }
public class Switch : MonoBehaviour { }
public class MapTable : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
