// Stand-in for the game's developer console (Il2CppScheduleOne.Console): a command list, word dispatch, printed output.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using L2 = Il2CppSystem.Collections.Generic.List<string>;

namespace Il2CppScheduleOne;

public class Console : MonoBehaviour
{
    /// The console's commands; null until the console has awoken, as in the game.
    public static Il2CppSystem.Collections.Generic.List<ConsoleCommand> Commands;

    void Awake()
    {
        Commands = new Il2CppSystem.Collections.Generic.List<ConsoleCommand>();
        Commands.Add(new HelpCommand());
    }

    /// A typed line: split on whitespace and handed to the list overload.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SubmitCommand(string args)
    {
        var words = new L2();
        foreach (string w in (args ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) words.Add(w);
        SubmitCommand(words);
    }

    /// Runs the command whose word is the first word, with the rest as its arguments.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SubmitCommand(L2 args)
    {
        if (args == null || args.Count == 0) return;
        string word = args[0].ToLowerInvariant();
        var rest = new L2();
        for (int i = 1; i < args.Count; i++) rest.Add(args[i]);
        if (Commands != null)
            for (int i = 0; i < Commands.Count; i++)
                if (Commands[i] != null && string.Equals(Commands[i].CommandWord, word, StringComparison.OrdinalIgnoreCase))
                {
                    Commands[i].Execute(rest);
                    return;
                }
        LogWarning("Command '" + word + "' not found.");
    }

    /// The console's output: printed to standard output as the on-screen log line.
    public static void Log(string message, Transform context = null) => System.Console.WriteLine("[Console] " + message);
    public static void LogWarning(string message, Transform context = null) => System.Console.WriteLine("[Console] " + message);

    /// The base of every console command.
    public abstract class ConsoleCommand : Il2CppSystem.Object
    {
        protected ConsoleCommand() { }
        protected ConsoleCommand(IntPtr pointer) : base(pointer) { }
        public abstract string CommandWord { get; }
        public abstract string CommandDescription { get; }
        public abstract string ExampleUsage { get; }
        public abstract void Execute(L2 args);
    }

    // The game's own "help": lists every command's word and description.
    class HelpCommand : ConsoleCommand
    {
        public override string CommandWord => "help";
        public override string CommandDescription => "Lists all commands";
        public override string ExampleUsage => "help";
        public override void Execute(L2 args)
        {
            for (int i = 0; i < Commands.Count; i++)
                if (Commands[i] != null) Log(Commands[i].CommandWord + ": " + Commands[i].CommandDescription);
        }
    }
}
