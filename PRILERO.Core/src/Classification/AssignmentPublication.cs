/*
 * Pairs an authoritative assignment snapshot with its wire string. The constructor throws on null
 * for either, so both properties are always set.
 */
using System;

namespace PRILERO.Core.Classification
{
    /// <summary>A published assignment snapshot together with its wire form.</summary>
    public sealed class AssignmentPublication
    {
        public AuthoritativeAssignmentSnapshot Snapshot { get; }
        public string Wire { get; }

        public AssignmentPublication(AuthoritativeAssignmentSnapshot snapshot, string wire)
        {
            Snapshot = snapshot ?? throw new ArgumentNullException("snapshot");
            Wire = wire ?? throw new ArgumentNullException("wire");
        }
    }
}
