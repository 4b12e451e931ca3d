using System;
using System.Reflection;
using Chassis.Net;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

public class CoreTests
{
    [Fact]
    public void MessageFramingRoundTripsAndRefusesAPipe()
    {
        string wire = new ChassisNet.Msg("req.tune", new[] { "3", "paint", "FF0000,matte" }).Encode();
        Assert.Equal("CHSS|req.tune|3|paint|FF0000,matte", wire);
        Assert.True(ChassisNet.Msg.TryDecode(wire, out var back));
        Assert.Equal("req.tune", back.Op);
        Assert.True(back.IsRequest);
        Assert.Equal("FF0000,matte", back.Arg(2));
        Assert.Equal("", back.Arg(9));
        Assert.False(ChassisNet.Msg.TryDecode("quest-guid-1", out _));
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
        Assert.DoesNotContain("failed this frame", w.Log);
    }

    [Fact]
    public void LeavingTheWorldResetsTheModulesAndOutsideItNoneRuns()
    {
        using var w = new World("shitbox");
        w.Step(60);
        Assert.NotEmpty(Vehicles.Registry.All);
        Engine.LoadScene("Menu");
        Assert.Empty(Vehicles.Registry.All);
        w.Step(60);
        Assert.Empty(Vehicles.Registry.All);
    }

    [Fact]
    public void GuardLogsAFailureOnceAndCountsItsRepeatsUntilTheNextLine()
    {
        using var w = new World();
        var guard = typeof(Core).GetMethod("Guard", BindingFlags.NonPublic | BindingFlags.Static);
        Action boom = () => throw new InvalidOperationException("boom");
        for (int i = 0; i < 4; i++) { guard.Invoke(null, new object[] { "test module", boom }); w.Step(); }
        w.Step(400); // past the 5 s window
        guard.Invoke(null, new object[] { "test module", boom });
        string[] lines = w.Log.Split('\n');
        Assert.Equal(2, Array.FindAll(lines, l => l.Contains("[Core] test module failed this frame")).Length);
        Assert.Contains("test module failed this frame (and 3 more time(s) in the last 5 s)", w.Log);
    }
}
