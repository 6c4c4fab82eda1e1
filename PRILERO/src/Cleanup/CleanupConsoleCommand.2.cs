/*
 * Adds a "prilero" console command whose one accepted subcommand is "cleanup". It parses an
 * optional positive radius and passes it to the plugin's cleanup, printing the text Start returns
 * or a not-loaded notice.
 */
using System;
using System.Globalization;
using HarmonyLib;

namespace PRILERO.Cleanup
{
    // Registered once the console exists
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class CleanupConsoleCommand
    {
        [HarmonyPostfix]
        private static void Register()
        {
            // The postfix runs after each InitTerminal, registering the command under "prilero"
            // with "cleanup" as its one subcommand.
            new Terminal.ConsoleCommand("prilero", "cleanup [radius] - move misplaced items between nearby chests by their PRILERO rules", args =>
            {
                // args.Args[0] is the command name.
                if (args.Args.Length < 2 || !args.Args[1].Equals("cleanup", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing subcommand or any word other than "cleanup" only prints this usage
                    // line, and nothing starts.
                    args.Context?.AddString("Usage: prilero cleanup [radius]");
                    return;
                }

                // Examples: "prilero cleanup 12.5" gives 12.5. "0", "-3", "abc" and "12,5"
                // (invariant culture, no thousands separator) all give null, so Start gets no
                // radius.
                float? radius = args.Args.Length > 2
                                && float.TryParse(args.Args[2],
                                    NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out var value)
                                && value > 0
                    ? value
                    : (float?)null;
                // Plugin.Instance may be null, and then only the notice is printed.
                var cleanup = Plugin.Instance?.Cleanup;
                args.Context?.AddString(cleanup is null ? "PRILERO is not loaded." : cleanup.Start(radius));
            });
        }
    }
}
