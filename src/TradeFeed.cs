/*
 * Shares players' trade fills through one Jotunn RPC whose first byte selects the message: 1
 * carries a client's fill to the server, 2 asks for history, 11 is the server's broadcast of new
 * fills and 12 its history reply. Publish records each local fill in the account's own list and,
 * when sharing is on, forwards it. The server keeps a deduplicated buffer of recent fills, and
 * clients add fills from other players to the account's feed. Update seeds the buffer or requests
 * history once per network session, and For reads both lists back by symbol and tick range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace YggdrasilExchange
{
    [Serializable]
    internal class FeedFill
    {
        public string who;
        public long pid;
        public string sym;
        public int dir, lev, kind;
        public long tick;
        public double price;
        public long margin;
        /// <summary>
        /// Identity used for deduplication; fills that differ only in price, leverage or margin
        /// share a key.
        /// </summary>
        internal string Key => pid + "|" + sym + "|" + kind + "|" + tick + "|" + dir;
    }

    internal static class TradeFeed
    {
        /// <summary>
        /// Cap for each account list; Trim drops the oldest entries beyond it.
        /// </summary>
        private const int MaxStored = 300;

        private static Jotunn.Entities.CustomRPC _rpc;
        private static ZNet _session;
        private static float _reqTimer;
        /// <summary>
        /// Set once the server buffer is seeded or a client has received the history reply; stops
        /// further requests for this session.
        /// </summary>
        private static bool _synced;

        internal static void Init()
        {
            _rpc = NetworkManager.Instance.AddRPC(
                "TradeFeed",
                ServerReceive,
                ClientReceive);
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static void Update(float dt)
        {
            // A new or vanished ZNet instance means a new session, so the server buffer is
            // discarded and syncing starts over after a 2 second delay.
            if (ZNet.instance != _session)
            {
                _session = ZNet.instance;
                _synced = false;
                _reqTimer = 2f;
                _server.Clear();
                _serverKeys.Clear();
            }

            if (ZNet.instance == null || _rpc == null || _synced) return;
            AccountData a = AccountStore.Get();
            if (a == null) return;

            if (IsServer)
            {
                // On the host its own fills are seeded only when sharing is enabled, while fills
                // already received from others are always seeded.
                if (a.nShare)
                    foreach (FeedFill f in a.fills)
                        AddServer(f);
                foreach (FeedFill f in a.feed)
                    AddServer(f);
                _synced = true;
                return;
            }

            _reqTimer -= dt;
            if (_reqTimer > 0f) return;
            // Retries every 5 seconds until the history reply arrives and sets _synced.
            _reqTimer = 5f;
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null) return;
            var p = new ZPackage();
            p.Write((byte)2);
            _rpc.SendPackage(peer.m_uid, p);
        }

        internal static void Publish(string sym, int dir, int lev, int kind, long tick, double price, long margin)
        {
            AccountData a = AccountStore.Get();
            Player me = Player.m_localPlayer;
            if (a == null || me == null) return;
            var fill = new FeedFill
            {
                who = me.GetPlayerName(),
                pid = me.GetPlayerID(),
                sym = sym,
                dir = dir,
                lev = lev,
                kind = kind,
                tick = tick,
                price = price,
                margin = margin
            };

            // Stored before the sharing check, so the player's own fills are listed even with
            // sharing off.
            a.fills.Add(fill);
            Trim(a.fills);

            if (!a.nShare || ZNet.instance == null || _rpc == null)
                return;

            if (IsServer)
            {
                AddServer(fill);
                Broadcast(new List<FeedFill> { fill });
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null) return;
            var p = new ZPackage();
            p.Write((byte)1);
            Write(p, fill);
            _rpc.SendPackage(peer.m_uid, p);
        }

        private static void Trim(List<FeedFill> l)
        {
            if (l.Count > MaxStored) l.RemoveRange(0, l.Count - MaxStored);
        }

        private static readonly List<FeedFill> _server = new List<FeedFill>();
        private static readonly HashSet<string> _serverKeys = new HashSet<string>();

        private static void AddServer(FeedFill f)
        {
            // Duplicate keys are ignored; once the buffer passes 600 the oldest fill and its key
            // are evicted, so that key can be added again later.
            if (!_serverKeys.Add(f.Key)) return;
            _server.Add(f);
            if (_server.Count > 600)
            {
                _serverKeys.Remove(_server[0].Key);
                _server.RemoveAt(0);
            }
        }

        /// <summary>
        /// Field order here must match Read exactly; null strings are sent as empty.
        /// </summary>
        private static void Write(ZPackage p, FeedFill f)
        {
            p.Write(f.who ?? "");
            p.Write(f.pid);
            p.Write(f.sym ?? "");
            p.Write(f.dir);
            p.Write(f.lev);
            p.Write(f.kind);
            p.Write(f.tick);
            p.Write(f.price);
            p.Write(f.margin);
        }

        private static FeedFill Read(ZPackage p)
        {
            return new FeedFill
            {
                who = p.ReadString(),
                pid = p.ReadLong(),
                sym = p.ReadString(),
                dir = p.ReadInt(),
                lev = p.ReadInt(),
                kind = p.ReadInt(),
                tick = p.ReadLong(),
                price = p.ReadDouble(),
                margin = p.ReadLong()
            };
        }

        private static void Broadcast(List<FeedFill> fills)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null || peers.Count == 0) return;
            var p = new ZPackage();
            p.Write((byte)11);
            p.Write(fills.Count);
            foreach (FeedFill f in fills) Write(p, f);
            // Sent to every peer, including the fill's own sender, whose Receive skips fills
            // carrying its own player id.
            _rpc.SendPackage(new List<ZNetPeer>(peers), p);
        }

        private static System.Collections.IEnumerator ServerReceive(long sender, ZPackage p)
        {
            if (!IsServer) yield break;
            try
            {
                byte msg = p.ReadByte();
                if (msg == 1)
                {
                    FeedFill f = Read(p);
                    // Fills with no symbol or a negative tick are dropped. An accepted fill is
                    // stored, relayed to all clients and also added to the host player's own feed.
                    if (!string.IsNullOrEmpty(f.sym) && f.tick >= 0)
                    {
                        AddServer(f);
                        Broadcast(new List<FeedFill> { f });
                        Receive(f);
                    }
                }
                else if (msg == 2)
                {
                    // Replies with at most the newest 400 buffered fills.
                    List<FeedFill> part = _server.Skip(Math.Max(0, _server.Count - 400)).ToList();
                    var q = new ZPackage();
                    q.Write((byte)12);
                    q.Write(part.Count);
                    foreach (FeedFill f in part) Write(q, f);
                    _rpc.SendPackage(sender, q);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("TradeFeed: bad message: " + e.Message);
            }
        }

        private static System.Collections.IEnumerator ClientReceive(long sender, ZPackage p)
        {
            if (IsServer) yield break;
            try
            {
                byte msg = p.ReadByte();
                if (msg != 11 && msg != 12) yield break;
                // The count is capped at 600; a negative count reads nothing.
                int n = Math.Min(600, p.ReadInt());
                for (int i = 0; i < n; i++)
                    Receive(Read(p));
                // Only the history reply ends the request loop in Update; broadcasts do not.
                if (msg == 12) _synced = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("TradeFeed: bad package: " + e.Message);
            }
        }

        private static void Receive(FeedFill f)
        {
            AccountData a = AccountStore.Get();
            Player me = Player.m_localPlayer;
            // Own fills coming back from the server are ignored since they already sit in the
            // account's fills list.
            if (a == null || me == null || f.pid == me.GetPlayerID()) return;
            string k = f.Key;
            // A linear scan by key keeps duplicates from broadcasts and history replies out.
            if (a.feed.Any(x => x.Key == k)) return;
            a.feed.Add(f);
            Trim(a.feed);
            BankUI.MarkDirty();
        }

        internal static System.Collections.Generic.IEnumerable<FeedFill> For(string sym, long from, long to)
        {
            AccountData acc = AccountStore.Get();
            if (acc == null) yield break;
            // Without a local player the id is 0, so only feed entries with pid 0 are excluded.
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            foreach (FeedFill f in acc.fills)
                if (f.sym == sym && f.tick >= from && f.tick <= to) yield return f;
            foreach (FeedFill f in acc.feed)
                if (f.sym == sym && f.pid != me && f.tick >= from && f.tick <= to) yield return f;
        }
    }
}
