using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// <summary>
/// Reports that its object's <see cref="InputField"/> holds the typing, so the game's
/// own keys go quiet. The count applies while any such field has the focus.
/// </summary>
internal sealed class TypingBlock : MonoBehaviour
{
   private static int holders;

   private InputField field;
   private bool blocking;

   /// <summary>Whether any field has the typing, so the game's keys step aside.</summary>
   internal static bool Active => holders != 0;

   private void LateUpdate()
   {
      if (!field) field = GetComponent<InputField>();
      Block(field != null && field.isFocused);
   }

   private void OnDisable()
   {
      // Disabling while focused must release its share, or the count would stay above zero for
      // good.
      Block(false);
      EventSystem current = EventSystem.current;
      // Drops the selection so a hidden field doesn't keep taking keys.
      if (current && current.currentSelectedGameObject == gameObject)
         current.SetSelectedGameObject(null);
   }

   private void Block(bool state)
   {
      // Each object counts at most once, so the shared count can't drift from repeated calls with
      // the same state.
      if (blocking == state) return;
      blocking = state;
      // A static count over all fields: typing stays blocked until the last focused field lets go.
      holders += state ? 1 : -1;
      try { JotunnWidgets.BlockInput(state); }
      catch (Exception failure) when (failure is MissingMemberException or TypeLoadException)
      {
         // A Jotunn without this method: the game keeps its keys while typing.
      }
   }
}
