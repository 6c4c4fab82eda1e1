using System.Collections.Generic;
namespace PRILERO.Core.Templates
{
    /// <summary>Bounded per-sender token buckets for change requests. A refusal is made
    /// before any work.</summary>
    public sealed class TemplateChangeRate
    {
        /// <summary>The capacity: one human clicking around settings.</summary>
        public const int Burst = 4;

        /// <summary>One request a second thereafter.</summary>
        public const double PerSecond = 1;
        public const int MaximumSenders = 256;

        /// <summary>
        /// Each sender maps to its remaining tokens and the time they were last counted, in the
        /// same units as now.
        /// </summary>
        readonly Dictionary<string, (double tokens, double at)> senders =
            new Dictionary<string, (double, double)>(System.StringComparer.Ordinal);

        public bool Allow(string sender, double now) {
            (double tokens, double at) state;
            if (senders.TryGetValue(sender, out var found)) {
                // Tokens refill at PerSecond for the time elapsed, capped at Burst; a clock
                // running backwards adds nothing. Example: a sender spent to 0 at 10 has min(4, 0
                // + 2.5) = 2.5 at 12.5, is granted, and keeps 1.5.
                state = (System.Math.Min(Burst, found.tokens
                    + System.Math.Max(0, now - found.at) * PerSecond), now);
            } else {
                // A full table is cleared rather than grown.
                if (senders.Count >= MaximumSenders) senders.Clear();
                // A new sender, and every sender after a clear, starts with a full burst of four.
                state = ((double)Burst, now);
            }
            // A grant needs a whole token; fractions keep accumulating across refusals.
            bool granted = state.tokens >= 1;
            // Only a granted request spends; a refused one leaves the sender waiting.
            senders[sender] = granted ? (state.tokens - 1, now) : state;
            return granted;
        }

        public void Clear() => senders.Clear();
    }

    /// <summary>The single request this desktop may have outstanding. A second send while
    /// the first is unanswered is left for the caller to report rather than queued: a
    /// queue would answer the wrong click.</summary>
    public sealed class TemplateRequestTracker
    {
        /// <summary>How long a request is watched before the daemon is judged silent.</summary>
        public const double AnswerSeconds = 10;

        ulong next;
        public TemplateChangeRequest Waiting { get; private set; }
        public double SentAt { get; private set; }

        /// <summary>
        /// Ids start at the seed but never below 1, so a fresh tracker never issues 0.
        /// </summary>
        public TemplateRequestTracker(ulong seed = 1) => next = System.Math.Max(1, seed);

        public bool Busy => Waiting != null;

        /// <summary>
        /// Each call consumes an id whether or not the request is then started.
        /// </summary>
        public ulong NextId() => next++;

        /// <summary>False while another is outstanding.</summary>
        public bool Start(TemplateChangeRequest request, double now) {
            if (request == null) throw new System.ArgumentNullException(nameof(request));
            // A second request is refused, neither queued nor replacing the first; SentAt keeps
            // the first request's time.
            if (Waiting != null) return false;
            Waiting = request;
            SentAt = now;
            return true;
        }

        /// <summary>The request a reply is about, or null for one that is not awaited: a
        /// second daemon's answer, or one to a request from before this session.</summary>
        public TemplateChangeRequest Reply(TemplateChangeReply reply) {
            // A reply with another id leaves the waiting request in place, still subject to
            // Expired.
            if (Waiting == null || Waiting.RequestId != reply.RequestId) return null;
            var answered = Waiting;
            Waiting = null;
            return answered;
        }

        /// <summary>The request whose answer never came, once. Null while the answer is
        /// awaited, and ever after.</summary>
        public TemplateChangeRequest Expired(double now) {
            // Exactly AnswerSeconds after SentAt counts as expired. Clearing Waiting here is what
            // makes a silent request reported only once.
            if (Waiting == null || now - SentAt < AnswerSeconds) return null;
            var gone = Waiting;
            Waiting = null;
            return gone;
        }

        /// <summary>
        /// Drops the waiting request without reporting it; a later reply to it returns null.
        /// </summary>
        public void Clear() => Waiting = null;
    }

    /// <summary>The daemon's half: one list, and a decision about a change someone asked
    /// for. Nothing here reads an identity or a certificate; it is handed the verified
    /// one as `by` and whether the verified subject owns the machine. The displayed name
    /// is for people and the settings page, never for authority.</summary>
    public static class TemplateServerRules
    {
        /// <summary>Applies one change by an identity the caller has verified. Only an
        /// administrator may change the list. A share records the identity that sent it;
        /// updating, renaming and deleting are refused when the template changed since
        /// the revision the sender saw.</summary>
        public static TemplateEdit Decide(TemplateList current, TemplateChangeRequest request,
            bool admin, string by, System.Func<int, int> random) {
                if (request == null) throw new System.ArgumentNullException(nameof(request));
                // An unreadable list yields Unreadable with an empty server list, ahead of the
                // admin check.
                if (current == null) {
                    return new TemplateEdit(TemplateOutcome.Unreadable,
                        TemplateList.Empty(TemplateListKind.Server), null);
                }
                // A list of another kind is a caller error and throws, unlike the refusals below,
                // which return outcomes.
                if (current.Kind != TemplateListKind.Server) {
                    throw new System.ArgumentException("Not the server's list.", nameof(current));
                }
                // Non-administrators are refused for every operation before the request's content
                // is looked at.
                if (!admin) return new TemplateEdit(TemplateOutcome.NotAdmin, current, null);
                switch (request.Operation) {
                    case TemplateOperation.Share: {
                        // A share's identity is the account that verified the request;
                        // nothing else about it is for us to trust. Control characters
                        // go, so the stored name is something that can be drawn and greped.
                        string named = new string(System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(by ?? "",
                                c => !char.IsControl(c)), 64)));
                        // The sender name is cut to its first 64 kept characters, null counting as
                        // empty. The share gets an id the list lacks and revision 1;
                        // request.Template must be non-null, which TryDecode ensures for shares.
                        return current.Add(request.Template.With(current.NewId(random),
                            null, 1, named));
                    }
                    case TemplateOperation.Update:
                        return current.Replace(request.Id, request.Template, request.Seen);
                    case TemplateOperation.Rename:
                        return current.Rename(request.Id, request.Name, request.Seen);
                    // Delete, and any operation value not listed above, lands here.
                    default:
                        return current.Delete(request.Id, request.Seen);
                }
            }

        /// <summary>The answer to a decision: the changed template and its revision, or on
        /// a refusal the requested ID and no revision.</summary>
        public static TemplateChangeReply Reply(TemplateChangeRequest request,
            TemplateEdit edit) {
                // A successful delete has no template, so its reply carries the requested id and
                // revision 0; every refusal also carries revision 0.
                return new TemplateChangeReply(request.RequestId,
                    edit.Outcome,
                    edit.Done ? edit.Template?.Id ?? request.Id : request.Id,
                    edit.Done ? edit.Template?.Revision ?? 0 : 0);
            }
    }
}
