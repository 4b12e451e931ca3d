/*
 * Tests the vehicle profile API against a test World. It covers JSON profile files in the
 * user-data Chassis folder, profiles registered in code, saving and reloading, assigning a profile
 * to one vehicle, and fitting seat geometry either from a car's own seat or from a given point.
 * Files is handed to World as a setup callback, so the files are on disk before the World starts.
 * Most messages are checked in World.Log. Handlers and assignments are undone in finally blocks,
 * because ChassisApi is reached through static members rather than through the World.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Chassis.Api;
using Chassis.Vehicles;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

/// Vehicle profiles: files in UserData/Chassis, registration, assignment and seat fitting.
public class ProfileTests
{
    /// <summary>
    /// Builds a World setup callback that takes the user-data directory, creates its Chassis
    /// subfolder and writes each (name, json) pair there exactly as given. Broken or code-less JSON
    /// therefore reaches the loader unchanged. With no pairs it still creates the empty folder.
    /// </summary>
    static Action<string> Files(params (string name, string json)[] files) => userData =>
    {
        Directory.CreateDirectory(Path.Combine(userData, "Chassis"));
        foreach (var (name, json) in files) File.WriteAllText(Path.Combine(userData, "Chassis", name), json);
    };

    [Fact]
    public void FilesLoadOverRegisteredProfilesAndTheirMistakesAreSkipped()
    {
        // There are three files: a valid profile with one seat, one with no Code, and one cut off
        // inside the Seats array so that parsing fails.
        using var w = new World(Files(("van.json", "{\"Code\":\"Van\",\"Seats\":[{\"Index\":0,\"Root\":[0.1,0.2,0.3]}]}"),
            ("nocode.json", "{\"Seats\":[]}"), ("broken.json", "{ \"Code\": \"kart\", \"Seats\": [")));
        // Codes match regardless of case: the file spells Van, and the lookups use van and VAN.
        Assert.Contains("van", ChassisApi.Codes, StringComparer.OrdinalIgnoreCase);
        // The shipped wheelchair profile is present next to the file profiles, although no file
        // was written for it.
        Assert.Contains(WheelchairCode, ChassisApi.Codes);
        Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), ChassisApi.Get("VAN").Seat(0).Root);
        Assert.Contains("[Profiles] nocode.json has no vehicle code, skipped.", w.Log);
        Assert.Contains("[Profiles] broken.json could not be read", w.Log);
        // The unreadable file registers nothing, not even the code it starts with.
        Assert.Null(ChassisApi.Get("kart"));

        // The file wins over a mod's copy, which comes back once the file is gone.
        Assert.False(ChassisApi.Register(new ChassisProfile { Code = "vAn" }));
        // Register returned false and the file's seat root (z 0.3) is still served, so the mod's
        // seatless copy was not stored over it.
        Assert.Equal(0.3f, ChassisApi.Get("van").Seat(0).Root.z);
        // Once the file is deleted, Reload falls back to the mod's registration, which has no
        // seats.
        File.Delete(Path.Combine(ChassisApi.Folder, "van.json"));
        ChassisApi.Reload();
        Assert.Empty(ChassisApi.Get("van").Seats);

        // An empty code, a null profile and saving a code nobody registered are each rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ChassisApi.Register(new ChassisProfile { Code = "" }));
        Assert.Throws<ArgumentException>(() => ChassisApi.Register(null));
        Assert.Throws<ArgumentException>(() => ChassisApi.Save("i45_unknown"));
    }

    const string WheelchairCode = "chassis_wheelchair";

    [Fact]
    public void RegisterSaveEditAndReloadRaiseChanged()
    {
        using var w = new World();
        // Collects every code passed to Changed, in order.
        var changed = new List<string>();
        Action<string> seen = changed.Add;
        ChassisApi.Changed += seen;
        try
        {
            var kart = new ChassisProfile { Code = "i45_kart", Horn = new HornProfile { Volume = 0.3f }, Lamps = new LampProfile() };
            // Returns true because no file or earlier registration holds this code.
            Assert.True(ChassisApi.Register(kart));
            Assert.Same(kart, ChassisApi.Get("I45_KART"));
            ChassisApi.NotifyChanged("i45_kart");
            // Register raised Changed once and NotifyChanged once more, which gives two identical
            // entries.
            Assert.Equal(new[] { "i45_kart", "i45_kart" }, changed);

            // Save accepts the code in any case, and the file is named after the profile's
            // lower-case code.
            string path = ChassisApi.Save("I45_Kart");
            Assert.Equal(Path.Combine(w.UserData, "Chassis", "i45_kart.json"), path);
            var json = JObject.Parse(File.ReadAllText(path));
            // The test never set Horn.Position or Lamps.Color, so these arrays are the values the
            // profile types start with; vectors and colours are written as float arrays.
            Assert.Equal(new[] { 0f, 0.6f, 1.8f }, json["Horn"]["Position"].ToObject<float[]>());
            Assert.Equal(new[] { 1f, 0.42f, 0f, 1f }, json["Lamps"]["Color"].ToObject<float[]>());
            Assert.False(ChassisApi.Register(new ChassisProfile { Code = "i45_kart" })); // the saved file is the player's now

            // Edits the saved file as a player would before reloading.
            json["Horn"]["Volume"] = 0.5f;
            File.WriteAllText(path, json.ToString());
            changed.Clear();
            // Reload returns a count equal to the Changed events it raises, one for each loaded
            // profile, including the edited kart and the shipped wheelchair.
            int n = ChassisApi.Reload();
            Assert.Equal(0.5f, ChassisApi.Get("i45_kart").Horn.Volume);
            Assert.Equal(n, changed.Count);
            Assert.Contains("i45_kart", changed);
            Assert.Contains(WheelchairCode, changed);
        }
        finally { ChassisApi.Changed -= seen; }
    }

    [Fact]
    public void AnAssignedCarUsesAnotherProfileUntilUnassigned()
    {
        using var w = new World("shitbox");
        // The steps give the car time to be fitted and to appear in Registry.Profiled before any
        // assignment.
        w.Step(90);
        var v = w.Vehicle(0);
        try
        {
            Assert.Equal("shitbox", ChassisApi.For(v).Code);
            // Assign overrides the profile that the car's own code would give it, and CodeOf
            // reports the assigned code.
            ChassisApi.Assign(v, WheelchairCode);
            Assert.Equal(WheelchairCode, ChassisApi.CodeOf(v));
            Assert.Same(ChassisApi.Get(WheelchairCode), ChassisApi.For(v));

            // A code with no profile makes For return null, and one step later the car leaves
            // Registry.Profiled. Unassign brings back its own code and, after a step, its place in
            // the list.
            ChassisApi.Assign(v, "i45_none");
            Assert.Null(ChassisApi.For(v));
            w.Step();
            Assert.DoesNotContain(v, Registry.Profiled);
            ChassisApi.Unassign(v);
            w.Step();
            Assert.Contains(v, Registry.Profiled);
            Assert.Equal("shitbox", ChassisApi.CodeOf(v));

            // A null vehicle throws ArgumentNullException and an empty code throws
            // ArgumentException, but CodeOf(null) simply returns null.
            Assert.Throws<ArgumentNullException>(() => ChassisApi.Assign(null, "shitbox"));
            Assert.Throws<ArgumentException>(() => ChassisApi.Assign(v, ""));
            Assert.Null(ChassisApi.CodeOf(null));
        }
        finally { ChassisApi.Unassign(v); }
    }

    [Fact]
    public void FitSeatFromTheCarsSeatOrFromAPoint()
    {
        using var w = new World("shitbox");
        var v = w.Vehicle(0);
        // The seat's position in the car's local space; every fitted value below is checked as an
        // offset from it.
        var at = v.transform.InverseTransformPoint(v.Seats[1].transform.position);

        // Fitting against the car's own transform places the root 0.675 below and 0.05 behind the
        // seat, the eyes 0.77 above, the feet 0.75 forward and 0.3 down with the knee between, and
        // the hands fixed with no rim radius and no yaw.
        var own = ChassisApi.FitSeat(v, 1, v.transform);
        Assert.Equal(1, own.Index);
        Near(at + new Vector3(0f, -0.675f, -0.05f), own.Root);
        Near(at + new Vector3(0f, 0.77f, 0f), own.Eyes);
        Near(at + new Vector3(0.15f, -0.3f, 0.75f), own.Feet.Position);
        Near(at + new Vector3(0.15f, 0.25f, 0.5f), own.Feet.Knee);
        Assert.Equal(("fixed", 0f, 0f), (own.Hands.Mode, own.Hands.RimRadius, own.Yaw));

        // A car turned 90 degrees in a world-aligned frame, with a 0.38 m wheel under the pivot.
        v.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        // The frame sits at the world origin with no rotation. The pivot is at (1,1,1), and its
        // child mesh is 0.05 by 0.38 by 0.38.
        var frame = new GameObject("frame").transform;
        var pivot = new GameObject("pivot").transform;
        pivot.position = new Vector3(1f, 1f, 1f);
        Mesh(pivot, new Vector3(0.05f, 0.38f, 0.38f));
        // The car's 90 degree turn shows up as Yaw 90. The eyes end up 0.82 above the point (y
        // 1.82) and the root 0.625 below it (y 0.375). The car's 0.05 setback along -z becomes -x
        // once rotated by 90 degrees.
        var fit = ChassisApi.FitSeat(v, 0, new Vector3(0f, 1f, 0f), frame, pivot, 0.2f);
        Assert.Equal(90f, fit.Yaw);
        Near(new Vector3(0f, 1.82f, 0f), fit.Eyes);
        Near(new Vector3(-0.05f, 0.375f, 0f), fit.Root);
        // The mesh under the pivot switches the hands to wheel mode. The expected radius, 0.175,
        // is less than half of the 0.38 extent, and the grip starts 0.17 from the pivot toward the
        // seat (z 0.83).
        Assert.Equal("wheel", fit.Hands.Mode);
        Assert.Equal(0.175f, fit.Hands.RimRadius, 3);
        Near(new Vector3(1f, 1f, 0.83f), fit.Hands.GripStart);

        // A flat, wide dash mesh and a pivot with no mesh both give a RimRadius of 0; the bare
        // pivot is also logged as having no mesh.
        var dash = new GameObject("dash").transform;
        Mesh(dash, new Vector3(1.2f, 0.3f, 0.05f));
        Assert.Equal(0f, ChassisApi.FitSeat(v, 0, Vector3.zero, frame, dash).Hands.RimRadius);
        Assert.Equal(0f, ChassisApi.FitSeat(v, 0, Vector3.zero, frame, new GameObject("bare").transform).Hands.RimRadius);
        Assert.Contains("no mesh under the steering pivot bare", w.Log);

        // Rejects a null vehicle, a null frame, and a seat index beyond the car's seats.
        Assert.Throws<ArgumentNullException>(() => ChassisApi.FitSeat(null, 0, frame));
        Assert.Throws<ArgumentNullException>(() => ChassisApi.FitSeat(v, 0, Vector3.zero, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => ChassisApi.FitSeat(v, 9, frame));
    }

    /// <summary>
    /// Hangs a child named rim under the transform, holding a mesh that has only its bounds set and
    /// is centred on the parent, so that fitting can read a size without any geometry.
    /// </summary>
    static void Mesh(Transform under, Vector3 size)
    {
        var child = new GameObject("rim");
        child.transform.SetParent(under, false);
        child.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
    }

    /// <summary>
    /// Passes within 1 mm and prints both vectors on failure.
    /// </summary>
    static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 1e-3f, $"want {want}, got {got}");
}
