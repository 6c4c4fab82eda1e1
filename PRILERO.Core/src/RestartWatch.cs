using System;
using System.Globalization;

namespace PRILERO.Core
{
    /// <summary>
    /// Tells the player a piece of startup work keeps being thrown
    /// away, once per streak rather than once per frame — and not at
    /// all for an ordinary catch-up, which goes away on its own.
    /// </summary>
    public sealed class RestartWatch
    {
        public const double QuietSeconds = 60.0;
        public const double FirstRepeatSeconds = 60.0;
        public const double MaximumRepeatSeconds = 30.0 * 60.0;
        public const int MinimumRestarts = 3;

        private readonly string stage;

        private int restarts;
        private int sinceWarning;
        private double nextWarning;
        private bool warned;
        /// <summary>
        /// A negative value means no streak is open.
        /// </summary>
        private double stalledSince = -1.0;
        private double repeat = FirstRepeatSeconds;
        private string cause = "";

        public RestartWatch(string stage)
        {
            this.stage = stage
                ?? throw new ArgumentNullException(nameof(stage));
        }

        /// <summary>Restarts in the streak so far.</summary>
        public int Restarts => this.restarts;

        /// <summary>
        /// Counts one thrown-away restart and remembers why, for the
        /// report and the wording.
        /// </summary>
        public void Restarted(double now, string why)
        {
            // Only the first restart of a streak sets the start, so durations span the whole
            // streak.
            if (this.stalledSince < 0)
            {
                this.stalledSince = now;
            }
            // Counts stop at int.MaxValue instead of wrapping negative.
            if (this.restarts < int.MaxValue)
            {
                this.restarts++;
            }
            if (this.sinceWarning < int.MaxValue)
            {
                this.sinceWarning++;
            }
            this.cause = why ?? "";
        }

        /// <summary>
        /// The sentence to show once the work has kept being thrown
        /// away for a minute, again only after further restarts and at
        /// doubling intervals; null when there is nothing to say yet.
        /// </summary>
        public string Poll(double now)
        {
            // Nothing is said until a streak is open, has at least three restarts and has lasted a
            // minute, so an ordinary catch-up ends before anyone is told.
            if (this.stalledSince < 0 || this.restarts < MinimumRestarts
                || now - this.stalledSince < QuietSeconds)
            {
                return null;
            }
            if (this.warned && now < this.nextWarning)
            {
                return null;
            }
            // A stage that has stopped restarting but has not finished gets no repeat warning.
            if (this.warned && this.sinceWarning == 0)
            {
                return null;
            }

            string message = this.stage + " restarted "
                + Count(this.sinceWarning)
                + " without finishing"
                + (this.warned ? " since the last warning" : "")
                + " (" + Count(this.restarts) + " in "
                + Minutes(now - this.stalledSince)
                + "), most recently because " + this.cause
                + ". Categories wait until it finishes. A mod that"
                + " keeps registering items or prefabs while the game"
                + " runs can cause this; please report it with this"
                + " log.";
            this.nextWarning = now + this.repeat;
            // Waits between warnings double up to a thirty-minute cap: 60, 120, 240, and so on to
            // 1800 s.
            this.repeat = Math.Min(
                this.repeat * 2.0, MaximumRepeatSeconds);
            this.warned = true;
            // The next warning counts only restarts that come after this one.
            this.sinceWarning = 0;
            return message;
        }

        /// <summary>
        /// Ends the streak and says so once if the player had been
        /// warned; a streak that never warned ends silently.
        /// </summary>
        public string Finished(double now)
        {
            string line = this.warned
                ? this.stage + " finished after "
                    + this.restarts.ToString(
                        CultureInfo.InvariantCulture)
                    + " " + (this.restarts == 1
                        ? "restart" : "restarts")
                    + " in " + Minutes(now - this.stalledSince) + "."
                : null;
            // Reset comes after the line is built, because the line still needs the count and the
            // start time.
            Reset();
            return line;
        }

        /// <summary>
        /// Forgets the streak without saying anything.
        /// </summary>
        public void Reset()
        {
            this.restarts = 0;
            this.sinceWarning = 0;
            this.stalledSince = -1.0;
            this.nextWarning = 0.0;
            this.repeat = FirstRepeatSeconds;
            this.cause = "";
            this.warned = false;
        }

        private static string Count(int n)
            => n.ToString(CultureInfo.InvariantCulture)
               + (n == 1 ? " time" : " times");

        /// <summary>
        /// Under two minutes this shows whole seconds, otherwise rounded minutes: 95.4 gives "95 s"
        /// and 200 gives "3 min". Negative spans show "0 s".
        /// </summary>
        private static string Minutes(double seconds)
            => seconds < 120.0
                ? Math.Max(0.0, Math.Round(seconds))
                    .ToString(CultureInfo.InvariantCulture) + " s"
                : Math.Round(seconds / 60.0)
                    .ToString(CultureInfo.InvariantCulture) + " min";
    }
}
