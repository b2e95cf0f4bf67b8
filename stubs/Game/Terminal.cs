// Stand-in for the game's console (global namespace): commands registered with their options
// fetchers, typed lines split into arguments and run, tab options, and the printed output. The
// console registers the game's own raiseskill and resetskill commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every line printed, in order.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
            => parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;

        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f)
            => parameterIndex < Args.Length && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
    }

    public class ConsoleCommand
    {
        public string Command { get; }
        public string Description { get; }
        public bool IsCheat { get; }
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>
        /// This stub keeps only the name, description, cheat flag, action and options fetcher. The
        /// network, server, admin and tab-refresh flags are accepted and ignored, though the game
        /// acts on them.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdminCheck = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);

        public List<string> GetTabOptions() => m_tabOptionsFetcher != null ? m_tabOptionsFetcher() : new List<string>();
    }

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        // This stub runs cheat commands such as raiseskill without checking that cheats are
        // enabled. The game refuses them until devcommands has been entered.
        command.RunAction(args);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        new ConsoleCommand("raiseskill", "[skill] [amount] - raise a skill", args =>
        {
            if (args.Length < 3 || Player.m_localPlayer == null) return;
            string name = string.Join(" ", args.Args, 1, args.Length - 2);
            Player.m_localPlayer.GetSkills().CheatRaiseSkill(name, args.TryParameterFloat(args.Length - 1, 0f));
        }, true);
        new ConsoleCommand("resetskill", "[skill] - reset a skill", args =>
        {
            if (args.Length < 2 || Player.m_localPlayer == null) return;
            Player.m_localPlayer.GetSkills().CheatResetSkill(string.Join(" ", args.Args, 1, args.Length - 1));
        }, true);
    }

    public void Print(string text) => AddString(text);
}
