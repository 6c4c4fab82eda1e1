using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PRILERO.Interface;

/// <summary>
/// Tells its owner when the pointer enters or leaves its object, and reports it gone
/// when the object is disabled.
/// </summary>
internal sealed class PointerReport : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
   /// <summary>
   /// True on enter, false on exit or disable; a missing listener is allowed.
   /// </summary>
   internal Action<bool> Changed;

   public void OnPointerEnter(PointerEventData data) => Changed?.Invoke(true);
   public void OnPointerExit(PointerEventData data) => Changed?.Invoke(false);
   /// <summary>
   /// A disabled object gets no exit event, so without this the owner would keep thinking the
   /// pointer is over it.
   /// </summary>
   private void OnDisable() => Changed?.Invoke(false);
}
