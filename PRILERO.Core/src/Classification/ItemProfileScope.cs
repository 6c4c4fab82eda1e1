/*
 * Decides which catalog items stay out of item profiles and fingerprints that decision. Build
 * gathers produced items from catalog craft-input and drop facts and from loaded observations. It
 * sorts profile-scope observations into definition, NPC-consumer and non-default-definition sets,
 * and accepts at most one completion receipt. It always excludes Customization items, and excludes
 * others only after a complete scan. FromServer instead takes a ready exclusion map and checks its
 * reasons; both paths end in the same constructor, which computes Fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

public sealed class ItemProfileScope {
 /// <summary>
 /// Version is hashed first, so changing it changes every Fingerprint.
 /// </summary>
 public const string Version = "prilero-item-profile-scope-1"; public IReadOnlyDictionary<string,string> Excluded {get;} public string Fingerprint {get;} public string CatalogFingerprint {get;} public bool AcquisitionScanComplete {get;}
 ItemProfileScope(CatalogSnapshot catalog,SortedDictionary<string,string> excluded,bool complete):this(catalog.Fingerprint,excluded,complete){}
 /// <summary>
 /// The hash covers the catalog fingerprint, the completeness flag and the count, then every key
 /// and reason in the dictionary's iteration order. The same exclusions iterated in another order
 /// would hash differently; Build supplies an ordinal SortedDictionary.
 /// </summary>
 ItemProfileScope(string catalogFingerprint,SortedDictionary<string,string> excluded,bool complete){CatalogFingerprint=catalogFingerprint;Excluded=new System.Collections.ObjectModel.ReadOnlyDictionary<string,string>(excluded);AcquisitionScanComplete=complete;Fingerprint=ClassificationValidation.Hash(writer=>{writer.Write(Version);writer.Write(catalogFingerprint);writer.Write(complete);writer.Write(excluded.Count);foreach(var field in excluded){writer.Write(field.Key);writer.Write(field.Value);}});}
 /// <summary>
 /// A craft-input or drop fact marks both its input and its output as produced, which later blocks
 /// the npc-internal exclusion for those items.
 /// </summary>
 public static ItemProfileScope Build(CatalogSnapshot catalog,IEnumerable<LoadedSourceFact> observations=null,System.Threading.CancellationToken cancellation=default){if(catalog==null)throw new ArgumentNullException(nameof(catalog));var facts=ClassificationValidation.Bounded(observations??Array.Empty<LoadedSourceFact>(),65536);var product=new HashSet<string>(StringComparer.Ordinal);var def=new HashSet<string>(StringComparer.Ordinal);var npc=new HashSet<string>(StringComparer.Ordinal);var real=new HashSet<string>(StringComparer.Ordinal);var complete=false;foreach(var fact in catalog.Facts){cancellation.ThrowIfCancellationRequested();if(fact.Kind==CatalogFactKind.CraftInput||fact.Kind==CatalogFactKind.Drop){product.Add(fact.Value("input"));product.Add(fact.Value("output"));}}
 // A complete receipt must be the only one, be eligible, have an empty Output and carry a
 // 64-character Detail of 0-9 and a-f. Other profile-scope observations need a catalog item,
 // Eligible set and a non-negative Amount. A definition whose Amount is nonzero, or whose Input
 // differs from the item's type, also counts as non-default. Coverage facts are skipped, and every
 // other kind marks both its Output and Input as produced.
 foreach(var fact in facts){cancellation.ThrowIfCancellationRequested();if(fact==null)throw new InvalidDataException("Null scope observation.");if(fact.Kind==LoadedSourceFactKind.ProfileScope){if(fact.Method=="complete"){if(complete||fact.Output.Length!=0||!fact.Eligible||fact.Detail.Length!=64||fact.Detail.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))throw new InvalidDataException("Invalid/duplicate complete scope receipt.");complete=true;}else{if(!catalog.Items.TryGetValue(fact.Output,out var item))throw new InvalidDataException("Scope observation references an unregistered item.");if(!fact.Eligible||fact.Amount<0)throw new InvalidDataException("Invalid scope observation.");switch(fact.Method){case "preserve":product.Add(fact.Output);break;case "npc-consumer":npc.Add(fact.Output);break;case "definition":def.Add(fact.Output);if(fact.Amount!=0||fact.Input!=item.Value("type"))real.Add(fact.Output);break;default:throw new InvalidDataException("Unsupported scope observation.");}}continue;}if(fact.Kind==LoadedSourceFactKind.Coverage)continue;product.Add(fact.Output);product.Add(fact.Input);}
 // Example: with a complete scan, an item whose hasIcon reads False is excluded as
 // proven-npc-internal when it has a definition with Amount 0 and Input equal to its type, has an
 // npc-consumer observation, and is in no produced set. A single preserve observation keeps it in.
 var excluded=new SortedDictionary<string,string>(StringComparer.Ordinal);foreach(var item in catalog.Items.Values){cancellation.ThrowIfCancellationRequested();if(item.Value("type")=="Customization")excluded.Add(item.Identity,"typed-customization");else if(complete&&item.Value("hasIcon")=="False"&&def.Contains(item.Identity)&&npc.Contains(item.Identity)&&!real.Contains(item.Identity)&&!product.Contains(item.Identity))excluded.Add(item.Identity,"proven-npc-internal");}
 return new ItemProfileScope(catalog,excluded,complete);}
 /// <summary>
 /// Each reason must be typed-customization, or proven-npc-internal with both complete and
 /// hasSourceReceipt true; anything else throws. The excluded items themselves are not checked
 /// against a catalog here.
 /// </summary>
 internal static ItemProfileScope FromServer(string catalogFingerprint,SortedDictionary<string,string> excluded,bool complete,bool hasSourceReceipt){foreach(var reason in excluded.Values)if(reason!="typed-customization"&&!(reason=="proven-npc-internal"&&complete&&hasSourceReceipt))throw new InvalidDataException("Invalid authoritative profile exclusion.");return new ItemProfileScope(catalogFingerprint,excluded,complete);}
}
