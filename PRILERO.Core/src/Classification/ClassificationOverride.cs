/*
 * Validates and normalizes one manual override: a match pattern with its selector, an operation,
 * and membership, primary, facet and removal edits. Every check runs in the constructor, which
 * dedupes and sorts memberships and removals in ordinal order and sorts facets by dimension. Two
 * overrides built from the same edits in a different order therefore carry identical lists.
 */
using System.Collections.ObjectModel;
using PRILERO.Core.Policy;

namespace PRILERO.Core.Classification;

/// <summary>One exact-file or wildcard manual override.</summary>
public sealed class ClassificationOverride{public string Match{get;}public string Selector{get;}public OverrideOperation Operation{get;}public IReadOnlyList<string> Memberships{get;}public string Primary{get;}public IReadOnlyList<FacetOverride> Facets{get;}public IReadOnlyList<string> Removals{get;}internal PrefabPattern Pattern{get;}
 /// <summary>Creates one deterministic manual classification correction.</summary>
 public ClassificationOverride(string match,string selector,OverrideOperation operation,IEnumerable<string> memberships,string primary=null,IEnumerable<FacetOverride> facets=null,IEnumerable<string> removals=null){
  // The pattern is built right after the operation check, so a bad match or selector throws before
  // any list is read. Replace with a primary needs that primary among the memberships, and Remove
  // may not name a primary at all. Only one edit per facet dimension is allowed. Any operation but
  // Replace must change something, while Replace with nothing passes. Example: memberships food,
  // armor, food become armor, food, and Replace with primary fish then throws because fish is not
  // among them.
  ClassificationValidation.Operation(operation);Pattern=new(match,selector);var memberList=ClassificationValidation.Bounded(memberships,256).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();foreach(string member in memberList)ClassificationValidation.Category(member);if(primary!=null)ClassificationValidation.Category(primary);if((operation==OverrideOperation.Replace&&primary!=null&&!memberList.Contains(primary,StringComparer.Ordinal))||(operation==OverrideOperation.Remove&&primary!=null))throw new ArgumentException("Replacement primary must be a member; removal cannot select a primary.");var normalizedFacets=ClassificationValidation.Bounded(facets??Array.Empty<FacetOverride>(),ClassificationFilters.Dimensions.Count);if(normalizedFacets.Any(x=>x==null)||normalizedFacets.Select(x=>x.Dimension).Distinct(StringComparer.Ordinal).Count()!=normalizedFacets.Length)throw new ArgumentException("Duplicate or null facet edit.");if(operation!=OverrideOperation.Replace&&memberList.Length==0&&primary==null&&normalizedFacets.Length==0&&!(removals?.Any()??false))throw new ArgumentException("Override must change memberships, primary or facets.");Match=match;Selector=selector;Operation=operation;Memberships=Array.AsReadOnly(memberList);Primary=primary;Facets=Array.AsReadOnly(normalizedFacets.OrderBy(x=>x.Dimension,StringComparer.Ordinal).ToArray());Removals=Array.AsReadOnly(ClassificationValidation.Bounded(removals??Array.Empty<string>(),256).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray());}
}
