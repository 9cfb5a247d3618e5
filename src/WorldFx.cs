/*
 * Turns new world ledger records into animated toast cards stacked at the top right of the front
 * GUI canvas. OnRecords, subscribed in Init, filters incoming records and queues up to 12. Update
 * builds cards from that queue while fewer than three are shown, then ages, slides, fades and
 * stacks them, destroying each after 7.8 seconds. The root object is made lazily once the front
 * canvas exists. Each card is a CanvasGroup with a background, a glow and stripe from Box, and
 * four text rows from Text.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace YggdrasilExchange
{
    internal static class WorldFx
    {
        private sealed class Card
        {
            public RectTransform Rt;
            public CanvasGroup Group;
            public Image Stripe;
            public Image Glow;
            public float Age;
            public float Slot;
        }

        private static readonly List<Card> _cards = new List<Card>();
        private static readonly List<WorldRecord> _queue = new List<WorldRecord>();
        private static GameObject _root;
        /// <summary>
        /// Real time of the last accepted Kills or Activity toast; the negative start lets the
        /// first one through.
        /// </summary>
        private static float _lastSmall = -999f;

        private const float CardW = 470f, CardH = 112f, Gap = 8f, Top = 330f;
        private const float InTime = 0.35f, Hold = 7.0f, OutTime = 0.45f;
        private const float GlowAlpha = 0.45f;

        internal static void Init()
        {
            WorldLedger.OnNewRecords += OnRecords;
        }

        private static void OnRecords(List<WorldRecord> recs)
        {
            AccountData a = AccountStore.Get();
            // A missing account does not suppress toasts; only an account with the world setting
            // off does.
            if (a != null && !a.nWorld) return;
            Market m = Market.Get();
            long now = m != null ? m.NowTick : 0L;
            foreach (WorldRecord r in recs)
            {
                if (r.Tick < now - 1) continue; // historical replay is not a notification
                if (r.Kind == WKind.Kills || r.Kind == WKind.Activity)
                {
                    // Low-impact records of these kinds are skipped, and at most one passes per 60
                    // real seconds; the window is taken even if the queue is full and the record
                    // is then dropped.
                    if (WorldText.MaxImpact(r) < 0.009 || Time.realtimeSinceStartup - _lastSmall < 60f)
                        continue;
                    _lastSmall = Time.realtimeSinceStartup;
                }
                if (_queue.Count < 12) _queue.Add(r);
            }
        }

        internal static void Update(float dt)
        {
            if (_queue.Count == 0 && _cards.Count == 0) return;
            // Until the front canvas exists nothing is built, but the queue is kept for later
            // frames.
            if (_root == null && !MakeRoot()) return;

            while (_queue.Count > 0 && _cards.Count < 3)
            {
                Card c = Make(_queue[0]);
                _queue.RemoveAt(0);
                // A failed record has already been removed, so it is lost, and building stops for
                // this frame.
                if (c == null)
                    break;
                _cards.Add(c);
            }


            // Iterates backwards so RemoveAt does not skip entries; a destroyed card object
            // compares equal to null and is pruned.
            for (int i = _cards.Count - 1; i >= 0; i--)
            {
                Card c = _cards[i];
                if (c.Rt == null) { _cards.RemoveAt(i); continue; }
                c.Age += dt;
                if (c.Age > InTime + Hold + OutTime)
                {
                    Object.Destroy(c.Rt.gameObject);
                    _cards.RemoveAt(i);
                }
            }
            for (int i = 0; i < _cards.Count; i++)
            {
                Card c = _cards[i];
                // Frame-rate independent easing: at dt 0.1 the slot moves about 63% of the way, so
                // cards glide up when one above them leaves.
                c.Slot = Mathf.Lerp(c.Slot, i, 1f - Mathf.Exp(-dt * 10f));
                float dx;
                if (c.Age < InTime)
                {
                    // Cubic ease-out: halfway through (Age 0.175) k is 0.875, so the card sits
                    // about 64 px right of its resting place at 87.5% opacity.
                    float k = 1f - Mathf.Pow(1f - c.Age / InTime, 3f);
                    dx = Mathf.Lerp(CardW + 40f, 0f, k);
                    c.Group.alpha = k;
                }
                else if (c.Age > InTime + Hold)
                {
                    // Removal runs first, so Age here is at most 7.8 and k stays between 0 and 1;
                    // squaring makes the exit accelerate.
                    float k = (c.Age - InTime - Hold) / OutTime;
                    dx = Mathf.Lerp(0f, CardW + 40f, k * k);
                    c.Group.alpha = 1f - k;
                }
                else
                {
                    dx = 0f;
                    c.Group.alpha = 1f;
                }
                // A dx of 510 puts the card fully beyond the right edge; each slot lowers the card
                // by 120 px below the 330 px top offset.
                c.Rt.anchoredPosition = new Vector2(-20f + dx, -Top - c.Slot * (CardH + Gap));

                // Stripe alpha stays between 0.65 and 1 with brief peaks, and the glow fades from
                // 0.45 to nothing within 0.75 seconds.
                float pulse = 0.65f + 0.35f * Mathf.Pow(Mathf.Abs(Mathf.Sin(c.Age * 3.2f)), 6f);
                Color sc = c.Stripe.color; sc.a = pulse; c.Stripe.color = sc;
                Color gc = c.Glow.color; gc.a = Mathf.Clamp01(GlowAlpha - c.Age * 0.6f); c.Glow.color = gc;
            }
        }

        private static bool MakeRoot()
        {
            // Returns false so Update retries on the next frame.
            if (GUIManager.CustomGUIFront == null) return false;
            _root = new GameObject("WorldPulseToasts", typeof(RectTransform));
            var rt = _root.GetComponent<RectTransform>();
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            _root.transform.SetAsLastSibling();
            return true;
        }

        private static Card Make(WorldRecord r)
        {
            try
            {
                var go = new GameObject("toast", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
                var rt = go.GetComponent<RectTransform>();
                rt.SetParent(_root.transform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.sizeDelta = new Vector2(CardW, CardH);
                rt.anchoredPosition = new Vector2(CardW + 40f, -Top);  // translated from the right by Update

                Image bg = go.GetComponent<Image>();
                bg.color = new Color(0.06f, 0.05f, 0.04f, 0.86f);
                bg.raycastTarget = false;

                CanvasGroup cg = go.GetComponent<CanvasGroup>();
                cg.alpha = 0f; cg.interactable = false; cg.blocksRaycasts = false;

                ColorUtility.TryParseHtmlString(WorldText.Color(r), out Color col);

                // The glow covers the whole card in the record's color; the stripe is a 6 px bar
                // on the left edge.
                Image glow = Box(rt, 0, 0, CardW, CardH, new Color(col.r, col.g, col.b, GlowAlpha));
                Image stripe = Box(rt, 0, 0, 6f, CardH, col);

                Market m = Market.Get();
                string react = "";
                if (m != null)
                {
                    double sec = m.SecondsUntilTick(r.Tick);
                    // Shows a countdown when the reaction is more than a second away. A closed
                    // exchange at the record's tick overrides either text, and without a market
                    // the row stays empty.
                    react = sec > 1
                        ? Texts.T("Рынок отреагирует через ~" + System.Math.Ceiling(sec) + " с · торги этими бумагами на паузе",
                                  "The market reacts in ~" + System.Math.Ceiling(sec) + " s · these stocks are halted")
                        : Texts.T("Рынок уже реагирует", "The market is reacting");
                    if (!Market.IsOpen(r.Tick))
                        react = Texts.T("Биржа закрыта: реакция будет в утреннем гэпе", "Exchange closed: the reaction will show in the morning gap");
                }

                // Rows sit at 6, 26, 66 and 88 px from the top; the last ends at 106, inside the
                // 112 px card.
                Text(rt, "<color=" + WorldText.Color(r) + ">" + Texts.T("ПУЛЬС МИРА", "WORLD PULSE") + " · " + WorldText.Tag(r) + "</color>", 16, 6, CardW - 24, 20, 13);
                Text(rt, WorldText.Headline(r), 16, 26, CardW - 24, 40, 15);
                Text(rt, WorldText.Chips(WorldRules.Effects(r, null), 4), 16, 66, CardW - 24, 20, 14);
                Text(rt, "<color=#a89c84>" + react + "</color>", 16, 88, CardW - 24, 18, 11);

                // Starting Slot at the current count places the new card at its stacking position
                // instead of easing down from the top.
                return new Card { Rt = rt, Group = cg, Stripe = stripe, Glow = glow, Slot = _cards.Count };
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("World Pulse toast failed: " + e.Message);
                return null;
            }
        }

        private static Image Box(RectTransform parent, float x, float y, float w, float h, Color c)
        {
            var go = new GameObject("box", typeof(RectTransform), typeof(Image));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            Image im = go.GetComponent<Image>();
            im.color = c;
            im.raycastTarget = false;
            return im;
        }

        private static void Text(RectTransform parent, string s, float x, float y, float w, float h, int size)
        {
            var go = new GameObject("txt", typeof(RectTransform), typeof(Text));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            Text t = go.GetComponent<Text>();
            t.font = GUIManager.Instance.AveriaSerifBold;
            t.fontSize = size;
            t.color = new Color(0.94f, 0.89f, 0.77f);
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.raycastTarget = false;
            t.text = s;
            // A 1 px dark outline offset down-right keeps text readable on any glow color.
            Outline o = go.AddComponent<Outline>();
            o.effectColor = new Color(0, 0, 0, 0.85f);
            o.effectDistance = new Vector2(1, -1);
        }
    }
}
