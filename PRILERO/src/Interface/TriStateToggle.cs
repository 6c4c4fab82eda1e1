using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface;

/// <summary>A tri-state checkbox: cleared, partial or set. The partial state shows its own image, and the label is tinted
/// for inherited and highlighted states.</summary>
internal sealed class TriStateToggle
{
    private readonly Toggle toggle;
    private readonly Image partial;
    private readonly Text label;
    private readonly Color text;
    private readonly Color faint;
    private readonly Color found;
    private readonly Color mark;
    private CheckboxState state;
    private bool inherited;
    private bool marked;

    internal TriStateToggle(Toggle toggle, Image partial, Text label, Color text, Color faint, Color found)
    {
        this.toggle = toggle;
        this.partial = partial;
        this.label = label;
        this.text = text;
        this.faint = faint;
        this.found = found;
        // The check's own tint, captured once so dimming fades from it and undimming restores it
        // exactly; white without a graphic.
        mark = toggle.graphic ? toggle.graphic.color : Color.white;
        Show();
    }

    internal GameObject Root => toggle.gameObject;
    internal Text Label => label;

    /// <summary>Shows this state. Dimmed controls fade their check and label; highlighted ones mark their label.</summary>
    internal void Set(CheckboxState value, bool dimmed = false, bool highlighted = false)
    {
        state = value;
        inherited = dimmed;
        marked = highlighted;
        Show();
    }

    private void Show()
    {
        // Without notify, so showing a state never fires the toggle's change callbacks; Partial
        // shows as unchecked plus the partial image.
        toggle.SetIsOnWithoutNotify(state == CheckboxState.Ticked);
        // Dimmed keeps 45% of the original alpha, e.g. 1 becomes 0.45.
        if (toggle.graphic) toggle.graphic.color = inherited ? new Color(mark.r, mark.g, mark.b, mark.a * 0.45f) : mark;
        if (partial) partial.enabled = state == CheckboxState.Partial;
        // Highlight wins over inherited: a marked, dimmed label still takes the found colour.
        if (label) label.color = marked ? found : inherited ? faint : text;
    }
}
