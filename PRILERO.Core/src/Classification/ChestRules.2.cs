/*
 * Builds one immutable rule set for a chest. Supplied filter rules are rebuilt against a taxonomy,
 * deduplicated and sorted, then merged with sorted prefab include and exclude lists and preserved
 * alternatives into a single acceptance object. Preserved alternatives count toward acceptance
 * only when they carry an effective rule. After every other property is set, the object is
 * serialized and hashed into a fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PRILERO.Core.Classification{public sealed class ChestRules{
    public ChestRuleState State{get;} public int Priority{get;} public bool Overflow{get;} public bool ExistingItemFallback{get;}
    public IReadOnlyList<string> Includes{get;} public IReadOnlyList<string> Excludes{get;}
    public ClassificationAcceptance Acceptance{get;}
    public IReadOnlyList<ChestRuleAlternative> Preserved{get;} public IReadOnlyList<string> UnknownCategories{get;}
    public IReadOnlyList<ClassificationFilterRule> FullRules{get;} public string Fingerprint{get;}
    /// <summary>Create a deterministic effective chest rule, preserving but ignoring inactive alternatives.</summary>
    public ChestRules(ClassificationTaxonomy taxonomy,ChestRuleState state,IEnumerable<ClassificationFilterRule>? rules=null,IEnumerable<string>? includes=null,IEnumerable<string>? excludes=null,int priority=0,bool overflow=false,bool existingItemFallback=false,IEnumerable<ChestRuleAlternative>? preserved=null){
        if(taxonomy is null)throw new ArgumentNullException(nameof(taxonomy));
        if(!Enum.IsDefined(typeof(ChestRuleState),state))throw new ArgumentOutOfRangeException(nameof(state));
        var supplied=ClassificationValidation.Bounded(rules??Array.Empty<ClassificationFilterRule>(),64);
        if(supplied.Any(x=>x is null))throw new ArgumentException("Null chest acceptance rule.");
        // Each rule is rebuilt with its empty-valued filters dropped. Rules whose RuleXml text
        // matches keep only the first one seen, and the result is ordered ordinally by that text.
        var full=supplied.Select(x=>new ClassificationFilterRule(taxonomy,x.Categories,x.Filters.Where(f=>f.Value.Count!=0).Select(f=>new KeyValuePair<string,IEnumerable<string>>(f.Key,f.Value)))).GroupBy(ChestRuleCodec.RuleXml,StringComparer.Ordinal).OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.First()).ToArray();
        Includes=OwnPrefabs(includes);Excludes=OwnPrefabs(excludes);
        var preservedRules=ClassificationValidation.Bounded(preserved??Array.Empty<ChestRuleAlternative>(),64);
        if(preservedRules.Any(x=>x is null))throw new ArgumentException("Null preserved chest alternative.");
        // Alternatives with the same Xml keep only the first one seen and are sorted by it, like
        // the full rules above.
        Preserved=Array.AsReadOnly(preservedRules.GroupBy(x=>x.Xml,StringComparer.Ordinal).OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.First()).ToArray());
        // The 64 limit applies to both lists together after deduplication, so 40 full rules plus
        // 30 preserved alternatives fail even though each list is within its own bound.
        if(full.Length+Preserved.Count>64)throw new ArgumentException("Chest alternative count bound exceeded.");
        UnknownCategories=Array.AsReadOnly(Preserved.SelectMany(x=>x.UnknownCategories).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray());
        // Unconfigured chests may still carry excludes, priority and existing-item fallback, but
        // nothing that would accept items.
        if(state==ChestRuleState.Unconfigured&&(full.Length!=0||Preserved.Count!=0||Includes.Count!=0||overflow))throw new ArgumentException("Unconfigured chests cannot have positive acceptance or overflow rules.");
        if(state==ChestRuleState.Configured&&existingItemFallback)throw new ArgumentException("Existing-item fallback requires an explicitly unconfigured chest.");
        FullRules=Array.AsReadOnly(full);State=state;Priority=priority;Overflow=overflow;ExistingItemFallback=existingItemFallback;
        Acceptance=new ClassificationAcceptance(full.Concat(Preserved.Where(x=>x.Effective!=null).Select(x=>x.Effective!)),Includes,Excludes);
        // Serialize is passed this object, so it must run after all other properties are assigned;
        // Fingerprint is still unset at this point.
        var canonical=ChestRuleCodec.Serialize(this);
        Fingerprint=ClassificationValidation.Hash(w=>{w.Write("prilero-chest-rules-1");w.Write(canonical);});
    }
    /// <summary>
    /// Caps the list at 2048 entries and checks each entry's text against a 2048 bound. It then
    /// removes exact duplicates and sorts ordinally, so ["b","a","b"] becomes ["a","b"].
    /// </summary>
    static IReadOnlyList<string> OwnPrefabs(IEnumerable<string>? prefabs){var p=ClassificationValidation.Bounded(prefabs??Array.Empty<string>(),2048);foreach(var x in p)ClassificationValidation.Text(x,2048);return Array.AsReadOnly(p.Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray());}
}
/// <summary>
/// Keeps an alternative's raw XML, with an optional effective rule; Filtered is true when at least
/// one filter entry exists.
/// </summary>
public sealed class ChestRuleAlternative{
    public string Xml{get;} public ClassificationFilterRule? Effective{get;} public IReadOnlyList<string> UnknownCategories{get;} public bool Filtered=>Filters.Count!=0;
    public IReadOnlyDictionary<string,IReadOnlyList<string>> Filters{get;}
    internal ChestRuleAlternative(string xml,ClassificationFilterRule? effective,IEnumerable<string> unknown,IReadOnlyDictionary<string,IReadOnlyList<string>> filters){Xml=xml;Effective=effective;UnknownCategories=Array.AsReadOnly(unknown.ToArray());Filters=filters;}
}}
