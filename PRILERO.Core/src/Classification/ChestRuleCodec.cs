/*
 * Converts chest rule sets to and from compact XML and rejects any text whose character count or
 * UTF-8 byte count exceeds 256 KiB. Serialize writes the root attributes and then include,
 * exclude, supported-rule and preserved-alternative elements, in that order and without
 * formatting. Parse reads with DTDs and external resolution disabled, checks every element against
 * an exact attribute set, and enforces count and duplicate bounds before building ChestRules.
 * Rules naming categories the taxonomy lacks go through Alternative, which keeps their full XML so
 * a later Serialize writes them back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PRILERO.Core.Classification;

/// <summary>Exact bounded UTF-8 XML codec; supported output rules round-trip byte-for-byte in order.</summary>
public static class ChestRuleCodec
{
    /// <summary>
    /// MaximumUtf8Bytes is 262144. It bounds both the character length and the encoded byte count
    /// in Bound, and it is also the reader's MaxCharactersInDocument.
    /// </summary>
    public const int SchemaVersion = 1, MaximumUtf8Bytes = 256 * 1024;
    public static string Serialize(ChestRules rules)
    {
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        // Schema is always written as "1", the only value Parse accepts. Priority uses the
        // invariant culture, so -5 becomes "-5" in any locale.
        var x = new XElement("chestRules", new XAttribute("schema", "1"), new XAttribute("state", rules.State == ChestRuleState.Configured ? "configured" : "unconfigured"),
            new XAttribute("priority", rules.Priority.ToString(CultureInfo.InvariantCulture)), new XAttribute("overflow", rules.Overflow ? "true" : "false"), new XAttribute("existingItemFallback", rules.ExistingItemFallback ? "true" : "false"));
        foreach (var include in rules.Includes) x.Add(new XElement("include", new XAttribute("prefab", include)));
        foreach (var exclude in rules.Excludes) x.Add(new XElement("exclude", new XAttribute("prefab", exclude)));
        foreach (var rule in rules.FullRules) x.Add(RuleElement(rule));
        // Preserved alternatives are re-parsed from the XML text Alternative stored, so unknown
        // categories are written back in the same element form.
        foreach (var alternative in rules.Preserved) x.Add(XElement.Parse(alternative.Xml));
        // Bound runs after the text is built, so an oversized rule set throws here instead of
        // producing text that Parse would refuse.
        var xml = x.ToString(SaveOptions.DisableFormatting); Bound(xml); return xml;
    }
    internal static string RuleXml(ClassificationFilterRule rule) => RuleElement(rule).ToString(SaveOptions.DisableFormatting);
    /// <summary>
    /// Filter dimensions with no values are omitted; Alternative writes the same shape, so
    /// supported and preserved rules share one form.
    /// </summary>
    private static XElement RuleElement(ClassificationFilterRule rule) => new("rule", rule.Categories.Select(x => new XElement("category", new XAttribute("id", x))),
        rule.Filters.Where(x => x.Value.Count != 0).Select(x => new XElement("filter", new XAttribute("dimension", x.Key), x.Value.Select(v => new XElement("value", new XAttribute("id", v))))));
    public static ChestRules Parse(string xml, ClassificationTaxonomy taxonomy)
    {
        if (xml == null) throw new ArgumentNullException(nameof(xml));
        if (taxonomy == null) throw new ArgumentNullException(nameof(taxonomy));
        Bound(xml);
        try
        {
            using var source = new StringReader(xml);
            // Comments and processing instructions are kept rather than skipped so that the node
            // checks below see them and reject the document.
            using var reader = XmlReader.Create(source, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumUtf8Bytes, IgnoreComments = false, IgnoreProcessingInstructions = false });
            var document = XDocument.Load(reader, LoadOptions.None);
            // Only elements and whitespace-only text may sit at document level, so a comment,
            // processing instruction or stray text around the root is refused.
            if (document.Nodes().Any(x => x is not XElement && (x is not XText text || !string.IsNullOrWhiteSpace(text.Value)))) throw new ArgumentException("Unsupported chest document node.");
            var root = document.Root ?? throw new ArgumentException("Missing chest document root.");
            // The root must carry exactly these five attributes, no more and no fewer.
            Element(root, "chestRules", "schema", "state", "priority", "overflow", "existingItemFallback");
            if (Attr(root, "schema") != "1") throw new ArgumentException("Unsupported chest rule schema.");
            var state = Attr(root, "state") switch { "configured" => ChestRuleState.Configured, "unconfigured" => ChestRuleState.Unconfigured, _ => throw new ArgumentException("Unknown chest rule state.") };
            // Only a leading sign is allowed: "-7" and "+7" parse, but " 7", "7.0" or a value
            // outside the int range fail.
            if (!int.TryParse(Attr(root, "priority"), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var priority)) throw new ArgumentException("Invalid chest priority.");
            var overflow = Boolean(root, "overflow"); var existing = Boolean(root, "existingItemFallback");
            var includes = new List<string>(); var excludes = new List<string>(); var rules = new List<ClassificationFilterRule>(); var alternatives = new List<ChestRuleAlternative>();
            foreach (var child in root.Elements())
            {
                if (child.Name == "include" || child.Name == "exclude")
                {
                    Element(child, child.Name.LocalName, "prefab"); Leaf(child);
                    var target = child.Name == "include" ? includes : excludes;
                    // The check comes before Add, so each of the include and exclude lists holds
                    // at most 2048 entries.
                    if (target.Count == 2048) throw new ArgumentException("Chest prefab count bound exceeded.");
                    // Duplicates are compared ordinally, so "Box" and "box" count as two different
                    // selectors.
                    var value = Attr(child, "prefab"); if (target.Contains(value, StringComparer.Ordinal)) throw new ArgumentException("Duplicate chest prefab selector."); target.Add(value);
                }
                else if (child.Name == "rule")
                {
                    // One cap of 64 covers supported rules and preserved alternatives together.
                    if (rules.Count + alternatives.Count == 64) throw new ArgumentException("Chest alternative count bound exceeded.");
                    // Alternative returns exactly one non-null half of the tuple, so each rule
                    // lands in exactly one list.
                    var alternative = ParseRule(child, taxonomy); if (alternative.supported != null) rules.Add(alternative.supported); else alternatives.Add(alternative.preserved!);
                }
                else throw new ArgumentException("Unknown chest rule element.");
            }
            return new ChestRules(taxonomy, state, rules, includes, excludes, priority, overflow, existing, alternatives);
        }
        catch (XmlException e) { throw new ArgumentException("Malformed chest rule XML.", nameof(xml), e); }
    }
    private static (ClassificationFilterRule? supported, ChestRuleAlternative? preserved) ParseRule(XElement rule, ClassificationTaxonomy taxonomy)
    {
        Element(rule, "rule");
        var categories = new List<string>(); var filters = new List<KeyValuePair<string, IEnumerable<string>>>();
        foreach (var field in rule.Elements())
        {
            // Category ids are capped at 256 per rule and compared ordinally for duplicates.
            if (field.Name == "category") { Element(field, "category", "id"); Leaf(field); if (categories.Count == 256) throw new ArgumentException($"Chest category count bound exceeded."); var id = Attr(field, "id"); if (categories.Contains(id, StringComparer.Ordinal)) throw new ArgumentException("Duplicate category link."); categories.Add(id); }
            else if (field.Name == "filter")
            {
                // The count check precedes Add, so a rule holds at most 32 filter elements.
                Element(field, "filter", "dimension"); if (filters.Count == 32) throw new ArgumentException($"Chest dimension count bound exceeded.");
                // Each filter takes at most 64 distinct value ids, and Element rejects any child
                // not named "value".
                var values = new List<string>(); foreach (var value in field.Elements()) { Element(value, "value", "id"); Leaf(value); if (values.Count == 64) throw new ArgumentException($"Chest filter choice count bound exceeded."); var id = Attr(value, "id"); if (values.Contains(id, StringComparer.Ordinal)) throw new ArgumentException("Duplicate filter choice."); values.Add(id); }
                // A filter with no values is accepted here; it disappears on output because empty
                // value lists are skipped.
                filters.Add(new(Attr(field, "dimension"), values));
            }
            else throw new ArgumentException("Unknown acceptance rule element.");
        }
        return Alternative(taxonomy, categories, filters);
    }
    /// <summary>
    /// Categories are deduplicated and sorted ordinally, so ["b","a","b"] becomes ["a","b"]. If
    /// every id is in the taxonomy, a supported rule comes back. Otherwise a preserved alternative
    /// comes back holding XML for the full sorted list, the rule over the known subset (null when
    /// none is known), the unknown ids, and the non-empty filters.
    /// </summary>
    public static (ClassificationFilterRule? supported, ChestRuleAlternative? preserved) Alternative(ClassificationTaxonomy taxonomy, IEnumerable<string> categories, IEnumerable<KeyValuePair<string, IEnumerable<string>>>? filters = null)
    {
        var ordered = ClassificationValidation.Bounded(categories, 256).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        foreach (var id in ordered) ClassificationValidation.Category(id);
        var filterArray = (filters ?? Array.Empty<KeyValuePair<string, IEnumerable<string>>>()).ToArray();
        var unknown = ordered.Where(x => !taxonomy.Categories.ContainsKey(x)).ToArray();
        // A fully known rule keeps all of its sorted categories and filters.
        if (unknown.Length == 0) return (new(taxonomy, ordered, filterArray), null);
        var supportedIds = ordered.Where(x => taxonomy.Categories.ContainsKey(x)).ToArray();
        var supported = supportedIds.Length == 0 ? null : new ClassificationFilterRule(taxonomy, supportedIds, filterArray);
        // With no known category, a rule with empty categories is still built, so the written
        // filters come from the same Filters view a supported rule would give.
        var retainedFilters = supported ?? new ClassificationFilterRule(taxonomy, Array.Empty<string>(), filterArray);
        // For known "a" and unknown "z", the XML lists both categories, while the supported rule
        // holds only "a".
        var xml = new XElement("rule", ordered.Select(x => new XElement("category", new XAttribute("id", x))), retainedFilters.Filters.Where(x => x.Value.Count != 0).Select(x => new XElement("filter", new XAttribute("dimension", x.Key), x.Value.Select(v => new XElement("value", new XAttribute("id", v)))))).ToString(SaveOptions.DisableFormatting);
        // Retained filters are keyed ordinally, so their order does not depend on input order.
        var retained = new SortedDictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var filter in retainedFilters.Filters.Where(x => x.Value.Count != 0)) retained.Add(filter.Key, filter.Value);
        return (null, new ChestRuleAlternative(xml, supported, unknown, new ReadOnlyDictionary<string, IReadOnlyList<string>>(retained)));
    }
    /// <summary>
    /// The cheap length test runs first; the strict encoder throws on lone surrogates instead of
    /// counting them.
    /// </summary>
    private static void Bound(string xml) { if (xml.Length > MaximumUtf8Bytes || Utf8.GetByteCount(xml) > MaximumUtf8Bytes) throw new ArgumentException("Chest XML byte bound exceeded."); }
    /// <summary>
    /// Callers only read attributes that Element has already required, so the attribute is present.
    /// </summary>
    private static string Attr(XElement element, string name) => element.Attribute(name)!.Value;
    /// <summary>
    /// Only the exact lowercase strings "true" and "false" are valid.
    /// </summary>
    private static bool Boolean(XElement element, string name) => Attr(element, name) switch { "true" => true, "false" => false, _ => throw new ArgumentException("Invalid chest rule boolean.") };
    private static void Element(XElement element, string name, params string[] attributes)
    {
        // Attribute names are compared by their full name, so a namespaced attribute never matches
        // a plain one.
        if (element.Name != name || element.Attributes().Any(x => !attributes.Contains(x.Name.ToString(), StringComparer.Ordinal)) || attributes.Any(x => element.Attribute(x) == null)) throw new ArgumentException("Unknown or missing chest XML attributes/elements.");
        if (element.Nodes().Any(x => x is not XElement && (x is not XText text || !string.IsNullOrWhiteSpace(text.Value)))) throw new ArgumentException("Unsupported chest XML content.");
    }
    /// <summary>
    /// Include, exclude, category and value elements must carry no child elements.
    /// </summary>
    private static void Leaf(XElement element) { if (element.HasElements) throw new ArgumentException("Unexpected nested chest XML element."); }
    /// <summary>
    /// No byte-order mark; invalid text throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
}
