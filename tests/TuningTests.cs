/*
 * Exercises the tuning side of the Chassis API against a simulated game World: per-car key/value
 * tuning, its network messages, save file, local previews, the part catalogue and fitted models,
 * handling and paint. Host-side messages are driven through QuestManager.SendQuestState carrying a
 * "CHSS|" string, and outgoing ones are read back from Quests.Sent. Most tests set tuning, run the
 * World for a few frames with Step, and then check the car's materials, physics values or
 * transforms. Registered parts and TuningChanged handlers are shared static state, so handlers are
 * removed in finally blocks and test parts use a "t_" id prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Vehicles.Sound;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

/// <summary>
/// Each test builds its own World by car code and disposes it with using, but the API's part
/// registry and events persist across tests.
/// </summary>
public class TuningTests
{
    static QuestManager Quests => NetworkSingleton<QuestManager>.Instance;
    // A client's message arriving at the host through the carrier RPC.
    static void FromClient(params string[] a) => Quests.SendQuestState("CHSS|" + string.Join("|", a), EQuestState.Inactive);
    /// <summary>
    /// The prefix also matches "CHSS|tunes" replay records, so this collects both single-key
    /// announcements and full-car syncs.
    /// </summary>
    static string[] TuneSent() => Quests.Sent.Where(s => s.StartsWith("CHSS|tune")).ToArray();
    /// <summary>
    /// Gives the car's network id as a string, in the form the carrier messages use.
    /// </summary>
    static string Net(LandVehicle v) => Chassis.Net.Ids.Of(v).ToString();
    /// <summary>
    /// Reads the shared material at index i on the car's "Body" renderer, which is where paint
    /// results are checked.
    /// </summary>
    static Material Slot(LandVehicle v, int i) => v.transform.Find("Body").GetComponent<MeshRenderer>().sharedMaterials[i];
    static Color C(float r, float g, float b, float a = 1f) => new(r, g, b, a);

    /// <summary>
    /// Builds a test part whose model is a cube with its material renamed, so later checks can tell
    /// whether the part took paint or rim colour by that material.
    /// </summary>
    static TuningPart Model(string id, string slot, string material) => new()
    {
        Id = id, Slot = slot,
        Build = _ => { var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.GetComponent<MeshRenderer>().sharedMaterial.name = material; return g; },
    };

    [Fact]
    public void StoreSetsReadsAnnouncesClearsAndReplaysToAJoiningClient()
    {
        // Every test below starts this way, running frames before touching the car, and steps
        // again after each change because results show on the car only after stepping.
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        var heard = new List<string>();
        Action<LandVehicle, string> h = (car, key) => heard.Add(key);
        ChassisApi.TuningChanged += h;
        try
        {
            // A value is a colour in hex, optionally followed by a finish after a comma.
            Assert.True(ChassisApi.SetTuning(v, "paint", "FF0000,matte"));
            // Arguments are message kind, net id, sender, key and value; "host" owns the car, so
            // this request is stored like a local set.
            FromClient("req.tune", Net(v), "host", "xenon", "ABCDEF");
            var copy = ChassisApi.Tuning(v);
            // Tuning hands back a copy, so changing it must leave the stored value alone, as the
            // next assert shows.
            copy["paint"] = "000000";
            Assert.Equal("FF0000,matte", ChassisApi.GetTuning(v, "paint"));
            Assert.Equal("ABCDEF", ChassisApi.GetTuning(v, "xenon"));
            // Setting on the host announces the key to clients as one "tune" record.
            Assert.Contains($"CHSS|tune|{Net(v)}|paint|FF0000,matte", Quests.Sent);
            Quests.Sent.Clear();
            // A joining client's "req.sync" gets one "tunes" record per car, with pairs joined as
            // key=value and separated by ';'.
            FromClient("req.sync", "guest");
            Assert.Equal(new[] { $"CHSS|tunes|{Net(v)}|paint=FF0000,matte;xenon=ABCDEF" }, TuneSent());
            // Key "*" with an empty value clears every key, and listeners hear "*" rather than
            // each key.
            FromClient("req.tune", Net(v), "host", "*", "");
            Assert.Empty(ChassisApi.Tuning(v));
            Assert.Equal(new[] { "paint", "xenon", "*" }, heard);
        }
        finally { ChassisApi.TuningChanged -= h; }
    }

    [Fact]
    public void HostRefusesNonOwnersAndValuesOfTheWrongForm()
    {
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        ChassisApi.RegisterSound("tune_test_horn", AudioClip.Create("tune_test_horn", 100, 1, 1000, false));
        // The guest does not own the car, and net 999 matches no car, so both requests are dropped
        // with the log lines checked below.
        FromClient("req.tune", Net(v), "guest", "paint", "00FF00");
        FromClient("req.tune", "999", "host", "paint", "00FF00");
        // Each pair breaks a form rule: unknown finish, five hex digits, an extra field, a finish
        // where none is allowed, non-hex, tint without its alpha digits, a bad or empty neon side,
        // an unregistered horn sound, a part from another slot or an unknown part, "*" with a
        // value, a key with a space, and ';' inside a value, which would split a sync record.
        foreach (var (key, value) in new[] { ("paint", "00FF00,shiny"), ("paint2", "00FF0"), ("rims", "00FF00,metal,x"),
                     ("xenon", "00FF00,matte"), ("smoke", "GG0000"), ("tint", "000000"), ("neon", "00FF00,x"), ("neon", "00FF00,"),
                     ("horn", "nothing"), ("part.engine", "brakes_1"), ("part.engine", "no_part"), ("*", "x"), ("bad key", "1"), ("paint", "00FF00;x") })
            FromClient("req.tune", Net(v), "host", key, value);
        Assert.Empty(ChassisApi.Tuning(v));
        Assert.Contains("guest does not own shitbox", w.Log);
        Assert.Contains("net 999, which is not here - dropped", w.Log);
        // One valid form per key: tint takes eight digits with alpha, horn names the clip
        // registered above, and a dotted custom key takes any value, so all ten are stored.
        foreach (var (key, value) in new[] { ("paint", "00FF00,chrome"), ("paint2", "0000FF"), ("rims", "FFFFFF,metal"), ("xenon", "ABCDEF"),
                     ("smoke", "FF00FF"), ("tint", "00000080"), ("neon", "00FF00,lr"), ("horn", "tune_test_horn"), ("part.engine", "engine_2"), ("custom.key", "anything") })
            FromClient("req.tune", Net(v), "host", key, value);
        Assert.Equal(10, ChassisApi.Tuning(v).Count);
        Assert.False(ChassisApi.SetNeon(null, C(1, 0, 0)));
    }

    [Fact]
    public void SaveWritesByGuidSeedsALoadedCarBackAndDropsVanishedCars()
    {
        var guid = Guid.NewGuid();
        // The callback writes the save file into the user data folder before the cars come up;
        // each line is a GUID or other key, '|', then the tuning pairs.
        using var w = new World(ud =>
        {
            Directory.CreateDirectory(Path.Combine(ud, "Save"));
            File.WriteAllText(Path.Combine(ud, "Save", "Chassis.tuning"), guid + "|paint=FF0000,classic;part.engine=engine_2\nwaiting|xenon=0000FF\n");
        }, "shitbox", "hounddog");
        w.Step(5);
        // The game spawns the saved car and gives it its saved GUID.
        var lv = VehicleManager.Instance.SpawnAndReturnVehicle("cheetah", new Vector3(20f, 0f, 5f), Quaternion.identity, true);
        lv.GUID = guid;
        w.Step(120);
        Assert.Equal("FF0000,classic", ChassisApi.GetTuning(lv, "paint"));
        Assert.Equal(C(1, 0, 0), Slot(lv, 0).color);
        // engine_2 from the save raises the first torque key to 1.2 times 420, which is 504.
        Assert.Equal(420f * 1.2f, lv.motorTorque.keys[0].value, 2);
        ChassisApi.SetXenon(w.Vehicle(0), C(0, 1, 0));
        ChassisApi.SetXenon(w.Vehicle(1), C(0, 0, 1));
        w.Step(3);
        // A destroyed car that had tuning loses it, and its line is absent from the save below.
        UnityEngine.Object.Destroy(w.Vehicle(1).gameObject);
        w.Step(120);
        Assert.Contains("is gone - its tuning is dropped", w.Log);
        SaveManager.Instance.Save();
        w.Step(3);
        var lines = File.ReadAllLines(Path.Combine(w.UserData, "Save", "Chassis.tuning"));
        // File order is not fixed, so lines are sorted: live car first, loaded car second, and the
        // "waiting" line, which never matched a car, written back as it was read.
        Assert.Equal(new[] { $"{w.Vehicle(0).GUID}|xenon=00FF00", $"{guid}|paint=FF0000,classic;part.engine=engine_2", "waiting|xenon=0000FF" },
            lines.OrderBy(l => l.StartsWith("waiting") ? 2 : l.StartsWith(guid.ToString()) ? 1 : 0));
    }

    [Fact]
    public void PreviewShowsOnThisMachineOnlyAndEndsBackToTheStoredTuning()
    {
        // A preview changes only what this machine shows: it raises no TuningChanged, sends
        // nothing, and leaves the stored value and the save file alone.
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        ChassisApi.SetPaint(v, C(0, 0, 1), "metal");
        w.Step(3);
        int heard = 0;
        Action<LandVehicle, string> h = (_, _) => heard++;
        ChassisApi.TuningChanged += h;
        Quests.Sent.Clear();
        try
        {
            Assert.True(ChassisApi.PreviewPart(v, "engine_2"));
            Assert.True(ChassisApi.PreviewTuning(v, "paint", "FFFF00,matte"));
            // Previews go through the same checks as stored tuning, so an unknown part or a tint
            // value of the wrong form is refused.
            Assert.False(ChassisApi.PreviewPart(v, "no_part"));
            Assert.False(ChassisApi.PreviewTuning(v, "tint", "red"));
            w.Step(3);
            Assert.True(ChassisApi.IsPreviewing(v));
            Assert.Equal("FFFF00,matte", ChassisApi.ShownTuning(v, "paint"));
            // ShownTuning reports the previewed value while GetTuning still gives the stored one.
            Assert.Equal("0000FF,metal", ChassisApi.GetTuning(v, "paint"));
            Assert.Equal(C(1, 1, 0), Slot(v, 0).color);
            // The previewed engine_2 scales the stock 180 torque to 216.
            Assert.Equal(180f * 1.2f, v.motorTorque.keys[0].value, 2);
            // Ending the preview of one key shows the stored blue paint again while the engine
            // preview stays on.
            Assert.True(ChassisApi.EndPreview(v, "paint"));
            w.Step(3);
            Assert.Equal(C(0, 0, 1), Slot(v, 0).color);
            Assert.True(ChassisApi.PreviewTuning(v, "*", ""));   // the stock car
            w.Step(3);
            Assert.Equal(C(0.95f, 0.95f, 0.95f), Slot(v, 0).color);
            Assert.Equal(180f, v.motorTorque.keys[0].value, 2);
            // Saving in mid-preview must still write the stored tuning, as the file check at the
            // end shows.
            SaveManager.Instance.Save();
            w.Step(3);
            // The call with no key ends every preview on the car; the second call returns false
            // because nothing is left to end.
            Assert.True(ChassisApi.EndPreview(v));
            Assert.False(ChassisApi.EndPreview(v));
            w.Step(3);
            Assert.False(ChassisApi.IsPreviewing(v));
            Assert.Equal(C(0, 0, 1), Slot(v, 0).color);
            Assert.Equal(0, heard);
            Assert.Empty(TuneSent());
            Assert.Equal($"{v.GUID}|paint=0000FF,metal", File.ReadAllText(Path.Combine(w.UserData, "Save", "Chassis.tuning")).Trim());
        }
        finally { ChassisApi.TuningChanged -= h; }
    }

    [Fact]
    public void CatalogueOffersFittingPartsRefusesOthersAndAChangeReappliesTheCar()
    {
        using var w = new World("shitbox", "cheetah");
        w.Step(90);
        var (v, other) = (w.Vehicle(0), w.Vehicle(1));
        // Only the built-in parts are listed; ids starting "t_" come from tests and may linger in
        // the shared registry.
        Assert.Equal(new[] { "brakes_1", "brakes_2", "brakes_3", "engine_1", "engine_2", "engine_3", "suspension_1", "suspension_2", "suspension_3",
            "suspension_4", "transmission_1", "transmission_2", "transmission_3", "turbo", "tyres_drift" },
            ChassisApi.TuningParts(v).Select(p => p.Id).Where(id => !id.StartsWith("t_")).OrderBy(id => id));
        // Slot and id lookups ignore case.
        Assert.Equal(4, ChassisApi.TuningParts(v, "SUSPENSION").Count);
        Assert.Equal("Drift Tyres", ChassisApi.TuningPartById("TYRES_DRIFT").Label);
        var wing = Model("t_wing", "wing", "paint");
        wing.Stats = new TuningStats { Steer = 1.2f };
        // Fits are keyed by car code, so the wing is offered to the shitbox and not to the
        // cheetah.
        wing.Fits["shitbox"] = new PartFit();
        ChassisApi.RegisterTuningPart(wing);
        Assert.Single(ChassisApi.TuningParts(v, "wing"));
        Assert.Empty(ChassisApi.TuningParts(other, "wing"));
        Assert.False(ChassisApi.InstallPart(other, "t_wing"));
        Assert.False(ChassisApi.InstallPart(v, "no_part"));
        Assert.True(ChassisApi.InstallPart(v, "t_wing"));
        Assert.True(ChassisApi.InstallPart(v, "engine_1"));
        w.Step(3);
        Assert.Equal("t_wing", ChassisApi.InstalledPart(v, "wing"));
        // Steer 1.2 on the stock 35-degree angle gives 42.
        Assert.Equal(42f, v.maxSteeringAngle, 3);
        // engine_1 adds torque x1.1 and pitch x1.03 to the wing's steer x1.2 in the combined
        // stats.
        Assert.Equal("torque x1.1, steer x1.2, pitch x1.03", ChassisApi.TuningStatsOf(v).ToString());
        // A tuned car given another code with Assign gets that code's parts built.
        Assert.True(ChassisApi.InstallPart(other, "engine_1"));
        w.Step(2);
        ChassisApi.Assign(other, "shitbox");
        Assert.True(ChassisApi.InstallPart(other, "t_wing"));
        w.Step(2);
        Assert.NotNull(other.transform.Find("Chassis_Tune_wing"));
        // The same id registered again replaces the part, and every car carrying it follows.
        wing.Stats = new TuningStats { Steer = 1.5f };
        ChassisApi.RegisterTuningPart(wing);
        w.Step(2);
        // Steer 1.5 on 35 degrees gives 52.5, with no new install on the car.
        Assert.Equal(52.5f, v.maxSteeringAngle, 3);
        // Removing a part from the catalogue strips it from cars carrying it; a second removal
        // finds nothing and returns false.
        Assert.True(ChassisApi.RemoveTuningPart("t_wing"));
        Assert.False(ChassisApi.RemoveTuningPart("t_wing"));
        w.Step(2);
        Assert.Equal(35f, v.maxSteeringAngle, 3);
        Assert.Null(v.transform.Find("Chassis_Tune_wing"));
        Assert.True(ChassisApi.RemovePart(v, "engine"));
        Assert.Null(ChassisApi.InstalledPart(v, "engine"));
        // A part with no slot, or an id containing a space, is refused by throwing.
        Assert.Throws<ArgumentException>(() => ChassisApi.RegisterTuningPart(new TuningPart { Id = "t_x" }));
        Assert.Throws<ArgumentException>(() => ChassisApi.RegisterTuningPart(new TuningPart { Id = "t x", Slot = "wing" }));
    }

    [Fact]
    public void HandlingFollowsTheFittedPartsAndGoesBackToStock()
    {
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        var wc = v.wheels[0].wheelCollider;
        var sound = v.GetComponentInChildren<VehicleSound>(true);
        // Every factor is checked against the stock values further down after the three parts are
        // fitted.
        var kit = new TuningPart { Id = "t_kit", Slot = "kit", Stats = new TuningStats
            { Gearing = 1.5f, Brake = 1.5f, Downforce = 2f, Steer = 1.2f, Mass = 0.9f, Spring = 1.1f, Damper = 1.2f, EnginePitch = 1.1f, RideHeight = -0.05f } };
        ChassisApi.RegisterTuningPart(kit);
        ChassisApi.InstallPart(v, "t_kit");
        ChassisApi.InstallPart(v, "engine_3");
        ChassisApi.InstallPart(v, "tyres_drift");
        w.Step(3);
        // Each torque key is the stock one times 1.35 (180 to 243, 162 to 218.7, 45 to 60.75), and
        // the third key's time moves from 110 to 165 by the Gearing 1.5.
        Assert.Equal(new[] { 243f, 218.7f, 60.75f }, v.motorTorque.keys.Select(k => (float)Math.Round(k.value, 2)));
        Assert.Equal(165f, v.motorTorque.keys[2].time, 3);
        // Brake 1.5 also scales the handbrake, 300 to 450; Downforce 2 gives 0.2 to 0.4; Steer 1.2
        // gives 35 to 42; Mass 0.9 gives 950 to 855.
        Assert.Equal((1.5f, 450f, 0.4f, 42f, 855f), (v.BrakeForceMultiplier, v.handBrakeForce, v.downforce, v.maxSteeringAngle, v.Rb.mass));
        // Spring 1.1 and Damper 1.2 give 35000 to 38500 and 4500 to 5400, and RideHeight -0.05
        // shows as +0.05 on the wheel collider centre.
        Assert.Equal((38500f, 5400f, 0.05f), (wc.suspensionSpring.spring, wc.suspensionSpring.damper, wc.center.y));
        // The kit's 1.1 pitch is multiplied by a further 1.1 from the other fitted parts, giving
        // 1.21.
        Assert.Equal(1.21f, sound.EnginePitchMultiplier, 3);
        Assert.Equal(0.7f, wc.sidewaysFriction.stiffness, 3);   // the game's friction step, scaled by the grip patch
        Assert.Equal(0.7f, wc.forwardFriction.stiffness, 3);
        // ClearTuning must put every value above back to the stock numbers, and the stats then
        // read "stock".
        ChassisApi.ClearTuning(v);
        w.Step(3);
        Assert.Equal(new[] { 180f, 162f, 45f }, v.motorTorque.keys.Select(k => (float)Math.Round(k.value, 2)));
        Assert.Equal(110f, v.motorTorque.keys[2].time, 3);
        Assert.Equal((1f, 300f, 0.2f, 35f, 950f), (v.BrakeForceMultiplier, v.handBrakeForce, v.downforce, v.maxSteeringAngle, v.Rb.mass));
        Assert.Equal((35000f, 4500f, 0f), (wc.suspensionSpring.spring, wc.suspensionSpring.damper, wc.center.y));
        Assert.Equal(1f, sound.EnginePitchMultiplier);
        Assert.Equal(1f, wc.sidewaysFriction.stiffness);
        Assert.Equal("stock", ChassisApi.TuningStatsOf(v).ToString());
    }

    [Fact]
    public void PaintFinishSecondPaintTargetsAndFreePainting()
    {
        using var w = new World("shitbox", "cheetah");
        w.Step(90);
        var (v, other) = (w.Vehicle(0), w.Vehicle(1));
        var body = v.transform.Find("Body").GetComponent<MeshRenderer>();
        // With no targets set, the default targets are the car's body meshes.
        Assert.Equal(2, ChassisApi.PaintTargetsOf(v).Count);   // the body meshes
        Assert.False(ChassisApi.HasOwnPaintTargets(v) || ChassisApi.HasSecondPaint(v));
        // The third PaintTarget argument marks a second-paint target, which HasSecondPaint then
        // reports.
        ChassisApi.SetPaintTargets(v, new[] { new PaintTarget(body, 0), new PaintTarget(body, 2, true) });
        Assert.True(ChassisApi.HasOwnPaintTargets(v) && ChassisApi.HasSecondPaint(v));
        ChassisApi.SetPaint(v, C(1, 0, 0), "chrome");
        ChassisApi.SetPaint(v, C(0, 0, 1), "matte", secondary: true);
        w.Step(3);
        Assert.Equal((C(1, 0, 0), C(0, 0, 1)), (Slot(v, 0).color, Slot(v, 2).color));
        // A chrome finish adds a probe object to the car; a non-chrome paint later removes it.
        Assert.NotNull(v.transform.Find("Chassis_ChromeProbe"));
        Assert.True(ChassisApi.ClearPaint(v, secondary: true));
        w.Step(3);
        // Clearing the second paint puts back the stock trim material.
        Assert.Equal("shitbox_trim", Slot(v, 2).name);
        // Null drops the car's own targets and falls back to the defaults.
        ChassisApi.SetPaintTargets(v, (IEnumerable<PaintTarget>)null);
        Assert.False(ChassisApi.HasOwnPaintTargets(v));
        ChassisApi.SetPaint(v, C(1, 0, 0), "metal");
        w.Step(3);
        Assert.Null(v.transform.Find("Chassis_ChromeProbe"));
        Assert.True(ChassisApi.ClearPaint(v));
        w.Step(3);
        Assert.Equal(("shitbox_paint", C(0.95f, 0.95f, 0.95f)), (Slot(v, 0).name, Slot(v, 0).color));
        // Targets set per car code are built from each car of that code; here only index 2 is
        // painted and the stock material at index 0 stays.
        ChassisApi.SetPaintTargets("cheetah", car => new[] { new PaintTarget(car.transform.Find("Body").GetComponent<MeshRenderer>(), 2) });
        Assert.True(ChassisApi.HasOwnPaintTargets(other));
        ChassisApi.SetPaint(other, C(0, 1, 0));
        w.Step(3);
        Assert.Equal((C(0, 1, 0), "cheetah_paint"), (Slot(other, 2).color, Slot(other, 0).name));
        ChassisApi.SetPaintTargets("cheetah", null);
        var free = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshRenderer>();
        var own = free.sharedMaterials[0];
        // PaintRenderers paints any renderer: a malformed value returns false, hex 33, 66 and 99
        // give 0.2, 0.4 and 0.6, and null restores the very material it had.
        Assert.False(ChassisApi.PaintRenderers(new[] { new PaintTarget(free, 0) }, "zz"));
        Assert.True(ChassisApi.PaintRenderers(new[] { new PaintTarget(free, 0) }, "336699,metal"));
        Assert.Equal(C(0.2f, 0.4f, 0.6f), free.sharedMaterials[0].color);
        Assert.True(ChassisApi.PaintRenderers(new[] { new PaintTarget(free, 0) }, null));
        Assert.Same(own, free.sharedMaterials[0]);
        // Free painting sends no tuning message.
        Assert.DoesNotContain(TuneSent(), s => s.Contains("336699"));
    }

    [Fact]
    public void CustomPaintComesBackAfterAGameRecolourButAShopRepaintClearsIt()
    {
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        ChassisApi.SetPaint(v, C(1, 0, 0));
        ChassisApi.SetPaint(v, C(0, 1, 0), secondary: true);
        w.Step(3);
        // A game recolour does not override the custom paint; it comes back on the body.
        v.Color.ApplyColor(EVehicleColor.Blue);
        Assert.Equal(C(1, 0, 0), Slot(v, 0).color);
        // While the shop's menu previews this car, its colour shows instead.
        var menu = new GameObject("VehicleModMenu").AddComponent<VehicleModMenu>();
        menu.Open(v);
        // While the mod menu has this car open, the game's own paint material shows, even after
        // many frames.
        v.Color.ApplyColor(EVehicleColor.Purple);
        w.Step(90);
        Assert.Equal("shitbox_paint", Slot(v, 0).name);
        menu.Close();
        // An owned repaint through the shop clears the custom primary and second paint, leaving
        // the game's green material.
        v.SendOwnedColor(EVehicleColor.Green);
        w.Step(3);
        Assert.Empty(ChassisApi.Tuning(v));
        Assert.Equal(("shitbox_paint", new Color(0.15f, 0.55f, 0.2f)), (Slot(v, 0).name, Slot(v, 0).color));
    }

    [Fact]
    public void PartModelsAreFittedStockHiddenAndTheBodyCutAgainAfterAMeshSwap()
    {
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        var filter = v.transform.Find("Body").GetComponent<MeshFilter>();
        var lamp = v.transform.Find("Body/Lamps/Headlight_L").gameObject;
        var whole = filter.sharedMesh;
        var hood = Model("t_hood", "hood", "paint_body");
        // Position and Scale place the model; Cut boxes remove body triangles inside them, and
        // Hide names child objects to switch off.
        hood.Fits["shitbox"] = new PartFit { Position = new Vector3(0f, 1f, 1.3f), Scale = new Vector3(1.6f, 0.1f, 1.2f),
            Cut = { new Bounds(new Vector3(0f, 1f, 1.3f), new Vector3(1.8f, 0.2f, 1.3f)) }, Hide = { "Headlight_L" } };
        ChassisApi.RegisterTuningPart(hood);
        ChassisApi.SetPaint(v, C(0, 0, 1), "metal");
        ChassisApi.InstallPart(v, "t_hood");
        w.Step(3);
        var made = v.transform.Find("Chassis_Tune_hood");
        Assert.Equal((new Vector3(0f, 1f, 1.3f), new Vector3(1.6f, 0.1f, 1.2f)), (made.localPosition, made.localScale));
        // The model's material takes the car's paint, here blue.
        Assert.Equal(C(0, 0, 1), made.GetComponent<MeshRenderer>().sharedMaterials[0].color);
        Assert.False(lamp.activeSelf);
        Assert.Equal(whole.GetIndexBuffer().count - 6, filter.sharedMesh.GetIndexBuffer().count);   // the bonnet's two triangles
        // The game swaps the body mesh; the next check cuts the new one.
        var swapped = UnityEngine.Object.Instantiate(whole);
        filter.sharedMesh = swapped;
        w.Step(90);
        // The check replaces the game's new mesh with a cut copy rather than editing it, so
        // removing the part can put the swapped mesh back as it was.
        Assert.NotSame(swapped, filter.sharedMesh);
        Assert.Equal(swapped.GetIndexBuffer().count - 6, filter.sharedMesh.GetIndexBuffer().count);
        ChassisApi.RemovePart(v, "hood");
        w.Step(3);
        // Removal restores the latest game mesh, not the first one, and shows the hidden lamp
        // again.
        Assert.Same(swapped, filter.sharedMesh);
        Assert.True(lamp.activeSelf);
        Assert.Null(v.transform.Find("Chassis_Tune_hood"));
    }

    [Fact]
    public void RimsXenonNeonAndSmokeComeOnAndGoOffWithNull()
    {
        using var w = new World("shitbox");
        w.Step(90);
        var v = w.Vehicle(0);
        var rim = v.wheels[0].wheelModel.Find("Rim").GetComponent<MeshRenderer>();
        var beam = v.lights.headLightSources[0]._Light;
        var (stockLamp, stockBeam) = (v.lights.headlightMat_On, beam.color);
        var smoke = v.wheels[0].DriftParticles;
        // A part in the "wheels" slot builds a rim model; until it is fitted, the rim colour tints
        // the stock rim.
        ChassisApi.RegisterTuningPart(Model("t_rim", "wheels", "rim"));
        ChassisApi.SetRimColor(v, C(0, 1, 0), "chrome");
        ChassisApi.SetXenon(v, C(0, 0, 1));
        ChassisApi.SetNeon(v, C(1, 0, 1), "fb");
        ChassisApi.SetTyreSmoke(v, C(1, 1, 0));
        w.Step(3);
        Assert.Equal(C(0, 1, 0), rim.sharedMaterials[0].color);
        Assert.Equal((C(0, 0, 1), "Chassis_Xenon"), (beam.color, v.lights.headlightMat_On.name));
        // The xenon lamp material glows at three times the chosen colour, alpha included.
        Assert.Equal(C(0, 0, 3, 3), v.lights.headlightMat_On.GetColor("_EmissionColor"));
        var neon = v.transform.Find("Chassis_Tune_neon").GetComponentsInChildren<Light>();
        Assert.Equal(4, neon.Length);
        // "fb" gives four point lights, all placed more than 1.8 along the car's length from its
        // centre.
        Assert.All(neon, l => Assert.True(l.type == LightType.Point && l.color == C(1, 0, 1) && Mathf.Abs(l.transform.localPosition.z) > 1.8f));
        Assert.Equal(C(1, 1, 0), smoke.main.startColor.color);
        // A rim model instead of the recoloured stock rim.
        ChassisApi.InstallPart(v, "t_rim");
        w.Step(3);
        var made = v.wheels[0].wheelModel.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Chassis_Tune_rim");
        // The fitted rim model is drawn in place of the stock rim, which is kept but not rendered,
        // and it takes the rim colour.
        Assert.True(rim.forceRenderingOff);
        Assert.Equal((C(0, 1, 0), 0.372f), (made.sharedMaterials[0].color, (float)Math.Round(made.transform.localScale.y, 3)));
        // Each off call must return true, and afterwards no tuning key is left.
        foreach (var off in new Func<bool>[] { () => ChassisApi.RemovePart(v, "wheels"), () => ChassisApi.SetRimColor(v, null),
                     () => ChassisApi.SetXenon(v, null), () => ChassisApi.SetNeon(v, null), () => ChassisApi.SetTyreSmoke(v, null) })
            Assert.True(off());
        w.Step(3);
        Assert.Empty(ChassisApi.Tuning(v));
        Assert.Equal(("rim", false), (rim.sharedMaterials[0].name, rim.forceRenderingOff));
        // The wheel's first LOD level holds its two stock renderers.
        Assert.Equal(2, v.wheels[0].wheelModel.GetComponent<LODGroup>().GetLODs()[0].renderers.Length);
        Assert.Equal((stockLamp, stockBeam), (v.lights.headlightMat_On, beam.color));
        Assert.Null(v.transform.Find("Chassis_Tune_neon"));
        // With smoke cleared, the drift particles return to white.
        Assert.Equal(Color.white, smoke.main.startColor.color);
    }
}
