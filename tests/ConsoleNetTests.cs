/*
 * Checks the "chassis" console command and the co-op carrier on a host with no clients, by typing
 * lines into the game console and stepping a World. Each check marks the log length first and
 * reads only the text added after it, so output from earlier steps never reaches an assertion. A
 * reply shows up in two forms: the mod's own "[Chassis]" lines at once, and the console's
 * "[Console]" echo one frame later, so most checks step a frame before reading. The carrier check
 * sends lines with the "CHSS|" prefix through the quest manager and expects them handled on the
 * host and kept out of its quest state table, while plain quest ids are stored.
 */
using System.Linq;
using Chassis.Api;
using Chassis.Debugging;
using Chassis.Instruments;
using Chassis.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using Xunit;
using GameConsole = Il2CppScheduleOne.Console;
using L2 = Il2CppSystem.Collections.Generic.List<string>;

namespace Chassis.Tests;

/// The "chassis" console command and the co-op carrier on the lone host.
public class ConsoleNetTests
{
    // Types a line into the game console, runs frames, and returns what was printed meanwhile.
    static string Type(World w, string line, int frames = 1)
    {
        // Marking the log length before submitting makes the substring hold only what this line
        // and the frames after it printed.
        int at = w.Log.Length;
        GameConsole.SubmitCommand(line);
        // At least one frame is needed because the console echo of the reply arrives on the next
        // frame.
        w.Step(frames);
        return w.Log.Substring(at);
    }

    /// <summary>
    /// Counts lines, not occurrences: the text is split on newlines and each line holding the part
    /// counts once, so two echoes of the help line give 2.
    /// </summary>
    static int Count(string text, string part) => text.Split('\n').Count(l => l.Contains(part));

    [Fact]
    public void BareWordGivesTheHelpEchoedIntoTheConsoleOnTheNextFrame()
    {
        using var w = new World();
        int at = w.Log.Length;
        GameConsole.SubmitCommand("chassis");
        // Read before any frame runs, so only the mod's own output can be present yet.
        string now = w.Log.Substring(at);
        Assert.Contains("[Chassis] telemetry [net id]", now);
        Assert.DoesNotContain("[Console] [Chassis]", now);
        w.Step();
        string next = w.Log.Substring(at);
        Assert.Contains("[Console] [Chassis] zones [off]", next);
        // Exactly one echo, so the help is not printed twice between the console and the mod's
        // dispatcher.
        Assert.Equal(1, Count(next, "[Console] [Chassis] telemetry [net id]"));
        Assert.DoesNotContain("not found", next);
    }

    [Fact]
    public void TelemetryPicksTheNetIdThenTheSeatThenTheNearestCar()
    {
        using var w = new World("shitbox", "cheetah");
        w.Step(90);
        int cheetah = Ids.Of(w.Vehicle(1)), shitbox = Ids.Of(w.Vehicle(0));

        string byId = Type(w, "chassis telemetry " + cheetah);
        Assert.Contains($"telemetry of cheetah net {cheetah}, units km/h\n", byId);
        Assert.Contains("[Chassis]   rpm             0        revolutions per minute", byId);
        Assert.Contains("[Chassis] switch lights (toggle, lights", byId);

        // With no id given, the seat wins: the shitbox is reported while the player sits in it.
        w.Player.EnterVehicle(w.Vehicle(0), w.Vehicle(0).Seats[0]);
        w.Step(90);
        string seated = Type(w, "chassis telemetry");
        Assert.Contains($"telemetry of shitbox net {shitbox}", seated);
        Assert.Contains("[Chassis] gauge rpm (needle, rpm) = ", seated);
        Assert.Contains("[Chassis]   driver          1 ", seated);

        w.Player.ExitVehicle();
        w.Player.transform.position = new Vector3(8f, 0f, 5f);
        w.Step();
        Assert.Contains($"telemetry of cheetah net {cheetah}", Type(w, "chassis telemetry"));

        w.Player.transform.position = new Vector3(0f, 0f, -40f); // 45 m from the nearest car
        w.Step();
        Assert.Contains("telemetry: no vehicle (sit in one", Type(w, "chassis telemetry"));
        // A word that is not a number is refused by name, while a number that matches no vehicle
        // (999) gives the same "no vehicle" reply as standing too far away.
        Assert.Contains("not a net id: 'x'", Type(w, "chassis telemetry x"));
        Assert.Contains("telemetry: no vehicle", Type(w, "chassis telemetry 999"));
    }

    [Fact]
    public void TelemetryReportsTheProfileTheCarUsesAfterAssign()
    {
        using var w = new World("shitbox");
        w.Step(90);
        try
        {
            string id = Ids.Of(w.Vehicle(0)).ToString();
            // After Assign the telemetry header says no Chassis profile; after Unassign the plain
            // header comes back, and "Telemetry" with a capital still matches the subcommand.
            ChassisApi.Assign(w.Vehicle(0), "i45_nothing");
            Assert.Contains("units km/h, no Chassis profile", Type(w, "chassis telemetry " + id));
            ChassisApi.Unassign(w.Vehicle(0));
            Assert.Contains("units km/h\n", Type(w, "chassis Telemetry " + id));
        }
        finally { ChassisApi.Unassign(w.Vehicle(0)); }
    }

