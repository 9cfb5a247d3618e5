/*
 * Runs the local player's bank at the exchange: moving coins between pocket and account, opening
 * and closing leveraged long or short positions, queuing orders placed while the market is closed,
 * loans with penalties and collections, selling and pawning inventory items, and price alerts.
 * Public actions read the account from AccountStore and the market from Market, change the
 * account, and then save it. Most mark the UI dirty as well. They return null on success and a
 * message for the player on failure, and several return an empty string when the account, market
 * or player is missing. Pulse drives time: it replays the ticks missed since its last call through
 * ProcessTick (order fills, dividends, bankruptcies, liquidations and stops), then runs the loan,
 * pawn, alert, whale and notice checks once for the current tick. Which notices were already
 * shown, and the hints for the UI, are kept in static fields rather than in the saved account.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;


namespace YggdrasilExchange;

internal static class Engine
{
    /// <summary>
    /// Smallest stake Open accepts, in coins. It is checked against the margin alone, before any
    /// fee is added.
    /// </summary>
    internal const long MinTrade = 10;
    /// <summary>
    /// Open checks this cap against positions plus pending orders together. FillOrders checks it
    /// against open positions alone when an order fills.
    /// </summary>
    internal const int MaxPositions = 12;
    /// Плата за перенос: 0.4% в сутки от заёмной части позиции
    internal const double FundingPerDay = 0.004;

    /// <summary>
    /// Trading skill levels Open requires before it allows a short (dir &lt; 0) or any stop-loss or
    /// take-profit value above zero.
    /// </summary>
    internal const int ShortUnlock = 5, StopsUnlock = 15;

    /// <summary>
    /// Set by Open: true when its last successful call queued a pending order instead of opening a
    /// position. It is reset to false on each call that passes the listing check.
    /// </summary>
    internal static bool LastQueued;
    /// <summary>
    /// Coins Open moved from the pocket to cover a shortfall, or 0 when no coins were needed.
    /// </summary>
    internal static long LastAutoDeposit;
    /// <summary>
    /// Payout of the last successful SellGroup call, in whole coins.
    /// </summary>
    internal static long LastPay;
    /// <summary>
    /// Open or closed state seen on the previous MarketHoursNotices call. It is null until the
    /// first call and after a change of world seed, so no open or close toast fires on that call.
    /// </summary>
    private static bool? _lastOpen;
    /// <summary>
    /// Market seed seen last. A different seed resets the notice state that depends on it.
    /// </summary>
    private static int _lastSeed;
    /// <summary>
    /// Market day for which the ex-dividend reminder was already shown, so the reminder appears
    /// once per day.
    /// </summary>
    private static long _divRemindDay = -1;

    /// <summary>
    /// Local player's trading skill level. It is 0 when there is no player or the skill was not
    /// registered (TradingSkill is 0). Fee, leverage, unlock, loan-limit and title rules all read
    /// it.
    /// </summary>
    internal static float Skill
    {
        get
        {
            var p = Player.m_localPlayer;
            if (p == null || Plugin.TradingSkill == 0) return 0f;
            return p.GetSkillLevel(Plugin.TradingSkill);
        }
    }
    /// Комиссия: 2% с максимума, снижается до 0.25% с ростом скилла
    internal static double FeeRate(float s) => 0.02 - 0.0175 * Mathf.Clamp01(s / 100f);
    /// Плечо растёт с уровнем трейдера
    internal static int MaxLeverage(float s) => s >= 70 ? 10 : s >= 45 ? 5 : s >= 25 ? 3 : s >= 10 ? 2 : 1;
    /// <summary>
    /// Counterpart of MaxLeverage for display: gives the skill level at which leverage 2, 3, 5 or
    /// 10 becomes allowed, and 0 for any other value, including 1. For example, MaxLeverage(30) is
    /// 3 and LeverageUnlockLevel(3) is 25.
    /// </summary>
    internal static int LeverageUnlockLevel(int lev) => lev switch { 2 => 10, 3 => 25, 5 => 45, 10 => 70, _ => 0 };

    /// <summary>
    /// Adds skill experience only when there is a local player, the skill is registered and the
    /// amount is positive.
    /// </summary>
    private static void RaiseSkill(float amount)
    {
        var p = Player.m_localPlayer;
        if (p != null && Plugin.TradingSkill != 0 && amount > 0f)
            p.RaiseSkill(Plugin.TradingSkill, amount);
    }

    /// <summary>
    /// Shows a message and appends it to the account's notice feed, stamped with the current market
    /// tick. toast controls only the on-screen message, and center picks the centre position over
    /// top-left. Callers pass per-category account flags such as nTrades or nDiv as toast.
    /// </summary>
    internal static void Notify(string text, bool center = false, bool toast = true)
    {
        if (toast)
        {
            var p = Player.m_localPlayer;
            if (p != null)
                p.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }

        var acc = AccountStore.Get();        // запись в ленту — не зависит от того, был ли тост
        var m = Market.Get();
        // Without an account or a market the text can still be toasted, but it is not stored.
        if (acc != null && m != null)
            acc.notices.Add(new Notice { tick = m.NowTick, text = text });
        BankUI.MarkDirty();
    }

    // ------------- монеты -------------

    internal static int InventoryCoins()
    {
        // Counts coins by their item name in the local player's inventory; 0 when there is no
        // player.
        var p = Player.m_localPlayer;
        return p == null ? 0 : p.GetInventory().CountItems("$item_coins");
    }

    /// Перекладывает монеты из кармана на счёт
    internal static bool Deposit(long amount)
    {
        // Clamps the request to the coins actually carried, so asking for 500 with 320 in the
        // pocket moves 320 and still returns true. It returns false only when nothing can move.
        var acc = AccountStore.Get();
        var p = Player.m_localPlayer;
        if (acc == null || p == null || amount <= 0) return false;
        int have = InventoryCoins();
        if (amount > have) amount = have;
        if (amount <= 0) return false;
        // The int cast stays in range because amount was just capped by the int pocket count.
        p.GetInventory().RemoveItem("$item_coins", (int)amount);
        acc.balance += amount;
        AccountStore.Save();
        BankUI.MarkDirty();
        return true;
    }
    /// Выдаёт монеты в карман. Если места нет — остаток остаётся на счёте.
    internal static bool Withdraw(long amount)
    {
        // Clamps the amount to the balance and refuses while the loan is overdue. Only the coins
        // that fit in the inventory are debited, so a partial payout leaves the rest on the
        // account and still counts as success.
        var acc = AccountStore.Get();
        var p = Player.m_localPlayer;
        if (acc == null || p == null || amount <= 0) return false;
        if (amount > acc.balance) amount = acc.balance;
        if (amount <= 0) return false;
        var m = Market.Get();
        if (m != null && IsOverdue(acc, m.NowTick))
        {
            Notify(Texts.T("Счёт заморожен до погашения долга.", "Your account is frozen until the debt is repaid."));
            return false;
        }
        // GiveCoins may hand out less than asked, so the balance drops only by what was actually
        // given.
        long given = GiveCoins(p, amount);
        acc.balance -= given;
        if (given < amount)
            Notify(Texts.T("В инвентаре не хватило места для всех монет.", "Not enough inventory space for all the coins."));
        AccountStore.Save();
        BankUI.MarkDirty();
        return given > 0;
    }
    /// Кладёт монеты в карман пачками по одному стеку (999). Влезшие не теряются.
    private static long GiveCoins(Player p, long amount)
    {
        // Nothing is given when ObjectDB or the Coins prefab is unavailable.
        var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins");
        if (prefab == null) return 0;
        var inv = p.GetInventory();
        long given = 0;
        while (amount > 0)
        {
            // Coins go out in chunks of at most 999 per AddItem call.
            int chunk = (int)Math.Min(amount, 999);
            if (!inv.CanAddItem(prefab, chunk))
            {
                // довывозим половинным делением: однажды вошла — значит войдут и все меньшие
                int lo = 0, hi = chunk;
                while (lo < hi)
                {
                    // mid rounds up, so lo = mid always moves lo forward and the loop ends. With
                    // room for 250 coins against a chunk of 999, it settles on 250.
                    int mid = (lo + hi + 1) / 2;
                    if (inv.CanAddItem(prefab, mid)) lo = mid; else hi = mid - 1;
                }
                chunk = lo;
            }
            // Nothing more fits, so the loop stops and reports only what was given. The rest stays
            // with the caller.
            if (chunk <= 0) break;
            inv.AddItem("Coins", chunk, 1, 0, 0, "");
            given += chunk;
            amount -= chunk;
        }
        return given;
    }

    // ------------- позиции -------------

    internal struct Valuation
    {
        /// <summary>
        /// Snapshot of one position at a given price. Notional is margin times leverage, Funding
        /// and Dividends are running amounts in coins, Equity is what the position is worth to its
        /// holder, and PnlPct is the change in equity as a fraction of margin (0.25 means +25%).
        /// </summary>
        public double Price;
        public double Notional;
        public double Pnl;
        public double Funding;
        public double Dividends;
        public double Equity;
        public double PnlPct;
    }

    /// <summary>
    /// Prices a position at any price and tick. Take a long with margin 100, leverage 5, entry 10
    /// and price 11: notional is 500 and Pnl is 500 × 1 × 0.1 = 50. After one full day, funding on
    /// the borrowed 400 is 1.6. Equity is then 100 + 50 − 1.6 = 148.4 and PnlPct is 0.484.
    /// </summary>
    internal static Valuation Value(Position pos, double price, long tick)
    {
        var v = new Valuation();
        // Funding time counts in fractional market days from the opening tick and never goes
        // negative.
        double days = Math.Max(0, tick - pos.openTick) / (double)Market.Day;
        v.Price = price;
        v.Notional = pos.margin * pos.lev;
        v.Pnl = v.Notional * pos.dir * (price / pos.entry - 1.0);
        // A short pays funding on the whole notional. A long pays only on the borrowed part beyond
        // its own margin, so at leverage 1 a long pays nothing.
        double funded = pos.dir < 0 ? v.Notional : v.Notional - pos.margin;
        v.Funding = funded * FundingPerDay * days;
        // Dividends a long receives were already credited to the balance, so only dividends a
        // short owes reduce Equity. Dividends here is for display.
        v.Dividends = pos.dir > 0 ? pos.divGot : -pos.divOwed;
        v.Equity = pos.margin + v.Pnl - v.Funding - pos.divOwed;
        // Guards against dividing by a zero margin.
        v.PnlPct = pos.margin > 0 ? (v.Equity - pos.margin) / pos.margin : 0;
        return v;
    }

    // ------------- заявки -------------

    /// Снимает отложенную заявку: залог и взятый сбор возвращаются. Место в лимите позиций освобождается.
    internal static string CancelOrder(PendingOrder o)
    {
        // Refunds only an order still in the list, so a stale or repeated cancel returns an empty
        // string and changes nothing. Margin and fee both come back, because Open took both from
        // the balance when it queued the order.
        var acc = AccountStore.Get();
        if (acc == null || o == null || !acc.orders.Remove(o)) return "";
        acc.balance += o.margin + o.fee;
        AccountStore.Save();
        BankUI.MarkDirty();
        return null;
    }

    /// Ждущие заявки исполняются при первом тике после открытия рынка, дальше — как обычные сделки с проскальзыванием
    private static bool FillOrders(AccountData acc, Market m, long t)
    {
        // Orders are handled only during market hours. At night they stay queued, and their coins
        // stay held.
        if (acc.orders.Count == 0 || !Market.IsOpen(t)) return false;
        bool changed = false;
        // Iterates over a copy, because refunds and fills remove orders from acc.orders.
        foreach (var o in acc.orders.ToList())
        {
            // An order fills only on a tick after the one it was placed on.
            if (o.placedTick >= t) continue;
            int i = Stocks.IndexOf(o.sym);
            // Unknown or unlisted symbols are refunded instead of left waiting.
            if (i < 0 || !Stocks.IsListed(Stocks.All[i])) { RefundOrder(acc, o, Texts.T("компания недоступна", "company unavailable")); changed = true; continue; }
            if (WorldRules.PendingFor(i, t) != null) continue; // при halt — ждём ближайшего тика после паузы
            if (IsOverdue(acc, t)) { RefundOrder(acc, o, Texts.T("ты должник", "you are a debtor")); changed = true; continue; }
            // Only open positions count here, since the order itself is leaving the pending list.
            if (acc.positions.Count >= MaxPositions) { RefundOrder(acc, o, Texts.T("слишком много позиций", "too many positions")); changed = true; continue; }
            var def = Stocks.All[i];
            // The fill takes this tick's price and moves it against the trader by slippage: up for
            // a buy, down for a short.
            double fill = m.Price(i, t) * (1.0 + o.dir * Slippage(def, o.margin * o.lev));
            acc.orders.Remove(o);
            // The fee left the balance when the order was queued. It counts as paid only now.
            acc.feesPaid += o.fee;
            acc.positions.Add(new Position
            {
                id = acc.nextId++, sym = o.sym, dir = o.dir, margin = o.margin, lev = o.lev,
                entry = fill, openTick = t, sl = o.sl, tp = o.tp
            });
            RaiseSkill(0.15f);
            TradeFeed.Publish(o.sym, o.dir, o.lev, 0, t, fill, o.margin);
            Notify(Texts.T("Заявка исполнена: " + (o.dir > 0 ? "покупка" : "шорт") + " " + o.sym + " по " + Texts.Price(fill) + " на " + Texts.Coins(o.margin) + ".",
                           "Order filled: " + (o.dir > 0 ? "bought" : "shorted") + " " + o.sym + " at " + Texts.Price(fill) + " for " + Texts.Coins(o.margin) + "."), toast: acc.nTrades);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Returns margin plus fee to the balance. It does not save by itself: its callers set their
    /// changed flag, and Pulse saves on that.
    /// </summary>
    private static void RefundOrder(AccountData acc, PendingOrder o, string why)
    {
        acc.orders.Remove(o);
        acc.balance += o.margin + o.fee;
        Notify(Texts.T("Заявка " + o.sym + " отменена (" + why + "). Монеты возвращены на счёт.",
                       "Order " + o.sym + " cancelled (" + why + "). Coins returned to your account."), true, acc.nTrades);
    }

    /// Сбор: ставка × плечо × FeeRate, берётся сверх ставки
    internal static long FeeFor(long stake, int lev, float skill) => (long)Math.Ceiling(stake * lev * FeeRate(skill));

    /// Макс. ставка так, чтобы маржа + сбор влезли в баланс целиком
    internal static long MaxStake(long total, int lev, float skill)
    {
        // A zero or negative total affords no stake.
        if (total <= 0) return 0;
        // The first estimate solves stake + stake × lev × rate = total, and the loop then steps
        // down while the rounded-up fee pushes the sum past total. For total 1000, leverage 5 and
        // skill 0: 1000 / 1.1 gives 909, the fee is ceil(90.9) = 91, and 909 + 91 = 1000 fits, so
        // 909 is returned.
        long stake = (long)Math.Floor(total / (1.0 + lev * FeeRate(skill)));
        // компенсируем округление вверх комиссии
        while (stake > 0 && stake + FeeFor(stake, lev, skill) > total) stake--;
        return stake;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing one's message is returned: listing, halt
    /// (only while open), overdue loan, short unlock, leverage, stop unlock, minimum stake, then
    /// the position cap. Pocket coins move only after all of them pass, so a refused trade never
    /// deposits anything.
    /// </summary>
    internal static string Open(int stock, int dir, long margin, int lev, double sl, double tp)
    {
        var acc = AccountStore.Get();
        var m = Market.Get();
        if (acc == null || m == null) return Texts.T("Банк недоступен.", "Bank unavailable.");
        // Callers pass a valid index into Stocks.All.
        var def = Stocks.All[stock];
        float skill = Skill;
        if (!Stocks.IsListed(def))
            return Texts.T("Эта компания ещё не вышла на биржу.", "This company isn't listed yet.");
        bool outside = !m.IsOpenNow;
        LastQueued = false;
        // While the market is closed the halt check is skipped. A queued order waits out any halt
        // in FillOrders instead.
        string halt = outside ? null : HaltMessage(stock, m);
        if (halt != null) return halt;
        if (IsOverdue(acc, m.NowTick)) return Texts.T("Должникам торговать запрещено. Сначала верни долг.", "Debtors may not trade. Repay your debt first.");
        if (dir < 0 && skill < ShortUnlock) return Texts.T($"Шорт доступен с {ShortUnlock} ур. Торговли.", $"Shorting unlocks at Trading {ShortUnlock}.");
        if (lev > MaxLeverage(skill)) return Texts.T("Такое плечо тебе пока не доверяют.", "You aren't trusted with that leverage yet.");
        if ((sl > 0 || tp > 0) && skill < StopsUnlock) return Texts.T($"Стоп-лосс и тейк-профит с {StopsUnlock} ур.", $"Stops unlock at level {StopsUnlock}.");
        if (margin < MinTrade) return Texts.T($"Минимальная ставка — {MinTrade} монет.", $"Minimum stake is {MinTrade} coins.");
        // Pending orders take a slot too, so this path never lets positions plus orders exceed
        // MaxPositions.
        if (acc.positions.Count + acc.orders.Count >= MaxPositions) return Texts.T("Слишком много открытых позиций.", "Too many open positions.");
        // With margin 200, leverage 3 and skill 0, the fee is ceil(200 × 3 × 0.02) = 12 and need
        // is 212. At skill 50 the rate is 0.02 − 0.0175 × 0.5 = 0.01125, so the fee is ceil(6.75)
        // = 7.
        long fee = FeeFor(margin, lev, skill);
        long need = margin + fee;

        LastAutoDeposit = 0;
        // дефицит добирается из монет в кармане
        if (acc.balance < need)
        {
            // Only the shortfall is deposited. The pocket was just checked to hold at least that
            // much, so Deposit moves all of it.
            long lack = need - acc.balance;
            int pocket = InventoryCoins();
            if (pocket < lack) return Texts.T("Не хватает монет: нужно " + Texts.Coins(need) + " с комиссией, на счёте " + Texts.Coins(acc.balance) + ", в кармане " + Texts.Coins(pocket) + ".",
                                              "Not enough coins: need " + Texts.Coins(need) + " (fee included), account " + Texts.Coins(acc.balance) + ", pocket " + Texts.Coins(pocket) + ".");
            if (!Deposit(lack)) return Texts.T("Не удалось перенести монеты из кармана.", "Couldn't move coins from your pocket.");
            LastAutoDeposit = lack;
        }
        long t = m.NowTick;
        // рынок закрыт: ставим заявку, её исполнит первый тик после открытия
        if (outside)
        {
            // A queued order holds its margin and fee off the balance until it fills or is
            // refunded.
            acc.balance -= need;
            acc.orders.Add(new PendingOrder { id = acc.nextId++, sym = def.Sym, dir = dir, margin = margin, fee = fee, lev = lev, sl = sl, tp = tp, placedTick = t });
            LastQueued = true;
            AccountStore.Save();
            BankUI.MarkDirty();
            return null;
        }
        // On the immediate path the fee is charged and counted in feesPaid at once.
        acc.balance -= margin + fee;
        acc.feesPaid += fee;
        double baseEntry = m.Price(stock, t);
        // Slippage is sized by the leveraged notional, not the margin. Margin 1000 at leverage 5
        // on a stock with Liquidity 500 gives notional 5000 and divisor max(1000, 500) = 1000. The
        // slippage is then 0.005 × 5 = 0.025, so a long enters 2.5% above the price.
        double slip = Slippage(def, margin * lev);
        double entry = baseEntry * (1.0 + dir * slip);
        acc.positions.Add(new Position
        {
            id = acc.nextId++, sym = def.Sym, dir = dir, margin = margin, lev = lev,
            entry = entry, openTick = t, sl = sl, tp = tp
        });
        // The fourth Publish argument is 0 for openings, here and in FillOrders, and 1 in Close.
        TradeFeed.Publish(def.Sym, dir, lev, 0, t, entry, margin);
        AccountStore.Save();
        BankUI.MarkDirty();
        RaiseSkill(0.15f);
        return null;
    }

    /// Проскальзывание входа/выхода: растёт с объёмом, падает с ликвидностью бумаги, не больше 5%
    internal static double Slippage(StockDef def, double notional) => Math.Min(0.05, 0.005 * notional / Math.Max(1000, def.Liquidity));

    /// <summary>
    /// Estimates what a close at midPrice would pay, with exit slippage and fee worked out as in
    /// Close, but without the insider tax and without changing anything. An unknown symbol skips
    /// slippage.
    /// </summary>
    internal static long PayoutNow(Position pos, double midPrice, long tick)
    {
        int idx = Stocks.IndexOf(pos.sym);
        double exit = midPrice;
        if (idx >= 0)
            exit *= 1.0 - pos.dir * Slippage(Stocks.All[idx], pos.margin * pos.lev * exit / pos.entry);
        var v = Value(pos, exit, tick);
        long fee = (long)Math.Ceiling(v.Notional * (exit / pos.entry) * FeeRate(Skill));
        // Equity minus the exit fee, rounded down and never below zero.
        return (long)Math.Max(0, Math.Floor(v.Equity - fee));
    }

    /// <summary>
    /// Refuses while the market is closed or the stock is halted, returning the reason. It returns
    /// an empty string when there is no market.
    /// </summary>
    internal static string CloseManual(Position pos)
    {
        var m = Market.Get();
        if (m == null) return "";
        if (!m.IsOpenNow) return Texts.T("Биржа закрыта до 06:00. Закрыть позицию можно утром.", "The exchange is closed until 06:00. Close it in the morning.");
        string halt = HaltMessage(Stocks.IndexOf(pos.sym), m);
        if (halt != null) return halt;
        Close(pos, "manual");
        return null;
    }

    /// Закрывает позицию. forcedPrice задаёт цену выхода, atTick — тик закрытия;
    /// без них берутся текущий тик и его цена.
    internal static void Close(Position pos, string reason, double? forcedPrice = null, long? atTick = null)
    {
        // Serves manual, stop-loss, take-profit, liquidation, bankruptcy and seizure closes.
        // reason decides slippage, payout, fee counting and insider tax.
        var acc = AccountStore.Get();
        var m = Market.Get();
        if (acc == null || m == null) return;
        int idx = Stocks.IndexOf(pos.sym);
        long t = atTick ?? m.NowTick;
        // Without a forced price, the tick's market price is used. An unknown symbol exits at its
        // entry price, which makes Pnl zero.
        double exit = forcedPrice ?? (idx >= 0 ? m.Price(idx, t) : pos.entry);
        // уход по ликвидации и банкротству проскальзыванием не ухудшается: нечего
        if (idx >= 0 && reason != "bankrupt" && reason != "liq")
            exit *= 1.0 - pos.dir * Slippage(Stocks.All[idx], pos.margin * pos.lev * exit / pos.entry);
        var v = Value(pos, exit, t);
        long fee = (long)Math.Ceiling(v.Notional * (exit / pos.entry) * FeeRate(Skill));
        // A liquidation pays nothing. Any other close pays equity minus the exit fee, rounded down
        // and never below zero.
        long payout = reason == "liq" ? 0 : (long)Math.Max(0, Math.Floor(v.Equity - fee));
        if (reason != "liq")
            acc.feesPaid += Math.Min(fee, (long)Math.Max(0, v.Equity));
        long profit = payout - pos.margin;
        // Insider tax applies only to profitable manual, stop-loss and take-profit closes. A
        // payout of 300 on margin 100 is a profit of 200, so the tax is 100 and 200 is credited.
        if (profit > 0 && idx >= 0 && (reason == "manual" || reason == "sl" || reason == "tp"))
        {
            var p = Player.m_localPlayer;
            var rec = WorldRules.InsiderRecord(idx, pos.dir, pos.openTick, t, p != null ? p.GetPlayerID() : 0);
            if (rec != null)
            {
                long tax = profit / 2;
                payout -= tax;
                acc.insiderTax += tax;
                Notify(Texts.T("Хальдор знает, кто стоит за новостью «" + WorldText.Headline(rec) + "». Налог на инсайд по " + pos.sym + ": −" + Texts.Coins(tax) + ".",
                               "Haldor knows who's behind \"" + WorldText.Headline(rec) + "\". Insider tax on " + pos.sym + ": -" + Texts.Coins(tax) + "."), toast: acc.nTrades);
            }
        }
        acc.balance += payout;
        acc.positions.Remove(pos);
        // net adds the dividends already received while the position was open, so statistics and
        // history include them even though they reached the balance earlier.
        long net = payout - pos.margin + (long)Math.Round(pos.divGot);
        acc.totalPnl += net;
        acc.trades++;
        if (net > 0) acc.wins++;
        if (net > acc.bestTrade) acc.bestTrade = net;
        if (net < acc.worstTrade) acc.worstTrade = net;
        TradeFeed.Publish(pos.sym, pos.dir, pos.lev, 1, t, exit, pos.margin);
        acc.history.Add(new TradeRecord { sym = pos.sym, dir = pos.dir, lev = pos.lev, margin = pos.margin, pnl = net, tick = t, reason = reason });
        // A winning trade raises skill by 1 plus net / 150, with at most 4 extra: net 300 gives 3.
        // A losing or even trade gives 0.5.
        RaiseSkill(net > 0 ? 1f + Mathf.Min(4f, net / 150f) : 0.5f);
        AccountStore.Save();
        BankUI.MarkDirty();
    }

    // ------------- кредит -------------

    internal struct LoanTerm { public int Days; public double Rate; }
    /// <summary>
    /// Loan terms, picked by index in TakeLoan: days until due and total interest, added once.
    /// Borrowing 1000 on the first term means owing 1080.
    /// </summary>
    internal static readonly LoanTerm[] Terms = { new() { Days = 2, Rate = 0.08 }, new() { Days = 5, Rate = 0.18 }, new() { Days = 10, Rate = 0.35 } };

    /// <summary>
    /// Next opening tick for which the one-minute warning was already shown; -1 means none yet.
    /// </summary>
    private static long _warnedFor = -1;

    /// Объявление о halt на выбранной бумаге: биржа её ждёт, вместе с нею и мы.
    internal static string HaltMessage(int stock, Market m)
    {
        // Returns null when trading may go on. Otherwise it returns a message with the seconds
        // left until the pending news tick, rounded up.
        if (stock < 0 || m == null) return null;
        var rec = WorldRules.PendingFor(stock, m.NowTick);
        if (rec == null) return null;
        double secs = Math.Ceiling(m.SecondsUntilTick(rec.Tick));
        return Texts.T($"Торги {Stocks.All[stock].Sym} на паузе: биржа переваривает новость «{WorldText.Tag(rec)}». Подожди ~{secs} с.",
                       $"{Stocks.All[stock].Sym} is halted while the exchange digests news ({WorldText.Tag(rec)}). Wait ~{secs} s.");
    }

    /// После трёх просрочек лимита нет; растёт со скиллом и погашенными кредитами, не выше 20000.
    internal static long LoanLimit(AccountData acc)
    {
        // Three or more defaults end lending for good. Otherwise the limit is 300 + 40 × skill +
        // 150 × repaid − 400 × defaulted, at most 20000 and at least 100, or 50 after any default.
        // Skill 20 with two repaid loans gives 1400; skill 0 with one default gives −100, which is
        // raised to 50.
        if (acc.loansDefaulted >= 3) return 0;
        double l = 300 + 40 * Skill + 150 * acc.loansRepaid - 400 * acc.loansDefaulted;
        return (long)Math.Max(acc.loansDefaulted > 0 ? 50 : 100, Math.Min(20000, l));
    }

    internal static string TakeLoan(long amount, int termIndex)
    {
        var acc = AccountStore.Get();
        var m = Market.Get();
        if (acc == null || m == null) return Texts.T("Банк недоступен.", "Bank unavailable.");
        // Only one loan can be active at a time.
        if (acc.loan.active) return Texts.T("Сначала верни текущий кредит.", "Repay your current loan first.");
        long limit = LoanLimit(acc);
        if (limit <= 0) return Texts.T("Хальдор больше не даёт тебе в долг. Никогда.", "Haldor will never lend to you again.");
        if (amount <= 0) return Texts.T("Введи сумму.", "Enter an amount.");
        if (amount > limit) return Texts.T("Твой лимит — " + Texts.Coins(limit) + " монет.", "Your limit is " + Texts.Coins(limit) + " coins.");
        // An out-of-range term index is clamped to the nearest term instead of failing.
        var term = Terms[Mathf.Clamp(termIndex, 0, Terms.Length - 1)];
        long now = m.NowTick;
        // Interest is added up front and rounded up. lastPenaltyDay starts at the due tick's day
        // index, so ProcessLoan's daily penalties begin only with the next day index.
        acc.loan = new LoanData
        {
            active = true, principal = amount,
            owed = (long)Math.Ceiling(amount * (1.0 + term.Rate)),
            takenTick = now, dueTick = now + term.Days * Market.Day,
            lastPenaltyDay = (now + term.Days * Market.Day) / Market.Day
        };
        // The loan is paid into the account balance, not the pocket.
        acc.balance += amount;
        AccountStore.Save();
        Notify(Texts.T("Хальдор выдал " + Texts.Coins(amount) + " монет. Вернуть " + Texts.Coins(acc.loan.owed) + " до " + Texts.Clock(acc.loan.dueTick) + ".",
                       "Haldor lent you " + Texts.Coins(amount) + " coins. Repay " + Texts.Coins(acc.loan.owed) + " by " + Texts.Clock(acc.loan.dueTick) + "."), toast: true);
        return null;
    }

    /// amount ≤ 0 — заплатить всё разом
    internal static string Repay(long amount)
    {
        var acc = AccountStore.Get();
        var m = Market.Get();
        if (acc == null || m == null || !acc.loan.active) return Texts.T("Долгов нет.", "No debt.");
        if (amount <= 0) amount = acc.loan.owed;
        // платим не больше, чем есть на счёте и чем должны
        amount = Math.Min(amount, Math.Min(acc.balance, acc.loan.owed));
        if (amount <= 0) return Texts.T("На счёте нет монет. Внеси их сначала.", "No coins in the account. Deposit first.");
        acc.balance -= amount;
        acc.loan.owed -= amount;
        // Paying the last of the debt closes the loan. FinishLoan still counts it as a default if
        // the payment comes after dueTick.
        if (acc.loan.owed <= 0) FinishLoan(acc, m.NowTick, false);
        AccountStore.Save();
        BankUI.MarkDirty();
        return null;
    }

    private static void FinishLoan(AccountData acc, long now, bool forced)
    {
        // Lateness is judged at the moment of closing. A forced close, or any close after dueTick,
        // increments loansDefaulted, and that lowers LoanLimit.
        bool late = now > acc.loan.dueTick;
        if (late || forced) acc.loansDefaulted++; else acc.loansRepaid++;
        // A fresh LoanData clears active, owed and all warning and penalty counters.
        acc.loan = new LoanData();
        var p = Player.m_localPlayer;
        // Removes the debtor status effect at once instead of waiting for the next ProcessLoan.
        if (p != null) p.GetSEMan().RemoveStatusEffect(Plugin.DebtorHash, true);
        Notify(late || forced
            ? Texts.T("Долг закрыт. Хальдор запомнил твоё опоздание.", "Debt closed. Haldor will remember you were late.")
            : Texts.T("Кредит погашен. Хальдор доволен и повысил твой лимит.", "Loan repaid. Haldor is pleased and raised your limit."), true);
    }

    /// <summary>
    /// Overdue means strictly after dueTick while a loan is active. DaysOverdue counts started
    /// days: one tick past due is day 1, and one full Market.Day later is day 2.
    /// </summary>
    internal static bool IsOverdue(AccountData acc, long now) => acc.loan.active && now > acc.loan.dueTick;
    internal static int DaysOverdue(AccountData acc, long now) => IsOverdue(acc, now) ? (int)((now - acc.loan.dueTick) / Market.Day) + 1 : 0;

    // ------------- продажа и ломбард -------------

    internal static string GroupKey(ItemDrop.ItemData it)
    {
        // Builds the key from everything that tells two stacks apart: prefab (or shared name),
        // quality, variant, crafter, world level, durability rounded to one decimal in invariant
        // format, and custom data sorted by key so dictionary order does not matter. Stacks with
        // equal keys are sold or pawned together.
        var sb = new System.Text.StringBuilder();
        sb.Append(it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name).Append('|')
          .Append(it.m_quality).Append('|').Append(it.m_variant).Append('|')
          .Append(it.m_crafterID).Append('|').Append(it.m_crafterName ?? "").Append('|')
          .Append(it.m_worldLevel).Append('|')
          .Append(it.m_shared.m_useDurability ? Math.Round(it.m_durability, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "-");
        if (it.m_customData != null && it.m_customData.Count > 0)
            foreach (var kv in it.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
        return sb.ToString();
    }

    internal static List<ItemDrop.ItemData> GroupItems(string key)
    {
        var p = Player.m_localPlayer;
        if (p == null) return new List<ItemDrop.ItemData>();
        // Equipped items and coins are never included.
        return p.GetInventory().GetAllItems()
            .Where(it => it != null && !it.m_equipped && it.m_shared != null && it.m_shared.m_name != "$item_coins" && GroupKey(it) == key)
            .ToList();
    }

    /// Цена продажи с учётом ставки скупщика и скилла
    internal static double SellValue(ItemDrop.ItemData proto, int count) => Appraiser.UnitValue(proto) * count * Appraiser.SellRate(Skill);

    internal static long PawnLoanFor(ItemDrop.ItemData proto, int count) => (long)Math.Floor(Appraiser.UnitValue(proto) * count * Appraiser.PawnRate(Skill));

    internal static string SellGroup(string key, int count)
    {
        var acc = AccountStore.Get();
        var p = Player.m_localPlayer;
        if (acc == null || p == null) return "";
        var items = GroupItems(key);
        int avail = items.Sum(i => i.m_stack);
        if (avail <= 0) return Texts.T("Таких предметов в инвентаре уже нет.", "You no longer carry those items.");
        // count is clamped to between 1 and the number available, so a request of 0 still sells
        // one and an oversized request sells them all.
        count = Math.Max(1, Math.Min(count, avail));
        // The first stack's value is used for the whole count. Fractional coins carry over in
        // acc.dust: a raw value of 12.7 pays 12 and keeps 0.7, so a next sale worth 5.4 becomes
        // 6.1 and pays 6.
        double raw = SellValue(items[0], count) + acc.dust;
        long payout = (long)Math.Floor(raw);
        var inv = p.GetInventory();
        int left = count;
        // Takes from stacks in inventory order until count is met.
        foreach (var it in items)
        {
            if (left <= 0) break;
            int take = Math.Min(left, it.m_stack);
            if (!inv.RemoveItem(it, take)) return Texts.T("Не удалось забрать предмет.", "Could not take the item.");
            left -= take;
        }
        // Balance and dust change only after every removal succeeded.
        acc.dust = raw - payout;
        acc.balance += payout;
        LastPay = payout;
        AccountStore.Save();
        RaiseSkill(0.05f);
        BankUI.MarkDirty();
        return null;
    }

    internal static string PawnGroup(string key, int count)
    {
        var acc = AccountStore.Get();
        var p = Player.m_localPlayer;
        var m = Market.Get();
        if (acc == null || p == null || m == null) return "";
        var items = GroupItems(key);
        int avail = items.Sum(i => i.m_stack);
        if (avail <= 0) return Texts.T("Таких предметов в инвентаре уже нет.", "You no longer carry those items.");
        count = Math.Max(1, Math.Min(count, avail));
        // The pawnshop holds at most 20 entries, each one group of pieces.
        if (acc.pawns.Count >= 20) return Texts.T("В ломбарде нет места.", "The pawnshop is full.");
        var proto = items[0];
        // The loan is rounded down, so a few cheap pieces can be worth 0, and then they are
        // refused.
        long loan = PawnLoanFor(proto, count);
        if (loan <= 0) return Texts.T("Под это Хальдор не даст ни монеты. Попробуй заложить побольше штук.", "Haldor won't lend a coin on that. Try pawning more pieces.");
        string prefab = proto.m_dropPrefab != null ? proto.m_dropPrefab.name : "";
        // An item without a drop prefab cannot be rebuilt on redemption, so it is refused.
        if (string.IsNullOrEmpty(prefab)) return Texts.T("Этот предмет нельзя заложить.", "This item can't be pawned.");
        // Stores everything Redeem needs to rebuild the items. Buyback is 125% of the loan rounded
        // up, so a loan of 10 has a buyback of 13.
        var pi = new PawnItem
        {
            id = acc.nextId++, prefab = prefab, displayName = Localization.instance.Localize(proto.m_shared.m_name),
            stack = count, quality = proto.m_quality, variant = proto.m_variant,
            durability = proto.m_durability, crafterId = proto.m_crafterID,
            crafterName = proto.m_crafterName ?? "", worldLevel = proto.m_worldLevel,
            loan = loan, buyback = (long)Math.Ceiling(loan * 1.25), dueTick = m.NowTick + 480 // 5 дней
        };
        // Custom data is copied into the pawn as key-value pairs, and Redeem writes it back.
        if (proto.m_customData != null)
            foreach (var kv in proto.m_customData) pi.custom.Add(new KV { k = kv.Key, v = kv.Value });
        var inv = p.GetInventory();
        int left = count;
        foreach (var it in items)
        {
            if (left <= 0) break;
            int take = Math.Min(left, it.m_stack);
            if (!inv.RemoveItem(it, take)) return Texts.T("Не удалось забрать предмет.", "Could not take the item.");
            left -= take;
        }
        acc.pawns.Add(pi);
        // The loan is credited to the account only after the items were taken.
        acc.balance += loan;
        AccountStore.Save();
        BankUI.MarkDirty();
        return null;
    }

    internal static string Redeem(PawnItem pi)
    {
        var acc = AccountStore.Get();
        var p = Player.m_localPlayer;
        if (acc == null || p == null || pi == null) return "";
        // The buyback must already be on the account; pocket coins are not drawn here.
        if (acc.balance < pi.buyback) return Texts.T("Нужно " + Texts.Coins(pi.buyback) + " монет на счёте.", "You need " + Texts.Coins(pi.buyback) + " coins in the account.");
        var inv = p.GetInventory();
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pi.prefab) : null;
        if (prefab == null) return Texts.T("Этот предмет больше не существует в игре.", "This item no longer exists in the game.");
        int maxStack = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        // Ceiling division: 120 pieces with a maximum stack of 50 need 3 slots. A single stack is
        // checked with CanAddItem; more than one stack needs that many empty slots.
        int needSlots = (pi.stack + maxStack - 1) / maxStack;
        if (needSlots > 1 ? inv.GetEmptySlots() < needSlots : !inv.CanAddItem(prefab, pi.stack))
            return Texts.T("Нет места в инвентаре.", "No room in your inventory.");
        int left = pi.stack;
        while (left > 0)
        {
            int chunk = Math.Min(left, maxStack);
            // Each chunk is rebuilt with the stored quality, variant and crafter, and then gets
            // its durability, world level and custom data back.
            var item = inv.AddItem(pi.prefab, chunk, pi.quality, pi.variant, pi.crafterId, pi.crafterName);
            if (item == null) return Texts.T("Нет места в инвентаре.", "No room in your inventory.");
            item.m_durability = pi.durability;
            item.m_worldLevel = pi.worldLevel;
            if (pi.custom != null)
                foreach (var kv in pi.custom) item.m_customData[kv.k] = kv.v;
            left -= chunk;
        }
        // The buyback is charged and the pawn removed only after every chunk was added.
        acc.balance -= pi.buyback;
        acc.pawns.Remove(pi);
        AccountStore.Save();
        BankUI.MarkDirty();
        return null;
    }

    // ------------- тик -------------

    internal static void Pulse()
    {
        var p = Player.m_localPlayer;
        var m = Market.Get();
        // Called repeatedly; it does nothing when the player is missing or dead.
        if (p == null || m == null || p.IsDead()) return;
        if (!m.IsWarm) return;               // первый замер — просто отметка во времени, без скачка PnL
        var acc = AccountStore.Get();
        if (acc == null) return;
        long now = m.NowTick;
        bool changed = false;
        // On an account's first run the clock starts at now, so no earlier ticks are replayed.
        if (acc.lastTick < 0) acc.lastTick = now;
        if (now > acc.lastTick)
        {
            // догоняем пропущенные тики, но не дальше 5760 тиков назад
            long from = Math.Max(acc.lastTick + 1, now - 5760L);
            // Makes the market ready up to now before prices for the replayed ticks are read.
            m.EnsureTo(now);
            // Each missed tick runs fills, dividends, bankruptcies, liquidations and stops in
            // order, so time spent away plays out tick by tick.
            for (long t = from; t <= now; t++) changed |= ProcessTick(acc, m, t);
            acc.lastTick = now;
            // Whenever anything is open or owed, the account is saved so the advanced lastTick is
            // stored along with it.
            if (acc.positions.Count > 0 || acc.orders.Count > 0 || acc.loan.active || acc.pawns.Count > 0) changed = true;
        }
        // These checks run once per call at the current tick, not for each replayed tick.
        changed |= ProcessLoan(acc, m, now, p);
        MarketHoursNotices(acc, m, now);
        changed |= ProcessPawns(acc, now);
        changed |= ProcessAlerts(acc, m, now);
        WhaleWatch(acc, m, now);
        FlushDividendNews(acc);
        if (changed) { AccountStore.Save(); BankUI.MarkDirty(); }
    }

    /// <summary>
    /// Shows the text like Notify but does not add it to the notice feed.
    /// </summary>
    internal static void Toast(string text, bool center = false)
    {
        var p = Player.m_localPlayer;
        if (p != null)
            p.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
    }

    private static void MarketHoursNotices(AccountData acc, Market m, long now)
    {
        // A new seed resets the remembered open state and the one-minute warning.
        if (_lastSeed != m.Seed) { _lastSeed = m.Seed; _lastOpen = null; _warnedFor = -1; }
        bool open = Market.IsOpen(now);
        bool engaged = acc.used || acc.positions.Count > 0 || acc.balance > 0; // первый вход и банкротов не трогаем
        // A toast fires only when the state differs from the previous call, never on the first
        // call, and only if hours notices are enabled.
        if (engaged && _lastOpen.HasValue && _lastOpen.Value != open && acc.nHours)
        {
            if (open) Toast(OpeningSummary(m, now));
            else Toast(Texts.T("Биржа Хальдора закрылась до рассвета. Ночью копятся заявки.", "Haldor's exchange closed until dawn. Orders pile up overnight."));
        }
        if (engaged && !open && acc.nMinute)
        {
            long nxt = Market.NextOpenTick(now);
            // Warns once per upcoming opening, when it is 60 seconds away or less.
            if (_warnedFor != nxt && m.SecondsUntilTick(nxt) <= 60)
            {
                _warnedFor = nxt;
                Toast(Texts.T("Торги откроются через минуту!", "Trading opens in one minute!"), true);
            }
        }
        _lastOpen = open;

        long tickOfDay = now % Market.Day;
        long day = now / Market.Day;
        // Runs at most once per market day, while open and from tick-of-day 64 on. It lists listed
        // stocks whose ex-dividend day is tomorrow, each with its yield.
        if (engaged && acc.nDiv && open && tickOfDay >= 64 && _divRemindDay != day)
        {
            _divRemindDay = day;
            var soon = new List<string>();
            for (int i = 0; i < Stocks.All.Count; i++)
                if (Stocks.IsListed(Stocks.All[i]) && m.IsExDay(i, day + 1)) soon.Add(Stocks.All[i].Sym + " " + Texts.Pct(Stocks.All[i].DivYield, false));
            if (soon.Count > 0)
                Toast(Texts.T("Завтра утром отсечка дивидендов: ", "Ex-dividend tomorrow morning: ") + string.Join(", ", soon) + Texts.T(". Купи до 18:00, чтобы получить выплату.", ". Buy before 18:00 to get paid."));
        }
    }

    private static string OpeningSummary(Market m, long now)
    {
        // Each gap is the move from the previous tick to this one, so a price going from 100 to
        // 104 is +4%. Indices and unlisted stocks are left out, and the three largest moves by
        // absolute size are shown.
        var gaps = new List<KeyValuePair<string, double>>();
        for (int i = 0; i < Stocks.All.Count; i++)
        {
            var d = Stocks.All[i];
            if (d.IsIndex || !Stocks.IsListed(d)) continue;
            double before = m.Price(i, now - 1);
            if (before > 0) gaps.Add(new KeyValuePair<string, double>(d.Sym, m.Price(i, now) / before - 1));
        }
        var top = gaps.OrderByDescending(g => Math.Abs(g.Value)).Take(3).Select(g => g.Key + " " + Texts.Pct(g.Value, true));
        string msg = Texts.T("Торги открыты! Ночные гэпы: ", "Trading is open! Overnight gaps: ") + string.Join(", ", top);
        var soon = new List<string>();
        // Adds the listed stocks whose ex-dividend day is today.
        for (int i = 0; i < Stocks.All.Count; i++)
            if (Stocks.IsListed(Stocks.All[i]) && m.IsExDay(i, now / Market.Day)) soon.Add(Stocks.All[i].Sym + " " + Texts.Pct(Stocks.All[i].DivYield, false));
        if (soon.Count > 0) msg += Texts.T(". Отсечка дивидендов: ", ". Ex-dividend today: ") + string.Join(", ", soon);
        return msg;
    }

    /// <summary>
    /// Dividend coins credited since the last flush; cleared together with the news list.
    /// </summary>
    private static long _divTotalPending;
    /// <summary>
    /// Dividend lines gathered during tick replay, shown together by FlushDividendNews at the end
    /// of Pulse.
    /// </summary>
    private static readonly List<string> _divNews = new();

    private static void PayDividends(AccountData acc, Market m, long t)
    {
        // Called only on a day's opening tick. Positions opened on or after t get nothing.
        foreach (var pos in acc.positions)
        {
            int idx = Stocks.IndexOf(pos.sym);
            if (idx < 0 || pos.openTick >= t) continue;
            long day = t / Market.Day;
            if (!m.IsExDay(idx, day))
                continue;
            var def = Stocks.All[idx];
            double prev = m.Price(idx, t - 1);
            // The dividend is the position's notional at the previous tick's price, times the
            // yield. Margin 100 at leverage 2, entry 10, previous price 12 and yield 0.01 give 200
            // × 1.2 × 0.01 = 2.4.
            double due = pos.margin * pos.lev * (prev / pos.entry) * def.DivYield;
            if (due <= 0) continue;
            if (pos.dir > 0)
            {
                // A long gets the amount rounded down, straight into the balance. A short owes the
                // exact fraction, which lowers its Equity until it closes.
                long amt = (long)Math.Floor(due);
                acc.balance += amt; acc.divTotal += amt; pos.divGot += amt; _divTotalPending += amt;
                _divNews.Add(def.Sym + " +" + Texts.Coins(amt));
            }
            else { pos.divOwed += due; _divNews.Add(def.Sym + " -" + Texts.Coins((long)Math.Ceiling(due)) + Texts.T(" (шорт платит)", " (short pays)")); }
        }
    }

    private static void FlushDividendNews(AccountData acc)
    {
        if (_divNews.Count == 0) return;
        // Always recorded in the feed; toasted only if dividend notices are on.
        Notify(Texts.T("Дивиденды Хальдора: ", "Haldor's dividends: ") + string.Join(", ", _divNews), false, acc.nDiv);
        _divNews.Clear();
        _divTotalPending = 0;
    }

    // ------------- уведомления -------------

    internal const int MaxAlerts = 10;

    internal static string AddAlert(int stock, int dir, double price)
    {
        var acc = AccountStore.Get();
        if (acc == null) return "";
        if (price <= 0) return Texts.T("Введи цену.", "Enter a price.");
        if (acc.alerts.Count >= MaxAlerts) return Texts.T("Не больше 10 оповещений.", "No more than 10 alerts.");
        // Only the symbol is stored, so the alert follows the stock by name.
        acc.alerts.Add(new PriceAlert { id = acc.nextId++, sym = Stocks.All[stock].Sym, dir = dir, price = price });
        AccountStore.Save();
        BankUI.MarkDirty();
        return null;
    }

    internal static void RemoveAlert(PriceAlert a)
    {
        var acc = AccountStore.Get();
        if (acc == null) return;
        acc.alerts.Remove(a);
        AccountStore.Save();
        BankUI.MarkDirty();
    }

    private static bool ProcessAlerts(AccountData acc, Market m, long now)
    {
        // Alerts are checked only during market hours and only at the current tick, not for
        // replayed ticks.
        if (acc.alerts.Count == 0 || !Market.IsOpen(now)) return false;
        bool changed = false;
        foreach (var a in acc.alerts.ToList())
        {
            int i = Stocks.IndexOf(a.sym);
            // Alerts whose symbol Stocks no longer knows are dropped without a message.
            if (i < 0) { acc.alerts.Remove(a); changed = true; continue; }
            double p = m.Price(i, now);
            // An up alert fires at or above its price and a down alert at or below it. Either one
            // is removed once it fires.
            if ((a.dir > 0 && p >= a.price) || (a.dir < 0 && p <= a.price))
            {
                acc.alerts.Remove(a);
                Notify(Texts.T("Оповещение: " + a.sym + " " + (a.dir > 0 ? "выше" : "ниже") + " " + Texts.Price(a.price) + " — сейчас " + Texts.Price(p),
                               "Alert: " + a.sym + " is " + (a.dir > 0 ? "above" : "below") + " " + Texts.Price(a.price) + ", now " + Texts.Price(p)), true, acc.nAlerts);
                changed = true;
            }
        }
        return changed;
    }

    // ------------- киты -------------

    private static readonly HashSet<long> _seenWhales = new();

    /// <summary>
    /// Announces each fund campaign once, only for a stock the player holds, and only within 8
    /// ticks of its start. Campaigns found later are marked as seen without a message.
    /// </summary>
    private static void WhaleWatch(AccountData acc, Market m, long now)
    {
        if (acc.positions.Count == 0) return;
        foreach (var c in m.ActiveCampaigns(now))
        {
            // Start and fund are packed into one long as start × 16 + fund; the pruning below gets
            // the start back by dividing by 16.
            long key = c.Start * 16 + c.Fund;
            if (!_seenWhales.Add(key)) continue;
            if (now - c.Start > 8) continue;
            var st = Stocks.All[c.Stock];
            var pos = acc.positions.FirstOrDefault(p => p.sym == st.Sym);
            if (pos == null) continue;
            bool against = pos.dir != c.Dir;
            // The message is centred when the fund trades against the player's position.
            Notify(Texts.T(Funds.All[c.Fund].Name + " начал " + (c.Dir > 0 ? "скупать" : "продавать") + " " + st.Sym + " — " + (against ? "против твоей позиции!" : "тебе по пути."),
                           Funds.All[c.Fund].Name + " started " + (c.Dir > 0 ? "buying" : "selling") + " " + st.Sym + ", " + (against ? "against your position!" : "in your favour.")), against, acc.nWhales);
        }
        // Once there are more than 500 keys, forgets campaigns that started more than 288 ticks
        // ago.
        if (_seenWhales.Count > 500) _seenWhales.RemoveWhere(k => k/16L < now - 288);
    }

    // ------------- звания -------------

    internal static string Title(AccountData acc)
    {
        // Checked from the top down: three defaults override any skill, and the highest title also
        // needs a total profit of at least 50000.
        float s = Skill;
        if (acc.loansDefaulted >= 3) return Texts.T("Изгой Хальдора", "Haldor's outcast");
        if (s >= 90 && acc.totalPnl >= 50000) return Texts.T("Ярл Иггдрасиля", "Jarl of Yggdrasil");
        if (s >= 70) return Texts.T("Ярл биржи", "Jarl of the Exchange");
        if (s >= 45) return Texts.T("Волк Хальдорова ряда", "Wolf of Haldor Street");
        if (s >= 25) return Texts.T("Торговый викинг", "Trading Viking");
        if (s >= 10) return Texts.T("Подмастерье менялы", "Moneychanger's apprentice");
        return Texts.T("Юнга рынка", "Market cabin boy");
    }

    private static bool ProcessTick(AccountData acc, Market m, long t)
    {
        // Fills run first. A position filled now has openTick = t, so the checks below skip it on
        // this tick.
        bool changed = FillOrders(acc, m, t);
        // Dividends are paid on each day's opening tick, and any new dividend line marks the
        // account changed.
        if (t % Market.Day == Market.OpenTod && acc.positions.Count > 0)
        {
            int prev = _divNews.Count;
            PayDividends(acc, m, t);
            if (_divNews.Count > prev) changed = true;
        }
        // Iterates over a copy, because Close removes from acc.positions.
        foreach (var pos in acc.positions.ToList())
        {
            int idx = Stocks.IndexOf(pos.sym);
            if (idx < 0) continue;
            // банкротство закрывает позицию даже при закрытой бирже
            var bk = m.BankruptcyBetween(idx, Math.Max(pos.openTick, t - 1), t);
            if (bk != null)
            {
                Close(pos, "bankrupt", bk.Price, t);
                Notify(Texts.T(Stocks.All[idx].Name + " обанкротилась! Позиция закрыта по " + Texts.Price(bk.Price) + ".", Stocks.All[idx].Name + " went bankrupt! Position settled at " + Texts.Price(bk.Price) + "."), true, acc.nTrades);
                changed = true;
                continue;
            }
            if (t <= pos.openTick || !Market.IsOpen(t)) continue;            // в тик открытия позиции и ночью — ни ликвидаций, ни стопов
            double p = m.Price(idx, t);
            var v = Value(pos, p, t);
            // Liquidation is checked before stops and triggers at equity of 10% of margin or less,
            // so a margin of 100 is liquidated at equity 10.
            if (v.Equity <= pos.margin * 0.10)
            {
                Close(pos, "liq", p, t);
                Notify(Texts.T("Ликвидация " + pos.sym + ": Хальдор забрал залог " + Texts.Coins(pos.margin) + ".", pos.sym + " liquidated: Haldor took your " + Texts.Coins(pos.margin) + " margin."), true, acc.nTrades);
                changed = true;
            }
            else if (pos.sl > 0 && v.PnlPct * 100 <= -pos.sl)
            {
                // Stop-loss and take-profit are percentages of margin: sl 20 closes at PnlPct
                // −0.20 or worse, and tp 50 closes at +0.50 or better.
                Close(pos, "sl", p, t);
                Notify(Texts.T("Стоп-лосс " + pos.sym + " сработал.", pos.sym + " stop-loss hit."), toast: acc.nTrades);
                changed = true;
            }
            else if (pos.tp > 0 && v.PnlPct * 100 >= pos.tp)
            {
                Close(pos, "tp", p, t);
                Notify(Texts.T("Тейк-профит " + pos.sym + ": прибыль зафиксирована!", pos.sym + " take-profit: gains locked in!"), toast: acc.nTrades);
                changed = true;
            }
        }
        return changed;
    }

    private static bool ProcessPawns(AccountData acc, long now)
    {
        bool changed = false;
        foreach (var pi in acc.pawns.ToList())
        {
            // A pawn past its due tick is removed; the loan already paid stays with the player,
            // and the items are gone.
            if (now > pi.dueTick)
            {
                acc.pawns.Remove(pi);
                Notify(Texts.T("Срок выкупа истёк: «" + pi.displayName + "» теперь принадлежит Хальдору.", "Redemption expired: '" + pi.displayName + "' now belongs to Haldor."));
                changed = true;
            }
        }
        return changed;
    }

    private static bool ProcessLoan(AccountData acc, Market m, long now, Player p)
    {
        var loan = acc.loan;
        if (!loan.active)
        {
            // Without an active loan, any leftover debtor effect is removed.
            if (p.GetSEMan().HaveStatusEffect(Plugin.DebtorHash))
                p.GetSEMan().RemoveStatusEffect(Plugin.DebtorHash, true);
            return false;
        }

        bool changed = false;
        // At most one warning per loan, sent within the 48 ticks before the due tick.
        if (!loan.warned && now >= loan.dueTick - 48 && now <= loan.dueTick)
        {
            loan.warned = true;
            Notify(Texts.T("Ворон Хальдора: «До срока по кредиту меньше полудня. Долг: " + Texts.Coins(loan.owed) + "»",
                           "Haldor's raven: 'Less than half a day until your loan is due. Owed: " + Texts.Coins(loan.owed) + "'"), true, true);
            changed = true;
        }
        if (!IsOverdue(acc, now)) return changed;

        int overdueDays = DaysOverdue(acc, now);
        long day = now / Market.Day;
        // While the loan is overdue the debtor effect is kept on.
        if (!p.GetSEMan().HaveStatusEffect(Plugin.DebtorHash))
            p.GetSEMan().AddStatusEffect(Plugin.DebtorHash, true);

        // The penalty compounds 12% for each day index passed since lastPenaltyDay, rounded up at
        // each step, so 1000 becomes 1120 and then 1255. Several missed days are applied in one
        // call.
        while (loan.lastPenaltyDay < day) { loan.lastPenaltyDay++; loan.owed = (long)Math.Ceiling(loan.owed * 1.12); changed = true; }

        // Seizure runs once per day index. If it clears the debt, the loan is closed and nothing
        // more happens.
        if (loan.lastSeizeDay < day)
        {
            loan.lastSeizeDay = day;
            Seize(acc, m, p);
            changed = true;
            if (!acc.loan.active) return true;
        }

        // визит коллекторов: раз в сутки, ночью, если ты не под крышей
        long collectorDay = (now + 24) / Market.Day;
        // Collectors come at most once per collectorDay, which is the day index of now shifted by
        // 24 ticks. They come only at night, only while the player is outside interiors, and only
        // when enabled in config.
        if (Plugin.CollectorsEnabled.Value && EnvMan.IsNight() && loan.lastCollectorDay < collectorDay && !p.InInterior())
        {
            loan.lastCollectorDay = collectorDay;
            Collectors.Send(p, overdueDays, loan.owed);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Takes payment in order until the debt is covered. First the account balance; then every open
    /// position is closed and its proceeds are taken from the balance; then pocket coins; and last,
    /// if enabled, inventory items.
    /// </summary>
    private static void Seize(AccountData acc, Market m, Player p)
    {
        var loan = acc.loan;
        var taken = new List<string>();

        long ofAccount = Math.Min(acc.balance, loan.owed);
        if (ofAccount > 0) { acc.balance -= ofAccount; loan.owed -= ofAccount; taken.Add(Texts.T(Texts.Coins(ofAccount) + " монет со счёта", Texts.Coins(ofAccount) + " coins from the account")); }

        // затем закрываются все позиции, выручка идёт в счёт долга
        if (loan.owed > 0 && acc.positions.Count > 0)
        {
            // Closing with reason seized pays into the balance after normal slippage and fee, with
            // no insider tax.
            foreach (var pos in acc.positions.ToList()) Close(pos, "seized");
            long ofPositions = Math.Min(acc.balance, loan.owed);
            acc.balance -= ofPositions; loan.owed -= ofPositions;
            taken.Add(Texts.T("все открытые позиции", "all open positions"));
        }

        // потом монеты из кармана
        if (loan.owed > 0)
        {
            // The pocket count is an int, so the cast stays within int range.
            int pocket = (int)Math.Min(InventoryCoins(), loan.owed);
            if (pocket > 0)
            {
                p.GetInventory().RemoveItem("$item_coins", pocket);
                loan.owed -= pocket;
                taken.Add(Texts.T(Texts.Coins(pocket) + " монет из кармана", Texts.Coins(pocket) + " coins from your pocket"));
            }
        }

        // наконец — что попадётся из инвентаря
        if (loan.owed > 0 && Plugin.InventorySeizureEnabled.Value)
        {
            // самые ценные стопки первыми, в зачёт идёт половина оценки
            var candidates = p.GetInventory().GetAllItems()
                .Where(i => i != null && !i.m_equipped && i.m_shared != null && i.m_shared.m_name != "$item_coins" && i.m_dropPrefab != null)
                .OrderByDescending(i => Appraiser.UnitValue(i) * i.m_stack).ToList();
            // Takes up to 8 stacks, highest total value first, each credited at half its unit
            // value, and only the pieces needed. Against a debt of 100, pieces worth 30 each give
            // a credit of 15, so ceil(100 / 15) = 7 pieces are taken for 105 of credit; the
            // overshoot is cut to zero below.
            int bundles = 0;
            foreach (var it in candidates)
            {
                if (loan.owed <= 0) break;
                if (bundles >= 8) break;                            // не больше восьми изъятий за визит
                double unitCredit = Appraiser.UnitValue(it) * 0.50;
                // Worthless items are skipped and do not count toward the 8.
                if (unitCredit <= 0) continue;
                int need = (int)Math.Min(it.m_stack, Math.Ceiling(loan.owed / unitCredit));
                string name = Localization.instance.Localize(it.m_shared.m_name);
                long returned = (long)Math.Floor(unitCredit * need);
                if (p.GetInventory().RemoveItem(it, need))
                {
                    // Each removal lowers the debt by at least 1.
                    loan.owed -= Math.Max(1, returned);
                    taken.Add(name + " x" + need);
                    bundles++;
                }
            }
        }

        if (taken.Count > 0)
            Notify(Texts.T("Коллекторы Хальдора изъяли: ", "Haldor's collectors seized: ") + string.Join(", ", taken), true, true);
        // A debt cleared here is closed as forced, so it counts as a default even when fully paid
        // by seizure.
        if (loan.owed <= 0) { loan.owed = 0; FinishLoan(acc, m.NowTick, forced: true); }
        else Notify(Texts.T("Остаток долга: " + Texts.Coins(loan.owed) + ". Хальдор не забывает.",
                            "Remaining debt: " + Texts.Coins(loan.owed) + ". Haldor never forgets."));
    }
}
