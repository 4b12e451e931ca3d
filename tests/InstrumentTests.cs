/*
 * Tests the instrument layer: gauge sources and their speed units, gauges that turn needles, light
 * lamps and show digits, the odometer and trip, cockpit switches used by key, by look and click or
 * by the API, the driving events, and saving odometers and switch states. Helpers seat the player
 * with 90 frames so the cabin kit is built, add gauges or controls to the fitted profile as a mod
 * would, and feed a client's carrier request straight into the quest RPC logic. Gauges are read
 * through ChassisApi.ReadGauge, whose result carries a Valid flag, so unknown, NaN or throwing
 * sources read as invalid rather than failing the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Chassis.Api;
using Chassis.Instruments;
using Chassis.Net;
using Chassis.Seating;
using Il2CppScheduleOne;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

public class InstrumentTests
{
    // The local player at the wheel of vehicle 0, its kit built.
    private static LandVehicle Drive(World w)
    {
        var v = w.Vehicle(0);
        w.Player.EnterVehicle(v, v.Seats[0]);
        w.Step(90);
        return v;
    }

    /// <summary>
    /// Takes .Value without checking Valid, so it is only used on sources expected to read.
    /// </summary>
    private static float Read(LandVehicle v, string source) => ChassisApi.ReadGauge(v, source).Value;
    /// <summary>
    /// First bound control with that profile name; First throws when none exists.
    /// </summary>
    private static Controls.Bound Switch(LandVehicle v, string name) => Controls.Of(v).First(b => b.P.Name == name);

    // Gauges and switches added to the fitted stock profile, as a mod would.
    private static void Extra(LandVehicle v, params object[] parts)
    {
        // For gives the profile this vehicle uses; it is changed in place and then announced under
        // its code with NotifyChanged.
        var p = ChassisApi.For(v);
        // Anything that is not a GaugeProfile is cast to ControlProfile, so any other type throws
        // InvalidCastException.
        foreach (var o in parts) { if (o is GaugeProfile g) p.Gauges.Add(g); else p.Controls.Add((ControlProfile)o); }
        ChassisApi.NotifyChanged(p.Code);
    }

    // A client's request arriving at the host over the carrier RPC.
    private static void FromClient(params string[] parts) =>
        QuestManager.Instance.RpcLogic___SendQuestState_2441224929("CHSS|" + string.Join("|", parts), EQuestState.Inactive);

    [Fact]
    public void SourcesReadTheVehicleInTheUnitOfTheSpeedUnitPreference()
    {
        // The unit has spaces and capitals, and the check expects it read as mph anyway.
        using var w = new World(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"),
            "[Chassis]\nSpeedUnit = \" MPH \"\n"), "shitbox", "cheetah");
        var v = Drive(w);
        v.Rb.velocity = v.transform.forward * (50f / 3.6f);
        w.Step(2);
        Assert.True(ChassisApi.UsesMph);
        Assert.Contains("speeds in mph", w.Log);
        // A body speed of 50 km/h reads 70, the shown speed being 1.4 times the real one; "speed"
        // divides that by KmPerMile, and "speed_raw" stays at 50.
        Assert.Equal(70f, Read(v, "speed_kmh"), 1);
        Assert.Equal(70f / Sources.KmPerMile, Read(v, "speed"), 1);
        Assert.Equal(50f, Read(v, "speed_raw"), 1);
        Assert.Equal(1f, Read(v, "driver"));
        Assert.True(Read(v, "rpm") > 800f);
        // rpm reads 0 with nobody aboard.
        Assert.Equal(0f, Read(w.Vehicle(1), "rpm"));                      // nobody aboard
        Assert.Equal(TimeManager.Instance.CurrentTime, (int)Read(v, "clock"));
        var t = ChassisApi.Telemetry(v);
        Assert.Equal(70f, t.SpeedKmh.Value, 1);
        Assert.True(t.OdometerKm.Valid);
        Assert.Contains("trip_km", ChassisApi.GaugeSources);
        // Telemetry throws on null, while ReadGauge on a null vehicle returns an invalid reading.
        Assert.Throws<ArgumentNullException>(() => ChassisApi.Telemetry(null));
    }

    [Fact]
    public void SourcesOfModsAreReadRefusedOnBuiltInNamesAndInvalidWhenUnknownOrBroken()
    {
        using var w = new World(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"),
            "[Chassis]\nSpeedUnit = \"knots\"\n"), "shitbox");
        var v = w.Vehicle(0);
        Assert.False(ChassisApi.UsesMph);
        Assert.Contains("SpeedUnit 'knots' is neither kmh nor mph", w.Log);
        ChassisApi.RegisterGaugeSource("test.fuel", _ => 42f);
        // Source names match regardless of case.
        Assert.Equal(42f, Read(v, "TEST.FUEL"));
        // Registering a name again replaces the source, and a NaN result reads invalid.
        ChassisApi.RegisterGaugeSource("test.fuel", _ => float.NaN);
        Assert.False(ChassisApi.ReadGauge(v, "test.fuel").Valid);
        ChassisApi.RegisterGaugeSource("test.boom", _ => throw new InvalidOperationException("no sender"));
        Assert.False(ChassisApi.ReadGauge(v, "test.boom").Valid);
        Assert.False(ChassisApi.ReadGauge(v, "test.boom").Valid);
        // The throwing source is read twice but its failure is logged once.
        Assert.Single(w.Log.Split('\n'), l => l.Contains("source 'test.boom' failed"));
        // Built-in names can be neither registered nor removed.
        Assert.Throws<ArgumentException>(() => ChassisApi.RegisterGaugeSource("Speed", _ => 1f));
        Assert.False(ChassisApi.RemoveGaugeSource("speed"));
        Assert.True(ChassisApi.RemoveGaugeSource("test.fuel"));
        Assert.True(ChassisApi.RemoveGaugeSource("test.boom"));
        Assert.False(ChassisApi.RemoveGaugeSource("test.fuel"));
        Assert.False(ChassisApi.ReadGauge(v, "test.fuel").Valid);
        Assert.False(ChassisApi.ReadGauge(null, "speed").Valid);
    }

    [Fact]
    public void GaugesTurnNeedlesLightLampsAndShowDigits()
    {
        using var w = new World("shitbox", "cheetah");
        var v = w.Vehicle(0);
        // At 80 m the second car lies beyond the 30 m range, so its gauges stay unbound.
        w.Vehicle(1).transform.position = new Vector3(0f, 0f, -80f);    // beyond the 30 m the gauges turn in
        w.Step(60);
        Extra(v, new GaugeProfile { Name = "clock", Kind = "digits", Path = "Chassis_LampLights", Source = "clock" },
            new GaugeProfile { Name = "fuel", Kind = "digits", Path = "Chassis_LampLeft", Source = "test.none" });
        w.Player.EnterVehicle(v, v.Seats[0]);
        v.Rb.velocity = v.transform.forward * (50f / 3.6f);     // 70 km/h shown of 130
        v.lights.HeadlightsOn = true;
        TimeManager.Instance.SetTime(1258);
        w.Step(30);
        var shown = new List<string>();
        var clock = v.GetComponentsInChildren<TextMeshPro>(true).First(t => t.transform.parent.name == "Chassis_LampLights");
        // 240 frames sample the clock text starting from 12:58.
        for (int i = 0; i < 240; i++) { w.Step(); shown.Add(clock.text); }
        var lines = Gauges.Describe(v).ToList();
        Assert.Contains(lines, l => l.StartsWith("gauge speed (needle, speed) = 70") && l.EndsWith("at 10 deg"));
        Assert.Contains("gauge lights (lamp, lights) = 1, lit", lines);
        Assert.Contains("gauge indicator_left (lamp, indicator_left) = 0, dark", lines);
        // An unknown source reads "-" and its digits show "--".
        Assert.Contains("gauge fuel (digits, test.none) = -, shows '--'", lines);
        Assert.StartsWith("gauges: not bound", Gauges.Describe(w.Vehicle(1)).Single());
        // The clock jumps from minute to minute, through the hour, never smoothed between.
        Assert.Equal(new[] { "12:58", "12:59", "13:00", "13:01", "13:02" }, shown.Distinct().ToArray());
    }

    [Fact]
    public void PedalsOfTheLocalDriverReachTheSourcesAndTheRelay()
    {
        using var w = new World("shitbox", "cheetah");
        // A non-local player, giving the host a machine to relay to.
        var guest = Player.Create("Guest", "guest", false);          // a second machine to relay to
        var v = Drive(w);
        GameInput.MotionAxis = new Vector2(0f, 0.6f);
        // Space holds the handbrake while the forward axis gives 0.6 throttle.
        Input.HostKeyDown(KeyCode.Space);
        w.Step(20);
        GameInput.MotionAxis = Vector2.zero;
        Input.HostKeyUp(KeyCode.Space);
        Assert.Equal(0.6f, Read(v, "throttle"), 3);
        Assert.Equal(1f, Read(v, "handbrake"));
        Assert.True(Read(v, "rpm") > 800f);
        // The host relays its own driver's pedals to others as throttle then handbrake.
        Assert.Contains("CHSS|pedal|" + Ids.Of(v) + "|0.6|1", QuestManager.Instance.Sent);
        // The guest drives the other car: unread until its pedals arrive, then clamped to the scale.
        var c = w.Vehicle(1);
        guest.EnterVehicle(c, c.Seats[0]);
        w.Step();
        Assert.False(ChassisApi.ReadGauge(c, "throttle").Valid);
        // A requested throttle of 3 is clamped to 1.
        FromClient("req.pedal", Ids.Of(c).ToString(), "3", "1");
        Assert.Equal(1f, Read(c, "throttle"));
        Assert.Equal(1f, Read(c, "handbrake"));
    }

    [Fact]
    public void OdometerAddsDrivenStepsNotJitterOrJumpsAndTheTripResets()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        w.Step(2);
        void Move(float m) { v.transform.position += new Vector3(0f, 0f, m); w.Step(); }
        // Ten moves of 10 m shown at 1.4 times give 0.14 km; the 0.4 mm step counts as jitter and
        // the 30 m jump as a teleport, and neither is added.
        for (int i = 0; i < 10; i++) Move(10f);                          // 100 m, shown x1.4
        Move(0.0004f);
        Move(30f);                                                     // a teleport
        Assert.Equal(0.14f, Read(v, "odometer_km"), 4);
        Move(-20f);
        // The 20 m back does count, 28 m shown, so both totals reach 0.168.
        Assert.Equal(0.168f, Read(v, "trip_km"), 4);
        ChassisApi.ResetTrip(v);
        Assert.Equal(0f, Read(v, "trip_km"));
        Assert.Equal(0.168f, Read(v, "odometer_km"), 4);
        Assert.Contains("trip of shitbox net " + Ids.Of(v) + " reset (a mod)", w.Log);
        // The reset is sent to others on an odo line for this vehicle.
        Assert.Contains(QuestManager.Instance.Sent, m => m.StartsWith("CHSS|odo|" + Ids.Of(v) + ",0.168,0.000"));
    }

    [Fact]
    public void SwitchesMoveToTheirValueWithAClick()
    {
        using var w = new World("shitbox");
        var v = Drive(w);
        w.Step(60);                                                    // past the cab's quiet first second
        var lights = Switch(v, "lights");
        var stalk = Switch(v, "indicator");
        var horn = Switch(v, "horn");
        var cab = v.transform.Find("ChassisCabin");
        // No cabin source exists yet: the first sight of the switch values makes no click.
        Assert.Null(cab);                                              // no click on first sight
        v.lights.HeadlightsOn = true;
        ChassisApi.SetIndicator(v, 1);
        w.Step(2);
        // Changing the lights and the indicator afterwards creates the cabin source and plays it.
        Assert.True(v.transform.Find("ChassisCabin").GetComponent<AudioSource>().isPlaying);
        w.Step(60);
        Assert.Equal(12f, lights.Angle, 2);                            // a toggle at its end: half of 24
        Assert.Equal(12f, stalk.Angle, 2);                             // a knob at its top: half of 24
        Assert.True(Quaternion.Angle(lights.T.localRotation, lights.Rest * Quaternion.AngleAxis(12f, Vector3.right)) < 0.1f);
        ChassisApi.UseControl(v, "horn");
        w.Step(8);
        // More than 5 mm from rest means the button is pressed in.
        Assert.True(Vector3.Distance(horn.T.localPosition, horn.RestPos) > 0.005f);   // pressed in
        w.Step(60);
        Assert.Equal(horn.RestPos, horn.T.localPosition);                          // and back out
    }

    [Fact]
    public void LookingAtASwitchInFirstPersonOutlinesNamesAndUsesIt()
    {
        using var w = new World("shitbox");
        var v = Drive(w);
        // V enters first person so that looking picks switches.
        Input.HostPress(KeyCode.V);
        w.Step(2);
        // Aims the view at the named switch's box centre in world space, then two frames for the
        // hover to be picked.
        void Look(string name) { var b = Switch(v, name); FirstPersonView.LookAt(b.T.TransformPoint(b.BoxCenter)); w.Step(2); }
        void Click() { GameInput.HostButtonDown(GameInput.ButtonCode.PrimaryClick); w.Step(2); }

        Look("lights");
        Assert.Equal("lights", Cockpit.Hovered?.P.Name);
        Assert.Contains(Switch(v, "lights").Outline, o => o.activeSelf);
        // The name shown under the dot: the active text on the cockpit's own canvas.
        var label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
            .Single(t => t.transform.parent != null && t.transform.parent.name == "Chassis_CockpitDot");
        Assert.Equal("Lights", label.text);
        Click();
        Assert.True(v.lights.HeadlightsOn);
        Assert.Contains("switch 'lights' (toggle, lights) = 1 by Host", w.Log);
        Look("indicator");
        Assert.DoesNotContain(Switch(v, "lights").Outline, o => o.activeSelf);
        // Scrolling down turns the knob to -1.
        GameInput.HostScroll(-1f);
        w.Step(2);
        Assert.Equal(-1, ChassisApi.Indicator(v));
        Click();                                                       // a knob goes back to its default
        Assert.Equal(0, ChassisApi.Indicator(v));
        // Not while typing, nor with a free cursor.
        Look("hazard");
        // A click while typing, and one with a free cursor, are both held back, as the log says.
        GameInput.IsTyping = true;
        Click();
        GameInput.IsTyping = false;
        Cursor.lockState = CursorLockMode.None;
        Click();
        Assert.Equal(0, ChassisApi.Indicator(v));
        Assert.Contains("clicks wait", w.Log);
        Cursor.lockState = CursorLockMode.Locked;
        Click();
        // With the cursor locked again the hazard click sets 2.
        Assert.Equal(2, ChassisApi.Indicator(v));
        // Out of reach: looking far ahead picks nothing.
        FirstPersonView.LookAt(v.transform.position + v.transform.forward * 20f + Vector3.up);
        w.Step(2);
        Assert.Null(Cockpit.Hovered);
    }

    [Fact]
    public void SwitchActionsRunOnTheHostAndAModsActionAndListenersHearThem()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        w.Step(60);
        // trip_reset is a built-in action, while test.fog is a mod's own action registered below.
        Extra(v, new ControlProfile { Name = "trip", Kind = "button", Path = "Chassis_LampLights", Action = "trip_reset" },
            new ControlProfile { Name = "fog", Kind = "toggle", Path = "Chassis_LampLeft", Action = "test.fog" });
        var uses = new List<string>();
        var fog = new List<float>();
        // Records name and value, and adds the player's name when the use carries one.
        Action<ControlUse> heard = u => uses.Add(u.Control.Name + "=" + u.Value + (u.By != null ? " by " + u.By.PlayerName : ""));
        ChassisApi.ControlUsed += heard;
        try
        {
            ChassisApi.RegisterControlAction("test.fog", u => fog.Add(u.Value));
            w.Player.EnterVehicle(v, v.Seats[0]);
            w.Step(2);
            // A 10 m move shows as 14 m, so the trip reads 0.014 km before the reset.
            v.transform.position += new Vector3(0f, 0f, 10f);
            w.Step(2);
            ChassisApi.UseControl(v, "lights");
            Assert.True(v.lights.HeadlightsOn);
            ChassisApi.UseControl(v, "hazard");
            Assert.Equal(2, ChassisApi.Indicator(v));
            ChassisApi.UseControl(v, "indicator", -1f);
            Assert.Equal(-1, ChassisApi.Indicator(v));
            ChassisApi.UseControl(v, "horn");
            Assert.Contains("CHSS|honk|" + Ids.Of(v) + "|0", QuestManager.Instance.Sent);
            Assert.Equal(0.014f, Read(v, "trip_km"), 4);
            ChassisApi.UseControl(v, "trip");
            Assert.Equal(0f, Read(v, "trip_km"));
            ChassisApi.UseControl(v, "fog");
            Assert.Equal(1f, ChassisApi.ControlValue(v, "fog"));
            Assert.True(ChassisApi.RemoveControlAction("test.fog"));
            Assert.False(ChassisApi.RemoveControlAction("test.fog"));
            ChassisApi.UseControl(v, "fog");                                // no handler now: only the state
            // The toggle still flips its state to 0 without a handler, and the fog list keeps only
            // the first value.
            Assert.Equal(0f, ChassisApi.ControlValue(v, "fog"));
            Assert.Equal(new[] { 1f }, fog);
            Assert.Contains("no mod registered the action 'test.fog'", w.Log);
            // A seated player's use carries the player; one not seated in the car is refused.
            FromClient("req.ctl", Ids.Of(v).ToString(), "lights", Ids.Of(w.Player).ToString(), "0");
            var guest = Player.Create("Guest", "guest", false);
            FromClient("req.ctl", Ids.Of(v).ToString(), "lights", Ids.Of(guest).ToString(), "1");
            Assert.False(v.lights.HeadlightsOn);
            Assert.Contains("Guest does not sit in shitbox net " + Ids.Of(v) + " - switch 'lights' not used.", w.Log);
            // Every use reaches the listener, the refused guest's excepted, and only the one from
            // a seated player carries a name.
            Assert.Equal(new[] { "lights=1", "hazard=1", "indicator=-1", "horn=1", "trip=1", "fog=1", "fog=0", "lights=0 by Host" }, uses);
            // Built-in action names cannot be registered, an unknown control throws on use, and
            // its value reads 0.
            Assert.Throws<ArgumentException>(() => ChassisApi.RegisterControlAction("Horn", _ => { }));
            Assert.Throws<ArgumentException>(() => ChassisApi.UseControl(v, "wipers"));
            Assert.Equal(0f, ChassisApi.ControlValue(v, "wipers"));
        }
        finally { ChassisApi.ControlUsed -= heard; ChassisApi.RemoveControlAction("test.fog"); }
    }

    [Fact]
    public void DrivingEventsFireOnFlipsOnlyWhileHeardAndNotOnFirstSight()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        // The lights are on before anyone subscribes, so this state counts as first sight and
        // stays silent.
        v.lights.HeadlightsOn = true;
        w.Step(2);
        var seen = new List<string>();
        Action<LandVehicle, bool> lights = (_, on) => seen.Add("lights " + on), brake = (_, on) => seen.Add("brake " + on),
            reverse = (_, on) => seen.Add("reverse " + on), driver = (_, on) => seen.Add("driver " + on);
        ChassisApi.HeadlightsChanged += lights;
        ChassisApi.BrakeChanged += brake;
        ChassisApi.ReverseChanged += reverse;
        ChassisApi.DriverChanged += driver;
        try
        {
            w.Step(2);                                                     // first sight: lights already on, silent
            v.lights.HeadlightsOn = false;
            w.Player.EnterVehicle(v, v.Seats[0]);
            w.Step(2);
            // Full back axis at rest engages reverse.
            GameInput.MotionAxis = new Vector2(0f, -1f);                    // at rest: reverse
            w.Step(2);
            // Rolling forward, the same back axis brakes instead, so reverse ends.
            v.Rb.velocity = v.transform.forward * 5f;                       // rolling forward: brake
            w.Step(2);
            GameInput.MotionAxis = Vector2.zero;
            w.Step(2);
            Assert.Equal(new[] { "lights False", "driver True", "reverse True", "brake True", "reverse False", "brake False" }, seen);
            ChassisApi.HeadlightsChanged -= lights; ChassisApi.BrakeChanged -= brake;
            ChassisApi.ReverseChanged -= reverse; ChassisApi.DriverChanged -= driver;
            w.Player.ExitVehicle();                                         // nobody listens: nothing
            w.Step(2);
            ChassisApi.DriverChanged += driver;
            w.Step(2);                                                      // a new baseline, silent
            Assert.Equal(6, seen.Count);
            w.Player.EnterVehicle(v, v.Seats[0]);
            w.Step(2);
            Assert.Equal("driver True", seen[6]);
        }
        finally
        {
            GameInput.MotionAxis = Vector2.zero;
            ChassisApi.HeadlightsChanged -= lights; ChassisApi.BrakeChanged -= brake;
            ChassisApi.ReverseChanged -= reverse; ChassisApi.DriverChanged -= driver;
        }
    }

    [Fact]
    public void TheSaveKeepsOdometersAndSwitchesAndTheLoadedWorldTakesThemBack()
    {
        using var w = new World("shitbox", "cheetah");
        var v = w.Vehicle(0);
        w.Step(60);
        Extra(v, new ControlProfile { Name = "fog", Kind = "toggle", Path = "Chassis_LampLeft" });
        w.Step(2);
        v.transform.position += new Vector3(0f, 0f, 10f);
        w.Step(2);
        ChassisApi.UseControl(v, "fog");
        // Only player-owned cars are saved, so this one must be left out.
        w.Vehicle(1).IsPlayerOwned = false;                                // an NPC's car is not kept
        w.Vehicle(1).transform.position += new Vector3(0f, 0f, 10f);
        w.Step(2);
        SaveManager.Instance.Save();
        w.Step(2);
        string save = LoadManager.Instance.LoadedGameFolderPath;
        // A single pipe-separated line: the vehicle's GUID, its odometer written with invariant
        // culture, and its switch states in the fourth field.
        string[] kept = Assert.Single(File.ReadAllLines(Path.Combine(save, Store.FileName))).Split('|');
        Assert.Equal(v.GUID.ToString(), kept[0]);
        Assert.Equal(0.014, double.Parse(kept[1], System.Globalization.CultureInfo.InvariantCulture), 6);
        Assert.Equal("fog=1", kept[3]);

        var guid = v.GUID;
        // Loading the same save again and giving it 90 frames lets the rebuilt vehicle take back
        // its odometer and switch state.
        HostWorld.Load(save, "shitbox");                                    // the same save, loaded again
        w.Step(90);
        v = w.Vehicle(0);
        Assert.Equal(guid, v.GUID);
        Assert.Equal(0.014f, Read(v, "odometer_km"), 4);
        Assert.Equal(1f, ChassisApi.ControlValue(v, "fog"));
        Assert.Contains("1 switch state(s) from the save", w.Log);
    }
}