    [Fact]
    public void ZonesSwitchTheHitBoxesOnAndOff()
    {
        using var w = new World("shitbox");
        w.Player.EnterVehicle(w.Vehicle(0), w.Vehicle(0).Seats[0]);
        w.Step(90);
        // V switches to first person unless it is rebound, and the 30 frames let the cockpit
        // settle before zones are shown.
        Input.HostPress(KeyCode.V);
        w.Step(30);
        try
        {
            Assert.Contains("hit zones on: green boxes", Type(w, "chassis zones", 10));
            Assert.True(Cockpit.ShowZones);
            // Only controls that have a hit-zone object are checked; a null Zone is skipped.
            var zones = Controls.Of(w.Vehicle(0)).Select(b => b.Zone).Where(z => z != null).ToList();
            Assert.NotEmpty(zones);
            Assert.All(zones, z => Assert.True(z.activeSelf));

            Assert.Contains("[Chassis] hit zones off", Type(w, "chassis zones off"));
            Assert.False(Cockpit.ShowZones);
            Assert.All(zones, z => Assert.False(z.activeSelf));
        }
        finally { Cockpit.SetZones(false); }
    }

    [Fact]
    public void UnknownWordsOtherLinesAndTheTwinOverloads()
    {
        using var w = new World();
        string bogus = Type(w, "chassis bogus");
        Assert.Contains("[Console] [Chassis] unknown subcommand 'bogus', try 'chassis help'", bogus);
        Assert.DoesNotContain("not found", bogus);
        Assert.Contains("[Console] Command 'foo' not found.", Type(w, "foo bar"));
        Assert.Contains("[Console] help: Lists all commands", Type(w, "help"));

        // The same line through both overloads in one frame runs once; in the next frame again.
        int at = w.Log.Length;
        // The spaced string and the list name the same words; within one frame the second
        // submission is dropped, so only one help echo appears.
        GameConsole.SubmitCommand("chassis   help");
        GameConsole.SubmitCommand(new L2 { "chassis", "help" });
        w.Step();
        Assert.Equal(1, Count(w.Log.Substring(at), "[Console] [Chassis] zones [off]"));
        // In a new frame the same line runs again, so the count from the same mark reaches 2.
        GameConsole.SubmitCommand(new L2 { "chassis", "help" });
        w.Step();
        Assert.Equal(2, Count(w.Log.Substring(at), "[Console] [Chassis] zones [off]"));
    }

    [Fact]
    public void RegisteredOnceAsAChassisCommandThatReachesTheDispatcher()
    {
        using var w = new World();
        w.Step(30);
        // Read by index from the game's command list; after 30 frames exactly one entry may carry
        // the word, and it must be the mod's command type.
        var mine = Enumerable.Range(0, GameConsole.Commands.Count).Select(i => GameConsole.Commands[i])
            .Where(c => c.CommandWord == "chassis").ToList();
        Assert.Single(mine);
        Assert.IsType<ChassisConsoleCommand>(mine[0]);
        Assert.Contains("[Console] chassis: Chassis: instrument telemetry", Type(w, "help"));
        try
        {
            int at = w.Log.Length;
            // Calling Execute directly skips the console parser: the state flips at once, while
            // the console echo still waits for the frame step.
            mine[0].Execute(new L2 { "zones" });
            Assert.True(Cockpit.ShowZones);
            w.Step();
            mine[0].Execute(new L2 { "zones", "off" });
            Assert.False(Cockpit.ShowZones);
            Assert.Contains("[Console] [Chassis] hit zones on", w.Log.Substring(at));
        }
        finally { Cockpit.SetZones(false); }
    }

    [Fact]
    public void CarrierHandlesRequestsLocallyAndKeepsItsStatesFromTheQuests()
    {
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        string id = Ids.Of(v).ToString();
        var quests = NetworkSingleton<QuestManager>.Instance;
        // The quest manager records what it sends in Sent, so clearing it leaves only this check's
        // messages.
        quests.Sent.Clear();

        ChassisNet.ToHost("req.blink", id, "5"); // handled here, cleaned to 1 and sent to all
        Assert.Equal(1, ChassisApi.Indicator(v));
        // The host broadcasts the cleaned state as "blink", not the incoming "req.blink".
        Assert.Equal(new[] { $"CHSS|blink|{id}|1" }, quests.Sent);

        quests.SendQuestState($"CHSS|req.blink|{id}|-1", EQuestState.Inactive); // a client's request, sent prefix
        Assert.Equal(-1, ChassisApi.Indicator(v));
        quests.ReceiveQuestState(null, $"CHSS|req.blink|{id}|0", EQuestState.Inactive); // the receive prefix
        Assert.Equal(0, ChassisApi.Indicator(v));
        // None of the carrier lines was stored as a quest state.
        Assert.Empty(quests.States);

        // An id without the CHSS prefix is an ordinary quest and is kept.
        quests.SendQuestState("quest-guid-1", EQuestState.Active);
        Assert.Equal(EQuestState.Active, quests.States["quest-guid-1"]);
        Assert.Single(quests.States);
    }
}
