using UnityEngine;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// <summary>
/// A search field with a clear button that's there only while it has text.
/// </summary>
internal sealed class SearchBox(InputField field, GameObject clear)
{
   /// <summary>
   /// The field itself, for callers that read or listen to its text.
   /// </summary>
   internal InputField Field { get; } = field;

   /// <summary>Shows or hides the clear button for the text so far.</summary>
   internal bool Refresh()
   {
      bool shown = !string.IsNullOrEmpty(Field.text);
      // Returning false when the button already matches lets a caller skip work when nothing
      // changed.
      if (clear.activeSelf == shown) return false;
      clear.SetActive(shown);
      return true;
   }
}
