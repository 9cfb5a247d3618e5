/*
 * Checks the pawnshop: selling an item, pawning it and buying it back, plus forfeiting it after
 * five days. It also checks that the appraiser's sell and pawn rates grow with skill and that an
 * item's unit value follows its quality, value and weight.
 */
using Xunit;
using YggdrasilExchange;

public class PawnshopTests : HostTest
{
    [Fact]
    public void SellPawnAndRedeem()
    {
        Do("give Ruby 5");
        OpenDesk("Pawnshop");
        // Rubies are worth 20 each: a sale pays 35%, a pawn lends 30% and costs 25% more back.
        Do("type 1 2", "click Sell");
        Assert.Equal((14L, 3), (Acc.balance, Pocket("$item_ruby")));
        // Pawning 3 lends 3 x 20 x 0.30 = 18, the buyback is 18 x 1.25 = 22.5, shown as 23, and
        // the balance reaches 14 + 18 = 32.
        Do("type 1 3", "click Pawn");
        var lot = Assert.Single(Acc.pawns);
        Assert.Equal((3, 18L, 23L), (lot.stack, lot.loan, lot.buyback));
        Assert.Equal((32L, 0), (Acc.balance, Pocket("$item_ruby")));
        // Redeeming costs 23, leaving 9, and returns the 3 rubies.
        Do("click Redeem");
        Assert.Empty(Acc.pawns);
        Assert.Equal((9L, 3), (Acc.balance, Pocket("$item_ruby")));
    }

    [Fact]
    public void UnredeemedPawnStaysWithHaldorAfterFiveDays()
    {
        Do("give Ruby 1");
        OpenDesk("Pawnshop");
        Do("click Pawn");
        // Five days plus a minute later the lot is gone and the ruby is not given back.
        H.Wait(5 * Day + 60);
        Assert.Empty(Acc.pawns);
        Assert.Equal(0, Pocket("$item_ruby"));
    }

    [Fact]
    public void RatesGrowWithSkillAndValueFollowsTheItem()
    {
        Assert.Equal((0.35, 0.60), (Appraiser.SellRate(0), Appraiser.SellRate(100)));
        Assert.Equal((0.30, 0.50), (Appraiser.PawnRate(0), Appraiser.PawnRate(100)));
        // The sell rate is still rising at skill 50, and at that skill pawning pays less than
        // selling.
        Assert.True(Appraiser.SellRate(50) > Appraiser.SellRate(49) && Appraiser.PawnRate(50) < Appraiser.SellRate(50));

        var ruby = new ItemDrop.ItemData { m_quality = 2, m_shared = { m_value = 20 } };
        var wood = new ItemDrop.ItemData { m_shared = { m_value = 0, m_weight = 2f } };
        // A value-20 ruby of quality 2 appraises at 40; valueless wood weighing 2 appraises at 1.
        Assert.Equal((40.0, 1.0), (Appraiser.UnitValue(ruby), Appraiser.UnitValue(wood)));
    }
}
