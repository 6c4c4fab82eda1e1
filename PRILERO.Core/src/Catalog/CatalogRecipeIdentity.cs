/*
 * Gives a raw recipe and its requirements a content-derived identity: a SHA-256 digest over the
 * recipe and requirement facts, plus a counter that tells apart identical recipes added to the
 * same instance. The recipe is returned under the new identity with its old identity kept as
 * unityName, and each requirement is renamed and repointed at the new identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PRILERO.Core.Catalog
{
    /// <summary>Builds unambiguous recipe/requirement facts and duplicate-local identities.</summary>
    public sealed class CatalogRecipeIdentity
    {
        private readonly Dictionary<string, int> occurrences = new(StringComparer.Ordinal);
        public IReadOnlyList<CatalogFact> Add(CatalogFact recipe, IReadOnlyList<CatalogFact> requirements)
        {
            if (recipe is null || requirements is null) throw new ArgumentNullException(nameof(recipe));
            // Recipes that already carry unityName are refused, since Add itself adds that field.
            if (recipe.Kind != CatalogFactKind.Recipe || recipe.Values.ContainsKey("unityName") || requirements.Count > 256)
                throw new ArgumentException("Expected a raw bounded recipe definition.");
            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (CatalogFact requirement in requirements)
                if (requirement is null || requirement.Kind != CatalogFactKind.Requirement
                    || requirement.Value("recipe") != recipe.Identity || !ids.Add(requirement.Identity))
                    throw new ArgumentException("Expected distinct requirements of this recipe.");
            using SHA256 hash = SHA256.Create();
            using CryptoStream stream = new(Stream.Null, hash, CryptoStreamMode.Write);
            string identity;
            string digest;
            int duplicate;
            // BinaryWriter prefixes each string with its length and the field counts are written
            // too, so different splits of the same text cannot produce the same bytes; fields
            // arrive in ordinal key order from CatalogFact, while requirement order does change
            // the digest.
            using (BinaryWriter writer = new(stream, new UTF8Encoding(false, true), true))
            {
                writer.Write("prilero-loaded-recipe-1");
                Write(recipe);
                writer.Write(requirements.Count);
                foreach (CatalogFact requirement in requirements) Write(requirement);
                void Write(CatalogFact fact)
                {
                    writer.Write(fact.Identity);
                    writer.Write(fact.Values.Count);
                    foreach (KeyValuePair<string, string> value in fact.Values) { writer.Write(value.Key); writer.Write(value.Value); }
                }
                writer.Flush();
                // FlushFinalBlock finishes the transform so hash.Hash holds the digest of
                // everything written.
                stream.FlushFinalBlock();
                digest = BitConverter.ToString(hash.Hash!).Replace("-", "").ToLowerInvariant();
                // duplicate is 0 the first time a digest is seen, so the second identical recipe
                // gets identity recipe:<digest>:1.
                occurrences.TryGetValue(digest, out duplicate);
                identity = "recipe:" + digest + ":" + duplicate.ToString(CultureInfo.InvariantCulture);
            }
            List<CatalogFact> result = new(requirements.Count + 1)
            {
                new(CatalogFactKind.Recipe, identity, recipe.Values.Concat(new[] { new KeyValuePair<string, string>("unityName", recipe.Identity) }))
            };
            for (int i = 0; i < requirements.Count; i++)
                result.Add(new(CatalogFactKind.Requirement, identity + ":" + i.ToString(CultureInfo.InvariantCulture),
                    requirements[i].Values.Select(p => p.Key == "recipe" ? new KeyValuePair<string, string>(p.Key, identity) : p)));
            // The counter moves only after every output fact was built, so a call that throws
            // leaves it unchanged.
            occurrences[digest] = duplicate + 1;
            return result.AsReadOnly();
        }
    }
}
