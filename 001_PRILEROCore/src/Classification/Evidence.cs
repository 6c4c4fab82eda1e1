using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification { public sealed class ItemProfileScope {
 public const string Version = "prilero-item-profile-scope-1"; public IReadOnlyDictionary<string,string> Excluded {get;} public string Fingerprint {get;} public string CatalogFingerprint {get;} public bool AcquisitionScanComplete {get;}
 ItemProfileScope(CatalogSnapshot catalog,SortedDictionary<string,string> excluded,bool complete):this(catalog.Fingerprint,excluded,complete){}
 /// <summary>
 /// The fingerprint hashes the version, the catalog fingerprint, the completeness flag, the count,
 /// and the sorted pairs. Ordinal sorting keeps the hash independent of insertion order.
 /// </summary>
 ItemProfileScope(string catalogFingerprint,SortedDictionary<string,string> excluded,bool complete){CatalogFingerprint=catalogFingerprint;Excluded=new System.Collections.ObjectModel.ReadOnlyDictionary<string,string>(excluded);AcquisitionScanComplete=complete;Fingerprint=ClassificationValidation.Hash(writer=>{writer.Write(Version);writer.Write(catalogFingerprint);writer.Write(complete);writer.Write(excluded.Count);foreach(var field in excluded){writer.Write(field.Key);writer.Write(field.Value);}});}
 /// <summary>
 /// At most 65536 observations are read. Craft inputs and drops mark both their input and output as
 /// products, which blocks NPC-internal exclusion.
 /// </summary>
 public static ItemProfileScope Build(CatalogSnapshot catalog,IEnumerable<LoadedSourceFact> observations=null,System.Threading.CancellationToken cancellation=default){if(catalog==null)throw new ArgumentNullException(nameof(catalog));var facts=ClassificationValidation.Bounded(observations??Array.Empty<LoadedSourceFact>(),65536);var product=new HashSet<string>(StringComparer.Ordinal);var def=new HashSet<string>(StringComparer.Ordinal);var npc=new HashSet<string>(StringComparer.Ordinal);var real=new HashSet<string>(StringComparer.Ordinal);var complete=false;foreach(var fact in catalog.Facts){cancellation.ThrowIfCancellationRequested();if(fact.Kind==CatalogFactKind.CraftInput||fact.Kind==CatalogFactKind.Drop){product.Add(fact.Value("input"));product.Add(fact.Value("output"));}}
 // A "complete" receipt must be the only one, have an empty Output, be eligible, and carry a
 // 64-character lowercase hex Detail. Any other form throws. A "definition" marks the item as real
 // when Amount is nonzero or Input differs from the catalog type. Coverage facts are skipped, and
 // every other fact marks both of its ends as products.
 foreach(var fact in facts){cancellation.ThrowIfCancellationRequested();if(fact==null)throw new InvalidDataException("Null scope observation.");if(fact.Kind==LoadedSourceFactKind.ProfileScope){if(fact.Method=="complete"){if(complete||fact.Output.Length!=0||!fact.Eligible||fact.Detail.Length!=64||fact.Detail.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))throw new InvalidDataException("Invalid/duplicate complete scope receipt.");complete=true;}else{if(!catalog.Items.TryGetValue(fact.Output,out var item))throw new InvalidDataException("Scope observation references an unregistered item.");if(!fact.Eligible||fact.Amount<0)throw new InvalidDataException("Invalid scope observation.");switch(fact.Method){case "preserve":product.Add(fact.Output);break;case "npc-consumer":npc.Add(fact.Output);break;case "definition":def.Add(fact.Output);if(fact.Amount!=0||fact.Input!=item.Value("type"))real.Add(fact.Output);break;default:throw new InvalidDataException("Unsupported scope observation.");}}continue;}if(fact.Kind==LoadedSourceFactKind.Coverage)continue;product.Add(fact.Output);product.Add(fact.Input);}
 // NPC-internal exclusion needs a complete receipt together with all five conditions: no icon, a
 // definition, an NPC consumer, no real definition, and no product link. Customization items are
 // excluded regardless of the receipt.
 var excluded=new SortedDictionary<string,string>(StringComparer.Ordinal);foreach(var item in catalog.Items.Values){cancellation.ThrowIfCancellationRequested();if(item.Value("type")=="Customization")excluded.Add(item.Identity,"typed-customization");else if(complete&&item.Value("hasIcon")=="False"&&def.Contains(item.Identity)&&npc.Contains(item.Identity)&&!real.Contains(item.Identity)&&!product.Contains(item.Identity))excluded.Add(item.Identity,"proven-npc-internal");}
 return new ItemProfileScope(catalog,excluded,complete);}
 /// <summary>
 /// Only "typed-customization" is accepted unconditionally. "proven-npc-internal" needs both a
 /// complete scan and a source receipt, and anything else throws.
 /// </summary>
 internal static ItemProfileScope FromServer(string catalogFingerprint,SortedDictionary<string,string> excluded,bool complete,bool hasSourceReceipt){foreach(var reason in excluded.Values)if(reason!="typed-customization"&&!(reason=="proven-npc-internal"&&complete&&hasSourceReceipt))throw new InvalidDataException("Invalid authoritative profile exclusion.");return new ItemProfileScope(catalogFingerprint,excluded,complete);}
}
/// <summary>
/// An unknown method throws, so every item-use method must be mapped here.
/// </summary>
internal static class LoadedItemSemantics { internal static string Category(string method)=>method switch{"building"=>"materials.building","planting"=>"farming","fuel"=>"materials.fuel","creature-food"=>"animal.feed","saddle"=>"animal.saddles","door-key" or "trader-handover"=>"special.keys","offering"=>"special.offerings","feast-ingredient"=>"ingredients.food","siege-ammunition"=>"ammunition","fireworks"=>"special.fireworks","payment-currency"=>"currency","epicloot-dust"=>"magic.epicloot.dust","epicloot-shards"=>"magic.epicloot.shards","epicloot-reagents"=>"magic.epicloot.reagents","epicloot-essence"=>"magic.epicloot.essence","epicloot-stones"=>"magic.epicloot.stones","epicloot-socket-materials"=>"magic.epicloot.socket-materials","epicloot-unidentified"=>"magic.epicloot.unidentified","epicloot-socket-tools"=>"magic.epicloot.socket-tools",_=>throw new InvalidDataException("Unsupported loaded item-use method: "+method)};
 /// <summary>
 /// Budget is charged once for each new item bucket. Facet and Member charge again only when they
 /// add an entry that was not already present.
 /// </summary>
 internal static IReadOnlyList<ItemClassificationEvidence> Build(CatalogSnapshot catalog,IReadOnlyList<LoadedSourceFact> facts,IReadOnlyList<MaterialRoute> routes,ClassificationSourceSnapshot.ScalarBudget budget,System.Threading.CancellationToken cancellation,ICollection<string> gaps=null){var items=new SortedDictionary<string,(SortedDictionary<string,MembershipEvidence>,SortedDictionary<string,FacetEvidence>)>(StringComparer.Ordinal);(SortedDictionary<string,MembershipEvidence>,SortedDictionary<string,FacetEvidence>) Bucket(string item){if(!items.TryGetValue(item,out var bucket)){budget.Charge(item);bucket=(new SortedDictionary<string,MembershipEvidence>(StringComparer.Ordinal),new SortedDictionary<string,FacetEvidence>(StringComparer.Ordinal));items.Add(item,bucket);}return bucket;}
  // Facets for items missing from the catalog are dropped silently. The first entry for a
  // dimension:value key wins, and later sources for that key are ignored.
  void Facet(string item,string dimension,string value,string source,string reason){cancellation.ThrowIfCancellationRequested();if(!catalog.Items.ContainsKey(item))return;var bucket=Bucket(item);var key=dimension+":"+value;if(bucket.Item2.ContainsKey(key))return;budget.Charge(item);budget.Charge(dimension);budget.Charge(value);budget.Charge(source);budget.Charge(reason);bucket.Item2.Add(key,new FacetEvidence(dimension,value,source,reason));}
  void Member(string item,string category,string source,string reason,string usage=null){cancellation.ThrowIfCancellationRequested();if(!catalog.Items.ContainsKey(item))return;var bucket=Bucket(item);if(!bucket.Item1.ContainsKey(category)){budget.Charge(item);budget.Charge(category);budget.Charge(source);budget.Charge(reason);bucket.Item1.Add(category,new MembershipEvidence(category,source,reason));}if(usage!=null)Facet(item,"usage",usage,source,reason);}
  // Raw means a Material or Misc item that is not edible.
  bool Raw(string item)=>catalog.Items.TryGetValue(item,out var fact)&&fact.Value("type") is "Material" or "Misc"&&!Edible(fact);
  // Acquisition facts use the dimension "acquisition" with Method as the value. Owner-use facts
  // use Method as the dimension and Detail as the value. Unsupported shapes throw. Unknown values,
  // and static rarity on instance-rarity types, are recorded as gaps rather than thrown. Item uses
  // take a category from the method, and some epicloot methods also add a broader category.
  foreach(var fact in facts){cancellation.ThrowIfCancellationRequested();if(fact.Kind is LoadedSourceFactKind.Acquisition or LoadedSourceFactKind.OwnerUse){var acquisition=fact.Kind==LoadedSourceFactKind.Acquisition;var dimension=acquisition?"acquisition":fact.Method;var value=acquisition?fact.Method:fact.Detail;if(fact.Output.Length==0||fact.Route.Length==0|| (!acquisition&&!(dimension is "mod" or "related-mod" or "construction-mod" or "rarity" or "eaten-by")) || (acquisition&&!(value is "purchase" or "production" or "breeding" or "exchange")))throw new InvalidDataException("Unsupported/incomplete loaded facet evidence.");if(fact.Eligible&&fact.Amount>0&&catalog.Items.TryGetValue(fact.Output,out var item)){if(!ClassificationFilters.IsKnownValue(dimension,value)){gaps?.Add(fact.Identity+":gap: "+dimension+" value for "+fact.Output+" is not usable; skipped");continue;}if(dimension=="rarity"&&ClassificationIndex.IsInstanceRarityType(item.Value("type"))){gaps?.Add(fact.Identity+":gap: static rarity on equipment "+fact.Output+" needs current instance evidence; skipped");continue;}Facet(fact.Output,dimension,value,Witness(fact.Identity),fact.Route);}continue;}if(fact.Kind!=LoadedSourceFactKind.ItemUse)continue;var category=Category(fact.Method);if(fact.Output.Length==0||fact.Route.Length==0)throw new InvalidDataException("Incomplete loaded item-use evidence.");if(fact.Eligible&&fact.Amount>0){var source=Witness(fact.Identity);var reason=fact.Method+(fact.Method.StartsWith("epicloot-",StringComparison.Ordinal)?" definition: ":" consumer: ")+fact.Route;string usage=fact.Method switch{"building"=>"building","planting"=>"farming","fuel"=>"fuel","creature-food"=>"feed","saddle"=>"equipment","feast-ingredient"=>"food",_=>null};Member(fact.Output,category,source,reason,usage);if(fact.Method is "epicloot-dust" or "epicloot-shards" or "epicloot-reagents" or "epicloot-essence" or "epicloot-stones" or "epicloot-socket-materials")Member(fact.Output,"magic.materials",source,reason);if(fact.Method=="epicloot-socket-tools")Member(fact.Output,"equipment.tools",source,reason);}}
  // A route is skipped as a whole if any of its conversions names an item outside the catalog.
  // That check makes the catalog lookup of x.Output safe. Only raw, non-edible Material or Misc
  // items receive materials.processing.
  foreach(var route in routes){cancellation.ThrowIfCancellationRequested();if(route.Inputs.Any(x=>!catalog.Items.ContainsKey(x.Input)||!catalog.Items.ContainsKey(x.Output)))continue;foreach(var x in route.Inputs){cancellation.ThrowIfCancellationRequested();if(x.Kind is "smelt" or "cook" or "ferment" or "exchange"){var source=Witness(route.Id);var reason=x.Kind+" conversion: "+x.Producer;if(Raw(x.Input))Member(x.Input,"materials.processing",source,reason,"processing");if(Raw(x.Output))Member(x.Output,"materials.processing",source,reason,"processing");var output=catalog.Items[x.Output];if(x.Kind=="cook"&&Edible(output))Member(x.Input,"ingredients.food",source,reason,"food");if(x.Kind=="ferment"&&output.Value("type")=="Consumable"){Member(x.Input,"brewing.bases",source,reason,"brewing");Member(x.Output,"meads",source,reason,"brewing");}}}}
  return Array.AsReadOnly(items.Select(item=>new ItemClassificationEvidence(item.Key,item.Value.Item1.Values,item.Value.Item2.Values)).ToArray());
  }
  internal static bool FeastIngredient(MembershipEvidence membership)=>membership.Category=="ingredients.food"&&membership.Source.StartsWith("loaded-use:",StringComparison.Ordinal)&&membership.Reason.StartsWith("feast-ingredient consumer: ",StringComparison.Ordinal);
  /// <summary>
  /// The source identity is hashed, so it is not exposed as written.
  /// </summary>
  static string Witness(string id)=>"loaded-use:"+ClassificationValidation.Hash(writer=>writer.Write(id));
  /// <summary>
  /// An item is edible only with a positive burn time and at least one positive food stat.
  /// </summary>
  static bool Edible(CatalogFact fact)=>Number(fact,"foodBurnTime")>0&&(Number(fact,"foodHealth")>0||Number(fact,"foodStamina")>0||Number(fact,"foodEitr")>0);
  /// <summary>
  /// Values that are missing, unparsable, NaN or infinite count as 0.
  /// </summary>
  static double Number(CatalogFact fact,string key){return double.TryParse(fact.Value(key),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)&&!double.IsNaN(value)&&!double.IsInfinity(value)?value:0;}}
