/*
 * Checks that player deeds become chronicle records in WorldData, grouped over a window of about
 * nine ticks. Kills of two factions within one window add a Heroes chain. New records pop up as
 * cards unless nWorld is switched off, and both the chronicle and the placed desk survive a
 * restart.
 */
using System.Linq;
using Xunit;
using YggdrasilExchange;

public class WorldPulseTests : HostTest
{
    /// <summary>
    /// A negative a matches any A, so Has(kind) only asks whether that kind exists.
    /// </summary>
    private bool Has(WKind kind, int a = -1) => WorldData.Records.Any(r => r.Kind == kind && (a < 0 || r.A == a));

    [Fact]
    public void DeedsReachTheChronicle()
    {
        Do("give Coins 100", "give MeadHealthMinor 1", "kill Troll", "pickup CopperOre 20", "drink MeadHealthMinor",
           "trade Hildir 60", "tame Boar", "biome Swamp", "sail 400", "boss defeated_eikthyr", "raid army_theelder");
        // Trading 60 with Hildir leaves 40 of the 100 coins.
        Assert.Equal(40, Pocket());
        // Records are written after a window of ticks, so the test waits nine ticks before ending
        // the raid and dying.
        H.Wait(Day / 96 * 9);
        Do("raid end", "die Draugr");
        H.Wait(Day / 96 * 9);

        Assert.True(Has(WKind.Kills, 1));                        // trolls
        Assert.True(Has(WKind.Activity, (int)Act.Mine));
        Assert.True(Has(WKind.Activity, (int)Act.Mead));
        Assert.True(Has(WKind.Activity, (int)Act.TradeHildir));
        Assert.True(Has(WKind.Activity, (int)Act.Sail));
        Assert.True(Has(WKind.Tame));
        Assert.True(Has(WKind.Discovery, 2));                    // the swamp
        Assert.True(Has(WKind.BossDown, 0));
        Assert.True(Has(WKind.RaidStart, 0) && Has(WKind.RaidEnd, 0));
        Assert.True(Has(WKind.Death, 2));                        // the undead
        // Chains, boss kills and raids carry no player name; every other record is named for this
        // character.
        Assert.All(WorldData.Records.Where(r => r.Kind != WKind.Chain && r.Kind != WKind.BossDown && r.Kind != WKind.RaidStart && r.Kind != WKind.RaidEnd),
            r => Assert.Equal(CharName, r.Name));
    }

    [Fact]
    public void KillsOfTwoFactionsInOneWindowBringOneHeroesChain()
    {
        for (int i = 0; i < 60; i++) Do("kill Troll");
        Do("kill Draugr");
        H.Wait(Day / 96 * 12);
        // The troll kills form one Kills record and the Draugr kill another, and together they
        // bring exactly one Heroes chain.
        Assert.Equal(2, WorldData.Records.Count(r => r.Kind == WKind.Kills));
        Assert.Single(WorldData.Records, r => r.Kind == WKind.Chain && r.A == (byte)ChainType.Heroes);
    }

    [Fact]
    public void NewRecordsShowAsCardsUnlessSwitchedOff()
    {
        Do("die Draugr");
        // A card appears two seconds after the death and is gone ten seconds later.
        H.Wait(2);
        Assert.Contains("has fallen to the undead", Do("show"));
        H.Wait(10);
        Assert.DoesNotContain("has fallen", Do("show"));
        Acc.nWorld = false;
        // Waits five ticks so the second death makes a record of its own, which no longer shows as
        // a card.
        H.Wait(Day / 96 * 5);
        Do("die Troll");
        H.Wait(2);
        Assert.Equal(2, WorldData.Records.Count(r => r.Kind == WKind.Death));
        Assert.DoesNotContain("has fallen", Do("show"));
    }

    [Fact]
    public void ChronicleAndDeskSurviveARestart()
    {
        OpenDesk();
        Do("kill Troll");
        H.Wait(Day / 96 * 9);
        int n = WorldData.Records.Count;
        Assert.True(n > 0);
        Restart();
        H.Wait(1);
        // The restart reloads the same number of records, and the desk can still be hovered.
        Assert.Equal(n, WorldData.Records.Count);
        Assert.Contains("Enter the bank", Do("hover"));
    }
}
