/*
 * Replaces a ScrollRect's built-in wheel scrolling with fixed-size jumps. Attach sets the rect's
 * scroll sensitivity to zero and adds this handler, which moves the content by Step per wheel
 * event.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace YggdrasilExchange;

internal sealed class FastScroll : MonoBehaviour, IScrollHandler
{
    internal ScrollRect Rect;
    internal float Step = 110f;
    public void OnScroll(PointerEventData e)
    {
        if (Rect == null || Rect.content == null || Rect.viewport == null) return;
        float y = e.scrollDelta.y; if (Mathf.Abs(y) < 0.0001f) return;
        var c = Rect.content;
        // The largest offset is the content height beyond the viewport. Content shorter than the
        // viewport gives 0, so it stays put.
        float max = Mathf.Max(0f, c.rect.height - Rect.viewport.rect.height);
        // A positive delta lowers y. For example, at y=50 with Step 110 the target is -60, which
        // is clamped to 0.
        float target = c.anchoredPosition.y - Mathf.Sign(y) * Step;
        c.anchoredPosition = new Vector2(c.anchoredPosition.x, Mathf.Clamp(target, 0f, max));
    }
    internal static void Attach(ScrollRect sr, float step = 110f)
    {
        sr.scrollSensitivity = 0f; // отключаем встроенный (он слишком медленный)
        var f = sr.gameObject.AddComponent<FastScroll>();
        f.Rect = sr; f.Step = step;
    }
}
