using HarmonyLib;
using System;
using System.Globalization;
using PRILERO.Core.Messages;
using PRILERO.Interface;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// The console command that starts a cleanup, optionally within a radius. Its
    /// description is re-resolved whenever the language changes.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class CleanupConsoleCommand
    {
        private static Terminal.ConsoleCommand? command;
        private static bool listening;

        [HarmonyPostfix]
        private static void Register()
        {
            // InitTerminal can run more than once, so the language listener is added only once. It
            // always updates whichever command was registered last.
            if (!listening)
            {
                listening = true;
                Texts.Changed += () =>
                {
                    if (command is not null)
                    {
                        command.Description = Texts.Get("prilero_console_cleanup_help");
                    }
                };
            }
            command = new Terminal.ConsoleCommand("prilero", Texts.Get("prilero_console_cleanup_help"),
                args =>
                {
                    if (args.Args.Length < 2 || !args.Args[1].Equals("cleanup", StringComparison.OrdinalIgnoreCase))
                    {
                        args.Context?.AddString(Texts.Get("prilero_console_cleanup_usage"));
                        return;
                    }
                    // A missing, unparsable, zero or negative value gives null, which means no
                    // radius was given. Parsing uses the invariant culture, so "2.5" means two
                    // and a half metres in every locale.
                    float? radius = args.Args.Length > 2
                        && float.TryParse(args.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float requested)
                        && requested > 0f
                            ? requested
                            : null;
                    CleanupRunner? runner = Plugin.Instance?.Cleanup;
                    Terminal? console = args.Context;
                    // A start that returns no message prints an empty line.
                    console?.AddString(runner is null
                        ? Texts.Get("prilero_console_not_loaded")
                        : runner.Start(radius).Message is Message message ? Texts.Get(message) : "");
                });
        }
    }
}
