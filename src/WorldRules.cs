/*
 * Turns world records into per-stock price impulses and four decaying index gauges, and finds the
 * chain events that those records open and complete. Effects is the one place where a record
 * becomes impulses and index contributions. IndexAt, RagnarokCause, InsiderRecord and PendingFor
 * all call it, so changing a number there moves prices, gauges and detection together. Chains,
 * Sum, Fired, FiredSince and InsiderRecord walk the record lists backwards and stop at an early
 * tick, so they expect the lists to be in ascending tick order. InsiderRecord and PendingFor read
 * the shared WorldData.Records; the other methods take the list as a parameter.
 */
using System;
using System.Collections.Generic;

namespace YggdrasilExchange;

// ==========================================================================
//  Pure model for the world-reactive index system (no Unity refs).
// ==========================================================================
internal static class WorldRules
{
    // faction ids; 255 = none.
    internal const int Wildlife = 12;
    /// <summary>
    /// Beasts and Wildlife are excluded from the Vengeance chain, and Effects sends their kills to
    /// fixed stocks instead of to a faction symbol.
    /// </summary>
    internal const int Beasts = 13;   // wolves, pack beasts
    /// <summary>
    /// Valid faction ids are 0 to 13, and FactionSym has one symbol for each.
    /// </summary>
    internal const int FactionCount = 14;
    /// <summary>
    /// These byte sentinels are all at least FactionCount, so every `A &lt; FactionCount` test
    /// treats them as no faction, and Effects turns them into f = -1.
    /// </summary>
    internal const byte NoFaction = 255, EnvDeath = 254, PvpDeath = 253;

    // index slots, and what moves them
    internal const int Threat = 0;        // raids, kills, deaths
    internal const int Prosperity = 1;    // building, mining, trade
    internal const int Expansion = 2;     // discoveries, sailing
    internal const int Glory = 3;         // bosses, big slays
    internal const int IdxCount = 4;
    /// <summary>
    /// At 96 ticks a day, this is a day and a half; a value left alone for 144 ticks falls to half.
    /// </summary>
    internal const double HalfLifeTicks = 144.0;
    /// <summary>
    /// A raw value of 80 shows as about 76 on the gauge. To reach the Ragnarok threshold of 80, the
    /// raw value must be about 80 × atanh(0.8) ≈ 87.9.
    /// </summary>
    internal const double IdxScale = 80.0;   // gauge() = 100*tanh(raw/IdxScale)

    // ticks in a day
    internal const int Day = 96;

    // Creature prefab → faction. Order respects the substring traps:
    // SeekerQueen before Seeker, BlobLava before Blob.
    private static readonly (string, int)[] CreatureMap =
    {
        ("SeekerQueen", -1),
        ("Seeker", 8), ("Tick", 8), ("Gjall", 8),
        ("Dverger", 7), ("Asksvin", 9),
        ("Charred", 10), ("Morgen", 10), ("FallenValkyrie", 10), ("BlobLava", 10), ("Volture", 10),
        ("Troll", 1),
        ("Greydwarf", 0), ("Greyling", 0),
        ("Draugr", 2), ("Skeleton", 2), ("Ghost", 2), ("Wraith", 2),
        ("Blob", 3), ("Leech", 3), ("Abomination", 3), ("Surtling", 3),
        ("Serpent", 4), ("Goblin", 5), ("Lox", 6), ("Neck", 11),
        ("Deer", 12), ("Boar", 12), ("Hare", 12), ("Chicken", 12),
        ("Wolf", 13), ("Hatchling", 13), ("StoneGolem", 13), ("Fenring", 13), ("Ulv", 13), ("Bat", 13), ("Cultist", 13), ("Bjorn", 13),
    };

