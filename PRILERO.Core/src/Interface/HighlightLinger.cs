using System;

namespace PRILERO.Core.Interface
{
    /// <summary>
    /// The decision readout's clock: the outlines stay while a key is held and
    /// for some seconds after it is released. The caller supplies the seconds,
    /// so this type only owns the interval.
    /// </summary>
    public sealed class HighlightLinger
    {
        /// <summary>The wait the menu offers first.</summary>
        public const int DefaultSeconds = 20;

        /// <summary>The widest wait the menu offers.</summary>
        public const int MaximumSeconds = 60;

        /// <summary>
        /// Negative infinity means no countdown is running, so On depends only on held.
        /// </summary>
        float until = float.NegativeInfinity;
        bool held;
        bool letGo;

        /// <summary>The key was pressed: on until it is released.</summary>
        public void Hold()
        {
            held = true;
            letGo = false;
            // Pressing again cancels any countdown still running.
            until = float.NegativeInfinity;
        }

        /// <summary>
        /// The key was released: the configured seconds start when it was held
        /// or a let-go is still showing, otherwise nothing changes.
        /// </summary>
        public void Release(float now, float seconds)
        {
            // A release also restarts the countdown while a let-go is still showing. A stray
            // release with nothing on changes nothing.
            var tapped = held || (letGo && On(now));
            held = letGo = false;
            if (tapped) Count(now, seconds);
        }

        /// <summary>
        /// Another press met a kept hold: the hold ends and the clock starts
        /// running.
        /// </summary>
        public void LetGo(float now, float seconds)
        {
            if (!held) return;
            held = false;
            Count(now, seconds);
            // letGo records whether the countdown actually started. Zero seconds leaves it false.
            letGo = On(now);
        }

        /// <summary>
        /// Whatever was on ends, a kept hold included.
        /// </summary>
        public void End()
        {
            held = letGo = false;
            until = float.NegativeInfinity;
        }

        /// <summary>True while the key is still down.</summary>
        public bool Held => held;

        /// <summary>True while anything should show at <paramref name="now"/>.</summary>
        public bool On(float now)
        {
            return held || now < until;
        }

        void Count(float now, float seconds)
        {
            // NaN falls back to 20 seconds, and anything else is clamped to 0..60. For example, 90
            // becomes 60 and -5 becomes 0.
            var clamped = float.IsNaN(seconds) ? DefaultSeconds : Math.Max(0, Math.Min(MaximumSeconds, seconds));
            // Zero seconds turns the outlines off at once instead of counting.
            until = clamped == 0 ? float.NegativeInfinity : now + clamped;
        }
    }
}
