using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Templates;

namespace PRILERO.Core.Interface
{
 /// <summary>A rule lifted out of a chest to be pasted into another: its categories, words, filters and priority, and nothing that belongs to the box.</summary>
 public sealed class RuleCopy
 {
  public IReadOnlyList<string> Categories { get; }
  public IReadOnlyList<string> Unknown { get; }
  public IReadOnlyList<string> Includes { get; }
  public IReadOnlyList<string> Excludes { get; }

  /// <summary>One list of values per named filter.</summary>
  public IReadOnlyDictionary<string, IReadOnlyList<string>> Filters { get; }
  public int Priority { get; }

  /// <summary>Where the rule came from, to put in the paste's tooltip — a box's or a template's own name, or nothing at all; nothing in the copy itself depends on it.</summary>
  public string Label { get; }

  private RuleCopy(RuleEditState state, string label)
  {
   // Each list is copied into a new array, so later edits to the state leave the copy as it was.
   Categories = state.Categories.ToArray();
   Unknown = state.Unknown.ToArray();
   Includes = state.Includes.ToArray();
   Excludes = state.Excludes.ToArray();
   // Filter values are copied per dimension as well, with filter names matched ordinally.
   Filters = state.Filters.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.ToArray(), StringComparer.Ordinal);
   Priority = state.Priority;
   Label = label;
  }

  /// <summary>A template's own rule, as a copy to paste.</summary>
  internal RuleCopy(RuleTemplate template)
  {
   Categories = template.Categories.ToArray();
   // A template carries no unknown categories and no label, so its paste tooltip uses the
   // unlabelled text.
   Unknown = Array.Empty<string>();
   Includes = template.Includes.ToArray();
   Excludes = template.Excludes.ToArray();
   Filters = template.Filters.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.ToArray(), StringComparer.Ordinal);
   Priority = template.Priority;
   Label = "";
  }

  /// <summary>Only a stored rule with something in it can be copied.</summary>
  public static bool CanCopy(RuleEditState state) =>
   state != null && state.Stored && (state.Categories.Count + state.Unknown.Count + state.Includes.Count + state.Excludes.Count + state.Filters.Count != 0);

  /// <summary>The copy itself, or nothing when there is no rule to give.</summary>
  public static RuleCopy Of(RuleEditState state, string label) =>
   CanCopy(state) ? new RuleCopy(state, label ?? "") : null;

  public static Tooltip CopyTooltip(bool canCopy, int hiddenParts) => Tooltip.Of(Message.Of("prilero_copy_button"), Message.Of(canCopy
   ? (hiddenParts == 0 ? "prilero_copy_tip" : "prilero_copy_tip_hidden")
   : "prilero_copy_tip_none"));

  public static Tooltip PasteTooltip(RuleCopy copied, bool editable, bool hasRule)
  {
   var paste = Message.Of("prilero_copy_paste_button");
   if (copied == null)
    return Tooltip.Of(paste, Message.Of("prilero_copy_paste_tip_empty"));

   var given = copied.Label.Length == 0 ? Message.Of("prilero_copy_paste_tip") : Message.Of("prilero_copy_paste_tip_label").With("label", copied.Label, Tone.Label);
   // A chest that can't be edited takes the in-use warning, even when it also has a rule.
   var warning = !editable ? Message.Of("prilero_copy_paste_tip_in_use") : (hasRule ? Message.Of("prilero_copy_paste_tip_replaces") : null);

   return warning == null ? Tooltip.Of(paste, given) : Tooltip.Of(paste, MessageList.Of(ListKind.Lines, new[] {given, warning}));
  }
 }
}
