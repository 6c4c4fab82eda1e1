// Stand-in for Valheim's console (Terminal, its commands, Console and Chat), written from the plug-in's calls.
// Output lines print to standard output; the start runs a line with TryRunCommand.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A console command; making one registers it under its name (lower case).</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string FullLine { get; }
        /// <summary>The words of the line; the command is the first.</summary>
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the built-in commands (here: help).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command, StringComparer.Ordinal))
                args.Context?.AddString(command.Command + " - " + command.Description);
        });
    }

    /// <summary>Runs one console line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command: " + args.Args[0]);
    }

    public void AddString(string text) => System.Console.WriteLine(text);
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_hasFocus;
}
