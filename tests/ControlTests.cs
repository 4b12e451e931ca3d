/*
 * Drives the vehicle control modules through a World: indicators and their lamps, stock lamp
 * cutting, the horn and lock chirps, automatic headlights, speed-sensitive steering, hinged parts,
 * the registry and key bindings from the preferences file. Most checks first fit a vehicle with a
 * changed copy of its profile through Refit, seat the player, then feed keys, motion axes or API
 * calls before looking at materials, audio sources, light states, rotations and log lines.
 * World.Step runs whole frames for per-frame logic, while Seconds advances engine time in
 * quarter-second slices for timers such as the headlight afterglow and the honk flashes. Static
 * subscriptions and settings are undone in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Chassis.Api;
using Chassis.Vehicles;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

/// <summary>The vehicle controls: indicators, stock lamps, horn, sounds, automatic lights, steering, moving parts, registry, key bindings.</summary>
public class ControlTests
{
    // The fitted profile of the vehicle's code again, changed and registered as a mod would; then
    // a second for the vehicle lists to take in the fitted vehicles.
    static void Refit(World w, LandVehicle v, Action<ChassisProfile> change)
    {
        // Working on a clone leaves the registered profile unchanged until Register replaces it
        // with the altered copy.
        var p = ChassisApi.Get(v.vehicleCode).Clone();
        change(p);
        ChassisApi.Register(p);
        // Sixty frames cover the registry's once-a-second refresh, so the fitted vehicle takes in
        // the new profile before the caller goes on.
        w.Step(60);
    }

    /// <summary>
    /// Pairs the front and rear indicator meshes by side; the lamp colour stays at its default,
    /// which the blink check expects multiplied by 4 in the emission.
    /// </summary>
    static void WithLamps(World w, LandVehicle v) => Refit(w, v, p => p.Lamps = new LampProfile
        { Left = { "Indicator_FL", "Indicator_RL" }, Right = { "Indicator_FR", "Indicator_RR" } });

    /// <summary>
    /// First component with that name, inactive children included; First throws when there is none.
    /// </summary>
    static T Part<T>(LandVehicle v, string name) where T : Component =>
        v.GetComponentsInChildren<T>(true).First(c => c.name == name);

    // Runs frames until the blink is in its lit (or dark) half.
    static void StepTo(World w, bool lit) { while (Indicators.Phase != lit) w.Step(); }

    static void Press(World w, KeyCode key, int frames = 2) { Input.HostPress(key); w.Step(frames); }

    /// <summary>
    /// Advances engine time, not frames, in 0.25 s slices while t is below s: Seconds(1.5f) runs 6
    /// slices, while Seconds(0.4f) runs 2 (at 0 and 0.25), which is 0.5 s.
    /// </summary>
    static void Seconds(float s) { for (float t = 0f; t < s; t += 0.25f) Engine.Step(0.25f); }

    [Fact]
    public void IndicatorKeysSignalBlinkTheProfileLampsAndCancelAfterTheTurn()
    {
        using var w = new World("hounddog");
        var v = w.Vehicle(0);
        WithLamps(w, v);
        w.Player.EnterVehicle(v, v.Seats[0]);
        w.Step(5);
        var fl = Part<MeshRenderer>(v, "Indicator_FL");
        var fr = Part<MeshRenderer>(v, "Indicator_FR");
        // The stock material before any blink: the lit half swaps in a named copy, and the dark
        // half must return this same instance.
        Material amber = fl.sharedMaterial;

        Press(w, KeyCode.LeftArrow);
        Assert.Equal(-1, ChassisApi.Indicator(v));
        StepTo(w, true);
        Assert.Equal("indicator_amber_ChassisIndicator", fl.sharedMaterial.name);
        // The lit copy glows with the default lamp colour times 4.
        Assert.Equal(new LampProfile().Color * 4f, fl.sharedMaterial.GetColor("_EmissionColor"));
        // The right front keeps the stock material, since only the signalled side blinks.
        Assert.Same(amber, fr.sharedMaterial);
        StepTo(w, false);
        Assert.Same(amber, fl.sharedMaterial);
        Press(w, KeyCode.LeftArrow);                 // the side already shown: off
        Assert.Equal(0, ChassisApi.Indicator(v));

        Press(w, KeyCode.RightArrow);
        GameInput.MotionAxis = new Vector2(1f, 0f);  // past 12 degrees into the turn
        w.Step(60);
        Assert.Equal(1, ChassisApi.Indicator(v));
        GameInput.MotionAxis = Vector2.zero;         // and back under 3
        w.Step(60);
        Assert.Equal(0, ChassisApi.Indicator(v));
        Assert.Contains(Registry.Name(v) + " is out of the turn - signal off.", w.Log);
        // Each blink also plays a relay tick in the vehicle, which the log reports by name.
        Assert.Contains("[Indicators] relay tick played in " + Registry.Name(v), w.Log);
    }

    [Fact]
    public void IndicatorRulesHazardsApiAndTheNoLampsPath()
    {
        using var w = new World("hounddog", "cheetah");
        var v = w.Vehicle(0);
        WithLamps(w, v);
        var seen = new System.Collections.Generic.List<int>();
        // Only changes on this vehicle are kept, because the static event fires for every vehicle.
        Action<LandVehicle, int> onChange = (lv, side) => { if (lv == v) seen.Add(side); };
        ChassisApi.IndicatorChanged += onChange;
        try
        {
            w.Player.EnterVehicle(v, v.Seats[0]);
            w.Step(5);
            // A small flick of the wheel does not arm the cancel.
            Press(w, KeyCode.LeftArrow);
            GameInput.MotionAxis = new Vector2(-0.25f, 0f);
            w.Step(30);
            GameInput.MotionAxis = Vector2.zero;
            w.Step(30);
            Assert.Equal(-1, ChassisApi.Indicator(v));

            // Hazards as documented: 2 lights both sides; any other value is its sign.
            ChassisApi.SetIndicator(v, 2);
            // One frame applies the request; StepTo then waits for the lit half of the shared
            // blink phase.
            w.Step();
            StepTo(w, true);
            Assert.True(ChassisApi.IndicatorLit(v));
            // Hazards light the rear lamps of both sides.
            Assert.EndsWith("_ChassisIndicator", Part<MeshRenderer>(v, "Indicator_RL").sharedMaterial.name);
            Assert.EndsWith("_ChassisIndicator", Part<MeshRenderer>(v, "Indicator_RR").sharedMaterial.name);
            StepTo(w, false);
            Assert.False(ChassisApi.IndicatorLit(v));
            // Any value other than 2 is reduced to its sign, so -7 becomes -1.
            ChassisApi.SetIndicator(v, -7);
            w.Step();
            Assert.Equal(-1, ChassisApi.Indicator(v));
            ChassisApi.SetIndicator(v, 0);
            w.Step();
            // The listener hears the value actually applied: -1 from the key, 2, then -1 for the
            // -7, then 0.
            Assert.Equal(new[] { -1, 2, -1, 0 }, seen);

            // A vehicle whose profile has no lamps: the key does nothing and says so.
            w.Player.ExitVehicle();
            w.Player.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[0]);
            w.Step(5);
            Press(w, KeyCode.RightArrow);
            Assert.Equal(0, ChassisApi.Indicator(w.Vehicle(1)));
            Assert.Contains(Registry.Name(w.Vehicle(1)) + " has no indicator lamps in its profile - the arrow key does nothing.", w.Log);
        }
        finally { ChassisApi.IndicatorChanged -= onChange; }
    }

    [Fact]
    public void StockLampsAreCutFromTheIndicatorAndBrakeMeshesAndBlink()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        // This vehicle is not refitted with lamps, so its stock indicator and brake meshes are cut
        // into lamps; the log lists the triangle split per mesh, such as 12 faces for the left and
        // 0 for the right on the left front part.
        ChassisApi.SetIndicator(v, 1);
        w.Step(2);
        Assert.Contains(Registry.Name(v) + ": 2 left and 2 right lamp(s) from indicator Indicator_FL (12+0 triangles), indicator Indicator_FR (0+12 triangles), brake light Brakelight_L", w.Log);
        var front = Part<MeshRenderer>(v, "Indicator_FR");
        // The cut lamps are children named Chassis_Indicator_L or _R under the stock parts, the
        // brake light included.
        var lamp = front.transform.Find("Chassis_Indicator_R").gameObject;
        var brake = Part<Transform>(v, "Brakelight_R").Find("Chassis_Indicator_R").gameObject;
        var left = Part<Transform>(v, "Indicator_FL").Find("Chassis_Indicator_L").gameObject;
        // The copy is the stock lamp's faces, lifted 4 mm along their normals.
        Bounds was = front.GetComponent<MeshFilter>().sharedMesh.bounds, copy = lamp.GetComponent<MeshFilter>().sharedMesh.bounds;
        Assert.True(Vector3.Distance(was.center, copy.center) < 1e-4f);
        // Lifting each face 4 mm outward widens the box by 0.008 along x while its centre stays
        // within 1e-4.
        Assert.Equal(was.size.x + 0.008f, copy.size.x, 4);
        StepTo(w, true);
        Assert.True(lamp.activeSelf && brake.activeSelf);
        // Signalling right leaves the left copy off even in the lit half.
        Assert.False(left.activeSelf);
        StepTo(w, false);
        Assert.False(lamp.activeSelf);
    }

    [Fact]
    public void HornHeldByTheDriverHonkFlashesAndLocksChirp()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        // The game's SFX volume is set to 0.5 so the horn's scaled volume can be checked.
        AudioManager.Instance.Volumes[EAudioType.SFX] = 0.5f;
        w.Player.EnterVehicle(v, v.Seats[0]);
        w.Step(5);
        // Holding G as driver starts a looping source on a child named ChassisHornHeld.
        Input.HostKeyDown(KeyCode.G);
        w.Step(10);
        var held = v.transform.Find("ChassisHornHeld").GetComponent<AudioSource>();
        Assert.True(held.isPlaying && held.loop);
        Assert.Equal("chassis.horn", held.clip.name);
        Assert.Equal(0.4f, held.volume, 3);   // 0.8 times the game's SFX volume
        Input.HostKeyUp(KeyCode.G);
        w.Step(2);
        Assert.False(held.isPlaying);
        Input.HostKeyDown(KeyCode.G);
        // Holding G again and leaving the seat stops the horn before the key is released, and the
        // log gives the reason.
        w.Step(2);
        w.Player.ExitVehicle();
        w.Step(2);
        Input.HostKeyUp(KeyCode.G);
        Assert.False(held.isPlaying);
        Assert.Contains("horn of net " + Net.Ids.Of(v) + " stops (the driver left the seat)", w.Log);

        // A honk from the API flashes the headlights twice and puts them back.
        var lights = v.lights;
        // Traced with Seconds: on after the frame, off after 0.5 s, on after another 0.5 s, off
        // after a further 1 s, which is the double flash and the lights put back.
        ChassisApi.Honk(v, true);
        w.Step();
        Assert.True(lights.HeadlightsOn);
        Seconds(0.4f);
        Assert.False(lights.HeadlightsOn);
        Seconds(0.4f);
        Assert.True(lights.HeadlightsOn);
        Seconds(1f);
        Assert.False(lights.HeadlightsOn);
        Assert.Contains("honked " + Registry.Name(v), w.Log);

        // Locking chirps twice (the second 0.22 s later), unlocking once.
        var chirp = v.transform.Find("ChassisHorn").GetComponent<AudioSource>();
        ChassisApi.SetLocked(v, true);
        w.Step();
        // Locking plays on the ChassisHorn source, and a quarter second later it still plays
        // because of the second chirp.
        Engine.Step(0.25f);
        Assert.True(chirp.isPlaying);
        ChassisApi.SetLocked(v, false);
        w.Step();
        // After unlocking and a quarter second the same source is silent, which fits the single
        // unlock chirp.
        Engine.Step(0.25f);
        Assert.False(chirp.isPlaying);
        Assert.Contains("] lock chirp on " + Registry.Name(v), w.Log);
        Assert.Contains("unlock chirp on " + Registry.Name(v), w.Log);
    }

    [Fact]
    public void HornSoundComesFromTheTuningThenTheProfileThenTheBuiltIn()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        // A built-in name is known before it has ever played.
        Assert.True(ChassisApi.SetHorn(v, "chassis.chirp"));
        Assert.False(ChassisApi.SetHorn(v, "no.such.sound"));
        Assert.Contains("horn = 'no.such.sound' refused, no sound 'no.such.sound' is registered", w.Log);
        // Mono clips of 4410 samples at 44100 Hz, each 0.1 s long.
        var mine = AudioClip.Create("mine", 4410, 1, 44100, false);
        var theirs = AudioClip.Create("theirs", 4410, 1, 44100, false);
        ChassisApi.RegisterSound("test.mine", mine);
        ChassisApi.RegisterSound("test.theirs", theirs);
        // The profile names test.theirs, yet the first Held returns chassis.chirp, because the
        // tuning from SetHorn above takes precedence over the profile.
        Refit(w, v, p => p.Horn = new HornProfile { Clip = "test.theirs" });
        w.Player.EnterVehicle(v, v.Seats[0]);
        w.Step(5);

        // Holds G for 3 frames, releases for 3, and returns the clip that the held source used.
        AudioClip Held()
        {
            Input.HostKeyDown(KeyCode.G);
            w.Step(3);
            Input.HostKeyUp(KeyCode.G);
            w.Step(3);
            return v.transform.Find("ChassisHornHeld").GetComponent<AudioSource>().clip;
        }
        Assert.Equal("chassis.chirp", Held().name);
        Assert.True(ChassisApi.SetHorn(v, "test.mine"));
        Assert.Same(mine, Held());
        // Clearing the tuning with null lets the profile's clip play again.
        Assert.True(ChassisApi.SetHorn(v, null));
        Assert.Same(theirs, Held());
        // No fallback warning means every name used here resolved.
        Assert.DoesNotContain("is not registered, the built-in", w.Log);
    }

    [Fact]
    public void AutomaticHeadlightsAtNightWithAfterglowLockAndDaybreak()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        Refit(w, v, p => p.AutoLights = true);
        var lights = v.lights;
        var clock = TimeManager.Instance;
        // The clock is in hours and minutes, so 2300 is 23:00, night for the automatic lights.
        clock.SetTime(2300);
        w.Player.EnterVehicle(v, v.Seats[0]);
        Seconds(1.5f);
        Assert.True(lights.HeadlightsOn);
        // A hand on the switch holds until the decision changes.
        lights.HeadlightsOn = false;
        Seconds(3f);
        Assert.False(lights.HeadlightsOn);
        // Noon then night changes the decision twice, so the lights return despite the hand that
        // switched them off.
        clock.SetTime(1200);
        Seconds(1.5f);
        clock.SetTime(2300);
        Seconds(1.5f);
        Assert.True(lights.HeadlightsOn);
        // The afterglow: a minute after the driver left.
        w.Player.ExitVehicle();
        // Still on 50 s after leaving, off by 62 s, which spans the minute of afterglow.
        Seconds(50f);
        Assert.True(lights.HeadlightsOn);
        Seconds(12f);
        Assert.False(lights.HeadlightsOn);
        Assert.Contains("afterglow ends: the minute is up.", w.Log);
        // Locking ends it at once, and so does the day.
        w.Player.EnterVehicle(v, v.Seats[0]);
        Seconds(1.5f);
        w.Player.ExitVehicle();
        Seconds(1.5f);
        // Locking during the afterglow ends it within the next 1.5 s.
        ChassisApi.SetLocked(v, true);
        Seconds(1.5f);
        Assert.False(lights.HeadlightsOn);
        ChassisApi.SetLocked(v, false);
        w.Player.EnterVehicle(v, v.Seats[0]);
        Seconds(1.5f);
        w.Player.ExitVehicle();
        Seconds(1.5f);
        Assert.True(lights.HeadlightsOn);
        // 600 is 06:00, and daybreak ends the afterglow that the exit just started.
        clock.SetTime(600);
        Seconds(1.5f);
        Assert.False(lights.HeadlightsOn);
        Assert.Contains("afterglow ends: it was locked.", w.Log);
        Assert.Contains("afterglow ends: the day broke.", w.Log);
    }

    // The wheel's angle after a second at full lock at 100 km/h.
    static float LockAtSpeed(World w)
    {
        var v = w.Vehicle(0);
        w.Player.EnterVehicle(v, v.Seats[0]);
        w.Step(5);
        // 100 km/h divided by 3.6 is about 27.8 m/s along the car's forward.
        v.Rb.velocity = v.transform.forward * (100f / 3.6f);
        GameInput.MotionAxis = new Vector2(1f, 0f);
        // Sixty frames of full right axis stand for the second at full lock.
        w.Step(60);
        GameInput.MotionAxis = Vector2.zero;
        return v.CurrentSteerAngle;
    }

    [Fact]
    public void SpeedSteeringTakesLockAwayAtSpeedUnlessThePreferenceIsOff()
    {
        using (var w = new World("shitbox"))
        {
            // 100 of 110 km/h: SmoothStep gives 0.977, so 35 degrees times 1 - 0.65 * 0.977.
            Assert.Equal(35f * (1f - 0.65f * Mathf.SmoothStep(0f, 1f, 100f / 110f)), LockAtSpeed(w), 2);
            // Coming back runs at 1.25 times the steer rate: 75 degrees a second.
            float at = w.Vehicle(0).CurrentSteerAngle;
            w.Step(6);
            // Six frames at 75 degrees a second and 60 frames a second take 7.5 degrees off the
            // angle.
            Assert.Equal(at - 75f * 6f / 60f, w.Vehicle(0).CurrentSteerAngle, 2);
        }
        // The World callback writes the preferences file into its directory before start; with
        // SpeedSteering off the full 35 degrees remain.
        using (var w = new World(dir => File.WriteAllText(Path.Combine(dir, "MelonPreferences.cfg"), "[Chassis]\nSpeedSteering = false\n"), "shitbox"))
        {
            Assert.Equal(35f, LockAtSpeed(w), 2);
            Assert.Contains("[Steering] speed steering off (preference SpeedSteering).", w.Log);
        }
    }

    // A hinge of a model part that a profile can name, with a small panel on it.
    static Transform Hinge(LandVehicle v, string name, Vector3 at)
    {
        // The hinge is an empty parent at the given spot, and the cube sits 0.4 behind it, so
        // turning the hinge swings the panel.
        var t = new GameObject(name).transform;
        t.SetParent(v.transform, false);
        t.localPosition = at;
        var panel = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
        panel.SetParent(t, false);
        panel.localPosition = new Vector3(0f, 0f, -0.4f);
        return t;
    }

    /// <summary>
    /// Angle between rest and the current local rotation, whatever its direction.
    /// </summary>
    static float Turned(Transform t, Quaternion rest) => Quaternion.Angle(rest, t.localRotation);

    [Fact]
    public void MovingPartsFollowTheSteeringTheHostAndTheRain()
    {
        using var w = new World("hounddog");
        var v = w.Vehicle(0);
        var bonnet = Hinge(v, "Bonnet", new Vector3(0f, 1f, 2.3f));
        var gate = Hinge(v, "Tailgate", new Vector3(0f, 1.5f, -2.3f));
        var wiper = Hinge(v, "Wiper", new Vector3(0f, 1.1f, 0.6f));
        // The bonnet and tailgate use the default part kind, the tailgate is tied to the rear
        // storage end, and the wiper swings 80 degrees about forward.
        Refit(w, v, p => p.Parts.AddRange(new[]
        {
            new PartProfile { Name = "bonnet", Path = "Bonnet" },
            new PartProfile { Name = "tailgate", Path = "Tailgate", Storage = "rear" },
            new PartProfile { Name = "wiper", Kind = "wiper", Path = "Wiper", Axis = Vector3.forward, Angle = 80f },
        }));
        w.Step(2);
        // The steering wheel is built under Chassis_Interior.
        var wheel = v.transform.Find("Chassis_Interior/Chassis_Wheel");
        Quaternion wheelRest = wheel.localRotation, bonnetRest = bonnet.localRotation, gateRest = gate.localRotation, wiperRest = wiper.localRotation;

        // The wheel turns 5 times the steering angle, its top to the right for a right turn, up to 170 degrees.
        w.Player.EnterVehicle(v, v.Seats[0]);
        GameInput.MotionAxis = new Vector2(0.2f, 0f);
        w.Step(30);
        // A 0.2 axis gives a wheel at 35 degrees, which is 5 times a 7 degree steer.
        Assert.Equal(35f, Turned(wheel, wheelRest), 1);
        Assert.True(Vector3.Dot(wheel.up, v.transform.right) > 0.5f);
        GameInput.MotionAxis = new Vector2(1f, 0f);
        w.Step(90);
        GameInput.MotionAxis = Vector2.zero;
        // Full lock would give 5 times 35, which is 175, so the wheel stops at its 170 degree
        // limit.
        Assert.Equal(170f, Turned(wheel, wheelRest), 1);

        ChassisApi.SetPart(v, "bonnet", true);
        // An unknown part name is refused with a log line, not an exception, and is never reported
        // open.
        ChassisApi.SetPart(v, "sunroof", true);
        w.Step(80);
        Assert.True(ChassisApi.PartOpen(v, "bonnet"));
        // An opened part without its own angle turns 60 degrees, and the panel child rises above
        // the hinge.
        Assert.Equal(60f, Turned(bonnet, bonnetRest), 1);
        Assert.True(bonnet.GetChild(0).position.y > bonnet.position.y);   // it lifts
        Assert.False(ChassisApi.PartOpen(v, "sunroof"));
        Assert.Contains(Registry.Name(v) + " has no part 'sunroof' in its profile.", w.Log);
        ChassisApi.SetPart(v, "bonnet", false);
        w.Step(80);
        Assert.Equal(0f, Turned(bonnet, bonnetRest), 1);

        // The tailgate belongs to the rear of the storage: open while the storage is opened there.
        v.Storage.IsOpened = true;
        w.Step(80);
        Assert.Equal(60f, Turned(gate, gateRest), 1);
        // Switching the storage end closes the tailgate even though the storage stays opened.
        ChassisApi.SetStorageEnd(v, true);
        w.Step(80);
        Assert.Equal(0f, Turned(gate, gateRest), 1);

        // Wipers sweep in the rain while occupied, and park when nobody is in and it stands.
        EnvironmentManager.Instance.SetRain(1f);
        w.Step(70);
        Assert.Contains(Registry.Name(v) + " wipers on (rain 1.00).", w.Log);
        float most = 0f;
        // The largest angle over 60 frames shows a sweep past 70 of the 80 degrees.
        for (int i = 0; i < 60; i++) { w.Step(); most = Math.Max(most, Turned(wiper, wiperRest)); }
        Assert.True(most > 70f);
        w.Player.ExitVehicle();
        // Once the car is empty and standing, the wipers park back at rest.
        w.Step(150);
        Assert.Contains(Registry.Name(v) + " wipers off (not running).", w.Log);
        Assert.Equal(0f, Turned(wiper, wiperRest), 1);
    }

    [Fact]
    public void RegistryTakesInANewCarWithinASecond()
    {
        using var w = new World("shitbox");
        // A car spawned between refreshes is missing two frames later and present within 60.
        var other = VehicleManager.Instance.SpawnAndReturnVehicle("cheetah", new Vector3(20f, 0f, 5f), Quaternion.identity, true);
        w.Step(2);
        Assert.DoesNotContain(other, Registry.All);
        w.Step(60);
        Assert.Contains(other, Registry.All);
    }

    [Fact]
    public void KeyBindingsFromThePreferencesFileDriveTheKeysAndTheHints()
    {
        using var w = new World(dir => File.WriteAllText(Path.Combine(dir, "MelonPreferences.cfg"),
            "[Chassis]\nIndicatorLeftKey = \"Z\"\nFirstPersonKey = \"B\"\n"), "hounddog");
        var v = w.Vehicle(0);
        WithLamps(w, v);
        Assert.Contains("[Bindings] IndicatorLeft Z, IndicatorRight RightArrow, FirstPerson B, Ignition I.", w.Log);
        Assert.Equal(KeyCode.B, ChassisApi.FirstPersonKey);
        w.Player.EnterVehicle(v, v.Seats[0]);
        w.Step(30);
        // Once rebound to Z, the left arrow no longer signals.
        Press(w, KeyCode.LeftArrow);
        Assert.Equal(0, ChassisApi.Indicator(v));
        Press(w, KeyCode.Z);
        Assert.Equal(-1, ChassisApi.Indicator(v));
        // V, the usual first-person key, does nothing after rebinding to B.
        Press(w, KeyCode.V);
        Assert.False(ChassisApi.FirstPersonActive);
        Press(w, KeyCode.B);
        Assert.True(ChassisApi.FirstPersonActive);
        Assert.Contains("[View] first person on (B pressed).", w.Log);
        // The hint line is built from the bindings in effect.
        Assert.Contains("shown in the key hints: B First Person, G Horn, Z RightArrow Indicators.", w.Log);
    }
}
