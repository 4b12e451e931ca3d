/*
 * Tests for who owns and may lock a vehicle. They check that owners are assigned when the world
 * starts, when a vehicle shows up late, and through SetOwner, reading the result back through
 * OwnerOf, IsMine and IsLocked. They also check the Chassis.vehicles save file, whose lines have
 * the form GUID|owner|lock flag, with 1 meaning locked. Dealership purchases are tested by calling
 * the salesman's ChoiceCallback directly, and the key-hint strip by reading the input prompts UI
 * under the Panel key. Static hooks such as OwnersChanged, ResolveUnknownOwner and the mod key
 * hints are always restored in finally blocks so they do not leak into other tests.
 */
using System;
using System.IO;
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs.CharacterClasses.Jeremy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

/// Owner records, the dealership purchase, locks, the save files and the key-hint panel.
public class OwnershipTests
{
    /// <summary>
    /// The key under which the key-hint module is stored in the prompts UI's active prompts.
    /// </summary>
    const string Panel = "chassis_vehicle_keys";

    /// <summary>
    /// Spawns the vehicle at a fixed point, away from the vehicles the World itself places.
    /// </summary>
    static LandVehicle Spawn(string code) =>
        VehicleManager.Instance.SpawnAndReturnVehicle(code, new Vector3(30f, 0f, 0f), Quaternion.identity, true);

    static string SaveFile(World w, string name) => Path.Combine(w.UserData, "Save", name);

    // The rows the strip draws now, null when the panel is not up.
    static string[] Rows()
    {
        var ui = InputPromptsManager.Instance._inputPromptsUI;
        // Returns each prompt's Text in display order, or null when no module exists under Panel.
        return ui._activePrompts.TryGetValue(Panel, out var m) ? m._activePrompts.ToArray().Select(l => l.Text).ToArray() : null;
    }

    [Fact]
    public void VehiclesAtWorldStartBelongToTheHostAndOwnersChangedFires()
    {
        int raised = 0;
        // The handler is subscribed before the World exists so the start-up assignment is counted,
        // and it is removed right after stepping.
        Action count = () => raised++;
        ChassisApi.OwnersChanged += count;
        using var w = new World("shitbox", "cheetah");
        try { w.Step(3); } finally { ChassisApi.OwnersChanged -= count; }
        Assert.Equal("host", ChassisApi.LocalPlayerCode);
        Assert.Equal("host", ChassisApi.OwnerOf(w.Vehicle(1)));
        Assert.True(ChassisApi.IsMine(w.Vehicle(0)));
        // A single event covers both vehicles assigned at start-up.
        Assert.Equal(1, raised);
        // The trailing 0 is the lock flag, meaning unlocked.
        Assert.Contains(w.Vehicle(1).GUID + "|host|0", File.ReadAllText(SaveFile(w, "Chassis.vehicles")));
    }

    [Fact]
    public void ALateVehicleWaitsOutTheGraceThenTakesTheResolversAnswerOrTheHost()
    {
        using var w = new World("shitbox");
        w.Step(3);
        // The resolver answers cheetah with a locked record owned by friend, throws for veeper and
        // returns null for every other vehicle.
        ChassisApi.ResolveUnknownOwner = v => v.vehicleCode == "cheetah" ? new OwnerRecord { Owner = "friend", Locked = true }
            : v.vehicleCode == "veeper" ? throw new InvalidOperationException("boom") : null;
        try
        {
            LandVehicle cheetah = Spawn("cheetah"), veeper = Spawn("veeper"), dinkler = Spawn("dinkler");
            // A timeline in seconds: the vehicle is first seen at 1, is still unowned 5 seconds
            // later, and is resolved once 11 seconds have passed since it was first seen.
            Engine.Step(1f); // first seen
            Engine.Step(5f);
            Assert.Equal("", ChassisApi.OwnerOf(cheetah)); // still within the 10 s grace
            Engine.Step(6f);
            w.Step(2);
            Assert.Equal("friend", ChassisApi.OwnerOf(cheetah));
            Assert.True(ChassisApi.IsLocked(cheetah));
            Assert.False(ChassisApi.IsMine(cheetah));
            Assert.Equal("host", ChassisApi.OwnerOf(veeper)); // the handler threw
            Assert.Equal("host", ChassisApi.OwnerOf(dinkler)); // the handler had no answer
            Assert.Contains("a ResolveUnknownOwner handler failed for veeper", w.Log);
        }
        finally { ChassisApi.ResolveUnknownOwner = null; }
    }

