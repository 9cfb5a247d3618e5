/*
 * Builds a ten-tab exchange window in code under the front GUI canvas and keeps it in step with
 * the market, the account and the world chronicle while the player stands at the bank building.
 * Open builds the panel on first use, and Close hides it. UpdateStatic runs every frame: it closes
 * the window when the player walks away or dies, animates it, and calls Refresh. Refresh rebuilds
 * the visible tab when the market tick moves or a button has set _dirty, and does a light update
 * once a second otherwise. Buttons call Engine, AccountStore or Market directly and then set
 * _dirty, so their result shows on the next frame. All state is static and shared by the tabs, and
 * Build must run before any Refresh or animation method finds its widgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using static YggdrasilExchange.Texts;

namespace YggdrasilExchange
{
    /// <summary>
    /// The whole exchange, built by code under Jotunn's CustomGUIFront canvas and
    /// driven from the bank building. Localized (ru/en). Layout uses Jotunn's wood
    /// panel, the shared fonts and the Valheim parchment/wood palette, with a black
    /// outline on every text for contrast on any background.
    /// </summary>
    internal static class BankUI
    {
        /// <summary>
        /// Shared palette. Gold marks the selected tab, titles and key figures, and Beige is
        /// ordinary text. Grey is secondary or unavailable text, such as unlisted stocks or
        /// leverage above the skill limit. Green and Red show the sign of a move or the side of a
        /// trade.
        /// </summary>
        private static readonly Color Gold = new Color(1.00f, 0.78f, 0.32f);
        private static readonly Color Beige = new Color(0.94f, 0.89f, 0.77f);
        private static readonly Color Grey = new Color(0.72f, 0.69f, 0.62f);
        private static readonly Color Green = new Color(0.45f, 0.88f, 0.42f);
        private static readonly Color Red = new Color(1.00f, 0.38f, 0.32f);
        /// <summary>
        /// List row tints. RowA and RowB alternate on even and odd rows in every list. RowSel marks
        /// the selected stock, the current guide chapter and the player's own line in the ranking.
        /// All are translucent so the wood panel shows through.
        /// </summary>
        private static readonly Color RowA = new Color(0f, 0f, 0f, 0.28f);
        private static readonly Color RowB = new Color(0f, 0f, 0f, 0.14f);
        private static readonly Color RowSel = new Color(1f, 0.75f, 0.3f, 0.22f);

        /// <summary>
        /// W and H are the panel size in pixels, and the order dialog's dimmer uses them too. BodyY
        /// is the top of tab content, just below the tab strip, which ends at 62 + 36 = 98.
        /// </summary>
        private const float W = 1200f, H = 780f, BodyY = 108f;
        /// <summary>
        /// Tab indices index both _tabRoots and the switch in Refresh. GuideTab is the one tab that
        /// stays usable while the market is still loading.
        /// </summary>
        internal const int GuideTab = 8;
        internal const int PulseTab = 7;
        internal const int SettingsTab = 9;

        /// <summary>
        /// Root of the whole window. It stays null until Build runs, and Open checks it to decide
        /// whether to build.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// The bank building's transform. UpdateStatic closes the window once the player is more
        /// than 8 units from it or it is destroyed.
        /// </summary>
        private static Transform _anchor;
        /// <summary>
        /// _dirty requests a full Refresh on the next frame. _unblockNext makes the next
        /// UpdateStatic release the input block instead of drawing anything.
        /// </summary>
        private static bool _open, _dirty, _unblockNext;
        /// <summary>
        /// Whether this class currently holds the GUIManager input block, so BlockInput(true) and
        /// BlockInput(false) are each called once per open and close.
        /// </summary>
        private static bool _inputBlocked;
        /// <summary>
        /// True while the market is still warming up from disk. ShowTab then hides every tab except
        /// the guide, and OpenOrder refuses to open the dialog.
        /// </summary>
        private static bool _loading;
        private static Text _loadingLabel;
        /// <summary>
        /// Last market tick that was drawn, with -1 forcing a full Refresh on the next frame.
        /// _timer counts unscaled seconds since the last refresh and drives the once-a-second light
        /// update.
        /// </summary>
        private static long _lastTick = -1;
        private static float _timer;
        /// <summary>
        /// _sel indexes Stocks.All and selects the stock for the chart, order and alerts. _range is
        /// the chart span in ticks. _lev is the chosen leverage. _orderDir is +1 for a buy and -1
        /// for a short.
        /// </summary>
        private static int _tab, _sel = 2, _range = 288, _lev = 1, _orderDir = 1;
        /// <summary>
        /// One root and one label per tab, in the order of tabNames in Build. GuideTab, PulseTab
        /// and SettingsTab index into the same arrays.
        /// </summary>
        private static readonly GameObject[] _tabRoots = new GameObject[10];
        private static readonly Text[] _tabLabels = new Text[10];
        /// <summary>
        /// Leverage choices offered in the order dialog. The five entries pair one to one with
        /// _levLabels.
        /// </summary>
        private static readonly int[] Levs = { 1, 2, 3, 5, 10 };
        /// <summary>
        /// Chart spans in ticks, 96 ticks per in-game day as the labels show. The 3-month span of
        /// 8640 is the largest that still gets night shading and world markers.
        /// </summary>
        private static readonly int[] Ranges = { 96, 288, 672, 2880, 8640, 17280, 34560 }; // 1d 3d 7d 30d 3m 6m 1y
        /// <summary>
        /// Label arrays sized to match Levs, the eight settings toggles handled in ToggleSetting,
        /// and the seven Ranges.
        /// </summary>
        private static readonly Text[] _levLabels = new Text[5];
        private static readonly Text[] _toggleLabels = new Text[8];
        private static readonly Text[] _rangeLabels = new Text[7];

        // Portfolio / market shared
        private static Text _title, _headerInfo, _alertFor, _alertMsg, _titleInfo;
        private static Text _mood;
        /// <summary>
        /// Prices of the last drawn chart, one per tick starting at _chartFrom, together with its
        /// padded value range. UpdateHover reads them to place the cursor and print the exact
        /// price, so it always matches what DrawChart last drew.
        /// </summary>
        private static double[] _chartVals;
        private static long _chartFrom;
        private static double _chartMinV, _chartMaxV;
        /// <summary>
        /// Spaces the loan term buttons: 40 px buttons with a 4 px gap.
        /// </summary>
        private const int TermStep = 44;
        /// <summary>
        /// Price typed for a new alert. The scroll contents below are refilled on each full refresh
        /// of their tab.
        /// </summary>
        private static InputField _alertPrice;
        private static RectTransform _alertList, _fundList, _rankList, _fundHist;
        /// <summary>
        /// Chart cursor parts, created once in BuildMarketTab and moved every frame by UpdateHover.
        /// </summary>
        private static RectTransform _hoverLine, _hoverDot, _hoverBox;
        private static Text _hoverText;

        // Market
        private static RectTransform _stockList;
        /// <summary>
        /// Detail column for the selected stock on the market tab.
        /// </summary>
        private static Text _dName, _dSector, _dSlogan, _dPrice, _dChange, _dExtra, _dNews;
        /// <summary>
        /// _pxFrom and _pxTo are the two ends of the detail price roll animation.
        /// </summary>
        private static double _pxFrom, _pxTo;
        /// <summary>
        /// Progress of the price roll from 0 to 1. At 1 no roll is running and Animate leaves
        /// _dPrice alone.
        /// </summary>
        private static float _pxT = 1f;
        /// <summary>
        /// Stock whose price _dPrice currently shows. When it differs from _sel, SetPrice jumps
        /// straight to the new price instead of rolling, and -1 forces that jump.
        /// </summary>
        private static int _pxSel = -1;
        /// <summary>
        /// Colour the detail price starts at when it rolls (green up, red down). Animate fades it
        /// back to Beige.
        /// </summary>
        private static Color _pxFlash = Color.clear;
        private static Text _chartMin, _chartMax, _chartNote;
        /// <summary>
        /// Chart image and its 480×240 texture. DrawChart rewrites every pixel of the texture on
        /// each full market refresh.
        /// </summary>
        private static RawImage _chart;
        private static Texture2D _chartTex;

        // Order dialog
        private static InputField _amount, _qty, _sl, _tp;
        private static GameObject _order;
        /// <summary>
        /// Set while code writes one of _qty or _amount, so that field's listener skips recomputing
        /// the other and the two fields cannot update each other in a loop.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// _ordOk is the confirm button's label, relabelled by OpenOrder. _tradeMsg and _skillLine
        /// sit on the market tab's right rail, not in the dialog.
        /// </summary>
        private static Text _ordTitle, _ordPrice, _preview, _ordMsg, _ordOk, _tradeMsg, _skillLine;

        // Portfolio
        private static RectTransform _posList;
        /// <summary>
        /// Summary text above the positions list: balance, value in positions and profit.
        /// </summary>
        private static Text _portSummary;

        // Bank
        private static Text _bankInfo, _loanInfo, _bankMsg, _contract;
        private static InputField _bankAmount, _loanAmount;
        private static GameObject _takeGroup, _repayGroup;
        private static RectTransform _noticeList;
        /// <summary>
        /// One label per loan term button, three in all.
        /// </summary>
        private static readonly Text[] _termLabels = new Text[3];

        // Pawnshop
        private static RectTransform _invList, _pawnList;
        /// <summary>
        /// Result line for sell, pawn and redeem actions.
        /// </summary>
        private static Text _pawnMsg;
        /// <summary>
        /// Quantity last typed per inventory group key, so it survives the inventory rows being
        /// rebuilt. The entry is removed after a successful sell or pawn.
        /// </summary>
        private static readonly Dictionary<string, int> _pawnQty = new Dictionary<string, int>();

        // News & stats
        private static RectTransform _newsList, _histList;
        /// <summary>
        /// The statistics block on the history tab.
        /// </summary>
        private static Text _stats;

        /// <summary>
        /// Position group keys, formed as sym|dir|lev, whose individual lots are listed under the
        /// group row. The Lots button toggles membership.
        /// </summary>
        private static readonly HashSet<string> _expanded = new HashSet<string>();

        // Guide
        private static List<GuideChapter> _guide;
        /// <summary>
        /// Index of the chapter the guide should show. OpenChapter keeps it in range.
        /// </summary>
        private static int _guideCh;
        /// <summary>
        /// Chapter currently rendered on the page. RefreshGuide re-renders only when it differs
        /// from _guideCh, and -1 forces a render.
        /// </summary>
        private static int _guideBuilt = -1;
        private static RectTransform _guidePage;
        private static ScrollRect _guideScroll;
        /// <summary>
        /// Fade group that is also the guide scroll content, so AnimateGuide fades and slides the
        /// whole chapter as one piece.
        /// </summary>
        private static CanvasGroup _guideFade;
        private static RectTransform _guideFadeRt;
        private static Text _guideTitle, _guideCounter;
        private static readonly List<(Image box, Text title)> _tocButtons = new List<(Image, Text)>();
        /// <summary>
        /// Fade-in progress of the guide page from 0 to 1. RefreshGuide resets it to 0 whenever a
        /// new chapter is rendered.
        /// </summary>
        private static float _guideAnim = 1f;

        /// <summary>
        /// Chapters opened since the game started. They keep a dimmer tint in the table of
        /// contents.
        /// </summary>
        private static readonly HashSet<int> _guideRead = new HashSet<int>();
        private const float PageW = 860f;
        /// <summary>
        /// Guide page background and body text colours.
        /// </summary>
        private static readonly Color Parchment = new Color(0.16f, 0.12f, 0.08f, 0.92f);
        private static readonly Color Ink = new Color(0.95f, 0.90f, 0.80f);

        internal static bool IsOpen => _open;
        /// <summary>
        /// Lets outside code request a full rebuild on the next frame.
        /// </summary>
        internal static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Makes the window visible and forces an immediate full Refresh. Calling it again while
        /// the window is open keeps a single input block.
        /// </summary>
        internal static void Open(Transform anchor)
        {
            // Without the Jotunn front canvas there is nothing to attach to, so opening does
            // nothing.
            if (GUIManager.CustomGUIFront == null) return;
            // A freshly built panel holds no input block yet. The check after Build covers a build
            // that produced no panel.
            if (_panel == null) { _inputBlocked = false; Build(); }
            if (_panel == null) return;

            _anchor = anchor;
            // On an account's first visit (used is false) the flag is saved and the window opens
            // on the first guide chapter instead of the last tab used.
            var acc = AccountStore.Get();
            if (acc != null && !acc.used)
            {
                acc.used = true;
                AccountStore.Save();
                _tab = GuideTab;
                _guideCh = 0;
                ShowTab();
            }
            // The panel is shown before the input block and before Refresh, so Refresh writes into
            // visible widgets.
            _panel.SetActive(true);
            // Block input only if this class does not already hold the block, so repeated Open
            // calls never stack blocks.
            if (!_inputBlocked) { GUIManager.BlockInput(true); _inputBlocked = true; }
            _open = true;
            // Open cancels any pending unblock from a Close earlier in the same frame, so the
            // block stays held across a quick reopen.
            _unblockNext = false;
            // These force the next UpdateStatic to run a full refresh as well, even if the market
            // tick has not changed.
            _dirty = true;
            _lastTick = -1;
            // Engine.Pulse runs before Refresh(true), so the first page is drawn from the state
            // after that call.
            Engine.Pulse();
            Refresh(true);
        }

        /// <summary>
        /// Hides the order dialog and the panel. Releasing the input block is left to the next
        /// UpdateStatic call instead of happening here.
        /// </summary>
        internal static void Close()
        {
            // Closing twice is harmless: the second call returns here and does not arm another
            // unblock.
            if (!_open) return;
            _open = false;
            if (_order != null) _order.SetActive(false);
            if (_panel != null) _panel.SetActive(false);
            _unblockNext = true;
        }

        /// <summary>Per-frame update, driven by the plugin.</summary>
        internal static void UpdateStatic()
        {
            // One frame after Close, release the input block if this class holds it, and draw
            // nothing in that frame.
            if (_unblockNext) { _unblockNext = false; if (_inputBlocked) { _inputBlocked = false; GUIManager.BlockInput(false); } return; }
            if (!_open) return;

            // Any of these closes the window: panel gone, no local player, player dead, building
            // destroyed, more than 8 units away, or the configured close key pressed.
            var player = Player.m_localPlayer;
            if (_panel == null || player == null || player.IsDead()
                || _anchor == null || Vector3.Distance(player.transform.position, _anchor.position) > 8f
                || ZInput.GetKeyDown(Plugin.CloseKey.Value, false))
            { Close(); return; }

            // Hover and animations use unscaled time, so they keep running when game time is
            // slowed or paused.
            UpdateHover();
            Animate(Time.unscaledDeltaTime);
            _timer += Time.unscaledDeltaTime;
            // NowTick is -1 with no market. Refresh returns early in that case, so nothing is
            // drawn.
            var m = Market.Get();
            var now = m != null ? m.NowTick : -1;
            // A full refresh runs when something marked the window dirty or the market moved to a
            // new tick. Otherwise a light refresh runs every second, which on the market tab only
            // updates the order preview.
            if (_dirty || now != _lastTick)
            {
                _lastTick = now; _dirty = false; _timer = 0f;
                Refresh(true);
            }
            else if (_timer > 1f) { _timer = 0f; Refresh(false); }
        }

        // ---- Build -------------------------------------------------------

        private static void Build()
        {
            // Builds every widget once. Each tab gets a full-size container, and the order dialog
            // and loading label are added after the tabs so they draw on top.
            var gui = GUIManager.Instance;
            // A centred wood panel of W×H under the front canvas.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _panel.name = "YggdrasilExchangePanel";

            // Title
            _title = Label(_panel.transform, T("БИРЖА ХАЛЬДОРА", "HALDOR'S EXCHANGE"), 28f, 14f, 620f, 44f,
                IsRu ? 30 : 34, Gold, TextAnchor.MiddleLeft, IsRu ? gui.AveriaSerifBold : gui.NorseBold);
            // Header block at the top right: clock, market hours, balances, skill and debt,
            // rewritten on every Refresh.
            _headerInfo = Label(_panel.transform, "", 560f, 6f, 560f, 58f, 15, Beige, TextAnchor.UpperRight);

            // Close button in the top right corner.
            Btn(_panel.transform, "X", 1134f, 18f, 40f, 40f, Close);

            // Tabs
            string[] tabNames = { T("Биржа", "Exchange"), T("Портфель", "Portfolio"), T("Банк", "Bank"), T("Ломбард", "Pawnshop"), T("Новости", "News"), T("История", "History"), T("Фонды", "Funds"), T("Пульс мира", "World Pulse"), T("Руководство", "Guide"), T("Настройки", "Settings") };
            // Tab widths in tab order. With 6 px gaps from x = 28 they total 1074 + 54 = 1128, so
            // the last tab ends at 1156, inside the 1200 px panel.
            float[] tabW = { 96f, 112f, 92f, 104f, 104f, 100f, 86f, 128f, 136f, 116f };
            float tx = 28f;
            for (int i = 0; i < tabNames.Length; i++)
            {
                // A per-iteration copy of i, so each click lambda captures its own tab index
                // instead of the final loop value.
                int idx = i; float w = tabW[i];
                // A tab click changes _tab, swaps the visible root now and marks the window dirty,
                // so the new tab fills on the next frame.
                var b = Btn(_panel.transform, tabNames[i], tx, 62f, w, 36f, () => { _tab = idx; _dirty = true; ShowTab(); });
                _tabLabels[i] = b.GetComponentInChildren<Text>();
                tx += w + 6f;
                // Each tab's content sits in a container that stretches over the whole panel and
                // is toggled as a unit by ShowTab.
                _tabRoots[i] = Container(_panel.transform, "tab" + i);
            }

            BuildMarketTab(_tabRoots[0].transform);
            BuildPortfolioTab(_tabRoots[1].transform);
            BuildBankTab(_tabRoots[2].transform);
            BuildPawnTab(_tabRoots[3].transform);
            BuildNewsTab(_tabRoots[4].transform);
            BuildHistoryTab(_tabRoots[5].transform);
            BuildFundsTab(_tabRoots[6].transform);
            BuildPulseTab(_tabRoots[PulseTab].transform);
            BuildGuideTab(_tabRoots[GuideTab].transform);
            BuildSettingsTab(_tabRoots[SettingsTab].transform);
            // The ticker and order dialog are children of the panel, not of any tab, so they stay
            // present whichever tab is visible.
            BuildTicker();
            BuildOrderDialog(_panel.transform);
            // Loading message in the middle of the body area. ShowTab shows it while the market is
            // cold and the guide is not the current tab.
            _loadingLabel = Label(_panel.transform, "", 60f, 328f, 1080f, 120f, 20, Gold, TextAnchor.MiddleCenter);
            _loadingLabel.gameObject.SetActive(false);

            // ShowTab applies the initial tab visibility. The panel is then hidden until Open
            // activates it.
            ShowTab();
            _panel.SetActive(false);
        }

        /// <summary>
        /// Shows only the current tab's root, and none at all while loading unless the current tab
        /// is the guide. For example, with _tab 0 during warm-up no tab is shown and the loading
        /// label appears, while with _tab 8 the guide shows and the label stays hidden.
        /// </summary>
        private static void ShowTab()
        {
            for (int i = 0; i < _tabRoots.Length; i++)
                _tabRoots[i].SetActive(i == _tab && (!_loading || i == GuideTab));
            // The selected tab's caption turns gold and all other captions beige.
            for (int i = 0; i < _tabLabels.Length; i++)
                if (_tabLabels[i] != null) _tabLabels[i].color = i == _tab ? Gold : Beige;
            if (_loadingLabel != null)
                _loadingLabel.gameObject.SetActive(_loading && _tab != GuideTab);
        }

        // ---- Market tab --------------------------------------------------

        private static void BuildMarketTab(Transform t)
        {
            // Left column: the whole market at a glance.
            Label(t, T("Котировки", "Quotes"), 28f, BodyY, 360f, 26f, 18, Gold, TextAnchor.MiddleLeft);
            // Market mood sits right-aligned on the same line as the Quotes heading.
            _mood = Label(t, "", 130f, BodyY, 268f, 26f, 13, Beige, TextAnchor.MiddleRight);
            // Scroll list of every stock, filled by RefreshMarket with 48 px rows.
            _stockList = Scroll(t, 28f, 138f, 370f, 612f);

            // x where the detail column starts, between the stock list and the right rail.
            float rx = 418f;
            _dName = Label(t, "", rx, 108f, 470f, 34f, 26, Gold, TextAnchor.MiddleLeft);
            _dSector = Label(t, "", rx, 142f, 470f, 22f, 15, Grey, TextAnchor.MiddleLeft);
            _dSlogan = Label(t, "", rx, 164f, 470f, 22f, 15, Beige, TextAnchor.MiddleLeft);
            _dSlogan.fontStyle = FontStyle.Italic;

            _dPrice = Label(t, "", rx, 188f, 240f, 40f, 32, Beige, TextAnchor.MiddleLeft);
            // The label is new, so the selected stock's price is shown at once again.
            _pxSel = -1;
            _dChange = Label(t, "", rx + 240f, 188f, 230f, 40f, 17, Beige, TextAnchor.MiddleLeft);

            // Range selector
            string[] rangeNames = { T("1 д", "1d"), T("3 д", "3d"), T("7 д", "7d"),
                T("30 д", "30d"), T("3 мес", "3M"), T("6 мес", "6M"), T("1 год", "1Y") };
            // Seven range buttons, 50 px apart. They span 350 px, so the chart note starts just
            // after them at rx + 352.
            for (int i = 0; i < Ranges.Length; i++)
            {
                int r = Ranges[i];
                // Each button captures its own span in r. RefreshMarket recolours the range labels
                // so the active span turns gold.
                var rb = Btn(t, rangeNames[i], rx + i * 50, 234f, 47f, 28f, () => { _range = r; _dirty = true; });
                _rangeLabels[i] = rb.GetComponentInChildren<Text>();
            }
            _chartNote = Label(t, "", rx + 352f, 232f, 128f, 32f, 11, Grey, TextAnchor.UpperRight);

            // A dark backing box, then the chart image on exactly the same rectangle.
            Box(t, rx, 268f, 480f, 240f, new Color(0f, 0f, 0f, 0.35f));
            var chartImg = new GameObject("chart", typeof(RectTransform), typeof(RawImage));
            Place(chartImg, t, rx, 268f, 480f, 240f);
            _chart = chartImg.GetComponent<RawImage>();
            // The texture is the same 480×240 size as its rectangle, so one texel maps to one UI
            // pixel. No mipmaps are made, and clamping keeps edge pixels from wrapping.
            var ct = new Texture2D(480, 240, TextureFormat.RGBA32, false);
            ct.filterMode = FilterMode.Bilinear; ct.wrapMode = TextureWrapMode.Clamp;
            _chartTex = ct;
            _chart.texture = _chartTex;
            // Price axis labels: real numbers, not percentages.
            _chartMax = Label(t, "", rx + 6f, 270f, 160f, 18f, 13, Grey, TextAnchor.UpperLeft);
            // The chart spans y 268 to 508, and DrawChart keeps the bottom 48 texture rows for
            // volume. The min label therefore ends at 460, right on the floor of the price area.
            _chartMin = Label(t, "", rx + 6f, 442f, 160f, 18f, 13, Grey, TextAnchor.LowerLeft);
            // Hover cursor: a vertical line and a dot on the close, with the price
            // and its change printed next to it.
            _hoverLine = Box(t, rx, 268f, 1f, 240f, new Color(1f, 0.85f, 0.45f, 0.55f)).rectTransform;
            // The cursor parts start at the chart's corner. UpdateHover moves them to the column
            // under the mouse.
            _hoverDot = Box(t, rx, 268f, 9f, 9f, new Color(1f, 0.85f, 0.45f, 1f)).rectTransform;
            // Opaque chip: the candle beside the cursor must not bleed through.
            _hoverBox = Box(t, rx, 268f, 190f, 62f, new Color(0.08f, 0.06f, 0.04f, 0.92f)).rectTransform;
            // The tooltip text lives inside the box, so moving the box moves the text too.
            _hoverText = Label(_hoverBox, "", 8f, 4f, 176f, 56f, 13, Beige, TextAnchor.UpperLeft);
            // Hidden until the mouse is over the chart.
            SetHover(false);

            // _dExtra holds the notes (positions, dividend, overnight flow or fund campaigns), and
            // _dNews holds rumours and recent headlines for the selected stock.
            _dExtra = Label(t, "", rx, 514f, 480f, 62f, 14, Beige, TextAnchor.UpperLeft);
            _dNews = Label(t, "", rx, 578f, 480f, 176f, 14, Beige, TextAnchor.UpperLeft);

            // Right rail: the trade entry plus live account context.
            float ax = 918f, aw = 258f;
            Box(t, ax - 8f, 104f, aw + 16f, 646f, new Color(0f, 0f, 0f, 0.25f));
            // BUY and SHORT open the same dialog, only with a different direction.
            var buy = Btn(t, T("КУПИТЬ", "BUY"), ax, 108f, aw, 60f, () => OpenOrder(1));
            buy.GetComponentInChildren<Text>().color = Green;
            var sh = Btn(t, T("ШОРТ (ставка на падение)", "SHORT (bet on a fall)"), ax, 178f, aw, 44f, () => OpenOrder(-1));
            sh.GetComponentInChildren<Text>().color = Red;
            // Result of the last order placed from the dialog. _skillLine lists the trading skill
            // and what it still locks.
            _tradeMsg = Label(t, "", ax, 234f, aw, 110f, 14, Gold, TextAnchor.UpperLeft);
            _skillLine = Label(t, "", ax, 358f, aw, 140f, 13, Grey, TextAnchor.UpperLeft);
        }

        // ---- Portfolio: positions with live P/L --------------------------

        private static void BuildPortfolioTab(Transform t)
        {
            _portSummary = Label(t, "", 28f, BodyY, 1144f, 52f, 16, Beige, TextAnchor.UpperLeft);
            // Column headings, with widths matching where RefreshPortfolio places row labels. The
            // columns start at 8, 138, 238, 338, 488 and 698 inside each row.
            Header(t, 28f, 164f, (T("Акция", "Stock"), 130f), (T("Тип", "Side"), 100f), (T("Кол-во", "Qty"), 100f),
                (T("Ставка / объём", "Stake / size"), 150f), (T("Ср. вход » сейчас", "Avg entry » now"), 210f), (T("Выручка сейчас / прибыль", "Payout now / P/L"), 220f));
            // Pending orders first, then grouped positions, filled by RefreshPortfolio.
            _posList = Scroll(t, 28f, 192f, 1144f, 562f);
        }

        // ---- Bank: account on the left, loans on the right ---------------

        private static void BuildBankTab(Transform t)
        {
            // Left: the coin account.
            float x = 28f, w = 540f;
            // Backing box for the account half of the bank tab.
            Box(t, x - 8f, 104f, w + 16f, 300f, new Color(0f, 0f, 0f, 0.22f));
            Label(t, T("Счёт", "Account"), x, BodyY, w, 28f, 22, Gold, TextAnchor.MiddleLeft);
            _bankInfo = Label(t, "", x, 140f, w, 90f, 16, Beige, TextAnchor.UpperLeft);

            // Integer-only input shared by the deposit and withdraw buttons.
            _bankAmount = Field(t, x, 236f, 200f, 36f, T("сумма", "amount"), InputField.ContentType.IntegerNumber);
            // An empty or unreadable amount parses to 0 in ParseLong and is passed on as 0.
            Btn(t, T("Внести", "Deposit"), x + 210f, 236f, 160f, 36f, () => Engine.Deposit(ParseLong(_bankAmount.text)));
            // Deposit all uses the coins currently carried in the inventory.
            Btn(t, T("Внести всё", "Deposit all"), x + 380f, 236f, 160f, 36f, () => Engine.Deposit(Engine.InventoryCoins()));
            Btn(t, T("Снять", "Withdraw"), x + 210f, 280f, 160f, 36f, () => Engine.Withdraw(ParseLong(_bankAmount.text)));
            // Withdraw all reads the live balance at click time and does nothing with no account.
            Btn(t, T("Снять всё", "Withdraw all"), x + 380f, 280f, 160f, 36f, () => { var a = AccountStore.Get(); if (a != null) Engine.Withdraw(a.balance); });
            _bankMsg = Label(t, "", x, 324f, w, 70f, 14, Gold, TextAnchor.UpperLeft);

            // Right: Haldor's loan book.
            float rx = 600f, rw = 572f;
            // Backing box for the loan half.
            Box(t, rx - 8f, 104f, rw + 16f, 430f, new Color(0f, 0f, 0f, 0.22f));
            Label(t, T("Кредит у Хальдора", "Haldor's loans"), rx, BodyY, rw, 28f, 22, Gold, TextAnchor.MiddleLeft);
            // Loan amount, due date, overdue state and credit history, written by RefreshBank.
            _loanInfo = Label(t, "", rx, 140f, rw, 120f, 16, Beige, TextAnchor.UpperLeft);

            // --- take group ---
            _takeGroup = Container(t, "take");
            Label(_takeGroup.transform, T("Сумма кредита", "Loan amount"), rx, 266f, 200f, 22f, 14, Grey, TextAnchor.MiddleLeft);
            // The default amount of 500 is set as text so term quotes are filled before the player
            // types anything.
            _loanAmount = Field(_takeGroup.transform, rx, 290f, 200f, 36f, "500", InputField.ContentType.IntegerNumber);
            _loanAmount.text = "500";
            _loanAmount.onValueChanged.AddListener(_ => RefreshBank()); // quote updates as you type
            // One button per term.
            for (int i = 0; i < Engine.Terms.Length; i++)
            {
                // A per-iteration copy, so each button takes its own term index. Button rows are
                // TermStep (44) px apart starting at y 334.
                int term = i;
                // _termLabels has three slots, so this loop expects Engine.Terms to have at most
                // three entries.
                var b = Btn(_takeGroup.transform, "", rx, 334f + i * TermStep, rw, 40f, () =>
                    Msg(_bankMsg, Engine.TakeLoan(ParseLong(_loanAmount.text), term), true));
                _termLabels[i] = b.GetComponentInChildren<Text>();
            }

            // --- repay group ---
            _repayGroup = Container(t, "repay");
            Label(_repayGroup.transform, T("Погасить из счёта", "Repay from account"), rx, 266f, 300f, 22f, 14, Grey, TextAnchor.MiddleLeft);
            // The repay field is local: only this group's button reads it.
            var repayField = Field(_repayGroup.transform, rx, 290f, 200f, 36f, T("сумма", "amount"), InputField.ContentType.IntegerNumber);
            Btn(_repayGroup.transform, T("Погасить", "Repay"), rx + 210f, 290f, 170f, 36f, () =>
            {
                long amt = ParseLong(repayField.text);
                // A zero or empty amount is not sent. Repay(0) is kept for the Repay all button.
                Msg(_bankMsg, amt > 0 ? Engine.Repay(amt) : T("Введи сумму или нажми «Погасить всё».", "Enter an amount or press 'Repay all'."), true);
            });
            Btn(_repayGroup.transform, T("Погасить всё", "Repay all"), rx + 390f, 290f, 182f, 36f, () => Msg(_bankMsg, Engine.Repay(0), true));

            // Fine print about overdue penalties, placed below the term buttons.
            _contract = Label(t, "", rx, 470f, rw, 66f, 13, Grey, TextAnchor.UpperLeft);

            Label(t, T("Письма от Хальдора", "Letters from Haldor"), x, 416f, w, 26f, 18, Gold, TextAnchor.MiddleLeft);
            // Newest letters from the account's notices, refilled by RefreshBank.
            _noticeList = Scroll(t, x, 446f, w, 308f);
        }

        // ---- Pawnshop ----------------------------------------------------

        private static void BuildPawnTab(Transform t)
        {
            Label(t, T("Твой инвентарь — Хальдор купит или даст под залог", "Your inventory: Haldor buys or lends against it"), 28f, BodyY, 700f, 26f, 17, Gold, TextAnchor.MiddleLeft);
            // One row per stack group of the player's inventory, refilled by RefreshInventoryRows.
            _invList = Scroll(t, 28f, 138f, 700f, 562f);
            _pawnMsg = Label(t, "", 28f, 708f, 700f, 44f, 14, Gold, TextAnchor.UpperLeft);

            Label(t, T("В залоге (выкуп 5 дней, +25%)", "Pawned (redeem within 5 days, +25%)"), 750f, BodyY, 420f, 26f, 17, Gold, TextAnchor.MiddleLeft);
            // Items currently pawned, with their redeem cost and time left.
            _pawnList = Scroll(t, 750f, 138f, 422f, 612f);
        }

        // ---- News & stats ------------------------------------------------

        private static void BuildNewsTab(Transform t)
        {
            // A single scroll holding rumours, the dividend calendar and news, stacked by
            // RefreshNews.
            _newsList = Scroll(t, 28f, BodyY, 1144f, 646f);
        }

        private static void BuildFundsTab(Transform t)
        {
            Label(t, T("Крупные игроки Мидгарда", "Midgard's big players"), 28f, BodyY, 700f, 26f, 18, Gold, TextAnchor.MiddleLeft);
            // Fund list at the top left, ranking at the top right, and finished fund campaigns
            // across the bottom.
            _fundList = Scroll(t, 28f, 138f, 720f, 330f);

            Label(t, T("Рейтинг капиталов", "Capital ranking"), 770f, BodyY, 400f, 26f, 18, Gold, TextAnchor.MiddleLeft);
            _rankList = Scroll(t, 770f, 138f, 402f, 330f);

            Label(t, T("Чем закончились их сделки", "How their deals ended"), 28f, 478f, 900f, 26f, 18, Gold, TextAnchor.MiddleLeft);
            _fundHist = Scroll(t, 28f, 508f, 1144f, 246f);
        }

        // ---- Settings ----------------------------------------------------

        private static void BuildSettingsTab(Transform t)
        {
            Label(t, T("Уведомления на экране", "On-screen notifications"), 28f, BodyY, 540f, 26f, 18, Gold, TextAnchor.MiddleLeft);
            Label(t, T("Письма в банке приходят всегда, здесь — только всплывающие сообщения.", "Letters in the bank always arrive; this only controls pop-ups."), 28f, 134f, 540f, 22f, 13, Grey, TextAnchor.MiddleLeft);
            // Eight toggle buttons, 46 px apart from y 164. The last ends at 164 + 322 + 40 = 526,
            // just above the title block at 538.
            for (int i = 0; i < _toggleLabels.Length; i++)
            { int k = i; _toggleLabels[i] = Btn(t, "", 28f, 164f + i * 46, 540f, 40f, () => ToggleSetting(k)).GetComponentInChildren<Text>();
                // The toggle text is left-aligned at a fixed 15 pt with best-fit off, so every
                // label reads the same size.
                _toggleLabels[i].alignment = TextAnchor.MiddleLeft; _toggleLabels[i].resizeTextForBestFit = false; _toggleLabels[i].fontSize = 15; }
            _titleInfo = Label(t, "", 28f, 538f, 540f, 222f, 14, Beige, TextAnchor.UpperLeft);

            float ax = 600f, aw = 572f;
            Label(t, T("Ценовые оповещения", "Price alerts"), ax, BodyY, aw, 26f, 18, Gold, TextAnchor.MiddleLeft);
            _alertFor = Label(t, "", ax, 136f, aw, 44f, 14, Beige, TextAnchor.UpperLeft);
            // Decimal input, since alert prices can have fractions.
            _alertPrice = Field(t, ax, 184f, 180f, 36f, T("цена", "price"), InputField.ContentType.DecimalNumber);
            // Alerts always target the stock currently selected on the market tab. The second
            // argument is +1 for "above" and -1 for "below".
            Btn(t, T("Если выше", "If above"), ax + 190f, 184f, 180f, 36f, () => Msg(_alertMsg, Engine.AddAlert(_sel, 1, ParseDouble(_alertPrice.text)), true));
            Btn(t, T("Если ниже", "If below"), ax + 380f, 184f, 192f, 36f, () => Msg(_alertMsg, Engine.AddAlert(_sel, -1, ParseDouble(_alertPrice.text)), true));
            _alertMsg = Label(t, "", ax, 224f, aw, 26f, 14, Gold, TextAnchor.MiddleLeft);
            // The list shows each alert with its own Delete button.
            _alertList = Scroll(t, ax, 254f, aw, 500f);
            // (the alert list is rebuilt in RefreshSettings)
        }

        /// <summary>
        /// Flips one notification flag, saves the account at once and marks the window dirty so the
        /// ON/OFF labels redraw. The case numbers follow the order of the v array in
        /// RefreshSettings.
        /// </summary>
        private static void ToggleSetting(int k)
        {
            var a = AccountStore.Get();
            // No account means nothing to change and nothing is saved.
            if (a == null) return;
            switch (k)
            {
                case 0: a.nHours = !a.nHours; break;
                case 1: a.nMinute = !a.nMinute; break;
                case 2: a.nDiv = !a.nDiv; break;
                case 3: a.nTrades = !a.nTrades; break;
                case 4: a.nWhales = !a.nWhales; break;
                case 5: a.nAlerts = !a.nAlerts; break;
                case 6: a.nWorld = !a.nWorld; break;
                case 7: a.nShare = !a.nShare; break;
            }
            AccountStore.Save();
            _dirty = true;
        }

        /// <summary>
        /// Rewrites the toggle labels, the title ladder, the alert target and the alert list.
        /// </summary>
        private static void RefreshSettings(AccountData acc, Market m, long now)
        {
            // Coloured ON/OFF prefix for a toggle label.
            string On(bool b) { return b ? T("<color=#73e06b>[ВКЛ]</color>  ", "<color=#73e06b>[ON]</color>  ") : T("<color=#ff6050>[ВЫКЛ]</color>  ", "<color=#ff6050>[OFF]</color>  "); }
            // Same order as the cases in ToggleSetting. The label at index i shows flag i.
            bool[] v = { acc.nHours, acc.nMinute, acc.nDiv, acc.nTrades, acc.nWhales, acc.nAlerts, acc.nWorld, acc.nShare };
            string[] ru = { "Открытие и закрытие биржи", "«Торги откроются через минуту»", "Дивиденды (выплаты и отсечки)", "Сделки: стоп-лосс, тейк-профит, ликвидация", "Фонды давят на твои бумаги", "Сработавшие ценовые оповещения", "Пульс мира: новости из мира на экране", "Показывать мои сделки друзьям на графике" };
            string[] en = { "Exchange opening and closing", "'Trading opens in one minute'", "Dividends (payments and ex-dates)", "Trades: stop-loss, take-profit, liquidation", "Funds pushing your stocks", "Triggered price alerts", "World Pulse: world news cards on screen", "Show my trades to friends on the chart" };
            for (int i = 0; i < _toggleLabels.Length; i++)
                _toggleLabels[i].text = "  " + On(v[i]) + T(ru[i], en[i]);

            // Current title, the ladder of titles with their thresholds, and lifetime dividends.
            _titleInfo.text = "<color=#ffc850><size=17>" + T("Твоё звание: ", "Your title: ") + Engine.Title(acc) + "</size></color>\n"
                + T("Юнга рынка » Подмастерье менялы (10) » Торговый викинг (25) » Волк Хальдорова ряда (45) » Ярл биржи (70) » Ярл Иггдрасиля (90 и +50 000 прибыли)",
                    "Cabin boy » Apprentice (10) » Trading Viking (25) » Wolf of Haldor Street (45) » Jarl of the Exchange (70) » Jarl of Yggdrasil (90 and +50,000 profit)")
                + "\n\n" + T("Дивиденды получено за всё время: ", "Dividends received all-time: ") + Coins(acc.divTotal);

            // The alert target follows _sel, with its live price.
            var cur = Stocks.All[_sel];
            _alertFor.text = T("Бумага: ", "Stock: ") + "<color=#ffc850>" + cur.Sym + "</color> " + cur.Name + T("  · сейчас ", "  · now ") + Price(m.Price(_sel, now))
                + "\n<color=#bdb39d>" + T("Другую бумагу выбери на вкладке «Биржа».", "Pick another stock on the Exchange tab.") + "</color>";

            // Old rows are destroyed before the list is refilled from acc.alerts.
            Clear(_alertList);
            float ay = 0f;
            int rows = 0;
            // The loop runs over a copy. Each Delete button captures its own alert and calls
            // Engine.RemoveAlert on click.
            foreach (var pa in acc.alerts.ToList())
            {
                var row = Row(_alertList, ay, 40f, rows++ % 2 == 0 ? RowA : RowB);
                Label(row, "<color=#ffc850>" + pa.sym + "</color>  " + (pa.dir > 0 ? T("выше ", "above ") : T("ниже ", "below ")) + Price(pa.price),
                    10f, 0f, 380f, 40f, 15, Beige, TextAnchor.MiddleLeft);
                Btn(row, T("Удалить", "Delete"), 440f, 5f, 110f, 30f, () => Engine.RemoveAlert(pa));
                ay += 42f;
            }
            // Placeholder when there are no alerts.
            if (rows == 0) Label(_alertList, T("Оповещений нет.", "No alerts."), 10f, 6f, 400f, 26f, 14, Grey, TextAnchor.MiddleLeft);
            // Content height is at least 40 px, so an empty list still has a visible area.
            _alertList.sizeDelta = new Vector2(_alertList.sizeDelta.x, Math.Max(40f, ay));
        }

        private static void BuildHistoryTab(Transform t)
        {
            // Statistics text on the left and recent trades on the right, filled by
            // RefreshHistory.
            _stats = Label(t, "", 28f, BodyY, 420f, 642f, 15, Beige, TextAnchor.UpperLeft);
            Label(t, T("Последние сделки", "Recent trades"), 470f, BodyY, 600f, 26f, 18, Gold, TextAnchor.MiddleLeft);
            _histList = Scroll(t, 470f, 138f, 702f, 616f);
        }

        // ---- Refresh -----------------------------------------------------

        private static void Refresh(bool full)
        {
            // Without an account or a market there is nothing to show, and the window stays as it
            // was.
            var acc = AccountStore.Get();
            var m = Market.Get();
            if (acc == null || m == null) return;
            var now = m.NowTick;

            // Warming up from disk after login, before anything reads a price:
            // show a progress screen and let the loader work.
            bool cold = !m.IsWarm;
            // When warm-up starts or ends, ShowTab hides or restores the tabs and this pass is
            // made a full refresh, so the page is rebuilt as soon as prices can be read. The order
            // dialog is hidden when loading begins.
            if (cold != _loading)
            {
                _loading = cold;
                if (_order != null && cold) _order.SetActive(false);
                ShowTab(); full = true;
            }
            // While cold, only the header, the loading text and the guide are updated, and the
            // method returns before anything reads a price.
            if (cold)
            {
                // Before the world data has synced the message says so. After that it shows
                // warm-up progress as a whole percentage, so WarmProgress 0.42 reads 42%.
                var msg = !WorldData.Synced
                    ? T("Ждём летопись мира от хоста...", "Waiting for the world chronicle from the host...")
                    : T("Хальдор сверяет книги: история рынка ", "Haldor is checking the books: market history ")
                      + Num(m.WarmProgress * 100d, "0") + "%";
                _headerInfo.text = Clock(now) + "\n" + msg;
                if (_loadingLabel != null)
                    _loadingLabel.text = msg + "\n<size=14><color=#bdb39d>"
                        + T("Это бывает один раз после входа в старый мир. Руководство уже можно читать.",
                            "This happens once after entering an old world. The guide is already available.") + "</color></size>";
                if (_tab == GuideTab) RefreshGuide();
                return;
            }

            // Brings the market up to the current tick before any Price or Change call below.
            m.EnsureTo(now);
            // Open: time left until the next close. Closed: time left until the next open.
            string open = m.IsOpenNow ? "<color=#73e06b>" + T("Биржа открыта", "Exchange open") + "</color> " + T("до 18:00 (", "until 18:00 (") + Mmss(m.SecondsUntilTick(Market.NextCloseTick(now))) + ")"
                                       : "<color=#ff9a50>" + T("Биржа закрыта", "Exchange closed") + "</color> " + T("откроется через ", "opens in ") + Mmss(m.SecondsUntilTick(Market.NextOpenTick(now)));
            // The debt line appears only with an active loan, orange while in time and red once
            // overdue.
            string loanLine = acc.loan.active ? " · <color=" + (Engine.IsOverdue(acc, now) ? "#ff6050" : "#ffb040") + ">"
                + T("Долг: ", "Debt: ") + Coins(acc.loan.owed) + "</color>" : "";
            _headerInfo.text = Clock(now) + " · " + open +
                "\n" + T("Счёт: ", "Balance: ") + "<color=#ffc850>" + Coins(acc.balance) + "</color>" + T(" · в кармане: ", " · pocket: ") + Coins(Engine.InventoryCoins()) +
                "\n" + T("Торговля ", "Trading ") + Mathf.FloorToInt(Engine.Skill) + " · <color=#ffc850>" + Engine.Title(acc) + "</color>" + loanLine;

            // A light refresh only updates the market tab's preview and the guide. Every other tab
            // rebuilds only on a full refresh.
            switch (_tab)
            {
                case 0: if (full) RefreshMarket(acc, m, now); else UpdatePreview(); break;
                case 1: if (full) RefreshPortfolio(acc, m, now); break;
                case 2: if (full) RefreshBank(); break;
                case 3: if (full) RefreshPawn(acc, now); break;
                case 4: if (full) RefreshNews(m, now); break;
                case 5: if (full) RefreshHistory(acc); break;
                case 6: if (full) RefreshFunds(acc, m, now); break;
                case PulseTab: if (full) RefreshPulse(m, now); break;
                case GuideTab: RefreshGuide(); break;
                case SettingsTab: if (full) RefreshSettings(acc, m, now); break;
            }
            // The ticker is rebuilt only on full refreshes. RefreshTicker itself skips text that
            // has not changed.
            if (full) RefreshTicker(m, now);
        }

        // ---- Market page -------------------------------------------------

        private static void RefreshMarket(AccountData acc, Market m, long now)
        {
            // Rebuilds the stock list from scratch. Each row is clickable and selects that stock.
            Clear(_stockList);
            float y = 0f;
            for (int i = 0; i < Stocks.All.Count; i++)
            {
                var s = Stocks.All[i];
                // A per-row copy of i for the click lambda.
                int idx = i; double p = m.Price(i, now);
                bool listed = Stocks.IsListed(s);
                // The selected stock's row gets the selection tint, and other rows alternate.
                var row = Row(_stockList, y, 48f, i == _sel ? RowSel : (i % 2 == 0 ? RowA : RowB),
                    () => { _sel = idx; _dirty = true; });
                Label(row, s.Sym, 8f, 3f, 80f, 22f, 17, listed ? Gold : Grey, TextAnchor.MiddleLeft);
                // A "div" tag marks stocks that pay dividends (DivEvery above 0).
                Label(row, s.Name + (s.DivEvery > 0 ? "  <color=#ffc850>" + T("див.", "div") + "</color>" : ""),
                    8f, 24f, 230f, 20f, 13, listed ? Beige : Grey, TextAnchor.MiddleLeft);
                // Listed stocks show price and 24-hour change, and a flash when the price moved.
                // Unlisted ones show their IPO unlock condition in grey.
                if (listed)
                {
                    double ch24 = m.Change(i, now, Market.Day); // 24h move right on the list
                    // Compares this price with the one stored for this stock and adds a fading
                    // flash if it moved since the last drawn tick.
                    FlashRow(row, i, p, now);
                    Label(row, Price(p), 200f, 3f, 150f, 22f, 17, Beige, TextAnchor.MiddleRight);
                    Label(row, Pct(ch24, true), 200f, 24f, 150f, 20f, 14, ch24 >= 0 ? Green : Red, TextAnchor.MiddleRight);
                }
                else
                {
                    Label(row, T("IPO после", "IPO after"), 200f, 3f, 150f, 22f, 13, Grey, TextAnchor.MiddleRight);
                    Label(row, IsRu ? s.UnlockRu : s.UnlockEn, 140f, 24f, 210f, 20f, 12, Grey, TextAnchor.MiddleRight);
                }
                // Rows are 48 px high and placed 50 px apart, leaving a 2 px gap.
                y += 50f;
            }
            // Content height equals the total row span, so the scroll range covers every stock.
            _stockList.sizeDelta = new Vector2(_stockList.sizeDelta.x, y);
            // Set after all rows are drawn, so every FlashRow call in this pass compares against
            // the previous tick.
            _lastPxTick = now;

            var def = Stocks.All[_sel];
            // Unlisted stocks show a dash for the price and their listing condition in place of
            // the changes.
            bool selListed = Stocks.IsListed(def);
            double cur = m.Price(_sel, now);
            _dName.text = def.Name + "  <size=18><color=#bdb39d>" + def.Sym + "</color></size>";
            _dSector.text = def.Sector + " · " + T("риск: ", "risk: ") + def.RiskLabel;
            _dSlogan.text = "«" + def.Slogan + "»";
            SetPrice(cur, selListed);
            // 24-hour change, and change over 672 ticks, which is 7 days at 96 ticks a day.
            double ch = m.Change(_sel, now, Market.Day), ch7 = m.Change(_sel, now, 672);
            _dChange.text = selListed
                ? T("сутки ", "24h ") + Colored(ch) + "\n" + T("неделя ", "7d ") + Colored(ch7)
                : T("Выйдет на биржу после ", "Lists after ") + (IsRu ? def.UnlockRu : def.UnlockEn);
            for (int i = 0; i < _rangeLabels.Length; i++)
                _rangeLabels[i].color = Ranges[i] == _range ? Gold : Beige;

            // The chart is redrawn on each full market refresh because it depends on _range, _sel,
            // the tick and the positions.
            DrawChart(m, acc, now);

            // Mood score, with MoodText turning it into a coloured word.
            int mood = m.Mood(now);
            _mood.text = T("Настроение: ", "Mood: ") + MoodText(mood) + " (" + mood + ")";

            // Only bankruptcies of the selected stock that have already happened.
            var bust = m.Bankruptcies.Where(b => b.Stock == _sel && b.Tick <= now).ToList();
            var notes = new List<string>();
            notes.Add(T("Твоих позиций: ", "Your positions: ") + acc.positions.Count(x => x.sym == def.Sym)
                + (bust.Count > 0 ? "   <color=#ff6050>" + T("Банкротств: ", "Bankruptcies: ") + bust.Count + "</color>" : "")
                + (def.Links != null && def.Links.Count > 0 ? "   " + T("Связана с: ", "Linked to: ") + string.Join(", ", def.Links.Keys) : ""));
            if (def.DivEvery > 0)
                notes.Add("<color=#ffc850>" + T("Дивиденд ", "Dividend ") + Pct(def.DivYield, false) + T(" раз в ", " every ") + def.DivEvery + T(" дн. · отсечка ", " d · ex-date ") + Clock(m.NextExTick(_sel, now)) + "</color>");
            // While the exchange is closed, listed non-index stocks show the overnight order
            // balance as the player's skill perceives it. Beyond ±0.005 (0.5%) one side is named,
            // so a flow of 0.012 reads "buyers dominate".
            if (!m.IsOpenNow && selListed && !def.IsIndex)
            {
                double flow = m.PerceivedNightFlow(_sel, now, Engine.Skill);
                string word = flow > 0.005 ? T("покупатели перевешивают", "buyers dominate") : flow < -0.005 ? T("продавцы перевешивают", "sellers dominate") : T("равновесие", "balanced");
                notes.Add("<color=#c8a0ff>" + T("Ночные заявки: ", "Overnight orders: ") + word + " (" + Pct(flow, true) + ")</color>");
            }
            else if (m.ActiveCampaigns(now).Any(c => c.Stock == _sel))
            {
                // Reached when the market is open, or for unlisted and index stocks: names every
                // fund running a campaign on this stock and whether it is buying or selling.
                var by = m.ActiveCampaigns(now).Where(c => c.Stock == _sel);
                notes.Add("<color=#ffb040>" + string.Join("; ", by.Select(c => Funds.All[c.Fund].Name + (c.Dir > 0 ? T(" скупает", " is buying") : T(" продаёт", " is selling")))) + "</color>");
            }
            _dExtra.text = string.Join("\n", notes);

            var news = new List<string>();
            float skill = Engine.Skill;
            // At most two rumours about this stock, in the order Rumours returns them.
            foreach (var r in m.Rumours(now, skill).Where(ru => ru.Event.Stock == _sel).Take(2))
                news.Add("<color=#c8a0ff>" + T("Слух: ", "Rumour: ") + RumourText(r) + "</color>");
            // Up to five headlines from the last 672 ticks about this stock, or about the whole
            // market (Stock below 0).
            foreach (var e in m.RecentNews(now, 672).Where(ev => ev.Stock == _sel || ev.Stock < 0).Take(5))
                news.Add("<color=#bdb39d>" + Clock(e.Tick) + "</color>  " + (e.Positive ? "<color=#73e06b>[+]</color> " : "<color=#ff6050>[-]</color> ") + e.Headline);
            _dNews.text = news.Count > 0 ? string.Join("\n", news) : T("Тишина. Никто ничего не слышал.", "Silence. Nobody heard a thing.");

            // Keeps the skill line and an open order dialog in step with the new prices.
            UpdatePreview();
        }

        // ---- Order dialog: every field pulls its neighbours --------------

        private static void BuildOrderDialog(Transform parent)
        {
            // Builds the order dialog once. OpenOrder shows and fills it.
            var gui = GUIManager.Instance;
            _order = Container(parent, "orderDialog");

            // Dim whole screen, block clicks through to the panel below.
            var dim = Box(_order.transform, 0f, 0f, W, H, new Color(0f, 0f, 0f, 0.62f));
            // This box is the only one made clickable, so clicks on the dimmed area stop here
            // instead of reaching the tabs behind the dialog.
            dim.raycastTarget = true;

            float w = 560f, h = 590f;
            // A 560×590 wood panel centred in the dialog layer.
            var dlg = gui.CreateWoodpanel(_order.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, w, h, false);
            var dt = dlg.transform;

            _ordTitle = Label(dt, "", 30f, 16f, 500f, 36f, 26, Gold, TextAnchor.MiddleLeft);
            _ordPrice = Label(dt, "", 30f, 56f, 500f, 40f, 14, Beige, TextAnchor.UpperLeft);

            Label(dt, T("Количество, шт.", "Quantity, shares"), 30f, 100f, 240f, 20f, 14, Grey, TextAnchor.MiddleLeft);
            Label(dt, T("Всего потратить, монет", "Total to spend, coins"), 290f, 100f, 240f, 20f, 14, Grey, TextAnchor.MiddleLeft);
            // Quantity accepts decimals because fractional shares are allowed, while the coin
            // amount is integer only.
            _qty = Field(dt, 30f, 122f, 240f, 36f, "0", InputField.ContentType.DecimalNumber);
            _amount = Field(dt, 290f, 122f, 240f, 36f, "0", InputField.ContentType.IntegerNumber);
            // Typing in either field recomputes the other unless the code itself is writing it.
            _qty.onValueChanged.AddListener(_ => { if (!_syncing) OrderFromQty(); });
            _amount.onValueChanged.AddListener(_ => { if (!_syncing) OrderFromAmount(); });

            // Quick-fill buttons, 127 px apart, each setting the amount to that share of the
            // available coins.
            double[] fracs = { 0.10, 0.25, 0.50, 1.00 };
            string[] fracNames = { "10%", "25%", "50%", T("Максимум", "Max") };
            for (int i = 0; i < 4; i++)
            {
                double fr = fracs[i];
                Btn(dt, fracNames[i], 30 + i * 127, 166f, 117f, 30f, () => OrderFraction(fr));
            }

            Label(dt, T("Плечо (1x = обычная покупка акций)", "Leverage (1x = plain share purchase)"), 30f, 208f, 500f, 20f, 14, Grey, TextAnchor.MiddleLeft);
            for (int i = 0; i < Levs.Length; i++)
            {
                int lv = Levs[i];
                // A click on a leverage above the skill limit picks the highest allowed leverage,
                // then the quantity is recomputed from the amount.
                var b = Btn(dt, lv + "x", 30 + i * 78, 230f, 70f, 32f, () => { _lev = Math.Min(lv, Engine.MaxLeverage(Engine.Skill)); OrderFromAmount(); });
                _levLabels[i] = b.GetComponentInChildren<Text>();
            }

            Label(dt, T("Стоп-лосс %", "Stop-loss %"), 30f, 274f, 240f, 20f, 13, Grey, TextAnchor.MiddleLeft);
            Label(dt, T("Тейк-профит %", "Take-profit %"), 290f, 274f, 240f, 20f, 13, Grey, TextAnchor.MiddleLeft);
            // Stop-loss and take-profit are whole percentages. An empty field means off and parses
            // to 0.
            _sl = Field(dt, 30f, 296f, 240f, 32f, T("нет", "off"), InputField.ContentType.IntegerNumber);
            _tp = Field(dt, 290f, 296f, 240f, 32f, T("нет", "off"), InputField.ContentType.IntegerNumber);

            _preview = Label(dt, "", 30f, 340f, 500f, 150f, 14, Beige, TextAnchor.UpperLeft);
            _ordMsg = Label(dt, "", 30f, 492f, 500f, 34f, 14, Red, TextAnchor.UpperLeft);

            // The confirm label is kept so OpenOrder can relabel it for buying, shorting or
            // after-hours orders.
            _ordOk = Btn(dt, "", 30f, 532f, 240f, 46f, DoOrder).GetComponentInChildren<Text>();
            Btn(dt, T("Отмена", "Cancel"), 290f, 532f, 240f, 46f, () => _order.SetActive(false));
            // The dialog starts hidden.
            _order.SetActive(false);
        }

        /// <summary>
        /// Prepares and shows the dialog for the selected stock in the given direction, with both
        /// inputs emptied.
        /// </summary>
        private static void OpenOrder(int dir)
        {
            if (_order == null) return;
            // No orders while prices are still loading.
            if (_loading) return;
            _orderDir = dir;
            var s = Stocks.All[_sel];
            _ordTitle.text = (dir > 0 ? T("Покупка ", "Buy ") : T("Шорт ", "Short ")) + s.Sym;
            // Only reports closed when a market exists and is shut. With no market the live labels
            // are used.
            bool closedNow = Market.Get() != null && !Market.Get().IsOpenNow;
            // After hours the button means what actually happens: a queued
            // order, not an execution that is not on the tape yet.
            _ordOk.text = closedNow
                ? T("ПОДАТЬ ЗАЯВКУ", "PLACE ORDER")
                : (dir > 0 ? T("КУПИТЬ", "BUY") : T("ОТКРЫТЬ ШОРТ", "OPEN SHORT"));
            // The confirm label is green for buys and red for shorts.
            _ordOk.color = dir > 0 ? Green : Red;
            // The fields are cleared under _syncing so their listeners do not run on the emptied
            // values.
            _syncing = true;
            _qty.text = ""; _amount.text = "";
            _syncing = false;
            // Any error from an earlier attempt is cleared.
            _ordMsg.text = "";
            _order.SetActive(true);
            // The dialog is moved last among the panel's children, so it draws above the loading
            // label, the ticker and every tab.
            _order.transform.SetAsLastSibling();
            // Builds the preview for the emptied fields, which shows the entry hint.
            UpdateOrder();
        }

        /// <summary>
        /// Current price of the selected stock, or 0 without a market.
        /// </summary>
        private static double OrderPrice()
        {
            return Market.Get() != null ? Market.Get().Price(_sel, Market.Get().NowTick) : 0;
        }

        /// <summary>
        /// Price moved by slippage in the trade's direction: a buy fills higher and a short lower.
        /// At price 100 with 1% slippage, a buy fills at 101 and a short at 99.
        /// </summary>
        private static double FillPrice(double notional)
        {
            return OrderPrice() * (1 + _orderDir * Engine.Slippage(Stocks.All[_sel], notional));
        }

        /// <summary>
        /// Coins the order may draw on: the account plus the coins carried, which the preview shows
        /// as moving from pocket to account.
        /// </summary>
        private static long Available(AccountData acc)
        {
            return acc.balance + Engine.InventoryCoins();
        }

        /// <summary>Amount (+fee) edited -> fill the quantity, capped by what you can pay.</summary>
        private static void OrderFromAmount()
        {
            // MaxStake turns the typed total (stake plus fee) into the stake that fits. The
            // quantity then follows from the leveraged notional and the slipped price.
            long stake = Engine.MaxStake(ParseLong(_amount.text), _lev, Engine.Skill);
            // For example, a stake of 1000 at 2x gives a notional of 2000, and at a fill of 50
            // that is a quantity of 40.
            double notional = stake * _lev;
            double fill = FillPrice(notional);
            _syncing = true;
            // The 1e-9 floor avoids dividing by zero when the price is 0. No stake leaves the
            // quantity empty.
            _qty.text = stake > 0 ? Num(notional / Math.Max(1e-9, fill), "0.##") : "";
            _syncing = false;
            UpdateOrder();
        }

        /// <summary>Quantity edited -> fill the amount needed for it (rounded up, never fractional cents).</summary>
        private static void OrderFromQty()
        {
            // The reverse direction: a quantity gives the stake that buys it at the slipped price,
            // rounded up to whole coins, plus the fee.
            double q = ParseDouble(_qty.text);
            double notional = q * OrderPrice();
            // For example, 40 shares at a fill of 50.5 and 2x leverage need ceil(40 × 50.5 / 2) =
            // 1010 coins of stake. Slippage is sized on the notional at the raw price.
            long stake = q > 0 ? (long)Math.Ceiling(q * FillPrice(notional) / _lev) : 0;
            // The fee is added on top, so the amount field shows the total charged.
            long total = stake > 0 ? stake + Engine.FeeFor(stake, _lev, Engine.Skill) : 0;
            _syncing = true;
            // A zero total leaves the field empty so its placeholder shows.
            _amount.text = total > 0 ? total.ToString() : "";
            _syncing = false;
            UpdateOrder();
        }

        /// <summary>10%/25%/50%/Max of what you can spend.</summary>
        private static void OrderFraction(double k)
        {
            // Without an account no fraction can be computed and nothing changes.
            var acc = AccountStore.Get(); if (acc == null) return;
            // Rounded down, so 25% of 1234 available coins gives 308. The amount field's own
            // listener also runs on this assignment.
            _amount.text = ((long)Math.Floor(Available(acc) * k)).ToString();
            OrderFromAmount();
        }

        /// <summary>
        /// Rewrites the skill line, then the order preview. A light refresh calls it so both follow
        /// the skill and the price between full refreshes.
        /// </summary>
        private static void UpdatePreview()
        {
            if (AccountStore.Get() == null || _skillLine == null) return;
            float sk = Engine.Skill;
            // Lists the features still locked at the current skill level and the rumour lead time.
            _skillLine.text = T("Торговля ", "Trading ") + Mathf.FloorToInt(sk).ToString() + "\n"
                + (sk < Engine.ShortUnlock ? T($"- Шорт с ур. {Engine.ShortUnlock}\n", $"- Shorts at level {Engine.ShortUnlock}\n") : "")
                + (sk < Engine.StopsUnlock ? T($"- Стопы с ур. {Engine.StopsUnlock}\n", $"- Stops at level {Engine.StopsUnlock}\n") : "")
                + T("- Слухи за ", "- Rumours ") + Market.RumourLead(sk) + T(" ч до события", " h before events") + "\n"
                + T("- Прибыльные сделки учат быстрее", "- Profitable trades teach faster");
            UpdateOrder();
        }

        private static void UpdateOrder()
        {
            var acc = AccountStore.Get(); var m = Market.Get();
            // Returns unless the dialog is open and its widgets exist. It also waits for the
            // market to be warm, so no price is read during warm-up.
            if (acc == null || m == null || _order == null || !_order.activeSelf || _preview == null) return;
            if (!m.IsWarm) return;
            float sk = Engine.Skill;
            int maxLev = Engine.MaxLeverage(sk);
            // If the skill no longer allows the chosen leverage, it is lowered to the highest
            // allowed value before anything is computed.
            if (_lev > maxLev) _lev = maxLev;
            for (int i = 0; i < Levs.Length; i++)
            {
                bool allowed = Levs[i] <= maxLev;
                // Every leverage button keeps its label, while the colour shows over-limit (grey),
                // chosen (gold) or available (beige).
                _levLabels[i].text = Levs[i] + "x";
                // Over-limit buttons turn grey but still accept clicks; a click on one picks the
                // highest leverage the skill allows.
                _levLabels[i].color = !allowed ? Grey : (Levs[i] == _lev ? Gold : Beige);
            }

            double rawPrice = m.Price(_sel, m.NowTick);
            var st = Stocks.All[_sel];
            // Recomputed from the amount field each time, so the amount is what the preview and
            // the order actually use.
            long stake = Engine.MaxStake(ParseLong(_amount.text), _lev, sk);
            long fee = Engine.FeeFor(stake, _lev, sk);
            double notional = stake * _lev;
            double slip = Engine.Slippage(st, notional);
            // Same slipped price as FillPrice, computed here from the price already read.
            double fill = rawPrice * (1 + _orderDir * slip);
            _ordPrice.text = T("Рыночная заявка. Цена сейчас: ", "Market order. Price now: ") + "<color=#ffc850>" + Price(rawPrice) + "</color>"
                           + T("  ·  на счёте ", "  ·  account ") + Coins(acc.balance) + T(", в кармане ", ", pocket ") + Coins(Engine.InventoryCoins());

            // While closed, a warning heads the preview: the order will fill at the next open, and
            // the figures are estimates.
            string after = m.IsOpenNow ? ""
                : "<color=#ff9a50>" + T("Ночь: биржа закрыта. Заявка исполнится в 06:00 по цене открытия, монеты резервируются сразу. Цифры ниже ориентировочные.\n",
                    "Night: the exchange is closed. The order fills at 06:00 at the opening price; coins are reserved now. Figures below are estimates.\n") + "</color>";
            // Below the minimum stake, only the hint is shown and no figures.
            if (stake < Engine.MinTrade)
            { _preview.text = after + T($"Введи количество акций или сумму (минимум {Engine.MinTrade} монет ставки). Комиссия считается сама и входит в сумму.",
                $"Enter a quantity or an amount (minimum stake {Engine.MinTrade} coins). The fee is calculated for you and included in the total."); return; }
            // Liquidation prices at 90% of margin lost. At a fill of 100 and 5x leverage, a long
            // liquidates at 82 and a short at 118.
            double liqLong = fill * (1 - 0.9 / _lev), liqShort = fill * (1 + 0.9 / _lev);
            string liq = _lev > 1 ? (T("Ликвидация: ", "Liquidation: ") + (_orderDir > 0 ? Price(liqLong) + T(" и ниже", " and below") : Price(liqShort) + T(" и выше", " and above")))
                                  : T("Без плеча: ликвидация только при движении на 90%", "No leverage: liquidation only on a 90% move");
            // Mirror the account shortfall as the order will bill it.
            long toBalance = Math.Min(acc.balance, stake + fee);
            // The part of stake plus fee the balance cannot cover comes from the pocket. With a
            // balance of 300, a stake of 400 and a fee of 8, 108 coins move.
            long shortfall = stake + fee - toBalance;
            string from = shortfall > 0 ? T("\nИз кармана на счёт перенесётся " + Coins(shortfall) + ".", "\n" + Coins(shortfall) + " will move from your pocket to the account.") : "";
            // The share count is notional divided by fill. Slippage is mentioned only when above
            // 0.05%.
            _preview.text = after + T("Акций: ", "Shares: ") + "<color=#ffc850>" + Num(notional / fill, "0.##") + "</color>" + T(" по ~", " at ~") + Price(fill)
                + (slip > 0.0005 ? T("  (проскальзывание ", "  (slippage ") + Num(slip * 100, "0.0") + "%)" : "")
                + "\n" + T("Объём позиции: ", "Position size: ") + Coins((long)notional) + T("  ·  ставка ", "  ·  stake ") + Coins(stake)
                + "\n" + T("Комиссия: ", "Fee: ") + Coins(fee) + " (" + Num(Engine.FeeRate(sk) * 100, "0.00") + "%)"
                + "\n" + T("Итого спишется: ", "Total charged: ") + "<color=#ffc850>" + Coins(stake + fee) + "</color>" + from
                + "\n" + liq + (_lev > 1 ? "\n" + T("Своп за плечо: 0.4%/день от заёмных", "Leverage funding: 0.4%/day on borrowed") : "");
        }

        private static void DoOrder()
        {
            // Uses the same stake computation as the preview, so the order matches what was shown.
            long stake = Engine.MaxStake(ParseLong(_amount.text), _lev, Engine.Skill);
            // Stop-loss and take-profit are read as whole numbers. Empty fields give 0.
            double sl = ParseLong(_sl.text), tp = ParseLong(_tp.text);
            // Engine.Open returns null on success or an error text. On an error the dialog stays
            // open with the error shown in red.
            string err = Engine.Open(_sel, _orderDir, stake, _lev, sl, tp);
            if (err != null) { Msg(_ordMsg, err, true); return; }
            // With the exchange shut, Open() queues a deferred order instead of
            // filling one. Saying "bought" there would be a lie about the tape.
            var acc = AccountStore.Get();
            // A queued after-hours order closes the dialog and confirms the queue, not a fill.
            if (Engine.LastQueued)
            {
                _order.SetActive(false);
                Msg(_tradeMsg, T("Заявка принята: исполнится в 06:00 по цене открытия. Монеты зарезервированы, отменить можно в Портфеле.",
                    "Order placed: it fills at 06:00 at the opening price. Coins are reserved; cancel it in the Portfolio."), false);
                // Marks the window dirty so the portfolio and header show the reserved coins.
                _dirty = true;
                return;
            }
            // Takes the last entry of acc.positions as the position just opened.
            var p = acc.positions[acc.positions.Count - 1];
            // Shares are margin times leverage over entry, so a margin of 500 at 2x and an entry
            // of 25 is 40 shares. The leverage is named only above 1x.
            string done = (_orderDir > 0 ? T("Куплено: ", "Bought: ") : T("Шорт открыт: ", "Short opened: "))
                        + p.sym + (p.lev > 1 ? " " + p.lev + "x" : "") + ", " + Num(p.margin * p.lev / p.entry, "0.##") + T(" шт. по ", " sh. at ") + Price(p.entry) + ".";
            // Tells the player when coins were moved from pocket to account to cover the order.
            if (Engine.LastAutoDeposit > 0) done += T(" Из кармана на счёт перенесено ", " ") + Coins(Engine.LastAutoDeposit) + T(".", " moved from your pocket to the account.");
            _order.SetActive(false);
            Msg(_tradeMsg, done, false);
            _dirty = true;
        }

        // ---- Portfolio page ---------------------------------------------

        private static void RefreshPortfolio(AccountData acc, Market m, long now)
        {
            // Rebuilds the whole positions list: pending orders at the top, then one row per group
            // of lots, with optional sub-rows.
            Clear(_posList);
            // tradeable sums what every position pays out now, and atEntry sums their margins.
            // Both feed the summary line.
            double tradeable = 0, atEntry = 0;
            int rows = 0;

            // Orders placed while the exchange was closed wait for the 06:00 open.
            float yq = 0f;
            // Iterates over a copy. Each Cancel button captures its own order.
            foreach (var pend in acc.orders.ToList())
            {
                // Pending orders get an amber tint and a fixed height of 44 px.
                var orderRow = Row(_posList, yq, 44f, new Color(0.35f, 0.25f, 0.05f, 0.35f));
                Label(orderRow, pend.sym, 8f, 0f, 130f, 44f, 17, Gold, TextAnchor.MiddleLeft);
                Label(orderRow, (pend.dir > 0 ? T("Лонг ", "Long ") : T("Шорт ", "Short ")) + pend.lev + "x",
                    138f, 0f, 100f, 44f, 15, pend.dir > 0 ? Green : Red, TextAnchor.MiddleLeft);
                Label(orderRow, T("ЗАЯВКА до открытия в 06:00", "ORDER until the 06:00 open"), 238f, 0f, 250f, 44f, 14, Gold, TextAnchor.MiddleLeft);
                Label(orderRow, T("ставка ", "stake ") + Coins(pend.margin) + T(" + комиссия ", " + fee ") + Coins(pend.fee) + T(" зарезервированы", " reserved"),
                    488f, 0f, 430f, 44f, 14, Beige, TextAnchor.MiddleLeft);
                // Cancelling releases the reservation through Engine and then redraws the list.
                Btn(orderRow, T("Отменить", "Cancel"), 1010f, 5f, 124f, 34f, () => { Engine.CancelOrder(pend); _dirty = true; });
                yq += 46f;
                rows++;
            }
            // Position rows start below the pending orders.
            float y = yq;

            // Positions whose symbol is no longer in Stocks are skipped. The rest are grouped by
            // symbol, side and leverage, so lots of the same kind share one row.
            var groups = acc.positions
                .Where(p => Stocks.IndexOf(p.sym) >= 0)
                .GroupBy(p => p.sym + "|" + p.dir + "|" + p.lev);

            foreach (var g in groups.ToList())
            {
                var lots = g.ToList();
                var p0 = lots[0];
                // Every lot in a group shares p0's symbol, so one price serves the whole group.
                int i = Stocks.IndexOf(p0.sym);
                double price = m.Price(i, now);
                double groupMargin = 0, groupNotional = 0, weighted = 0;
                long groupPayout = 0;
                // Sums margin, payout now and notional for the group, and weighted collects the
                // share count.
                foreach (var p in lots)
                {
                    var v = Engine.Value(p, price, now);
                    groupMargin += p.margin;
                    groupPayout += Engine.PayoutNow(p, price, now);
                    groupNotional += v.Notional;
                    // Notional over entry per lot. avgEntry then divides the summed notional by
                    // it, so notionals 1000 and 1200 at entries 10 and 12 give 200 shares and an
                    // average of 11.
                    weighted += v.Notional / p.entry;
                }
                // The group's payout and margin are added to the portfolio totals used by the
                // summary.
                tradeable += groupPayout;
                atEntry += groupMargin;
                // With no shares counted, the average falls back to the current price, so the move
                // reads 0%.
                double avgEntry = weighted > 0 ? groupNotional / weighted : price;
                // Raw price move against the average entry. It is multiplied by the side when
                // shown, so a falling price reads green for a short.
                double gMove = avgEntry > 0 ? price / avgEntry - 1 : 0;
                // Profit is payout minus margin. A margin of 1000 paying out 1150 is +150, or 15%.
                long gPnl = groupPayout - (long)groupMargin;
                double gPct = groupMargin > 0 ? gPnl / groupMargin : 0;
                string label = g.Key;
                // The group's key is also its expand key. A single lot is never expanded.
                bool expand = _expanded.Contains(label) && lots.Count > 1;

                var row = Row(_posList, y, 62f, rows++ % 2 == 0 ? RowA : RowB);
                // A ×N count appears when the group holds several lots.
                Label(row, p0.sym + (lots.Count > 1 ? "  <color=#9a9080>×" + lots.Count + "</color>" : ""), 8f, 0f, 130f, 62f, 17, Gold, TextAnchor.MiddleLeft);
                Label(row, (p0.dir > 0 ? T("Лонг ", "Long ") : T("Шорт ", "Short ")) + p0.lev + "x",
                    138f, 0f, 100f, 62f, 15, p0.dir > 0 ? Green : Red, TextAnchor.MiddleLeft);
                Label(row, Num(weighted, "0.##") + T(" шт.", " sh."), 238f, 0f, 100f, 62f, 15, Beige, TextAnchor.MiddleLeft);
                Label(row, Coins((long)groupMargin) + "\n<size=12><color=#9a9080>" + T("в позиции ", "position ") + Coins((long)groupNotional) + "</color></size>",
                    338f, 0f, 150f, 62f, 14, Beige, TextAnchor.MiddleLeft);
                Label(row, Price(avgEntry) + " » " + Price(price) + "\n<size=12>" + Colored(gMove * p0.dir) + "<color=#9a9080> " + T("цена к входу", "price vs entry") + "</color></size>",
                    488f, 0f, 210f, 62f, 14, Beige, TextAnchor.MiddleLeft);
                // What you get if you sell now.
                Label(row, "<size=12><color=#9a9080>" + T("Если продать сейчас:", "If sold now:") + "</color></size>"
                    + "\n<size=17><color=#ffc850>" + Coins(groupPayout) + "</color></size>"
                    + "\n<size=13>" + (gPnl >= 0 ? "<color=#73e06b>+" : "<color=#ff6050>") + Coins(gPnl) + " (" + Pct(gPct, true) + ")</color></size>",
                    698f, 0f, 220f, 62f, 14, Beige, TextAnchor.MiddleLeft);
                // The Lots button appears only for groups with several lots. Remove returns false
                // when the key is absent, and then the key is added.
                if (lots.Count > 1)
                    Btn(row, expand ? T("Скрыть", "Hide") : T("Лоты", "Lots"), 925f, 14f, 80f, 34f,
                        () => { if (!_expanded.Remove(label)) _expanded.Add(label); _dirty = true; });
                // Closes the group's lots in turn and stops at the first error, which is shown as
                // a toast. Lots closed before the error stay closed.
                Btn(row, lots.Count > 1 ? T("Закрыть все", "Close all") : T("Закрыть", "Close"), 1010f, 14f, 124f, 34f, () =>
                {
                    string e = null;
                    foreach (var pos in lots) { e = Engine.CloseManual(pos); if (!string.IsNullOrEmpty(e)) break; }
                    if (!string.IsNullOrEmpty(e)) Engine.Toast(e, true);
                    _dirty = true;
                });
                // Group rows are 62 px high and placed 64 px apart.
                y += 64f;

                // One sub-row per lot, with its own risk levels.
                if (expand)
                {
                    // Each lot gets a slim row with its open time, size, entry, payout and its own
                    // stop levels.
                    foreach (var pos in lots)
                    {
                        var sv = Engine.Value(pos, price, now);
                        var lotRow = Row(_posList, y, 36f, new Color(0f, 0f, 0f, 0.28f));
                        long curLot = Engine.PayoutNow(pos, price, now);
                        // Lot profit in coins. The percentage below divides it by the margin, or
                        // shows 0 when the margin is 0.
                        long pnlLot = curLot - pos.margin;
                        Label(lotRow, "    " + Clock(pos.openTick), 8f, 0f, 230f, 36f, 13, Grey, TextAnchor.MiddleLeft);
                        Label(lotRow, Num(sv.Notional / pos.entry, "0.##") + T(" шт.", " sh."), 238f, 0f, 100f, 36f, 13, Beige, TextAnchor.MiddleLeft);
                        Label(lotRow, Coins(pos.margin), 338f, 0f, 150f, 36f, 13, Beige, TextAnchor.MiddleLeft);
                        Label(lotRow, Price(pos.entry) + " » " + Price(price), 488f, 0f, 210f, 36f, 13, Beige, TextAnchor.MiddleLeft);
                        Label(lotRow, T("получишь ", "you get ") + "<color=#ffc850>" + Coins(curLot) + "</color>  " + (pnlLot >= 0 ? "+" : "") + Coins(pnlLot) + " (" + Pct(pos.margin > 0 ? (double)pnlLot / pos.margin : 0, true) + ")",
                            698f, 0f, 225f, 36f, 13, pnlLot >= 0 ? Green : Red, TextAnchor.MiddleLeft);
                        // SL and TP are shown only when set above 0.
                        Label(lotRow, (pos.sl > 0 ? "SL " + pos.sl + "% " : "") + (pos.tp > 0 ? "TP " + pos.tp + "%" : ""),
                            925f, 0f, 85f, 36f, 12, Grey, TextAnchor.MiddleLeft);
                        // Closes just this lot. Any error is shown as a toast.
                        Btn(lotRow, T("Закрыть", "Close"), 1010f, 3f, 124f, 30f, () =>
                        {
                            string e = Engine.CloseManual(pos);
                            if (!string.IsNullOrEmpty(e)) Engine.Toast(e, true);
                            _dirty = true;
                        });
                        y += 38f;
                    }
                }

            }

            // rows counts pending orders and groups, so the placeholder shows only when both are
            // absent.
            if (rows == 0) Label(_posList, T("Открытых позиций нет. Хальдор скучает.", "No open positions. Haldor is bored."), 8f, 8f, 800f, 30f, 16, Grey, TextAnchor.MiddleLeft);
            // The height covers every row, with a 40 px minimum.
            _posList.sizeDelta = new Vector2(_posList.sizeDelta.x, Math.Max(y, 40f));

            // Net worth is the balance plus the rounded payout. "If sold" subtracts the summed
            // margins from that payout.
            long net = (long)Math.Round(tradeable);
            _portSummary.text =
                T("На счёте: ", "Balance: ") + Coins(acc.balance) + "   ·   "
                + T("В позициях: ", "In positions: ") + Coins((long)atEntry)
                + T(" (получишь при продаже ", " (you would get ") + Coins(net) + ")"
                + "   ·   " + T("Итого капитал: ", "Net worth: ") + Coins(acc.balance + net) + "\n"
                + T("Если продать всё сейчас: ", "If you sold everything now: ") + Colored((long)Math.Round(tradeable - atEntry))
                + "   ·   " + T("За всё время: ", "All-time: ") + Colored(acc.totalPnl);
        }

        // ---- Bank page ---------------------------------------------------

        private static void RefreshBank()
        {
            // The loan amount listener can call this at any time, so it returns until every widget
            // it writes exists and an account and market are present.
            var acc = AccountStore.Get(); var m = Market.Get();
            if (acc == null || m == null || _bankInfo == null || _repayGroup == null || _contract == null || _noticeList == null || _termLabels[_termLabels.Length - 1] == null) return;
            long now = m.NowTick;

            _bankInfo.text = T("На счёте: ", "In the account: ") + "<color=#ffc850>" + Coins(acc.balance) + "</color>\n"
                + T("В кармане: ", "In your pocket: ") + Coins(Engine.InventoryCoins()) + "\n"
                + T("Деньги на счёте не теряются при смерти и ничего не весят.", "Coins in the account survive death and weigh nothing.");

            // How much Haldor will lend. The loan text treats 0 or less as a permanent refusal.
            long limit = Engine.LoanLimit(acc);
            string hist = T("Кредитная история: ", "Credit history: ") + acc.loansRepaid + T(" вовремя, ", " on time, ")
                + acc.loansDefaulted + T(" просрочено", " defaulted");

            // With an active loan the take buttons hide and the repay group shows. Otherwise it is
            // the other way round.
            if (acc.loan.active)
            {
                _takeGroup.SetActive(false); _repayGroup.SetActive(true);
                bool over = Engine.IsOverdue(acc, now);
                // Ticks left until the due tick, shown as a time span when not overdue.
                long left = acc.loan.dueTick - now;
                _loanInfo.text = T("Взято: ", "Borrowed: ") + Coins(acc.loan.principal) + "\n"
                    + T("Вернуть: ", "Repay: ") + "<color=" + (over ? "#ff6050" : "#ffc850") + ">" + Coins(acc.loan.owed) + "</color>\n"
                    + (over ? "<color=#ff6050>" + T($"ПРОСРОЧКА {Engine.DaysOverdue(acc, now)} дн.! +12% в день, изъятия и коллекторы.", $"OVERDUE {Engine.DaysOverdue(acc, now)} d! +12%/day, seizures and collectors.") + "</color>"
                              : T("Срок: ", "Due: ") + Clock(acc.loan.dueTick) + T(" (через ", " (in ") + Span(left) + ")")
                    + "\n" + hist;
            }
            else
            {
                _takeGroup.SetActive(true); _repayGroup.SetActive(false);
                // The typed amount feeds the repayment quotes on the term buttons, which update as
                // the player types.
                long asked = ParseLong(_loanAmount.text);
                _loanInfo.text = (limit > 0
                    ? T("Хальдор готов дать до ", "Haldor will lend up to ") + "<color=#ffc850>" + Coins(limit) + "</color>" + T(" монет.", " coins.")
                    : "<color=#ff6050>" + T("Хальдор больше не даёт тебе в долг. Никогда.", "Haldor will never lend to you again.") + "</color>") + "\n"
                    + hist + "\n" + T("Лимит растёт с навыком Торговли и честными возвратами.", "The limit grows with Trading skill and honest repayments.");
                for (int i = 0; i < Engine.Terms.Length; i++)
                {
                    var term = Engine.Terms[i];
                    // Each button quotes the repayment rounded up: 500 at a 10% rate reads 550.
                    _termLabels[i].text = T($"Взять на {term.Days} дн. под {term.Rate * 100:0}% — вернуть {Coins((long)Math.Ceiling(asked * (1 + term.Rate)))}",
                                            $"Borrow for {term.Days} d at {term.Rate * 100:0}% — repay {Coins((long)Math.Ceiling(asked * (1 + term.Rate)))}");
                }
            }

            _contract.text = T("Договор мелким шрифтом: при просрочке долг растёт на 12% в день; банк забирает счёт, закрывает позиции, вытряхивает карманы и лучшие вещи из инвентаря; по ночам приходят коллекторы; проклятие «Должник» снижает восстановление сил.",
                               "Fine print: when overdue the debt grows 12% a day; the bank takes your balance, closes positions, empties your pockets and your best items; collectors visit at night; the Debtor curse slows your regeneration.");

            Clear(_noticeList);
            float ny = 0f; int rows = 0;
            // Newest letters first, at most 25. The counter also feeds the empty-list check.
            for (int i = acc.notices.Count - 1; i >= 0 && rows < 25; i--, rows++)
            {
                var n = acc.notices[i];
                // Each letter is one 56 px row with its time in grey.
                Label(Row(_noticeList, ny, 56f, rows % 2 == 0 ? RowA : RowB), "<color=#bdb39d>" + Clock(n.tick) + "</color>  " + n.text,
                    8f, 0f, 520f, 56f, 13, Beige, TextAnchor.MiddleLeft);
                ny += 58f;
            }
            if (rows == 0) Label(_noticeList, T("Пока писем нет.", "No letters yet."), 8f, 6f, 500f, 26f, 14, Grey, TextAnchor.MiddleLeft);
            // The height covers the drawn letters, with a 40 px minimum.
            _noticeList.sizeDelta = new Vector2(_noticeList.sizeDelta.x, Math.Max(40f, ny));
        }

        // ---- Pawnshop ----------------------------------------------------

        private static void RefreshPawn(AccountData acc, long now)
        {
            // Without a local player there is no inventory to list, so neither list is rebuilt.
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Don't rebuild the inventory rows while a qty box is being edited.
            if (!_invList.GetComponentsInChildren<InputField>().Any(f => f.isFocused))
                RefreshInventoryRows(p);
            // The pawned list is always rebuilt. The inventory rows are rebuilt only when no
            // quantity box in them has focus, so the player's typing is not destroyed mid-edit.
            RefreshPawnRows(acc, now);
        }

        /// <summary>
        /// Lists the player's unequipped items except coins, one row per stack group, with a
        /// quantity box and Sell and Pawn buttons.
        /// </summary>
        private static void RefreshInventoryRows(Player p)
        {
            Clear(_invList);
            float y = 0f; int rows = 0;
            // Items are grouped by Engine.GroupKey with stack sizes summed, then sorted by
            // localized name and by quality.
            var items = p.GetInventory().GetAllItems()
                .Where(it => it != null && !it.m_equipped && it.m_shared != null && it.m_shared.m_name != "$item_coins")
                .GroupBy(Engine.GroupKey)
                .Select(g => new { Key = g.Key, Proto = g.First(), Count = g.Sum(x => x.m_stack) })
                .OrderBy(g => Localization.instance.Localize(g.Proto.m_shared.m_name))
                .ThenBy(g => g.Proto.m_quality)
                .ToList();

            foreach (var e in items)
            {
                var proto = e.Proto; string key = e.Key; int count = e.Count;
                var row = Row(_invList, y, 46f, rows++ % 2 == 0 ? RowA : RowB);
                Icon(row, proto.GetIcon(), 6f, 5f, 36f, 36f);
                // Quality above 1 is shown as a star followed by the number.
                string name = Localization.instance.Localize(proto.m_shared.m_name) + (proto.m_quality > 1 ? " *" + proto.m_quality : "");
                Label(row, name + (count > 1 ? "  <color=#ffc850>x" + count + "</color>" : ""),
                    50f, 0f, 200f, 46f, 14, Beige, TextAnchor.MiddleLeft);
                // Receives the sell and pawn quote for the chosen quantity, written by recalc.
                var recv = Label(row, "", 252f, 0f, 126f, 46f, 12, Grey, TextAnchor.MiddleLeft);

                var qf = Field(row, 380f, 7f, 62f, 32f, "1", InputField.ContentType.IntegerNumber);
                // Restores the last quantity typed for this group, capped at what is now held, or
                // starts at 1. The box takes at most five characters.
                qf.characterLimit = 5; qf.text = _pawnQty.TryGetValue(key, out int q) ? Math.Min(q, count).ToString() : "1";
                // Each edit remembers the quantity (at least 1) for this group and refreshes the
                // quote.
                qf.onValueChanged.AddListener(v => { _pawnQty[key] = (int)Math.Max(1, ParseLong(v)); recalc(); });
                // Fills the quote once for the starting quantity. A local function may be called
                // before its declaration.
                recalc();
                void recalc()
                {
                    // The quantity is clamped to between 1 and the count held: with 7 held, 20
                    // becomes 7 and an empty box becomes 1.
                    int qn = (int)Math.Max(1, Math.Min(count, ParseLong(qf.text)));
                    // Sell values under 10 show two decimals, since fractions of a coin can be
                    // earned.
                    double sell = Engine.SellValue(proto, qn);
                    recv.text = T("продажа: ", "sell: ") + "<color=#ffc850>" + Num(sell, sell < 10 ? "0.##" : "0") + "</color>\n"
                              + T("залог: ", "pawn: ") + Coins(Engine.PawnLoanFor(proto, qn));
                }
                // The same clamp is applied when a button is clicked, so a stale box cannot sell
                // more than is held.
                Func<int> qty = () => (int)Math.Max(1, Math.Min(count, ParseLong(qf.text)));

                // Setting the text to the full count fires the box's listener, which stores the
                // quantity and updates the quote.
                Btn(row, T("Все", "All"), 446f, 7f, 48f, 32f, () => qf.text = count.ToString());
                Btn(row, T("Продать", "Sell"), 498f, 7f, 90f, 32f, () =>
                {
                    int n = qty();
                    string err = Engine.SellGroup(key, n);
                    // On success the remembered quantity is dropped. A payout of 0 adds a note
                    // that coin fractions accumulate until they reach a whole coin.
                    if (err == null) { _pawnQty.Remove(key); Msg(_pawnMsg, T($"Продано {n} шт. Получено: {Coins(Engine.LastPay)} монет.", $"Sold {n}. Received: {Coins(Engine.LastPay)} coins.") + (Engine.LastPay == 0 ? T(" Доли монеты копятся и выплатятся, когда наберётся целая.", " Fractions of a coin pile up and are paid once they reach a whole coin.") : ""), false); }
                    else Msg(_pawnMsg, err, true);
                });
                Btn(row, T("Залог", "Pawn"), 592f, 7f, 84f, 32f, () =>
                {
                    int n = qty();
                    // A null result clears the remembered quantity, and Msg shows "Done." in green
                    // for it.
                    string err = Engine.PawnGroup(key, n);
                    if (err == null) _pawnQty.Remove(key);
                    Msg(_pawnMsg, err, true);
                });

                y += 48f;
            }
            if (rows == 0) Label(_invList, T("Инвентарь пуст.", "Inventory is empty."), 8f, 8f, 500f, 26f, 14, Grey, TextAnchor.MiddleLeft);
            _invList.sizeDelta = new Vector2(_invList.sizeDelta.x, Math.Max(40f, y));
        }

        /// <summary>
        /// One row per pawned item, with icon, redeem price, time left and a Redeem button.
        /// </summary>
        private static void RefreshPawnRows(AccountData acc, long now)
        {
            Clear(_pawnList);
            float y = 0f; int rows = 0;
            foreach (var pawn in acc.pawns.ToList())
            {
                var row = Row(_pawnList, y, 62f, rows++ % 2 == 0 ? RowA : RowB);
                // The icon comes from the item prefab. Without ObjectDB or a matching prefab the
                // row has no icon.
                GameObject proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pawn.prefab) : null;
                var item = proto != null ? proto.GetComponent<ItemDrop>() : null;
                if (item != null) Icon(row, item.m_itemData.GetIcon(), 6f, 12f, 36f, 36f);
                // Time left never goes below 0 and turns red in the last day.
                long left = Math.Max(0, pawn.dueTick - now);
                Label(row, pawn.displayName + (pawn.stack > 1 ? " x" + pawn.stack : ""), 50f, 2f, 250f, 24f, 14, Beige, TextAnchor.MiddleLeft);
                Label(row, T("выкуп ", "redeem ") + Coins(pawn.buyback) + " · " + T("осталось ", "left ") + Span(left), 50f, 28f, 250f, 30f, 12,
                    left < Market.Day ? Red : Grey, TextAnchor.MiddleLeft);
                // Redeem's result goes through Msg, so success reads "Done." in green.
                Btn(row, T("Выкупить", "Redeem"), 300f, 14f, 110f, 34f, () => Msg(_pawnMsg, Engine.Redeem(pawn), true));
                y += 64f;
            }
            if (rows == 0) Label(_pawnList, T("Ничего не заложено.", "Nothing pawned."), 8f, 8f, 380f, 26f, 14, Grey, TextAnchor.MiddleLeft);
            _pawnList.sizeDelta = new Vector2(_pawnList.sizeDelta.x, Math.Max(40f, y));
        }

        // ---- News & stats ------------------------------------------------

        private static void RefreshNews(Market m, long now)
        {
            // Three sections stacked in one scroll, with y running down through all of them.
            Clear(_newsList);
            float y = 0f;

            Label(_newsList, T("Шёпот в таверне", "Tavern whispers") + "  <size=13><color=#bdb39d>"
                + T($"(слышишь за {Market.RumourLead(Engine.Skill)} ч; слухи бывают ложными — чем выше Торговля, тем меньше обмана)",
                    $"(you hear them {Market.RumourLead(Engine.Skill)} h ahead; some are lies, higher Trading means fewer)") + "</color></size>",
                8f, y, 1100f, 30f, 19, Gold, TextAnchor.MiddleLeft); y += 34f;
            float skill = Engine.Skill;
            // Only market-wide rumours and rumours about listed stocks are shown.
            var rumours = m.Rumours(now, skill).Where(r => r.Event.Stock < 0 || Stocks.IsListed(Stocks.All[r.Event.Stock])).ToList();
            int rows = 0;
            foreach (var r in rumours)
            {
                Label(Row(_newsList, y, 34f, rows++ % 2 == 0 ? RowA : RowB), "<color=#c8a0ff>" + RumourText(r) + "</color>",
                    10f, 0f, 1100f, 34f, 15, Beige, TextAnchor.MiddleLeft);
                y += 36f;
            }
            // The quiet-tavern line keeps the section from being empty.
            if (rumours.Count == 0) { Label(_newsList, T("В таверне тихо. Все пьют молча.", "The tavern is quiet. Everyone drinks in silence."), 10f, y, 900f, 30f, 15, Grey, TextAnchor.MiddleLeft); y += 34f; }

            y += 12f;
            Label(_newsList, T("Календарь дивидендов", "Dividend calendar") + "  <size=13><color=#bdb39d>"
                + T("(держи лонг до отсечки — получишь выплату; утром цена откроется ниже на размер дивиденда)",
                    "(hold a long before the ex-date to get paid; the price opens lower by the dividend)") + "</color></size>",
                8f, y, 1100f, 30f, 19, Gold, TextAnchor.MiddleLeft); y += 34f;
            // Pairs of next ex-date tick and stock index for listed dividend payers. Stocks
            // without an upcoming ex-date (0 or less) are left out.
            var payers = new List<KeyValuePair<long, int>>();
            for (int i = 0; i < Stocks.All.Count; i++)
                if (Stocks.All[i].DivEvery > 0 && Stocks.IsListed(Stocks.All[i])) { long ex = m.NextExTick(i, now); if (ex > 0) payers.Add(new KeyValuePair<long, int>(ex, i)); }
            // Soonest ex-date first.
            payers.Sort((a, b) => a.Key.CompareTo(b.Key));
            rows = 0;
            foreach (var pay in payers)
            {
                var st = Stocks.All[pay.Value];
                Label(Row(_newsList, y, 30f, rows++ % 2 == 0 ? RowA : RowB),
                    "<color=#bdb39d>" + Clock(pay.Key) + "</color>   <color=#ffc850>" + st.Sym + "</color>  " + st.Name +
                    "   " + T("выплата ", "pays ") + Pct(st.DivYield, false) + T("  (через ", "  (in ") + Span(pay.Key - now) + ")",
                    10f, 0f, 1100f, 30f, 14, Beige, TextAnchor.MiddleLeft);
                y += 32f;
            }
            if (payers.Count == 0) { Label(_newsList, T("Дивидендных компаний на бирже пока нет.", "No dividend payers are listed yet."), 10f, y, 900f, 30f, 15, Grey, TextAnchor.MiddleLeft); y += 34f; }

            y += 12f;
            Label(_newsList, T("Новости Мидгарда (3 дня)", "Midgard news (3 days)"), 8f, y, 900f, 30f, 19, Gold, TextAnchor.MiddleLeft); y += 34f;
            rows = 0;
            // Headlines from the last 288 ticks, which is the three days in the heading, limited
            // to market-wide or listed stocks. The move size is shown as a whole percentage.
            foreach (var e in m.RecentNews(now, 288).Where(ev => ev.Stock < 0 || Stocks.IsListed(Stocks.All[ev.Stock])))
            {
                var row = Row(_newsList, y, 34f, rows++ % 2 == 0 ? RowA : RowB);
                string who = e.Stock < 0 ? T("ВЕСЬ РЫНОК", "WHOLE MARKET") : Stocks.All[e.Stock].Sym;
                Label(row, "<color=#bdb39d>" + Clock(e.Tick) + "</color>   " + (e.Positive ? "<color=#73e06b>[+]</color> " : "<color=#ff6050>[-]</color> ") +
                    "<color=#ffc850>" + who + "</color>  " + e.Headline + "  <color=#bdb39d>(" + (e.Positive ? "+" : "-") + Num(e.Size * 100, "0") + "%)</color>",
                    10f, 0f, 1100f, 34f, 15, Beige, TextAnchor.MiddleLeft);
                y += 36f;
            }
            // Bankruptcies of listed stocks within the same 288-tick window, appended after the
            // news.
            foreach (var bk in m.Bankruptcies.Where(b => b.Tick <= now && b.Tick > now - 288 && Stocks.IsListed(Stocks.All[b.Stock])))
            {
                Label(Row(_newsList, y, 34f, RowA),
                    "<color=#bdb39d>" + Clock(bk.Tick) + "</color>   <color=#ff6050>" + T("БАНКРОТСТВО: ", "BANKRUPTCY: ") + Stocks.All[bk.Stock].Name + T(" — перезапуск торгов", " — relisted") + "</color>",
                    10f, 0f, 1100f, 34f, 15, Beige, TextAnchor.MiddleLeft);
                y += 36f;
            }
            // The height is the running y plus a small margin, since every section adds its own
            // height.
            _newsList.sizeDelta = new Vector2(_newsList.sizeDelta.x, y + 10f);
        }

        private static void RefreshHistory(AccountData acc)
        {
            // Win rate is wins over trades, or 0 with no trades. 7 wins in 20 trades show 35%.
            float sk = Engine.Skill; double wr = acc.trades > 0 ? (double)acc.wins / acc.trades : 0;
            // Trading results, then what the current skill gives: fee rate, maximum leverage,
            // rumour lead and pawnshop payout.
            _stats.text = "<color=#ffc850><size=20>" + T("Статистика", "Statistics") + "</size></color>\n"
                + T("Сделок: ", "Trades: ") + acc.trades + "\n"
                + T("Прибыльных: ", "Winners: ") + acc.wins + " (" + Num(wr * 100, "0") + "%)\n"
                + T("Итог за всё время: ", "All-time result: ") + Colored(acc.totalPnl) + "\n"
                + T("Лучшая: ", "Best: ") + Colored(acc.bestTrade) + "   " + T("Худшая: ", "Worst: ") + Colored(acc.worstTrade) + "\n"
                + T("Комиссий отдано Хальдору: ", "Fees paid to Haldor: ") + Coins(acc.feesPaid) + "\n"
                + "\n<color=#ffc850><size=20>" + T("Навык Торговля: ", "Trading skill: ") + Mathf.FloorToInt(sk) + "</size></color>\n"
                + T("Комиссия: ", "Fee: ") + Num(Engine.FeeRate(sk) * 100, "0.00") + "%\n"
                + T("Макс. плечо: ", "Max leverage: ") + Engine.MaxLeverage(sk) + "x\n"
                + T("Слухи: за ", "Rumours: ") + Market.RumourLead(sk) + T(" ч", " h ahead") + "\n"
                + T("Ломбард платит: ", "Pawnshop pays: ") + Num(Appraiser.SellRate(sk) * 100, "0") + "%\n"
                + "\n<color=#bdb39d>" + T("Открытия: 5 — шорт; 10 — плечо 2x; 15 — стопы; 25 — 3x; 45 — 5x; 70 — 10x", "Unlocks: 5 shorts; 10 2x; 15 stops; 25 3x; 45 5x; 70 10x") + "</color>";

            Clear(_histList);
            float yy = 0f; int rows = 0;
            // Every trade in history, newest first, with no cap on the count.
            for (int i = acc.history.Count - 1; i >= 0; i--)
            {
                var tr = acc.history[i];
                // Close reason codes turn into words. Any code not listed reads as manual.
                string how = tr.reason == "sl" ? T("стоп-лосс", "stop-loss")
                           : tr.reason == "tp" ? T("тейк-профит", "take-profit")
                           : tr.reason == "liq" ? T("ликвидация", "liquidated")
                           : tr.reason == "bankrupt" ? T("банкротство", "bankruptcy")
                           : tr.reason == "seized" ? T("изъято за долг", "seized for debt")
                           : T("вручную", "manual");
                Label(Row(_histList, yy, 34f, rows++ % 2 == 0 ? RowA : RowB),
                    "<color=#bdb39d>" + Clock(tr.tick) + "</color>  <color=#ffc850>" + tr.sym + "</color> " + (tr.dir > 0 ? T("лонг", "long") : T("шорт", "short")) +
                    " " + tr.lev + "x · " + Coins(tr.margin) + " » " + Colored(tr.pnl) + "  <color=#bdb39d>(" + how + ")</color>",
                    8f, 0f, 700f, 34f, 14, Beige, TextAnchor.MiddleLeft);
                yy += 36f;
            }
            if (rows == 0) Label(_histList, T("Сделок ещё не было.", "No trades yet."), 8f, 6f, 500f, 26f, 14, Grey, TextAnchor.MiddleLeft);
            // The height covers every trade row, with a 40 px minimum.
            _histList.sizeDelta = new Vector2(_histList.sizeDelta.x, Math.Max(40f, yy));
        }

        // ---- News copy ---------------------------------------------------

        // A rumour names the company and the direction, never the cause.
        // A whale rumour names the fund and whether it will buy or sell.
        private static string RumourText(Market.Rumour r)
        {
            // Builds one rumour line for the list or the detail column.
            var e = r.Event;
            string stock = e.Stock >= 0 ? Stocks.All[e.Stock].Name : T("всему рынку", "the market");
            var mk = Market.Get();
            // Hours until the event at four ticks an hour, at least 1: an event 30 ticks away
            // reads ~7 h. Without a market it reads 0.
            long eh = mk != null ? Math.Max(1, (e.Tick - mk.NowTick) / 4) : 0;
            // A whale rumour names the fund and the stock. It indexes Stocks.All by the event's
            // stock, so it expects a stock index of 0 or more.
            if (r.Whale != null)
            {
                var fund = Funds.All[r.Whale.Fund];
                return (r.ShownPositive ? "[+] " : "[-] ") + T($"{fund.Name} присматривается к {Stocks.All[e.Stock].Sym} — собирается {(r.ShownPositive ? "покупать" : "продавать")}  (через ~{eh} ч)",
                    $"{fund.Name} is eyeing {Stocks.All[e.Stock].Sym}, planning to {(r.ShownPositive ? "buy" : "sell")}  (in ~{eh} h)");
            }
            string[] up = IsRu ? new[] { "у {0} скоро праздник", "{0} что-то крупное затевает", "в {0} шепчутся о прибыли" }
                             : new[] { "{0} has something to celebrate soon", "{0} is up to something big", "whispers of profit at {0}" };
            string[] dn = IsRu ? new[] { "у {0} грядут проблемы", "в {0} кто-то сильно ошибся", "{0} ждёт неприятный сюрприз" }
                             : new[] { "trouble is coming for {0}", "someone at {0} made a big mistake", "{0} is in for a nasty surprise" };
            string[] pool = r.ShownPositive ? up : dn;
            // The phrase is picked by the event tick modulo three, so one event always reads the
            // same. Math.Abs keeps the index valid even for a negative remainder.
            string line = string.Format(pool[Math.Abs((int)(e.Tick % pool.Length))], stock);
            // The first letter is capitalised, because the pool phrases start in lower case.
            return (r.ShownPositive ? "[+] " : "[-] ") + char.ToUpper(line[0]) + line.Substring(1) + T($"  (через ~{eh} ч)", $"  (in ~{eh} h)");
        }

        // ---- Chart -------------------------------------------------------

        // 1 month = 30 in-game days = 2880 ticks.
        private const int MonthTicks = 2880;

        /// <summary>
        /// Draws the whole chart for the selected stock into a pixel buffer, in layers: night
        /// shading, grid, separators, volume, candles, entry dashes, markers, then fills. It then
        /// uploads the buffer and records the values the hover cursor reads.
        /// </summary>
        private static void DrawChart(Market m, AccountData acc, long now)
        {
            int w = _chartTex.width, h = _chartTex.height;
            // Texture row 0 is the bottom. Rows 0 to 47 hold the volume bars, and prices map into
            // rows 48 to 239.
            int top = h - 1, bottom = 48;
            var px = new Color32[w * h];
            // The start is clamped at tick 0. n counts ticks inclusively, so now 1000 with a range
            // of 288 gives from 712 and n 289.
            long from = Math.Max(0, now - _range);
            int n = (int)(now - from) + 1;

            var vals = new double[n];
            double min = double.MaxValue, max = double.MinValue;
            // One price per tick, along with the lowest and highest of them.
            for (int j = 0; j < n; j++)
            {
                double p = m.Price(_sel, from + j);
                vals[j] = p;
                if (p < min) min = p;
                if (p > max) max = p;
            }
            // A near-flat series (spread under 1% of the max) is widened to ±0.5%, so it does not
            // fill the chart with noise. Then 8% padding is added on both sides.
            if (max - min < max * 0.01) { max = max * 1.005; min = min * 0.995; }
            double pad = (max - min) * 0.08; max += pad; min -= pad;
            // Stored so the hover tooltip can read the exact price under the cursor.
            _chartVals = vals;
            // The hover cursor maps its position back to a tick with these.
            _chartFrom = from;
            _chartMinV = min;
            _chartMaxV = max;

            // Col maps a tick offset to a pixel column: with n 289 and 480 columns, offset 144
            // lands on column 239. Y maps a price to a row clamped to 48..239.
            int Col(int lc) { return n > 1 ? (int)((double)lc * (w - 1) / (n - 1)) : w - 1; }
            int Y(double pr) { return Mathf.Clamp(bottom + (int)((pr - min) / (max - min) * (top - bottom)), bottom, top); }

            // Night shading up to the 3-month range, plus horizontal grid lines.
            var night = new Color32(30, 40, 90, 55);
            // Faint white used by the grid lines and the dashed separators.
            var gridLine = new Color32(255, 255, 255, 22);
            for (int c = 0; c < w; c++)
            {
                // Shade a column as night when its tick falls outside trading hours, for spans up
                // to three months only.
                long t = from + (long)Math.Round((double)c * (n - 1) / Math.Max(1, w - 1));
                if (_range <= 8640 && !Market.IsOpen(t))
                    for (int b = 0; b < h; b++) px[b * w + c] = night;
            }
            for (int row = 1; row < 4; row++)
            {
                // Three grid lines at the quarters of the price area, at rows 95, 143 and 191 with
                // 191 rows between bottom and top.
                int gridY = bottom + (top - bottom) * row / 4;
                for (int c = 0; c < w; c++) px[gridY * w + c] = gridLine;
            }
            // Day separators, or month separators on the long ranges.
            long separatorTicks = _range <= MonthTicks ? Market.Day : MonthTicks;
            // Dashed vertical lines every third row at each day boundary, or each month boundary
            // on spans longer than a month.
            for (long t2 = from; t2 <= now; t2++)
                if (t2 % separatorTicks == 0 && n >= 2)
                {
                    int c = Col((int)(t2 - from));
                    for (int b = 0; b < h; b += 3) px[b * w + c] = gridLine;
                }

            // Volume under every bar, scaled to the busiest one in view.
            var vol = new double[w];
            double maxVol = 1e-9;
            // Volume is summed per column, so several ticks sharing a column stack together.
            for (int j = 1; j < n; j++)
            {
                int c = Col(j);
                vol[c] += m.Volume(_sel, from + j);
                if (vol[c] > maxVol) maxVol = vol[c];
            }
            var volCol = new Color32(210, 180, 120, 110);
            for (int c = 0; c < w; c++)
            {
                // The busiest column is 42 rows tall and the rest scale against it. maxVol starts
                // at 1e-9, so zero volume divides safely.
                int vh = (int)(vol[c] / maxVol * 42.0);
                for (int b = 1; b <= vh; b++) px[b * w + c] = volCol;
            }

            // The whole chart is green when the last price is at or above the first, and red
            // otherwise.
            bool up = vals[n - 1] >= vals[0];
            var cUp = up ? new Color32(115, 224, 107, 255) : new Color32(255, 96, 80, 255);
            var cFill = up ? new Color32(115, 224, 107, 36) : new Color32(255, 96, 80, 36);

            // Candles: per pixel column collect the range of close prices, then
            // draw a wick from min to max with a body from the previous close.
            var cLo = new int[w]; var cHi = new int[w]; var cClose = new int[w]; var cHas = new bool[w];
            // Each column records the lowest and highest price rows of its ticks, plus the row of
            // its last tick as the close.
            for (int j = 0; j < n; j++)
            {
                int c = Col(j); int y = Y(vals[j]);
                if (!cHas[c]) { cLo[c] = cHi[c] = y; cHas[c] = true; }
                else { if (y < cLo[c]) cLo[c] = y; if (y > cHi[c]) cHi[c] = y; }
                cClose[c] = y;
            }
            // prevX holds the previous drawn column's x, and prevClose holds its close row. Until
            // a column is drawn, gaps are not filled.
            int prevX = -1, prevClose = 0;
            for (int c = 0; c < w; c++)
            {
                // A column with no tick occurs when there are fewer ticks than columns. Its fill
                // is interpolated between the previous and next drawn closes: between close rows
                // 100 at column 10 and 120 at column 14, column 12 fills up to 110.
                if (!cHas[c])
                {
                    int c2 = c + 1; while (c2 < w && !cHas[c2]) c2++;
                    if (prevX >= 0 && c2 < w)
                    {
                        int yGap = prevClose + (cClose[c2] - prevClose) * (c - prevX) / (c2 - prevX);
                        for (int b2 = bottom; b2 < yGap; b2++) px[b2 * w + c] = cFill;
                    }
                    continue;
                }
                // Translucent area fill from the price floor up to the close.
                for (int b = bottom; b < cClose[c]; b++) px[b * w + c] = cFill;     // body fill under the close
                // The wick covers the column's price range and is drawn two pixels wide.
                for (int y = cLo[c]; y <= cHi[c]; y++)
                {
                    px[y * w + c] = cUp;
                    if (c + 1 < w) px[y * w + c + 1] = cUp;                          // 2 px wide so +/- is readable
                }
                // A 2 px line joins this close to the previous drawn close.
                if (prevX >= 0) Line(px, w, h, prevX, prevClose, c, cClose[c], cUp); // body that links candles
                prevX = c; prevClose = cClose[c];
            }

            // Entry markers (horizontal dashes), only for this stock.
            foreach (var p in acc.positions)
            {
                // Symbols are compared, so only positions in the selected stock draw a dash at
                // their entry price.
                if (p.sym != Stocks.All[_sel].Sym) continue;
                int y = Y(p.entry);
                var c = p.dir > 0 ? new Color32(115, 224, 107, 170) : new Color32(255, 96, 80, 170);
                // Dashes are 3 px long every 6 px. Green marks a long and red a short.
                for (int c2 = 0; c2 < w; c2 += 6) for (int d = 0; d < 3 && c2 + d < w; d++) px[y * w + c2 + d] = c;
            }

            // News markers. Only while zoomed in close: a month would turn every
            // mark into a wall down the whole chart.
            foreach (var e in _range <= MonthTicks ? m.RecentNews(now, _range) : new List<MarketEvent>())
            {
                // Only headlines about this stock or the whole market are marked.
                if (e.Stock != _sel && e.Stock >= 0) continue;
                int c = Col((int)(e.Tick - from));
                var col = e.Positive ? new Color32(255, 210, 80, 255) : new Color32(200, 120, 255, 255);
                // A 5×5 square on the top edge, yellow for good news and violet for bad.
                for (int d = -2; d <= 2; d++) for (int yy = 0; yy < 5; yy++)
                    { int px2 = c + d, py = h - 1 - yy; if (px2 >= 0 && px2 < w) px[py * w + px2] = col; }
            }

            // World Pulse: a small pennant at the bottom edge where a world event
            // actually moved this instrument.
            if (_range <= 8640) WorldMarkers(px, w, h, from, now, n, bottom);

            // Players' fills (only those permitted to show): a gold marker
            // for your own, cyan for someone else's.
            foreach (var f in TradeFeed.For(Stocks.All[_sel].Sym, from, now))
            {
                // Player fills from TradeFeed in this window. Kind 0 is an entry and draws a
                // triangle, and anything else is an exit and draws a cross.
                int xf = Col((int)(f.tick - from)); int yf = Y(f.price);
                // With no local player every fill counts as someone else's.
                bool mine = Player.m_localPlayer != null && f.pid == Player.m_localPlayer.GetPlayerID();
                var col = mine ? new Color32(255, 214, 80, 255) : new Color32(90, 210, 255, 255);
                if (f.kind == 0) Tri(px, w, h, xf, yf, f.dir > 0, col); else Cross(px, w, h, xf, yf, col);
            }

            // Uploads the pixels without building mipmaps.
            _chartTex.SetPixels32(px);
            _chartTex.Apply(false);
            // Axis labels show the padded range edges as real prices.
            _chartMax.text = Price(max);
            _chartMin.text = Price(min);
            // On spans longer than a month the legend explains the month separators, since night
            // shading is not drawn there.
            _chartNote.text = _range > MonthTicks
                ? T("наведи мышь\n1 мес = 30 игр. дней\n▲▼ вход, X выход", "hover for prices\n1 month = 30 game days\ntri = entry, X = exit")
                : T("наведи мышь\nсинее — ночь\n▲▼ вход, X выход", "hover for prices\nblue = night\ntri = entry, X = exit");
        }

        // ---- Chart cursor: price and change where the mouse is -----------

        /// <summary>Show or hide the hover cursor as one piece.</summary>
        private static void SetHover(bool on)
        {
            // Nothing to toggle before BuildMarketTab has created the cursor.
            if (_hoverLine == null) return;
            _hoverLine.gameObject.SetActive(on);
            _hoverDot.gameObject.SetActive(on);
            _hoverBox.gameObject.SetActive(on);
        }

        /// <summary>Up to three fills within +/- tol of a tick.</summary>
        private static string FillsNear(long tick, long tol)
        {
            var sb = new System.Text.StringBuilder();
            int rows = 0;
            // The local player's id, so their fills are coloured gold. It is 0 when there is no
            // player.
            long mine = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            foreach (var f in TradeFeed.For(Stocks.All[_sel].Sym, tick - tol, tick + tol))
            {
                // The check comes before appending, so at most three fills are listed.
                if (rows++ >= 3) break;
                string col = f.pid == mine ? "#ffd650" : "#5ad2ff";   // gold for you, cyan for others
                string who = f.pid == mine ? T("Ты", "You") : f.who;
                // Entries read "bought" or "shorted" with leverage when above 1x, and exits read
                // "exited".
                string act = f.kind == 0 ? (f.dir > 0 ? T("купил", "bought") : T("шорт", "shorted")) + (f.lev > 1 ? " " + f.lev + "x" : "") : T("вышел", "exited");
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<color=" + col + ">" + who + "</color> " + act + T(" по ", " at ") + Price(f.price) + " (" + Coins(f.margin) + ")");
            }
            // Null when there are no fills, so UpdateHover can tell whether to grow the tooltip.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        // A small triangle pointing up for buys and down for shorts,
        // outlined in black so it stays readable over green and red candles.
        private static void Tri(Color32[] px, int w, int h, int cx, int cy, bool up, Color32 c)
        {
            var outline = new Color32(0, 0, 0, 230);
            // Seven rows. The filled half-width grows with the row index when up is true and
            // shrinks when it is false. Each row also gets one black pixel on each side.
            for (int i = 0; i < 7; i++)
            {
                int half = up ? i / 2 : (6 - i) / 2;
                for (int dx = -half - 1; dx <= half + 1; dx++)
                {
                    // The shape is offset from cy by row: rows cy−4..cy+2 when up is true and
                    // cy−2..cy+4 otherwise.
                    int x = cx + dx, y = cy + (up ? i - 4 : i - 2);
                    // Pixels outside the texture are skipped, so markers at the edges are clipped
                    // rather than wrapped.
                    if (x < 0 || x >= w || y < 0 || y >= h) continue;
                    px[y * w + x] = Math.Abs(dx) > half ? outline : c;
                }
            }
        }

        private static void Cross(Color32[] px, int w, int h, int cx, int cy, Color32 c)
        {
            var outline = new Color32(0, 0, 0, 230);
            // Two diagonals, each 9 pixels long, with a black pixel above and below every coloured
            // one.
            for (int k = -4; k <= 4; k++)
                for (int d = -1; d <= 1; d++)
                {
                    SetPx(px, w, h, cx + k, cy + k + d, d == 0 ? c : outline);
                    SetPx(px, w, h, cx + k, cy - k + d, d == 0 ? c : outline);
                }
        }

        private static void SetPx(Color32[] px, int w, int h, int x, int y, Color32 c)
        {
            // Bounds check shared by every marker drawing routine.
            if (x >= 0 && x < w && y >= 0 && y < h) px[y * w + x] = c;
        }

        /// <summary>Moves the cursor line, dot and box to the chart column under the mouse.</summary>
        private static void UpdateHover()
        {
            // Only the market tab with a drawn chart shows the cursor.
            if (_chart == null || _chartVals == null || _chartVals.Length == 0 || _tab != 0) { SetHover(false); return; }
            var rt = _chart.rectTransform;
            var canvas = _chart.canvas;
            // Mouse -> point in the chart rect (null camera for an overlay canvas).
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 mouse = ZInput.pointerPosition;
            // If the mouse cannot be mapped into the chart rectangle, the cursor hides.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mouse, cam, out Vector2 lp)) { SetHover(false); return; }
            float chartW = rt.rect.width, chartH = rt.rect.height;
            // The chart's pivot is its top-left corner, so inside means x from 0 to the width and
            // y from 0 down to minus the height.
            if (lp.x < 0f || lp.x > chartW || lp.y > 0f || lp.y < -chartH) { SetHover(false); return; }

            int count = _chartVals.Length;
            // Nearest tick to the mouse: with 289 values, a mouse at x 240 of 480 gives index
            // round(0.5 × 288) = 144.
            int idx = count <= 1 ? 0 : Mathf.Clamp(Mathf.RoundToInt(lp.x / chartW * (count - 1)), 0, count - 1);
            double v = _chartVals[idx];
            long tick = _chartFrom + idx;
            // Same column-to-x mapping as Col in DrawChart, in UI units.
            float x = count <= 1 ? chartW : idx * chartW / (count - 1);
            float texH = _chartTex.height;
            float frac = (float)((v - _chartMinV) / (_chartMaxV - _chartMinV));
            // Maps the price the way DrawChart's Y does, into texture rows 48..239, then scales by
            // chartH/texH into UI units.
            float y = chartH * (48f + frac * (texH - 1 - 48f)) / texH;

            var anchor = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y);
            // The line and dot are offset from the chart's own position, because they share its
            // parent.
            _hoverLine.anchoredPosition = anchor + new Vector2(x, 0f);
            // The 9 px dot is shifted by 4 px so it centres on the price point.
            _hoverDot.anchoredPosition = anchor + new Vector2(x - 4f, -(chartH - y) + 4f);

            // The tooltip sits on the right of the cursor, flipped to the left when
            // it would stick out of the chart.
            float bw = _hoverBox.sizeDelta.x;
            // The tooltip flips to the left when it would run past the right edge: at x 400 with a
            // width of 190, 602 exceeds 480, so it goes to 198.
            float bx = x + 12f + bw > chartW ? x - 12f - bw : x + 12f;
            _hoverBox.anchoredPosition = anchor + new Vector2(bx, -6f);

            // Change from the previous tick, and over one day back (or from the first value when
            // less than a day is in view).
            double prev = idx > 0 ? _chartVals[idx - 1] : v;
            double dayAgo = idx >= Market.Day ? _chartVals[idx - Market.Day] : _chartVals[0];
            _hoverText.text = "<color=#ffc850>" + Clock(tick) + "</color>" + (Market.IsOpen(tick) ? "" : "  <color=#9aa8ff>" + T("ночь", "night") + "</color>")
                + "\n<size=17>" + Price(v) + "</size>  " + Colored(prev > 0 ? v / prev - 1 : 0)
                + "\n" + T("за сутки ", "24h ") + Colored(dayAgo > 0 ? v / dayAgo - 1 : 0);
            // Fills near this tick (only the ones their owners permitted).
            string fills = FillsNear(tick, Math.Max(1L, (long)(count / Mathf.Max(1f, chartW)) * 5L));
            // Tolerance for fills is five ticks per pixel, and for world events WorldNear
            // multiplies the same figure by four. 289 ticks over 480 px round to 0 ticks per
            // pixel, so the minimum of 1 applies.
            var world = WorldNear(tick, Math.Max(1L, (long)(count / Mathf.Max(1f, chartW))));
            if (world != null) _hoverText.text += "\n<color=" + WorldText.Color(world) + ">" + WorldText.Tag(world) + "</color> " + WorldText.Headline(world);
            int extra = 0;
            // extra counts the fill lines, and each adds 17 px to the box.
            if (fills != null) { _hoverText.text += "\n" + fills; extra = 1 + fills.Count(c => c == '\n'); }
            // A world event or fills widen the box to 300 px, and a world event adds 50 px of
            // height.
            bool rich = world != null || fills != null;
            // The box grows by one line height per extra fill line.
            _hoverBox.sizeDelta = new Vector2(rich ? 300 : 190, (world != null ? 112 : 62) + extra * 17);
            _hoverText.rectTransform.sizeDelta = new Vector2(rich ? 286 : 176, (world != null ? 106 : 56) + extra * 17);
            // Shown only after everything is positioned and sized.
            SetHover(true);
        }

        private static string MoodText(int mood)
        {
            // Mood bands: below 20, 40, 60 and 80, then 80 and above.
            if (mood < 20) return "<color=#ff6050>" + T("Ужас Рагнарёка", "Ragnarök terror") + "</color>";
            if (mood < 40) return "<color=#ff9a50>" + T("Страх", "Fear") + "</color>";
            if (mood < 60) return T("Спокойствие", "Calm");
            if (mood < 80) return "<color=#9ee06b>" + T("Жадность", "Greed") + "</color>";
            return "<color=#ffc850>" + T("Золотая лихорадка", "Gold fever") + "</color>";
        }

        // ---- Funds page --------------------------------------------------

        private static void RefreshFunds(AccountData acc, Market m, long now)
        {
            // Active campaigns are read once and shared by every fund row.
            var camp = m.ActiveCampaigns(now);
            Clear(_fundList);
            float y = 0f;
            for (int i = 0; i < Funds.All.Count; i++)
            {
                var f = Funds.All[i]; var fs = m.FundStates[i];
                var row = Row(_fundList, y, 54f, i % 2 == 0 ? RowA : RowB);
                Label(row, f.Name, 8f, 2f, 300f, 24f, 16, Gold, TextAnchor.MiddleLeft);
                Label(row, f.Style, 8f, 26f, 440f, 24f, 12, Grey, TextAnchor.MiddleLeft);
                string what;
                // A BankruptUntil of 0 or more marks a bust fund. Its row shows that instead of
                // campaigns.
                if (fs.BankruptUntil >= 0) what = "<color=#ff6050>" + T("банкрот, восстанавливается", "bust, recovering") + "</color>";
                else
                {
                    // Only campaigns on listed stocks are named, each as long or short with its
                    // symbol.
                    var act = camp.Where(c => c.Fund == i && Stocks.IsListed(Stocks.All[c.Stock])).ToList();
                    what = act.Count == 0 ? T("ждёт момента", "waiting") : string.Join(", ", act.Select(c => (c.Dir > 0 ? "<color=#73e06b>" + T("лонг ", "long ") : "<color=#ff6050>" + T("шорт ", "short ")) + Stocks.All[c.Stock].Sym + "</color>"));
                }
                Label(row, Coins((long)fs.Capital) + "\n" + what, 450f, 0f, 262f, 54f, 13, Beige, TextAnchor.MiddleRight);
                y += 56f;
            }
            _fundList.sizeDelta = new Vector2(_fundList.sizeDelta.x, y);

            // Leaderboard: funds plus the player's own book at live prices.
            double me = acc.balance;
            foreach (var pos in acc.positions)
            {
                int idx = Stocks.IndexOf(pos.sym);
                // The player's worth for the ranking is the balance plus the equity of every
                // position whose symbol still exists, at current prices.
                if (idx >= 0) me += Engine.Value(pos, m.Price(idx, now), now).Equity;
            }
            var board = new List<KeyValuePair<string, double>>();
            // Funds enter the ranking with their capital.
            for (int i = 0; i < Funds.All.Count; i++) board.Add(new KeyValuePair<string, double>(Funds.All[i].Name, m.FundStates[i].Capital));
            string player = T("ТЫ", "YOU") + " (" + Engine.Title(acc) + ")";
            board.Add(new KeyValuePair<string, double>(player, me));
            // Highest capital first.
            board.Sort((a, b) => b.Value.CompareTo(a.Value));

            Clear(_rankList);
            y = 0f;
            for (int i = 0; i < board.Count; i++)
            {
                // The player's row is found by its label text and tinted with RowSel.
                bool self = board[i].Key == player;
                var row = Row(_rankList, y, 40f, self ? RowSel : (i % 2 == 0 ? RowA : RowB));
                Label(row, (i + 1) + ". " + board[i].Key, 8f, 0f, 240f, 40f, 15, self ? Gold : Beige, TextAnchor.MiddleLeft);
                Label(row, Coins((long)board[i].Value), 240f, 0f, 150f, 40f, 15, self ? Gold : Beige, TextAnchor.MiddleRight);
                y += 42f;
            }
            _rankList.sizeDelta = new Vector2(_rankList.sizeDelta.x, y);

            // Recent results.
            Clear(_fundHist);
            y = 0f; int rows = 0;
            // Finished campaigns on unlisted stocks are skipped, so the rows counter decides the
            // empty placeholder.
            foreach (var c in m.FinishedCampaigns(now, 30))
            {
                if (!Stocks.IsListed(Stocks.All[c.Stock])) continue;
                var row = Row(_fundHist, y, 32f, rows++ % 2 == 0 ? RowA : RowB);
                // Describes the direction the fund bet on and its coloured result.
                string how = c.Dir > 0 ? T("ставил на рост", "bet on a rise of") : T("ставил на падение", "bet against");
                string res = c.Pnl >= 0 ? T("и заработал ", "and made ") : T("и потерял ", "and lost ");
                Label(row, "<color=#bdb39d>" + Clock(c.ExitEnd) + "</color>  <color=#ffc850>" + Funds.All[c.Fund].Name + "</color> " + how + " " + Stocks.All[c.Stock].Sym + " " + res + Colored(c.Pnl),
                    8f, 0f, 1100f, 32f, 14, Beige, TextAnchor.MiddleLeft);
                y += 34f;
            }
            if (rows == 0) Label(_fundHist, T("Пока никто ничего не закрыл.", "No finished deals yet."), 8f, 6f, 600f, 26f, 14, Grey, TextAnchor.MiddleLeft);
            _fundHist.sizeDelta = new Vector2(_fundHist.sizeDelta.x, Math.Max(40f, y));
        }

        // ---- Drawing helpers --------------------------------------------

        /// <summary>A 2 px wide line between two pixels.</summary>
        private static void Line(Color32[] px, int w, int h, int x0, int y0, int x1, int y1, Color32 c)
        {
            // Bresenham's integer line algorithm from (x0, y0) to (x1, y1). Each step paints a 2×2
            // block, so the line is 2 px thick.
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                for (int ox = 0; ox < 2; ox++)
                    for (int oy = 0; oy < 2; oy++)
                        SetPx(px, w, h, x0 + ox, y0 + oy, c);
                // Stops once the end point has been painted.
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                // The error term decides whether to step in x, in y or both. SetPx drops any pixel
                // outside the texture.
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>Top-left anchored placement, y measured downward.</summary>
        private static RectTransform Place(GameObject go, Transform parent, float x, float y, float w, float h)
        {
            // The GameObject keeps its RectTransform if it has one. Otherwise one is added.
            var rt = go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            // Anchor and pivot both sit at the parent's top-left corner, so x runs right and y
            // runs down.
            var tl = new Vector2(0f, 1f);
            rt.anchorMax = tl;
            rt.anchorMin = tl;
            rt.pivot = new Vector2(0f, 1f);
            // y is negated because UI y grows upward: x 28, y 108 becomes (28, −108).
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        private static GameObject Container(Transform parent, string name)
        {
            // The container stretches over its parent with zero offsets and has no graphic of its
            // own.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return go;
        }

        /// <summary>
        /// Every text in the window is made here: the default font, rich text, wrapping inside the
        /// width and truncation below the height.
        /// </summary>
        private static Text Label(Transform parent, string text, float x, float y, float w, float h, int size, Color color, TextAnchor anchor, Font font = null)
        {
            var go = new GameObject("txt", typeof(RectTransform), typeof(Text));
            Place(go, parent, x, y, w, h);
            var t = go.GetComponent<Text>();
            t.font = font ?? GUIManager.Instance.AveriaSerifBold;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            // Labels ignore raycasts, so clicks pass through them to rows and buttons underneath.
            t.raycastTarget = false;
            t.text = text;
            // The black outline keeps text readable on any background.
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.8f);
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        private static GameObject Btn(Transform parent, string text, float x, float y, float w, float h, UnityEngine.Events.UnityAction onClick)
        {
            // Jotunn builds the button, then Place gives it the same top-left layout as every
            // other widget.
            var go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 0f, 0f);
            Place(go, parent, x, y, w, h);
            var label = go.GetComponentInChildren<Text>();
            if (label != null)
            {
                // Buttons under 34 px high use 14 pt text, taller ones 16 pt. Best fit may shrink
                // the text down to 10 pt to fit.
                label.fontSize = h < 34f ? 14 : 16;
                label.supportRichText = true;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 10;
                label.resizeTextMaxSize = label.fontSize;
            }
            if (onClick != null)
            {
                // Each click runs inside try/catch and logs any exception, so one failing handler
                // does not break the UI event.
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    try { onClick(); }
                    catch (Exception e) { Plugin.Log.LogError("Bank button failed: " + e); }
                });
            }
            return go;
        }

        private static InputField Field(Transform parent, float x, float y, float w, float h, string placeholder, InputField.ContentType type)
        {
            // Jotunn builds the input field with its placeholder and 16 pt text, then Place
            // positions it.
            var go = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, type, placeholder, 16, 0f, 0f);
            Place(go, parent, x, y, w, h);
            var f = go.GetComponent<InputField>();
            // Nine characters at most, so a typed integer stays far inside the range of a long.
            f.characterLimit = 9;
            return f;
        }

        private static Image Box(Transform parent, float x, float y, float w, float h, Color c)
        {
            var go = new GameObject("box", typeof(RectTransform), typeof(Image));
            Place(go, parent, x, y, w, h);
            var img = go.GetComponent<Image>();
            img.color = c;
            // Boxes ignore raycasts by default. The order dialog's dimmer re-enables it on its own
            // box.
            img.raycastTarget = false;
            return img;
        }

        private static void Icon(Transform parent, Sprite s, float x, float y, float w, float h)
        {
            // No sprite means no icon, and nothing is created.
            if (s == null) return;
            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            Place(go, parent, x, y, w, h);
            var img = go.GetComponent<Image>();
            img.sprite = s;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        private static void Header(Transform parent, float x, float y, params (string title, float width)[] cols)
        {
            // Column headings laid side by side, each as wide as its column, starting 8 px in.
            float cx = x + 8f;
            foreach (var (title, width) in cols)
            {
                Label(parent, title, cx, y, width, 24f, 13, Grey, TextAnchor.MiddleLeft);
                cx += width;
            }
        }

        /// <summary>A vertical scroll view; returns its content rect.</summary>
        private static RectTransform Scroll(Transform parent, float x, float y, float w, float h)
        {
            // The mask clips rows to the view, and the faint image gives the list a visible
            // background.
            var go = new GameObject("scroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            var view = Place(go, parent, x, y, w, h);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.18f);
            var content = new GameObject("content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(view, false);
            // The content is anchored to the top and stretched across the width. It starts 10 px
            // high, and callers set the real height after filling it.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 10f);
            var sr = go.GetComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            // Vertical only, clamped at the ends and without inertia. FastScroll.Attach is given
            // 110 for this list.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = false;
            FastScroll.Attach(sr, 110f);
            // Callers fill and clear the content rectangle, not the scroll object.
            return content;
        }

        private static Transform Row(RectTransform content, float y, float h, Color c, Action onClick = null)
        {
            var go = new GameObject("row", typeof(RectTransform), typeof(Image));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(content, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -y);
            // Rows sit at y below the content top, 4 px narrower than the content.
            rt.sizeDelta = new Vector2(-4f, h);
            var img = go.GetComponent<Image>();
            img.color = c;
            // Only rows with a click action receive raycasts. Others let clicks through to their
            // buttons.
            img.raycastTarget = onClick != null;
            if (onClick != null)
            {
                var btn = go.AddComponent<Button>();
                btn.targetGraphic = img;
                var colors = btn.colors;
                // A highlight colour above 1 brightens the row tint on hover.
                colors.highlightedColor = new Color(1.4f, 1.3f, 1.1f, 1f);
                btn.colors = colors;
                btn.onClick.AddListener(() => onClick());
            }
            return go.transform;
        }

        private static void Clear(RectTransform content)
        {
            if (content == null) return;
            // Children are removed from the end. Unity destroys objects at the end of the frame,
            // so old rows still exist until then.
            for (int i = content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
        }

        /// <summary>An empty result reads as success; otherwise the text is shown red
        /// for an error, green for a success.</summary>
        private static void Msg(Text t, string err, bool isError = true)
        {
            // A missing label is ignored.
            if (t == null) return;
            // A null or empty result counts as success and shows "Done." in green, whatever
            // isError says.
            if (string.IsNullOrEmpty(err)) { t.text = T("Готово.", "Done."); t.color = Green; return; }
            t.text = err;
            t.color = isError ? Red : Green;
        }

        private static double ParseDouble(string s)
        {
            // Empty input reads as 0.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // A comma is accepted as the decimal mark, and parsing is culture-invariant, so "12,5"
            // reads 12.5.
            s = s.Trim().Replace(',', '.');
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) return 0;
            // Negative numbers are clamped to 0, as is anything that fails to parse.
            return Math.Max(0, v);
        }

        private static long ParseLong(string s)
        {
            // Empty, unreadable or overflowing text gives 0, and negatives are clamped to 0, so
            // callers never get a negative amount.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (!long.TryParse(s.Trim(), out long v)) return 0;
            return Math.Max(0, v);
        }

        private static string Colored(double change)
        {
            // Zero counts as a gain and shows green.
            return "<color=" + (change >= 0 ? "#73e06b" : "#ff6050") + ">" + Pct(change, true) + "</color>";
        }

        private static string Colored(long coins)
        {
            // Only positive sums get a plus sign. Negative ones already carry a minus.
            return "<color=" + (coins >= 0 ? "#73e06b" : "#ff6050") + ">" + (coins > 0 ? "+" : "") + Coins(coins) + "</color>";
        }

        // ---- Guide -------------------------------------------------------

        private static void BuildGuideTab(Transform t)
        {
            // Chapters come from GuideContent once, when the tab is built.
            _guide = GuideContent.Build();
            float lx = 28f, lw = 250f;
            Box(t, lx - 6f, 102f, lw + 12f, 652f, new Color(0f, 0f, 0f, 0.3f));
            Label(t, T("Руководство", "Guide"), lx, 106f, lw, 30f, 22, Gold, TextAnchor.MiddleLeft);
            Label(t, T("Всё о бирже Хальдора", "Everything about Haldor's exchange"), lx, 134f, lw, 18f, 12, Grey, TextAnchor.MiddleLeft);

            // Table of contents. The page is new too, so the chapter is rendered again.
            _tocButtons.Clear();
            // Resetting this makes RefreshGuide render a chapter into the new page on its next
            // call.
            _guideBuilt = -1;
            // Table of contents rows shrink to fit 582 px: 20 chapters get 29.1 px each, and few
            // chapters keep the full 42 px.
            float step = Math.Min(42f, 582f / _guide.Count);
            for (int i = 0; i < _guide.Count; i++)
            {
                int idx = i;
                var go = new GameObject("toc", typeof(RectTransform), typeof(Image), typeof(Button));
                Place(go, t, lx, 160f + i * step, lw, step - 4f);
                var img = go.GetComponent<Image>();
                img.color = RowB;
                var btn = go.GetComponent<Button>();
                btn.targetGraphic = img;
                var colors = btn.colors;
                colors.highlightedColor = new Color(1.5f, 1.35f, 1.1f, 1f);
                btn.colors = colors;
                // Each entry opens its own chapter through the clamped OpenChapter.
                btn.onClick.AddListener(() => OpenChapter(idx));
                Label(go.transform, (i + 1).ToString(), 6f, 0f, 26f, step - 4f, 15, Gold, TextAnchor.MiddleCenter);
                var title = Label(go.transform, _guide[i].Title, 36f, 0f, lw - 42f, step - 4f, 14, Beige, TextAnchor.MiddleLeft);
                // Kept so RefreshGuide can recolour each entry by current and read state.
                _tocButtons.Add((img, title));
            }

            // The page: framed parchment with a title rule.
            float px = 300f, pw = W - px - 28f;
            // A gold frame, then the parchment, then a thin rule under the chapter title.
            Box(t, px - 4f, 102f, pw + 8f, 652f, new Color(0.55f, 0.42f, 0.2f, 0.55f));
            Box(t, px - 2f, 104f, pw + 4f, 648f, Parchment);
            Box(t, px + 18f, 148f, pw - 36f, 2f, new Color(1f, 0.78f, 0.32f, 0.5f));
            _guideTitle = Label(t, "", px + 20f, 110f, pw - 200f, 36f, 22, Gold, TextAnchor.MiddleLeft);
            _guideCounter = Label(t, "", px + pw - 200f, 110f, 180f, 36f, 13, Grey, TextAnchor.MiddleRight);

            var scroll = new GameObject("guideScroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            var view = Place(scroll, t, px + 8f, 156f, pw - 16f, 552f);
            // The nearly transparent image gives the scroll area a graphic without visibly tinting
            // the parchment.
            scroll.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            var fade = new GameObject("fade", typeof(RectTransform), typeof(CanvasGroup));
            _guideFadeRt = fade.GetComponent<RectTransform>();
            _guideFadeRt.SetParent(view, false);
            _guideFadeRt.anchorMin = new Vector2(0f, 1f);
            _guideFadeRt.anchorMax = new Vector2(1f, 1f);
            _guideFadeRt.pivot = new Vector2(0.5f, 1f);
            _guideFadeRt.anchoredPosition = Vector2.zero;
            _guideFadeRt.sizeDelta = new Vector2(0f, 10f);
            _guideFade = fade.GetComponent<CanvasGroup>();
            // The fade object is both the page and the scroll content, so chapter rows are its
            // children and fade with it.
            _guidePage = _guideFadeRt;
            _guideScroll = scroll.GetComponent<ScrollRect>();
            _guideScroll.content = _guideFadeRt;
            _guideScroll.viewport = view;
            _guideScroll.horizontal = false;
            _guideScroll.movementType = ScrollRect.MovementType.Clamped;
            // FastScroll.Attach is given 90 for the guide page.
            FastScroll.Attach(_guideScroll, 90f);
            _guideScroll.inertia = false;

            float by = 722f;
            // Back and Next step one chapter. OpenChapter clamps at the first and last.
            Btn(t, T("« Назад", "« Back"), px + 20f, by, 150f, 34f, () => OpenChapter(_guideCh - 1));
            Btn(t, T("Далее »", "Next »"), px + pw - 170f, by, 150f, 34f, () => OpenChapter(_guideCh + 1));
        }

        private static void OpenChapter(int i)
        {
            // With no chapters there is nothing to open.
            if (_guide == null || _guide.Count == 0) return;
            // Out-of-range requests stick at the ends: −1 opens chapter 0.
            _guideCh = Mathf.Clamp(i, 0, _guide.Count - 1);
            // The dirty mark makes the next frame call RefreshGuide.
            _dirty = true;
        }

        private static void RefreshGuide()
        {
            // The guide may not be built yet while loading, so nothing happens then.
            if (_guide == null) return;
            for (int i = 0; i < _tocButtons.Count; i++)
            {
                var (box, title) = _tocButtons[i];
                bool cur = i == _guideCh;
                // Current chapter uses the selection tint, chapters already read are dimmer, and
                // unread ones stay bright.
                box.color = cur ? RowSel : (_guideRead.Contains(i) ? RowA : RowB);
                title.color = cur ? Gold : (_guideRead.Contains(i) ? Grey : Beige);
            }
            // The page is rebuilt only when the chapter changes. Later calls only recolour the
            // table of contents.
            if (_guideBuilt == _guideCh) return;
            _guideBuilt = _guideCh;
            // Opening a chapter marks it read.
            _guideRead.Add(_guideCh);
            var ch = _guide[_guideCh];
            _guideTitle.text = ch.Title;
            _guideCounter.text = T($"глава {_guideCh + 1} из {_guide.Count}", $"chapter {_guideCh + 1} of {_guide.Count}");
            RenderChapter(ch);
            // A new chapter starts scrolled to the top, and the fade-in starts from transparent.
            _guideScroll.verticalNormalizedPosition = 1f;
            _guideAnim = 0f;
            _guideFade.alpha = 0f;
        }

        private static void RenderChapter(GuideChapter ch)
        {
            // Old blocks are destroyed before the new chapter is laid out.
            for (int i = _guidePage.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_guidePage.GetChild(i).gameObject);

            // y runs down the page as each block is added. Fit measures each label's real height.
            float y = 6f, x = 14f, w = 820f;
            foreach (var b in ch.Blocks)
            {
                switch (b.Kind)
                {
                    case GuideBlockKind.Quote:
                    {
                        // Quotes are centred and italic, with a short gold rule under them.
                        var q = Label(_guidePage, b.Text, x + 40f, y, w - 80f, 10f, 14, new Color(0.8f, 0.74f, 0.62f), TextAnchor.UpperCenter);
                        q.fontStyle = FontStyle.Italic;
                        float qh = Fit(q);
                        Box(_guidePage, x + w / 2f - 60f, y + qh + 8f, 120f, 1f, new Color(1f, 0.78f, 0.32f, 0.45f));
                        y += qh + 22f;
                        break;
                    }
                    case GuideBlockKind.H:
                    {
                        // Headings get extra space above and a gold bar on the left.
                        y += 6f;
                        Box(_guidePage, x, y + 4f, 4f, 22f, Gold);
                        var hl = Label(_guidePage, b.Text, x + 14f, y, w - 14f, 10f, 18, Gold, TextAnchor.UpperLeft);
                        y += Fit(hl) + 10f;
                        break;
                    }
                    case GuideBlockKind.P:
                    {
                        var p = Label(_guidePage, b.Text, x, y, w, 10f, 15, Ink, TextAnchor.UpperLeft);
                        y += Fit(p) + 12f;
                        break;
                    }
                    case GuideBlockKind.Steps:
                    {
                        // Numbered steps: each number sits in a 28 px square, and each row is at
                        // least 28 px high.
                        for (int k = 0; k < b.Items.Length; k++)
                        {
                            var s = Label(_guidePage, b.Items[k], x + 40f, y + 2f, w - 40f, 10f, 15, Ink, TextAnchor.UpperLeft);
                            float sh = Math.Max(28f, Fit(s) + 4f);
                            Box(_guidePage, x + 2f, y, 28f, 28f, new Color(1f, 0.78f, 0.32f, 0.9f));
                            Box(_guidePage, x + 4f, y + 2f, 24f, 24f, new Color(0.22f, 0.15f, 0.08f, 1f));
                            Label(_guidePage, (k + 1).ToString(), x + 2f, y, 28f, 28f, 15, Gold, TextAnchor.MiddleCenter);
                            // A thin connector joins a step to the next one. The last step has
                            // none.
                            if (k < b.Items.Length - 1)
                                Box(_guidePage, x + 15f, y + 30f, 2f, sh - 26f, new Color(1f, 0.78f, 0.32f, 0.3f));
                            y += sh + 6f;
                        }
                        y += 6f;
                        break;
                    }
                    case GuideBlockKind.Tip:
                        y = Callout(T("Совет", "Tip"), b.Text, new Color(0.45f, 0.88f, 0.42f), x, y, w);
                        break;
                    case GuideBlockKind.Warn:
                        y = Callout(T("Осторожно", "Careful"), b.Text, new Color(1f, 0.42f, 0.32f), x, y, w);
                        break;
                    case GuideBlockKind.Example:
                        y = Callout(T("Пример", "Example"), b.Text, new Color(0.43f, 0.78f, 1f), x, y, w);
                        break;
                    case GuideBlockKind.Table:
                    {
                        // Key column takes 32% of the width and the value column the rest.
                        float keyW = w * 0.32f;
                        for (int k = 0; k < b.Rows.Length; k++)
                        {
                            var bg = Box(_guidePage, x, y, w, 10f, k % 2 == 0 ? new Color(0f, 0f, 0f, 0.28f) : new Color(0f, 0f, 0f, 0.14f));
                            var key = Label(_guidePage, b.Rows[k].Item1, x + 10f, y + 6f, keyW - 16f, 10f, 15, Gold, TextAnchor.UpperLeft);
                            var val = Label(_guidePage, b.Rows[k].Item2, x + keyW, y + 6f, w - keyW - 10f, 10f, 14, Ink, TextAnchor.UpperLeft);
                            // The row height fits the taller of key and value. The background box
                            // is resized after measuring.
                            float rh = Math.Max(Fit(key), Fit(val)) + 12f;
                            bg.rectTransform.sizeDelta = new Vector2(w, rh);
                            y += rh + 2f;
                        }
                        y += 10f;
                        break;
                    }
                }
            }

            // End-of-chapter ornament and a pointer to the next chapter.
            Box(_guidePage, x + w / 2f - 90f, y + 6f, 180f, 1f, new Color(1f, 0.78f, 0.32f, 0.45f));
            // Ornament under the chapter, plus a pointer to the next chapter when there is one.
            Box(_guidePage, x + w / 2f - 4f, y + 2f, 8f, 8f, new Color(1f, 0.78f, 0.32f, 0.8f));
            y += 22f;
            if (_guideCh < _guide.Count - 1)
            {
                Label(_guidePage, T("Дальше: ", "Next: ") + "<color=#ffc850>" + _guide[_guideCh + 1].Title + "</color>", x, y, w, 24f, 14, Grey, TextAnchor.MiddleCenter);
                y += 30f;
            }
            // The page height covers everything drawn, so the scroll range ends at the ornament.
            _guidePage.sizeDelta = new Vector2(_guidePage.sizeDelta.x, y + 10f);
        }

        private static float Callout(string title, string text, Color col, float x, float y, float w)
        {
            // Background and side bar are created at a placeholder height, then resized once the
            // text is measured.
            var bg = Box(_guidePage, x, y, w, 10f, new Color(col.r, col.g, col.b, 0.12f));
            var bar = Box(_guidePage, x, y, 5f, 10f, col).rectTransform;
            Label(_guidePage, title.ToUpperInvariant(), x + 18f, y + 8f, w - 30f, 20f, 13, col, TextAnchor.UpperLeft);
            // Text height plus 40 px for the title line and padding.
            float h = Fit(Label(_guidePage, text, x + 18f, y + 28f, w - 30f, 10f, 15, Ink, TextAnchor.UpperLeft)) + 40f;
            bg.rectTransform.sizeDelta = new Vector2(w, h);
            bar.sizeDelta = new Vector2(5f, h);
            // Returns the y where the next block should start.
            return y + h + 14f;
        }

        /// <summary>Grows a label to the height of its text and returns that height.</summary>
        private static float Fit(Text t)
        {
            var rt = t.rectTransform;
            // Overflow mode lets preferredHeight report the full text instead of the truncated
            // height.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Rounded up, plus 2 px so descenders are not clipped.
            float h = Mathf.Ceil(t.preferredHeight) + 2f;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            return h;
        }

        private static void AnimateGuide(float dt)
        {
            // Nothing to do once the fade has finished.
            if (_guideFade == null || _guideAnim >= 1f) return;
            // A 0.35 s ease-out: halfway through, 1 − 0.5³ gives 87.5% opacity.
            _guideAnim = Mathf.Min(1f, _guideAnim + dt / 0.35f);
            float u = 1f - Mathf.Pow(1f - _guideAnim, 3f);
            _guideFade.alpha = u;
            var pos = _guideFadeRt.anchoredPosition;
            // The page slides in from 40 px to the right while it fades in.
            _guideFadeRt.anchoredPosition = new Vector2(Mathf.Lerp(40f, 0f, u), pos.y);
        }

        // ---- Animation ---------------------------------------------------

        /// <summary>Light motion: the ticker scrolls, row flashes fade, and the detail
        /// price rolls toward the new price. No motion runs while the panel is closed.</summary>
        private static void Animate(float dt)
        {
            // The ticker moves left at 70 px a second. The tape is two copies end to end, so
            // jumping back by half its width repeats it seamlessly.
            if (_tickerText != null && _tickerLabel != null)
            {
                float half = _tickerLabel.preferredWidth / 2f;
                _tickerX -= 70f * dt;
                // The jump is skipped when the text is almost empty, which would give a zero-width
                // loop.
                if (half > 10f && _tickerX < -half) _tickerX += half;
                _tickerText.anchoredPosition = new Vector2(_tickerX, 0f);
            }
            // Walks the flash list backwards so entries can be removed. Rows destroyed by a
            // rebuild are dropped.
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                var f = _flashes[i];
                if (f.row == null) { _flashes.RemoveAt(i); continue; }
                f.t += dt;
                var g = f.row.color;
                // Alpha fades linearly over the flash life, modulated by a shimmer between 50% and
                // 100%.
                g.a = f.peak * Mathf.Clamp01(1f - f.t / f.life) * (0.75f + 0.25f * Mathf.Sin(f.t * 9f));
                f.row.color = g;
                // A finished flash destroys its box. Because tuples are copied, an ongoing flash
                // must be written back into the list.
                if (f.t >= f.life) { UnityEngine.Object.Destroy(f.row.gameObject); _flashes.RemoveAt(i); }
                else _flashes[i] = f;
            }
            // The detail price rolls over 0.7 s with the same ease-out, and its colour fades from
            // the flash colour to beige.
            if (_pxT < 1f && _dPrice != null)
            {
                _pxT = Mathf.Min(1f, _pxT + dt / 0.7f);
                float u = 1f - Mathf.Pow(1f - _pxT, 3f);
                _dPrice.text = Price(_pxFrom + (_pxTo - _pxFrom) * u);
                _dPrice.color = Color.Lerp(_pxFlash, Beige, _pxT);
            }
            // Tab-specific animations run only while that tab is showing.
            if (_tab == PulseTab) AnimatePulse(dt);
            if (_tab == GuideTab) AnimateGuide(dt);
        }

        private static void AnimatePulse(float dt)
        {
            // Gauges glide toward the world's percentages.
            for (int i = 0; i < WorldRules.IdxCount; i++)
            {
                // Gauges not yet built are skipped.
                if (_gFill[i] == null) continue;
                // Exponential glide toward the target: at 60 fps each frame closes about 5% of the
                // gap.
                _gShown[i] = Mathf.Lerp(_gShown[i], _gTarget[i], 1f - Mathf.Exp(-dt * 3f));
                var rt = _gFill[i].rectTransform;
                // Width is proportional to the value: 50 of 100 fills 150 px of the 300 px track.
                rt.sizeDelta = new Vector2(GaugeW * _gShown[i] / 100f, rt.sizeDelta.y);
                _gValue[i].text = Mathf.RoundToInt(_gShown[i]).ToString();
            }
            // Influence bars glide toward their target widths.
            foreach (var (bar, target, _) in _infBars)
            {
                // Bars from a rebuild that have already been destroyed are skipped.
                if (bar == null) continue;
                var rt = bar.rectTransform;
                // Influence bars glide a little faster than the gauges, with a rate of 4 instead
                // of 3.
                rt.sizeDelta = new Vector2(Mathf.Lerp(rt.sizeDelta.x, target, 1f - Mathf.Exp(-dt * 4f)), rt.sizeDelta.y);
            }
            // The cardiograph is redrawn every frame while the pulse tab is visible.
            DrawEcg(dt);
        }

        // ---- ECG ---------------------------------------------------------
        // A scrolling cardiograph: the beat quickens and turns red as the threat
        // gauge rises, the amplitude grows with the other gauges, and each fresh
        // world event colours and lifts one beat.

        private const int EcgW = 300;
        /// <summary>
        /// The texture is 300 columns by 56 rows, stretched over a larger box on the pulse tab.
        /// </summary>
        private const int EcgH = 56;

        /// <summary>
        /// The newest sample is at the right end, and older samples shift left by one column per
        /// new sample.
        /// </summary>
        private static readonly float[] _ecgY = new float[EcgW];   // ring buffer of stroke centre rows
        /// <summary>
        /// Stroke colour per column, shifted together with _ecgY.
        /// </summary>
        private static readonly Color32[] _ecgCol = new Color32[EcgW];
        private static Texture2D _ecgTex;
        private static readonly Color32[] _ecgPx = new Color32[EcgW * EcgH];
        /// <summary>
        /// Fractional columns carried from frame to frame, so the scroll speed stays at 90 columns
        /// a second.
        /// </summary>
        private static float _ecgShift;
        /// <summary>
        /// Position inside the current beat, from 0 to 1.
        /// </summary>
        private static float _ecgPhase;
        /// <summary>
        /// Whether the current beat carries a world-event colour and amplitude (1) or not (0).
        /// </summary>
        private static float _spikeLeft;
        private static Color32 _spikeCol;
        private static float _spikeAmp;
        private static Text _ecgLabel;
        /// <summary>
        /// Real times of up to the last seven beats, for the measured rate.
        /// </summary>
        private static readonly List<float> _beatTimes = new List<float>();

        private static void DrawEcg(float dt)
        {
            // Not drawn before the pulse tab is built.
            if (_ecgTex == null) return;
            // The Threat gauge sets the pace and colour. The other three together set the
            // amplitude, saturating at a sum of 180.
            float severity = _gShown[WorldRules.Threat] / 100f;
            // act is the sum of the three non-threat gauges over 180, capped at 1.
            float act = Mathf.Clamp01((_gShown[WorldRules.Prosperity] + _gShown[WorldRules.Expansion] + _gShown[WorldRules.Glory]) / 180f);
            // Threat 0 gives a 1.3 s beat and threat 100 gives 0.55 s. At 50 it is 0.925 s, about
            // 65 beats a minute.
            float cycleSec = Mathf.Lerp(1.3f, 0.55f, severity);                 // seconds per beat
            // The base amplitude grows from 0.18 to 0.68 with act.
            float spike = 0.18f + 0.5f * act;                                   // base amplitude
            var calm = new Color32(110, 200, 255, 255);
            var alarm = new Color32(255, 96, 80, 255);
            var traceCol = Color32.Lerp(calm, alarm, severity);
            // A gap of more than 2.5 s between beats clears the history, so the measured rate does
            // not include a pause.
            if (_beatTimes.Count > 0 && Time.unscaledTime - _beatTimes[_beatTimes.Count - 1] > 2.5f) _beatTimes.Clear();

            _ecgShift += dt * 90f;
            // Whole columns to add this frame. The fraction is kept for the next frame.
            int cols = (int)_ecgShift; _ecgShift -= cols;
            // Drawing catches up at most one full width, however long the pause was.
            cols = Mathf.Min(cols, EcgW);                                     // long pause: redraw once, not an unbounded catch-up loop
            for (int c = 0; c < cols; c++)
            {
                Array.Copy(_ecgY, 1, _ecgY, 0, EcgW - 1);
                Array.Copy(_ecgCol, 1, _ecgCol, 0, EcgW - 1);
                // Each column advances the beat by 1/(90 × cycleSec), so a beat lasts cycleSec
                // seconds at 90 columns a second.
                _ecgPhase += 1f / 90f / cycleSec;
                if (_ecgPhase >= 1f)
                {
                    // A new beat records its time and, if a world event is queued, takes that
                    // event's colour and amplitude for this beat.
                    _ecgPhase -= 1f;
                    _beatTimes.Add(Time.unscaledTime);
                    if (_beatTimes.Count > 7) _beatTimes.RemoveAt(0);
                    if (_spikes.Count > 0) { _spikeCol = _spikes[0].col; _spikeAmp = _spikes[0].amp; _spikes.RemoveAt(0); _spikeLeft = 1f; }
                    else _spikeLeft = 0f;
                }
                // P wave, QRS complex and T wave as a sum of Gaussian bumps.
                float ph = _ecgPhase;
                // P wave, Q dip, R peak, S dip and T wave as Gaussian bumps centred at fixed
                // points in the beat.
                float v = 0.12f * Mathf.Exp(-Mathf.Pow((ph - 0.18f) / 0.035f, 2f))
                        - 0.18f * Mathf.Exp(-Mathf.Pow((ph - 0.30f) / 0.012f, 2f))
                        + 1.00f * Mathf.Exp(-Mathf.Pow((ph - 0.33f) / 0.014f, 2f))
                        - 0.30f * Mathf.Exp(-Mathf.Pow((ph - 0.36f) / 0.014f, 2f))
                        + 0.22f * Mathf.Exp(-Mathf.Pow((ph - 0.55f) / 0.05f, 2f));
                // An event beat uses the larger of the base amplitude and the event's amplitude.
                float gain = _spikeLeft > 0f ? Mathf.Max(spike, _spikeAmp) : spike;
                // Baseline at 42% of the height (about row 23.5). The sample is scaled by 52% of
                // the height times the gain.
                _ecgY[EcgW - 1] = EcgH * 0.42f + v * gain * EcgH * 0.52f;
                // Only the P-to-T part of an event beat takes the event colour. The flat rest
                // stays in the trace colour.
                _ecgCol[EcgW - 1] = _spikeLeft > 0f && ph > 0.15f && ph < 0.6f ? _spikeCol : traceCol;
            }
            var clear = new Color32(0, 0, 0, 0);
            // The texture is cleared and a faint grid drawn every 15 columns and 14 rows before
            // the stroke.
            for (int i = 0; i < _ecgPx.Length; i++) _ecgPx[i] = clear;
            var grid = new Color32(255, 255, 255, 18);
            for (int x = 0; x < EcgW; x += 15) for (int y = 0; y < EcgH; y++) _ecgPx[y * EcgW + x] = grid;
            for (int y = 0; y < EcgH; y += 14) for (int x = 0; x < EcgW; x++) _ecgPx[y * EcgW + x] = grid;
            for (int x = 1; x < EcgW; x++)
            {
                // Each column draws a vertical run between the previous and current sample rows,
                // so steep QRS slopes stay unbroken.
                int y0 = Mathf.Clamp((int)_ecgY[x - 1], 0, EcgH - 1), y1 = Mathf.Clamp((int)_ecgY[x], 0, EcgH - 1);
                Color32 cc = _ecgCol[x];
                // Alpha rises from 60 at the left to almost 255 at the pen, so older samples fade
                // out.
                byte al = (byte)(60 + 195 * x / EcgW);                       // fade towards the tip
                var main = new Color32(cc.r, cc.g, cc.b, al);
                var halo = new Color32(cc.r, cc.g, cc.b, (byte)(al / 4));
                int lo = Math.Min(y0, y1), hi = Math.Max(y0, y1);
                for (int y = lo; y <= hi; y++)
                {
                    _ecgPx[y * EcgW + x] = main;
                    // A quarter-alpha halo above and below the stroke thickens it.
                    if (y + 1 < EcgH) _ecgPx[(y + 1) * EcgW + x] = halo;
                    if (y - 1 >= 0) _ecgPx[(y - 1) * EcgW + x] = halo;
                }
            }
            // The pen head is a 3×3 white block at the newest sample, kept inside the texture.
            int hy = Mathf.Clamp((int)_ecgY[EcgW - 1], 1, EcgH - 2);               // the pen: a small white node
            for (int dx = -2; dx <= 0; dx++) for (int dy = -1; dy <= 1; dy++) _ecgPx[(hy + dy) * EcgW + (EcgW - 1 + dx)] = new Color32(255, 255, 255, 230);
            _ecgTex.SetPixels32(_ecgPx);
            _ecgTex.Apply(false);
            if (_ecgLabel != null)
            {
                // Nominal rate, replaced by the measured one once a few beats are in.
                int hr = Mathf.RoundToInt(60f / cycleSec);
                // With three or more beats, the rate comes from the beats counted: 7 beats over 6
                // s give 6 intervals, or 60 beats a minute.
                if (_beatTimes.Count >= 3) hr = Mathf.RoundToInt(60f * (_beatTimes.Count - 1) / Mathf.Max(0.01f, _beatTimes[_beatTimes.Count - 1] - _beatTimes[0]));
                _ecgLabel.text = T($"пульс {hr} уд/мин", $"pulse {hr} bpm");
            }
        }

        /// <summary>Green or red flash behind a quote row whose price moved between two
        /// market ticks. The first read after opening never flashes (nothing moved).</summary>
        private static void FlashRow(Transform row, int i, double price, long now)
        {
            // A flash needs a stored price for this stock, a drawn tick that differs from now, and
            // a move above one millionth of the old price. The first refresh after opening
            // compares against nothing.
            if (_lastPx.TryGetValue(i, out double prev) && _lastPxTick >= 0 && _lastPxTick != now
                && Math.Abs(price - prev) > prev * 1e-6)
            {
                // A translucent box behind the row, green for up and red for down.
                var box = Box(row, 0f, 0f, 380f, 48f, price > prev
                    ? new Color(0.45f, 0.88f, 0.42f, 0.30f) : new Color(1f, 0.38f, 0.32f, 0.30f));
                // Placed first among the row's children, so it draws behind the labels.
                box.transform.SetAsFirstSibling();
                // The flash lasts 1.3 s with a peak alpha of 0.3. Animate fades and destroys it.
                _flashes.Add((box, 0f, 1.3f, 0.30f));
            }
            // The price is stored whether or not the row flashed.
            _lastPx[i] = price;
        }

        /// <summary>Start rolling the detail price toward a new market price.</summary>
        private static void SetPrice(double p, bool listed)
        {
            // Unlisted stocks show a dash and no roll. _pxSel is still updated so the next listed
            // stock jumps straight to its price.
            if (!listed) { _dPrice.text = "—"; _pxT = 1f; _pxSel = _sel; _dPrice.color = Beige; return; }
            // Selecting another stock jumps straight to its price. An unchanged price with no roll
            // running does nothing.
            if (_pxSel != _sel || (_pxT >= 1f && Math.Abs(p - _pxTo) < 1e-9))
            {
                if (_pxSel != _sel) { _pxSel = _sel; _pxTo = p; _pxT = 1f; _dPrice.text = Price(p); _dPrice.color = Beige; }
                return;
            }
            // A roll already heading to this price keeps going.
            if (Math.Abs(p - _pxTo) < 1e-9) return;
            // A new target starts from the value currently shown. Rolling from 10 to 12 halfway
            // shows 11.75, so a new price of 13 rolls on from 11.75.
            _pxFrom = _pxT < 1f ? _pxFrom + (_pxTo - _pxFrom) * (1f - Mathf.Pow(1f - _pxT, 3f)) : _pxTo;
            _pxFlash = p > _pxTo ? Green : Red;
            _pxTo = p;
            // Restarts the roll toward the new price with the direction colour.
            _pxT = 0f;
        }

        // ========================= World Pulse page ====================

        private const float GaugeW = 300f;
        /// <summary>
        /// Pulse tab containers, refilled by RefreshPulse.
        /// </summary>
        private static RectTransform _chronicle, _chainList, _influence;
        /// <summary>
        /// Help overlay, toggled by the "How does it work?" button.
        /// </summary>
        private static GameObject _help;
        private static Text _pulseSummary;

        /// <summary>
        /// World-event colours and amplitudes waiting for the next ECG beats, at most eight queued.
        /// </summary>
        private static readonly List<(Color32 col, float amp)> _spikes = new List<(Color32, float)>();
        /// <summary>
        /// Last price drawn for each stock index, used by FlashRow to detect moves.
        /// </summary>
        private static readonly Dictionary<int, double> _lastPx = new Dictionary<int, double>();
        /// <summary>
        /// Tick of the last drawn quote list. FlashRow flashes only when the current tick differs
        /// from it.
        /// </summary>
        private static long _lastPxTick = -1;
        /// <summary>
        /// Real time each world record arrived, keyed by record id, so the chronicle can pulse new
        /// rows for six seconds.
        /// </summary>
        private static readonly Dictionary<int, float> _arrived = new Dictionary<int, float>();
        private static readonly Image[] _gFill = new Image[WorldRules.IdxCount];
        private static readonly Text[] _gValue = new Text[WorldRules.IdxCount], _gHint = new Text[WorldRules.IdxCount];
        /// <summary>
        /// Shown values glide toward the target values in AnimatePulse.
        /// </summary>
        private static readonly float[] _gShown = new float[WorldRules.IdxCount], _gTarget = new float[WorldRules.IdxCount];
        /// <summary>
        /// Influence bars with their target widths, rebuilt by RefreshPulse and animated by
        /// AnimatePulse.
        /// </summary>
        private static readonly List<(Image bar, float target, bool neg)> _infBars =
            new List<(Image, float, bool)>();
        /// <summary>
        /// Fading highlight boxes: quote-row flashes and chronicle arrivals share this list.
        /// </summary>
        private static readonly List<(Image row, float t, float life, float peak)> _flashes =
            new List<(Image, float, float, float)>();

        /// <summary>
        /// Subscribes to new world records. Each call adds another handler, so records would be
        /// counted once per call.
        /// </summary>
        internal static void InitPulse()
        {
            WorldLedger.OnNewRecords += recs =>
            {
                foreach (var r in recs)
                {
                    // The arrival time lets ChronicleRow pulse the new row even after the list is
                    // rebuilt.
                    _arrived[r.Id] = Time.realtimeSinceStartup;
                    ColorUtility.TryParseHtmlString(WorldText.Color(r), out var c);
                    // Spike amplitude grows with the event's largest impact, capped at 8%, and
                    // maps to 0.3..1.0: an impact of 0.04 gives 0.65.
                    float amp = Mathf.Clamp01((float)(WorldText.MaxImpact(r) / 0.08)) * 0.7f + 0.3f;
                    // At most eight spikes wait. Later events beyond that are not queued.
                    if (_spikes.Count < 8) _spikes.Add(((Color32)c, amp));
                }
                // The arrival map is cleared completely once it exceeds 400 entries.
                if (_arrived.Count > 400) _arrived.Clear();
                // New records mark the window dirty, so the next frame refreshes the open tab.
                _dirty = true;
            };
        }

        private static void BuildPulseTab(Transform t)
        {
            float left = 28f, wide = 560f;
            Label(t, T("Пульс мира", "World Pulse"), left, 104f, 300f, 30f, 22, Gold, TextAnchor.MiddleLeft);
            Btn(t, T("Как это работает?", "How does it work?"), left + 360f, 104f, 200f, 30f, () =>
            {
                // The button toggles the help overlay.
                if (_help != null) _help.SetActive(!_help.activeSelf);
            });
            // Event counts, or the sync message before the chronicle has arrived.
            _pulseSummary = Label(t, "", left, 134f, wide, 22f, 13, Grey, TextAnchor.MiddleLeft);

            Box(t, left, 160f, wide, 96f, new Color(0f, 0f, 0f, 0.45f));
            var ecg = new GameObject("ecg", typeof(RectTransform), typeof(RawImage));
            Place(ecg, t, left, 160f, wide, 96f);
            // A 300×56 texture, stretched over the 560×96 box.
            var ct = new Texture2D(EcgW, EcgH, TextureFormat.RGBA32, false);
            ct.filterMode = FilterMode.Bilinear; ct.wrapMode = TextureWrapMode.Clamp;
            _ecgTex = ct;
            ecg.GetComponent<RawImage>().texture = _ecgTex;
            ecg.GetComponent<RawImage>().raycastTarget = false;
            // Start from a flat line.
            for (int x = 0; x < EcgW; x++) { _ecgY[x] = 28f; _ecgCol[x] = new Color32(110, 200, 255, 255); }
            // The pulse rate label in the ECG's top-right corner.
            _ecgLabel = Label(t, "", left + 8f, 162f, wide - 16f, 20f, 12, Grey, TextAnchor.UpperRight);
            // Four gauges: a track that fills with the world index's percentage.
            for (int i = 0; i < WorldRules.IdxCount; i++)
            {
                // Four gauge rows, 46 px apart from y 266, each with name, track, fill, value and
                // a hint line.
                float y = 266f + i * 46;
                ColorUtility.TryParseHtmlString(WorldText.IdxHex[i], out Color col);
                Label(t, IsRu ? WorldText.IdxRu[i] : WorldText.IdxEn[i], left, y, 120f, 20f, 15, col, TextAnchor.MiddleLeft);
                Box(t, left + 125f, y + 3f, GaugeW, 14f, new Color(0f, 0f, 0f, 0.45f));
                // The fill starts empty and grows toward the gauge value in AnimatePulse.
                _gFill[i] = Box(t, left + 125f, y + 3f, 0f, 14f, col);   // width follows the gauge value
                _gValue[i] = Label(t, "0", left + 125f + GaugeW + 8f, y, 60f, 20f, 15, Beige, TextAnchor.MiddleLeft);
                _gHint[i] = Label(t, "", left + 125f, y + 20f, wide - 125f, 20f, 11, Grey, TextAnchor.UpperLeft);
            }

            Label(t, T("Цепочки событий: одно тянет за собой другое", "Event chains: one thing leads to another"), left, 452f, wide, 24f, 16, Gold, TextAnchor.MiddleLeft);
            // Open event chains with progress and time left.
            _chainList = Scroll(t, left, 478f, wide, 276f);

            float lx = 612f, lw = 560f;
            Label(t, T("Летопись мира", "World chronicle"), lx, 104f, lw, 30f, 18, Gold, TextAnchor.MiddleLeft);
            // Chronicle on the right, influence bars below it.
            _chronicle = Scroll(t, lx, 134f, lw, 402f);
            Label(t, T("Насколько мир сейчас двигает цены", "How much the world moves prices right now"), lx, 544f, lw, 24f, 16, Gold, TextAnchor.MiddleLeft);
            // A plain container with no scroll: at most eight 22 px influence rows fit.
            _influence = Place(new GameObject("influence", typeof(RectTransform)), t, lx, 570f, lw, 184f);

            // Help overlay over the right column.
            _help = new GameObject("help", typeof(RectTransform), typeof(Image));
            // The overlay covers the whole right column and starts hidden.
            Place(_help, t, lx - 6f, 102f, lw + 12f, 652f);
            _help.GetComponent<Image>().color = new Color(0.07f, 0.05f, 0.035f, 0.97f);
            Label(_help.transform, HelpText(), 14f, 10f, lw - 16f, 632f, 13, Beige, TextAnchor.UpperLeft);
            Btn(_help.transform, "X", lw - 34f, 6f, 36f, 30f, () => _help.SetActive(false));
            _help.SetActive(false);
        }

        private static string HelpText()
        {
            // T picks the Russian or English text, depending on the language.
            return T(
@"<color=#ffc850><size=16>Как мир двигает рынок</size></color>
Всё, что вы делаете в мире, попадает в общую летопись. Её ведёт хост, поэтому у всех игроков одни и те же события и одни и те же цены.

<color=#ffc850>Кто кого двигает</color>
· Убиваете тварей — падают их «компании»: грейдварфы — GREY, тролли — TROL, нежить — DRGR, фулинги — FULN...
· Гибнете сами — растут те, кто вас убил, и Драугр-Ипотека.
· Строите — растут GREY и TROL. Копаете руду — HALD и DVRG. Плаваете — SERP. Пьёте медовуху — MEAD. Тратите у торговцев — их бумаги.
· Набег: виновники растут, все бегут в облигации ODIN. Отбились без потерь — виновники обваливаются.
· Босс повержен — его сторона рушится, рынок празднует. Первое открытие биома — новые рынки.

<color=#ffc850>Индексы мира</color>
Угроза, Процветание, Экспансия и Слава копят ваши дела и медленно остывают (за полтора дня наполовину). Пока индекс высокий, он держит свои бумаги выше или ниже.

<color=#ffc850>Честность</color>
· Мелкие дела дают маленькую премию, которая быстро тает: накрутить акцию беготнёй нельзя. След надолго оставляют только крупные события.
· Новость доходит до биржи на следующем тике. До этого торги затронутыми бумагами на паузе.
· Налог на инсайд: если ты открыл сделку и в течение суток сам вызвал событие, которое сдвинуло эту бумагу в твою пользу на 2% и больше, Хальдор заберёт половину прибыли.",
@"<color=#ffc850><size=16>How the world moves the market</size></color>
Everything you do in the world goes into a shared chronicle kept by the host, so every player sees the same events and the same prices.

<color=#ffc850>What moves what</color>
· Kill creatures and their 'companies' fall: greydwarfs GREY, trolls TROL, undead DRGR, fulings FULN...
· Die, and your killers rise, along with Draugr Mortgage.
· Building lifts GREY and TROL, mining HALD and DVRG, sailing SERP, mead MEAD, spending at a trader that trader's stock.
· A raid lifts the raiders and sends everyone into ODIN bonds. Repel it without losses and the raiders crash.
· A boss kill crashes its side and the market celebrates. The first visit to a biome opens new markets.

<color=#ffc850>World indices</color>
Threat, Prosperity, Expansion and Glory build up from your deeds and cool down slowly (half in 1.5 days). While an index is high it holds its stocks up or down.

<color=#ffc850>Fairness</color>
· Small deeds give a small premium that fades fast: you can't pump a stock by grinding. Only big events leave a lasting mark.
· News reaches the exchange on the next tick; until then the affected stocks are halted.
· Insider tax: if you opened a trade and within a day caused an event that moved that stock your way by 2% or more, Haldor takes half the profit.");
        }

        private static void RefreshPulse(Market m, long now)
        {
            var recs = WorldData.Records;
            // World index values at the current tick, one per gauge.
            var idx = WorldRules.IndexAt(recs, (int)now);
            for (int i = 0; i < WorldRules.IdxCount; i++)
            {
                // Gauge percentage from the index value.
                _gTarget[i] = (float)WorldRules.Gauge(idx[i]);
                // tanh squashes the index into −1..1, so the premium never runs past its
                // configured maximum.
                double strength = Math.Tanh(idx[i] / WorldRules.IdxScale);
                var hint = WorldRules.IndexPremium[i].Select(p =>
                {
                    string who = p.Item1 == "*" ? T("рынок", "market") : p.Item1;
                    // The premium shown for each named stock or the market is exp(premium ×
                    // strength) − 1. A premium of 0.1 at strength 0.5 shows +5.1%.
                    double pct = Math.Exp(p.Item2 * strength) - 1;
                    return who + " " + Pct(pct, true);
                });
                _gHint[i].text = T("сейчас: ", "now: ") + string.Join(" · ", hint);
            }

            // Records within the last Market.Day ticks, up to now.
            int today = recs.Count(x => x.Tick > now - Market.Day && x.Tick <= now);
            _pulseSummary.text = WorldData.Synced
                ? T($"Событий за сутки: {today} · всего в летописи: {recs.Count}", $"Events in the last day: {today} · in the chronicle: {recs.Count}")
                : T("Летопись синхронизируется с хостом...", "Syncing the chronicle with the host...");

            // Chronicle, newest first; chain records are placed under their parent.
            Clear(_chronicle);
            // y is the running height. rows counts top-level records only, capped at 60.
            float y = 0f; int rows = 0;
            var children = new Dictionary<int, List<WorldRecord>>();
            // Chain records with a cause are grouped under that parent's id.
            foreach (var r in recs) if (r.Kind == WKind.Chain && r.Cause >= 0)
                { if (!children.TryGetValue(r.Cause, out var l)) children[r.Cause] = l = new List<WorldRecord>(); l.Add(r); }
            // Newest top-level records first. Each is followed by its chain children, indented.
            for (int i = recs.Count - 1; i >= 0 && rows < 60; i--)
            {
                var r = recs[i];
                // Children are drawn only under their parent, never as top-level rows.
                if (r.Kind == WKind.Chain && r.Cause >= 0) continue;           // placed under its parent
                y = ChronicleRow(r, now, y, 0); rows++;
                if (children.TryGetValue(r.Id, out var kids))
                    foreach (var kid in kids) y = ChronicleRow(kid, now, y, 1);
            }
            if (rows == 0)
            {
                Label(_chronicle, T("Пока тихо. Сходи в лес, построй что-нибудь или выйди в море, и мир откликнется.",
                    "All quiet so far. Go into the forest, build something or set sail, and the world will answer."), 10f, 8f, 520f, 50f, 14, Grey, TextAnchor.UpperLeft);
                // Reserves height for the placeholder text.
                y = 60f;
            }
            _chronicle.sizeDelta = new Vector2(_chronicle.sizeDelta.x, Math.Max(40f, y));

            // Open chains, soonest deadline first.
            Clear(_chainList);
            y = 0f;
            // Open chains at the current tick, shown soonest deadline first.
            var chains = WorldRules.Chains(recs, (int)now, false);
            foreach (var ch in chains.OrderBy(c => c.Deadline))
            {
                var row = Row(_chainList, y, 64f, RowA);
                double left = m.SecondsUntilTick(ch.Deadline);
                Label(row, "<color=#c88cff>" + WorldText.ChainName(ch.Type) + "</color>: " + WorldText.ChainGoal(ch),
                    10f, 2f, 400f, 22f, 15, Beige, TextAnchor.MiddleLeft);
                Label(row, T("осталось ", "left ") + Mmss(left), 400f, 2f, 140f, 22f, 13, Grey, TextAnchor.MiddleRight);
                Box(row, 10f, 26f, GaugeW, 10f, new Color(0f, 0f, 0f, 0.5f));
                // Progress fraction Have/Need, clamped to 0..1 for the bar.
                float frac = Mathf.Clamp01((float)(ch.Have / ch.Need));
                Box(row, 10f, 26f, GaugeW * frac, 10f, new Color(0.78f, 0.55f, 1f, 0.95f));
                // Progress as whole numbers. Have is rounded down.
                Label(row, Num(Math.Floor(ch.Have), "0") + " / " + Num(ch.Need, "0"), 318f, 20f, 90f, 22f, 13, Beige, TextAnchor.MiddleLeft);
                Label(row, T("если успеете: ", "if you make it: ") + WorldText.ChainReward(ch), 10f, 40f, 540f, 22f, 12, Grey, TextAnchor.MiddleLeft);
                y += 66f;
            }
            if (chains.Count == 0)
            {
                Label(_chainList, T("Открытых цепочек нет. Они появляются сами: после смерти, набега или победы мир ждёт от вас продолжения.",
                    "No open chains. They appear by themselves: after a death, a raid or a victory the world waits for your next move."), 10f, 8f, 530f, 60f, 13, Grey, TextAnchor.UpperLeft);
                // Reserves height for the longer placeholder.
                y = 70f;
            }
            _chainList.sizeDelta = new Vector2(_chainList.sizeDelta.x, Math.Max(40f, y));

            // How far the world is moving each listed name right now.
            Clear(_influence);
            // The bar list is rebuilt together with its boxes, so AnimatePulse never holds stale
            // bars.
            _infBars.Clear();
            var influences = new List<(int stock, double pct)>();
            for (int i = 0; i < Stocks.All.Count; i++)
            {
                // Index funds and unlisted stocks are skipped.
                if (!Stocks.IsListed(Stocks.All[i]) || Stocks.All[i].IsIndex) continue;
                // The world premium as a percentage move: exp(premium) − 1.
                influences.Add((i, Math.Exp(m.WorldPremium(i)) - 1));
            }
            // Moves under 0.05% are hidden. The top eight by size are shown.
            var shown = influences.Where(v => Math.Abs(v.pct) >= 0.0005).OrderByDescending(v => Math.Abs(v.pct)).Take(8).ToList();
            // Rows are 22 px. Bars grow from a centre line at x 280 and reach the 160 px maximum
            // at a 15% move.
            float rowH = 22f, track = 280f, scale = 160f;
            for (int i = 0; i < shown.Count; i++)
            {
                float ry = i * rowH;
                var inf = shown[i]; int stock = inf.stock; double pct = inf.pct;
                Label(_influence, Stocks.All[stock].Sym, 4f, ry, 60f, rowH, 13, Gold, TextAnchor.MiddleLeft);
                Box(_influence, track - scale, ry + 10f, scale * 2f, 1f, new Color(1f, 1f, 1f, 0.12f));
                Box(_influence, track - 1f, ry + 2f, 2f, rowH - 4f, new Color(1f, 1f, 1f, 0.3f));
                bool neg = pct < 0;
                // The bar's target width: a 3% move gives 32 px.
                float target = Mathf.Min(scale, (float)Math.Abs(pct) / 0.15f * scale);
                var bar = Box(_influence, track, ry + 4f, 0f, rowH - 8f, neg ? new Color(1f, 0.38f, 0.32f, 0.9f) : new Color(0.45f, 0.88f, 0.42f, 0.9f));
                // The pivot sits on the centre line: negative bars grow leftward and positive ones
                // rightward.
                bar.rectTransform.pivot = new Vector2(neg ? 1f : 0f, 1f);
                bar.rectTransform.anchoredPosition = new Vector2(track, -(ry + 4f));
                // The bar starts at zero width and glides to its target in AnimatePulse.
                _infBars.Add((bar, target, neg));
                Label(_influence, Colored(pct), track + scale + 8f, ry, 90f, rowH, 13, Beige, TextAnchor.MiddleLeft);
            }
            if (shown.Count == 0) Label(_influence, T("Мир пока не влияет на цены.", "The world isn't moving prices yet."), 4f, 4f, 520f, 24f, 13, Grey, TextAnchor.MiddleLeft);
        }

        private static float ChronicleRow(WorldRecord r, long now, float y, int indent)
        {
            // Children are slimmer, indented, tinted, with a link from the parent.
            float rowH = indent > 0 ? 50 : 56;
            // Children are 50 px, lilac-tinted and indented 26 px. Parents are 56 px and alternate
            // tints by record id parity.
            var bg = indent > 0 ? new Color(0.5f, 0.3f, 0.7f, 0.16f) : (r.Id % 2 == 0 ? RowA : RowB);
            var row = Row(_chronicle, y, rowH, bg);
            float ix = 8 + indent * 26;
            ColorUtility.TryParseHtmlString(WorldText.Color(r), out var col);
            // A coloured stripe at the left in the record's colour.
            Box(row, ix - 6f, 4f, 3f, rowH - 8f, col);
            if (indent > 0)
            {
                var link = new Color(0.78f, 0.55f, 1f, 0.8f);
                // An L-shaped link from the parent down to the child.
                Box(row, 12f, -2f, 2f, rowH / 2f + 2f, link);
                Box(row, 12f, rowH / 2f, 12f, 2f, link);
            }
            // A record stamped after the current tick reads "now".
            string when = r.Tick > now ? "<color=#ffb040>" + T("сейчас", "now") + "</color>" : Clock(r.Tick);
            Label(row, "<color=" + WorldText.Color(r) + ">" + WorldText.Tag(r) + "</color>  <color=#a89c84>" + when + "</color>",
                ix, 2f, 520 - ix, 18f, 12, Beige, TextAnchor.MiddleLeft);
            Label(row, WorldText.Headline(r), ix, 18f, 548 - ix, 18f, 13, Beige, TextAnchor.MiddleLeft);
            // Effect chips computed by WorldRules, at most four.
            Label(row, WorldText.Chips(WorldRules.Effects(r, null), 4), ix, 35f, 548 - ix, 16f, 12, Beige, TextAnchor.MiddleLeft);
            // A new arrival pulses, briefly.
            if (_arrived.TryGetValue(r.Id, out var at) && Time.realtimeSinceStartup - at < 6f)
            {
                // Recent arrivals get a flash that already counts the time since arrival, so a
                // rebuild continues the six-second pulse instead of restarting it.
                var flash = Box(row, 0f, 0f, 556f, rowH, new Color(col.r, col.g, col.b, 0.35f));
                flash.transform.SetAsFirstSibling();
                _flashes.Add((flash, Time.realtimeSinceStartup - at, 6f, 0.35f));
            }
            // Returns the y for the next row, with a 2 px gap.
            return y + rowH + 2f;
        }

        /// <summary>A small diamond at the chart's bottom edge where a world event moved
        /// the selected stock (or the whole market) by at least 0.8%.</summary>
        private static void WorldMarkers(Color32[] px, int w, int h, long from, long now, int n, int bottom)
        {
            foreach (var rec in WorldData.Records)
            {
                // Only records inside the charted window.
                if (rec.Tick < from || rec.Tick > now) continue;
                // A record counts if one of its effects hits the selected stock or the whole
                // market by at least 0.8%.
                bool moves = WorldRules.Effects(rec, null).Any(f => (f.Stock == _sel || f.Stock < 0) && Math.Abs(f.Imp) >= 0.008);
                if (!moves) continue;
                // Same column mapping as DrawChart's Col.
                int cx = n <= 1 ? w - 1 : (int)((double)((rec.Tick - from) * (w - 1)) / (n - 1));
                ColorUtility.TryParseHtmlString(WorldText.Color(rec), out Color c);
                Color32 col = c;
                // The diamond sits 5 rows above the price floor, just over the volume bars.
                int cy = bottom + 5;
                for (int dy = -3; dy <= 3; dy++)
                {
                    // Diamond of radius 3: half-width 3 − |dy| per row.
                    int half = 3 - Math.Abs(dy);
                    for (int dx = -half; dx <= half; dx++)
                        SetPx(px, w, h, cx + dx, cy + dy, col);
                }
            }
        }

        /// <summary>The world event closest to a tick that moved the selected stock.</summary>
        private static WorldRecord WorldNear(long tick, long ticksPerPixel)
        {
            // Tolerance is four pixels' worth of ticks, at least 1.
            long tol = Math.Max(1L, ticksPerPixel * 4L);
            WorldRecord best = null;
            foreach (var rec in WorldData.Records)
            {
                if (Math.Abs(rec.Tick - tick) > tol) continue;
                // Same 0.8% relevance test as the chart markers.
                bool moves = WorldRules.Effects(rec, null).Any(f => (f.Stock == _sel || f.Stock < 0) && Math.Abs(f.Imp) >= 0.008);
                if (!moves) continue;
                // Keeps the closest qualifying record. On a tie the earlier one in the list stays.
                if (best == null || Math.Abs(rec.Tick - tick) < Math.Abs(best.Tick - tick)) best = rec;
            }
            return best;
        }

        // ---- Ticker ------------------------------------------------------

        private static RectTransform _tickerText;
        private static Text _tickerLabel;
        private static float _tickerX;

        private static void BuildTicker()
        {
            // The strip is 30 px high at y 784, just under the 780 px panel, and its mask clips
            // the tape.
            var strip = new GameObject("ticker", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            Place(strip, _panel.transform, 14f, 784f, W - 28f, 30f);
            strip.GetComponent<Image>().color = new Color(0.05f, 0.04f, 0.03f, 0.92f);
            var tape = new GameObject("tape", typeof(RectTransform), typeof(Text));
            // The tape starts 4000 px wide. RefreshTicker sets its real width.
            _tickerText = Place(tape, strip.transform, 0f, 0f, 4000f, 30f);
            _tickerLabel = tape.GetComponent<Text>();
            _tickerLabel.font = GUIManager.Instance.AveriaSerifBold;
            _tickerLabel.fontSize = 15;
            _tickerLabel.supportRichText = true;
            _tickerLabel.alignment = TextAnchor.MiddleLeft;
            // The text runs in one unwrapped line. Animate scrolls it.
            _tickerLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            _tickerLabel.verticalOverflow = VerticalWrapMode.Truncate;
            _tickerLabel.raycastTarget = false;
            _tickerLabel.color = Beige;
        }

        private static void RefreshTicker(Market m, long now)
        {
            // Not drawn before BuildTicker has run.
            if (_tickerLabel == null) return;
            var parts = new List<string>();
            for (int i = 0; i < Stocks.All.Count; i++)
            {
                var s = Stocks.All[i];
                // Listed stocks only: symbol, price and 24-hour change.
                if (!Stocks.IsListed(s)) continue; // locked stocks are not shown in the tape either
                double ch = m.Change(i, now, Market.Day), p = m.Price(i, now);
                parts.Add("<color=#ffc850>" + s.Sym + "</color> " + Price(p) + " " + Colored(ch));
            }
            // The newest world cards run alongside the tape, coloured and headlined.
            var recs = WorldData.Records;
            // Then the three newest world records, with tag and headline.
            for (int i = recs.Count - 1, k = 0; i >= 0 && k < 3; i--, k++)
                parts.Add("<color=" + WorldText.Color(recs[i]) + ">" + WorldText.Tag(recs[i]) + ":</color> " + WorldText.Headline(recs[i]));
            // The separator also ends the tape, so two copies join cleanly.
            string tape = string.Join("      ·      ", parts) + "      ·      ";
            // Unchanged content returns here, so the scroll position is not disturbed.
            if (_tickerLabel.text.StartsWith(tape)) return; // no change -> scroll continues unbroken
            // Two copies end to end, matching the half-width jump in Animate.
            _tickerLabel.text = tape + tape; // doubled so the loop reset is seamless
            // Width fits the doubled text plus 20 px, at least 400 px.
            _tickerText.sizeDelta = new Vector2(Mathf.Max(400f, _tickerLabel.preferredWidth + 20f), 30f);
        }
    }
}
