/*
 * Timing hooks for UI work that record nothing here: Start returns zero, Timer returns null, and
 * Stop, Frame and Record discard their arguments.
 */
using System;
using PRILERO.Cleanup;
using PRILERO.Core.Interface;

namespace PRILERO.Interface
{
    internal static class UiCost
    {
        internal static long Start()
        {
            return 0L;
        }

        internal static void Stop(string what, long started)
        {
        }

        internal static void Frame()
        {
        }

        internal static Action<string, double> Timer(string prefix)
        {
            // Invoking this result directly would throw NullReferenceException, so it needs a null
            // check or ?.Invoke.
            return null;
        }

        internal static void Record(string what, double ms)
        {
        }
    }
}
