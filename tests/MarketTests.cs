/*
 * Checks the market clock and price series. A day has 96 ticks, open from tick 24 through 71
 * (06:00 to 18:00), and prices stay flat through the night and gap at the next opening.
 * Ex-dividend days open lower by the dividend yield, and prices can be reproduced from the saved
 * seed after a restart. World records move prices from their own tick on, and a bankruptcy settles
 * open positions at its price. M is fetched fresh on each use, so after a restart or a re-entry it
 * reads the current world's market.
 */
using System;
using System.Linq;
using Xunit;
using YggdrasilExchange;

public class MarketTests : HostTest
{
    private static Market M => Market.Get();
    /// <summary>
    /// These are stock indexes looked up by ticker, used for the Price, IsExDay and bankruptcy
    /// calls below.
    /// </summary>
    private static readonly int Hald = Stocks.IndexOf("HALD"), Trol = Stocks.IndexOf("TROL"), Neck = Stocks.IndexOf("NECK");

    [Fact]
    public void OpenInTheDayFrozenAtNightAndGappingInTheMorning()
    {
        // Tick 24 is the first open tick of day 0 and 71 the last; 23 and 72 are closed.
        Assert.True(Market.IsOpen(24) && Market.IsOpen(71) && !Market.IsOpen(23) && !Market.IsOpen(72));
        // From night tick 80 the next open is 96 + 24 = 120; from tick 30 the next close is 72.
        Assert.Equal((120L, 72L), (Market.NextOpenTick(80), Market.NextCloseTick(30)));
        // A fresh test world starts at the opening tick of a day.
        Assert.Equal(24, M.NowTick % 96);
        Assert.InRange(M.SecondsUntilTick(M.NowTick + 1), Day / 96 - 1, Day / 96);

        M.EnsureTo(96 * 3);
        // Every night tick from 72 to 119 repeats the price of the last open tick 71.
        for (long t = 72; t < 120; t++) Assert.Equal(M.Price(Hald, 71), M.Price(Hald, t));
        Assert.NotEqual(M.Price(Hald, 119), M.Price(Hald, 120));
        Assert.Equal(0, M.Volume(Hald, 100));
    }

    [Fact]
    public void OnExDaysThePriceOpensLowerByTheDividend()
    {
        // Night moves blur one gap, so the average over a year of one fixed world is read.
        H.Quit();
        H = Enter("Dividends", CharName);
        M.EnsureTo(96 * 300);
        var def = Stocks.All[Hald];
        // The gap compares the price at a day's opening tick (day*96+24) with the previous day's
        // last open tick (day*96-25 = (day-1)*96+71), as a log ratio.
        double Gap(long day) => Math.Log(M.Price(Hald, day * 96 + 24) / M.Price(Hald, day * 96 - 25));
        var ex = Enumerable.Range(1, 299).Where(d => M.IsExDay(Hald, d)).ToList();
        var plain = Enumerable.Range(1, 299).Except(ex).ToList();
        // Ex-days come about every DivEvery days, allowing one either side over 299 days.
        Assert.InRange(ex.Count, 299 / def.DivEvery - 1, 299 / def.DivEvery + 1);
        Assert.Equal(ex[0] * 96L + 24, M.NextExTick(Hald, 24));
        double drop = ex.Average(d => Gap(d)) - plain.Average(d => Gap(d));
        // The average ex-day gap minus the average plain gap must match log(1 - DivYield) within
        // 0.01.
        Assert.InRange(drop, Math.Log(1 - def.DivYield) - 0.01, Math.Log(1 - def.DivYield) + 0.01);
    }

    [Fact]
    public void TheSameWorldGivesTheSamePricesAfterARestart()
    {
        // The kills are made before the first snapshot, so the prices recorded include any moves
        // from world records.
        Do("kill Troll", "kill Troll");
        H.Wait(Day / 96 * 9);
        M.EnsureTo(96 * 10);
        var before = Enumerable.Range(0, 960).Select(t => M.Price(Trol, t)).ToArray();
        int seed = M.Seed;
        Restart();
        H.Wait(1);
        // The seed is read back from the saved world, and the first 960 ticks are regenerated
        // identically.
        Assert.Equal(seed, M.Seed);
        M.EnsureTo(96 * 10);
        Assert.Equal(before, Enumerable.Range(0, 960).Select(t => M.Price(Trol, t)).ToArray());
    }

    [Fact]
    public void ARecordMovesItsStocksFromItsTickOn()
    {
        long now = M.NowTick;
        M.EnsureTo(now + 40);
        var before = Enumerable.Range(0, (int)now + 40).Select(t => M.Price(Trol, t)).ToArray();
        for (int i = 0; i < 10; i++) Do("kill Troll");
        H.Wait(Day / 96 * 8);
        var rec = WorldData.Records.Single(r => r.Kind == WKind.Kills);
        Assert.NotNull(WorldRules.PendingFor(Trol, M.NowTick));
        M.EnsureTo(now + 40);
        // Ticks before the record's tick keep their earlier prices; only ticks from the record on
        // change.
        for (int t = 0; t < rec.Tick; t++) Assert.Equal(before[t], M.Price(Trol, t));
        // Troll kills push TROL lower at the record's tick.
        Assert.True(M.Price(Trol, rec.Tick) < before[rec.Tick]);
        // The world premium is negative once the record's tick has been reached.
        Assert.True(M.WorldPremium(Trol) < 0 || M.NowTick < rec.Tick);
    }

    [Fact]
    public void ABankruptcySettlesOpenPositionsAtItsPrice()
    {
        H.Quit();
        H = Enter("Bankrupt", CharName);
        M.EnsureTo(96 * 200);
        var b = M.Bankruptcies.First(x => x.Stock == Neck);
        // Back to the last open tick before it, where NECK is bought.
        long at = b.Tick - 1;
        while (!Market.IsOpen(at)) at--;
        // Net time in seconds is the tick times Day/96 seconds per tick, plus 0.1 so the clock
        // lands just inside that tick.
        ZNet.instance.SetNetTime(at * Day / 96 + 0.1);
        while (!M.IsWarm) H.Frame();
        OpenDesk("Exchange");
        Do("give Coins 100", "click NECK", "click BUY", "type 0#2 50", "click BUY 2");
        Assert.Single(Acc.positions);
        // Waits until one tick past the bankruptcy tick.
        H.Wait((b.Tick - M.NowTick + 1) * Day / 96);
        Assert.Empty(Acc.positions);
        var rec = Assert.Single(Acc.history);
        Assert.Equal("bankrupt", rec.reason);
        Assert.Contains(Acc.notices, n => n.text.Contains("went bankrupt"));
        // Building the desk added a record, so the settlement is read again.
        b = M.BankruptcyBetween(Neck, rec.tick - 96, rec.tick);
        Assert.Equal(b.Price, M.Price(Neck, b.Tick));
        // Settling at the bankruptcy price loses money on a long position.
        Assert.True(rec.pnl < 0);
    }
}
