/*
 * Checks the ground under all modules: the framing of carrier messages, a run of every module on
 * foot, driving, as passenger and at night, a reset of the registry when the world scene is left,
 * and the logging of a module that throws each frame. The logging check counts log lines to show
 * one full report with its exception, then a line that sums up the repeats in a five-second
 * window.
 */
using System;
using Chassis.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

public class CoreTests
{
    [Fact]
    public void MessageFramingRoundTripsAndRefusesAPipe()
    {
        string wire = new ChassisNet.Msg("req.tune", new[] { "3", "paint", "FF0000,matte" }).Encode();
        // Encode joins the prefix, the op and each argument with pipes; an op starting "req."
        // counts as a request.
        Assert.Equal("CHSS|req.tune|3|paint|FF0000,matte", wire);
        Assert.True(ChassisNet.Msg.TryDecode(wire, out var back));
        Assert.Equal("req.tune", back.Op);
        Assert.True(back.IsRequest);
        Assert.Equal("FF0000,matte", back.Arg(2));
        // An argument past the end reads as an empty string, not an exception.
        Assert.Equal("", back.Arg(9));
        // A line without the CHSS prefix is not a carrier message.
        Assert.False(ChassisNet.Msg.TryDecode("quest-guid-1", out _));
        // A pipe inside an argument would break the framing, so Encode throws.
        Assert.Throws<ArgumentException>(() => new ChassisNet.Msg("tune", new[] { "a|b" }).Encode());
    }

    [Fact]
    public void EveryModuleRunsOnFootDrivingAsPassengerAndAtNight()
    {
        using var w = new World("shitbox", "cheetah");
        w.Step(30);
        w.Vehicle(0).Interacted();
        Il2CppScheduleOne.GameInput.MotionAxis = new Vector2(0.5f, 1f);
        w.Step(120);
        Il2CppScheduleOne.GameTime.TimeManager.Instance.SetTime(2300);
        w.Vehicle(0).Rb.velocity = new Vector3(0f, 0f, 15f);
        w.Step(120);
        Il2CppScheduleOne.GameInput.MotionAxis = Vector2.zero;
        w.Player.ExitVehicle();
        w.Player.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[1]);
        w.Step(120);
        Assert.Contains("Chassis loaded.", w.Log);
        Assert.Contains("seated in cheetah seat 1", w.Log);
        // No module logged a failure through any of these states.
        Assert.DoesNotContain("failed this frame", w.Log);
    }

    [Fact]
    public void LeavingTheWorldResetsTheModulesAndOutsideItNoneRuns()
    {
        using var w = new World("shitbox");
        w.Step(60);
        Assert.NotEmpty(Vehicles.Registry.All);
        // Loading the Menu scene empties the registry at once, and frames outside the world do not
        // fill it again.
        Engine.LoadScene("Menu");
        Assert.Empty(Vehicles.Registry.All);
        w.Step(60);
        Assert.Empty(Vehicles.Registry.All);
    }

    [Fact]
    public void AFailingModuleIsLoggedOnceAndItsRepeatsCountedUntilTheNextLine()
    {
        using var w = new World("shitbox");
        w.Step(30);
        // The vehicle list gone: the registry fails on each refresh, once a second, for 7 s.
        var manager = NetworkSingleton<VehicleManager>.Instance;
        var list = manager.AllVehicles;
        manager.AllVehicles = null;
        // Seven seconds of frames with the list gone: the first failure is logged with its
        // exception, the later ones only counted, and a single line reports 4 more within its 5 s
        // window.
        w.Step(60 * 7);
        manager.AllVehicles = list;
        string[] lines = Array.FindAll(w.Log.Split('\n'), l => l.Contains("[Core] vehicles failed this frame"));
        Assert.Equal(2, lines.Length);
        Assert.Contains("[Core] vehicles failed this frame: System.NullReferenceException", lines[0]);
        Assert.Contains("[Core] vehicles failed this frame (and 4 more time(s) in the last 5 s)", lines[1]);
    }
}
