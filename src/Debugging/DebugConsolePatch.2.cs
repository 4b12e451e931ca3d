using System.Collections.Generic;
using Chassis.Instruments;
using Chassis.Net;
using Chassis.Vehicles;
using HarmonyLib;
using UnityEngine;
using IL2 = Il2CppScheduleOne.Console;
using L2 = Il2CppSystem.Collections.Generic.List<string>;
using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace Chassis.Debugging;

/// <summary>
/// Diagnostics for instruments: <c>chassis help</c>, <c>chassis telemetry [net id]</c>,
/// <c>chassis zones [off]</c>. A full copy of every telemetry report goes to the MelonLoader
/// console and the log file.
/// </summary>
internal static class DebugConsolePatch
{
	internal const string Word = "chassis";
	internal const string Usage = "chassis help, chassis telemetry, chassis zones, chassis zones off";

	/// <summary>Handles commands entered as text, used by the wrappers.</summary>
	internal static bool TryHandle(string raw)
	{
		// Blank or whitespace-only text is not ours, so the game's own handler still runs.
		if (string.IsNullOrWhiteSpace(raw)) return false;
		// Splitting on spaces and tabs with RemoveEmptyEntries keeps repeated whitespace from
		// making empty words.
		return Dispatch(raw.Trim().Split([' ', '\t'], System.StringSplitOptions.RemoveEmptyEntries));
	}

	/// <summary>
	/// Handles commands from the builtin console, which enters by the other overload
	/// and passes its arguments as a List.
	/// </summary>
	internal static bool TryHandle(L2 args)
	{
		if (args == null || args.Count == 0) return false;
		var parts = new string[args.Count];
		// Copied into a managed array so Dispatch gets the same shape as from the text path.
		for (int i = 0; i < args.Count; i++) parts[i] = args[i];
		return Dispatch(parts);
	}

	// Both overloads reach here with the same words.
	private static bool Dispatch(string[] parts)
	{
		if (parts.Length == 0) return false;
		if (!string.Equals(parts[0], Word, System.StringComparison.OrdinalIgnoreCase)) return false;
		// The same line may arrive more than once in a frame; it has to run once.
		var signature = string.Join(" ", parts);
		int frame = UnityEngine.Time.frameCount;
		// A repeat still returns true, so the game's handler is skipped for it as well.
		if (frame == _lastFrame && signature == _lastSig) return true;
		_lastFrame = frame;
		_lastSig = signature;
		// A bare "chassis" shows the help.
		string sub = parts.Length > 1 ? parts[1].ToLower() : "help";
		try
		{
			switch (sub)
			{
				case "help":
					Say("telemetry [net id]           - instrument sources with validity, gauges and switches of your car or the nearest one");
					Say("zones [off]                  - hit zones of the dash switches (green) and the reach (yellow rings)");
					break;
				case "telemetry":
					Telemetry(parts);
					break;
				case "zones":
					// Zones turn on for "zones" alone or any third word other than "off".
					Say(Cockpit.SetZones(parts.Length > 2 ? parts[2].ToLowerInvariant() != "off" : true));
					break;
				default:
					Say($"unknown subcommand '{sub}', try 'chassis help'");
					break;
			}
		}
		catch (System.Exception e)
		{
			Core.Log.Error($"[Console] '{signature}' failed: {e}");
			Say("failed: " + e.Message);
		}
		// True also after a failure, so the line never reaches the game's own command handling.
		return true;
	}

