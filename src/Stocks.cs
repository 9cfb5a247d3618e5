/*
 * Builds a fixed catalog of 21 StockDef entries once, when the class is first used. Each entry
 * holds bilingual names and news lines, price parameters, a market beta, a liquidity figure,
 * weighted links to other tickers and dividend settings. Build adds every entry first, then fills
 * beta, liquidity and links through Link, then dividend fields through Pays, so an entry must be
 * added before either helper names it. Other code reads the shared All list, finds an entry's
 * position with IndexOf and asks IsListed whether a world global key has opened it. StockDef picks
 * Russian or English text through Texts, and Stocks also holds four arrays of market-wide
 * headlines.
 */
using System;
using System.Collections.Generic;

namespace YggdrasilExchange
{
    // Каталог акций Мидгарда: параметры цены, новости, бета к рынку, связи, дивиденды.
    internal static class Stocks
    {
        /// <summary>
        /// Market-wide good-news headlines in Russian. Each Ru array pairs with an En array of the
        /// same length and order, so index 1 here and index 1 in MarketPosEn are the same headline.
        /// Adding a line to one array without the other breaks that pairing.
        /// </summary>
        internal static readonly string[] MarketPosRu =
        {
            "Пир в Вальгалле: всем по медовухе!",
            "Мирное лето: набеги прекратились",
            "Один улыбнулся. Рынок тоже.",
        };

        /// <summary>
        /// English twin of MarketPosRu, with the same three entries in the same order.
        /// </summary>
        internal static readonly string[] MarketPosEn =
        {
            "Feast in Valhalla: mead for everyone!",
            "A peaceful summer: no raids",
            "Odin smiled. So did the market.",
        };

        /// <summary>
        /// Market-wide bad-news headlines in Russian, paired index by index with MarketNegEn.
        /// </summary>
        internal static readonly string[] MarketNegRu =
        {
            "Кровавая луна над Мидгардом",
            "Набеги на торговые пути",
            "Великий шторм отрезал побережье",
        };

        /// <summary>
        /// English twin of MarketNegRu, with the same three entries in the same order.
        /// </summary>
        internal static readonly string[] MarketNegEn =
        {
            "A blood moon rises over Midgard",
            "Raids on the trade routes",
            "A great storm cut off the coast",
        };

        /// <summary>
        /// Static initializers run in textual order, so the headline arrays above already exist
        /// when Build runs, though Build does not read them. The field is readonly, but the list is
        /// not immutable: any code holding it can still change entries and their fields. Position
        /// in the list follows Add order in Build: ODIN is 0, YGGD 1, HALD 2, and RGNK, the last of
        /// 21, is 20.
        /// </summary>
        internal static readonly List<StockDef> All = Build();

        /// <summary>
        /// Returns the position of the first entry whose Sym equals sym, or -1 when none does. The
        /// match is ordinal and case-sensitive, so "hald" gives -1 while "HALD" gives 2.
        /// </summary>
        internal static int IndexOf(string sym)
        {
            // A linear scan that walks the list from the start on every call.
            for (int i = 0; i < All.Count; i++)
                if (All[i].Sym == sym) return i;
            // A null sym also ends here, since every Sym set in Build is non-null.
            return -1;
        }

        // Акция «на бирже»? Пустой ключ — торгуется всегда.
        internal static bool IsListed(StockDef d)
        {
            // IsNullOrEmpty covers both an absent key and an empty one. So ODIN and YGGD, which
            // set no UnlockKey, are listed as well.
            if (string.IsNullOrEmpty(d.UnlockKey)) return true;
            // The instance is read on every call rather than cached, so the result follows
            // whatever ZoneSystem is current.
            var zs = ZoneSystem.instance;
            // With no ZoneSystem instance, every stock that has a key reports as not listed. With
            // one, the stock is listed exactly when its global key is set. UnlockRu and UnlockEn
            // are never consulted here.
            return zs != null && zs.GetGlobalKey(d.UnlockKey);
        }

