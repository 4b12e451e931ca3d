/*
 * Adds the "chassis" command to the game console's command list, at most once, so the list can
 * offer it. A null list before the console exists leaves the call open for a later retry. A match
 * already in the list, a successful add, or any exception ends all further attempts.
 */
using System;

// The "chassis" console command is registered with the game's console so the
// Tab autocomplete and the "help" listing show it - the game only offers what is in
// this list. Once registered, or once registration failed, it is not tried again.

namespace Chassis.Debugging;

internal static class ConsoleRegistration
{
    /// <summary>
    /// Set on success, on an existing entry or after a failure, but not when the list was still
    /// null.
    /// </summary>
    private static bool _done;

    internal static void EnsureRegistered()
    {
        if (_done) return;

        try {
            var list = Il2CppScheduleOne.Console.Commands;          // null before the Console has awakened
            if (list == null) return;     // not done: the next call retries

            // Each entry is read in its own try, so one unreadable entry only logs a warning and
            // the scan goes on.
            for (int i = 0; i < list.Count; i++) {
                try {
                    var c = list[i];
                    // Compared case-insensitively, the same way Dispatch matches the word, so a
                    // differently cased entry still counts as present.
                    if (c != null && string.Equals(c.CommandWord, DebugConsolePatch.Word, StringComparison.OrdinalIgnoreCase))
                        { _done = true; return; }   // already there
                }
                catch (Exception e) { Core.Log.Warning($"[Console] skipped an unreadable command entry: {e.Message}"); }
            }

            // Configure gets the same word and usage text that the dispatcher uses.
            var cmd = new ChassisConsoleCommand();
            cmd.Configure(DebugConsolePatch.Word,
                "Chassis: instrument telemetry and switch hit zones. 'chassis help' lists everything.",
                DebugConsolePatch.Usage);
            list.Add(cmd);
            _done = true;
            Core.Log.Msg($"[Console] registered '{DebugConsolePatch.Word}' for the command list and autocomplete.");
        }
        catch (Exception e) {
            _done = true;   // no retry after a failure
            Core.Log.Warning($"[Console] could not register the command (it still works, just without autocomplete): {e.Message}");
        }
    }
}