    // raid string → attributed faction; -1 = unmapped.
    internal static int RaidFaction(string raid)
    {
        // Null or empty input gives -1, the same result as an unrecognised raid.
        if (string.IsNullOrEmpty(raid)) return -1;
        // Matching ignores case because of the lowercasing, and the first test that matches wins,
        // so the order of these lines decides overlapping names.
        string s = raid.ToLowerInvariant();
        // "eikthyr" is tested first and gives 11, the faction that the creature map gives to Neck.
        if (s.Contains("eikthyr")) return 11;
        if (s.Contains("elder") || s.Contains("greydwarf")) return 0;
        if (s.Contains("troll")) return 1;
        if (s.Contains("skeleton") || s.Contains("ghost") || s.Contains("draugr")) return 2;
        if (s.Contains("bonemass") || s.Contains("blob") || s.Contains("surtling")) return 3;
        // All of these names go to Beasts (13). For example, "wolfraid" matches "wolf".
        if (s.Contains("wolves") || s.Contains("wolf") || s.Contains("moder") || s.Contains("bat") || s.Contains("drake")) return 13;
        if (s.Contains("goblin") || s.Contains("fuling")) return 5;
        if (s.Contains("seeker") || s.Contains("gjall") || s.Contains("tick")) return 8;
        if (s.Contains("charred") || s.Contains("ash") || s.Contains("morgen")) return 10;
        // Example: "army_troll" fails every test above the troll line and returns 1.
        return -1;
    }

