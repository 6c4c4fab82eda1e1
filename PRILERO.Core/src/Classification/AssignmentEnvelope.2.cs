/*
 * Frames an assignment payload as "yae1:<32 lowercase hex session>:<sequence>:<payload>" and
 * parses it back with the same fixed offsets and payload cap, so Encode output passes Decode. The
 * receiver binds to the first session it accepts and then takes only rising sequence numbers from
 * it, until Reset unbinds it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PRILERO.Core.Classification
{
    /// <summary>Receives sequenced envelopes for authoritative assignment records.</summary>
    public sealed class AssignmentEnvelopeReceiver
    {
        public string Payload { get; private set; } = "";
        public string Diagnostic { get; private set; } = "Authoritative assignment delivery pending.";
        public bool Rejected { get; private set; }
        /// <summary>
        /// Null until an envelope is accepted; afterwards only this session is taken.
        /// </summary>
        private string session;
        /// <summary>
        /// A new sequence must exceed this one: after 5, a repeated 5 or a 4 is ignored and 6 is
        /// taken.
        /// </summary>
        private long sequence;

        public void Reset()
        {
            session = null;
            sequence = 0;
            Payload = "";
            Rejected = false;
            Diagnostic = "Authoritative assignment delivery pending.";
        }

        /// <summary>
        /// Returns false only for a well-formed envelope that is stale or from another session, and
        /// changes nothing then. True means the properties changed, to a new payload or to a
        /// rejection.
        /// </summary>
        public bool Receive(string envelope)
        {
            try
            {
                string incomingSession;
                long incomingSequence;
                string body;
                AssignmentEnvelope.Decode(
                    envelope, out incomingSession, out incomingSequence, out body);
                if (session != null && (session != incomingSession || incomingSequence <= sequence))
                    return false;
                session = incomingSession;
                sequence = incomingSequence;
                Payload = body;
                Rejected = false;
                // An empty body is an accepted withdrawal, not an error.
                Diagnostic = body.Length == 0 ? "Server withdrew authoritative assignment evidence."
                    : "Complete authoritative assignment delivery pending validation.";
                return true;
            }
            catch (InvalidDataException ex)
            {
                // Session and sequence are kept, so later envelopes are still checked against
                // them.
                Payload = "";
                Rejected = true;
                Diagnostic = "Authoritative assignment envelope rejected: " + ex.Message;
                return true;
            }
        }
    }

    public static class AssignmentEnvelope
    {
        public const string Version = "yae1";
        public const int MaximumCharacters = 699115;

        public static string Encode(string session, long sequence, string payload)
        {
            RequireSession(session);
            // 54 covers three colons, the 32-character session and 19 digits, the most a positive
            // long prints, so the result fits MaximumCharacters.
            if (sequence <= 0 || payload == null ||
                payload.Length > MaximumCharacters - Version.Length - 54)
                throw new InvalidDataException("Invalid assignment envelope sequence/payload bound.");
            return Version + ":" + session + ":" +
                sequence.ToString(CultureInfo.InvariantCulture) + ":" + payload;
        }

        public static void Decode(string envelope, out string session, out long sequence, out string payload)
        {
            if (envelope == null || envelope.Length > MaximumCharacters ||
                !envelope.StartsWith(Version + ":", StringComparison.Ordinal))
                throw new InvalidDataException("Missing, oversized or unsupported assignment envelope.");
            // With a 4-character version the session spans indexes 5 to 36 and its colon sits at
            // 37. Forty characters, a one-digit sequence and empty payload, is the shortest
            // envelope.
            if (envelope.Length < Version.Length + 36 || envelope[Version.Length + 33] != ':')
                throw new InvalidDataException("Malformed assignment envelope.");
            var end = envelope.IndexOf(':', Version.Length + 34);
            if (end < Version.Length + 35)
                throw new InvalidDataException("Malformed assignment envelope.");
            session = envelope.Substring(Version.Length + 1, 32);
            RequireSession(session);
            var raw = envelope.Substring(Version.Length + 34, end - (Version.Length + 34));
            // Signs, spaces, overflow and leading zeros all fail, so "007" is refused while "7"
            // passes.
            if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out sequence) ||
                sequence <= 0 || raw != sequence.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Invalid assignment envelope sequence.");
            // The payload may itself contain colons.
            payload = envelope.Substring(end + 1);
            if (payload.Length > MaximumCharacters - Version.Length - 54)
                throw new InvalidDataException("Assignment envelope payload bound exceeded.");
        }

        private static void RequireSession(string session)
        {
            // Uppercase hex letters fail.
            if (session == null || session.Length != 32 || session.Any(
                (c) => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))))
                throw new InvalidDataException("Invalid assignment session identity.");
        }
    }
}
