using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PRILERO.Interface;

/// <summary>Reports drags of a panel's drag strip, so the panel can be moved.</summary>
internal sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal Action<Vector2, Vector2, Camera> Moved;
    internal Action Ended;

    /// <summary>
    /// Nothing happens at the start; each drag step carries its own positions.
    /// </summary>
    public void OnBeginDrag(PointerEventData data)
    {
    }

    /// <summary>
    /// Start is last frame's position, end the current one, with the camera for converting both
    /// into the panel's space.
    /// </summary>
    public void OnDrag(PointerEventData data) => Moved?.Invoke(data.position - data.delta, data.position, data.pressEventCamera);

    public void OnEndDrag(PointerEventData data) => Ended?.Invoke();
}
