/*
 * Validates and freezes one catalog fact: a defined kind, a non-blank identity and up to 64
 * uniquely keyed string fields, stored in ordinal key order together with their total UTF-8 size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace PRILERO.Core.Catalog
{
    /// <summary>One normalized scalar-only catalog fact captured from a caller-owned stream.</summary>
    public sealed class CatalogFact
    {
        public CatalogFactKind Kind { get; }
        public string Identity { get; }
        public IReadOnlyDictionary<string, string> Values { get; }
        public int ScalarBytes { get; }
        public CatalogFact(CatalogFactKind kind, string identity, IEnumerable<KeyValuePair<string, string>> values)
        {
            if (!Enum.IsDefined(typeof(CatalogFactKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            Check(identity, false);
            if (values is null) throw new ArgumentNullException(nameof(values));
            SortedDictionary<string, string> map = new(StringComparer.Ordinal);
            // ScalarBytes sums the UTF-8 bytes of the identity, keys and values; identity "a" with
            // key "n" and value "é" gives 1 + 1 + 2 = 4.
            int total = Encoding.UTF8.GetByteCount(identity);
            foreach (KeyValuePair<string, string> value in values)
            {
                Check(value.Key, false); Check(value.Value, true);
                // Checked before adding, so the 65th field throws; a repeated key makes
                // SortedDictionary.Add throw instead.
                if (map.Count == 64) throw new ArgumentException("Catalog fact exceeds 64 scalar fields.");
                map.Add(value.Key, value.Value);
                total += Encoding.UTF8.GetByteCount(value.Key) + Encoding.UTF8.GetByteCount(value.Value);
            }
            Kind = kind; Identity = identity; Values = new ReadOnlyDictionary<string, string>(map); ScalarBytes = total;
        }
        /// <summary>
        /// A missing key returns an empty string, the same as a present empty value.
        /// </summary>
        public string Value(string key) => Values.TryGetValue(key, out string? result) ? result : "";
        private static void Check(string? value, bool allowEmpty)
        {
            if (value is null || value.Length > 2048 || (!allowEmpty && string.IsNullOrWhiteSpace(value)))
                throw new ArgumentException("Catalog scalar must be present and at most 2048 characters.");
            // Each high surrogate must be followed by a low one, which the pre-increment then
            // skips; a lone low surrogate or a trailing high surrogate throws.
            for (int i = 0; i < value.Length; i++)
            {
                if (!char.IsSurrogate(value[i])) continue;
                if (char.IsHighSurrogate(value[i]) && i + 1 != value.Length && char.IsLowSurrogate(value[++i])) continue;
                throw new ArgumentException("Catalog scalar contains invalid UTF-16.");
            }
        }
    }
}