public sealed class IncineratorConversionShape { public int Priority {get;} public bool RequireOnlyOne {get;} public IReadOnlyList<KeyValuePair<string,int>> Requirements {get;}
 /// <summary>
 /// At most MaxIncineratorRequirements+1 rows are copied, which is enough to detect an oversized
 /// list without reading all of it.
 /// </summary>
 public IncineratorConversionShape(int priority,bool requireOnlyOne,IEnumerable<KeyValuePair<string,int>> requirements){if(requirements==null)throw new ArgumentNullException(nameof(requirements));var copy=requirements.Take(LoadedProducerSemantics.MaxIncineratorRequirements+1).ToArray();if(copy.Length>LoadedProducerSemantics.MaxIncineratorRequirements||copy.Any(x=>string.IsNullOrEmpty(x.Key)))throw new ArgumentException("Invalid/oversized incinerator requirement shape.",nameof(requirements));Priority=priority;RequireOnlyOne=requireOnlyOne;Requirements=Array.AsReadOnly(copy);}
 /// <summary>
 /// A shape is safe when every amount is positive and the list is non-empty, unless RequireOnlyOne
 /// is set.
 /// </summary>
 public bool Safe=>Requirements.All(x=>x.Value>0)&&(RequireOnlyOne||Requirements.Count>0);}