        /// <summary>
        /// Creates the 21 entries, then applies Link and Pays to them. Both helpers look entries up
        /// by Sym in the list under construction, not through All, which is still unassigned while
        /// Build runs.
        /// </summary>
        private static List<StockDef> Build()
        {
            // Captured by the Link and Pays local functions below, which modify the entries it
            // holds.
            var s = new List<StockDef>();

            // Sets Beta and Liquidity for ticker sym and, when pairs follow, replaces its Links
            // with them. The links array is read as alternating ticker and weight. For example,
            // Link("LOX", 0.4, 60000, "MEAD", 0.25) gives LOX Beta 0.4, Liquidity 60000 and Links
            // {MEAD: 0.25}. Liquidity arrives as an int literal and widens to double at the call.
            void Link(string sym, double beta, double liq, params object[] links)
            {
                // Find returns the first match, so if a ticker were added twice only the earliest
                // entry would be changed.
                var d = s.Find(e => e.Sym == sym);
                // A misspelled ticker is skipped without any error. So is a ticker whose Add comes
                // after the call, which is why every Link and Pays call sits below the last Add.
                if (d == null) return;
                // Beta and Liquidity are set for every ticker that is found, even when no pairs
                // are passed.
                d.Beta = beta;
                d.Liquidity = liq;
                if (links.Length > 0)
                {
                    // A new dictionary replaces any earlier Links, so a second Link call for the same
                    // ticker overwrites rather than merges. A call with no pairs leaves existing
                    // Links as they were.
                    d.Links = new Dictionary<string, double>();
                    // Reads two items per step. A trailing unpaired item is ignored because i + 1
                    // < links.Length fails for it. Weights are boxed into object, so each must be
                    // a double literal: an int such as 1 fails the (double) unboxing cast with
                    // InvalidCastException, and a non-string ticker fails the same way. A ticker
                    // repeated within one call keeps its last weight. Tickers put into Links are
                    // not checked against the catalog.
                    for (int i = 0; i + 1 < links.Length; i += 2)
                        d.Links[(string)links[i]] = (double)links[i + 1];
                }
            }

            // Sets DivYield and DivEvery for an added ticker. The Dividend value from the
            // initializer is kept alongside and not replaced. Unknown tickers are skipped, as in
            // Link.
            void Pays(string sym, double yld, int every)
            {
                // Same lookup as in Link: the first entry whose Sym matches.
                var d = s.Find(e => e.Sym == sym);
                if (d == null) return;
                d.DivYield = yld;
                d.DivEvery = every;
            }

            // Облигации Асгарда — почти без риска, но и без роста
            s.Add(new StockDef
            {
                Sym = "ODIN",
                NameRu = "Облигации Асгарда", NameEn = "Asgard Bonds",
                SectorRu = "Облигации", SectorEn = "Bonds",
                SloganRu = "Одину не нужно возвращать долги. Но он возвращает.",
                SloganEn = "Odin doesn't have to repay his debts. He does anyway.",
                Base = 100.0, Sigma = 0.004, Theta = 1.5, Growth = 0.0025,
                CycleAmp = 0, CyclePeriod = 10, EventRate = 0.0, EventSize = 0.0, EventBias = 0.5, Dividend = 0.0,
                PosRu = new string[] { }, PosEn = new string[] { }, NegRu = new string[] { }, NegEn = new string[] { },
            });

            // Индекс рынка
            s.Add(new StockDef
            {
                Sym = "YGGD",
                NameRu = "Индекс Иггдрасиля", NameEn = "Yggdrasil Index",
                SectorRu = "Индекс", SectorEn = "Index",
                SloganRu = "Все девять миров в одной корзине.", SloganEn = "All nine worlds in one basket.",
                Base = 100.0, IsIndex = true, Sigma = 0.02,
                PosRu = new string[] { }, PosEn = new string[] { }, NegRu = new string[] { }, NegEn = new string[] { },
            });

            // No UnlockKey, so this stock is listed from the start, as are MEAD, GREY, TROL, RAVN
            // and NECK. It has a Dividend here and also gets DivYield and DivEvery from Pays below.
            s.Add(new StockDef
            {
                Sym = "HALD",
                NameRu = "Торговый дом Хальдора", NameEn = "Haldor Trading Co.",
                SectorRu = "Торговля", SectorEn = "Trade",
                SloganRu = "Если есть монеты — есть дела.", SloganEn = "Got coins? Got business.",
                Base = 120.0, Sigma = 0.035, Theta = 0.12, Growth = 0.0015,
                CycleAmp = 0.10, CyclePeriod = 11, EventRate = 0.12, EventSize = 0.09, EventBias = 0.60, Dividend = 0.0015,
                PosRu = new[] { "Хальдор открыл новую лавку у Чёрного леса", "Рекордные продажи Мегингьорда этой зимой", "Хальдор снизил цены на яйца дракона — покупатели в восторге" },
                PosEn = new[] { "Haldor opens a new stall near the Black Forest", "Record Megingjord sales this winter", "Haldor cuts dragon egg prices, customers ecstatic" },
                NegRu = new[] { "Тролль опрокинул повозку Хальдора с товаром", "Хальдора снова никто не может найти", "Казначейство Одина заинтересовалось тайником Хальдора" },
                NegEn = new[] { "A troll flipped Haldor's cart full of goods", "Nobody can find Haldor. Again.", "Odin's treasury takes interest in Haldor's stash" },
            });

            // Like HALD, MEAD has both a Dividend in its initializer and DivYield and DivEvery
            // from its Pays call.
            s.Add(new StockDef
            {
                Sym = "MEAD",
                NameRu = "Медоварня «Чертог Одина»", NameEn = "Odin's Mead Hall",
                SectorRu = "Напитки", SectorEn = "Beverages",
                SloganRu = "Медовуха не падает. Падают те, кто её пьёт.", SloganEn = "Mead never falls. Its drinkers do.",
                Base = 55.0, Sigma = 0.025, Theta = 0.20, Growth = 0.0012,
                CycleAmp = 0.06, CyclePeriod = 7, EventRate = 0.08, EventSize = 0.07, EventBias = 0.60, Dividend = 0.0012,
                PosRu = new[] { "Пир в честь победы над боссом выпил все запасы", "Новый рецепт медовухи сопротивления огню", "Викинги заказали бочки на всю зиму" },
                PosEn = new[] { "A boss-slaying feast drank the cellar dry", "New fire-resistance mead recipe a hit", "Vikings pre-order barrels for the whole winter" },
                NegRu = new[] { "Мухи в ферментёре: партия испорчена", "Пасеку разорил тролль", "Скандал: «медовуха» оказалась разбавленной водой из болота" },
                NegEn = new[] { "Flies in the fermenter, batch ruined", "A troll wrecked the apiary", "Scandal: the 'mead' was swamp water" },
            });

            // GREY has Dividend 0.0 and no Pays call, so DivYield and DivEvery keep the StockDef
            // default of 0.
            s.Add(new StockDef
            {
                Sym = "GREY",
                NameRu = "Грейдварф Камнеломня", NameEn = "Greydwarf Quarry",
                SectorRu = "Сырьё", SectorEn = "Materials",
                SloganRu = "Кидаем камни с 1000 года.", SloganEn = "Throwing rocks since the year 1000.",
                Base = 25.0, Sigma = 0.055, Theta = 0.10, Growth = 0.0005,
                CycleAmp = 0.12, CyclePeriod = 9, EventRate = 0.14, EventSize = 0.11, EventBias = 0.50, Dividend = 0.0,
                PosRu = new[] { "Грейдварфы нашли новый карьер с медью", "Камень подорожал: все строят крепости", "Шаманы грейдварфов освоили бухгалтерию" },
                PosEn = new[] { "Greydwarfs strike a new copper quarry", "Stone prices up: everyone's building forts", "Greydwarf shamans learn bookkeeping" },
                NegRu = new[] { "Рабочие закидали камнями налогового инспектора", "Лес горит — карьер эвакуирован", "Викинги вырубили рощу, где жила бригада" },
                NegEn = new[] { "Workers stoned the tax inspector", "Forest fire, quarry evacuated", "Vikings chopped down the crew's home grove" },
            });

            // TROL's Sigma of 0.085 places it in the "high" risk band, which covers values from
            // 0.07 up to but not including 0.1.
            s.Add(new StockDef
            {
                Sym = "TROL",
                NameRu = "Тролль-Логистика", NameEn = "Troll Logistics",
                SectorRu = "Логистика", SectorEn = "Logistics",
                SloganRu = "Доставим. Возможно, целиком.", SloganEn = "We deliver. Possibly in one piece.",
                Base = 45.0, Sigma = 0.085, Theta = 0.08, Growth = 0.0010,
                CycleAmp = 0.15, CyclePeriod = 13, EventRate = 0.20, EventSize = 0.15, EventBias = 0.50, Dividend = 0.0,
                PosRu = new[] { "Тролли освоили доставку без поломки ворот", "Новый маршрут через Чёрный лес сократил сроки вдвое", "Контракт на поставку брёвен для всего Мидгарда" },
                PosEn = new[] { "Trolls learn to deliver without breaking gates", "New Black Forest route halves delivery time", "Log supply contract for all of Midgard" },
                NegRu = new[] { "Курьер-тролль съел посылку", "Тролль «случайно» снёс склад клиента", "Профсоюз троллей требует больше камней на обед" },
                NegEn = new[] { "Troll courier ate the parcel", "A troll 'accidentally' flattened a client's warehouse", "Troll union demands more rocks for lunch" },
            });

            // HILD and DRGR share one unlock key, so IsListed turns true for both at once. BOGW
            // with SERP, FULN with LOX, DVRG with QUEN and VALK with RGNK are paired the same way,
            // while ASKS, FADR and BIFR share one key among three.
            s.Add(new StockDef
            {
                Sym = "HILD",
                NameRu = "Бутик Хильдир", NameEn = "Hildir's Boutique",
                SectorRu = "Мода", SectorEn = "Fashion",
                SloganRu = "Одевайся так, будто тебя увидят в Вальгалле.", SloganEn = "Dress like Valhalla is watching.",
                Base = 80.0, Sigma = 0.060, Theta = 0.10, Growth = 0.0010,
                CycleAmp = 0.12, CyclePeriod = 8, EventRate = 0.15, EventSize = 0.12, EventBias = 0.55, Dividend = 0.0,
                UnlockKey = "defeated_gdking", UnlockRu = "победы над Древним", UnlockEn = "the Elder is defeated",
                PosRu = new[] { "Новая коллекция шапок Хильдир — очереди до горизонта", "Сундуки Хильдир возвращены героями", "Показ мод в Туманных землях прошёл на ура" },
                PosEn = new[] { "Hildir's new hat line: queues to the horizon", "Heroes return Hildir's lost chests", "Mistlands fashion show is a smash" },
                NegRu = new[] { "Хильдир снова потеряла сундук в какой-то пещере", "Критики назвали новую юбку «слишком луговой»", "Склад бутика затопило болотом" },
                NegEn = new[] { "Hildir lost a chest in some cave again", "Critics call the new skirt 'too Meadows'", "Boutique warehouse flooded by the swamp" },
            });

            // DRGR is one of two entries with negative Growth; NECK is the other. Its EventBias of
            // 0.42 is the lowest set anywhere; the other entries that set EventBias range from
            // 0.50 to 0.60.
            s.Add(new StockDef
            {
                Sym = "DRGR",
                NameRu = "Драугр-Ипотека", NameEn = "Draugr Mortgage",
                SectorRu = "Финансы", SectorEn = "Finance",
                SloganRu = "Живёт вечно — платит никогда.", SloganEn = "Lives forever. Pays never.",
                Base = 70.0, Sigma = 0.050, Theta = 0.10, Growth = -0.0005,
                CycleAmp = 0.10, CyclePeriod = 12, EventRate = 0.15, EventSize = 0.12, EventBias = 0.42, Dividend = 0.002,
                UnlockKey = "defeated_gdking", UnlockRu = "победы над Древним", UnlockEn = "the Elder is defeated",
                PosRu = new[] { "Драугры начали возвращать долги (ржавыми мечами)", "Склепы Болот сдаются в аренду с выгодой", "Ипотека на 500 лет: рекордный спрос" },
                PosEn = new[] { "Draugr begin repaying loans (in rusty swords)", "Swamp crypts leased at a profit", "500-year mortgages in record demand" },
                NegRu = new[] { "Заёмщики-драугры снова мертвы и неплатёжеспособны", "Кредиторы утонули в болоте при попытке взыскания", "Аудит: половина активов — гнилые кости" },
                NegEn = new[] { "Draugr borrowers are dead and insolvent. Again.", "Creditors drowned in the swamp while collecting", "Audit: half the assets are rotten bones" },
            });

            // BOGW's Sigma of 0.070 is not below 0.07, so RiskLabel puts it in "high" rather than
            // "medium". ASKS, with the same Sigma, lands in the same band.
            s.Add(new StockDef
            {
                Sym = "BOGW",
                NameRu = "Зелья Болотной Ведьмы", NameEn = "Bog Witch Brews",
                SectorRu = "Алхимия", SectorEn = "Alchemy",
                SloganRu = "Лечит всё, кроме бороды.", SloganEn = "Cures everything except beards.",
                Base = 60.0, Sigma = 0.070, Theta = 0.09, Growth = 0.0012,
                CycleAmp = 0.12, CyclePeriod = 10, EventRate = 0.16, EventSize = 0.14, EventBias = 0.55, Dividend = 0.0,
                UnlockKey = "defeated_bonemass", UnlockRu = "победы над Массой костей", UnlockEn = "Bonemass is defeated",
                PosRu = new[] { "Новое зелье лечит даже похмелье после медовухи", "Спрос на зелья вырос перед походом в Пепельные земли", "Ведьма получила лицензию от самого Одина" },
                PosEn = new[] { "New potion cures even mead hangovers", "Potion demand soars before the Ashlands push", "The Witch gets a licence from Odin himself" },
                NegRu = new[] { "Покупатели жалуются: зелье превратило бороду в мох", "Пиявки забастовали — сырья нет", "В котле Ведьмы найдена лягушка. Живая." },
                NegEn = new[] { "Customers report beards turning into moss", "Leeches on strike, no raw materials", "A frog found in the Witch's cauldron. Alive." },
            });

            // SERP's Sigma of 0.100 fails the Sigma < 0.1 test, so its risk label is "extreme",
            // the same band as NECK's 0.150.
            s.Add(new StockDef
            {
                Sym = "SERP",
                NameRu = "Круизы Морского Змея", NameEn = "Serpent Cruises",
                SectorRu = "Туризм", SectorEn = "Tourism",
                SloganRu = "Незабываемое путешествие. Иногда последнее.", SloganEn = "An unforgettable voyage. Sometimes the last one.",
                Base = 90.0, Sigma = 0.100, Theta = 0.08, Growth = 0.0005,
                CycleAmp = 0.20, CyclePeriod = 15, EventRate = 0.18, EventSize = 0.16, EventBias = 0.50, Dividend = 0.0,
                UnlockKey = "defeated_bonemass", UnlockRu = "победы над Массой костей", UnlockEn = "Bonemass is defeated",
                PosRu = new[] { "Змей впервые довёз туристов до берега", "Шторма стихли — сезон круизов открыт", "Тур к Пепельным землям раскуплен за день" },
                PosEn = new[] { "The Serpent delivers tourists ashore for the first time", "Storms calm, cruise season opens", "Ashlands tour sold out in a day" },
                NegRu = new[] { "Змей перепутал корабль с обедом", "Шторм потопил три лодки компании", "Туристы требуют вернуть деньги и ноги" },
                NegEn = new[] { "The Serpent mistook the ship for lunch", "A storm sank three company boats", "Tourists demand their money and legs back" },
            });

            // RAVN has no UnlockKey and its Link call passes no pairs. It is listed from the
            // start, and its Links stays null.
            s.Add(new StockDef
            {
                Sym = "RAVN",
                NameRu = "Вестник Хугина", NameEn = "Huginn Herald",
                SectorRu = "Медиа", SectorEn = "Media",
                SloganRu = "Мы знаем, что ты сделал прошлым летом.", SloganEn = "We know what you did last summer.",
                Base = 35.0, Sigma = 0.050, Theta = 0.12, Growth = 0.0008,
                CycleAmp = 0.08, CyclePeriod = 6, EventRate = 0.12, EventSize = 0.10, EventBias = 0.50, Dividend = 0.0008,
                PosRu = new[] { "Эксклюзив: интервью с Эйктюром (он молчал)", "Тираж вырос: все хотят знать, куда пропал Хальдор", "Мунин раскрыл заговор грейдварфов" },
                PosEn = new[] { "Exclusive: interview with Eikthyr (he said nothing)", "Circulation up: everyone wants to know where Haldor went", "Muninn uncovers a greydwarf conspiracy" },
                NegRu = new[] { "Хугин опять перепутал руны в заголовке", "Иск от Королевы за фото без шлема", "Вороны улетели на юг без предупреждения" },
                NegEn = new[] { "Huginn misspelled the runes in the headline again", "The Queen sues over a helmetless photo", "The ravens flew south without notice" },
            });

            // FULN sets Dividend to 0.0 yet gets DivYield 0.015 every 4 days from Pays, because
            // the two fields are set independently.
            s.Add(new StockDef
            {
                Sym = "FULN",
                NameRu = "Золото Фулингов", NameEn = "Fuling Gold Totems",
                SectorRu = "Драгметаллы", SectorEn = "Precious metals",
                SloganRu = "Тотемы не тускнеют.", SloganEn = "Totems never tarnish.",
                Base = 150.0, Sigma = 0.045, Theta = 0.10, Growth = 0.0010,
                CycleAmp = 0.10, CyclePeriod = 14, EventRate = 0.12, EventSize = 0.10, EventBias = 0.50, Dividend = 0.0,
                UnlockKey = "defeated_dragon", UnlockRu = "победы над Матерью", UnlockEn = "Moder is defeated",
                PosRu = new[] { "Фулинги нашли жилу чёрного металла", "Спрос на тотемы вырос: шаманы в моде", "Деревня фулингов пережила набег викингов" },
                PosEn = new[] { "Fulings strike a black metal vein", "Totem demand up: shamans are trendy", "Fuling village survives a viking raid" },
                NegRu = new[] { "Викинги разграбили три деревни фулингов", "Берсерки фулингов ушли в отпуск", "Тотемы оказались крашеной бронзой" },
                NegEn = new[] { "Vikings sacked three fuling villages", "Fuling berserkers went on holiday", "Totems turn out to be painted bronze" },
            });

            // LOX's single link points to MEAD with weight 0.25, while MEAD links back to LOX with
            // 0.20. Links are directed, and a pair of weights need not match.
            s.Add(new StockDef
            {
                Sym = "LOX",
                NameRu = "Локс-Молоко", NameEn = "Lox Dairy",
                SectorRu = "Еда", SectorEn = "Food",
                SloganRu = "Пей молоко — станешь большим, как локс.", SloganEn = "Drink milk, grow big like a lox.",
                Base = 40.0, Sigma = 0.035, Theta = 0.15, Growth = 0.0010,
                CycleAmp = 0.08, CyclePeriod = 8, EventRate = 0.10, EventSize = 0.08, EventBias = 0.55, Dividend = 0.0010,
                UnlockKey = "defeated_dragon", UnlockRu = "победы над Матерью", UnlockEn = "Moder is defeated",
                PosRu = new[] { "Приручен рекордный локс — удои втрое", "Хлеб с локс-маслом стал хитом", "Ферма пережила ночь без нападений" },
                PosEn = new[] { "Record lox tamed, milk yield tripled", "Bread with lox butter is a hit", "Farm survives a night without raids" },
                NegRu = new[] { "Дедергеры напугали стадо", "Локс сел на дойщика", "Комары-смерти атаковали пастбище" },
                NegEn = new[] { "Deathsquitos scared the herd", "A lox sat on the milker", "Deathsquitos swarmed the pasture" },
            });

            // DVRG's Growth of 0.0035 is the highest in the catalog. Its Link call gives it three
            // partners: QUEN, FADR and FULN.
            s.Add(new StockDef
            {
                Sym = "DVRG",
                NameRu = "Двергр Инжиниринг", NameEn = "Dvergr Engineering",
                SectorRu = "Технологии", SectorEn = "Technology",
                SloganRu = "Мы светим ярче, чем ваше будущее.", SloganEn = "We shine brighter than your future.",
                Base = 200.0, Sigma = 0.060, Theta = 0.07, Growth = 0.0035,
                CycleAmp = 0.15, CyclePeriod = 16, EventRate = 0.14, EventSize = 0.13, EventBias = 0.58, Dividend = 0.0,
                UnlockKey = "defeated_goblinking", UnlockRu = "победы над Яглутом", UnlockEn = "Yagluth is defeated",
                PosRu = new[] { "Двергры запатентовали лампу, которая не гаснет", "Контракт на очистку Туманных земель", "Новый экстрактор эйтра бьёт рекорды" },
                PosEn = new[] { "Dvergr patent a lamp that never goes out", "Mistlands clearing contract signed", "New eitr extractor breaks records" },
                NegRu = new[] { "Викинг разобрал опытный образец на медь", "Искатели сорвали поставки", "Маги-двергры ушли в стартап" },
                NegEn = new[] { "A viking stripped the prototype for copper", "Seekers disrupt deliveries", "Dvergr mages quit for a startup" },
            });

            // QUEN links to DVRG and BOGW, and BOGW links back to QUEN even though the two have
            // different UnlockKeys. A stock can therefore hold a link to one that IsListed still
            // reports as closed.
            s.Add(new StockDef
            {
                Sym = "QUEN",
                NameRu = "Хитин Королевы", NameEn = "Queen's Chitin",
                SectorRu = "Биотех", SectorEn = "Biotech",
                SloganRu = "Броня из лучших жуков Мидгарда.", SloganEn = "Armour from Midgard's finest bugs.",
                Base = 130.0, Sigma = 0.080, Theta = 0.08, Growth = 0.0020,
                CycleAmp = 0.15, CyclePeriod = 12, EventRate = 0.16, EventSize = 0.15, EventBias = 0.52, Dividend = 0.0,
                UnlockKey = "defeated_goblinking", UnlockRu = "победы над Яглутом", UnlockEn = "Yagluth is defeated",
                PosRu = new[] { "Улей вырос вдвое", "Броня из хитина вошла в моду", "Искатели-солдаты устроились охранниками" },
                PosEn = new[] { "The hive doubled in size", "Chitin armour is in fashion", "Seeker soldiers hired as guards" },
                NegRu = new[] { "Викинги разорили улей", "Королева в плохом настроении", "Жуки ушли в соседний туман" },
                NegEn = new[] { "Vikings raided the hive", "The Queen is in a bad mood", "The bugs moved to the next fog" },
            });

            // ASKS and FADR link to each other with weights 0.30 and 0.25, and both open on the
            // same key as BIFR.
            s.Add(new StockDef
            {
                Sym = "ASKS",
                NameRu = "Кожа Асксвинов", NameEn = "Asksvin Leatherworks",
                SectorRu = "Ремёсла", SectorEn = "Crafts",
                SloganRu = "Огнеупорно. Почти.", SloganEn = "Fireproof. Mostly.",
                Base = 110.0, Sigma = 0.070, Theta = 0.09, Growth = 0.0020,
                CycleAmp = 0.12, CyclePeriod = 10, EventRate = 0.14, EventSize = 0.13, EventBias = 0.55, Dividend = 0.0,
                UnlockKey = "defeated_queen", UnlockRu = "победы над Королевой", UnlockEn = "the Queen is defeated",
                PosRu = new[] { "Асксвины размножились после дождя пепла", "Кожаные плащи раскупили к извержению", "Новая выделка: в два раза меньше дыма" },
                PosEn = new[] { "Asksvin boom after an ash rain", "Leather cloaks sold out before the eruption", "New tanning: half the smoke" },
                NegRu = new[] { "Мастерская сгорела. Опять.", "Асксвин съел мастера", "Лава затопила дубильню" },
                NegEn = new[] { "The workshop burned down. Again.", "An asksvin ate the master tanner", "Lava flooded the tannery" },
            });

            // FADR gets the highest DivYield set by Pays, 0.040, paid every 7 days.
            s.Add(new StockDef
            {
                Sym = "FADR",
                NameRu = "Фейдер Энерджи", NameEn = "Fader Energy",
                SectorRu = "Энергетика", SectorEn = "Energy",
                SloganRu = "Лава в каждый дом.", SloganEn = "Lava in every home.",
                Base = 300.0, Sigma = 0.080, Theta = 0.07, Growth = 0.0030,
                CycleAmp = 0.18, CyclePeriod = 14, EventRate = 0.15, EventSize = 0.15, EventBias = 0.55, Dividend = 0.0010,
                UnlockKey = "defeated_queen", UnlockRu = "победы над Королевой", UnlockEn = "the Queen is defeated",
                PosRu = new[] { "Запущена лавовая турбина на 100 троллей", "Вулкан проснулся — энергии хватит на век", "Контракт на обогрев Глубокого Севера" },
                PosEn = new[] { "A 100-troll lava turbine goes live", "The volcano woke up: power for a century", "Deep North heating contract signed" },
                NegRu = new[] { "Электростанцию захватили моргены", "Вулкан уснул в самый неподходящий момент", "Утечка лавы: штраф от Одина" },
                NegEn = new[] { "Morgen seized the power plant", "The volcano fell asleep at the worst moment", "Lava leak: Odin fines the company" },
            });

            // NECK has no UnlockKey, so it is listed from the start. Its Base of 1.0 is the lowest
            // in the catalog and its Sigma of 0.150 the highest. Its CyclePeriod of 5 is the
            // shortest nonzero period.
            s.Add(new StockDef
            {
                Sym = "NECK",
                NameRu = "НЕККОЙН", NameEn = "NECKCOIN",
                SectorRu = "Мемкоин", SectorEn = "Memecoin",
                SloganRu = "To the Moon. Или в болото.", SloganEn = "To the Moon. Or to the swamp.",
                Base = 1.0, Sigma = 0.150, Theta = 0.05, Growth = -0.0030,
                CycleAmp = 0.25, CyclePeriod = 5, EventRate = 0.22, EventSize = 0.30, EventBias = 0.50, Dividend = 0.0,
                PosRu = new[] { "Некк на картинке захватил все таверны", "Кто-то купил дом за 10 000 НЕККОЙНов", "Анонимный викинг: «Некк — будущее денег»" },
                PosEn = new[] { "A neck meme took over every tavern", "Someone bought a house for 10,000 NECKCOIN", "Anonymous viking: 'Neck is the future of money'" },
                NegRu = new[] { "Кошелёк основателя утонул в луже", "Выяснилось, что некк — просто ящерица", "Таверны перестали принимать НЕККОЙН" },
                NegEn = new[] { "The founder's wallet drowned in a puddle", "Turns out a neck is just a lizard", "Taverns stop accepting NECKCOIN" },
            });

            // Элитные бумаги: открываются после поздних боссов

            s.Add(new StockDef
            {
                Sym = "BIFR",
                NameRu = "Банк «Бифрёст»", NameEn = "Bifrost Bank",
                SectorRu = "Элитный банк", SectorEn = "Elite bank",
                SloganRu = "Мост между вашими деньгами и вашими деньгами побольше.",
                SloganEn = "A bridge between your money and more of your money.",
                Base = 1500.0, Sigma = 0.030, Theta = 0.10, Growth = 0.0015,
                CycleAmp = 0.08, CyclePeriod = 18, EventRate = 0.10, EventSize = 0.10, EventBias = 0.58, Dividend = 0.0,
                UnlockKey = "defeated_queen", UnlockRu = "победы над Королевой", UnlockEn = "the Queen is defeated",
                PosRu = new[] { "Радужный мост открыт для частных вкладчиков", "Банк выкупил долги трёх конунгов", "Вклады в золоте признаны надёжнее скал" },
                PosEn = new[] { "The rainbow bridge opens to private depositors", "The bank bought the debts of three kings", "Gold deposits declared safer than rock" },
                NegRu = new[] { "Хеймдалль проспал проверку хранилища", "Радужный мост закрыт на ремонт", "Конунг отказался платить по векселям" },
                NegEn = new[] { "Heimdall slept through a vault inspection", "The rainbow bridge is closed for repairs", "A king refuses to honour his promissory notes" },
            });

            // VALK, RGNK and BIFR link only among themselves, and no earlier ticker links to any
            // of them. The three late entries therefore form their own group.
            s.Add(new StockDef
            {
                Sym = "VALK",
                NameRu = "Валькирия Авиа", NameEn = "Valkyrie Air",
                SectorRu = "Небесный транспорт", SectorEn = "Sky transport",
                SloganRu = "Доставим павших и грузы. В Вальгаллу без пересадок.",
                SloganEn = "Fallen heroes and cargo delivered. Valhalla, no transfers.",
                Base = 2600.0, Sigma = 0.055, Theta = 0.08, Growth = 0.0015,
                CycleAmp = 0.14, CyclePeriod = 15, EventRate = 0.14, EventSize = 0.14, EventBias = 0.55, Dividend = 0.0,
                UnlockKey = "defeated_fader", UnlockRu = "победы над Фейдером", UnlockEn = "Fader is defeated",
                PosRu = new[] { "Новый рейс Мидгард — Вальгалла заполнен на 100%", "Эскадрилья крылатых шлемов получила контракт Одина", "Валькирии согласились на двойной тариф" },
                PosEn = new[] { "The new Midgard-Valhalla route sells out", "A winged-helm squadron wins an Odin contract", "The valkyries accept a double fare" },
                NegRu = new[] { "Ворон Одина клюнул лобовое стекло", "Пассажиры жалуются на турбулентность в Ётунхейме", "Рейс задержан: грифоны объявили забастовку" },
                NegEn = new[] { "One of Odin's ravens hit the windshield", "Passengers complain of Jotunheim turbulence", "Flight delayed: the griffins are on strike" },
            });

            // RGNK has the highest Base in the catalog, 4200.0, and gets the highest Beta, 0.8,
            // from its Link call.
            s.Add(new StockDef
            {
                Sym = "RGNK",
                NameRu = "Рагнарёк Холдинг", NameEn = "Ragnarok Holdings",
                SectorRu = "Конгломерат конца света", SectorEn = "End-of-the-world conglomerate",
                SloganRu = "Дорого. Опасно. Неизбежно.",
                SloganEn = "Expensive. Dangerous. Inevitable.",
                Base = 4200.0, Sigma = 0.090, Theta = 0.06, Growth = 0.0020,
                CycleAmp = 0.20, CyclePeriod = 21, EventRate = 0.18, EventSize = 0.18, EventBias = 0.52, Dividend = 0.0,
                UnlockKey = "defeated_fader", UnlockRu = "победы над Фейдером", UnlockEn = "Fader is defeated",
                PosRu = new[] { "Фенрир подписал контракт на охрану", "Мировой змей согласился на аренду океана", "Спрос на последние битвы вырос втрое" },
                PosEn = new[] { "Fenrir signed a security contract", "The World Serpent agreed to lease the ocean", "Demand for last stands tripled" },
                NegRu = new[] { "Холдинг оштрафован за преждевременный конец света", "Сурт отозвал лицензию на огонь", "Акционеры ушли в Хельхейм без прощания" },
                NegEn = new[] { "Fined for starting the end of the world early", "Surtr revoked the fire licence", "Shareholders left for Helheim without notice" },
            });

            // --- Связи между секторами и бета к рынку ---
            Link("ODIN", 0.05, 400000);
            // YGGD gets Beta and Liquidity but no pairs, so its Links stays null, as do those of
            // ODIN and RAVN.
            Link("YGGD", 0.5, 250000);
            // HALD's Links become {HILD: 0.25, MEAD: 0.15}. The partner tickers are stored as
            // given, with no lookup.
            Link("HALD", 0.6, 120000, "HILD", 0.25, "MEAD", 0.15);
            Link("MEAD", 0.45, 80000, "LOX", 0.20, "HALD", 0.10);
            Link("GREY", 0.5, 40000, "TROL", 0.3, "FULN", 0.15);
            // TROL names three partners, so links holds six items and the loop runs for i = 0, 2
            // and 4.
            Link("TROL", 0.65, 50000, "HALD", 0.35, "GREY", 0.20, "HILD", 0.15);
            Link("HILD", 0.55, 60000, "HALD", 0.20, "ASKS", 0.15);
            // DRGR's link to ODIN carries a weight of 0.05, the smallest link weight in this
            // table.
            Link("DRGR", 0.6, 70000, "ODIN", 0.05, "HALD", 0.15);
            Link("BOGW", 0.4, 50000, "MEAD", 0.15, "QUEN", 0.10);
            Link("SERP", 0.7, 45000, "HALD", 0.25, "TROL", 0.15);
            Link("RAVN", 0.5, 50000);
            Link("FULN", 0.55, 90000, "DVRG", 0.20, "GREY", 0.15);
            Link("LOX", 0.4, 60000, "MEAD", 0.25);
            Link("DVRG", 0.6, 120000, "QUEN", 0.25, "FADR", 0.20, "FULN", 0.10);
            Link("QUEN", 0.55, 80000, "DVRG", 0.20, "BOGW", 0.10);
            Link("ASKS", 0.5, 70000, "FADR", 0.30, "HILD", 0.10);
            Link("FADR", 0.7, 150000, "ASKS", 0.25, "DVRG", 0.15);
            // NECK's Liquidity of 15000 is the lowest in this table. BIFR's 600000 on the next
            // line is the highest.
            Link("NECK", 0.35, 15000, "RAVN", 0.20);
            Link("BIFR", 0.4, 600000, "VALK", 0.15);
            Link("VALK", 0.6, 350000, "RGNK", 0.20, "BIFR", 0.10);
            Link("RGNK", 0.8, 500000, "VALK", 0.20);

            // --- Кто платит дивиденды ---
            Pays("HALD", .025, 5);
            // Arguments are ticker, DivYield, then DivEvery. Stocks with no Pays call keep the
            // StockDef defaults for both fields.
            Pays("MEAD", .020, 4);
            // Nine tickers get Pays calls in all. Every other entry keeps DivYield 0 and DivEvery
            // 0.
            Pays("DRGR", .030, 6);
            Pays("RAVN", .020, 6);
            Pays("LOX", .025, 5);
            Pays("FADR", .040, 7);
            Pays("FULN", .015, 4);
            Pays("BIFR", .035, 8);
            Pays("VALK", .030, 8);

            // The returned list becomes All. Nothing later in this class adds or removes entries.
            return s;
        }
    }

