/*
 * Bilingual text and number formatting shared across the mod. T picks Russian or English from the
 * game's selected language, and RegisterTokens adds the piece, skill and status tokens for both
 * languages. The other methods render coin amounts, prices, percentages and game-tick times in
 * invariant culture, so output does not depend on the system locale.
 */
using System;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;

namespace YggdrasilExchange
{
    internal static class Texts
    {
        internal static bool IsRu
        {
            // Falls back to English while Localization.instance is still null, so text built
            // before localization exists stays English.
            get { var l = Localization.instance; return l != null && l.GetSelectedLanguage() == "Russian"; }
        }

        internal static string T(string ru, string en) => IsRu ? ru : en;

        internal static void RegisterTokens()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
            {
                { "piece_yggx_desk", "Haldor's Exchange Desk" },
                { "piece_yggx_desk_desc", "A small desk: a stock exchange, a bank and a pawnshop. Haldor remembers every coin." },
                { "yggx_counter", "Exchange counter" },
                { "yggx_open", "Enter the bank" },
                { "skill_yggx_trading", "Trading" },
                { "skill_yggx_trading_desc", "Lower fees, higher leverage, earlier and truer tavern rumours, bigger loans." },
                { "se_yggx_debtor", "Debtor" },
                { "se_yggx_debtor_tooltip", "Haldor is watching you from every shadow. Pay your debt." }
            });
            loc.AddTranslation("Russian", new System.Collections.Generic.Dictionary<string, string>
            {
                { "piece_yggx_desk", "Биржевой стол Хальдора" },
                { "piece_yggx_desk_desc", "Небольшой стол: биржа, банк и ломбард. Хальдор помнит каждую монету." },
                { "yggx_counter", "Стойка менялы" },
                { "yggx_open", "Войти в банк" },
                { "skill_yggx_trading", "Торговля" },
                { "skill_yggx_trading_desc", "Ниже комиссия, выше плечо, раньше и точнее слухи из таверны, больше кредиты." },
                { "se_yggx_debtor", "Должник" },
                { "se_yggx_debtor_tooltip", "Хальдор смотрит на тебя из каждой тени. Верни долг." }
            });
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Groups thousands with spaces: 1234567 formats as 1,234,567 and becomes 1 234 567.
        /// </summary>
        internal static string Coins(long n) => n.ToString("#,0", Inv).Replace(",", " ");

        /// <summary>
        /// Precision shrinks as prices grow: 0.5 gives 0.500, 12.3 gives 12.30 and 150 gives 150.0.
        /// </summary>
        internal static string Price(double p) => p < 1 ? p.ToString("0.000", Inv) : (p < 100 ? p.ToString("0.00", Inv) : p.ToString("0.0", Inv));

        /// <summary>
        /// Takes a fraction: 0.0123 gives +1.2%, -0.05 gives -5.0% and zero gives 0.0%; with sign
        /// false only the plus is dropped.
        /// </summary>
        internal static string Pct(double p, bool sign = true) => (p * 100).ToString(sign ? "+0.0;-0.0;0.0" : "0.0", Inv) + "%";

        internal static string Num(double v, string fmt) => v.ToString(fmt, Inv);

        internal static string Clock(long tick)
        {
            // Each tick counts as 15 minutes of day time, so a tick 10 past the start of day 3
            // gives Day 3 · 02:30.
            long d = tick / Market.Day, m = (tick % Market.Day) * 15;
            return T("День ", "Day ") + d + " · " + (m / 60).ToString("00") + ":" + (m % 60).ToString("00");
        }

        internal static string Span(long ticks)
        {
            // Negative spans read as 0 h, and spans under a day show only hours; four ticks make
            // an hour and leftover minutes are dropped.
            if (ticks < 0) ticks = 0;

            long d = ticks / Market.Day;

            long h = (ticks % Market.Day) / 4;

            if (d <= 0) return h + T(" ч", " h");

            return d + T(" д ", " d ") + h + T(" ч", " h");
        }

        internal static string Mmss(double seconds)
        {
            // Rounds up so a countdown reads zero only once time is gone: 61.2 gives 1:02 and
            // negative input gives 0:00.
            int s = Math.Max(0, (int)Math.Ceiling(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
    }
}
