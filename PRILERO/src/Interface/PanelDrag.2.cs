using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PRILERO.Interface;

/// <summary>
/// Passes a panel's drags on to its owner.
/// </summary>
internal sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
   /// <summary>The pointer before this step of the drag, where it is now, and the camera that got them.</summary>
   internal Action<Vector2, Vector2, Camera> Moved;
   internal Action Ended;

   /// <summary>
   /// Unity only sends drag events to an object that handles the start of a drag, so this stays
   /// even though it does nothing.
   /// </summary>
   public void OnBeginDrag(PointerEventData data) { }
   public void OnDrag(PointerEventData data) =>
      Moved?.Invoke(data.position - data.delta, data.position, data.pressEventCamera);
   public void OnEndDrag(PointerEventData data) => Ended?.Invoke();
}
