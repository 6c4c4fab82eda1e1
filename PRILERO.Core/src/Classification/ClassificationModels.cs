/*
 * Defines the immutable, validated values of the classification model: categories, the taxonomy
 * tree built from them, per-item membership and facet evidence, and facet override commands.
 * ClassificationTaxonomy takes named categories and resolves each parent from an explicit Parent
 * or the nearest dotted prefix. It then rejects cycles and adds a generated ".other" fallback
 * child under parents. Its fingerprint hashes categories in ordinal ID order, so input order does
 * not change it. Evidence and override constructors validate, deduplicate and sort their rows, so
 * equal inputs give equal, ordered lists.
 */
using System.Collections.ObjectModel;
using PRILERO.Core.Policy;
namespace PRILERO.Core.Classification{
using System;using System.Collections.Generic;using System.IO;using System.Linq;using PRILERO.Core.Catalog;
/// <summary>Bounded immutable category.</summary>
public sealed class ClassificationCategory{
 /// <summary>
 /// Rank given to generated fallback categories. WithPolicy also reuses it for policy IDs that
 /// match a generated fallback.
 /// </summary>
 internal const int OtherRank=998;
 public string Id{get;}
 public string Name{get;}
 public int DisplayRank{get;}
 public string Parent{get;}
 public bool Generated{get;}
 public ClassificationCategory(string id,string name,int displayRank,string parent=null):this(id,name,displayRank,parent,false){}
 /// <summary>
 /// Ranks must lie in 0 to 999, and a parent is validated like an ID and may not equal the
 /// category's own ID.
 /// </summary>
 private ClassificationCategory(string id,string name,int displayRank,string parent,bool generated){ClassificationValidation.Category(id);ClassificationValidation.Text(name,128);if(displayRank<0||displayRank>999)throw new ArgumentOutOfRangeException(nameof(displayRank));if(parent!=null){ClassificationValidation.Category(parent);if(parent==id)throw new ArgumentException("A category cannot be its own parent.");}Id=id;Name=name;DisplayRank=displayRank;Parent=parent;Generated=generated;}
 /// <summary>
 /// The suffix " · Other" is 8 characters, so it is appended only to names of at most 120
 /// characters, keeping the result within the 128 bound. For example, a 121-character umbrella name
 /// yields plain "Other".
 /// </summary>
 internal static ClassificationCategory Other(ClassificationCategory umbrella,string id)=>new(id,umbrella.Name.Length<=120?umbrella.Name+" · Other":"Other",OtherRank,umbrella.Id,true);
}

/// <summary>Versioned finite tree with generated fallback children.</summary>
public sealed class ClassificationTaxonomy{
 public const int MaximumNamedCategories=512;public const string OtherSuffix=".other";
 public IReadOnlyDictionary<string,ClassificationCategory> Categories{get;}
 public string Fingerprint{get;}
 /// <summary>
 /// parents maps a child ID to its parent. others maps a parent to its fallback child ID.
 /// </summary>
 private readonly Dictionary<string,string> parents=new(StringComparer.Ordinal),others=new(StringComparer.Ordinal);
 private readonly Dictionary<string,int> depths=new(StringComparer.Ordinal);
 private readonly Dictionary<string,IReadOnlyList<string>> children=new(StringComparer.Ordinal);
 /// <summary>Creates a deterministic bounded stable-ID taxonomy.</summary>
 public ClassificationTaxonomy(IEnumerable<ClassificationCategory> categories){
  // An ordinal SortedDictionary gives a fixed category order for children, depths and the
  // fingerprint.
  var list=ClassificationValidation.Bounded(categories,1024);var owned=new SortedDictionary<string,ClassificationCategory>(StringComparer.Ordinal);
  // Generated categories in the input are skipped, so fallbacks are always rebuilt here. A null
  // entry or a repeated named ID throws.
  foreach(var raw in list){if(raw==null)throw new ArgumentException("Ambiguous taxonomy category.");if(!raw.Generated&&!owned.TryAdd(raw.Id,raw))throw new ArgumentException("Ambiguous taxonomy category.");}
  if(owned.Count>MaximumNamedCategories)throw new ArgumentException("Too many taxonomy categories.");if(!owned.ContainsKey("misc"))throw new ArgumentException("Taxonomy must define the misc fallback.");
  // Without an explicit parent, the longest existing dotted prefix becomes the parent. For
  // example, "tools.hand.small" with only "tools" defined gets "tools".
  foreach(var raw in owned.Values){string parent=raw.Parent??NearestPrefix(raw.Id,owned);if(parent!=null){if(!owned.ContainsKey(parent))throw new ArgumentException("Unknown parent category: "+parent);parents.Add(raw.Id,parent);}}
  // Walking up more steps than there are categories can only happen in a cycle.
  foreach(string id in owned.Keys){int steps=0;string value=id;while(parents.TryGetValue(value,out string parent)){if(++steps>owned.Count)throw new ArgumentException("Cyclic parent category: "+id);value=parent;}}
  // Distinct parents are copied to an array first because owned and parents grow inside the loop.
  // A named "<parent>.other" is registered only if its parent is that parent; otherwise that
  // parent gets no fallback. A generated ID longer than 64 characters is not created.
  foreach(var parent in parents.Values.Distinct(StringComparer.Ordinal).ToArray()){string otherId=parent+OtherSuffix;if(owned.TryGetValue(otherId,out var existing)){if(parents.TryGetValue(otherId,out string oldParent)&&oldParent==parent)others.Add(parent,otherId);}else if(otherId.Length<=64){owned.Add(otherId,ClassificationCategory.Other(owned[parent],otherId));parents.Add(otherId,parent);others.Add(parent,otherId);}}
  // Each parent's children are stored in ordinal order.
  foreach(var group in parents.GroupBy(x=>x.Value,x=>x.Key,StringComparer.Ordinal))children.Add(group.Key,Array.AsReadOnly(group.OrderBy(x=>x,StringComparer.Ordinal).ToArray()));
  // Root categories get depth 0 and each step up adds one.
  foreach(string id in owned.Keys){int depth=0;string value=id;while(parents.TryGetValue(value,out string parent)){depth++;value=parent;}depths.Add(id,depth);}
  Categories=new ReadOnlyDictionary<string,ClassificationCategory>(owned);
  // Hashes every category, generated ones included, with its resolved parent or an empty string,
  // so a parent inferred from a prefix still affects the fingerprint.
  Fingerprint=ClassificationValidation.Hash(w=>{w.Write("prilero-taxonomy-2");w.Write(owned.Count);foreach(var raw in owned.Values){w.Write(raw.Id);w.Write(raw.Name);w.Write(raw.DisplayRank);w.Write(parents.TryGetValue(raw.Id,out string parent)?parent:"");w.Write(raw.Generated);}});
 }
 /// <summary>
 /// Tries prefixes from longest to shortest, and dot&gt;0 ignores a leading dot. For example,
 /// "a.b.c" checks "a.b" and then "a".
 /// </summary>
 private static string NearestPrefix(string id,IDictionary<string,ClassificationCategory> owned){for(int dot=id.LastIndexOf('.');dot>0;dot=id.LastIndexOf('.',dot-1)){string candidate=id[..dot];if(owned.ContainsKey(candidate))return candidate;}return null;}
 public string ParentOf(string id)=>parents.TryGetValue(id,out string parent)?parent:null;
 public IReadOnlyList<string> ChildrenOf(string id)=>children.TryGetValue(id,out var list)?list:Array.Empty<string>();
 public string OtherOf(string id)=>others.TryGetValue(id,out string other)?other:null;
 /// <summary>
 /// Returns -1 for an ID not in the taxonomy.
 /// </summary>
 public int DepthOf(string id)=>depths.TryGetValue(id,out int depth)?depth:-1;
 /// <summary>
 /// Includes the ID itself. Returns false for an unknown ID, even when ancestor equals it.
 /// </summary>
 public bool IsAncestorOrSelf(string ancestor,string id){if(!depths.ContainsKey(id))return false;for(string value=id;value!=null;value=ParentOf(value))if(StringComparer.Ordinal.Equals(value,ancestor))return true;return false;}

