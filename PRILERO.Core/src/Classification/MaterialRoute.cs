/*
 * Describes one production route: one producer and kind making one output from 1 to 256 input
 * links, with duplicate inputs collapsed and the rest sorted by input id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification;

public sealed class MaterialRoute
{
    public string Id { get; }
    public string Output { get; }
    public bool AnyIngredient { get; }
    public IReadOnlyList<MaterialLink> Inputs { get; }
    public MaterialRoute(string id, IEnumerable<MaterialLink> inputs, bool anyIngredient = false)
    {
        Id = Identity(id);
        // Taking 257 detects an oversized list without reading all of it.
        var rows = inputs.Take(257).ToArray();
        if (rows.Length == 0 || rows.Length > 256 || rows.Any(x => x == null || !x.CarriesMaterial))
            throw new ArgumentException("A production route needs 1–256 positive enabled creation inputs.");
        Output = rows[0].Output; AnyIngredient = anyIngredient;
        if (rows.Any(x => x.Output != Output || x.Kind != rows[0].Kind || x.Producer != rows[0].Producer))
            throw new ArgumentException("A route must describe one producer, kind and output.");
        // For a repeated input, the link with the smallest Amount is kept; two wood links of 4 and
        // 2 leave the one with 2.
        Inputs = Array.AsReadOnly(rows.GroupBy(x => x.Input, StringComparer.Ordinal)
            .Select(g => g.OrderBy(x => x.Amount).First()).OrderBy(x => x.Input, StringComparer.Ordinal).ToArray());
    }
    internal static string Identity(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 2048
        ? throw new ArgumentException("Expected a nonempty bounded identity/evidence value.") : value;
}
