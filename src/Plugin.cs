using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace YggdrasilExchange
{
    internal sealed class Campaign
    {
        public int Fund, Stock, Dir;
        public long Start, End, ExitEnd;
        public double PerTick, ExitPerTick;
        public long Size;
        public double StartPrice;
        public bool Resolved;
        public long Pnl;
    }

    internal sealed class FundState
    {
        public double Capital;
        public int Wins, Losses;
        public long BankruptUntil = -1;
    }

    internal sealed class MarketEvent
    {
        public long Tick;
        public int Stock;             // negative = whole market, otherwise the stock number
        public bool Positive;
        public double Size;
        public int Template;
        public bool Fake;
        public string CustomRu, CustomEn;

        public string Headline
        {
            get
            {
                var ru = Texts.IsRu;
                // Custom text is chosen only when CustomRu is set; CustomEn alone falls through to
                // the templates.
                if (CustomRu != null) return ru ? CustomRu : CustomEn;
                if (Stock < 0)
                {
                    var tpl = Positive
                        ? (ru ? Stocks.MarketPosRu : Stocks.MarketPosEn)
                        : (ru ? Stocks.MarketNegRu : Stocks.MarketNegEn);
                    // Template wraps by modulo, so one stored index fits template lists of any
                    // length, e.g. Template 7 with 5 templates picks entry 2.
                    return tpl[Template % tpl.Length];
                }
                var o = Stocks.All[Stock];
                var arr = Positive ? (ru ? o.PosRu : o.PosEn) : (ru ? o.NegRu : o.NegEn);
                // A stock with no templates for this sign and language shows its name instead.
                return arr == null || arr.Length == 0 ? o.Name : arr[Template % arr.Length];
            }
        }
    }

    internal sealed class Bankruptcy
    {
        public int Stock;
        public long Tick;
        public double Price;
    }
}
