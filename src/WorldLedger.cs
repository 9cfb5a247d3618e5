/*
 * Keeps one append-only world journal on the server, saves it in a single persistent ZDO and
 * mirrors it to clients over one RPC. Clients merge counts and queue one-shot reports, then send
 * both as package type 1. The server ingests them, sums counts per window of ticks, and also
 * watches boss global keys and the current random event, appending records for each. Every append
 * is broadcast as type 11 with its first Id, so a client whose record count differs drops sync and
 * asks again (type 2, answered by a full type 10). Update must run every frame, and a new ZNet
 * instance wipes all of this static state.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Entities;
using UnityEngine;

namespace YggdrasilExchange
{
    // The world journal, kept in a ZDO of its own. Server-authored, shared by everyone.
    internal static class WorldLedger
    {
        /// <summary>
        /// The same name registers the prefab and finds its ZDOs on load, so both must agree.
        /// </summary>
        internal const string PrefabName = "yggx_worldledger";
        private const string ZdoKey = "yggx_ledger";
        private const byte Format = 1;
        /// <summary>
        /// Ticks per counting window; with 8, ticks 0–7 are window 0 and ticks 8–15 are window 1.
        /// </summary>
        private const int Window = 8;
        private static CustomRPC _rpc;

        // Bosses defeated and biomes discovered, one bit each.
        internal static int BossMask, BiomeMask;

        private static ZNet _session;
        private static ZDO _zdo;
        private static bool _loaded;
        private static int _scanIndex;
        private static bool _dirty;
        private static float _saveAt;
        private static float _chainTimer;
        private static float _sendTimer;
        private static float _reqTimer;

        internal static event Action<List<WorldRecord>> OnNewRecords;
        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static void Init()
        {
            // Until this runs, _rpc stays null, and Flush, ClientRequest and Broadcast send
            // nothing. One RPC carries every package type; each handler also checks IsServer
            // itself.
            _rpc = NetworkManager.Instance.AddRPC("WorldPulse", ServerReceive, ClientReceive);
        }

        // ------------------------------ the prefab ------------------------------
        //
        // An empty persistent prefab: no renderer, no collider, only the ZNetView that
        // carries the journal's ZDO.
        internal static void RegisterPrefab()
        {
            var holder = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            if (holder == null) return;
            UnityEngine.Object.DestroyImmediate(holder.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(holder.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(holder.GetComponent<Collider>());
            var view = holder.GetComponent<ZNetView>();
            // Persistent, so the journal ZDO is kept when the world is saved.
            if (view != null) view.m_persistent = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(holder, false));
        }

        /// <summary>
        /// All journal state is static, so it has to be wiped whenever the session changes, or
        /// records from one world would carry into the next.
        /// </summary>
        private static void ResetSession()
        {
            WorldData.Clear();
            BossMask = BiomeMask = 0;
            OpenRaid = ""; OpenRaidStart = -1;
            _zdo = null; _loaded = false;
            _scanIndex = 0; _scan.Clear();
            _dirty = false;
            _lastWindow = -1;
            _pending.Clear(); _lastDeath.Clear(); _lastTame.Clear();
            _local.Clear(); _outbox.Clear();
            _sendTimer = _reqTimer = 0;
        }

        internal static void Update(float dt)
        {
            // Comparing instances catches joining, leaving and switching worlds, including the
            // change to null.
            if (ZNet.instance != _session)
            {
                _session = ZNet.instance;
                ResetSession();
            }
            if (ZNet.instance == null) return;

            if (IsServer) ServerUpdate(dt);
            else ClientRequest(dt);

            _sendTimer += dt;
            // Queued one-shot reports go out on the next frame. Merged counts wait until more than
            // 6 seconds of dt have built up since the last flush.
            if (_outbox.Count > 0 || (_sendTimer > 6f && _local.Count > 0))
                Flush();
        }

        // ------------------------------ boards feed in ------------------------------
        //
        // Counts are merged locally and shipped in bulk. The server sums everyone's counts
        // per window and writes one record per kind when the window closes.

        private static readonly Dictionary<int, Tally> _pending = new Dictionary<int, Tally>();
        private static readonly Dictionary<long, int> _lastDeath = new Dictionary<long, int>();
        private static readonly Dictionary<long, int> _lastTame = new Dictionary<long, int>();
        private static readonly Dictionary<(int Key, long Actor), Entry> _local = new Dictionary<(int, long), Entry>();
        private static readonly List<Entry> _outbox = new List<Entry>();
        private sealed class Tally { public double Amount; public readonly Dictionary<long, double> By = new Dictionary<long, double>(); public readonly Dictionary<long, string> Names = new Dictionary<long, string>(); }
        private struct Entry { public byte Kind; public byte A; public double Amount; public long Actor; public string Name; }

        internal static void Count(WKind kind, byte a, double amount, long actor, string name)
        {
            if (amount <= 0 || actor == 0) return;
            // The kind goes in the high byte and A in the low byte; for example, a kind value of 2
            // with a = 5 gives key 517.
            int key = (byte)kind << 8 | a;
            // When the pair is new, TryGetValue leaves e default, so Amount starts from 0. Entry
            // is a struct, so the changed copy must be written back.
            _local.TryGetValue((key, actor), out var e);
            e.Kind = (byte)kind; e.A = a; e.Amount += amount; e.Actor = actor; e.Name = name ?? "";
            _local[(key, actor)] = e;
        }

        // One-shot reports: deaths, tames, discoveries. The server turns these into journal
        // records itself.
        internal static void Report(WKind kind, byte a, int amount, long actor, string name)
        {
            // Unlike Count, this does not check the amount, and entries are not merged: each
            // report travels on its own.
            if (actor == 0) return;
            _outbox.Add(new Entry { Kind = (byte)kind, A = a, Amount = amount, Actor = actor, Name = name ?? "" });
        }

        private static void Flush()
        {
            _sendTimer = 0;
            // The frame takes reports first, then merged counts, and both buffers are emptied
            // before sending, so a failed send loses them.
            var frame = new List<Entry>(_outbox);
            frame.AddRange(_local.Values);
            _outbox.Clear(); _local.Clear();
            if (frame.Count == 0) return;

            // The server skips the network and feeds its own frame straight into Ingest.
            if (IsServer) { foreach (var e in frame) Ingest(e); return; }
            var srv = ZNet.instance.GetServerPeer();
            if (srv == null || _rpc == null) return;
            // Type 1 layout: count, then kind, A, amount, actor and name for each entry.
            // ServerReceive reads back in this order.
            var p = new ZPackage(); p.Write((byte)1);
            p.Write(frame.Count);
            foreach (var e in frame) { p.Write(e.Kind); p.Write(e.A); p.Write(e.Amount); p.Write(e.Actor); p.Write(e.Name ?? ""); }
            _rpc.SendPackage(srv.m_uid, p);
        }

        // ------------------------------ transport ------------------------------

        private static void ClientRequest(float dt)
        {
            // Asks for the full journal every 5 seconds until a type 10 reply marks the client
            // synced.
            if (WorldData.Synced || _rpc == null) return;
            _reqTimer -= dt;
            if (_reqTimer > 0) return;
            _reqTimer = 5f;
            var srv = ZNet.instance.GetServerPeer();
            if (srv == null) return;
            var p = new ZPackage(); p.Write((byte)2);
            _rpc.SendPackage(srv.m_uid, p);
        }

        private static IEnumerator ServerReceive(long sender, ZPackage p)
        {
            if (!IsServer) yield break;
            try
            {
                byte t = p.ReadByte();
                if (t == 1)
                {
                    // At most 200 entries are read from one package; any entries after that are
                    // left unread.
                    int n = Math.Min(200, p.ReadInt());
                    for (int i = 0; i < n; i++)
                        Ingest(new Entry { Kind = p.ReadByte(), A = p.ReadByte(), Amount = p.ReadDouble(), Actor = p.ReadLong(), Name = p.ReadString() });
                }
                else if (t == 2 && _loaded)
                    _rpc.SendPackage(sender, FullPackage());
            }
            catch (Exception e) { Plugin.Log.LogWarning("World Pulse: bad report: " + e.Message); }
        }

        private static IEnumerator ClientReceive(long sender, ZPackage p)
        {
            if (IsServer) yield break;
            try
            {
                byte t = p.ReadByte();
                if (t == 10)
                {
                    ReadAll(p);
                    WorldData.Synced = true; WorldData.Version++;
                    // The market is told the earliest tick in the journal, so it reworks
                    // everything from that point on.
                    if (WorldData.Records.Count > 0) Market.OnWorldChanged(WorldData.Records.Min(r => r.Tick));
                    Plugin.Verbose("World Pulse: journal synced, " + WorldData.Records.Count + " records.");
                }
                else if (t == 11)
                {
                    BossMask = p.ReadInt(); BiomeMask = p.ReadInt();
                    OpenRaid = p.ReadString(); OpenRaidStart = p.ReadInt();
                    // before is the Id of the first new record, which equals its index on the
                    // server.
                    int before = p.ReadInt(); int n = p.ReadInt();
                    // For example, a client holding 40 records that receives before = 42 has
                    // missed two. It drops sync and zeroes the timer, so the next ClientRequest
                    // asks for the full journal at once.
                    if (!WorldData.Synced || before != WorldData.Records.Count)
                    { WorldData.Synced = false; _reqTimer = 0; yield break; }    // hole in the journal: ask for all of it
                    var fresh = new List<WorldRecord>(n);
                    for (int i = 0; i < n; i++) fresh.Add(ReadRecord(p));
                    Added(fresh, alreadyStored: false);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("World Pulse: bad journal package: " + e.Message); WorldData.Synced = false; _reqTimer = 0; }
        }

        private static ZPackage FullPackage() { var p = new ZPackage(); p.Write((byte)10); WriteAll(p); return p; }

        private static void Broadcast(List<WorldRecord> fresh)
        {
            if (_rpc == null || ZNet.instance == null) return;
            var peers = ZNet.instance.GetPeers();
            if (peers == null || peers.Count == 0) return;
            var p = new ZPackage(); p.Write((byte)11);
            p.Write(BossMask); p.Write(BiomeMask); p.Write(OpenRaid ?? ""); p.Write(OpenRaidStart);
            // Every caller passes at least one record, so fresh[0] is always present.
            p.Write(fresh[0].Id);          // Id == index in the journal: lets a client notice a hole
            p.Write(fresh.Count);
            foreach (var r in fresh) WriteRecord(p, r);
            _rpc.SendPackage(new List<ZNetPeer>(peers), p);
        }

        private static void WriteRecord(ZPackage p, WorldRecord r)
        {
            p.Write(r.Id); p.Write(r.Tick); p.Write((byte)r.Kind);
            p.Write(r.A); p.Write(r.Amount); p.Write(r.Cause);
            // On the wire, at most 8 actors are kept per record, with the count sent as one byte.
            int n = Math.Min(8, r.Actors.Length);
            p.Write((byte)n);
            for (int i = 0; i < n; i++) p.Write(r.Actors[i]);
            p.Write(r.Name ?? "");
        }

        /// <summary>
        /// Must read fields in exactly the order WriteRecord writes them, since the package carries
        /// no field tags.
        /// </summary>
        private static WorldRecord ReadRecord(ZPackage p)
        {
            var r = new WorldRecord { Id = p.ReadInt(), Tick = p.ReadInt(), Kind = (WKind)p.ReadByte(), A = p.ReadByte(), Amount = p.ReadInt(), Cause = p.ReadInt() };
            int n = p.ReadByte(); r.Actors = new long[n];
            for (int i = 0; i < n; i++) r.Actors[i] = p.ReadLong();
            r.Name = p.ReadString();
            return r;
        }

        // ------------------------------ the file ------------------------------

        private static void WriteAll(ZPackage p)
        {
            // The same layout serves both the saved ZDO bytes and the full type 10 package;
            // ReadAll rejects any other Format value.
            p.Write(Format);
            p.Write(BossMask); p.Write(BiomeMask);
            p.Write(OpenRaid ?? ""); p.Write(OpenRaidStart);
            p.Write(WorldData.Records.Count);
            foreach (var r in WorldData.Records) WriteRecord(p, r);
        }

        private static void ReadAll(ZPackage p)
        {
            byte fmt = p.ReadByte();
            if (fmt != Format) throw new Exception("unknown journal format " + fmt);
            BossMask = p.ReadInt(); BiomeMask = p.ReadInt();
            OpenRaid = p.ReadString(); OpenRaidStart = p.ReadInt();
            int n = p.ReadInt();
            // The whole record list is replaced, not merged.
            WorldData.Records.Clear();
            for (int i = 0; i < n; i++) WorldData.Records.Add(ReadRecord(p));
        }

        // ------------------------------ the server ------------------------------

        private static readonly Vector3 LedgerPos = new Vector3(-9800, -400, -9800);

        // The game's raid event, replicated from vanilla server state.
        internal static string OpenRaid = "";
        internal static int OpenRaidStart = -1;

        private static readonly List<ZDO> _scan = new List<ZDO>();
        private static int _lastWindow = -1;

        private static void ServerUpdate(float dt)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null || EnvMan.instance == null || WorldGenerator.instance == null)
                return;
            // Nothing else runs until the journal is loaded, because record Ids and the boss and
            // biome masks depend on it.
            if (!_loaded) { LoadStep(); return; }       // the scan can take several updates
            var market = Market.Get(); if (market == null) return;
            int now = (int)market.NowTick;

            // A boss's global key seen for the first time: everyone online is credited.
            for (int i = 0; i < WorldRules.BossKeys.Length; i++)
            {
                // Bit i of BossMask stands for BossKeys[i]; a boss already recorded is never
                // recorded again.
                if ((BossMask & (1 << i)) != 0) continue;
                if (!ZoneSystem.instance.GetGlobalKey(WorldRules.BossKeys[i])) continue;

                BossMask |= 1 << i;
                var killers = Online();
                Append(new List<WorldRecord> { new WorldRecord
                {
                    Kind = WKind.BossDown, A = (byte)i,
                    Actors = killers.Select(o => o.Id).ToArray(),
                    Name = string.Join(", ", killers.Select(o => o.Name))
                }}, now);
            }

            // the game's raid event
            var ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            string open = ev != null ? ev.m_name ?? "" : "";
            if (open != OpenRaid)
            {
                var col = new List<WorldRecord>();
                if (OpenRaid != "")
                {
                    // The deaths counted are those recorded after the raid opened.
                    int deaths = WorldData.Records.Count(r => r.Kind == WKind.Death && r.Tick > OpenRaidStart);
                    int f = WorldRules.RaidFaction(OpenRaid);
                    // A negative faction from RaidFaction is stored as NoFaction, because A is a
                    // byte.
                    col.Add(new WorldRecord { Kind = WKind.RaidEnd, A = f < 0 ? WorldRules.NoFaction : (byte)f, Amount = deaths, Name = OpenRaid });
                }
                if (open != "")
                {
                    int f = WorldRules.RaidFaction(open);
                    col.Add(new WorldRecord { Kind = WKind.RaidStart, A = f < 0 ? WorldRules.NoFaction : (byte)f, Name = open });
                }
                // A raid's start tick is kept so the deaths can be counted when it ends.
                OpenRaid = open; OpenRaidStart = open != "" ? now : -1;
                if (col.Count > 0) Append(col, now);
                else _dirty = true;
            }

            // Integer division: tick 17 falls in window 2.
            int window = now / Window;
            // On the first pass after loading, the current window is only noted and nothing is
            // flushed.
            if (_lastWindow < 0) _lastWindow = window;
            // When a window closes, its summed counts are written with FlushPending.
            if (window != _lastWindow) { _lastWindow = window; FlushPending(now); }

            _chainTimer += dt;
            // Chains are checked every 3 seconds of accumulated dt rather than every frame.
            if (_chainTimer > 3f)
            {
                _chainTimer = 0;
                var chains = WorldRules.Chains(WorldData.Records, now, true);
                var rag = WorldRules.RagnarokCause(WorldData.Records, now);
                var col = new List<WorldRecord>();
                // For chain records, Amount holds the faction, and Cause and Actors come from the
                // record that set the chain off.
                foreach (var c in chains) col.Add(new WorldRecord { Kind = WKind.Chain, A = (byte)c.Type, Amount = c.Faction, Cause = c.Cause.Id, Actors = c.Cause.Actors, Name = c.Cause.Name });
                if (rag != null) col.Add(new WorldRecord { Kind = WKind.Chain, A = (byte)ChainType.Ragnarok, Amount = -1, Cause = rag.Id, Name = rag.Name });
                if (col.Count > 0) Append(col, now);
            }

            // Each Append moves _saveAt 3 seconds later, so appends that come less than 3 seconds
            // apart keep pushing the save back.
            if (_dirty && Time.realtimeSinceStartup >= _saveAt) Save();
        }

        private static void LoadStep()
        {
            // The iterative scan returns false for as long as it still has work; only after
            // the first true has every ZDO of the prefab been seen.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, _scan, ref _scanIndex)) return;
            _zdo = null;
            // If several ledger ZDOs exist, the one with the most saved bytes is used.
            foreach (var z in _scan) if (_zdo == null || (z.GetByteArray(ZdoKey, null)?.Length ?? 0) > (_zdo.GetByteArray(ZdoKey, null)?.Length ?? 0)) _zdo = z;
            _scan.Clear();

            var data = _zdo?.GetByteArray(ZdoKey, null);
            bool fresh = data == null || data.Length == 0;
            if (!fresh)
            {
                try { ReadAll(new ZPackage(data)); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("World Pulse: the saved journal is unreadable, starting a new one: " + e.Message);
                    // An unreadable journal is replaced by a new one, and the old bytes are
                    // overwritten at the next save.
                    fresh = true;
                }
            }
            if (fresh)
            {
                WorldData.Records.Clear();
                BossMask = 0; BiomeMask = 1;    // the Meadows
                // A new journal takes its masks from the bosses already down, so older kills are
                // not announced as new BossDown records.
                for (int i = 0; i < WorldRules.BossKeys.Length; i++)
                    if (ZoneSystem.instance.GetGlobalKey(WorldRules.BossKeys[i]))
                    { BossMask |= 1 << i; BiomeMask |= WorldRules.BiomesKnownAfterBoss[i]; }
                var ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
                OpenRaid = ev?.m_name ?? "";
                var m = Market.Get();
                OpenRaidStart = OpenRaid != "" && m != null ? (int)m.NowTick : -1;
            }

            // No ledger ZDO exists yet, so one is created and marked dirty so that the first save
            // writes to it.
            if (_zdo == null)
            {
                int hash = PrefabName.GetStableHashCode();
                _zdo = ZDOMan.instance.CreateNewZDO(LedgerPos, hash);
                _zdo.SetPrefab(hash);
                _zdo.Persistent = true;
                // The server takes ownership so that it may write the journal bytes.
                _zdo.SetOwner(ZDOMan.GetSessionID());
                _dirty = true;
            }
            _loaded = true;
            // The server holds the authoritative copy, so it counts as synced as soon as loading
            // ends.
            WorldData.Synced = true; WorldData.Version++;
            if (WorldData.Records.Count > 0) Market.OnWorldChanged(WorldData.Records.Min(r => r.Tick));

            Plugin.Log.LogInfo("World Pulse: journal loaded, " + WorldData.Records.Count + " records" + (fresh ? " (new)." : "."));

            // Everyone connected before the journal was loaded gets it handed over here.
            var peers = ZNet.instance.GetPeers();
            if (peers != null && peers.Count > 0 && _rpc != null)
                _rpc.SendPackage(new List<ZNetPeer>(peers), FullPackage());
        }

        private static void Save()
        {
            _dirty = false;
            if (_zdo == null) return;
            try
            {
                // Ownership is taken back before writing in case it has moved to another peer.
                if (!_zdo.IsOwner()) _zdo.SetOwner(ZDOMan.GetSessionID());
                var p = new ZPackage(); WriteAll(p);
                _zdo.Set(ZdoKey, p.GetArray());
            }
            catch (Exception e) { Plugin.Log.LogError("World Pulse: saving failed: " + e.Message); }
        }

        // ------------------------------ the journal ------------------------------

        private static void Ingest(Entry e)
        {
            // Reports that arrive before the journal has loaded are dropped.
            if (!_loaded) return;
            var market = Market.Get(); if (market == null) return;
            int now = (int)market.NowTick;

            switch ((WKind)e.Kind)
            {
                case WKind.Kills:
                case WKind.Activity:
                {
                    // Each entry is capped by kind and activity; for example, a Kills entry of 450
                    // becomes 300.
                    double cap = e.Kind == (byte)WKind.Kills ? 300
                        : e.A == (byte)Act.Mine ? 2000
                        : e.A == (byte)Act.Build ? 500
                        : e.A >= (byte)Act.TradeHaldor ? 100000
                        : 500;
                    double amt = Math.Max(0, Math.Min(cap, e.Amount));
                    // Math.Min and Math.Max pass NaN through, and NaN <= 0 is false, so NaN needs
                    // its own check.
                    if (amt <= 0 || double.IsNaN(amt)) return;
                    int key = e.Kind << 8 | e.A;
                    if (!_pending.TryGetValue(key, out var t)) _pending[key] = t = new Tally();
                    t.Amount += amt;
                    t.By.TryGetValue(e.Actor, out double v);
                    t.By[e.Actor] = v + amt;
                    t.Names[e.Actor] = e.Name;
                    break;
                }
                case WKind.Death:
                    // Deaths are throttled per actor: after a death at tick 10, another at tick 12
                    // is ignored, but one at tick 14 is recorded.
                    if (_lastDeath.TryGetValue(e.Actor, out int d) && now - d < 4) return;
                    _lastDeath[e.Actor] = now;
                    Append(new List<WorldRecord> { new WorldRecord { Kind = WKind.Death, A = e.A, Actors = new[] { e.Actor }, Name = e.Name } }, now);
                    break;
                case WKind.Discovery:
                    // A must name a known biome bit; after that, only the first discovery of each
                    // biome is recorded.
                    if (e.A >= WorldRules.BiomeBits.Length) return;
                    if ((BiomeMask & (1 << e.A)) != 0) return;
                    BiomeMask |= 1 << e.A;
                    Append(new List<WorldRecord> { new WorldRecord { Kind = WKind.Discovery, A = e.A, Actors = new[] { e.Actor }, Name = e.Name } }, now);
                    break;
                case WKind.Tame:
                    // Tames are throttled per actor to one every 2 ticks.
                    if (_lastTame.TryGetValue(e.Actor, out int tm) && now - tm < 2) return;
                    _lastTame[e.Actor] = now;
                    Append(new List<WorldRecord> { new WorldRecord { Kind = WKind.Tame, A = e.A, Actors = new[] { e.Actor }, Name = e.Name } }, now);
                    break;
            }
        }

        private static void FlushPending(int now)
        {
            var col = new List<WorldRecord>();
            foreach (int key in _pending.Keys.ToList())
            {
                var t = _pending[key];
                // A tally below 1 is skipped but kept, so small amounts build up across windows.
                // Once it reaches 1 or more, the floor is recorded and the whole tally, fraction
                // included, is removed.
                int amt = (int)Math.Floor(t.Amount);
                if (amt < 1) continue;
                // Credit goes to the four biggest contributors, largest first.
                var top = t.By.OrderByDescending(kv => kv.Value).Take(4).Select(kv => kv.Key).ToArray();
                col.Add(new WorldRecord
                {
                    Kind = (WKind)(byte)(key >> 8), A = (byte)(key & 255), Amount = amt,
                    Actors = top,
                    Name = string.Join(", ", top.Select(a => t.Names.TryGetValue(a, out var n) ? n : "?"))
                });
                _pending.Remove(key);
            }
            if (col.Count > 0) Append(col, now);
        }

        private static void Append(List<WorldRecord> recs, int now)
        {
            foreach (var r in recs)
            {
                // The Id always equals the record's index, which is what the hole check on clients
                // relies on.
                r.Id = WorldData.Records.Count;
                r.Tick = now + 2;           // belongs to the window that is not over yet
                WorldData.Records.Add(r);
            }
            _dirty = true;
            _saveAt = Time.realtimeSinceStartup + 3f;
            Broadcast(recs);
            // alreadyStored is true because the loop above has already added the records.
            Added(recs, alreadyStored: true);
        }

        /// <summary>
        /// Shared by server appends and client broadcasts: both bump Version, point the market at
        /// the earliest new tick and notify subscribers. A failing subscriber is logged, so it
        /// cannot break the journal.
        /// </summary>
        private static void Added(List<WorldRecord> fresh, bool alreadyStored = false)
        {
            if (fresh.Count == 0) return;
            if (!alreadyStored)
                WorldData.Records.AddRange(fresh);
            WorldData.Version++;
            Market.OnWorldChanged(fresh.Min(r => r.Tick));
            try { OnNewRecords?.Invoke(fresh); }
            catch (Exception e) { Plugin.Log.LogError("World Pulse UI failed: " + e); }
        }

        // Local player plus every connected peer.
        private static List<(long Id, string Name)> Online()
        {
            var list = new List<(long Id, string Name)>();
            var pl = Player.m_localPlayer;
            // Without a local player there is no local entry, so only peers are listed.
            if (pl != null) list.Add((pl.GetPlayerID(), pl.GetPlayerName()));
            var peers = ZNet.instance?.GetPeers();
            if (peers != null)
                foreach (var p in peers)
                {
                    // A peer's player ID is read from its character ZDO. Peers with no such ZDO
                    // give 0 and are skipped, and duplicates of the local player are dropped.
                    long id = ZDOMan.instance.GetZDO(p.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                    if (id != 0 && !list.Any(x => x.Id == id)) list.Add((id, p.m_playerName));
                }
            return list;
        }

        /// <summary>
        /// Saves at once, without waiting for the 3-second delay, but only on a loaded server with
        /// unsaved changes.
        /// </summary>
        internal static void SaveNow() { if (IsServer && _loaded && _dirty) Save(); }
    }
}
