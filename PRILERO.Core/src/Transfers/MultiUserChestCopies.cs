/*
 * Picks a MultiUserChestCopy from which plugin ids the loaded callback reports, checked in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Transfers;

public static class MultiUserChestCopies {
 public const string StandaloneGuid = "com.maxsch.valheim.MultiUserChest";
 public const string AzuGuid = "Azumatt.AzuAutoStore";
 public static readonly string[] Conflicting = { "org.bepinex.plugins.valheim.quick_stack", "aedenthorn.SimpleSort", "aedenthorn.QuickStore" };
 public static MultiUserChestCopy Choose(Func<string, bool> loaded) {
  if (loaded == null) throw new ArgumentNullException(nameof(loaded));
  if (loaded(StandaloneGuid)) return MultiUserChestCopy.Standalone;
  // The standalone id has already won over any conflicting id. Otherwise any conflicting id gives
  // None, and only then does the last id decide.
  if (Conflicting.Any(loaded)) return MultiUserChestCopy.None;
  return loaded(AzuGuid) ? MultiUserChestCopy.AzuAutoStore : MultiUserChestCopy.Prilero;
 }
}
