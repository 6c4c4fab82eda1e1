using System;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Core.Transfers;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// A decision point's answer together with the action it belongs to.
    /// <see cref="Explanation"/> is null for the empty hand, which has no
    /// decision and nothing to say about it; <see cref="Note"/> is one line
    /// kept when the view has nothing to answer with.
    /// </summary>
    public sealed class ExplanationAnswer
    {
        /// <summary>
        /// These are set only by the public constructor. Without leaves them null along with
        /// Explanation.
        /// </summary>
        readonly Func<string, ChestName> chestName;
        readonly bool azuStores;
        readonly MessageList stackKey;
        readonly Message keptReason;

        /// <summary>The decision, or null for an answer kept in a single line.</summary>
        public PlacementExplanation Explanation { get; }

        /// <summary>True when the decision is about cleanup rather than stashing.</summary>
        public bool Cleanup { get; }

        /// <summary>The line kept beside the answer.</summary>
        public Message Note { get; }

        /// <summary>
        /// The explanation with what the actions on this window mean: cleanup
        /// or stash, whether the stash mod decides instead, the stash key for
        /// the lead, and why a kept item stays put.
        /// </summary>
        public ExplanationAnswer(PlacementExplanation explanation, bool cleanup, Message note,
            Func<string, ChestName> chestName = null, bool azuStores = false, MessageList stackKey = null,
            Message keptReason = null)
        {
            // The public path requires a decision. A note-only answer must go through Without.
            Explanation = explanation ?? throw new ArgumentNullException("explanation");
            Cleanup = cleanup;
            Note = note;
            this.chestName = chestName;
            this.azuStores = azuStores;
            this.stackKey = stackKey;
            this.keptReason = keptReason;
        }

        ExplanationAnswer(Message note)
        {
            Note = note;
        }

        /// <summary>An answer kept in a single line because there is nothing to tell about.</summary>
        public static ExplanationAnswer Without(Message note)
        {
            return new ExplanationAnswer(note);
        }

        /// <summary>
        /// The snapshot's own answer about the one thing it decided, question
        /// and answer kept apart so a narrow screen can cut the answer alone.
        /// </summary>
        public WhereLine Line
        {
            get
            {
                // A note-only answer has no decision line.
                if (Explanation == null) return null;
                return ExplanationView.Tooltip(Explanation, Cleanup, chestName, azuStores, stackKey, keptReason);
            }
        }
    }

    /// <summary>
    /// The explanation the snapshot carries spoken as one line instead of a
    /// screenful: a short lead naming what was meant, then the answer alone.
    /// </summary>
    public static class ExplanationView
    {
        /// <summary>The longest tooltip line allowed on screen.</summary>
        public const int MaximumText = 160;

        /// <summary>
        /// The explanation as the tooltip says it, after a short lead naming
        /// what was meant: where the item is to go or why it stays. Identical
        /// inputs give identical text. When the stash mod decides instead, that
        /// is said as a sentence of its own.
        /// </summary>
        public static WhereLine Tooltip(PlacementExplanation explanation, bool cleanup, Func<string, ChestName> chestName = null,
            bool azuStores = false, MessageList stackKey = null, Message keptReason = null)
        {
            if (explanation == null) throw new ArgumentNullException("explanation");
            // The cleanup lead ignores the stash key. The stash lead names the key only when the
            // key list has items.
            var lead = cleanup
                ? Message.Of("prilero_where_lead_cleanup")
                : stackKey == null || stackKey.Items.Count == 0 ? Message.Of("prilero_where_lead_stash")
                : Message.Of("prilero_where_lead_stash_key").With("key", stackKey);
            // A Chest outcome without a chosen id falls to the switch below, which has no Chest
            // case, so it is said as staying without a reason.
            if (explanation.Outcome == PlacementOutcome.Goes && explanation.ChosenId != null)
            {
                // With no lookup, or a lookup that returns null, the chest becomes a nameless away
                // chest and is said as nearby.
                var name = (chestName == null ? null : chestName(explanation.ChosenId)) ?? ChestName.Away("", 0);
                // Cleaning up into the chest already open moves nothing.
                if (cleanup && name.IsOpen) return new WhereLine(lead, Message.Of("prilero_where_cleanup_stays"));
                var because = Because(explanation);
                return new WhereLine(lead, cleanup
                    ? (because == null ? Message.Of("prilero_where_cleanup_moves").With("chest", name.Said)
                        : Message.Of("prilero_where_cleanup_moves_because").With("chest", name.Said).With("because", because))
                    : (because == null ? name.Said
                        : Message.Of("prilero_where_stash_because").With("chest", name.Said).With("because", because)));
            }
            Message rule;
            switch (explanation.Outcome)
            {
                case PlacementOutcome.NoRoom:
                    rule = Message.Of("prilero_where_reason_full"); break;
                case PlacementOutcome.NoChest:
                    rule = Message.Of("prilero_where_reason_no_chest"); break;
                // Blocked with no reason reaches default, leaving the rule null.
                case PlacementOutcome.Blocked when explanation.Blocked != null:
                    rule = RunReport.Reason(explanation.Blocked.Value); break;
                case PlacementOutcome.Kept:
                    rule = keptReason ?? Message.Of("prilero_where_reason_kept"); break;
                // A chest that refuses or filters the item is said as such;
                // anything else is still loading.
                case PlacementOutcome.NotReady:
                    var blocker = explanation.Blocked;
                    // Any other blocker, none included, reads as still loading. Value is read only
                    // when the blocker is one of the two named reasons.
                    rule = blocker == RunReason.ChestRefused || blocker == RunReason.ChestFiltered
                        ? RunReport.Reason(explanation.Blocked.Value) : Message.Of("prilero_where_reason_loading");
                    break;
                case PlacementOutcome.OptedOut:
                    rule = Message.Of("prilero_where_reason_opted_out").With("option", Message.Of("prilero_cleanup_optout")); break;
                // Cut off by the chest limit: said as such rather than as a
                // judgment on the items.
                case PlacementOutcome.Skipped:
                    rule = RunReport.Reason(RunReason.ChestLimit); break;
                default: rule = null; break;
            }
            // When the stash mod stores, stash outcomes that found no place here are handed to it.
            // NoChest or a missing rule is said as having no rule.
            if (!cleanup && azuStores
                && (explanation.Outcome == PlacementOutcome.NoRoom
                    || explanation.Outcome == PlacementOutcome.NoChest
                    || explanation.Outcome == PlacementOutcome.Kept))
                return new WhereLine(lead, Message.Of("prilero_where_azu_decides")
                    .With("reason", explanation.Outcome == PlacementOutcome.NoChest || rule == null
                        ? Message.Of("prilero_where_reason_azu_no_rule") : rule));
            // Cleanup and stash each have their own staying sentence. A null rule picks the form
            // without a reason.
            if (cleanup)
                return new WhereLine(lead, rule == null ? Message.Of("prilero_where_cleanup_stays")
                    : Message.Of("prilero_where_cleanup_stays_reason").With("reason", rule));
            return new WhereLine(lead, rule == null ? Message.Of("prilero_where_stash_stays")
                : Message.Of("prilero_where_stash_stays_reason").With("reason", rule));
        }

        /// <summary>
        /// The rule the decision ran on: the category, an always rule, what the
        /// chest holds, or its filters. Null when nothing decided.
        /// </summary>
        public static Message Because(PlacementExplanation explanation)
        {
            switch (explanation.Basis)
            {
                case PlacementBasis.Category:
                    // A category basis with no category name gives no reason, so the chest is said
                    // alone.
                    return explanation.CategoryName == null ? null
                        : CategoryNames.With(Message.Of("prilero_where_because_category"), "category", explanation.CategoryName);
                case PlacementBasis.Always:
                    return Message.Of("prilero_where_because_always");
                case PlacementBasis.Holds:
                    return Message.Of("prilero_where_because_holds");
                case PlacementBasis.Filters:
                    return Message.Of("prilero_where_because_filters");
                default:
                    return null;
            }
        }
    }
}