 /// <summary>Applies strict catalog v1 labels only; unknown, retired and generated fallback IDs remain isolated.</summary>
 public ClassificationTaxonomy WithPolicy(CategoryPolicy policy){
  if(policy==null)throw new ArgumentNullException(nameof(policy));
  // Only named categories are carried over; the rebuild regenerates fallbacks.
  var categories=Categories.Values.Where(x=>!x.Generated).ToDictionary(x=>x.Id,x=>x,StringComparer.Ordinal);
  // Existing IDs keep their rank and parent and take the policy's display name. New IDs get rank
  // 500 and no explicit parent, so their parent comes from the dotted prefix, unless the ID
  // matches a currently generated fallback, which gets OtherRank. A repeated policy ID overwrites
  // the earlier entry.
  foreach(var definition in policy.Categories)
   categories[definition.Id]=categories.TryGetValue(definition.Id,out var old)?new(definition.Id,definition.DisplayName,old.DisplayRank,old.Parent):new(definition.Id,definition.DisplayName,definition.Id.EndsWith(OtherSuffix,StringComparison.Ordinal)&&Categories.TryGetValue(definition.Id,out var generated)&&generated.Generated?ClassificationCategory.OtherRank:500);
  // Rebuilding reapplies every taxonomy check, so an invalid policy tree throws here.
  return new(categories.Values);
 }
 /// <summary>
 /// Generated fallback IDs are in Categories, so they pass this check.
 /// </summary>
 internal void Require(string id){if(!Categories.ContainsKey(id))throw new ArgumentException("Unknown/retired category: "+id);}
}

/// <summary>One reproducible membership reason.</summary>
public sealed class MembershipEvidence{public string Category{get;}public string Source{get;}public string Reason{get;}public MembershipEvidence(string category,string source,string reason){ClassificationValidation.Category(category);ClassificationValidation.Text(source,256);ClassificationValidation.Text(reason,2048);Category=category;Source=source;Reason=reason;}}
/// <summary>One reproducible facet reason.</summary>
public sealed class FacetEvidence{public string Dimension{get;}public string Value{get;}public string Source{get;}public string Reason{get;}/// <summary>False when a received raw catalog value is not known to this core. It is retained but has no filter ID.</summary>
public bool Recognized{get;}
public FacetEvidence(string dimension,string value,string source,string reason):this(dimension,value,source,reason,false){}
/// <summary>
/// The public constructor always yields Recognized true with full filter validation. Only the
/// Received path can keep an unknown value, which is checked just as text bounded at 128, and it
/// rejects the values unknown and unreadable.
/// </summary>
private FacetEvidence(string dimension,string value,string source,string reason,bool received){Recognized=!received||ClassificationFilters.IsKnownValue(dimension,value);if(Recognized)ClassificationFilters.ValidateValue(dimension,value,false);else{ClassificationValidation.Category(dimension);ClassificationValidation.Text(value,128);if(value=="unknown"||value=="unreadable")throw new ArgumentException("Unknown and unreadable are not facet values.");}ClassificationValidation.Text(source,256);ClassificationValidation.Text(reason,2048);Dimension=dimension;Value=value;Source=source;Reason=reason;}
internal static FacetEvidence Received(string dimension,string value,string source,string reason)=>new(dimension,value,source,reason,true);
}
/// <summary>Evidence for one prefab without cross-prefab global grouping.</summary>
public sealed class ItemClassificationEvidence{public string Prefab{get;}public IReadOnlyList<MembershipEvidence> Memberships{get;}public IReadOnlyList<FacetEvidence> Facets{get;}
 /// <summary>
 /// Exact duplicate rows are removed and the rest are sorted ordinally by every field, so the same
 /// evidence in any order gives identical lists. Memberships are bounded at 128 and facets at 64,
 /// and any null row throws.
 /// </summary>
 public ItemClassificationEvidence(string prefab,IEnumerable<MembershipEvidence> memberships=null,IEnumerable<FacetEvidence> facets=null){ClassificationValidation.Text(prefab,2048);Prefab=prefab;var m=ClassificationValidation.Bounded(memberships??Array.Empty<MembershipEvidence>(),128);var f=ClassificationValidation.Bounded(facets??Array.Empty<FacetEvidence>(),64);if(m.Any(x=>x==null)||f.Any(x=>x==null))throw new ArgumentException("Null evidence row.");Memberships=Array.AsReadOnly(m.GroupBy(x=>(x.Category,x.Source,x.Reason)).Select(x=>x.First()).OrderBy(x=>x.Category,StringComparer.Ordinal).ThenBy(x=>x.Source,StringComparer.Ordinal).ThenBy(x=>x.Reason,StringComparer.Ordinal).ToArray());Facets=Array.AsReadOnly(f.GroupBy(x=>(x.Dimension,x.Value,x.Source,x.Reason)).Select(x=>x.First()).OrderBy(x=>x.Dimension,StringComparer.Ordinal).ThenBy(x=>x.Value,StringComparer.Ordinal).ThenBy(x=>x.Source,StringComparer.Ordinal).ThenBy(x=>x.Reason,StringComparer.Ordinal).ToArray());}
}
/// <summary>One strict-schema facet edit. Condition dimensions have no prefab metadata and cannot be overridden.</summary>
public sealed class FacetOverride{public string Dimension{get;}public OverrideOperation Operation{get;}public IReadOnlyList<string> Values{get;}
 /// <summary>Creates a per-dimension stable-value override command.</summary>
 public FacetOverride(string dimension,OverrideOperation operation,IEnumerable<string> values){ClassificationValidation.Operation(operation);var normalized=ClassificationValidation.Bounded(values,64).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();ClassificationFilters.ValidateDimension(dimension);if(dimension=="upgraded"||dimension=="damaged"||dimension=="upgradable"||dimension=="quality")throw new ArgumentException("Item condition is current instance evidence; it has no prefab override.");foreach(string value in normalized)ClassificationFilters.ValidateValue(dimension,value,false);if(operation!=OverrideOperation.Replace&&normalized.Length==0)throw new ArgumentException("Add/remove facet override needs values.");Dimension=dimension;Operation=operation;Values=Array.AsReadOnly(normalized);}}

}
