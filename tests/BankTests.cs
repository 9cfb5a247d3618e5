/*
 * Checks Haldor's bank by driving a desk through typed commands and reading the account state that
 * Acc exposes. Deposits and withdrawals move coins between the pocket and the account, and an
 * overdue loan is seized and then grows each night. A repaid loan raises the borrowing limit. The
 * account is kept per character and per world, survives a restart, and survives death.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using YggdrasilExchange;

public class BankTests : HostTest
{
    [Fact]
    public void DepositAndWithdrawMoveCoinsBetweenPocketAndAccount()
    {
        OpenDesk("Bank");
        // Of 500 coins, 300 are deposited, so 300 sit in the account and 200 stay in the pocket;
        // withdrawing 120 then leaves 180 and 320.
        Do("give Coins 500", "type amount 300", "click Deposit");
        Assert.Equal((300L, 200), (Acc.balance, Pocket()));
        Do("type amount 120", "click Withdraw");
        Assert.Equal((180L, 320), (Acc.balance, Pocket()));
        Assert.Contains("In the account: 180", Do("show"));
    }

    [Fact]
    public void OverdueLoanIsSeizedGrowsAndSendsCollectorsAtNight()
    {
        OpenDesk("Bank");
        // Borrowing 200 for two days credits 200 to the account and makes 216 owed, which is 8% on
        // top of the principal.
        Do("type 500 200", "click Borrow for 2 d");
        Assert.Equal((true, 216L, 200L), (Acc.loan.active, Acc.loan.owed, Acc.balance));
        // The account is emptied into the pocket and two amber are added, so the seizure has to go
        // past the account to the pocket and then to the items.
        Do("click Withdraw all", "give Amber 2");
        Assert.Equal(200, Pocket());

        // Past the due time the account, then the pocket, then the best items go to the debt.
        H.Wait(2 * Day + 60);
        Assert.Equal((0, 0), (Pocket(), Pocket("$item_amber")));
        // The 200 pocket coins and the seized amber cover 205, leaving 11 owed.
        Assert.Equal(216 - 200 - 5, Acc.loan.owed);
        Assert.True(H.Me.GetSEMan().HaveStatusEffect(Plugin.DebtorHash));
        Assert.Contains(Acc.notices, n => n.text.StartsWith("Haldor's collectors seized: 200 coins from your pocket"));
        // Opening a trade is refused while the debtor effect is on.
        Assert.StartsWith("Debtors may not trade", Engine.Open(2, 1, 50, 1, 0, 0));

        // At night the collectors come, as many as (1 + days overdue) x strength.
        WaitUntilHour(19);
        var collectors = Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith("Draugr")).ToList();
        // With the default collector strength of 1 and one day overdue, (1 + 1) x 1 gives two
        // Draugr.
        Assert.Equal(2, collectors.Count);
        Assert.All(collectors, c => Assert.True(c.GetComponent<BaseAI>().HuntPlayer()));

        // Each new day adds 12%.
        WaitUntilHour(1);
        // After the next day starts, the 11 still owed has grown to 13 and the loan stays active.
        Assert.Equal((true, 13L), (Acc.loan.active, Acc.loan.owed));
    }

    [Fact]
    public void LoanRepaidInTimeRaisesTheLimit()
    {
        OpenDesk("Bank");
        // Before any loan is repaid the limit is 300, and one repayment in time lifts it to 450.
        Assert.Equal(300, Engine.LoanLimit(Acc));
        // The 100 borrowed plus 18 deposited exactly cover what is owed, so Repay all leaves the
        // balance at 0.
        Do("type 500 100", "click Borrow for 5 d", "give Coins 18", "type amount 18", "click Deposit", "click Repay all");
        Assert.False(Acc.loan.active);
        Assert.Equal((1, 0L), (Acc.loansRepaid, Acc.balance));
        Assert.Equal(450, Engine.LoanLimit(Acc));
    }

    [Fact]
    public void OneAccountPerCharacterAndWorldThatSurvivesARestart()
    {
        OpenDesk("Bank");
        Do("give Coins 50", "type amount 50", "click Deposit");
        // AccountStore.Get returns the same account object that the desk uses.
        Assert.Same(Acc, AccountStore.Get());
        Restart();
        Assert.Equal((50L, true), (Acc.balance, Acc.used));
        H.Quit();
        // Another character name in the same world starts with an empty, unused account.
        H = Enter(WorldName, CharName + "-alt");
        Assert.Equal((0L, false), (Acc.balance, Acc.used));
        H.Quit();
        // The same character in another world also starts with an empty account.
        H = Enter(WorldName + "-alt", CharName);
        Assert.Equal(0L, Acc.balance);
    }

    [Fact]
    public void AccountCoinsSurviveDeath()
    {
        OpenDesk("Bank");
        // Of 50 coins, 30 are deposited before dying; only the account balance is checked after
        // death.
        Do("give Coins 50", "type amount 30", "click Deposit", "die Troll");
        Assert.Equal(30L, Acc.balance);
    }
}
