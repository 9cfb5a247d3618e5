/*
 * Runs the test world as host and starts a second process of the example program as a client that
 * joins it over the local network. Client sends command lines to that process's standard input and
 * collects standard output until the client prints its "> " prompt. While waiting it keeps polling
 * the host's ZNet, because host and client share no thread and the host must go on answering. The
 * tests check that kills, boss keys and trades made on one side show up the same way on the other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using YggdrasilExchange;

/// <summary>
/// This test's world is the host; a client is a second example process that joins it.
/// </summary>
public class NetworkTests : HostTest
{
    private sealed class Client : IDisposable
    {
        private readonly Process _p;
        private readonly StringBuilder _out = new StringBuilder();

        public Client(string folder, int port, string name)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            // The client runs from its own folder under the given character name and connects to
            // the host's listening port on localhost.
            _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{folder}\" --character {name} --connect 127.0.0.1:{port}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            // Standard error is read and thrown away so that its output cannot fill up and stall
            // the process.
            _p.ErrorDataReceived += (_, _) => { };
            _p.BeginErrorReadLine();
            // A background thread copies stdout one character at a time into _out under a lock;
            // the lock is shared with Reply, which reads and clears the buffer.
            new Thread(() =>
            {
                int ch;
                while ((ch = _p.StandardOutput.Read()) >= 0) lock (_out) _out.Append((char)ch);
            }) { IsBackground = true }.Start();
            // Waits for the first prompt, so the client is ready before any command is sent.
            Reply();
        }

        // What the client printed up to its next prompt; the host keeps serving meanwhile.
        private string Reply()
        {
            // Waits up to 60 seconds, checking every 5 ms whether the output ends in "> ". It
            // returns everything before that prompt and clears the buffer, so each reply holds
            // only the text for one command.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until)
            {
                lock (_out)
                    if (_out.Length >= 2 && _out[_out.Length - 2] == '>' && _out[_out.Length - 1] == ' ')
                    {
                        var s = _out.ToString(0, _out.Length - 2);
                        _out.Clear();
                        return s;
                    }
                ZNet.instance?.Poll();
                Thread.Sleep(5);
            }
            throw new TimeoutException("the client did not answer: " + _out);
        }

        public string Do(params string[] lines)
        {
            string last = "";
            // Each line waits for its own prompt before the next is written, and only the last
            // reply is returned.
            foreach (var l in lines) { _p.StandardInput.WriteLine(l); last = Reply(); }
            return last;
        }

        /// Saves and leaves, as the player's quit does.
        public void Dispose()
        {
            if (_p.HasExited) return;
            _p.StandardInput.WriteLine("quit");
            // Waits up to 20 seconds for a clean quit, then kills the process.
            if (!_p.WaitForExit(20000)) _p.Kill();
        }
    }

    private Client Join(string name)
    {
        // The port the host actually listens on is read back and handed to the client.
        ZNet.instance.Listen(0);
        return new Client(Path.Combine(Root, name), ZNet.instance.GetListenPort(), name);
    }

    /// <summary>
    /// Takes the first line starting with "ODIN " from a desk screen, so both sides' ticker rows
    /// can be compared.
    /// </summary>
    private static string Ticker(string shown) => shown.Split('\n').First(l => l.StartsWith("ODIN "));

    [Fact]
    public void AKillOnTheClientReachesTheJournalOnBothSidesAndPricesAgree()
    {
        using var c = Join("Bjorn" + WorldName);
        c.Do("kill Troll", "kill Troll", "wait 7");
        // Waits nine ticks so the kills become a journal record on the host.
        H.Wait(Day / 96 * 9);
        var rec = Assert.Single(WorldData.Records, r => r.Kind == WKind.Kills);
        Assert.Equal("Bjorn" + WorldName, rec.Name);

        // The client builds and uses its own desk (100 coins and 10 fine wood) before opening
        // World Pulse.
        var shown = c.Do("give Coins 100", "give FineWood 10", "place", "use", "click World Pulse", "show");
        Assert.Contains("Bjorn" + WorldName + ": trolls slain: 2", shown);
        Assert.Equal(Ticker(OpenDesk()), Ticker(shown));
    }

    [Fact]
    public void ABossKeySetOnTheClientListsHildOnBothSidesWithOneBossRecord()
    {
        using var c = Join("Astrid" + WorldName);
        c.Do("boss defeated_gdking");
        H.Wait(40);
        Assert.Single(WorldData.Records, r => r.Kind == WKind.BossDown);

        static string Hild(string shown) => shown.Split('\n').First(l => l.StartsWith("[HILD "));
        var mine = Hild(OpenDesk("Exchange"));
        // Once the boss is down, HILD is no longer shown as an IPO on the host, and the client
        // shows the same HILD line.
        Assert.DoesNotContain("IPO", mine);
        Assert.Equal(mine, Hild(c.Do("give Coins 100", "give FineWood 10", "place", "use", "click Exchange", "show")));
        // The boss key makes exactly one BOSS DOWN entry in the client's chronicle.
        Assert.Single(Regex.Matches(c.Do("click World Pulse", "show"), "BOSS DOWN  Day"));
    }

    [Fact]
    public void TradesShowInTheOtherSidesFeed()
    {
        using var c = Join("Sigrid" + WorldName);
        c.Do("give Coins 300", "give FineWood 10", "place", "use", "wait 3", "click Exchange", "click HALD", "click BUY", "type 0#2 100", "click BUY 2");
        H.Frame();
        var theirs = Assert.Single(Acc.feed);
        // The client's buy reaches the host's feed under the client's name as kind 0.
        Assert.Equal(("Sigrid" + WorldName, "HALD", 0), (theirs.who, theirs.sym, theirs.kind));

        OpenDesk();
        Do("give Coins 300", "click Exchange", "click HALD", "click BUY", "type 0#2 100", "click BUY 2");
        // The feed is kept with the account when it is next saved, here by a deposit.
        c.Do("wait 1", "click Bank", "give Coins 1", "type amount 1", "click Deposit");
        c.Dispose();
        // The client's account lives as one JSON file in its config folder, and the host's own buy
        // appears in that file's feed.
        var file = Directory.GetFiles(Path.Combine(Root, "Sigrid" + WorldName, "config", "YggdrasilExchange")).Single();
        var acc = UnityEngine.JsonUtility.FromJson<AccountData>(File.ReadAllText(file));
        Assert.Equal((CharName, "HALD"), (acc.feed.Single().who, acc.feed.Single().sym));
    }
}
