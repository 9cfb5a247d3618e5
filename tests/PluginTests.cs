/*
 * Checks that the loaded plugin writes its config, registers the trading skill, the debtor effect
 * and the desk piece, and that the desk window opens, closes and remembers its state. Building
 * costs 100 coins and 10 fine wood. The first use shows the guide and blocks input until Escape,
 * and later visits reopen on the last tab. Walking away closes the window, every tab shows its
 * heading, and a notification setting persists across a restart.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Xunit;
using YggdrasilExchange;

public class PluginTests : HostTest
{
    [Fact]
    public void LoadedPluginBindsConfigAndRegistersSkillDebtorAndDesk()
    {
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "runesmith.yggdrasil.exchange.cfg"));
        Assert.Contains("Collectors = true", cfg);
        Assert.Contains("InventorySeizure = true", cfg);
        Assert.Contains("CloseKey = Escape", cfg);
        // Collector strength defaults to 1, which is what BankTests' count of collectors relies
        // on.
        Assert.Equal(1f, Plugin.CollectorStrength.Value);

        Assert.NotEqual(Skills.SkillType.None, Plugin.TradingSkill);
        var se = (SE_Stats)ObjectDB.instance.GetStatusEffect(Plugin.DebtorHash);
        // The debtor effect cuts stamina regeneration to 70% and health regeneration to 80%.
        Assert.Equal(("$se_yggx_debtor", 0.7f, 0.8f), (se.m_name, se.m_staminaRegenMultiplier, se.m_healthRegenMultiplier));

        var desk = PieceManager.Instance.GetPiece(BankBuilding.PrefabName);
        Assert.Equal(("Hammer", "Misc"), (desk.PieceTable, desk.Category));
        Assert.NotNull(desk.Piece.m_icon);
        Assert.Equal("Haldor's Exchange Desk", Localization.instance.Localize(desk.Piece.m_name));
    }

    [Fact]
    public void DeskIsBuiltHoveredAndOpensTheWindowOnTheGuideFirst()
    {
        Do("give Coins 150", "give FineWood 12", "place");
        // Building the desk takes 100 of 150 coins and 10 of 12 fine wood.
        Assert.Equal((50, 2), (Pocket(), Pocket("$item_finewood")));
        var hover = Do("hover");
        Assert.Contains("[E] Enter the bank", hover);
        Assert.Contains("Balance: 0", hover);

        var shown = Do("use", "show");
        Assert.Contains("HALDOR'S EXCHANGE", shown);
        Assert.Contains("Getting started", shown);
        Assert.True(Acc.used);
        // The window sets the account's used flag and blocks game input while it is open.
        Assert.True(GUIManager.IsInputBlocked);

        Do("key Escape");
        // A frame passes so the key press can close the window before it is shown again.
        H.Frame();
        Assert.DoesNotContain("HALDOR'S EXCHANGE", Do("show"));
        Assert.False(GUIManager.IsInputBlocked);
        // The second visit opens where the player left off, not on the guide.
        Do("use");
        Assert.DoesNotContain("Getting started", Do("click Exchange", "show"));
    }

    [Fact]
    public void TheWindowBuiltAfterARestartShowsTheStockPriceAndTheGuidePage()
    {
        OpenDesk("Exchange");
        // At hour 20 the market is closed, so the price cannot move across the restart.
        WaitUntilHour(20);
        // The price line follows the stock's slogan; at night it stays where it was.
        string Price() => Do("click HALD", "show").Split('\n').SkipWhile(l => !l.StartsWith("«")).ElementAt(1);
        string price = Price();
        Restart();
        Do("use");
        Assert.Equal(price, Price());
        Assert.Contains("chapter 1 of", Do("click Guide", "show"));
    }

    [Fact]
    public void WalkingAwayClosesTheWindow()
    {
        OpenDesk();
        // Walking 12 away from the desk closes the window.
        Do("walk 12");
        Assert.DoesNotContain("HALDOR'S EXCHANGE", Do("show"));
    }

    [Theory]
    [InlineData("Exchange", "Quotes")]
    [InlineData("Portfolio", "Net worth")]
    [InlineData("Bank", "Haldor's loans")]
    [InlineData("Pawnshop", "Haldor buys or lends")]
    [InlineData("News", "Dividend calendar")]
    [InlineData("History", "Fees paid to Haldor")]
    [InlineData("Funds", "Capital ranking")]
    [InlineData("World Pulse", "World chronicle")]
    [InlineData("Guide", "Glossary")]
    [InlineData("Settings", "On-screen notifications")]
    public void EveryTabOpens(string tab, string shows) => Assert.Contains(shows, OpenDesk(tab));

    [Fact]
    public void SettingsSwitchAPopUpAndKeepItAfterARestart()
    {
        OpenDesk("Settings");
        // Clicking the World Pulse toggle switches it off and clears nWorld.
        Assert.Contains("[OFF]  World Pulse", Do("click [ON]  World Pulse", "show"));
        Assert.False(Acc.nWorld);
        Restart();
        Assert.False(Acc.nWorld);
        // The other notification flag, nShare, keeps its default of on.
        Assert.True(Acc.nShare);
    }
}
