/*
 * Builds the in-game guide as a list of chapters, each an ordered sequence of typed text blocks,
 * with every visible string given as a Russian and English pair through T and highlighted with the
 * colour helpers G, Up and Dn. Build makes one ChapterBuilder per chapter and chains calls that
 * each append one GuideBlock in call order. It then takes the finished GuideChapter from the
 * builder's C field. The class holds no state, so every call to Build allocates new chapters,
 * blocks and strings rather than handing out a shared, cached guide.
 */
using System;
using System.Collections.Generic;

namespace YggdrasilExchange
{
    /// <summary>
    /// Static holder for the guide content, with no fields and so no state between calls. Build is
    /// the only member visible outside the class; the helpers and ChapterBuilder are private and
    /// exist only to keep the chapter definitions short. Every figure the guide quotes (fees, skill
    /// levels, loan rates, trade limits, hours) is a string literal in Build, not a value computed
    /// from or bound to any setting. If the game rules change elsewhere, the matching sentences
    /// here keep their old numbers until they are edited by hand, in both the Russian and the
    /// English argument of each pair.
    /// </summary>
    internal static class GuideContent
    {
        // ---------- content helpers ----------
        private static string T(string ru, string en) { return Texts.T(ru, en); }
        /// <summary>
        /// Wraps s in an opening and closing color tag of rich-text markup, so the text between
        /// them renders in the given RGB hex colour. For example G("E") returns
        /// "&lt;color=#ffc850&gt;E&lt;/color&gt;". s is inserted as is, without escaping, so any
        /// tag already inside s stays active and simply nests within this one. Build calls G inside
        /// the arguments of T, once on the Russian string and once on the English one. The
        /// highlight is therefore concatenated into both language variants before Texts.T ever
        /// receives them, and each variant must wrap its own words.
        /// </summary>
        private static string G(string s) { return "<color=#ffc850>" + s + "</color>"; }     // runestone gold
        /// <summary>
        /// Same wrapping as G with a different colour, used in Build wherever the text describes a
        /// price going up. For example Up("MEAD") returns
        /// "&lt;color=#73e06b&gt;MEAD&lt;/color&gt;". In the World Pulse table some definition
        /// cells are a bare Up call with no T around it, such as the build row's Up("GREY, TROL").
        /// That cell is the same for both languages, which only works because its content is ticker
        /// symbols that read identically in Russian and English.
        /// </summary>
        private static string Up(string s) { return "<color=#73e06b>" + s + "</color>"; }   // +% rise green
        /// <summary>
        /// Counterpart of Up for falling prices and penalties; Dn("падает") yields
        /// "&lt;color=#ff6050&gt;падает&lt;/color&gt;". Like the other helpers it only concatenates
        /// strings and never checks its input. A null s just contributes nothing between the tags,
        /// because C# string concatenation treats a null operand as empty. Build uses it inside T
        /// arguments, as in the debt-collection steps and in the glossary definition of a short.
        /// </summary>
        private static string Dn(string s) { return "<color=#ff6050>" + s + "</color>"; }   // -% fall red

