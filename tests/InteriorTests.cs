/*
 * xUnit tests for the built-in cabin interior. Each test opens a disposable World with the named
 * vehicle codes, steps it, then checks three things: the ChassisApi profile, the hierarchy under
 * BaseInterior.RootName, and the materials and log lines that result. Tests that register global
 * state, such as a Changed handler or a mod interior, undo it in a finally block so later tests
 * start from the stock behaviour. Together they cover fitting, mesh cutting, glazing and lining,
 * LOD membership, the readiness gate for gauges and controls, retinting, mod interiors, the
 * preference switch and scene reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Chassis.Api;
using Chassis.Interior;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

public class InteriorTests
{
    /// <summary>
    /// Searches inactive children too (the true argument) and takes the first renderer with that
    /// exact name; First throws when none matches, which fails the test. Slot 1 of "Body" holds the
    /// window material in these tests.
    /// </summary>
    static Material Slot(LandVehicle v, string renderer, int slot) =>
        v.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == renderer).sharedMaterials[slot];

    [Fact]
    public void StockCarsAreMeasuredFittedAndRegistered()
    {
        using var w = new World("shitbox", "hounddog");
        var p = ChassisApi.Get("shitbox");
        Assert.True(BaseInterior.IsFitted(p));
        // The exact log text pins the measured window band to three decimals and the cushion to
        // two, so any change to measuring or rounding fails here.
        Assert.Contains("fitted shitbox: window band (-0.750, 1.000, -1.450) .. (0.750, 1.750, 0.600), cushion 0.49", w.Log);
        Assert.Contains("cabin lid cut out", w.Log);
        // Only shitbox gets its cabin lid cut out; hounddog keeps its closed lid, which matches
        // its body mesh keeping the stock name in the cab-building test.
        Assert.True(p.Interior.OpenLid);
        Assert.False(ChassisApi.Get("hounddog").Interior.OpenLid);
        Assert.Equal(4, p.Seats.Count);
        Assert.Equal("wheel", p.Seats[0].Hands.Mode);
        // The Where keeps only these five kinds, so needles and switches may appear in Parts in
        // any number without affecting the check, but the order of the kept kinds must match.
        Assert.Equal(new[] { "wheel", "dash", "gauges", "seat", "seat", "bench" }, p.Interior.Parts.Select(x => x.Kind).Where(k => k is "wheel" or "dash" or "gauges" or "seat" or "bench"));
        Assert.Equal(BaseInterior.WheelName, p.Steering.Path);
        Assert.Equal(5, p.Gauges.Count);
        Assert.Equal(4, p.Controls.Count);
        Assert.Contains("underside y 0.30", w.Log);
    }

    [Fact]
    public void FitToShellShortensTheDashAndSeatBacksStickingOut()
    {
        // A local function rather than a cached value, so each call reads the profile registered
        // at that moment.
        float Back() => ChassisApi.Get("shitbox").Interior.Parts.First(x => x.Kind == "bench").Size.y;
        using var w = new World("shitbox");
        // Compared to three decimals; the fit log on the next lines shows this back was 0.62
        // before the shell pushed it down to 0.58.
        Assert.Equal(0.58f, Back(), 3);
        Assert.Equal(0.58f, ChassisApi.Get("shitbox").Interior.Parts.First(x => x.Kind == "dash").Position.z, 3);
        Assert.Contains("bench at z -0.90 6 corner(s) outside, back 0.62 -> 0.58", w.Log);
        // The absence of this warning shows the shortened parts no longer poke through the body.
        Assert.DoesNotContain("still reach out of the body", w.Log);
    }

    [Fact]
    public void AFileOfTheSameCodeWinsAndAFitThatCannotMeasureIsNotRetried()
    {
        // This World overload runs a setup action on the user-data directory before load; here it
        // writes a profile with the same Code, and that file replaces the stock fit.
        using var w = new World(ud =>
        {
            Directory.CreateDirectory(Path.Combine(ud, "Chassis"));
            File.WriteAllText(Path.Combine(ud, "Chassis", "shitbox.json"), "{\"Code\":\"shitbox\",\"Interior\":{\"Parts\":[{\"Kind\":\"bench\",\"Position\":[0,0.6,-0.5]}]}}");
        }, "shitbox");
        Assert.False(BaseInterior.IsFitted(ChassisApi.Get("shitbox")));
        Assert.DoesNotContain("fitted shitbox", w.Log);
        // The kit is still applied to the car even though no fit ran.
        Assert.Contains(": 2 kit renderer(s), 1 window slot(s) tinted, 1 shell(s) lined, underside y 0.30.", w.Log);

        // A stock car whose window slot lost its glass keeps its cabin, with one warning.
        var d = VehicleManager.Instance.SpawnAndReturnVehicle("dinkler", new Vector3(0f, 0f, 12f), Quaternion.identity, true);
        var body = d.transform.Find("Body").GetComponent<MeshRenderer>();
        // Slot 1 is overwritten with slot 0's material, so the window slot no longer has its
        // glass, while slot 2 is kept.
        body.sharedMaterials = new[] { body.sharedMaterials[0], body.sharedMaterials[0], body.sharedMaterials[2] };
        w.Step(120);
        // Assert.Single over the log lines proves the warning is written once across all 120
        // steps, meaning the failed fit is not attempted again.
        Assert.Single(w.Log.Split('\n'), l => l.Contains("dinkler has no window material - it keeps the vanilla cabin."));
        Assert.Null(ChassisApi.Get("dinkler"));
        Assert.Null(d.transform.Find(BaseInterior.RootName));
    }

    [Fact]
    public void TheCabIsBuiltCutOpenGlazedLinedAndJoinsTheFirstLod()
    {
        using var w = new World("shitbox", "hounddog");
        w.Step(70); // the vehicle lists refresh once a second
        var v = w.Vehicle(0);
        var root = v.transform.Find(BaseInterior.RootName);
        // Each of these parts must sit directly under the interior root; the horn button is the
        // exception and is nested under the wheel.
        foreach (var part in new[] { BaseInterior.WheelName, BaseInterior.SpeedNeedle, BaseInterior.RpmNeedle, BaseInterior.LightSwitch,
                                     BaseInterior.HazardSwitch, BaseInterior.IndicatorStalk })
            Assert.NotNull(root.Find(part));
        Assert.NotNull(root.Find(BaseInterior.WheelName + "/" + BaseInterior.HornButton));
        // The cut body gets a mesh whose name ends with "_Chassis_open", while hounddog, which has
        // no open lid, keeps its own mesh.
        Assert.EndsWith("_Chassis_open", v.transform.Find("Body").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("hounddog_body", w.Vehicle(1).transform.Find("Body").GetComponent<MeshFilter>().sharedMesh.name);
        var tint = ChassisApi.Get("shitbox").Interior.Glass.Tint;
        Assert.StartsWith("Chassis_glass_", Slot(v, "Body", 1).name);
        Assert.Equal(tint, Slot(v, "Body", 1).GetColor("_BaseColor"));
        // Seen from inside, the glass alpha is the tint alpha times GlassInside, compared to three
        // decimals.
        Assert.Equal(tint.a * BaseInterior.GlassInside, Slot(v, "Chassis_Lining", 1).GetColor("_BaseColor").a, 3);
        Assert.StartsWith("Chassis_lining_", Slot(v, "Chassis_Lining", 0).name);
        // Every renderer under the root, and also the lining renderer found by name anywhere on
        // the vehicle, must be listed in LOD 0.
        var lod0 = v.GetComponentInChildren<LODGroup>(true).GetLODs()[0].renderers;
        Assert.All(root.GetComponentsInChildren<MeshRenderer>(true), r => Assert.Contains(r, lod0));
        Assert.Contains(v.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Chassis_Lining"), lod0);
        Assert.True(BaseInterior.Ready(v, ChassisApi.For(v)));
        Assert.Matches(@"\[Gauges\] shitbox net \d+: 5 of 5 gauge\(s\) bound", w.Log);
    }

    [Fact]
    public void GaugesAndSwitchesWaitForTheCab()
    {
        using var w = new World("shitbox");
        // The profile names a frame that does not exist, so the cab build fails while the gauge
        // and control entries still point at Body.
        ChassisApi.Register(new ChassisProfile { Code = "dinkler", Frame = "Nowhere", Interior = new InteriorProfile(),
            Gauges = { new GaugeProfile { Name = "speed", Path = "Body" } },
            Controls = { new ControlProfile { Name = "lights", Path = "Body", Action = "lights" } } });
        var d = VehicleManager.Instance.SpawnAndReturnVehicle("dinkler", new Vector3(0f, 0f, 12f), Quaternion.identity, true);
        w.Step(120);
        Assert.Contains("frame 'Nowhere' not found - no interior.", w.Log);
        // Ready stays false, and because of that neither the gauges nor the controls log a binding
        // for dinkler.
        Assert.False(BaseInterior.Ready(d, ChassisApi.For(d)));
        Assert.DoesNotContain("[Gauges] dinkler", w.Log);
        Assert.DoesNotContain("[Controls] dinkler", w.Log);
    }

    [Fact]
    public void WindowTintRetintsWithoutARebuildAndNullPutsTheStockGlassBack()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        var root = v.transform.Find(BaseInterior.RootName);
        var stock = ChassisApi.Get("shitbox").Interior.Glass.Tint;
        // SetWindowTint returns true when the tint is accepted.
        Assert.True(ChassisApi.SetWindowTint(v, new Color(1f, 0f, 0f, 0.5f)));
        w.Step(30);
        // The tuning value is hex RRGGBBAA: an alpha of 0.5 becomes 128, which is 0x80. The next
        // line confirms the applied alpha is 128/255 and not 0.5.
        Assert.Equal("FF000080", ChassisApi.GetTuning(v, "tint"));
        Assert.Equal(new Color(1f, 0f, 0f, 128 / 255f), Slot(v, "Body", 1).GetColor("_BaseColor"));
        Assert.Equal(128 / 255f * BaseInterior.GlassInside, Slot(v, "Chassis_Lining", 1).GetColor("_BaseColor").a, 3);
        // The root is the same object as before, so the tint was changed in place without a
        // rebuild.
        Assert.Same(root, v.transform.Find(BaseInterior.RootName));
        Assert.DoesNotContain("rebuilding", w.Log);
        // A null tint restores the profile's stock tint on both the outer glass and the inside
        // glass.
        ChassisApi.SetWindowTint(v, null);
        w.Step(30);
        Assert.Equal(stock, Slot(v, "Body", 1).GetColor("_BaseColor"));
        Assert.Equal(stock.a * BaseInterior.GlassInside, Slot(v, "Chassis_Lining", 1).GetColor("_BaseColor").a, 3);
    }

    [Fact]
    public void AModsInteriorIsBuiltAtOnceConfiguredOnceAndRemovedAgain()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        int configured = 0;
        var changed = new List<string>();
        // The handler is held in a variable so the same delegate can be unsubscribed in the
        // finally block.
        Action<string> onChanged = changed.Add;
        ChassisApi.Changed += onChanged;
        try
        {
            // The factory returns a cab with a MeshFilter and renderer, and the second delegate
            // counts how many times the profile is configured.
            ChassisApi.SetInterior("shitbox", lv =>
            {
                var cab = new GameObject("ModCab");
                cab.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                cab.AddComponent<MeshRenderer>();
                return cab;
            }, p => configured++);
            // After one step the mod cab replaces the stock build: the cab is present and the
            // stock wheel is absent.
            w.Step();
            Assert.NotNull(v.transform.Find(BaseInterior.RootName + "/ModCab"));
            Assert.Null(v.transform.Find(BaseInterior.RootName + "/" + BaseInterior.WheelName));
            w.Step(60);
            // Still one configure call after 60 more steps, and the profile has no gauges of its
            // own.
            Assert.Equal(1, configured);
            Assert.Contains("shitbox", changed);
            Assert.Empty(ChassisApi.Get("shitbox").Gauges);
            changed.Clear();
            // RemoveInterior returns true only while a mod interior is set, so the second call on
            // the last line of this block returns false.
            Assert.True(ChassisApi.RemoveInterior("shitbox"));
            w.Step();
            Assert.NotNull(v.transform.Find(BaseInterior.RootName + "/" + BaseInterior.WheelName));
            var stock = ChassisApi.Get("shitbox");
            Assert.True(BaseInterior.IsFitted(stock));
            Assert.NotEmpty(stock.Gauges);
            Assert.NotEmpty(stock.Controls);
            Assert.Equal(BaseInterior.WheelName, stock.Steering?.Path);
            Assert.Contains("shitbox", changed);
            Assert.False(ChassisApi.RemoveInterior("shitbox"));

            // An empty code and a null factory are rejected at the call itself, before any
            // stepping happens.
            Assert.Throws<ArgumentException>(() => ChassisApi.SetInterior("", lv => null));
            Assert.Throws<ArgumentNullException>(() => ChassisApi.SetInterior("shitbox", null));
            // A throwing factory is logged with the vehicle's name and leaves the root without any
            // mesh renderers.
            ChassisApi.SetInterior("shitbox", lv => throw new InvalidOperationException("no cab"));
            w.Step();
            Assert.Contains("the interior factory for 'shitbox' failed on shitbox net", w.Log);
            Assert.Empty(v.transform.Find(BaseInterior.RootName).GetComponentsInChildren<MeshRenderer>(true));
        }
        finally
        {
            ChassisApi.Changed -= onChanged;
            // Removes the interior again in case an assertion failed earlier; the return value is
            // ignored.
            ChassisApi.RemoveInterior("shitbox");
        }
    }

    [Fact]
    public void ThePreferenceOffLeavesTheStockCarsAlone()
    {
        // The setup action writes a preferences file that turns BaseInterior off before the world
        // loads.
        using var w = new World(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[Chassis]\nBaseInterior = false\n"), "shitbox");
        w.Step(60);
        Assert.Contains("base interior off (preference BaseInterior)", w.Log);
        Assert.Null(ChassisApi.Get("shitbox"));
        Assert.Null(w.Vehicle(0).transform.Find(BaseInterior.RootName));
        // The window slot keeps the stock "window_opaque" material because nothing was glazed.
        Assert.Equal("window_opaque", Slot(w.Vehicle(0), "Body", 1).name);
    }

    [Fact]
    public void LeavingTheWorldForgetsTheBuiltInteriorsAndTheCutMeshes()
    {
        using var w = new World("shitbox");
        var cut = w.Vehicle(0).transform.Find("Body").GetComponent<MeshFilter>().sharedMesh;
        Assert.EndsWith("_Chassis_open", cut.name);
        // Loading the menu scene clears the record of built cars, which Describe then reports as
        // 0.
        Engine.LoadScene("Menu");
        Assert.Contains("0 car(s) built", BaseInterior.Describe());
        HostWorld.Load(Path.Combine(w.UserData, "Save"), "shitbox");
        w.Step(2);
        var again = w.Vehicle(0).transform.Find("Body").GetComponent<MeshFilter>().sharedMesh;
        Assert.EndsWith("_Chassis_open", again.name);
        // After the reload the body is cut again into a new mesh instance instead of reusing the
        // old one.
        Assert.NotSame(cut, again);
    }
}
