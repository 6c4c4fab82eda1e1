using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface;

/// <summary>
/// A checkbox with three states: on shows the tick, partial shows a square, off shows
/// neither. An inherited state dims the tick and the label; a highlighted row's label
/// takes the found colour.
/// </summary>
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

   internal TriStateToggle(Toggle toggle, Image partial, Text label,
      Color text, Color faint, Color found)
   {
      this.toggle = toggle;
      this.partial = partial;
      this.label = label;
      this.text = text;
      this.faint = faint;
      this.found = found;
      // The tick's own colour is kept, so dimming can be undone; with no graphic, white stands in.
      mark = toggle.graphic ? toggle.graphic.color : Color.white;
      Show();
   }

   /// <summary>
   /// The state of this row, whether it's inherited (dimmed) and whether it's highlighted.
   /// </summary>
   internal void Set(CheckboxState value, bool dimmed = false, bool highlighted = false)
   {
      state = value;
      inherited = dimmed;
      marked = highlighted;
      Show();
   }

   internal GameObject Root => toggle.gameObject;
   internal Text Label => label;

   private void Show()
   {
      // Only the set state ticks the box; partial and cleared both leave it off, and partial shows
      // its own square instead.
      toggle.SetIsOnWithoutNotify(state != CheckboxState.Cleared && state != CheckboxState.Partial);
      if (toggle.graphic)
         toggle.graphic.color = inherited
            ? new Color(mark.r, mark.g, mark.b, mark.a * 0.45f) : mark;
      if (partial) partial.enabled = state == CheckboxState.Partial;
      if (label)
         label.color = marked ? found : inherited ? faint : text;
   }
}
