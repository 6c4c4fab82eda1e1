/*
 * Passes pointer enter and exit on this object to Changed as true and false.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PRILERO.Interface;

/// <summary>Reports when the pointer enters or leaves its object.</summary>
internal sealed class PointerReport : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Action<bool> Changed;

    public void OnPointerEnter(PointerEventData data) => Changed?.Invoke(true);
    public void OnPointerExit(PointerEventData data) => Changed?.Invoke(false);
    /// <summary>
    /// Disabling reports false as well, so a hover state held by listeners doesn't outlive the
    /// object.
    /// </summary>
    private void OnDisable() => Changed?.Invoke(false);
}
