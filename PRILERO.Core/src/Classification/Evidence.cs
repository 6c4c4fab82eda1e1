/*
 * Static checks that decide whether loaded producer settings can actually take effect: resource
 * extraction limits, incinerator conversions firing, procreation starting, finishing and fitting
 * the creature cap, and purchase amounts. IncineratorAlternativeReachable builds a minimal
 * inventory for one conversion and calls IncineratorFires on it and on competing conversions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification { 

public static class LoadedProducerSemantics { public const int MaxIncineratorConversions=256; public const int MaxIncineratorRequirements=256;
 /// <summary>
 /// Maximum must lie strictly between 1 and 2^31; a NaN or infinite regeneration fails.
 /// </summary>
 public static bool ResourceRootSupportsExtraction(float maximum,float regeneration)=>maximum>1&&maximum<2.147483648E+09f&&regeneration>=0&&!float.IsInfinity(regeneration);
 /// <summary>
 /// A requirement is met when integer division gives at least one unit, e.g. have 5, need 3 gives
 /// 1, but have 2 gives 0. With RequireOnlyOne, any met row fires it and no rows means false;
 /// otherwise every row must be met and no rows means true.
 /// </summary>
 public static bool IncineratorFires(IncineratorConversionShape conversion,IReadOnlyDictionary<string,int> inventory){if(conversion==null||inventory==null)throw new ArgumentNullException(nameof(conversion));if(!conversion.Safe)throw new ArgumentException("Unsafe incinerator conversion.",nameof(conversion));foreach(var row in conversion.Requirements){int have;var ok=inventory.TryGetValue(row.Key,out have)&&have/row.Value>=1;if(conversion.RequireOnlyOne&&ok)return true;if(!conversion.RequireOnlyOne&&!ok)return false;}return !conversion.RequireOnlyOne;}
 /// <summary>
 /// The inventory holds just the chosen requirement (RequireOnlyOne) or all of them, keeping the
 /// larger amount for duplicate keys. Any other conversion with equal or higher priority that fires
 /// on it makes the target unreachable.
 /// </summary>
 public static bool IncineratorAlternativeReachable(IReadOnlyList<IncineratorConversionShape> conversions,int conversion,int requirement){if(conversions==null)throw new ArgumentNullException(nameof(conversions));if(conversions.Count>MaxIncineratorConversions||conversions.Any(x=>x==null)||conversions.Sum(x=>x.Requirements.Count)>MaxIncineratorRequirements)throw new ArgumentException("Invalid/oversized incinerator definition.",nameof(conversions));if(conversion<0||conversion>=conversions.Count)throw new ArgumentOutOfRangeException(nameof(conversion));var target=conversions[conversion];if((target.RequireOnlyOne?requirement<0||requirement>=target.Requirements.Count:requirement!=-1))throw new ArgumentOutOfRangeException(nameof(requirement));if(conversions.Any(x=>!x.Safe)||target.Requirements.Count==0)return false;var state=new Dictionary<string,int>(StringComparer.Ordinal);void Add(KeyValuePair<string,int> row){int old;state[row.Key]=state.TryGetValue(row.Key,out old)?Math.Max(old,row.Value):row.Value;}if(target.RequireOnlyOne)Add(target.Requirements[requirement]);else foreach(var row in target.Requirements)Add(row);for(var i=0;i<conversions.Count;i++)if(i!=conversion&&conversions[i].Priority>=target.Priority&&IncineratorFires(conversions[i],state))return false;return IncineratorFires(target,state);}
 /// <summary>
 /// NaN or a chance of 1 or more returns false.
 /// </summary>
 public static bool ProcreationInitiates(float pregnancyChance)=>!float.IsNaN(pregnancyChance)&&pregnancyChance<1;
 public static bool ProcreationCompletes(float pregnancyDuration)=>!float.IsNaN(pregnancyDuration)&&!float.IsInfinity(pregnancyDuration);
 /// <summary>
 /// Example: a partner at initiation who is not separate, with offspringIsParent, gives cost 2 and
 /// children 2, so maxCreatures must exceed 4.
 /// </summary>
 public static bool ProcreationCapacity(int maxCreatures,bool partnerAtInitiation,bool separatePartner,bool offspringIsParent,bool offspringIsPartner){var cost=1+(partnerAtInitiation&&!separatePartner?1:0);var children=(offspringIsParent?cost:0)+(partnerAtInitiation&&separatePartner&&offspringIsPartner?1:0);return cost+children<maxCreatures;}
 /// <summary>
 /// A negative price yields 0; otherwise stack is clamped to between 0 and maxStackSize.
 /// </summary>
 public static int PurchaseAmount(int stack,int maxStackSize,int price)=>price<0?0:Math.Max(0,Math.Min(stack,maxStackSize));}
}
