using UnityEngine;
using UnityEngine.UI;

namespace PRILERO.Interface;

/// <summary>A search field with its clear button, which only shows while there's something to clear.</summary>
internal sealed class SearchBox
{
    /// <summary>
    /// Shown only while the field holds text; Refresh keeps it in step.
    /// </summary>
    private readonly GameObject clear;

    internal SearchBox(InputField field, GameObject clear)
    {
        Field = field;
        this.clear = clear;
    }

    internal InputField Field { get; }

    /// <summary>Re-checks whether there's something to clear; true when the button's visibility changed.</summary>
    internal bool Refresh()
    {
        var hasText = !string.IsNullOrEmpty(Field.text);
        // Already in step: the button is left alone and no change is reported.
        if (clear.activeSelf == hasText) return false;
        clear.SetActive(hasText);
        return true;
    }
}
