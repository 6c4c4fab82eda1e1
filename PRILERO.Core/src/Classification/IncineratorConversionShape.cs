/*
 * Records one incinerator conversion's priority, its require-only-one flag and its list of key and
 * amount requirements, checked at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRILERO.Core.Catalog;

namespace PRILERO.Core.Classification;

public sealed class IncineratorConversionShape { public int Priority {get;} public bool RequireOnlyOne {get;} public IReadOnlyList<KeyValuePair<string,int>> Requirements {get;}
/// <summary>
/// Reads at most one pair past MaxIncineratorRequirements, so an oversized sequence is caught
/// without draining it. Empty keys throw, while amounts are left for Safe.
/// </summary>
public IncineratorConversionShape(int priority,bool requireOnlyOne,IEnumerable<KeyValuePair<string,int>> requirements){if(requirements==null)throw new ArgumentNullException(nameof(requirements));var copy=requirements.Take(LoadedProducerSemantics.MaxIncineratorRequirements+1).ToArray();if(copy.Length>LoadedProducerSemantics.MaxIncineratorRequirements||copy.Any(x=>string.IsNullOrEmpty(x.Key)))throw new ArgumentException("Invalid/oversized incinerator requirement shape.",nameof(requirements));Priority=priority;RequireOnlyOne=requireOnlyOne;Requirements=Array.AsReadOnly(copy);}
/// <summary>
/// Every amount must be positive, and an empty list passes only with RequireOnlyOne set.
/// </summary>
public bool Safe=>Requirements.All(x=>x.Value>0)&&(RequireOnlyOne||Requirements.Count>0);}
