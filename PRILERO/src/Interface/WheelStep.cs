/*
 * Replaces the ScrollRect's own wheel scrolling with a fixed distance per notch: Attach zeroes the
 * sensitivity and stores the step, and OnScroll moves the content itself.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// Scrolls a list a fixed step per wheel notch instead of by the engine's sensitivity.
internal sealed class WheelStep : MonoBehaviour, IScrollHandler
{
    private ScrollRect scroll;
    private float step;

    internal static void Attach(ScrollRect scroll, float step)
    {
        scroll.scrollSensitivity = 0f;
        WheelStep wheel = scroll.gameObject.AddComponent<WheelStep>();
        wheel.scroll = scroll;
        wheel.step = step;
    }

    public void OnScroll(PointerEventData eventData)
    {
        float delta = eventData.scrollDelta.y;
        if (delta == 0f || !scroll || !scroll.content || !scroll.viewport) return;
        // Fractional deltas round to at least one notch, so a delta of 0.3 still moves one step
        // and 2.6 moves three.
        float notches = Mathf.Max(1f, Mathf.Round(Mathf.Abs(delta)));
        RectTransform content = scroll.content;
        // Range is zero when the content fits inside the viewport.
        float range = Mathf.Max(0f, content.rect.height - scroll.viewport.rect.height);
        float y = Mathf.Clamp(content.anchoredPosition.y - Mathf.Sign(delta) * notches * step, 0f, range);
        scroll.velocity = Vector2.zero;
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
    }
}
