// Stand-in for Valheim's Terminal, Console and their commands (not the game's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void ConsoleEvent(ConsoleEventArgs args);
public delegate List<string> ConsoleOptionsFetcher();

// A typed line: its words, and the terminal it was typed in.
public partial class ConsoleEventArgs
{
    public string[] Args;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        Context = context;
        Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public int Length => Args.Length;
    public string this[int i] => Args[i];
}

// Commands by name; a cheat command runs only after "devcommands".
public partial class Terminal : MonoBehaviour
{
    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsSecret;
        public ConsoleEvent action;

        /// <summary>
        /// This stub keeps only the name, description, action and the cheat and secret flags, and
        /// ignores isNetwork, onlyServer, allowInDevBuild, optionsFetcher, alwaysRefreshTabOptions,
        /// remoteCommand and onlyAdmin. The game's command keeps these for its own checks and tab
        /// completion.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => !IsCheat || context.IsCheatsEnabled();

        public void RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();
    public bool m_visible;

    static Terminal()
    {
        new ConsoleCommand("help", "Shows the commands.", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand c = commands[name];
                if (!c.IsSecret && c.IsValid(args.Context)) args.Context.AddString(c.Command + " - " + c.Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats.", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public virtual void Awake() { }

    public bool IsCheatsEnabled() => m_cheat && ZNet.instance != null && ZNet.instance.IsServer();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        Shown.Add("[console] " + text);
    }

    // Runs a typed line: the first word names the command, the rest are its arguments.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + command.Command + "' is a cheat command: type 'devcommands' to enable cheats first.");
            return;
        }
        command.RunAction(args);
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    public override void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
