/*
 * Sets up a Valheim trading mod: Awake binds settings, builds a coin icon, registers a skill and a
 * debtor status effect, starts each subsystem, applies Harmony patches and waits for vanilla
 * prefabs to add the bank desk. Update drives every subsystem each frame and calls Engine.Pulse
 * about once a second. The remaining classes are plain records for campaigns, fund state, market
 * events and bankruptcies. Only MarketEvent has logic, which picks a headline by language and
 * template.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace YggdrasilExchange
{
    [BepInPlugin(Guid, "Yggdrasil Exchange", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // Every player and the host need the mod with the same first two version numbers.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id and as the prefix of the skill identifier.
        /// </summary>
        internal const string Guid = "runesmith.yggdrasil.exchange";
        internal const string Version = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<bool> CollectorsEnabled, InventorySeizureEnabled;
        internal static BepInEx.Configuration.ConfigEntry<float> CollectorStrength;
        internal static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> CloseKey;
        private static BepInEx.Configuration.ConfigEntry<bool> _verbose;
        internal static UnityEngine.Sprite PieceIcon;
        internal static Skills.SkillType TradingSkill;
        internal static int DebtorHash;
        private float _pulseTimer;

        private void Awake()
        {
            Log = Logger;
            CollectorsEnabled = Config.Bind("Loans", "Collectors", true, "Collectors come at night for an overdue loan.");
            InventorySeizureEnabled = Config.Bind("Loans", "InventorySeizure", true, "Haldor takes unequipped items for an overdue loan.");
            CollectorStrength = Config.Bind("Loans", "CollectorStrength", 1f, "Collectors sent: (1 + days overdue) x this, from 1 to 7.");
            CloseKey = Config.Bind("Interface", "CloseKey", UnityEngine.KeyCode.Escape, "Closes the bank window.");
            _verbose = Config.Bind("Debug", "Verbose", false, "Writes what the desk and the world hooks do to the log.");

            // Built first because the skill and the status effect below both use it as their icon.
            PieceIcon = MakeIcon();
            Texts.RegisterTokens();
            TradingSkill = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = Guid + ".trading", Name = "$skill_yggx_trading",
                Description = "$skill_yggx_trading_desc", Icon = PieceIcon, IncreaseStep = 1f
            });

            // Должник: выносливость восстанавливается на 30% медленнее, здоровье на 20%.
            var se = UnityEngine.ScriptableObject.CreateInstance<SE_Stats>();
            // DebtorHash is taken from this name, so the name must be set before it is read.
            se.name = "SE_yggx_debtor";
            se.m_name = "$se_yggx_debtor";
            se.m_tooltip = "$se_yggx_debtor_tooltip";
            se.m_icon = PieceIcon;
            se.m_staminaRegenMultiplier = 0.7f;
            se.m_healthRegenMultiplier = 0.8f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            DebtorHash = se.NameHash();

            WorldLedger.Init();
            WorldLedger.RegisterPrefab();
            TradeFeed.Init();
            WorldFx.Init();
            BankUI.InitPulse();
            // Patches every Harmony-annotated class in this assembly, after all subsystems above
            // are initialised.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += AddDesk;
        }

        // Jotunn raises the event at every start of the menu; the desk is registered once.
        private static void AddDesk()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddDesk;
            BankBuilding.Register();
        }

        private void Update()
        {
            float dt = UnityEngine.Time.deltaTime;
            BankUI.UpdateStatic();
            WorldLedger.Update(dt);
            TradeFeed.Update(dt);
            WorldHooks.Update(dt);
            WorldFx.Update(dt);
            // Orders, stops, dividends, loans and alerts work while the window is shut too.
            _pulseTimer += dt;
            // The timer is reset to zero, not reduced by one, so any overshoot is dropped. With
            // 0.3 s frames it reads 0.3, 0.6, 0.9, 1.2, pulses on the fourth frame and starts
            // again from 0. There is never more than one pulse per frame.
            if (_pulseTimer < 1f) return;
            _pulseTimer = 0f;
            Engine.Pulse();
        }

        internal static void Verbose(string msg)
        {
            // The null checks let this be called before Awake has bound the setting. Messages sent
            // that early are dropped.
            if (_verbose != null && _verbose.Value) Log?.LogInfo(msg);
        }

        // A gold coin on a dark ground.
        private static UnityEngine.Sprite MakeIcon()
        {
            // Draws a 64 by 64 texture.
            const int n = 64;
            var tex = new UnityEngine.Texture2D(n, n);
            var gold = new UnityEngine.Color(0.95f, 0.75f, 0.25f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // The 0.5 offset measures from pixel centres, so the disc is symmetric. Pixels
                    // closer than 21 are full gold and pixels from 21 to 26 form a rim at 80
                    // percent. Everything else is transparent: a corner pixel lies about 44.5
                    // away.
                    float d = new UnityEngine.Vector2(x - n / 2f + 0.5f, y - n / 2f + 0.5f).magnitude;
                    tex.SetPixel(x, y, d < 26f ? (d > 21f ? gold * 0.8f : gold) : UnityEngine.Color.clear);
                }
            tex.Apply();
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, n, n), new UnityEngine.Vector2(0.5f, 0.5f));
        }
    }

    /// <summary>
    /// A mutable record with no logic of its own.
    /// </summary>
    internal sealed class Campaign
    {
        public int Fund, Stock, Dir;
        public long Start, End, ExitEnd;
        public double PerTick, ExitPerTick;
        public long Size;
        public double StartPrice;
        public bool Resolved;
        public long Pnl;
    }

    internal sealed class FundState
    {
        public double Capital;
        public int Wins, Losses;
        /// <summary>
        /// Starts at -1 rather than the zero default of a long.
        /// </summary>
        public long BankruptUntil = -1;
    }

    internal sealed class MarketEvent
    {
        public long Tick;
        public int Stock;             // negative = whole market, otherwise the stock number
        public bool Positive;
        public double Size;
        public int Template;
        public bool Fake;
        public string CustomRu, CustomEn;

        public string Headline
        {
            get
            {
                var ru = Texts.IsRu;
                // Custom text overrides every template. Only CustomRu is checked, so English mode
                // returns CustomEn as it stands.
                if (CustomRu != null) return ru ? CustomRu : CustomEn;
                if (Stock < 0)
                {
                    var tpl = Positive
                        ? (ru ? Stocks.MarketPosRu : Stocks.MarketPosEn)
                        : (ru ? Stocks.MarketNegRu : Stocks.MarketNegEn);
                    // The modulo cycles through the list. With Template 7 and five headlines,
                    // index 2 is used.
                    return tpl[Template % tpl.Length];
                }
                var o = Stocks.All[Stock];
                var arr = Positive ? (ru ? o.PosRu : o.PosEn) : (ru ? o.NegRu : o.NegEn);
                // Falls back to the stock's Name when it has no headlines for that direction and
                // language.
                return arr == null || arr.Length == 0 ? o.Name : arr[Template % arr.Length];
            }
        }
    }

    /// <summary>
    /// A record with no logic of its own.
    /// </summary>
    internal sealed class Bankruptcy
    {
        public int Stock;
        public long Tick;
        public double Price;
    }
}
