using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace YggdrasilExchange
{
    // Открытая позиция: ставка (margin) с плечом, в процентах стопы от ставки.
    [Serializable]
    internal class Position
    {
        public int id;
        public string sym;
        public int dir;              // +1 long, -1 short
        public long margin;
        public int lev;
        public double entry;         // fill price, slippage included
        public long openTick;
        public double sl, tp;        // % of the stake, 0 = off
        public double divGot, divOwed;
    }

    // Заявка, ждущая открытия биржи; монеты уже зарезервированы.
    [Serializable]
    internal class PendingOrder
    {
        public int id;
        public string sym;
        public int dir;
        public long margin, fee;
        public int lev;
        public double sl, tp;
        public long placedTick;
    }

    [Serializable]
    internal class TradeRecord
    {
        public string sym;
        public int dir, lev;
        public long margin, pnl, tick;
        public string reason;        // manual, sl, tp, liq, bankrupt, seized
    }

    // A new LoanData is "no loan".
    [Serializable]
    internal class LoanData
    {
        public bool active;
        public long principal, owed;
        public long takenTick, dueTick;
        public long lastPenaltyDay, lastSeizeDay, lastCollectorDay;
        public bool warned;
    }

    // Заложенный предмет: всё, что нужно, чтобы вернуть его в точности таким же.
    [Serializable]
    internal class PawnItem
    {
        public int id;
        public string prefab, displayName;
        public int stack, quality, variant;
        public float durability;
        public long crafterId;
        public string crafterName;
        public int worldLevel;
        public long loan, buyback, dueTick;
        public List<KV> custom = new List<KV>();
    }

    // One entry of an item's custom data, which is a dictionary in the game.
    [Serializable]
    internal class KV
    {
        public string k, v;
    }

    [Serializable]
    internal class PriceAlert
    {
        public int id;
        public string sym;
        public int dir;              // +1 above, -1 below
        public double price;
    }

    // Письмо в банке.
    [Serializable]
    internal class Notice
    {
        public long tick;
        public string text;
    }

    /// <summary>
    /// One character's account in one world. Public lowercase fields, so it is saved as it is.
    /// </summary>
    [Serializable]
    internal class AccountData
    {
        public bool used;
        public long lastTick = -1;
        public int nextId = 1;
        public long balance;
        public double dust;
        public long feesPaid, insiderTax, divTotal;
        public long totalPnl, bestTrade, worstTrade;
        public int trades, wins;
        public LoanData loan = new LoanData();
        public int loansRepaid, loansDefaulted;

        // Pop-ups; the Settings tab switches them. Letters in the bank always arrive.
        public bool nHours = true, nMinute = true, nDiv = true, nTrades = true;
        public bool nWhales = true, nAlerts = true, nWorld = true, nShare = true;

        public List<Notice> notices = new List<Notice>();
        public List<PendingOrder> orders = new List<PendingOrder>();
        public List<Position> positions = new List<Position>();
        public List<TradeRecord> history = new List<TradeRecord>();
        public List<PawnItem> pawns = new List<PawnItem>();
        public List<PriceAlert> alerts = new List<PriceAlert>();
        public List<FeedFill> fills = new List<FeedFill>();
        public List<FeedFill> feed = new List<FeedFill>();
    }

    /// <summary>
    /// Accounts stay on the player's machine: one file per character and world. Get hands out the
    /// same object for as long as that character is in that world.
    /// </summary>
    internal static class AccountStore
    {
        private static AccountData _acc;
        private static string _file;
        private static (long world, long player) _key;

        internal static AccountData Get()
        {
            var p = Player.m_localPlayer;
            var net = ZNet.instance;
            if (p == null || net == null) return null;
            // Called every frame: the file is looked for only when the world or character changes.
            var key = (net.GetWorldUID(), p.GetPlayerID());
            if (_acc != null && key == _key) return _acc;
            _key = key;
            string file = _file = Path.Combine(Paths.ConfigPath, "YggdrasilExchange", key.Item1 + "_" + key.Item2 + ".json");
            _acc = null;
            try { if (File.Exists(file)) _acc = JsonUtility.FromJson<AccountData>(File.ReadAllText(file)); }
            catch (Exception e) { Plugin.Log.LogError("Account file is unreadable, opening a new one: " + e.Message); }
            return _acc ??= new AccountData();
        }

        internal static void Save()
        {
            if (Get() == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // Written beside and moved over, so a crash never leaves half a file.
                File.WriteAllText(_file + ".tmp", JsonUtility.ToJson(_acc));
                File.Move(_file + ".tmp", _file, true);
            }
            catch (Exception e) { Plugin.Log.LogError("Saving the account failed: " + e.Message); }
        }
    }
}
