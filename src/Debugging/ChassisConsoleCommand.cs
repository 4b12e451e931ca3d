using System;
using Il2CppInterop.Runtime.Injection;

namespace Chassis.Debugging;

// The "chassis" entry in the game console's command list, so Tab completion and "help" offer it.
// The words typed go to the same dispatcher as the SubmitCommand patches, whose same-frame check
// keeps a line that reaches both from running twice.
internal sealed class ChassisConsoleCommand : Il2CppScheduleOne.Console.ConsoleCommand
{
    // A class derived from a game class must be known to the interop layer before one is created.
    static ChassisConsoleCommand() => ClassInjector.RegisterTypeInIl2Cpp<ChassisConsoleCommand>();

    private string _word = "", _description = "", _usage = "";

    // Used by the interop layer for an object that already exists on the game side.
    public ChassisConsoleCommand(IntPtr ptr) : base(ptr) { }

    public ChassisConsoleCommand() : base(ClassInjector.DerivedConstructorPointer<ChassisConsoleCommand>())
    {
        ClassInjector.DerivedConstructorBody(this);
    }

    public override string CommandWord => _word;
    public override string CommandDescription => _description;
    public override string ExampleUsage => _usage;

    internal void Configure(string word, string description, string usage)
    {
        _word = word;
        _description = description;
        _usage = usage;
    }

    // The console hands over the words after the command word; the dispatcher wants it first.
    public override void Execute(Il2CppSystem.Collections.Generic.List<string> args)
    {
        string line = _word;
        for (int i = 0; i < args.Count; i++) line += " " + args[i];
        DebugConsolePatch.TryHandle(line);
    }
}
