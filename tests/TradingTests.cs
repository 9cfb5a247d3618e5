/*
 * Checks trading on HALD through the Exchange tab. A day buy opens a position at once and Close
 * pays it out. A night order waits for the opening, and a price alert fires once. A long held over
 * its ex-day is paid the dividend.
 */
using System;
using System.Linq;
using Xunit;
using YggdrasilExchange;

public class TradingTests : HostTest
{
    // The order window's own button says BUY in the day and PLACE ORDER at night.
    private void Buy(int coins, string confirm = "BUY 2")
    {
        // Stakes the typed number of coins from the pocket; a 2% fee is taken, so 100 becomes a
        // margin of 98 and 200 becomes 196.
        Do("click Exchange", "click HALD", "click BUY", "type 0#2 " + coins, "click " + confirm);
    }

    [Fact]
    public void BuyInTheDayOpensAPositionAndClosingPaysItOut()
    {
        OpenDesk();
        Do("give Coins 300");
        Buy(100);
        var pos = Assert.Single(Acc.positions);
        Assert.Equal(("HALD", 1, 98L), (pos.sym, pos.dir, pos.margin));
        Assert.Equal(200, Pocket());
        Assert.Contains("HALD", Do("click Portfolio", "show"));

        Do("click Close");
        Assert.Empty(Acc.positions);
        var rec = Assert.Single(Acc.history);
        // Closing puts the margin plus the profit or loss into the account; the fills record an
        // opening (0) and then a closing (1).
        Assert.Equal(("manual", 98L + rec.pnl), (rec.reason, Acc.balance));
        Assert.Equal(new[] { 0, 1 }, Acc.fills.Select(f => f.kind));
    }

    [Fact]
    public void NightOrderWaitsAndFillsAtTheOpening()
    {
        OpenDesk();
        Do("give Coins 300");
        WaitUntilHour(20);
        Buy(100, "PLACE ORDER");
        var order = Assert.Single(Acc.orders);
        Assert.Empty(Acc.positions);
        // The order is queued with no position and nothing credited to the account.
        Assert.Equal(0L, Acc.balance);

        // Hour 6.5 is after the 06:00 opening, which is tick 24 at four ticks an hour.
        WaitUntilHour(6.5);
        Assert.Empty(Acc.orders);
        var pos = Assert.Single(Acc.positions);
        // The order fills at tick 24 of the day it opens on.
        Assert.Equal(Market.Day * (pos.openTick / Market.Day) + 24, pos.openTick);
        Assert.Contains(Acc.notices, n => n.text.Contains("HALD"));
    }

    [Fact]
    public void PriceAlertFiresOnceAndIsRemoved()
    {
        OpenDesk("Exchange");
        Do("click HALD", "click Settings");
        // Index 2 is HALD; the limit is written with invariant formatting so the decimal point
        // parses.
        string Price(double x) => (Market.Get().Price(2, Market.Get().NowTick) * x).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An above-2x alert cannot fire, while an above-0.5x alert fires at once, so after three
        // seconds only the 2x alert (dir 1) remains and one notice exists.
        Do("type price " + Price(2), "click If above", "type price " + Price(0.5), "click If above");
        H.Wait(3);
        var left = Assert.Single(Acc.alerts);
        Assert.Equal(1, left.dir);
        Assert.Single(Acc.notices, n => n.text.StartsWith("Alert: HALD is above"));
    }

    [Fact]
    public void ALongHeldOverItsExDayIsPaidTheDividend()
    {
        OpenDesk();
        Do("give Coins 300");
        Buy(200);
        var m = Market.Get();
        long ex = m.NextExTick(2, m.NowTick);
        // Waits until one tick past the ex tick.
        H.Wait((ex - m.NowTick + 1) * Day / 96);
        var pos = Assert.Single(Acc.positions);
        // 196 staked at 1x, 2.5% of the value the evening before, in whole coins.
        long due = (long)Math.Floor(196 * m.Price(2, ex - 1) / pos.entry * 0.025);
        // The dividend goes into the account and into divTotal, starting from a zero balance.
        Assert.Equal((due, due), (Acc.divTotal, Acc.balance));
        Assert.Contains(Acc.notices, n => n.text == "Haldor's dividends: HALD +" + due);
    }
}