        /// <summary>
        /// Assembles the whole guide in a fixed order of thirteen chapters: start, glossary, chart,
        /// first trade, risk, dividends, rumours, World Pulse, loans, pawnshop, skill, settings and
        /// tips. The list position is the only order these chapters carry. Each chapter is one
        /// expression: a new ChapterBuilder taking a translated title and a translated short word
        /// stored as Icon, then block calls, then .C to hand over the GuideChapter. Every chapter
        /// here begins with a Q quote block. Chapter 1, for example, produces six blocks in this
        /// order: Quote, P, H, Steps with five items, Tip and Warn.
        /// </summary>
        internal static List<GuideChapter> Build()
        {
            // A new list is created on every call, and nothing keeps a reference to it after Build
            // returns. The caller can therefore reorder, filter or append chapters without
            // touching any other caller's copy. Calling Build again evaluates every T call anew,
            // so the returned strings reflect whatever Texts.T yields at the time of that call.
            var chapters = new List<GuideChapter>();

            // ====================================================== 1
            chapters.Add(new ChapterBuilder(T("С чего начать", "Getting started"), T("старт", "start"))
                .Q(T("«Монета, что лежит в сундуке, спит. Монета на бирже работает. Иногда против тебя.» — Хальдор",
                     "'A coin in a chest sleeps. A coin on the exchange works. Sometimes against you.' — Haldor"))
                .P(T("Это биржа Вальхейма. Ты покупаешь " + G("акции") + " викингских компаний: тролльей логистики, медоварни, драугровой ипотеки и других. Если цена потом вырастет, ты продашь дороже и заработаешь. Если упадёт, потеряешь часть монет.",
                     "This is Valheim's stock exchange. You buy " + G("shares") + " of viking companies: troll logistics, a mead hall, a draugr mortgage bank and more. If the price later rises, you sell higher and earn. If it falls, you lose some coins."))
                .H(T("Первые пять минут", "Your first five minutes"))
                .Steps(
                    T("Возьми " + G("молот") + ", открой вкладку " + G("Misc") + " и поставь " + G("Биржевой стол Хальдора") + ". Нужен верстак рядом и 10 качественной древесины и 100 монет. Стол появится в меню, когда ты хоть раз подберёшь каждый из этих материалов.",
                      "Take the " + G("hammer") + ", open the " + G("Misc") + " tab and place " + G("Haldor's Exchange Desk") + ". You need a workbench nearby, 10 fine wood and 100 coins. The desk shows up in the menu once you have picked up each material at least once."),
                    T("Подойди к столу и нажми " + G("E") + ". Откроется окно биржи. Закрыть его можно клавишей " + G("Esc") + " или крестиком.",
                      "Walk up to the desk and press " + G("E") + ". The exchange window opens. Close it with " + G("Esc") + " or the cross."),
                    T("Вкладка " + G("Банк") + ": впиши сумму и нажми " + G("Внести") + ". Монеты из кармана перейдут на счёт.",
                      "Go to the " + G("Bank") + " tab, enter an amount and press " + G("Deposit") + ". Coins move from your pocket to your account."),
                    T("Вкладка " + G("Биржа") + ": слева выбери компанию и нажми " + G("КУПИТЬ") + ". В окне заявки впиши сумму (например 100) или количество акций, оставь плечо " + G("1x") + " и подтверди. Днём (06:00–18:00) сделка проходит сразу, ночью заявка исполнится утром.",
                      "Go to the " + G("Exchange") + " tab: pick a company on the left and press " + G("BUY") + ". In the order window enter an amount (say 100) or a number of shares, keep leverage at " + G("1x") + " and confirm. In daytime (06:00–18:00) it fills at once; at night the order fills in the morning."),
                    T("Вкладка " + G("Портфель") + ": там видно, сколько ты сейчас зарабатываешь или теряешь. Когда захочешь забрать деньги, нажми " + G("Закрыть") + ".",
                      "The " + G("Portfolio") + " tab shows how much you are making or losing right now. When you want your money back, press " + G("Close") + "."))
                .Tip(T("Деньги на счёте ничего не весят и не теряются при смерти. Банк — самое безопасное место для монет.",
                       "Coins in the account weigh nothing and are kept when you die. The bank is the safest place for your coins."))
                .Warn(T("Рынок случаен. Гарантированного заработка нет: любая акция может упасть. Начинай с небольших сумм.",
                        "The market is random. There is no guaranteed profit: any stock can fall. Start with small amounts.")).C);

            // ====================================================== 2
            chapters.Add(new ChapterBuilder(T("Словарик", "Glossary"), T("слова", "words"))
                .Q(T("Не знаешь слова — спроси. Не спросил — заплатишь.", "Don't know a word? Ask. Didn't ask? You'll pay."))
                .Table(
                    (T("Акция", "Share"), T("Доля компании. Её цена всё время меняется.", "A piece of a company. Its price keeps changing.")),
                    (T("Ставка", "Stake"), T("Сколько своих монет ты вкладываешь в сделку.", "How many of your own coins you put into a trade.")),
                    (T("Купить (лонг)", "Buy (long)"), T("Зарабатываешь, когда цена " + Up("растёт") + ".", "You earn when the price " + Up("rises") + ".")),
                    (T("Шорт", "Short"), T("Ставка на падение: зарабатываешь, когда цена " + Dn("падает") + ".", "A bet on a fall: you earn when the price " + Dn("drops") + ".")),
                    (T("Плечо", "Leverage"), T("Множитель. Плечо 3x — сделка в три раза больше ставки: и прибыль, и убыток втрое.", "A multiplier. 3x makes the trade three times your stake: triple profit, triple loss.")),
                    (T("Позиция", "Position"), T("Твоя открытая сделка. Живёт, пока ты её не закроешь.", "Your open trade. It stays until you close it.")),
                    (T("Комиссия", "Fee"), T("Плата Хальдору при открытии и при закрытии сделки.", "Haldor's cut when you open and when you close a trade.")),
                    (T("Проскальзывание", "Slippage"), T("У очень крупных сделок цена исполнения чуть хуже.", "Very big trades get a slightly worse price.")),
                    (T("Ликвидация", "Liquidation"), T("Хальдор сам закрывает сделку, если убыток съел 90% ставки.", "Haldor closes your trade himself when losses eat 90% of the stake.")),
                    (T("Тик", "Tick"), T("Шаг цены: каждые 15 игровых минут.", "One price step: every 15 in-game minutes.")),
                    (T("Гэп", "Gap"), T("Скачок цены утром: ночью торгов нет, а новости копятся.", "A morning jump: there's no trading at night, but news piles up.")),
                    (T("Дивиденд", "Dividend"), T("Часть прибыли, которую компания выплачивает держателям акций.", "A share of profit a company pays to its shareholders.")),
                    (T("Отсечка", "Ex-date"), T("Утро выплаты дивиденда. Получит тот, кто держал акцию накануне.", "The payout morning. Whoever held the share the day before gets paid.")),
                    (T("IPO", "IPO"), T("Компания выходит на биржу. У нас — после победы над боссом.", "A company gets listed. Here: after a boss is defeated."))).C);

            // ====================================================== 3
            chapters.Add(new ChapterBuilder(T("Биржа и график", "Exchange & chart"), T("график", "chart"))
                .Q(T("Солнце встаёт — торги открыты. Солнце садится — считай монеты.",
                     "The sun rises, trading opens. The sun sets, count your coins."))
                .H(T("Часы работы", "Opening hours"))
                .P(T("Биржа открыта с " + G("06:00 до 18:00") + " по игровому времени. Цена меняется каждые 15 игровых минут (это около 12 секунд реального времени). Ночью купить и продать нельзя, а цена на экране замирает.",
                     "The exchange is open from " + G("06:00 to 18:00") + " in-game. The price changes every 15 in-game minutes (about 12 real seconds). At night you can't buy or sell, and the price on screen freezes."))
                .P(T("Но ночью жизнь не стоит: новости приходят, справедливая цена движется. Поэтому утром цена может сразу прыгнуть вверх или вниз. Это " + G("гэп") + ". Ночью в карточке компании видно, кто сейчас сильнее, покупатели или продавцы.",
                     "But life goes on at night: news arrives and the fair price moves. So in the morning the price can jump up or down at once. That's a " + G("gap") + ". At night the company card shows whether buyers or sellers are stronger."))
                .H(T("Ночные заявки", "Night orders"))
                .P(T("Ночью можно нажать " + G("КУПИТЬ") + " или " + G("ШОРТ") + " и подать " + G("заявку") + ". Монеты (ставка и комиссия) сразу резервируются, а в " + G("06:00") + " заявка исполняется по цене открытия. Она висит в " + G("Портфеле") + ", и её можно отменить до открытия: монеты вернутся.",
                     "At night you can press " + G("BUY") + " or " + G("SHORT") + " and place an " + G("order") + ". Your coins (stake and fee) are reserved at once, and at " + G("06:00") + " the order fills at the opening price. It sits in the " + G("Portfolio") + " and can be cancelled before the open: the coins come back."))
                .P(T("Утренний гэп может быть и в твою пользу, и против. Если за ночь вышла новость, цена открытия отличается от ночной.",
                     "The morning gap can go for or against you. If news came out overnight, the opening price differs from the night price."))
                .H(T("Как читать график", "Reading the chart"))
                .Steps(
                    T("Кнопки над графиком выбирают период: от 1 дня до 1 года (месяц = 30 игровых дней).",
                      "Buttons above the chart choose the period: from 1 day to 1 year (a month is 30 game days)."),
                    T(Up("Зелёная") + " линия — цена выросла за период, " + Dn("красная") + " — упала.",
                      "A " + Up("green") + " line means the price rose over the period, a " + Dn("red") + " one that it fell."),
                    T("Синие полосы — ночи. Столбики внизу — объём торгов.",
                      "Blue bands are nights. The bars at the bottom are trading volume."),
                    T("Наведи мышь на график, и увидишь цену и время в этой точке.",
                      "Hover over the chart to see the price and time at that point."),
                    T("Жёлтые и фиолетовые метки сверху — новости. Цветные ромбики снизу — события в мире (наведи мышь, чтобы прочитать).",
                      "Yellow and purple marks at the top are news. Coloured diamonds at the bottom are world events (hover to read them)."),
                    T("Пунктир — цена, по которой ты сам вошёл в сделку. Треугольник — вход (вверх: покупка, вниз: шорт), крестик — выход. " + G("Золотые") + " отметки твои, " + G("голубые") + " — друзей. Наведи мышь, и увидишь, кто и за сколько купил. Показ твоих сделок друзьям отключается в Настройках.",
                      "The dotted line is the price you entered at. A triangle is an entry (up: buy, down: short), a cross is an exit. " + G("Gold") + " marks are yours, " + G("blue") + " are your friends'. Hover to see who bought at what price. You can stop showing your trades to friends in Settings."))
                .Tip(T("За финальными боссами открываются элитные компании: " + G("BIFR") + " (около 1 500 за акцию, спокойный банк с дивидендами), " + G("VALK") + " (около 2 600) и " + G("RGNK") + " (около 4 200, рискованный конгломерат конца света). Дорогая акция не лучше дешёвой: важны проценты роста, а не цена штуки.",
                       "Elite companies open after the final bosses: " + G("BIFR") + " (about 1,500 a share, a calm dividend bank), " + G("VALK") + " (about 2,600) and " + G("RGNK") + " (about 4,200, a risky end-of-the-world conglomerate). A pricey share isn't better than a cheap one: what counts is percent growth, not the price per share."))
                .Tip(T("Индекс " + G("YGGD") + " — средняя цена всего рынка. Облигации " + G("ODIN") + " почти не скачут: это тихая гавань.",
                       "The " + G("YGGD") + " index is the average of the whole market. " + G("ODIN") + " bonds barely move: they're a safe harbour.")).C);

            // ====================================================== 4
            chapters.Add(new ChapterBuilder(T("Первая сделка", "Your first trade"), T("сделка", "trade"))
                .Q(T("Купи дешевле, продай дороже. Всё остальное — подробности.",
                     "Buy low, sell high. The rest is details."))
                .Steps(
                    T("Открой вкладку " + G("Биржа") + " днём. В заголовке окна написано, открыта ли биржа.",
                      "Open the " + G("Exchange") + " tab in daytime. The window header says whether trading is open."),
                    T("Выбери компанию слева. Справа появятся её цена, история и девиз.",
                      "Pick a company on the left. Its price, history and motto appear on the right."),
                    T("Нажми " + G("КУПИТЬ") + ". Откроется окно заявки. Впиши " + G("количество акций") + " или " + G("сумму") + " (или нажми 10% / 25% / 50% / Максимум). Второе поле пересчитается само. Минимальная ставка 10 монет.",
                      "Press " + G("BUY") + ". An order window opens. Enter a " + G("quantity of shares") + " or an " + G("amount") + " (or press 10% / 25% / 50% / Max). The other field updates itself. The minimum stake is 10 coins."),
                    T("Плечо оставь " + G("1x") + ". Это обычная покупка акции: держи сколько хочешь, без платы за заём.",
                      "Keep leverage at " + G("1x") + ". That's a plain share purchase: hold it as long as you like, with no borrowing cost."),
                    T("Внизу окна видно итог: сколько акций, комиссия и сколько спишется. Комиссию считать не нужно: она входит в сумму. Если монет на счёте не хватает, недостающее перенесётся из кармана.",
                      "The window shows the result: shares, fee and the total charged. You don't calculate the fee: it's inside the total. If the account is short, the rest moves from your pocket."),
                    T("Подтверди кнопкой " + G("КУПИТЬ") + ". Позиция появится во вкладке " + G("Портфель") + ": покупки одной акции сложатся в одну строку со средней ценой входа, количеством и прибылью в процентах.",
                      "Confirm with " + G("BUY") + ". The position appears in the " + G("Portfolio") + " tab: purchases of one stock merge into one row with average entry, quantity and profit in percent."),
                    T("Когда решишь забрать деньги, нажми там " + G("Закрыть") + ". Монеты вернутся на счёт вместе с прибылью или за вычетом убытка.",
                      "When you want your money, press " + G("Close") + " there. The coins return to your account with the profit, or minus the loss."))
                .Ex(T("Ты купил HALD на 100 монет по цене 120. Цена выросла до 132, то есть на 10%. Сделка стоит 110 монет. Минус комиссия примерно 2% на входе и 2% на выходе, и на руки придёт около 106. Чистая прибыль ~6 монет.",
                      "You bought HALD for 100 coins at 120. It rose to 132, that's +10%. Your trade is now worth 110. Minus about 2% fee on entry and 2% on exit, you get back about 106. Net profit is about 6 coins."))
                .Tip(T("Комиссия падает с ростом навыка Торговля: с 2% до 0,25%. Поэтому на мелких движениях новичку заработать трудно, лучше держать дольше.",
                       "The fee drops as your Trading skill grows: from 2% to 0.25%. A beginner struggles to profit on small moves, so hold longer."))
                .Warn(T("Одновременно можно держать не больше 12 сделок.", "You can hold at most 12 trades at once.")).C);

            // ====================================================== 5
            chapters.Add(new ChapterBuilder(T("Шорт, плечо, стопы", "Shorts, leverage, stops"), T("риск", "risk"))
                .Q(T("Плечо — как боевой топор: в умелых руках чудо, в неумелых — без ноги.",
                     "Leverage is a battle axe: a marvel in skilled hands, a lost leg in clumsy ones."))
                .H(T("Шорт: заработать на падении", "Short: profit from a fall"))
                .P(T("Кнопка " + G("ШОРТ") + " открывается с 5 уровня навыка Торговля. Ты как будто занял акцию и продал её. Если цена упала, выкупаешь дешевле и забираешь разницу. За заём шорт платит 0,4% в день от размера сделки.",
                     "The " + G("SHORT") + " button unlocks at Trading 5. It's as if you borrowed a share and sold it. If the price falls, you buy it back cheaper and keep the difference. A short pays 0.4% a day of its size for the loan."))
                .H(T("Плечо: больше прибыль, больше риск", "Leverage: bigger profit, bigger risk"))
                .Table(
                    (T("2x", "2x"), T("с 10 уровня Торговли", "from Trading 10")),
                    (T("3x", "3x"), T("с 25 уровня", "from level 25")),
                    (T("5x", "5x"), T("с 45 уровня", "from level 45")),
                    (T("10x", "10x"), T("с 70 уровня", "from level 70")))
                .P(T("С плечом 5x ставка 100 монет работает как 500. Цена выросла на 4% — ты заработал 20% от ставки. Упала на 4% — потерял 20%. За заёмную часть каждый день платишь 0,4%.",
                     "At 5x a 100-coin stake works like 500. The price rose 4%, you made 20% of your stake. It fell 4%, you lost 20%. You pay 0.4% a day on the borrowed part."))
                .Warn(T("Если убыток съел 90% ставки, Хальдор закрывает сделку сам, а ставка пропадает. При плече 10x для этого хватит падения цены примерно на 9%. В окне сделки всегда написано, при какой цене будет ликвидация.",
                        "If losses eat 90% of the stake, Haldor closes the trade himself and the stake is gone. At 10x that takes only about a 9% move. The trade box always shows the liquidation price."))
                .H(T("Стоп-лосс и тейк-профит", "Stop-loss and take-profit"))
                .P(T("С 15 уровня. Ты заранее задаёшь в процентах от ставки: " + G("стоп-лосс") + " закроет сделку, если убыток дошёл до этой величины, " + G("тейк-профит") + " закроет, если прибыль дошла. Работают, даже если тебя нет у стола.",
                     "From level 15. You set them in percent of the stake: a " + G("stop-loss") + " closes the trade when the loss reaches that size, a " + G("take-profit") + " when the profit does. They work even when you're away from the desk."))
                .Ex(T("Ставка 200, стоп-лосс 25, тейк-профит 50. Сделка закроется сама, когда потеряет 50 монет или заработает 100.",
                      "Stake 200, stop-loss 25, take-profit 50. The trade closes itself when it has lost 50 coins or made 100.")).C);

            // ====================================================== 6
            chapters.Add(new ChapterBuilder(T("Дивиденды", "Dividends"), T("доход", "income"))
                .Q(T("Терпеливый викинг кормится круглый год.", "A patient viking eats all year round."))
                .P(T("Семь компаний платят дивиденды: " + G("HALD, MEAD, DRGR, RAVN, LOX, FULN, FADR") + ". Каждая — по своему расписанию, раз в несколько дней. Пометка «див.» в списке компаний — это они.",
                     "Seven companies pay dividends: " + G("HALD, MEAD, DRGR, RAVN, LOX, FULN, FADR") + ". Each on its own schedule, every few days. The 'div' tag in the company list marks them."))
                .Steps(
                    T("В карточке компании видна дата следующей отсечки.",
                      "The company card shows the next ex-date."),
                    T("Купи акцию (кнопка КУПИТЬ) до 18:00 накануне отсечки. Ночью уже не успеешь: биржа закрыта.",
                      "Buy the share (BUY) before 18:00 the day before. At night it's too late: the exchange is closed."),
                    T("Утром отсечки дивиденд сам придёт на счёт, письмом в банк.",
                      "On the ex-date morning the dividend lands in your account, with a letter."),
                    T("В тот же момент цена открывается ниже ровно на размер дивиденда. Это честно: деньги ушли из компании к тебе.",
                      "At the same moment the price opens lower by the dividend. That's fair: the money left the company and went to you."))
                .Warn(T("Шорт по такой компании наоборот платит дивиденд из своей ставки.",
                        "A short on such a company pays the dividend out of its stake instead.")).C);

            // ====================================================== 7
            chapters.Add(new ChapterBuilder(T("Новости, слухи, фонды", "News, rumours, funds"), T("слухи", "rumours"))
                .Q(T("Вороны знают всё. Но не все вороны говорят правду.",
                     "Ravens know everything. Not every raven tells the truth."))
                .H(T("Новости", "News"))
                .P(T("Компании живут своей жизнью: удачные и неудачные новости двигают их цену. Новость о партнёре задевает и связанные компании. Все новости — во вкладке " + G("Новости") + ".",
                     "Companies live their own lives: good and bad news move their prices. News about a partner touches related companies too. All news is on the " + G("News") + " tab."))
                .H(T("Слухи", "Rumours"))
                .P(T("Слухи приходят до новости: за 2 часа, а с ростом навыка до 12. Но часть слухов — выдумка, а часть перевирает, хорошая новость будет или плохая. Чем выше навык, тем чаще слухи верны. С 20 уровня ты слышишь и о планах фондов.",
                     "Rumours arrive before the news: 2 hours ahead, up to 12 as your skill grows. But some are made up, and some get it backwards. The higher your skill, the more often they're right. From level 20 you also hear about the funds' plans."))
                .H(T("Фонды-конкуренты", "Rival funds"))
                .P(T("Шесть фондов (Тролль Капитал, Ведьмин Котёл и другие) скупают или продают акции крупными партиями и двигают цены. Фонд может разориться. Их сделки и рейтинг — во вкладке " + G("Фонды") + ". Если фонд взялся за твою акцию, придёт уведомление.",
                     "Six funds (Troll Capital, Witch's Cauldron and others) buy or sell in big blocks and move prices. A fund can go bust. Their deals and the ranking are on the " + G("Funds") + " tab. If a fund goes after your stock, you get a notice."))
                .H(T("IPO и банкротства", "IPOs and bankruptcies"))
                .P(T("Часть компаний выходит на биржу только после победы над боссом. Если цена компании падает почти до нуля, компания разоряется: все сделки по ней закрываются по последней цене, а потом она начинает заново.",
                     "Some companies only get listed after a boss is defeated. If a company's price falls close to zero, it goes bankrupt: all trades in it are settled at the last price, and then it starts over."))
                .Tip(T("Индикатор настроения рынка (от «Ужаса Рагнарёка» до «Золотой лихорадки») подсказывает, паникует толпа или жадничает.",
                       "The market mood gauge (from 'Ragnarök terror' to 'Gold fever') tells you whether the crowd panics or gets greedy.")).C);

            // ====================================================== 8
            chapters.Add(new ChapterBuilder(T("Пульс мира", "World Pulse"), T("мир", "world"))
                .Q(T("Убил тролля — продай акции троллей. Погиб от тролля — купи.",
                     "Killed a troll? Sell troll stock. Killed by a troll? Buy."))
                .P(T("Рынок живёт вашей игрой. Всё, что вы с друзьями делаете в мире, попадает в общую " + G("летопись") + ", и цены на это отвечают. У всех игроков одни и те же события и одни и те же цены.",
                     "The market lives off your game. Everything you and your friends do goes into a shared " + G("chronicle") + ", and prices respond. Every player sees the same events and the same prices."))
                .Table(
                    (T("Убиваешь тварей", "You kill creatures"), T("их компания " + Dn("падает") + ": грейдварфы → GREY, тролли → TROL, нежить → DRGR, фулинги → FULN, искатели → QUEN", "their company " + Dn("falls") + ": greydwarfs → GREY, trolls → TROL, undead → DRGR, fulings → FULN, seekers → QUEN")),
                    (T("Погибаешь", "You die"), T("твои убийцы и DRGR " + Up("растут"), "your killers and DRGR " + Up("rise"))),
                    (T("Строишь", "You build"), Up("GREY, TROL")),
                    (T("Копаешь руду", "You mine ore"), Up("HALD, DVRG")),
                    (T("Плаваешь", "You sail"), Up("SERP")),
                    (T("Пьёшь медовуху", "You drink mead"), Up("MEAD")),
                    (T("Тратишь у торговцев", "You spend at traders"), T(Up("HALD") + " (Хальдор), " + Up("HILD") + " (Хильдир), " + Up("BOGW") + " (ведьма)", Up("HALD") + " (Haldor), " + Up("HILD") + " (Hildir), " + Up("BOGW") + " (witch)")),
                    (T("Набег", "A raid"), T("нападающие " + Up("растут") + ", все бегут в ODIN. Отбились без потерь — нападающие " + Dn("рушатся"), "raiders " + Up("rise") + ", everyone runs to ODIN. Repelled without losses — raiders " + Dn("crash"))),
                    (T("Босс повержен", "A boss falls"), T("его сторона " + Dn("рушится") + ", рынок празднует", "his side " + Dn("crashes") + ", the market celebrates")),
                    (T("Первым вошёл в биом", "First into a biome"), T("растут компании этих земель", "that land's companies " + Up("rise"))))
                .H(T("Цепочки событий", "Event chains"))
                .P(T("Одно тянет за собой другое. Погиб от троллей — у тебя есть сутки на " + G("месть") + ": убей шестерых, и акции троллей рухнут ещё раз. После набега можно " + G("отстроиться") + ", после победы — устроить " + G("пир") + ". Открытые цепочки и их прогресс видно во вкладке " + G("Пульс мира") + ".",
                     "One thing leads to another. Killed by trolls? You have a day for " + G("vengeance") + ": slay six and troll stock crashes again. After a raid you can " + G("rebuild") + ", after a victory throw a " + G("feast") + ". Open chains and their progress are on the " + G("World Pulse") + " tab."))
                .H(T("Честные правила", "Fair rules"))
                .Steps(
                    T("Мелкие дела дают маленький эффект, и он быстро тает. Накрутить цену беготнёй нельзя.",
                      "Small deeds give a small effect that fades fast. You can't pump a price by grinding."),
                    T("Пока биржа не учла новость, торги этими акциями на паузе (около 25 секунд).",
                      "Until the exchange has priced in the news, those stocks are halted (about 25 seconds)."),
                    T("Налог на инсайд: если ты открыл сделку и в течение суток сам вызвал событие, которое сдвинуло цену в твою пользу на 2% и больше, Хальдор заберёт половину прибыли.",
                      "Insider tax: if you open a trade and within a day cause an event that moves the price your way by 2% or more, Haldor takes half the profit."))
                .Tip(T("Карточки новостей на экране можно выключить в Настройках. Полные правила — кнопка «Как это работает?» на вкладке Пульс мира.",
                       "On-screen news cards can be turned off in Settings. Full rules: the 'How does it work?' button on the World Pulse tab.")).C);

            // ====================================================== 9
            chapters.Add(new ChapterBuilder(T("Банк и кредиты", "Bank & loans"), T("кредит", "loans"))
                .Q(T("Хальдор даёт в долг охотно. Забирает — ещё охотнее.",
                     "Haldor lends gladly. He collects even more gladly."))
                .H(T("Счёт", "Your account"))
                .P(T("На вкладке " + G("Банк") + " вносишь и снимаешь монеты. Монеты на счёте ничего не весят и не теряются при смерти. Счёт свой у каждого персонажа в каждом мире.",
                     "On the " + G("Bank") + " tab you deposit and withdraw coins. Coins in the account weigh nothing and survive death. Each character has a separate account in each world."))
                .H(T("Кредит", "Taking a loan"))
                .Table(
                    (T("2 дня", "2 days"), T("+8% к долгу", "+8% interest")),
                    (T("5 дней", "5 days"), T("+18%", "+18%")),
                    (T("10 дней", "10 days"), T("+35%", "+35%")))
                .P(T("Лимит растёт с навыком и с каждым вовремя возвращённым кредитом (до 20 000 монет), а падает за каждую просрочку. Кредит может быть только один. За полдня до срока прилетит ворон-напоминание.",
                     "Your limit grows with skill and with every loan repaid on time (up to 20,000 coins), and shrinks with each default. You can have only one loan. Half a day before the deadline a raven reminds you."))
                .H(T("Если не вернуть вовремя", "If you don't repay on time"))
                .Steps(
                    T("Проклятие " + Dn("«Должник»") + ": выносливость восстанавливается на 30% медленнее, здоровье на 20%.",
                      "The " + Dn("Debtor") + " curse: stamina regenerates 30% slower, health 20% slower."),
                    T("Долг растёт на " + Dn("12% каждый день") + ".",
                      "The debt grows by " + Dn("12% every day") + "."),
                    T("Счёт замораживается: ни снять монеты, ни торговать.",
                      "Your account is frozen: no withdrawals, no trading."),
                    T("Раз в день коллекторы забирают: монеты со счёта, потом все сделки, потом монеты из кармана, потом самые дорогие неэкипированные вещи (по полцены).",
                      "Once a day the collectors take: account coins, then all trades, then pocket coins, then your most valuable unequipped items (at half value)."),
                    T("Ночью, если ты не в доме, приходят " + Dn("коллекторы-драугры") + ". Настоящие и злые.",
                      "At night, if you're not indoors, " + Dn("draugr collectors") + " come for you. Real and angry."),
                    T("После трёх просрочек Хальдор больше никогда не даст в долг.",
                      "After three defaults Haldor will never lend to you again."))
                .Warn(T("Не бери кредит, чтобы торговать с плечом. Это самый быстрый путь к коллекторам.",
                        "Don't borrow to trade with leverage. It's the fastest road to the collectors."))
                .Tip(T("Коллекторов и изъятие вещей можно отключить в конфиге мода (runesmith.yggdrasil.exchange.cfg), если вам не по душе хардкор.",
                       "Collectors and item seizure can be turned off in the mod config (runesmith.yggdrasil.exchange.cfg) if hardcore isn't your thing.")).C);

            // ====================================================== 10
            chapters.Add(new ChapterBuilder(T("Ломбард", "Pawnshop"), T("ломбард", "pawn"))
                .Q(T("Меч в залоге лучше меча в болоте.", "A sword in pawn beats a sword in the swamp."))
                .P(T("На вкладке " + G("Ломбард") + " слева твой инвентарь. Любую вещь можно продать или заложить.",
                     "On the " + G("Pawnshop") + " tab your inventory is on the left. Any item can be sold or pawned."))
                .Table(
                    (T("Продать", "Sell"), T("Монеты сразу на счёт. Хальдор платит от 35% до 60% цены вещи, в зависимости от навыка.", "Coins go straight to your account. Haldor pays 35% to 60% of the item's value, depending on skill.")),
                    (T("Заложить", "Pawn"), T("Получаешь 30–50% цены (меньше, чем при продаже), зато вещь можно выкупить за 5 дней, заплатив на 25% больше.", "You get 30–50% of its value (less than selling), but you can buy the item back within 5 days for 25% more.")))
                .P(T("Одинаковые предметы собраны в одну строку со значком " + G("xN") + ". Одинаковые значит полностью: качество, прочность, создатель и чары других модов (например Epic Loot) совпадают. Если чем-то отличаются, они остаются в отдельных строках.",
                     "Identical items are folded into one row marked " + G("xN") + ". Identical means fully identical: quality, durability, crafter and other mods' enchants (e.g. Epic Loot) all match. If anything differs they stay in separate rows."))
                .P(T("Справа от строки впиши количество (или нажми " + G("Все") + ") и продавай или закладывай ровно столько. Продать можно даже одну штуку самой дешёвой вещи: доли монеты копятся в банке и выплачиваются, когда наберётся целая.",
                     "Type a quantity to the right of the row (or press " + G("All") + ") and sell or pawn exactly that many. You can sell even a single piece of the cheapest item: fractions of a coin pile up at the bank and are paid out once they add up to a whole coin."))
                .P(T("При выкупе вещь возвращается такой же: с прочностью, качеством и данными других модов.",
                     "A redeemed item comes back exactly as it was: durability, quality and other mods' data."))
                .Warn(T("Не выкупил за 5 дней — вещь навсегда остаётся у Хальдора.",
                        "Not redeemed within 5 days? The item stays with Haldor forever.")).C);

            // ====================================================== 11
            chapters.Add(new ChapterBuilder(T("Навык и звания", "Skill & titles"), T("навык", "skill"))
                .Q(T("Каждая сделка чему-то учит. Особенно плохая.", "Every trade teaches something. Especially a bad one."))
                .P(T("Навык " + G("Торговля") + " растёт, когда открываешь и закрываешь сделки. Прибыльные учат больше, но и убыточные немного учат.",
                     "The " + G("Trading") + " skill grows when you open and close trades. Profitable ones teach more, but losing ones teach a little too."))
                .Table(
                    (T("Уровень 5", "Level 5"), T("шорт", "shorting")),
                    (T("Уровень 10", "Level 10"), T("плечо 2x", "2x leverage")),
                    (T("Уровень 15", "Level 15"), T("стоп-лосс и тейк-профит", "stop-loss and take-profit")),
                    (T("Уровень 20", "Level 20"), T("слухи о планах фондов", "rumours about the funds' plans")),
                    (T("Уровень 25 / 45 / 70", "Level 25 / 45 / 70"), T("плечо 3x / 5x / 10x", "3x / 5x / 10x leverage")),
                    (T("С каждым уровнем", "Every level"), T("ниже комиссия (2% → 0,25%), выгоднее ломбард, раньше слухи и точнее", "lower fees (2% → 0.25%), better pawn rates, earlier and truer rumours")))
                .H(T("Звания", "Titles"))
                .P(T("Юнга рынка → Подмастерье менялы (10) → Торговый викинг (25) → Волк Хальдорова ряда (45) → Ярл биржи (70) → " + G("Ярл Иггдрасиля") + " (90 и 50 000 монет прибыли за всё время). Кто трижды не вернул кредит, становится Изгоем Хальдора.",
                     "Market cabin boy → Moneychanger's apprentice (10) → Trading Viking (25) → Wolf of Haldor Street (45) → Jarl of the Exchange (70) → " + G("Jarl of Yggdrasil") + " (90 and 50,000 coins of lifetime profit). Default three loans and you're Haldor's outcast.")).C);

            // ====================================================== 12
            chapters.Add(new ChapterBuilder(T("Настройки и мультиплеер", "Settings & multiplayer"), T("настройки", "settings"))
                .Q(T("Вместе грабить веселее. И торговать тоже.", "Raiding is more fun together. So is trading."))
                .H(T("Настройки", "Settings"))
                .Steps(
                    T("Вкладка " + G("Настройки") + ": включай и выключай всплывающие уведомления (открытие биржи, дивиденды, сделки, фонды, оповещения, Пульс мира). Письма в банк приходят всегда.",
                      "The " + G("Settings") + " tab: turn pop-up notices on or off (market hours, dividends, trades, funds, alerts, World Pulse). Letters in the bank always arrive."),
                    T("Там же " + G("ценовые оповещения") + ": выбери компанию на Бирже, впиши цену и нажми «Если выше» или «Если ниже». Можно до 10 штук.",
                      "Also there: " + G("price alerts") + ". Pick a company on the Exchange, enter a price and press 'If above' or 'If below'. Up to 10."))
                .H(T("Мультиплеер", "Multiplayer"))
                .P(T("Мод нужен " + G("всем игрокам") + " и хосту, причём одной версии (первые две цифры, например 1.2). Цены у всех одинаковые, а счёт, сделки и кредиты у каждого свои. Летопись Пульса мира ведёт хост и хранит в сохранении мира.",
                     G("Every player") + " and the host need the mod, in the same version (the first two numbers, e.g. 1.2). Everyone sees the same prices, but accounts, trades and loans are personal. The host keeps the World Pulse chronicle in the world save."))
                .Tip(T("Цены идут, только пока мир запущен. Пока никто не играет, рынок спит вместе с миром.",
                       "Prices only move while the world is running. When nobody plays, the market sleeps with the world.")).C
            );

            // ====================================================== 13
            chapters.Add(new ChapterBuilder(T("Советы новичку", "Beginner tips"), T("советы", "tips"))
                .Q(T("Хальдор никогда не проигрывает. Он берёт комиссию.",
                     "Haldor never loses. He takes the fee."))
                .Steps(
                    T("Начни с " + G("плеча 1x") + " и небольших ставок. Сначала почувствуй, как скачут цены.",
                      "Start with " + G("1x") + " and small stakes. Get a feel for how prices jump first."),
                    T("Не вкладывай всё в одну компанию. Несколько разных сделок спокойнее.",
                      "Don't put everything into one company. Several different trades are calmer."),
                    T("Облигации " + G("ODIN") + " почти не падают, но и растут медленно. Хорошее место для запаса.",
                      G("ODIN") + " bonds barely fall but grow slowly. A good place to park coins."),
                    T("Перед закатом подумай, держать ли сделку ночью: утренний гэп может быть резким.",
                      "Before sunset think whether to hold a trade overnight: the morning gap can be sharp."),
                    T("Дивидендные компании хороши для терпеливых: купи до отсечки и держи.",
                      "Dividend companies suit patient players: buy before the ex-date and hold."),
                    T("Следи за Пульсом мира: если друзья собрались на тролля или Древнего, рынок это почувствует. Но помни про налог на инсайд.",
                      "Watch the World Pulse: if your friends are heading for a troll hunt or the Elder, the market will feel it. Mind the insider tax, though."),
                    T("Не бери кредит, если не уверен, что вернёшь. Хардкор — это всерьёз.",
                      "Don't borrow unless you're sure you'll repay. Hardcore means hardcore."),
                    T("Ставь стоп-лосс, как только он откроется на 15 уровне. Он спасает от больших потерь, пока тебя нет у стола.",
                      "Use a stop-loss as soon as it unlocks at level 15. It saves you from big losses while you're away."))
                .Warn(T("Помни: это игра со случайным рынком. Никакая стратегия не гарантирует прибыль.",
                        "Remember: it's a game with a random market. No strategy guarantees profit.")).C
            );

            // Returns the thirteen chapters in the order they were added. The ChapterBuilder
            // instances become unreachable here. Each chapter's blocks stay reachable only through
            // the GuideChapter objects in the list, because every builder handed out its chapter
            // by reference through C.
            return chapters;
        }

