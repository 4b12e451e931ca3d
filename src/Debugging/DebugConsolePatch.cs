/*
 * Intercepts the game console's two SubmitCommand overloads and runs "chassis" subcommands in
 * their place. Both overloads reduce their input to a string array for Dispatch. Dispatch checks
 * the command word, drops a same-frame repeat and then routes help, telemetry or zones. Say logs
 * each output line and queues it. FlushToConsole later writes the queued lines into the console
 * and empties the queue, so lines only show once it is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using Chassis.Instruments;
using Chassis.Vehicles;
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using GameConsole = Il2CppScheduleOne.Console;

// In-game diagnostics: "chassis <command>" in the game console.
//
// Only the two SubmitCommand overloads are patched, and only commands starting with
// "chassis" are taken, so every other command keeps its path.
//
// Output is echoed into the console itself (Console.Log) and logged.

namespace Chassis.Debugging;

internal static class DebugConsolePatch
{
    internal const string Word = "chassis";
    /// <summary>
    /// Passed to the console registration as the usage text.
    /// </summary>
    internal const string Usage = "chassis help, chassis telemetry, chassis zones, chassis zones off";

    /// <summary>
    /// Lines waiting for FlushToConsole, each already prefixed with "[Chassis] ".
    /// </summary>
    private static readonly List<string> _pending = new();
    /// <summary>
    /// Frame and joined text of the last handled command, used to drop the twin call from the other
    /// overload.
    /// </summary>
    private static int _lastFrame = -1;
    private static string _lastSig = "";

    // ---- dispatch ----

    // The command word, then the rest as given - whitespace split.
    internal static bool TryHandle(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Splitting on spaces and tabs with empty entries removed means "chassis   zones" gives
        // the same two parts as the List overload would.
        return Dispatch(raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
    }

    internal static bool TryHandle(Il2CppSystem.Collections.Generic.List<string> args)
    {
        // An empty list is not a chassis command, so the game's handler runs.
        if (args == null || args.Count == 0) return false;
        var parts = new string[args.Count];
        for (int i = 0; i < args.Count; i++) parts[i] = args[i];
        return Dispatch(parts);
    }

    // True once the command was handled (output produced) - the game console then stays
    // silent, like for its own commands. A repeat of the same command in the same frame
    // is reported handled without running twice: SubmitCommand exists as a string and a
    // List overload, and whether a console routes one through the other differs by path.
    private static bool Dispatch(string[] parts)
    {
        if (parts.Length == 0) return false;
        if (!string.Equals(parts[0], Word, StringComparison.OrdinalIgnoreCase)) return false;

        // Joined with single spaces, so both overloads yield the same signature. For example,
        // "chassis zones off" matches ["chassis","zones","off"] from the same frame.
        string sig = string.Join(" ", parts);
        int frame = Time.frameCount;
        if (frame == _lastFrame && sig == _lastSig) return true;
        _lastFrame = frame;
        _lastSig = sig;

        // With no subcommand it falls back to help. The subcommand is lowercased, so "Telemetry"
        // works too.
        string sub = parts.Length > 1 ? parts[1].ToLower() : "help";
        try {
            switch (sub) {
                case "help":
                    Say("telemetry [net id]           - instrument sources with validity, gauges and switches of your car or the nearest one");
                    Say("zones [off]                  - hit zones of the dash switches (green) and the reach (yellow rings)");
                    break;
                case "telemetry":
                    Telemetry(parts);
                    break;
                case "zones":
                    // Zones are switched on unless the third word is "off". "chassis zones" and
                    // "chassis zones on" both enable them.
                    Say(Cockpit.SetZones(parts.Length <= 2 || parts[2].ToLowerInvariant() != "off"));
                    break;
                default:
                    Say($"unknown subcommand '{sub}', try 'chassis help'");
                    break;
            }
        }
        catch (Exception e) { Core.Log.Error($"[Console] '{sig}' failed: {e}"); Say($"failed: {e.Message}"); }
        // True even after an error or an unknown subcommand, because output was produced and the
        // game must not report the word as unknown.
        return true;
    }

    // a net id, the vehicle you sit in, or the nearest one
    internal static LandVehicle Target(string id)
    {
        if (!string.IsNullOrEmpty(id)) {
            // Parsed with the invariant culture, so the accepted digits do not depend on the
            // player's locale. A non-number is reported here and gives null.
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int nid)) {
                Say($"not a net id: '{id}'");
                return null;
            }
            return Chassis.Net.Ids.Find<LandVehicle>(nid);
        }

        Player p = Player.Local;
        if (p == null) return null;
        if (p.CurrentVehicle != null) {
            LandVehicle mine = p.CurrentVehicle.GetComponent<LandVehicle>();
            if (mine != null) return mine;
        }
        // Without a net id or a seat, it scans every LandVehicle in the scene for the nearest one
        // around the local player.
        var all = UnityEngine.Object.FindObjectsOfType<LandVehicle>();
        LandVehicle best = null;
        // The start value is the search radius, so only vehicles strictly closer than 30 m
        // qualify. On equal distance the first found is kept.
        float bd = 30f;
        for (int i = 0; i < all.Count; i++) {
            float d = Vector3.Distance(all[i].transform.position, p.transform.position);
            if (d < bd) { bd = d; best = all[i]; }
        }
        return best;
    }

    private static void Telemetry(string[] p)
    {
        // The optional third word is the net id.
        LandVehicle lv = Target(p.Length > 2 ? p[2] : null);
        if (lv == null) { Say("telemetry: no vehicle (sit in one, stand within 30 m, or give a net id)"); return; }

        // Reports the units the gauges are drawn in.
        Say($"telemetry of {Registry.Name(lv)}, units {(Sources.Mph ? "mph" : "km/h")}{(ChassisApi.For(lv) == null ? ", no Chassis profile" : "")}");
        foreach (Sources.Def def in Sources.All) {
            var r = Sources.Read(lv, def.Name);
            // Padding to 16 and 9 characters lines the columns up. A value of 12.34567 prints as
            // "12.346" and 3 prints as "3".
            Say($"  {def.Name.PadRight(16)}{(r.Valid ? r.Value.ToString("0.###", CultureInfo.InvariantCulture) : "invalid").PadRight(9)}"
                + def.Unit + (def.Custom ? " (mod)" : ""));
        }

        foreach (string line in Gauges.Describe(lv)) Say(line);
        foreach (string line in Controls.Describe(lv)) Say(line);
    }

    // ---- output ----

    internal static void Say(string line)
    {
        // Null or empty lines are neither logged nor queued.
        if (string.IsNullOrEmpty(line)) return;
        Core.Log.Msg(line);
        // The log gets the bare line and the console copy gets the prefix.
        _pending.Add("[Chassis] " + line);
    }

    // Echoes the collected lines into the game console through its own Log.
    internal static void FlushToConsole()
    {
        if (_pending.Count == 0) return;
        for (int i = 0; i < _pending.Count; i++) {
            // Each line is echoed in its own try, so one failure does not hold back the rest. The
            // queue is cleared afterwards anyway, so failed lines are not retried.
            try { GameConsole.Log(_pending[i], null); }
            catch (Exception e) { Core.Log.Warning($"[Console] could not echo into the game console: {e.Message}"); }
        }
        _pending.Clear();
    }
}

// The two SubmitCommand paths. Returning true = not a "chassis" command, the game's
// original handler runs unchanged.
[HarmonyPatch(typeof(GameConsole), nameof(GameConsole.SubmitCommand), new Type[] { typeof(string) })]
internal static class Chassis_Console_SubmitCommand_String_Patch
{
    // Harmony skips the game's SubmitCommand when a prefix returns false. An exception returns
    // true, so a failure here never swallows a game command.
    private static bool Prefix(string args)
    {
        try { return !DebugConsolePatch.TryHandle(args); }
        catch (Exception e) { Core.Log.Error($"[Console] dispatch failed: {e}"); return true; }
    }
}

[HarmonyPatch(typeof(GameConsole), nameof(GameConsole.SubmitCommand), new Type[] { typeof(Il2CppSystem.Collections.Generic.List<string>) })]
internal static class Chassis_Console_SubmitCommand_List_Patch
{
    // Same contract as the string prefix, for the list overload.
    private static bool Prefix(Il2CppSystem.Collections.Generic.List<string> args)
    {
        try { return !DebugConsolePatch.TryHandle(args); }
        catch (Exception e) { Core.Log.Error($"[Console] dispatch failed: {e}"); return true; }
    }
}