public static class LoadedProducerSemantics { public const int MaxIncineratorConversions=256; public const int MaxIncineratorRequirements=256;
 /// <summary>
 /// The upper bound keeps the maximum below 2^31.
 /// </summary>
 public static bool ResourceRootSupportsExtraction(float maximum,float regeneration)=>maximum>1&&maximum<2.147483648E+09f&&regeneration>=0&&!float.IsInfinity(regeneration);
 /// <summary>
 /// Requirements are checked in list order. With RequireOnlyOne the first satisfied row returns
 /// true, and an empty list gives false. Otherwise the first missing row returns false, and an
 /// empty list gives true. A row counts only when have/row.Value is at least 1, so 3 held against a
 /// need of 4 fails. The Safe check guarantees a positive divisor.
 /// </summary>
 public static bool IncineratorFires(IncineratorConversionShape conversion,IReadOnlyDictionary<string,int> inventory){if(conversion==null||inventory==null)throw new ArgumentNullException(nameof(conversion));if(!conversion.Safe)throw new ArgumentException("Unsafe incinerator conversion.",nameof(conversion));foreach(var row in conversion.Requirements){int have;var ok=inventory.TryGetValue(row.Key,out have)&&have/row.Value>=1;if(conversion.RequireOnlyOne&&ok)return true;if(!conversion.RequireOnlyOne&&!ok)return false;}return !conversion.RequireOnlyOne;}
 /// <summary>
 /// The target is reachable only when no other conversion of equal or higher Priority also fires on
 /// the minimal inventory that satisfies the target. That inventory holds the chosen alternative
 /// row when RequireOnlyOne is set, or else every row. Duplicate keys keep the larger amount. The
 /// requirement index must be -1 for all-required conversions. Any unsafe conversion, or an empty
 /// target, yields false.
 /// </summary>
 public static bool IncineratorAlternativeReachable(IReadOnlyList<IncineratorConversionShape> conversions,int conversion,int requirement){if(conversions==null)throw new ArgumentNullException(nameof(conversions));if(conversions.Count>MaxIncineratorConversions||conversions.Any(x=>x==null)||conversions.Sum(x=>x.Requirements.Count)>MaxIncineratorRequirements)throw new ArgumentException("Invalid/oversized incinerator definition.",nameof(conversions));if(conversion<0||conversion>=conversions.Count)throw new ArgumentOutOfRangeException(nameof(conversion));var target=conversions[conversion];if((target.RequireOnlyOne?requirement<0||requirement>=target.Requirements.Count:requirement!=-1))throw new ArgumentOutOfRangeException(nameof(requirement));if(conversions.Any(x=>!x.Safe)||target.Requirements.Count==0)return false;var state=new Dictionary<string,int>(StringComparer.Ordinal);void Add(KeyValuePair<string,int> row){int old;state[row.Key]=state.TryGetValue(row.Key,out old)?Math.Max(old,row.Value):row.Value;}if(target.RequireOnlyOne)Add(target.Requirements[requirement]);else foreach(var row in target.Requirements)Add(row);for(var i=0;i<conversions.Count;i++)if(i!=conversion&&conversions[i].Priority>=target.Priority&&IncineratorFires(conversions[i],state))return false;return IncineratorFires(target,state);}
 /// <summary>
 /// A NaN chance blocks initiation, as does any chance of 1 or more.
 /// </summary>
 public static bool ProcreationInitiates(float pregnancyChance)=>!float.IsNaN(pregnancyChance)&&pregnancyChance<1;
 public static bool ProcreationCompletes(float pregnancyDuration)=>!float.IsNaN(pregnancyDuration)&&!float.IsInfinity(pregnancyDuration);
 /// <summary>
 /// Initiation costs one creature, plus one when a partner present at initiation is not counted
 /// separately. Offspring add that cost when they are the parent kind, plus one for a separate
 /// partner offspring. Example: partner present, not separate, offspring is parent gives cost 2 and
 /// children 2, so maxCreatures must exceed 4.
 /// </summary>
 public static bool ProcreationCapacity(int maxCreatures,bool partnerAtInitiation,bool separatePartner,bool offspringIsParent,bool offspringIsPartner){var cost=1+(partnerAtInitiation&&!separatePartner?1:0);var children=(offspringIsParent?cost:0)+(partnerAtInitiation&&separatePartner&&offspringIsPartner?1:0);return cost+children<maxCreatures;}
 /// <summary>
 /// A negative price yields 0. Otherwise the stack is capped at the max stack size and floored at
 /// 0.
 /// </summary>
 public static int PurchaseAmount(int stack,int maxStackSize,int price)=>price<0?0:Math.Max(0,Math.Min(stack,maxStackSize));}
}
