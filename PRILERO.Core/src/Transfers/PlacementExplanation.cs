/*
 * Holds the read-only result of explaining one item's placement: its outcome, chosen chest,
 * optional blocking reason, summary, and a verdict with ranking for each chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
namespace PRILERO.Core.Transfers {
 public sealed class ChestExplanation {
  public string ChestId { get; } public ChestVerdict Verdict { get; } public string Text { get; } public RankedDestination Rank { get; }
  internal ChestExplanation(string id, ChestVerdict verdict, string text, RankedDestination rank) { ChestId = id; Verdict = verdict; Text = text; Rank = rank; }
 }
 public sealed class PlacementExplanation {
  public string Prefab { get; } public PlacementOutcome Outcome { get; } public string ChosenId { get; }
  public CleanupReason? Blocked { get; } public string Summary { get; } public IReadOnlyList<ChestExplanation> Chests { get; }
  internal PlacementExplanation(string prefab, PlacementOutcome outcome, string chosen, CleanupReason? blocked, string summary,
   List<ChestExplanation> chests) { Prefab = prefab; Outcome = outcome; ChosenId = chosen; Blocked = blocked; Summary = summary; Chests = chests.AsReadOnly(); }
  /// <summary>
  /// Matches chest ids by ordinal comparison and returns the first match, or null when none
  /// matches.
  /// </summary>
  public ChestExplanation For(string chestId) { return Chests.FirstOrDefault(x => StringComparer.Ordinal.Equals(x.ChestId, chestId)); }
 }
}