	// The car to look at: the vehicle the local player sits in, else the closest LandVehicle within 30 metres.
	internal static LandVehicle Target(string? id)
	{
		if (!string.IsNullOrEmpty(id))
		{
			// Invariant culture keeps parsing the same on every locale; a leading sign or
			// surrounding whitespace is accepted.
			if (!int.TryParse(id, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int net))
			{
				Say($"not a net id: '{id}'");
				// Null makes Telemetry report no vehicle; this message comes first.
				return null!;
			}
			return Ids.Find<LandVehicle>(net)!;
		}
		Player p = Player.Local;
		if (p == null) return null!;
		if (p.CurrentVehicle != null)
		{
			LandVehicle c = p.CurrentVehicle.GetComponent<LandVehicle>();
			if (c != null) return c;
		}
		const float Radius = 30f;
		LandVehicle best = null!;
		// Only cars strictly closer than the radius count; with cars at 12 m and 25 m the 12 m one
		// wins.
		float bestD = Radius;
		foreach (LandVehicle v in Object.FindObjectsOfType<LandVehicle>())
		{
			float d = Vector3.Distance(v.transform.position, p.transform.position);
			if (d < bestD) { bestD = d; best = v; }
		}
		return best!;
	}

	private static void Telemetry(string[] p)
	{
		LandVehicle v = Target(p.Length > 2 ? p[2] : null)!;
		if (v == null) { Say("telemetry: no vehicle (sit in one, stand within 30 m, or give a net id)"); return; }
		Say($"telemetry of {Registry.Name(v)}, units {(Sources.Mph ? "mph" : "km/h")}" + (Api.ChassisApi.Get(v.vehicleCode) == null ? ", no Chassis profile" : ""));
		foreach (var s in Sources.All)
		{
			var r = Sources.Read(v, s.Name);
			// Columns are 16 and 9 wide; values keep up to three decimals, so 12.34567 shows as
			// 12.346 and 3.0 as 3.
			Say("  " + s.Name.PadRight(16) + (r.Valid ? r.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "invalid").PadRight(9) + s.Unit + (s.Custom ? " (mod)" : ""));
		}
		foreach (string line in Gauges.Describe(v)) Say(line);
		foreach (string line in Controls.Describe(v)) Say(line);
	}

	// MelonLogger.Msg writes to the MelonLoader window and the log file, but not to the game's
	// console. So every report is also queued for the game console and printed later by
	// FlushToConsole.
	private static readonly List<string> _pending = [];

	internal static void Say(string line)
	{
		if (string.IsNullOrEmpty(line)) return;
		Core.Log.Msg(line);
		// Only the game-console copy carries the tag.
		_pending.Add("[Chassis] " + line);
	}

	// Prints the queued reports into the game console.
	internal static void FlushToConsole()
	{
		if (_pending.Count == 0) return;
		for (int i = 0; i < _pending.Count; i++)
		{
			try { IL2.Log(_pending[i], null); }
			catch (System.Exception e) { Core.Log.Warning("[Console] could not echo into the game console: " + e.Message); }
		}
		// Lines that failed to echo are dropped with the rest.
		_pending.Clear();
	}
	/// <summary>
	/// Minus one never equals a frame count, so the first command always runs.
	/// </summary>
	private static int _lastFrame = -1;
	private static string _lastSig = "";
}

/// <summary>Enters the commands that are typed as text; the signature filter keeps them running once.</summary>
[HarmonyPatch(typeof(IL2), "SubmitCommand", [typeof(string)])]
internal static class Chassis_Console_SubmitCommand_String_Patch
{
	private static bool Prefix(string args)
	{
		// Handled means false, which skips the game's SubmitCommand; on an exception the game
		// handles the line.
		try { return !DebugConsolePatch.TryHandle(args); }
		catch (System.Exception e) { Core.Log.Error("[Console] dispatch failed: " + e); return true; }
	}
}

/// <summary>The builtin console enters the commands here, as a List of words.</summary>
[HarmonyPatch(typeof(IL2), "SubmitCommand", [typeof(L2)])]
internal static class Chassis_Console_SubmitCommand_List_Patch
{
	private static bool Prefix(L2 args)
	{
		try { return !DebugConsolePatch.TryHandle(args); }
		catch (System.Exception e) { Core.Log.Error("[Console] dispatch failed: " + e); return true; }
	}
}
