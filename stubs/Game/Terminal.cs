// Stand-in for the game's text terminals: Terminal (the static command table, running a typed line, the lines printed), Console, Chat, and Localization (returns its input).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Commands add themselves to the shared static table when they are constructed, and InitTerminal
/// adds help and devcommands once per process. TryRunCommand trims the typed line, splits it on
/// spaces and looks up its first word in lower case. It refuses cheat commands while devcommands is
/// off, and refuses server-only commands while a ZNet runs that is not the server. An exception
/// thrown by a command's action is printed as a line rather than passed on to the caller.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    // Every registered command by lower-case name.
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // Cheat commands run only while this is on ("devcommands" toggles it).
    public static bool m_cheat;
    private static bool m_terminalInitialized;

    // Everything printed here, oldest first.
    public readonly List<string> m_lines = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    protected virtual void Awake()
    {
        InitTerminal();
    }

    // Registers the built-in commands once per process; every terminal's Awake calls it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "lists the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                if (!commands[name].IsSecret) args.Context.AddString(name + " - " + commands[name].Description);
            }
        });
        new ConsoleCommand("devcommands", "toggles cheat commands", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    // Runs a typed line: the first word names the command, the rest are its arguments. False when nothing ran.
    public bool TryRunCommand(string text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return false;
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        if (command.IsCheat && !m_cheat)
        {
            AddString("'" + command.Command + "' needs devcommands.");
            return false;
        }
        if (command.OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer())
        {
            AddString("'" + command.Command + "' runs on the server only.");
            return false;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Error running '" + command.Command + "': " + e.Message);
            Debug.LogException(e);
        }
        return true;
    }

    public void AddString(string text)
    {
        m_lines.Add(text ?? "");
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        // Each world starts with cheats off.
        m_cheat = false;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance;

    // True while the chat's input field has the keyboard (host-settable).
    public bool m_hasFocus;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_hasFocus;
}

public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string Localize(string text) => text;
}
