using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// Fills a pooled widget's hover text only while the pointer is over it.
///
/// While hovered, the shared tooltip popup is moved to the top of its root canvas and
/// made unable to take the pointer itself. Each popup instance is adopted once.
internal sealed class TipFill : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// The popup instance UITooltip shares across all its users, read through a static field by
    /// reflection. If the field is absent, Shared is null and LateUpdate does nothing.
    /// </summary>
    private static readonly FieldInfo Shared = AccessTools.DeclaredField(typeof(UITooltip), "m_tooltip");
    private static GameObject passive;

    internal Action Fill;
    private bool hovered;

    internal bool Hovered => hovered;
    public void OnPointerEnter(PointerEventData eventData) { hovered = true; Fill?.Invoke(); }
    public void OnPointerExit(PointerEventData eventData) { hovered = false; }
    /// <summary>
    /// A cell deactivated under the pointer gets no exit event, so hover is cleared here.
    /// </summary>
    private void OnDisable() { hovered = false; }

    private void LateUpdate()
    {
        if (!hovered) return;
        if (Shared?.GetValue(null) is not GameObject popup || popup == null || popup == passive) return;
        // Remembered, so each popup instance is reparented and made non-blocking once. A new
        // instance is adopted the next time a cell is hovered.
        passive = popup;
        var canvas = popup.transform.parent ? popup.transform.parent.GetComponentInParent<Canvas>()?.rootCanvas : null;
        // Keeps its world position, so moving it under the root canvas does not shift it. As the
        // canvas's last child it draws above the panel.
        if (canvas && popup.transform.parent != canvas.transform) popup.transform.SetParent(canvas.transform, true);
        popup.transform.SetAsLastSibling();
        if (!popup.GetComponent<CanvasGroup>()) popup.AddComponent<CanvasGroup>();
        // A popup that took raycasts would steal the pointer from the cell under it, fire an exit
        // and flicker.
        foreach (CanvasGroup group in popup.GetComponentsInChildren<CanvasGroup>(true))
        { group.blocksRaycasts = false; group.interactable = false; }
        foreach (Graphic graphic in popup.GetComponentsInChildren<Graphic>(true))
            graphic.raycastTarget = false;
    }
}