    internal static readonly string[] BossKeys =
        { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
          "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

    internal static readonly (string, double)[][] IndexPremium =
    {
        new[] { ("ODIN", 0.040), ("*", -0.030), ("DRGR", 0.030) },
        new[] { ("*", 0.025), ("HALD", 0.030), ("GREY", 0.020) },
        new[] { ("RAVN", 0.030), ("SERP", 0.030), ("HALD", 0.015) },
        new[] { ("MEAD", 0.030), ("NECK", 0.060) },
    };

    // per-tick decay with a half-life of HalfLifeTicks.
    internal static readonly double Decay = Math.Pow(0.5, 1.0 / HalfLifeTicks);
    internal static readonly int[] HalfLives = { 24, 48, 96, 144, 192, 288 };

    // biome bits, in index order
    internal static readonly int[] BiomeBits =
        { 1, 8, 2, 4, 16, 512, 32, 64, 256 };

    internal static readonly int[] BiomesKnownAfterBoss =
        { 2, (1 << 2) | (1 << 8), 1 << 3, 1 << 4, 1 << 5, 1 << 6, 1 << 7 };

    /// <summary>
    /// Returns the position of an exact bit value, so 512 gives 5. A value with several bits set,
    /// such as 3, matches no entry and gives -1.
    /// </summary>
    internal static int BiomeIndex(int biomeBit)
    {
        for (int i = 0; i < BiomeBits.Length; i++) if (BiomeBits[i] == biomeBit) return i;
        return -1;
    }

    // Normalized 0-100. tanh squashes so the display never runs off the top.
    internal static double Gauge(double raw) => 100.0 * Math.Tanh(Math.Max(0.0, raw) / IdxScale);

    /// <summary>
    /// Returns the faction of the first CreatureMap entry found anywhere in the prefab name,
    /// ignoring case. "Greydwarf_Elite" gives 0. "SeekerQueen" stops at its own entry with -1,
    /// before "Seeker" can claim it for 8. Null, empty or unmatched names give -1.
    /// </summary>
    internal static int Faction(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return -1;
        foreach (var (sub, f) in CreatureMap)
            if (prefab.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0) return f;
        return -1;
    }

    // faction → its stock symbol
    internal static readonly string[] FactionSym =
        { "GREY", "TROL", "DRGR", "BOGW", "SERP", "FULN", "LOX", "DVRG", "QUEN", "ASKS", "FADR", "NECK", "MEAD", "HILD" };

    // persist weight and heavy-listener class per record kind.
    internal static void Shape(WKind k, out double persist, out int hlClass)
    {
        // Kinds with no case of their own, such as Kills and Activity, fall to the default and get
        // zero persistence and class 0.
        switch (k)
        {
            case WKind.BossDown:  persist = 0.6; hlClass = 5; break;
            case WKind.RaidStart: persist = 0;   hlClass = 1; break;
            case WKind.RaidEnd:   persist = 0.4; hlClass = 3; break;
            case WKind.Death:     persist = 0.1; hlClass = 2; break;
            case WKind.Discovery: persist = 0.5; hlClass = 4; break;
            case WKind.Tame:      persist = 0.3; hlClass = 2; break;
            case WKind.Chain:     persist = 0.4; hlClass = 3; break;
            default:              persist = 0;   hlClass = 0; break;
        }
    }

    // Turns a record into per-stock impulses (Stock -1 = whole market).
    // When `idx` is non-null it receives the record's index contributions.
    internal static List<Fx> Effects(WorldRecord r, double[] idx)
    {
        // The capacity of 6 only presizes the list; a record can add more entries than that.
        var l = new List<Fx>(6);
        // The array is cleared because IndexAt and RagnarokCause reuse it for every record. Slots
        // that a kind does not set must read as zero, not keep the previous record's values.
        if (idx != null) Array.Clear(idx, 0, IdxCount);
        // Negative amounts are clamped to zero, so logv is never negative and the scaled impulses
        // below keep their signs.
        double amt = Math.Max(0, r.Amount);
        // Example: an amount of 100 gives ln(101) ≈ 4.615.
        double logv = Math.Log(1 + amt);
        // f keeps A only when A is a real faction id; the sentinels and other large values become
        // -1, and AddFaction then adds nothing.
        int f = r.A < FactionCount ? r.A : -1;

        switch (r.Kind)
        {
            case WKind.BossDown:
                Add(l, "MEAD", 0.05); Add(l, "RAVN", 0.03);
                AddMarket(l, 0.015); Add(l, "ODIN", -0.02);
                // A here selects one of seven bosses, 0 to 6. Any other value gets only the
                // impulses common to every boss kill above.
                switch (r.A)
                {
                    case 0: Add(l, "NECK", -0.12); Add(l, "HALD", 0.04); break;
                    case 1: Add(l, "GREY", -0.18); Add(l, "TROL", 0.05); Add(l, "HALD", 0.03); break;
                    case 2: Add(l, "DRGR", -0.15); Add(l, "BOGW", 0.06); break;
                    case 3: Add(l, "HILD", 0.06); Add(l, "SERP", 0.04); break;
                    case 4: Add(l, "FULN", -0.20); Add(l, "LOX", 0.06); break;
                    case 5: Add(l, "QUEN", -0.20); Add(l, "DVRG", 0.08); break;
                    case 6: Add(l, "FADR", -0.20); Add(l, "ASKS", 0.05); AddMarket(l, 0.015); break;
                }
                // A boss kill lowers Threat and raises Glory and Expansion. IndexAt never lets a
                // level fall below zero, so the -40 can only cancel existing threat.
                if (idx != null) { idx[Threat] = -40; idx[Glory] = 60; idx[Expansion] = 25; }
                break;
            case WKind.RaidStart:
                AddFaction(l, f, 0.05); Add(l, "ODIN", 0.02); AddMarket(l, -0.015); Add(l, "RAVN", 0.02);
                if (idx != null) idx[Threat] = 45;
                break;
            case WKind.RaidEnd:
                // Amount carries the outcome. Zero takes the first branch, where the attacker
                // faction's stock falls. A positive amount takes the second, where the raided
                // faction's stock rises.
                if (r.Amount == 0)
                {   // A=attacker faction here
                    AddFaction(l, f, -0.09); AddMarket(l, 0.020);
                    Add(l, "MEAD", 0.03); Add(l, "ODIN", -0.015);
                    if (idx != null) { idx[Threat] = -35; idx[Glory] = 25; }
                }
                else
                {   // A=raided faction here
                    AddFaction(l, f, 0.04); Add(l, "DRGR", 0.03);
                    AddMarket(l, -0.010); Add(l, "ODIN", 0.010);
                    if (idx != null) idx[Threat] = 15;
                }
                break;
            case WKind.Death:
                // Environmental and PvP deaths have no faction, so they move only fixed stocks.
                // Every death, of any kind, adds 14 to Threat.
                if (r.A == EnvDeath) { Add(l, "DRGR", 0.015); Add(l, "RAVN", 0.010); }
                else if (r.A == PvpDeath) { Add(l, "RAVN", 0.020); Add(l, "MEAD", 0.010); }
                else { AddFaction(l, f, 0.025); Add(l, "DRGR", 0.020); Add(l, "ODIN", 0.006); Add(l, "RAVN", 0.008); }
                if (idx != null) idx[Threat] = 14;
                break;
            case WKind.Kills:
                // Kill impulses grow with the log of the count and are capped. Example: 20
                // wildlife kills give ln(21) × 0.003 ≈ 0.0091, so MEAD rises about 0.91%. 50 kills
                // give 0.0118, which the cap holds at 0.010.
                if (f == Wildlife) { Add(l, "MEAD", Math.Min(0.010, 0.003 * logv)); }
                else if (f == Beasts) { Add(l, "HILD", Math.Min(0.010, 0.003 * logv)); }
                else { AddFaction(l, f, -Math.Min(0.015, 0.005 * logv)); }
                // Example: 40 kills set Glory to min(30, 40) = 30 and Threat to -min(15, 12) =
                // -12.
                if (idx != null) { idx[Glory] = Math.Min(30, amt); idx[Threat] = -Math.Min(15, amt * 0.3); }
                break;
            case WKind.Activity:
                // A is read as an Act value here. Act values with no case below produce no
                // impulses and leave every index slot at zero.
                switch ((Act)r.A)
                {
                    case Act.Build:
                        // Example: a build amount of 100 gives 0.0035 × 4.615 ≈ 0.016, capped to
                        // 0.012 for GREY. TROL gets 0.0115, capped to 0.008, and Prosperity
                        // becomes min(30, 40) = 30.
                        Add(l, "GREY", Math.Min(0.012, 0.0035 * logv));
                        Add(l, "TROL", Math.Min(0.008, 0.0025 * logv));
                        if (idx != null) idx[Prosperity] = Math.Min(30, amt * 0.4);
                        break;
                    case Act.Mine:
                        Add(l, "HALD", Math.Min(0.008, 0.002 * logv));
                        Add(l, "DVRG", Math.Min(0.012, 0.003 * logv));
                        if (idx != null) idx[Prosperity] = Math.Min(25, amt * 0.15);
                        break;
                    case Act.Sail:
                        Add(l, "SERP", Math.Min(0.012, 0.0035 * logv));
                        Add(l, "HALD", Math.Min(0.005, 0.0015 * logv));
                        if (idx != null) idx[Expansion] = Math.Min(30, amt * 0.5);
                        break;
                    case Act.Fish:
                        Add(l, "LOX", Math.Min(0.01, 0.003 * logv));
                        if (idx != null) idx[Prosperity] = Math.Min(10, amt * 0.8);
                        break;
                    case Act.Mead:
                        Add(l, "MEAD", Math.Min(0.015, 0.005 * logv));
                        if (idx != null) idx[Glory] = Math.Min(10, amt * 2);
                        break;
                    case Act.TradeHaldor:
                    case Act.TradeHildir:
                    case Act.TradeWitch:
                        // Trade amounts are first divided by 50. Example: 500 gives ln(11) ≈
                        // 2.398, an impulse of 0.012, and Prosperity min(20, 10) = 10.
                        double g = Math.Log(1 + amt / 50.0);
                        // This compares the raw byte A against the two named trade values; any
                        // other trade value lands on BOGW.
                        string s = r.A == (byte)Act.TradeHaldor ? "HALD" : r.A == (byte)Act.TradeHildir ? "HILD" : "BOGW";
                        Add(l, s, Math.Min(0.015, 0.005 * g));
                        if (idx != null) idx[Prosperity] = Math.Min(20, amt / 50.0);
                        break;
                }
                break;
            case WKind.Discovery:
                Add(l, "RAVN", 0.02); Add(l, "HALD", 0.02);
                // Every discovery pays RAVN and HALD. For A = 7, RAVN gets a second 0.02 entry,
                // and the two entries stay in the list as separate impulses.
                switch (r.A)
                {
                    case 1: Add(l, "GREY", 0.03); Add(l, "TROL", 0.03); break;
                    case 2: Add(l, "BOGW", 0.05); Add(l, "DRGR", 0.03); break;
                    case 3: Add(l, "HILD", 0.05); break;
                    case 4: Add(l, "FULN", 0.04); Add(l, "LOX", 0.04); break;
                    case 5: Add(l, "DVRG", 0.06); Add(l, "QUEN", 0.04); break;
                    case 6: Add(l, "FADR", 0.06); Add(l, "ASKS", 0.04); break;
                    case 7: Add(l, "ODIN", 0.03); Add(l, "RAVN", 0.02); break;
                    case 8: Add(l, "SERP", 0.05); break;
                }
                if (idx != null) idx[Expansion] = 35;
                break;
            case WKind.Tame:
                // Tame records with A outside 0 to 3 add no stock impulse, but they still add to
                // Expansion and Prosperity.
                switch (r.A)
                {
                    case 0: Add(l, "LOX", 0.03); break;
                    case 1: Add(l, "ASKS", 0.03); break;
                    case 2: Add(l, "HILD", 0.015); break;
                    case 3: Add(l, "MEAD", 0.010); break;
                }
                if (idx != null) { idx[Expansion] = 8; idx[Prosperity] = 4; }
                break;
            case WKind.Chain:
                switch ((ChainType)r.A)
                {
                    case ChainType.Vengeance:
                        // For Vengeance, the faction comes from Amount, not A. AddFaction drops
                        // any value outside 0 to 13.
                        AddFaction(l, r.Amount, -0.07); Add(l, "MEAD", 0.03);
                        if (idx != null) { idx[Glory] = 15; idx[Threat] = -10; }
                        break;
                    case ChainType.Rebuild:
                        Add(l, "GREY", 0.04); Add(l, "TROL", 0.03); AddMarket(l, 0.010);
                        if (idx != null) { idx[Prosperity] = 15; idx[Threat] = -15; }
                        break;
                    case ChainType.Feast:
                        Add(l, "MEAD", 0.06); Add(l, "RAVN", 0.02);
                        if (idx != null) idx[Glory] = 10;
                        break;
                    case ChainType.Ravens:
                        Add(l, "RAVN", 0.05); Add(l, "ODIN", 0.03); AddMarket(l, -0.025);
                        if (idx != null) idx[Threat] = 20;
                        break;
                    case ChainType.OreRush:
                        Add(l, "DVRG", 0.05); Add(l, "HALD", 0.04); Add(l, "GREY", -0.03);
                        if (idx != null) idx[Prosperity] = 20;
                        break;
                    case ChainType.Heroes:
                        AddMarket(l, 0.030); Add(l, "ODIN", -0.020); Add(l, "MEAD", 0.030);
                        if (idx != null) { idx[Threat] = -25; idx[Glory] = 25; }
                        break;
                    case ChainType.SeaRoute:
                        Add(l, "SERP", 0.06); Add(l, "HALD", 0.03);
                        if (idx != null) idx[Expansion] = 20;
                        break;
                    case ChainType.Ragnarok:
                        // Ragnarok is the only chain that pushes the market down by 4% and ODIN up
                        // by 5%. Its Threat contribution is small, so the chain does not keep
                        // feeding its own trigger.
                        AddMarket(l, -0.040); Add(l, "ODIN", 0.050); Add(l, "NECK", -0.080);
                        if (idx != null) idx[Threat] = 10;
                        break;
                }
                break;
        }
        // A kind with no case here returns an empty list, and idx, when given, stays all zero.
        return l;

        // Impulses are stored as log returns, Imp = ln(1 + pct). A +5% becomes about 0.0488 and a
        // -20% about -0.2231. A symbol that StockIndex cannot find, or a zero pct, adds nothing.
        void Add(List<Fx> x, string sym, double pct) { int i = StockIndex(sym); if (i >= 0 && pct != 0) x.Add(new Fx { Stock = i, Imp = Math.Log(1 + pct) }); }
        // Stock -1 marks a market-wide impulse. Its pct is converted to a log return in the same
        // way as Add.
        void AddMarket(List<Fx> x, double pct) { if (pct != 0) x.Add(new Fx { Stock = -1, Imp = Math.Log(1 + pct) }); }
        // The bounds check makes f = -1 and sentinel factions silently add nothing.
        void AddFaction(List<Fx> x, int fi, double pct) { if (fi >= 0 && fi < FactionCount) Add(x, FactionSym[fi], pct); }
    }

    /// <summary>
    /// Looks the symbol up in Stocks; a symbol not listed there gives -1, which Add then drops.
    /// </summary>
    static int    StockIndex(string sym) => Stocks.IndexOf(sym);
    /// <summary>
    /// Clamps v into [-cap, cap]. For example, Cap(0.3, 0.2) is 0.2 and Cap(-0.5, 0.2) is -0.2.
    /// </summary>
    static double Cap(double v, double cap) => Math.Max(-cap, Math.Min(cap, v));

    // the decayed index levels at tick t
    internal static double[] IndexAt(List<WorldRecord> recs, int t)
    {
        // r holds the running level of each slot, and e receives each record's contributions from
        // Effects.
        var r = new double[IdxCount];
        var e = new double[IdxCount];
        // Starting at tick 0 does no harm, because the first decay only multiplies levels that are
        // still zero.
        int last = 0;
        foreach (var x in recs)
        {
            // Records after t are skipped rather than ending the loop, so a list that is not in
            // order still gives the right set of records.
            if (x.Tick > t) continue;
            // Levels are decayed over the gap since the last record before the new contribution is
            // added. A record older than `last` gets a factor of 1.
            double d = Math.Pow(Decay, Math.Max(0, x.Tick - last));
            Effects(x, e);
            // Each slot is clamped at zero after every record, so negative contributions only wear
            // down existing levels and never build up a debt.
            for (int i = 0; i < IdxCount; i++) r[i] = Math.Max(0, r[i] * d + e[i]);
            last = Math.Max(last, x.Tick);
        }
        // The final decay runs from the last counted record up to t. Example: Threat 45 at tick
        // 100, read at t = 244, is halved to 22.5, which is a gauge of about 27.4.
        double dd = Math.Pow(Decay, Math.Max(0, t - last));
        for (int i = 0; i < IdxCount; i++) r[i] *= dd;
        return r;
    }

    // Sum of Amount (a count for deaths and discoveries) of matching records
    // in (from, to].
    static double Sum(List<WorldRecord> L, WKind kind, int a, int from, int to)
    {
        // Counts matching records with from < Tick ≤ to. For Death and Discovery it counts
        // records; for the other kinds it adds up Amount.
        double s = 0;
        for (int i = L.Count - 1; i >= 0; i--)
        {
            var r = L[i];
            // Records newer than the window are skipped, so the walk can begin at the end of the
            // list.
            if (r.Tick > to) continue;
            if (r.Tick <= from)
            {
                // Records older than the window are passed over until one is more than two days
                // before from; then the walk stops. This assumes the ticks are close to ascending
                // order.
                if (r.Tick < from - 2 * Day) break;
                continue;
            }
            if (r.Kind != kind) continue;
            // Passing a = -1 matches every A value.
            if (a >= 0 && r.A != a) continue;
            s += r.Kind == WKind.Death || r.Kind == WKind.Discovery ? 1 : r.Amount;
        }
        return s;
    }

    // One chain of a type per cause, forever.
    static bool Fired(List<WorldRecord> L, ChainType t, int causeId)
    {
        // Searches the whole list for a Chain record of this type whose Cause is this id. A cause
        // that has fired once is therefore never offered again, however old it is.
        for (int i = L.Count - 1; i >= 0; i--)
        {
            var r = L[i];
            if (r.Kind == WKind.Chain && r.A == (byte)t && r.Cause == causeId) return true;
        }
        return false;
    }
    /// <summary>
    /// Tells whether a chain of this type fired at or after `since`, so a chain like this cannot
    /// fire again within a cooldown window.
    /// </summary>
    static bool FiredSince(List<WorldRecord> L, ChainType t, int since, List<ChainProgress> res = null)
    {
        // A chain due in this same pass counts as fired too.
        if (res != null && res.Exists(p => p.Type == t)) return true;
        // The walk ends at the first record older than `since`, so only the recent tail of the
        // list is scanned.
        for (int i = L.Count - 1; i >= 0; i--)
        {
            var r = L[i];
            if (r.Tick < since) break;
            if (r.Kind == WKind.Chain && r.A == (byte)t) return true;
        }
        return false;
    }

    // Open chain opportunities up to `now`; with `fire` set, the chains that
    // are complete and due instead.
    internal static List<ChainProgress> Chains(List<WorldRecord> L, int now, bool fire)
    {
        // In progress mode (fire false), the result holds open chains that are not yet complete
        // and not yet past their deadline. In fire mode it holds complete chains that are due.
        // Ravens, OreRush and Heroes are only checked in fire mode, with a fixed have equal to
        // need.
        var res = new List<ChainProgress>();
        for (int i = L.Count - 1; i >= 0; i--)
        {
            var c = L[i];
            // Only records from the last two days can open chains; the walk stops at the first
            // record older than that.
            if (c.Tick < now - 2 * Day) break;
            if (c.Tick > now) continue;
            switch (c.Kind)
            {
                case WKind.RaidEnd:
                case WKind.Death:
                    if (c.A < FactionCount && c.A != WorldRules.Wildlife && c.A != WorldRules.Beasts)
                    {   // wildlife and beasts do not open this chain
                        if (c.Kind == WKind.Death || c.Amount > 0) // A=raided faction
                        {
                            // Vengeance counts kills of the same faction from just after the death
                            // or raid end up to a day later, and needs 6. Example: a death at tick
                            // 1000 with 6 such kills by tick 1050 fires at any time until tick
                            // 1097.
                            Check(res, L, ChainType.Vengeance, c, Sum(L, WKind.Kills, c.A, c.Tick, Math.Min(now, c.Tick + Day)), 6, c.Tick + Day, now, fire, c.A);
                        }
                    }
                    // a raid's end opens the rebuild
                    if (c.Kind == WKind.RaidEnd)
                    {
                        // Rebuild adds up Build amounts from the day after the raid ends and needs
                        // 40 before the deadline.
                        Check(res, L, ChainType.Rebuild, c, Sum(L, WKind.Activity, (int)Act.Build, c.Tick, Math.Min(now, c.Tick + Day)), 40, c.Tick + Day, now, fire);
                    }
                    if (c.Kind == WKind.RaidEnd && c.Amount == 0) // A=attacker faction
                    {
                        // Feast needs three mead activity records, or a total mead Amount of 3,
                        // within 24 ticks of the raid end.
                        Check(res, L, ChainType.Feast, c, Sum(L, WKind.Activity, (int)Act.Mead, c.Tick, Math.Min(now, c.Tick + 24)), 3, c.Tick + 24, now, fire);
                    }
                    // three deaths within a day bring the ravens
                    if (c.Kind == WKind.Death && fire && !FiredSince(L, ChainType.Ravens, c.Tick - Day, res) &&
                        Sum(L, WKind.Death, -1, c.Tick - Day, c.Tick) >= 3)
                        Check(res, L, ChainType.Ravens, c, 3, 3, c.Tick, now, true);
                    break;
                case WKind.BossDown:
                    // a boss kill opens the feast too
                    Check(res, L, ChainType.Feast, c, Sum(L, WKind.Activity, (int)Act.Mead, c.Tick, Math.Min(now, c.Tick + 24)), 3, c.Tick + 24, now, fire);
                    break;
                case WKind.Activity:
                    // OreRush needs at least 150 mined within the day up to and including this
                    // mining record, and no OreRush in the last two days. Its deadline is the
                    // record's own tick, so it only fires when `now` is that tick or one after.
                    if (c.A == (byte)Act.Mine && fire && !FiredSince(L, ChainType.OreRush, c.Tick - 2 * Day, res) &&
                        Sum(L, WKind.Activity, (int)Act.Mine, c.Tick - Day, c.Tick) >= 150)
                        Check(res, L, ChainType.OreRush, c, 150, 150, c.Tick, now, true);
                    break;
                case WKind.Kills:
                    // 60 slain and none fallen within a day
                    if (fire && !FiredSince(L, ChainType.Heroes, c.Tick - 2 * Day, res) &&
                        Sum(L, WKind.Kills, -1, c.Tick - Day, c.Tick) >= 60 &&
                        Sum(L, WKind.Death, -1, c.Tick - Day, c.Tick) == 0)
                        Check(res, L, ChainType.Heroes, c, 60, 60, c.Tick, now, true);
                    break;
                case WKind.Discovery:
                    // a discovery reached by sailing opens the sea route
                    if (c.A != 0)
                    {
                        // Sailing is added up over the 24 ticks before the discovery, ending at
                        // the discovery itself. At least 20 opens the route.
                        double sailed = Sum(L, WKind.Activity, (int)Act.Sail, c.Tick - 24, c.Tick);
                        if (sailed >= 20)
                            Check(res, L, ChainType.SeaRoute, c, sailed, 20, c.Tick, now, fire);
                    }
                    break;
            }
        }
        // In progress mode, one type can appear several times if several records opened it. In
        // fire mode, FiredSince's check of res stops a second Ravens, OreRush or Heroes entry
        // within one pass.
        return res;
    }

    static void Check(List<ChainProgress> res, List<WorldRecord> L, ChainType t, WorldRecord c,
                      double have, double need, int deadline, int now, bool fire, int faction = -1)
    {
        // A chain that has already fired for this cause record is never reported again, in either
        // mode.
        if (Fired(L, t, c.Id)) return;
        bool done = have >= need;
        if (fire)
        {
            // Fire mode allows one tick past the deadline. Example: a Feast caused at tick 500 has
            // deadline 524; with have 3 it still fires at now = 525, but not at 526.
            if (done && now <= deadline + 1) res.Add(new ChainProgress { Type = t, Cause = c, Have = have, Need = need, Deadline = deadline, Faction = faction });
        }
        else if (!done && now < deadline)
            res.Add(new ChainProgress { Type = t, Cause = c, Have = have, Need = need, Deadline = deadline, Faction = faction });
    }

    // Threat gauge at 80 or more and no Ragnarok in the last three days: the
    // most recent Threat-raising record (searched back about a day) is the cause.
    internal static WorldRecord RagnarokCause(List<WorldRecord> L, int now)
    {
        // An empty list, or a Ragnarok within the last 288 ticks, rules it out before any index is
        // computed.
        if (L.Count == 0 || FiredSince(L, ChainType.Ragnarok, now - 3 * Day)) return null;
        // A gauge of 80 needs a raw Threat of about 87.9. Two raid starts close together give 90
        // before decay.
        if (Gauge(IndexAt(L, now)[Threat]) < 80.0) return null;
        var e = new double[IdxCount];
        for (int i = L.Count - 1; i >= 0; i--)
        {
            // Records are checked newest first. The array is cleared and refilled on each call, so
            // e always holds only this record's contributions.
            Effects(L[i], e);
            if (e[Threat] > 0) return L[i];               // most recent Threat-raising record
            // The record that crosses the one-day line is still checked before the walk stops.
            if (L[i].Tick < now - Day) break;
        }
        return null;
    }

    // A record after the opening tick, no later than the close and within a
    // day of the opening, that names the player and moved the stock at least
    // 2% in the trade's direction.
    internal static WorldRecord InsiderRecord(int stock, int dir, long openTick, long closeTick, long player)
    {
        // A player id of 0 never matches a record, so the search is skipped.
        if (player == 0) return null;
        // Reads the shared record list, newest first. The break below assumes it is in ascending
        // tick order.
        var recs = WorldData.Records;
        for (int i = recs.Count - 1; i >= 0; i--)
        {
            var r = recs[i];
            if (r.Tick > closeTick) continue;
            // The first record at or before the opening tick ends the search, because everything
            // older can only be further back.
            if (r.Tick <= openTick) break;
            if (r.Tick - openTick > Day) continue;
            // The player must be one of the record's listed actors.
            if (Array.IndexOf(r.Actors, player) < 0) continue;
            // Imp is a log return, and dir is compared with its sign, so dir should be +1 or -1.
            // Example: a +3% impulse is ln(1.03) ≈ 0.0296 and matches a long trade, with dir +1.
            foreach (var f in Effects(r, null))
                if (f.Stock == stock && Math.Abs(f.Imp) >= 0.02 && Math.Sign(f.Imp) == dir) return r;
        }
        return null;
    }

    // The newest record after `now` with an impulse of at least 1% on the
    // stock or on the whole market.
    internal static WorldRecord PendingFor(int stock, long now)
    {
        // Only records strictly after `now` are examined; the first record at or before it ends
        // the walk.
        var recs = WorldData.Records;
        for (int i = recs.Count - 1; i >= 0; i--)
        {
            var r = recs[i];
            if (r.Tick <= now) break;
            // Market-wide impulses count for every stock. For example, a RaidStart's -1.5% market
            // entry, ln(0.985) ≈ -0.0151, passes the 0.01 test for any stock.
            foreach (var f in Effects(r, null))
                if (f.Stock == stock || f.Stock < 0)
                    if (Math.Abs(f.Imp) >= 0.01) return r;
        }
        return null;
    }
}
