/*
 * Turns WorldRecord events into display text: a hex color, a short tag and a headline, each chosen
 * by the record's Kind and then by its A and Amount fields. Every visible string is built as a
 * Russian and an English variant passed to Texts.T, and lookup tables for factions, bosses, biomes
 * and tamed animals are indexed by A with fallbacks for out-of-range values. Chain records also
 * get a name, a goal line and a reward line. The reward and MaxImpact both ask WorldRules.Effects
 * for a record's Fx list, and Chips sums that list per stock into colored percentage chips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace YggdrasilExchange
{
    /// <summary>
    /// Color, Tag and Headline each switch on this, and a value missing from their switches gets
    /// white, an empty tag and an empty headline.
    /// </summary>
    internal enum WKind : byte
    {
        BossDown, RaidStart, RaidEnd, Death, Kills, Activity, Discovery, Tame, Chain
    }

    /// <summary>
    /// Headline reads this from a record's A byte when Kind is Activity. Sail amounts are tenths of
    /// a kilometre, and the three Trade values are coin amounts shown through Texts.Coins.
    /// </summary>
    internal enum Act : byte
    {
        Build, Mine, Sail, Fish, Mead,
        TradeHaldor, TradeHildir, TradeWitch
    }

    /// <summary>
    /// Chain records carry this in A. In Headline only Vengeance also reads Amount, using it as a
    /// faction index, and ChainGoal has goal text only for the first three values.
    /// </summary>
    internal enum ChainType : byte
    {
        Vengeance,
        Rebuild,
        Feast,
        Ravens,
        OreRush,
        Heroes,
        SeaRoute,
        Ragnarok
    }

    internal static class WorldText
    {
        /// <summary>
        /// FacRu and FacEn are parallel and must keep the same length and order. Headline takes
        /// WorldRules.FactionCount as their length, and the Kills branch relies on 12 and 13 being
        /// game and beasts.
        /// </summary>
        private static readonly string[] FacRu = { "грейдварфы", "тролли", "нежить", "болотные твари", "морские змеи", "фулинги", "локсы", "двергры", "искатели", "асксвины", "обугленные", "некки", "дичь", "звери" };
        private static readonly string[] FacEn = { "greydwarfs", "trolls", "the undead", "swamp horrors", "sea serpents", "fulings", "lox", "dvergr", "seekers", "asksvin", "the charred", "necks", "game animals", "beasts" };

        /// <summary>
        /// Bounds are checked against FacRu alone, so FacEn must be at least as long. A negative or
        /// too large index, including the -1 that Headline passes for out-of-range A, yields the
        /// unknown-faction word.
        /// </summary>
        internal static string Faction(int f)
        {
            if (f < 0 || f >= FacRu.Length) return Texts.T("неизвестные", "someone");
            return Texts.IsRu ? FacRu[f] : FacEn[f];
        }

        /// <summary>
        /// Upper-cases only the first character, and null or empty input comes back unchanged; for
        /// example "the undead" becomes "The undead".
        /// </summary>
        private static string Cap1(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        private static readonly string[] BossRu = { "Эйктюр", "Древний", "Масса костей", "Модер", "Яглут", "Королева", "Фейдер" };
        private static readonly string[] BossEn = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        /// <summary>
        /// BossDown headlines pass A straight here without the FactionCount clipping, so an unknown
        /// boss index shows "?" in both languages.
        /// </summary>
        private static string Boss(int i) => i < 0 || i >= BossRu.Length ? "?" : (Texts.IsRu ? BossRu[i] : BossEn[i]);

        private static readonly string[] BiomeRu = { "Луга", "Чёрный лес", "Болото", "Горы", "Равнины", "Туманные земли", "Пепельные земли", "Глубокий север", "Океан" };
        private static readonly string[] BiomeEn = { "the Meadows", "the Black Forest", "the Swamp", "the Mountains", "the Plains", "the Mistlands", "the Ashlands", "the Deep North", "the Ocean" };

        internal static string Biome(int i) => i < 0 || i >= BiomeRu.Length ? "?" : (Texts.IsRu ? BiomeRu[i] : BiomeEn[i]);

        /// <summary>
        /// Headline's Tame branch checks only the upper bound, and an index past the end gets the
        /// same generic beast wording as the last entry.
        /// </summary>
        private static readonly string[] TameRu = { "локса", "асксвина", "волка", "кабана", "зверя" };
        private static readonly string[] TameEn = { "a lox", "an asksvin", "a wolf", "a boar", "a beast" };

        /// <summary>
        /// A null or empty Name is shown as "Someone" or its Russian counterpart.
        /// </summary>
        private static string Who(WorldRecord r) => string.IsNullOrEmpty(r.Name) ? Texts.T("Кто-то", "Someone") : r.Name;

        internal static string Color(WorldRecord r)
        {
            switch (r.Kind)
            {
                case WKind.BossDown: return "#ffc850";
                case WKind.RaidStart: return "#ff6050";
                // Amount holds the lives lost in the raid, so zero means green and any loss means
                // orange; Tag and Headline split on the same test.
                case WKind.RaidEnd: return r.Amount == 0 ? "#73e06b" : "#ff9a50";
                case WKind.Death: return "#ff6050";
                case WKind.Kills: return "#e8a070";
                case WKind.Activity: return "#d8c8a0";
                case WKind.Discovery: return "#6ec8ff";
                case WKind.Tame: return "#9ee06b";
                case WKind.Chain: return "#c88cff";
            }
            return "#ffffff";
        }

        internal static string Tag(WorldRecord r)
        {
            switch (r.Kind)
            {
                case WKind.BossDown: return Texts.T("БОСС ПОВЕРЖЕН", "BOSS DOWN");
                case WKind.RaidStart: return Texts.T("НАБЕГ", "RAID");
                case WKind.RaidEnd: return r.Amount == 0 ? Texts.T("НАБЕГ ОТБИТ", "RAID REPELLED") : Texts.T("НАБЕГ: ПОТЕРИ", "RAID: LOSSES");
                case WKind.Death: return Texts.T("ГИБЕЛЬ", "DEATH");
                case WKind.Kills: return Texts.T("ОХОТА", "HUNT");
                case WKind.Activity: return Texts.T("ДЕЛА", "WORK");
                case WKind.Discovery: return Texts.T("ОТКРЫТИЕ", "DISCOVERY");
                case WKind.Tame: return Texts.T("ПРИРУЧЕНИЕ", "TAMED");
                case WKind.Chain: return Texts.T("ЦЕПОЧКА", "CHAIN");
            }
            return "";
        }

        internal static string Headline(WorldRecord r)
        {
            // A values at or beyond FactionCount become -1. With the 14 faction entries, A = 14
            // gives f = -1, so fn is the unknown word and the raid branches switch to their
            // generic wording.
            int f = r.A < WorldRules.FactionCount ? r.A : -1;
            string fn = Faction(f);
            switch (r.Kind)
            {
                case WKind.BossDown:
                    return Texts.T(Boss(r.A) + " повержен! По тавернам льётся мёд, рынок ликует",
                                   Boss(r.A) + " has fallen! Mead flows in every tavern, the market cheers");
                case WKind.RaidStart:
                    return f >= 0
                        ? Texts.T(Cap1(fn) + " идут на поселение! Инвесторы бегут в облигации", Cap1(fn) + " march on the settlement! Investors flee into bonds")
                        : Texts.T("На поселение напали! Инвесторы бегут в облигации", "The settlement is under attack! Investors flee into bonds");
                case WKind.RaidEnd:
                    // Amount is the number of lives lost and is printed in the text, for example
                    // "The raid cost lives (2)".
                    if (r.Amount != 0)
                        return Texts.T("Набег стоил жизней (" + r.Amount + "). " + Cap1(f < 0 ? "враги" : fn) + " празднуют",
                                       "The raid cost lives (" + r.Amount + "). " + Cap1(f < 0 ? "the raiders" : fn) + " celebrate");
                    return Texts.T("Набег отбит без потерь! " + Cap1(f < 0 ? "враги" : fn) + " теряют репутацию",
                                   "Raid repelled without losses! " + Cap1(f < 0 ? "the raiders" : fn) + " lose face");
                case WKind.Death:
                    // The two special death causes are tested before the faction fallback. Any
                    // other A is named through fn, which is the unknown word when A is not a
                    // faction index.
                    if (r.A == WorldRules.EnvDeath) return Texts.T(Who(r) + " погиб нелепой смертью. Вестник Хугина в восторге",
                                                   Who(r) + " died a silly death. The Huginn Herald is thrilled");
                    if (r.A == WorldRules.PvpDeath) return Texts.T(Who(r) + " пал в дуэли. Таверны принимают ставки",
                                                   Who(r) + " fell in a duel. Taverns take bets");
                    return Texts.T(Who(r) + " пал. Виновники: " + fn + ". Драугр-Ипотека открывает новый счёт",
                                   Who(r) + " has fallen to " + fn + ". Draugr Mortgage opens a new account");
                case WKind.Kills:
                    if (r.A == WorldRules.Wildlife) return Texts.T(Who(r) + ": добыто дичи, голов: " + r.Amount + ". Пиры обеспечены",
                                                  Who(r) + ": game hunted: " + r.Amount + ". Feasts are secured");
                    if (r.A == WorldRules.Beasts) return Texts.T(Who(r) + ": добыто шкур зверей: " + r.Amount + ". Хильдир шьёт новую коллекцию",
                                                  Who(r) + ": beast pelts taken: " + r.Amount + ". Hildir sews a new collection");
                    // Any A other than Wildlife or Beasts is taken as a faction, and its name is
                    // printed with the kill count.
                    return Texts.T(Who(r) + ": убито " + r.Amount + " (" + fn + "). Минус рабочие руки",
                                   Who(r) + ": " + fn + " slain: " + r.Amount + ". Fewer hands at work");
                case WKind.Activity:
                    // An A value with no matching case breaks out of the outer switch, and the
                    // method returns an empty headline.
                    switch ((Act)r.A)
                    {
                        case Act.Build: return Texts.T(Who(r) + ": построено деталей: " + r.Amount + ". Спрос на камень и перевозки", Who(r) + ": pieces built: " + r.Amount + ". Demand for stone and hauling");
                        case Act.Mine: return Texts.T(Who(r) + ": добыто руды: " + r.Amount + ". Кузни гудят", Who(r) + ": ore mined: " + r.Amount + ". The forges roar");
                        // Amount is in tenths of a kilometre and is printed with one decimal, so
                        // Amount 125 shows as 12.5 km.
                        case Act.Sail: return Texts.T(Who(r) + ": " + Texts.Num(r.Amount / 10.0, "0.0") + " км под парусом. Круизы в моде", Who(r) + ": " + Texts.Num(r.Amount / 10.0, "0.0") + " km under sail. Cruises are trendy");
                        case Act.Fish: return Texts.T(Who(r) + ": поймано рыбы: " + r.Amount + ". Рыбный рынок оживился", Who(r) + ": fish caught: " + r.Amount + ". The fish market wakes up");
                        case Act.Mead: return Texts.T(Who(r) + ": выпито кружек медовухи: " + r.Amount + ". Скол!", Who(r) + ": meads downed: " + r.Amount + ". Skål!");
                        case Act.TradeHaldor: return Texts.T(Who(r) + " потратил у Хальдора " + Texts.Coins(r.Amount), Who(r) + " spent " + Texts.Coins(r.Amount) + " at Haldor's");
                        case Act.TradeHildir: return Texts.T(Who(r) + " потратил у Хильдир " + Texts.Coins(r.Amount), Who(r) + " spent " + Texts.Coins(r.Amount) + " at Hildir's");
                        case Act.TradeWitch: return Texts.T(Who(r) + " потратил у Болотной ведьмы " + Texts.Coins(r.Amount), Who(r) + " spent " + Texts.Coins(r.Amount) + " at the Bog Witch's");
                    }
                    break;
                case WKind.Discovery:
                    // Biome shows "?" when A is past its nine entries, and the sentence still
                    // reads "first to set foot in ?".
                    return Texts.T(Who(r) + " первым ступил в " + Biome(r.A) + "! Новые земли, новые рынки",
                                   Who(r) + " is the first to set foot in " + Biome(r.A) + "! New lands, new markets");
                case WKind.Tame:
                    return Texts.T(Who(r) + " приручил " + (r.A < TameRu.Length ? TameRu[r.A] : "зверя"),
                                   Who(r) + " tamed " + (r.A < TameEn.Length ? TameEn[r.A] : "a beast"));
                case WKind.Chain:
                    // Vengeance takes its faction from Amount rather than A. Chain types not
                    // listed here fall through to the empty headline.
                    switch ((ChainType)r.A)
                    {
                        case ChainType.Vengeance: return Texts.T("Месть свершилась: " + Faction(r.Amount) + " поплатились", "Vengeance is done: " + Faction(r.Amount) + " paid the price");
                        case ChainType.Rebuild: return Texts.T("Поселение отстроено после набега. Камень в цене", "The settlement is rebuilt after the raid. Stone is in demand");
                        case ChainType.Feast: return Texts.T("Пир победителей! Медоварни работают на износ", "A victory feast! The mead halls run flat out");
                        case ChainType.Ravens: return Texts.T("Вороны кружат: третья смерть за сутки. Паника в тавернах", "Ravens circle: a third death in a day. Panic in the taverns");
                        case ChainType.OreRush: return Texts.T("Рудная лихорадка! Все копают руду, камень никому не нужен", "Ore rush! Everyone digs ore, nobody wants stone");
                        case ChainType.Heroes: return Texts.T("Герои Мидгарда: 60 убитых за сутки и ни одной потери", "Heroes of Midgard: 60 kills in a day and not a single loss");
                        case ChainType.SeaRoute: return Texts.T("Открыт новый морской путь. Круизы бронируют на год вперёд", "A new sea route is open. Cruises are booked a year ahead");
                        case ChainType.Ragnarok: return Texts.T("Предчувствие Рагнарёка! Угроза зашкаливает, все бегут в облигации", "A whiff of Ragnarök! Threat is off the charts, everyone runs to bonds");
                    }
                    break;
            }
            return "";
        }

        internal static string ChainName(ChainType t)
        {
            switch (t)
            {
                case ChainType.Vengeance: return Texts.T("Месть", "Vengeance");
                case ChainType.Rebuild: return Texts.T("Отстроиться", "Rebuild");
                case ChainType.Feast: return Texts.T("Пир победителей", "Victory feast");
                case ChainType.Ravens: return Texts.T("Вороны кружат", "Ravens circle");
                case ChainType.OreRush: return Texts.T("Рудная лихорадка", "Ore rush");
                case ChainType.Heroes: return Texts.T("Герои Мидгарда", "Heroes of Midgard");
                case ChainType.SeaRoute: return Texts.T("Морской путь", "Sea route");
                case ChainType.Ragnarok: return Texts.T("Рагнарёк", "Ragnarök");
            }
            return "";
        }

        /// <summary>
        /// Need is printed with the "0" format, so no decimals are shown. Chain types other than
        /// Vengeance, Rebuild and Feast have no goal and return an empty string.
        /// </summary>
        internal static string ChainGoal(ChainProgress c)
        {
            switch (c.Type)
            {
                case ChainType.Vengeance: return Texts.T("убить " + c.Need.ToString("0") + " (" + Faction(c.Faction) + ")", "slay " + c.Need.ToString("0") + " " + Faction(c.Faction));
                case ChainType.Rebuild: return Texts.T("поставить " + c.Need.ToString("0") + " деталей", "place " + c.Need.ToString("0") + " build pieces");
                case ChainType.Feast: return Texts.T("выпить " + c.Need.ToString("0") + " медовухи", "drink " + c.Need.ToString("0") + " meads");
            }
            return "";
        }

        internal static string ChainReward(ChainProgress c)
        {
            // Builds a Chain record on the fly, with the chain type in A and the chain's faction
            // in Amount, the same layout Vengeance headlines read. It asks WorldRules.Effects for
            // that record with null as the second argument and shows at most four chips.
            return Chips(WorldRules.Effects(new WorldRecord { Kind = WKind.Chain, A = (byte)c.Type, Amount = c.Faction }, null), 4);
        }

        // {тикер} {-3.2 %}
        internal static string Chips(List<Fx> fx, int max = 6)
        {
            // Sums Imp per stock index, so several effects on one stock merge into a single chip;
            // a negative key stands for the whole market rather than a stock.
            var agg = new Dictionary<int, double>();
            foreach (var e in fx)
            {
                agg.TryGetValue(e.Stock, out double v);
                agg[e.Stock] = v + e.Imp;
            }
            var list = new List<string>();
            // Chips are ordered by the absolute size of their summed impact, so a large loss ranks
            // above a small gain, and anything past max is dropped.
            foreach (var kv in agg.OrderByDescending(k => Math.Abs(k.Value)).Take(max))
            {
                // Every non-negative key is used directly as an index into Stocks.All.
                string nm = kv.Key < 0 ? Texts.T("рынок", "market") : Stocks.All[kv.Key].Sym;
                // Summed impacts are treated as log returns: a total Imp of -0.0325 gives
                // exp(-0.0325) - 1 ≈ -3.2%, shown red, while zero or more is shown green.
                double pct = Math.Exp(kv.Value) - 1.0;
                list.Add("<color=" + (pct >= 0 ? "#73e06b" : "#ff6050") + ">" + nm + " " + Texts.Pct(pct, true) + "</color>");
            }
            return string.Join("   ", list);
        }

        internal static double MaxImpact(WorldRecord r)
        {
            // Returns the largest absolute single Imp, not a per-stock sum as in Chips, and 0 when
            // the record has no effects.
            double m = 0;
            foreach (var f in WorldRules.Effects(r, null))
                if (Math.Abs(f.Imp) > m) m = Math.Abs(f.Imp);
            return m;
        }

        /// <summary>
        /// IdxRu, IdxEn and IdxHex are read by position, so the three arrays must keep the same
        /// order: name i in either language goes with color i.
        /// </summary>
        internal static readonly string[] IdxRu = { "Угроза", "Процветание", "Экспансия", "Слава" };
        internal static readonly string[] IdxEn = { "Threat", "Prosperity", "Expansion", "Glory" };
        internal static readonly string[] IdxHex = { "#ff6050", "#ffc850", "#6ec8ff", "#c88cff" };
    }
}