    [Fact]
    public void SetOwnerMovesAVehicleButNeedsAnOwnerAndAPlayerVehicle()
    {
        using var w = new World("shitbox");
        w.Step(3);
        Assert.True(ChassisApi.SetOwner(w.Vehicle(0), "friend"));
        w.Step(1);
        Assert.Equal("friend", ChassisApi.OwnerOf(w.Vehicle(0)));
        Assert.False(ChassisApi.IsMine(w.Vehicle(0)));
        // An empty owner, a null vehicle and a vehicle that is not player-owned are all refused
        // with false.
        Assert.False(ChassisApi.SetOwner(w.Vehicle(0), ""));
        Assert.False(ChassisApi.SetOwner(null, "friend"));
        w.Vehicle(0).IsPlayerOwned = false;
        Assert.False(ChassisApi.SetOwner(w.Vehicle(0), "host"));
        // The failed calls left the saved record as friend and unlocked.
        Assert.Contains("|friend|0", File.ReadAllText(SaveFile(w, "Chassis.vehicles")));
        // Without Steam the local code is "0", which owns every vehicle.
        w.Player.PlayerCode = "0";
        Assert.True(ChassisApi.IsMine(w.Vehicle(0)));
    }

    [Fact]
    public void RecordsInTheSaveComeBackAndNoSteamOnesGoToTheHost()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        using var w = new World(ud =>
        {
            Directory.CreateDirectory(Path.Combine(ud, "Save"));
            File.WriteAllText(Path.Combine(ud, "Save", "Vehicles.txt"), $"shitbox|{a}\ncheetah|{b}\n");
            // Vehicles.txt links each code to its GUID. In Chassis.vehicles, a is owned by friend
            // and locked, b has owner 0, and the malformed third line does not stop the load.
            File.WriteAllText(Path.Combine(ud, "Save", "Chassis.vehicles"), $"{a}|friend|1\n{b}|0|0\nbroken line\n");
        }, "shitbox", "cheetah");
        w.Step(3);
        Assert.Equal("friend", ChassisApi.OwnerOf(w.Vehicle(0)));
        Assert.True(ChassisApi.IsLocked(w.Vehicle(0)));
        Assert.Equal("host", ChassisApi.OwnerOf(w.Vehicle(1)));
        Assert.Contains("1 vehicle(s) saved without Steam (owner 0) now belong to the host host", w.Log);
        // The owner-0 record is rewritten to the host in the save file.
        Assert.Contains($"{b}|host|0", File.ReadAllText(SaveFile(w, "Chassis.vehicles")));
    }

    [Fact]
    public void AnAffordablePurchaseGoesToItsBuyerAndAnUnaffordableOneIsNotAnnounced()
    {
        using var w = new World("shitbox");
        w.Step(3);
        var salesman = UnityEngine.Object.FindObjectOfType<DialogueHandler_VehicleSalesman>();
        int before = VehicleManager.Instance.AllVehicles.Count;
        salesman.ChoiceCallback("BUY_CASH"); // 20000 cash for a 26000 car
        w.Step(2);
        // The unaffordable BUY_CASH purchase is only logged, and nothing is announced.
        Assert.Contains("'dinkler' purchase with BUY_CASH will fail (balance 20000 < 26000) - not announced.", w.Log);

        salesman.ChoiceCallback("BUY_ONLINE");
        w.Step(70);
        // The bought car is appended to the list, so it is found at the old count.
        LandVehicle bought = VehicleManager.Instance.AllVehicles[before];
        Assert.Equal("dinkler", bought.vehicleCode);
        // The purchase announcement gives the new car its buyer immediately, without waiting for
        // the grace period.
        Assert.Equal("host", ChassisApi.OwnerOf(bought)); // at once, not after the grace
        Assert.Contains("bought at the dealership by host", w.Log);
    }

    [Fact]
    public void AnAnnouncedPurchaseClaimsOnlyItsModelAndIsDroppedWhenNoneComes()
    {
        using var w = new World("shitbox");
        w.Step(3);
        var salesman = UnityEngine.Object.FindObjectOfType<DialogueHandler_VehicleSalesman>();
        // A listing whose code never spawns, so the announcement waits in vain.
        salesman.selectedVehicle = new DealershipListing("nosuchcar", 100f);
        salesman.ChoiceCallback("BUY_ONLINE"); // announced, but the game spawns nothing
        LandVehicle other = Spawn("cheetah");
        w.Step(3);
        // An announcement claims only its own model, so the cheetah spawned meanwhile stays
        // unowned.
        Assert.Equal("", ChassisApi.OwnerOf(other));
        Engine.Step(11f);
        w.Step(2);
        Assert.Contains("the 'nosuchcar' purchase announced by host never showed up as a vehicle - announcement dropped.", w.Log);
        salesman.ChoiceCallback("SAY_GOODBYE");
        // Splitting on the phrase and subtracting one counts how many times it appears; the one
        // occurrence is the BUY_ONLINE announcement, so saying goodbye announces nothing.
        Assert.Equal(1, w.Log.Split("announced a '").Length - 1);
    }

    [Fact]
    public void TheOwnerLocksAndALockedCarRefusesOthersUnlessItsOwnerSits()
    {
        using var w = new World("shitbox", "cheetah");
        w.Step(3);
        LandVehicle car = w.Vehicle(0);
        ChassisApi.SetLocked(car, true);
        w.Step(2);
        Assert.True(ChassisApi.IsLocked(car));
        // The lock flag is now 1 in the saved record.
        Assert.Contains($"{car.GUID}|host|1", File.ReadAllText(SaveFile(w, "Chassis.vehicles")));

        // The owner still gets in.
        car.intObj.Hovered();
        Assert.Equal("Enter vehicle", car.intObj.message);

        // Someone else's locked car: "Locked", unusable, entry refused.
        ChassisApi.SetOwner(car, "friend");
        w.Step(1);
        // Once the car belongs to friend, host's unlock request is refused and logged, and the car
        // stays locked.
        ChassisApi.SetLocked(car, false); // not the owner any more
        w.Step(1);
        Assert.True(ChassisApi.IsLocked(car));
        Assert.Contains("host does not own shitbox net " + Net.Ids.Of(car) + " - lock refused.", w.Log);
        car.intObj.Hovered();
        Assert.Equal("Locked", car.intObj.message);
        // For a non-owner the interactable is set to Invalid as well as showing "Locked".
        Assert.Equal(InteractableObject.EInteractableState.Invalid, car.intObj.interactionState);
        car.Interacted();
        Assert.Null(w.Player.CurrentVehicle);
        Assert.Contains("is locked by its owner friend - not entering.", w.Log);

        // With its owner seated the others may get in.
        Player friend = Player.Create("Friend", "friend", false);
        friend.EnterVehicle(car, car.Seats[0]);
        car.intObj.Hovered();
        Assert.Equal("Enter vehicle", car.intObj.message);
        car.Interacted();
        Assert.Equal(car.Seats[1], w.Player.CurrentSeat);
    }

    [Fact]
    public void TheSaveKeepsAndWritesChassisFilesAndAReloadReadsThemBack()
    {
        using var w = new World("shitbox");
        w.Step(3);
        ChassisApi.SetOwner(w.Vehicle(0), "friend");
        SaveManager.Instance.Save();
        w.Step(1);
        // Assert.Single with a value checks that each chassis file appears exactly once in the
        // approved paths and that it exists on disk.
        var kept = SaveManager.Instance.ApprovedBaseLevelPaths.ToArray();
        foreach (string f in new[] { "Chassis.vehicles", "Chassis.instruments", "Chassis.tuning" })
        {
            Assert.Single(kept, f);
            Assert.True(File.Exists(SaveFile(w, f)), f);
        }
        Assert.Contains("saved 1 owner record(s) with the game.", w.Log);

        // Reloading the save brings back friend as the owner.
        HostWorld.Load(Path.Combine(w.UserData, "Save"), "shitbox");
        w.Step(3);
        Assert.Equal("friend", ChassisApi.OwnerOf(w.Vehicle(0)));
    }

    [Fact]
    public void TheKeyHintPanelShowsTheRowsThatApplyAndGoesOnLeaving()
    {
        using var w = new World("shitbox");
        w.Step(3);
        LandVehicle car = w.Vehicle(0);
        // Giving the car a LampProfile is what adds the Indicators row seen below.
        ChassisApi.For(car).Lamps = new LampProfile();
        // A mod row with no filter, bound to Tab, so it shows in every case tested below.
        ChassisApi.AddKeyHint("test.trunk", "Trunk", null, KeyCode.Tab);
        try
        {
            car.Interacted();
            w.Step(2);
            Assert.Equal(new[] { "First Person", "Horn", "Trunk", "Indicators" }, Rows());
            var module = InputPromptsManager.Instance._inputPromptsUI._activePrompts[Panel];
            // Tab has no picture: drawn as a wide key labelled with its name; the arrows get glyphs.
            var trunk = module._activePrompts[2]._promptImages[0].Label;
            Assert.Equal("Tab", trunk.text);
            Assert.True(trunk.gameObject.activeSelf);
            Assert.Contains("←", module._activePrompts[3]._promptImages[0].Label.text);
            w.Step(40);
            // The same module object after 40 more steps shows the strip is updated in place and
            // not rebuilt.
            Assert.Same(module, InputPromptsManager.Instance._inputPromptsUI._activePrompts[Panel]); // not rebuilt

            w.Player.ExitVehicle();
            w.Step(2);
            Assert.Null(Rows());

            // A passenger: no horn, no indicators.
            w.Player.EnterVehicle(car, car.Seats[1]);
            w.Step(2);
            // In a passenger seat the strip drops Horn and Indicators but keeps the mod row.
            Assert.Equal(new[] { "First Person", "Trunk" }, Rows());
            w.Player.ExitVehicle();
            w.Step(2);

            // Pushing a wheelchair: Push and Let Go (the game's own actions), no seated rows.
            LandVehicle chair = Rideables.WheelchairSpawn.Spawn(new Vector3(-5f, 0f, 0f), Quaternion.identity, "test");
            w.Step(2);
            // PoseAsPusher returns true when the player takes up the pushing pose on the
            // wheelchair.
            Assert.True(ChassisApi.PoseAsPusher(w.Player, chair));
            w.Step(2);
            Assert.Equal(new[] { "Push", "Let Go", "Trunk" }, Rows());
        }
        finally { ChassisApi.RemoveKeyHint("test.trunk"); }
    }

    [Fact]
    public void ModRowsNeedIdLabelAndKeyReplaceByIdHideWhenThrowingAndGoOnRemove()
    {
        using var w = new World("shitbox");
        w.Step(3);
        // These four calls check the arguments: an empty id, an empty label, no key at all, and a
        // null key function each throw.
        Assert.Throws<ArgumentException>(() => ChassisApi.AddKeyHint("", "X", null, KeyCode.K));
        Assert.Throws<ArgumentException>(() => ChassisApi.AddKeyHint("test.x", "", null, KeyCode.K));
        Assert.Throws<ArgumentException>(() => ChassisApi.AddKeyHint("test.x", "X", null));
        Assert.Throws<ArgumentNullException>(() => ChassisApi.AddKeyHint("test.x", "X", null, (Func<KeyCode>)null));
        KeyCode bound = KeyCode.K;
        try
        {
            // The filter shows this row only to the driver, and the key is read from the function
            // each time, so a later rebind shows up.
            ChassisApi.AddKeyHint("test.cam", "Camera", c => c.Driver, () => bound);
            // A filter that throws is logged once and its row is hidden, without breaking the
            // other rows.
            ChassisApi.AddKeyHint("test.bad", "Bad", c => throw new InvalidOperationException("boom"), KeyCode.B);
            ChassisApi.AddKeyHint("test.swap", "Old", null, KeyCode.J);
            // Adding under an existing id replaces the earlier row, so only "New" is shown.
            ChassisApi.AddKeyHint("test.swap", "New", null, KeyCode.J);
            w.Vehicle(0).Interacted();
            w.Step(2);
            Assert.Equal(new[] { "First Person", "Horn", "Camera", "New" }, Rows());
            Assert.Contains("the key hint 'Bad' (test.bad) failed and is hidden", w.Log);

            bound = KeyCode.L; // a rebind shows without a new add
            w.Step(1);
            Assert.Contains("K Camera", w.Log);
            Assert.Contains("L Camera", w.Log);

            // Removal returns true once and false after that; the built-in "chassis.horn" id also
            // returns false, and the Horn row stays.
            Assert.True(ChassisApi.RemoveKeyHint("test.swap"));
            Assert.False(ChassisApi.RemoveKeyHint("test.swap"));
            Assert.False(ChassisApi.RemoveKeyHint("chassis.horn"));
            w.Step(1);
            Assert.Equal(new[] { "First Person", "Horn", "Camera" }, Rows());
        }
        finally
        {
            // Removes every test row, including any left behind when an assertion failed.
            foreach (string id in new[] { "test.cam", "test.bad", "test.swap" }) ChassisApi.RemoveKeyHint(id);
        }
    }
}
