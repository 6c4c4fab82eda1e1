using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;

namespace PRILERO.Interface
{
    /// <summary>
    /// The latest result of a run and how long it stays on screen.
    /// </summary>
    internal sealed class RunResults
    {
        private readonly ResultCountdown countdown = new();

        internal ResultSummary Latest { get; private set; }

        /// <summary>Bumped on every published result.</summary>
        internal int Revision { get; private set; }

        internal void Publish(RunReport report, System.Collections.Generic.IReadOnlyDictionary<string, Container> chests = null)
        {
            // Item names are escaped before they go into the result text.
            System.Func<string, string> color = prefab => Texts.Escape(GameText.ItemName(prefab));

            // When naming the chests fails recoverably, the result is kept without places.
            try
            {
                Latest = report.Detail(color, 8, 4, chests == null ? null : ResultPlaces.Namer(chests));
            }
            catch (System.Exception error) when (Integrations.OptionalFailure.Recoverable(error))
            {
                // Same detail, built without chest names.
                Latest = report.Detail(color, 8, 4);
            }

            // The revision rises for empty results too, so anything watching it still sees the new
            // run.
            Revision++;
            // An empty result stops the countdown, so nothing stays on screen for it.
            if (Latest.Empty) countdown.Stop();
            else countdown.Restart();
        }

        /// <summary>Stops showing the current result.</summary>
        internal void Dismiss() => countdown.Stop();

        /// <summary>
        /// Advances the countdown and tells whether the latest result should show.
        /// </summary>
        internal bool Visible(float elapsed, float seconds, bool inventoryOpen, bool holdInInventory) =>
            countdown.Tick(elapsed, seconds, inventoryOpen, holdInInventory) && Latest != null;
    }
}
