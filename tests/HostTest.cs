using System;
using System.IO;
using System.Linq;
using Xunit;
using YggdrasilExchange;

// The plug-in keeps static state for the whole process, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test plays in a world and with a character of its own, in one folder for the process;
/// the world is left (and saved) when the test ends.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected static readonly string Root = Path.Combine(Path.GetTempPath(), "yggx-tests-" + Environment.ProcessId);
    private static int _count;
    protected readonly string WorldName = "World" + ++_count, CharName = "Viking" + _count;
    protected Host H;

    protected HostTest() { H = Enter(); }

    protected Host Enter(string world = null, string character = null)
    {
        var h = new Host(Root, world ?? WorldName, character ?? CharName);
        h.Enter();
        Host.TakeLog();
        return h;
    }

    /// Leaves the world and comes back, as quitting the game and starting it again does.
    protected void Restart() { H.Quit(); H = Enter(); }

    public void Dispose() => H.Quit();

    protected string Do(params string[] lines)
    {
        string last = "";
        foreach (var l in lines) last = H.Do(l);
        return last;
    }

    private protected static AccountData Acc => AccountStore.Get();
    protected int Pocket(string token = "$item_coins") => H.Me.GetInventory().CountItems(token);

    /// Builds the desk and opens the bank window on the given tab.
    protected string OpenDesk(string tab = null)
    {
        Do("give Coins 100", "give FineWood 10", "place", "use");
        if (tab != null) Do("click " + tab);
        return Do("show");
    }

    protected static double Day => EnvMan.instance.m_dayLengthSec;

    /// Waits until the world clock reaches the given hour of some day.
    protected void WaitUntilHour(double hour)
    {
        double day = Day, now = ZNet.instance.GetTimeSeconds() % day, at = hour / 24 * day;
        H.Wait((at - now + day) % day + Host.FrameSeconds);
    }
}
