using PRILERO.Cleanup;
using PRILERO.Core.Transfers;

namespace PRILERO.Interface;

/// <summary>
/// The latest run's result and how long it still stays on screen; while held, the
/// countdown pauses.
/// </summary>
internal sealed class RunResults
{
   internal const float Seconds = 12f;

   private float left;

   internal ResultSummary Latest { get; private set; }
   internal int Revision { get; private set; }

   /// <summary>Shows a new result and starts its countdown; one with nothing in it shows nothing.</summary>
   internal void Publish(CleanupReport report)
   {
      // At most 8 lines and 4 per group are assumed from these arguments; their meaning rests on
      // Detail.
      Latest = report.Detail(CleanupRunner.Name, 8, 4);
      // Revision tells the panel to rebuild its lines even when the result is shown again.
      Revision++;
      // An empty result starts at zero, so it's never shown.
      left = Latest.Empty ? 0f : Seconds;
   }

   /// <summary>Closes the result without waiting for the countdown to finish.</summary>
   internal void Dismiss() => left = 0f;

   /// <summary>Ticks a shown countdown unless it's held, and reports whether to show the result.</summary>
   internal bool Visible(bool held, float elapsed)
   {
      if (left > 0f && !held) left -= elapsed;
      // The countdown may go below zero, and anything at or under zero counts as hidden.
      return left > 0f && Latest != null;
   }
}
