/*
 * Turns loaded-source facts and production routes into per-item classification evidence. Build
 * keeps one bucket per catalog item, holding memberships keyed by category and facets keyed by
 * dimension and value. The first evidence for a key wins, and later duplicates are dropped without
 * charging the budget. Facet facts become facets, item-use facts become memberships through
 * Category, and conversion links add processing, cooking, brewing and mead memberships. Items
 * missing from the catalog are skipped silently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

/// <summary>
/// Maps an item-use method to its category; door-key and trader-handover share special.keys. An
/// unknown method throws, and Build calls this before checking eligibility, so even an ineligible
/// fact with an unknown method fails the build.
/// </summary>
internal static class LoadedItemSemantics { internal static string Category(string method)=>method switch{"building"=>"materials.building","planting"=>"farming","fuel"=>"materials.fuel","creature-food"=>"animal.feed","saddle"=>"animal.saddles","door-key" or "trader-handover"=>"special.keys","offering"=>"special.offerings","feast-ingredient"=>"ingredients.food","siege-ammunition"=>"ammunition","fireworks"=>"special.fireworks","payment-currency"=>"currency","epicloot-dust"=>"magic.epicloot.dust","epicloot-shards"=>"magic.epicloot.shards","epicloot-reagents"=>"magic.epicloot.reagents","epicloot-essence"=>"magic.epicloot.essence","epicloot-stones"=>"magic.epicloot.stones","epicloot-socket-materials"=>"magic.epicloot.socket-materials","epicloot-unidentified"=>"magic.epicloot.unidentified","epicloot-socket-tools"=>"magic.epicloot.socket-tools",_=>throw new InvalidDataException("Unsupported loaded item-use method: "+method)};
 internal static IReadOnlyList<ItemClassificationEvidence> Build(CatalogSnapshot catalog,IReadOnlyList<LoadedSourceFact> facts,IReadOnlyList<MaterialRoute> routes,ClassificationSourceSnapshot.ScalarBudget budget,System.Threading.CancellationToken cancellation,ICollection<string> gaps=null){var items=new SortedDictionary<string,(SortedDictionary<string,MembershipEvidence>,SortedDictionary<string,FacetEvidence>)>(StringComparer.Ordinal);(SortedDictionary<string,MembershipEvidence>,SortedDictionary<string,FacetEvidence>) Bucket(string item){if(!items.TryGetValue(item,out var bucket)){budget.Charge(item);bucket=(new SortedDictionary<string,MembershipEvidence>(StringComparer.Ordinal),new SortedDictionary<string,FacetEvidence>(StringComparer.Ordinal));items.Add(item,bucket);}return bucket;}
  // Facets are keyed as dimension:value, for example usage:fuel, and an existing key returns
  // before anything is charged.
  void Facet(string item,string dimension,string value,string source,string reason){cancellation.ThrowIfCancellationRequested();if(!catalog.Items.ContainsKey(item))return;var bucket=Bucket(item);var key=dimension+":"+value;if(bucket.Item2.ContainsKey(key))return;budget.Charge(item);budget.Charge(dimension);budget.Charge(value);budget.Charge(source);budget.Charge(reason);bucket.Item2.Add(key,new FacetEvidence(dimension,value,source,reason));}
  // The usage facet is tried even when the membership already exists, since Facet dedupes on its
  // own.
  void Member(string item,string category,string source,string reason,string usage=null){cancellation.ThrowIfCancellationRequested();if(!catalog.Items.ContainsKey(item))return;var bucket=Bucket(item);if(!bucket.Item1.ContainsKey(category)){budget.Charge(item);budget.Charge(category);budget.Charge(source);budget.Charge(reason);bucket.Item1.Add(category,new MembershipEvidence(category,source,reason));}if(usage!=null)Facet(item,"usage",usage,source,reason);}
  bool Raw(string item)=>catalog.Items.TryGetValue(item,out var fact)&&fact.Value("type") is "Material" or "Misc"&&!Edible(fact);
  // Acquisition facts become an acquisition facet valued by Method, which must be purchase,
  // production, breeding or exchange. OwnerUse facts use Method as the dimension and Detail as the
  // value. An empty Output or Route, or an unsupported pair, throws. Only eligible facts with a
  // positive Amount for catalog items are kept. Unknown filter values, and static rarity on
  // instance-rarity types, go to gaps and are skipped. Item-use facts add their category, a usage
  // facet for some methods, and magic.materials for six EpicLoot material methods or
  // equipment.tools for socket tools.
  foreach(var fact in facts){cancellation.ThrowIfCancellationRequested();if(fact.Kind is LoadedSourceFactKind.Acquisition or LoadedSourceFactKind.OwnerUse){var acquisition=fact.Kind==LoadedSourceFactKind.Acquisition;var dimension=acquisition?"acquisition":fact.Method;var value=acquisition?fact.Method:fact.Detail;if(fact.Output.Length==0||fact.Route.Length==0|| (!acquisition&&!(dimension is "mod" or "related-mod" or "construction-mod" or "rarity" or "eaten-by")) || (acquisition&&!(value is "purchase" or "production" or "breeding" or "exchange")))throw new InvalidDataException("Unsupported/incomplete loaded facet evidence.");if(fact.Eligible&&fact.Amount>0&&catalog.Items.TryGetValue(fact.Output,out var item)){if(!ClassificationFilters.IsKnownValue(dimension,value)){gaps?.Add(fact.Identity+":gap: "+dimension+" value for "+fact.Output+" is not usable; skipped");continue;}if(dimension=="rarity"&&ClassificationIndex.IsInstanceRarityType(item.Value("type"))){gaps?.Add(fact.Identity+":gap: static rarity on equipment "+fact.Output+" needs current instance evidence; skipped");continue;}Facet(fact.Output,dimension,value,Witness(fact.Identity),fact.Route);}continue;}if(fact.Kind!=LoadedSourceFactKind.ItemUse)continue;var category=Category(fact.Method);if(fact.Output.Length==0||fact.Route.Length==0)throw new InvalidDataException("Incomplete loaded item-use evidence.");if(fact.Eligible&&fact.Amount>0){var source=Witness(fact.Identity);var reason=fact.Method+(fact.Method.StartsWith("epicloot-",StringComparison.Ordinal)?" definition: ":" consumer: ")+fact.Route;string usage=fact.Method switch{"building"=>"building","planting"=>"farming","fuel"=>"fuel","creature-food"=>"feed","saddle"=>"equipment","feast-ingredient"=>"food",_=>null};Member(fact.Output,category,source,reason,usage);if(fact.Method is "epicloot-dust" or "epicloot-shards" or "epicloot-reagents" or "epicloot-essence" or "epicloot-stones" or "epicloot-socket-materials")Member(fact.Output,"magic.materials",source,reason);if(fact.Method=="epicloot-socket-tools")Member(fact.Output,"equipment.tools",source,reason);}}
  // A route is skipped whole when any link names an item outside the catalog. For smelt, cook,
  // ferment and exchange links, raw inputs and outputs join materials.processing. Cooking into
  // something edible makes the input a cooking ingredient. Fermenting into a Consumable makes the
  // input a mead base and the output a mead.
  foreach(var route in routes){cancellation.ThrowIfCancellationRequested();if(route.Inputs.Any(x=>!catalog.Items.ContainsKey(x.Input)||!catalog.Items.ContainsKey(x.Output)))continue;foreach(var x in route.Inputs){cancellation.ThrowIfCancellationRequested();if(x.Kind is "smelt" or "cook" or "ferment" or "exchange"){var source=Witness(route.Id);var reason=x.Kind+" conversion: "+x.Producer;if(Raw(x.Input))Member(x.Input,"materials.processing",source,reason,"processing");if(Raw(x.Output))Member(x.Output,"materials.processing",source,reason,"processing");var output=catalog.Items[x.Output];if(x.Kind=="cook"&&Edible(output))Member(x.Input,"ingredients.food",source,reason,"food");if(x.Kind=="ferment"&&output.Value("type")=="Consumable"){Member(x.Input,"brewing.bases",source,reason,"brewing");Member(x.Output,"meads",source,reason,"brewing");}}}}
  return Array.AsReadOnly(items.Select(item=>new ItemClassificationEvidence(item.Key,item.Value.Item1.Values,item.Value.Item2.Values)).ToArray());
  }
  /// <summary>
  /// Recognizes memberships that Build made from a feast-ingredient item-use fact, by their
  /// loaded-use source prefix and their reason prefix.
  /// </summary>
  internal static bool FeastIngredient(MembershipEvidence membership)=>membership.Category=="ingredients.food"&&membership.Source.StartsWith("loaded-use:",StringComparison.Ordinal)&&membership.Reason.StartsWith("feast-ingredient consumer: ",StringComparison.Ordinal);
  static string Witness(string id)=>"loaded-use:"+ClassificationValidation.Hash(writer=>writer.Write(id));
  /// <summary>
  /// Edible needs a positive burn time and at least one positive health, stamina or eitr value.
  /// </summary>
  static bool Edible(CatalogFact fact)=>Number(fact,"foodBurnTime")>0&&(Number(fact,"foodHealth")>0||Number(fact,"foodStamina")>0||Number(fact,"foodEitr")>0);
  /// <summary>
  /// A value that fails to parse, or is NaN or infinite, reads as 0, so it never counts as
  /// positive.
  /// </summary>
  static double Number(CatalogFact fact,string key){return double.TryParse(fact.Value(key),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)&&!double.IsNaN(value)&&!double.IsInfinity(value)?value:0;}}
