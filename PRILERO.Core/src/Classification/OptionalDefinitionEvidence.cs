using System.Globalization;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

/// <summary>
/// Turns optional-mod definition observations into owner facets: an item's origin gives "mod", a
/// piece built from it "construction-mod", a creature dropping it "related-mod", each valued with
/// the owning mod. Rows that can't be bound are counted in one gaps coverage row.
/// </summary>
public static class OptionalDefinitionEvidence
{
    public const int MaximumObservations = 16384;

    /// <summary>True when the text can be a loaded-source identity, route or subject.</summary>
    public static bool Scalar(string value)
    {
        try { ClassificationValidation.Text(value, 1024); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>A coverage row "optional:&lt;adapter&gt;:&lt;key&gt;"; control characters in the detail become '?'.</summary>
    public static LoadedSourceFact Coverage(string adapter, string key, string detail)
    {
        var text = new string((detail ?? "").Select(c => char.IsControl(c) || char.IsSurrogate(c) ? '?' : c).ToArray());
        return new LoadedSourceFact(LoadedSourceFactKind.Coverage, "optional:" + adapter + ":" + key, "", "", "", "",
            text.Length > 4096 ? text.Substring(0, 4096) : text, 1, true);
    }

    /// <summary>
    /// A capability row first; an unsupported capability gives nothing else. Observations past
    /// <see cref="MaximumObservations"/> are not read.
    /// </summary>
    public static IReadOnlyList<LoadedSourceFact> Build(CatalogSnapshot catalog, OptionalCapability capability,
        IReadOnlyList<OptionalDefinitionObservation> observations, CancellationToken cancellation)
    {
        if (catalog == null || capability == null || observations == null) throw new ArgumentNullException(nameof(catalog));
        var adapter = capability.Adapter;
        var results = new List<LoadedSourceFact> { Coverage(adapter, "capability", capability.Witness) };
        if (!capability.Supported) return results.AsReadOnly();
        int unresolved = 0, owners = 0, oversized = 0, repeated = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var observation in observations.Take(MaximumObservations))
        {
            cancellation.ThrowIfCancellationRequested();
            if (observation == null) throw new ArgumentException("Null optional definition observation.");
            var (key, dimension, subject) = observation.Kind switch
            {
                OptionalDefinitionKind.ItemOrigin => ("origin", "mod", " item registration: "),
                OptionalDefinitionKind.PieceResource => ("piece", "construction-mod", " piece resource: "),
                _ => ("drop", "related-mod", " creature drop: "),
            };
            var id = "optional:" + adapter + ":" + key + ":" + observation.Definition + ":" +
                observation.Index.ToString(CultureInfo.InvariantCulture);
            var route = adapter + subject + observation.Definition;
            if (!catalog.Items.ContainsKey(observation.Item)) unresolved++;
            else if (!ClassificationFilters.IsKnownValue(dimension, observation.Owner)) owners++;
            else if (!Scalar(id) || !Scalar(route)) oversized++;
            else if (!seen.Add(id)) repeated++;
            else results.Add(new LoadedSourceFact(LoadedSourceFactKind.OwnerUse, id, observation.Item, "", route,
                dimension, observation.Owner, observation.Amount, observation.Eligible));
        }
        results.Add(Coverage(adapter, "gaps", "unresolved=" + unresolved + "; owner-unusable=" + owners +
            "; oversized=" + oversized + "; repeated=" + repeated + "; unread=" +
            Math.Max(0, observations.Count - MaximumObservations)));
        return results.AsReadOnly();
    }
}
