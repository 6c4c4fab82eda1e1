/*
 * Decides whether a client version can read a policy schema and builds the warning shown when it
 * cannot.
 */
using System;

namespace PRILERO.Core.Policy
{
    /// <summary>Older-versions warning rule for schema-2 policy.</summary>
    public static class PolicyReaders
    {
        /// <summary>
        /// Parsed once from the codec constant.
        /// </summary>
        private static readonly Version Schema2 = Version.Parse(CategoryPolicyCodec.Schema2ReaderVersion);

        /// <summary>True when the client can read the policy: schema 1 everywhere, schema 2 from 1.2.0.</summary>
        public static bool Reads(string clientVersion, int schema)
        {
            // Unparseable versions count as readers and get no warning. Version treats a missing
            // build field as -1, so "1.2" compares below "1.2.0" and fails.
            if (schema < 2 || !Version.TryParse(clientVersion, out var version)) return true;
            return version >= Schema2;
        }

        /// <summary>The warning text, or null.</summary>
        public static string OlderClientWarning(string player, string clientVersion, int schema, bool joined)
        {
            // Null means no warning, which covers schema 1 and readers of schema 2.
            if (Reads(clientVersion, schema)) return null;
            var who = joined ? player + " joined with PRILERO " + clientVersion : player + " is connected with PRILERO " + clientVersion;
            return who + $", which can't read this server's categories file: it adds or removes categories (schema {schema}), which needs "
                + "PRILERO " + CategoryPolicyCodec.Schema2ReaderVersion + " or later. Until they update, category rules take nothing for them; "
                + "Always and Never items still work. To serve older versions, use only member lines in the file.";
        }
    }
}
