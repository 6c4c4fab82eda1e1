/*
 * Paces retries of a failing stage. Schedule counts each failure and sets RetryAt in the caller's
 * clock units, Take hands out the due attempt once, and Reset clears the count after success. The
 * first quickRetries failures each wait quickSeconds; later ones wait 60 s, doubling up to 300 s.
 * Hold drops a pending attempt but keeps the failure count.
 */
using System;
using System.Globalization;

namespace PRILERO.Core
{
    /// <summary>Quick retries, then doubling waits up to a bound.</summary>
    public sealed class StageRetry
    {
        public const double SlowFirstSeconds = 60.0;
        public const double SlowMaximumSeconds = 300.0;
        private readonly int quickRetries;
        private readonly double quickSeconds;
        /// <summary>
        /// Clock units per second. RetryAt is kept in the caller's units, and SecondsUntil divides
        /// by this to give seconds back.
        /// </summary>
        private readonly double unitsPerSecond;

        public int Attempts { get; private set; }
        public bool Scheduled { get; private set; }
        /// <summary>
        /// True only while an attempt is pending and the failure count has gone past the quick
        /// retries.
        /// </summary>
        public bool Slow => this.Scheduled && this.Attempts > this.quickRetries;
        public double RetryAt { get; private set; }
        public double SecondsUntil(double now) => this.Scheduled
            ? Math.Max(0.0, (this.RetryAt - now) / this.unitsPerSecond)
            : -1.0;

        public StageRetry(
            int quickRetries, double quickSeconds, double unitsPerSecond)
        {
            // quickSeconds may not exceed the first slow wait, so waits never shrink when retries
            // turn slow. Every rejected argument is reported under quickRetries' name.
            if (quickRetries < 0 || quickRetries > 10
                || double.IsNaN(quickSeconds)
                || quickSeconds < 0.0
                || quickSeconds > SlowFirstSeconds
                || double.IsNaN(unitsPerSecond)
                || double.IsInfinity(unitsPerSecond)
                || unitsPerSecond <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(quickRetries));
            }
            this.quickRetries = quickRetries;
            this.quickSeconds = quickSeconds;
            this.unitsPerSecond = unitsPerSecond;
        }

        public void Reset()
        {
            this.Attempts = 0;
            this.Scheduled = false;
            this.RetryAt = 0.0;
        }

        /// <summary>Takes the pending attempt off the clock.</summary>
        public void Hold() => this.Scheduled = false;

        /// <summary>
        /// Counts a failure, schedules the next attempt and returns the
        /// sentence that says when.
        /// </summary>
        public string Schedule(double now)
        {
            if (this.Attempts < int.MaxValue)
            {
                this.Attempts++;
            }
            bool quick = this.Attempts <= this.quickRetries;
            // With quickRetries 3, failures 1 to 3 wait quickSeconds, failure 4 waits 60 s, 5
            // waits 120 s and 6 waits 240 s; failure 7 and later wait 300 s. The exponent is
            // capped at 16 before Pow.
            double wait = quick
                ? this.quickSeconds
                : Math.Min(
                    SlowFirstSeconds * Math.Pow(
                        2.0,
                        Math.Min(this.Attempts - this.quickRetries - 1, 16)),
                    SlowMaximumSeconds);
            this.RetryAt = now + wait * this.unitsPerSecond;
            this.Scheduled = true;
            string seconds = wait.ToString("0.#", CultureInfo.InvariantCulture);
            return !quick
                ? " Trying again in " + seconds
                  + " s (failure " + this.Attempts.ToString(
                      CultureInfo.InvariantCulture) + ")."
                : string.Format(
                    " Trying again in {0} s ({1} of {2}).",
                    seconds,
                    this.Attempts,
                    this.quickRetries);
        }

        public bool Take(double now)
        {
            // A due attempt is handed out once, because clearing Scheduled makes later calls
            // return false until Schedule runs again. Attempts is kept, so the back-off carries
            // on.
            if (!this.Scheduled || now < this.RetryAt)
            {
                return false;
            }
            this.Scheduled = false;
            return true;
        }
    }
}