    // Одна акция каталога. Поля задаёт Stocks.Build; их читает модель рынка.
    internal sealed class StockDef
    {
        /// <summary>
        /// Sym is the key that IndexOf, Link, Pays and the Links dictionaries all use. It is
        /// compared ordinally, so tickers must be written exactly.
        /// </summary>
        public string Sym, NameRu, NameEn, SectorRu, SectorEn, SloganRu, SloganEn;
        /// <summary>
        /// IsListed passes UnlockKey as is to ZoneSystem.GetGlobalKey. UnlockRu and UnlockEn are
        /// only text and are not used in that check.
        /// </summary>
        public string UnlockKey, UnlockRu, UnlockEn;   // null key: always listed
        /// <summary>
        /// Sigma also sets RiskLabel: below 0.01 gives "none", below 0.04 "low", below 0.07
        /// "medium", below 0.1 "high", and anything else "extreme". For example, ODIN's 0.004 gives
        /// "none", HALD's 0.035 "low", GREY's 0.055 "medium", TROL's 0.085 "high" and SERP's 0.100
        /// "extreme". Fields an initializer leaves out, such as YGGD's Theta and Growth, stay 0.
        /// </summary>
        public double Base, Sigma, Theta, Growth;
        public double CycleAmp;
        /// <summary>
        /// YGGD sets no CyclePeriod and so has 0. ODIN sets 10 but has a CycleAmp of 0.
        /// </summary>
        public int CyclePeriod;                         // days; 0 = no cycle
        public double EventRate, EventSize, EventBias;
        /// <summary>
        /// Dividend is set only in initializers and DivYield only by Pays, so neither overwrites
        /// the other.
        /// </summary>
        public double Dividend;
        /// <summary>
        /// Only YGGD sets IsIndex; every other entry leaves it false.
        /// </summary>
        public bool IsIndex;
        /// <summary>
        /// Entries with no news, ODIN and YGGD, use empty arrays rather than null.
        /// </summary>
        public string[] PosRu, PosEn, NegRu, NegEn;
        /// <summary>
        /// Both are set only through Link. Every one of the 21 entries has a Link call, so none
        /// keeps the default 0.
        /// </summary>
        public double Beta, Liquidity;
        /// <summary>
        /// Filled by Link. ODIN, YGGD and RAVN get Link calls without pairs, so their Links stays
        /// null.
        /// </summary>
        public Dictionary<string, double> Links;        // null when it has no partners
        public double DivYield;
        public int DivEvery;                            // days between ex-days; 0 = pays none

        /// <summary>
        /// Name, Sector and Slogan read Texts.IsRu on each access, so a change of language shows
        /// without rebuilding the catalog.
        /// </summary>
        public string Name => Texts.IsRu ? NameRu : NameEn;
        public string Sector => Texts.IsRu ? SectorRu : SectorEn;
        public string Slogan => Texts.IsRu ? SloganRu : SloganEn;

        // Риск по дневной волатильности.
        public string RiskLabel => Sigma < 0.01 ? Texts.T("нет", "none")
            : Sigma < 0.04 ? Texts.T("низкий", "low")
            : Sigma < 0.07 ? Texts.T("средний", "medium")
            : Sigma < 0.1 ? Texts.T("высокий", "high")
            : Texts.T("безумный", "extreme");
    }
}