        /// <summary>
        /// Fluent helper that fills exactly one GuideChapter. Each method except the constructor
        /// appends one GuideBlock to C.Blocks and returns the same builder, so calls chain. Block
        /// order in the chapter is exactly the call order, and a kind may repeat: chapter 3 calls H
        /// three times and Tip twice. Nothing limits which kinds follow which, nor requires any
        /// block at all, so a chapter built with only the constructor has no blocks. The class is
        /// private and sealed, so it is reachable only from code inside GuideContent.
        /// </summary>
        private sealed class ChapterBuilder
        {
            /// <summary>
            /// The readonly modifier fixes only the reference; the GuideChapter it points to stays
            /// mutable and keeps receiving blocks from every later call on this builder. Build
            /// reads C at the end of each chain. A block appended after C had already been read
            /// would still appear in that chapter, because the list holds the same object rather
            /// than a snapshot.
            /// </summary>
            public readonly GuideChapter C;
            /// <summary>
            /// Sets only Title and Icon, so the GuideChapter initializer must already leave Blocks
            /// as a usable collection, or the first H, P or other append throws a
            /// NullReferenceException. In Build the icon argument is itself a T pair, for example
            /// T("старт", "start"), so it is translated text rather than a fixed key.
            /// </summary>
            public ChapterBuilder(string title, string icon) { C = new GuideChapter { Title = title, Icon = icon }; }
            /// <summary>
            /// Adds a heading block that carries only Text. Items and Rows keep whatever defaults
            /// GuideBlock gives them, and the same holds for every single-text method below. In
            /// Build, headings split a chapter into titled sub-sections, such as Opening hours,
            /// Night orders and Reading the chart in chapter 3.
            /// </summary>
            public ChapterBuilder H(string t) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.H, Text = t }); return this; }
            /// <summary>
            /// Adds a plain paragraph block. The text is stored exactly as passed, including any
            /// color tags added by G, Up or Dn. No length check or splitting happens here, so a
            /// long paragraph stays one block.
            /// </summary>
            public ChapterBuilder P(string t) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.P, Text = t }); return this; }
            /// <summary>
            /// Adds a block of kind Quote, which in Build is always each chapter's first block. The
            /// method name and the enum member differ, so a search for the kind needs
            /// GuideBlockKind.Quote rather than Q.
            /// </summary>
            public ChapterBuilder Q(string t) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.Quote, Text = t }); return this; }
            /// <summary>
            /// Adds a Tip block with a single text. A chapter may hold several; chapter 3 adds two
            /// in a row, and both are kept in order.
            /// </summary>
            public ChapterBuilder Tip(string t) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.Tip, Text = t }); return this; }
            /// <summary>
            /// Adds a Warn block. Like the other single-text methods it neither deduplicates nor
            /// validates, so calling it twice with the same text produces two identical blocks.
            /// </summary>
            public ChapterBuilder Warn(string t) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.Warn, Text = t }); return this; }
            /// <summary>
            /// Adds a block of kind Example; the method is named Ex and the enum member Example. In
            /// Build its texts are worked scenarios, but their arithmetic is written into the
            /// string and not computed. Chapter 4's example states a 100-coin stake rising 10% to
            /// about 106 coins returned after fees, and that figure would need editing by hand if
            /// the fee text changed.
            /// </summary>
            public ChapterBuilder Ex(string t) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.Example, Text = t }); return this; }
            /// <summary>
            /// Stores the array as the block's Items, one entry per step, in argument order. With
            /// the params form, as Build uses it, C# builds a new array for each call, so no two
            /// blocks share one. If a caller passes an existing string[] instead, that same array
            /// object is stored and later changes to it show in the block. Calling Steps() with no
            /// arguments stores an empty array, not null, and still adds a block.
            /// </summary>
            public ChapterBuilder Steps(params string[] s) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.Steps, Items = s }); return this; }
            /// <summary>
            /// Stores the tuple array as Rows. Each row pairs a term with its definition, both
            /// already translated, and the rows keep argument order. The names term and def exist
            /// only at compile time; at runtime the tuple fields are Item1 and Item2. Chapter 2,
            /// for example, passes fourteen rows, from Share to IPO, giving one Table block with
            /// Rows.Length equal to 14. Like Steps, the params form allocates a fresh array per
            /// call, while an array passed directly is stored without copying.
            /// </summary>
            public ChapterBuilder Table(params (string term, string def)[] r) { C.Blocks.Add(new GuideBlock { Kind = GuideBlockKind.Table, Rows = r }); return this; }
        }
    }
}
