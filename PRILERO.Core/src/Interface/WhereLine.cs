using System;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// A decision report as the tooltip carries it: a short lead naming what
    /// was meant and the answer alone, kept apart so a narrow screen can trim
    /// the answer without touching the lead.
    /// </summary>
    public sealed class WhereLine : IEquatable<WhereLine>
    {
        public WhereLine(Message lead, Message answer)
        {
            // Both parts are required, because Whole, Fit and Equals read them without checks.
            Lead = lead ?? throw new ArgumentNullException("lead");
            Answer = answer ?? throw new ArgumentNullException("answer");
        }

        /// <summary>Which key, which action, which slot or group the decision is about.</summary>
        public Message Lead { get; }

        /// <summary>Where it goes or why it stays.</summary>
        public Message Answer { get; }

        /// <summary>The whole sentence, for tests and for narration.</summary>
        public Message Whole
        {
            get
            {
                return Message.Of("prilero_where_line")
                    .With("lead", Lead, Tone.Lead)
                    .With("answer", Answer);
            }
        }

        /// <summary>
        /// The sentence with its answer cut until its plain text fits; the
        /// lead is never cut. Returns the whole line when it already fits.
        /// </summary>
        public Message Fit(Func<Message, string> plain, Func<string, string> escape, int maximum = ExplanationView.MaximumText)
        {
            // One check covers both delegates, and either one missing throws under the name
            // "plain".
            if (plain == null || escape == null) throw new ArgumentNullException("plain");
            // The lead is flattened and escaped once and reused unchanged. Only the answer is ever
            // shortened.
            var lead = escape(plain(Lead));
            Message Line(string text)
            {
                return Message.Of("prilero_where_line").With("lead", lead, Tone.Lead).With("answer", text);
            }
            var answer = escape(plain(Answer));
            // The excess is measured on the whole line, lead and framing included. For example,
            // with a maximum of 160, a 190-character line and a 100-character answer, the answer
            // is cut to 70.
            var excess = plain(Line(answer)).Length - maximum;
            if (excess <= 0) return Line(answer);
            // At least one character of the answer is kept, so a lead that alone is too long still
            // yields a line over the maximum.
            return Line(RuleText.Cut(answer, Math.Max(1, answer.Length - excess)));
        }

        public bool Equals(WhereLine other)
        {
            // Equality is by the two parts, so the same text split differently between lead and
            // answer is unequal.
            return other != null && other.Lead.Equals(Lead) && other.Answer.Equals(Answer);
        }

        public override bool Equals(object obj)
        {
            return obj is WhereLine other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Lead.GetHashCode() ^ Answer.GetHashCode();
        }

        public override string ToString()
        {
            return Lead + " " + Answer;
        }
    }
}
