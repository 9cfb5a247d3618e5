/*
 * Declares the fund record and a fixed roster of six funds. Each fund has capital, a daily chance
 * of switching position, drift strength, buy bias, a holding-period range and preferred tickers.
 * Name and Style pick Russian or English text from Texts.IsRu on every read.
 */
using System.Collections.Generic;

namespace YggdrasilExchange;

// Фонды: участники рынка, которые держат длинные или короткие позиции по акциям.
internal sealed class Fund
{
    public string NameRu, NameEn, StyleRu, StyleEn;
    public FundKind Kind;
    // Параметры:
    public double Capital;       // капитал фонда
    public double DailyChance;   // шанс смены позиции в день
    public double Strength;      // 0..1: насколько рыночный дрейф наклоняется в его сторону
    /// <summary>
    /// A value of 0.5 weighs buying and selling equally, as set for the contrarian and momentum
    /// funds below.
    /// </summary>
    public double LongBias;      // 0..1: склонность к покупкам против продаж
    /// <summary>
    /// Values are days and may be fractional, from 0.3 to 3 in the roster. Every entry keeps
    /// MinDays at or below MaxDays.
    /// </summary>
    public double MinDays, MaxDays; // сколько в среднем держит позицию
    /// <summary>
    /// Funds that omit Prefer, such as the contrarian and momentum ones, leave it null rather than
    /// an empty array.
    /// </summary>
    public string[] Prefer;      // предпочитаемые акции; пусто — любые

    /// <summary>
    /// These are evaluated at each access, so a language switch changes the shown name without
    /// rebuilding the list.
    /// </summary>
    public string Name => Texts.IsRu ? NameRu : NameEn;
    public string Style => Texts.IsRu ? StyleRu : StyleEn;
}

/// <summary>
/// All is built once and shared. The list reference is readonly, but each Fund's fields stay
/// mutable and changes are seen by every reader.
/// </summary>
internal static class Funds
{
    // 6 фондов.
    internal static readonly List<Fund> All = new List<Fund>
    {
        new Fund { NameRu="Тролль Капитал", NameEn="Troll Capital",
            StyleRu="Огромные ставки, любит обваливать рынок шортами", StyleEn="Huge bets, loves crashing stocks with shorts",
            Kind=FundKind.Normal, Capital=400000, DailyChance=0.18, Strength=0.18, LongBias=0.35,
            MinDays=1, MaxDays=3, Prefer=new[]{"HALD","TROL","HILD","SERP"} },
        new Fund { NameRu="Фулинг Хедж", NameEn="Fuling Hedge",
            StyleRu="Агрессивно покупает всё, что блестит", StyleEn="Aggressively buys anything shiny",
            Kind=FundKind.Normal, Capital=180000, DailyChance=0.28, Strength=0.14, LongBias=0.75,
            MinDays=0.5, MaxDays=2, Prefer=new[]{"FULN","LOX","GREY","DVRG"} },
        new Fund { NameRu="Пенсионный фонд Драугров", NameEn="Draugr Pension Fund",
            StyleRu="Медленно, надолго и только вверх. Им некуда спешить", StyleEn="Slow, long and only up. They're in no hurry",
            Kind=FundKind.Normal, Capital=600000, DailyChance=0.12, Strength=0.10, LongBias=0.95,
            MinDays=2, MaxDays=3, Prefer=new[]{"HALD","MEAD","LOX","RAVN"} },
        new Fund { NameRu="Ведьмин Котёл", NameEn="Witch's Cauldron",
            StyleRu="Покупает упавшее, продаёт взлетевшее", StyleEn="Buys what fell, sells what flew",
            Kind=FundKind.Contrarian, Capital=220000, DailyChance=0.35, Strength=0.12, LongBias=0.50,
            MinDays=1, MaxDays=2.5 },
        new Fund { NameRu="Кванты Хугина и Мунина", NameEn="Huginn & Muninn Quant",
            StyleRu="Вороны-алгоритмы: бегут за трендом", StyleEn="Raven algorithms that chase the trend",
            Kind=FundKind.Momentum, Capital=250000, DailyChance=0.40, Strength=0.10, LongBias=0.50,
            MinDays=0.3, MaxDays=1 },
        new Fund { NameRu="Грейдварфы-хомячки", NameEn="Greydwarf Apes",
            StyleRu="Толпа: разгоняют мемы, а потом сливают", StyleEn="The crowd: pump the memes, then dump them",
            Kind=FundKind.Pump, Capital=90000, DailyChance=0.20, Strength=0.35, LongBias=1.00,
            MinDays=0.5, MaxDays=1.5, Prefer=new[]{"NECK","NECK","GREY","SERP"} }
    };
}
