/*
 * Tests the wheelchair feature: a hull vehicle built from another car and made network-spawnable,
 * the swap between a placed wheelchair prop and a spawned chair, pushing an occupied chair, and
 * showroom display cars. FromClient simulates a client request by sending a pipe-joined message
 * prefixed CHSS through the quest-state call, so that the host-side handlers run. Chair and Prop
 * find their objects by scanning the loaded scene, so they see whatever the current World holds.
 * Checks mostly read World.Log, and usually come a couple of steps after an action.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Chassis.Api;
using Chassis.Net;
using Chassis.Rideables;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Chassis.Tests;

public class RideableTests
{
    const string Code = "chassis_wheelchair";

    // A request as a client's machine sends it: over the carrier RPC to the host.
    static void FromClient(params string[] parts) =>
        QuestManager.Instance.SendQuestState("CHSS|" + string.Join("|", parts), EQuestState.Inactive);

    /// <summary>
    /// Returns the first loaded vehicle that WheelchairType recognises, or null when there is none.
    /// </summary>
    static LandVehicle Chair() => Object.FindObjectsOfType<LandVehicle>().FirstOrDefault(WheelchairType.Is);
    /// <summary>
    /// Returns the placed prop's rigidbody, matched by the object name Wheelchair; First throws if
    /// the prop was destroyed.
    /// </summary>
    static Rigidbody Prop() => Object.FindObjectsOfType<Rigidbody>().First(r => r.name == "Wheelchair");
    /// <summary>
    /// Searches the whole hierarchy, inactive children included, for an exact name, and returns
    /// null when nothing matches.
    /// </summary>
    static Transform Named(Component c, string name) => c.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    [Fact]
    public void TheHullIsAShrunkShitboxOnTheSpawnListAndWearsThePropsLook()
    {
        using var w = new World();
        // The prefab hull has one seat, a mass of 110, two drive wheels of radius 0.33 and two
        // steer wheels of radius 0.1, plus caster pivots that the copied look attaches to.
        LandVehicle hull = WheelchairType.Prefab;
        Assert.Equal(Code, hull.vehicleCode);
        Assert.Single(hull.Seats);
        Assert.Equal(110f, hull.Rb.mass);
        Assert.Equal(new[] { 0.33f, 0.33f }, hull.driveWheels.Select(c => c.radius));
        Assert.Equal(new[] { 0.1f, 0.1f }, hull.steerWheels.Select(c => c.radius));
        Assert.NotNull(Named(hull, "CasterPivot_L"));
        Assert.True(hull.transform.Find("ChassisBody").GetComponent<BoxCollider>().enabled);
        Assert.Contains("[Wheelchair] built the 'chassis_wheelchair' hull from 'shitbox'.", w.Log);
        Assert.Contains("registered 'chassis_wheelchair' as FishNet spawnable #9", w.Log);

        // Two steps after spawning, the chair wears the prop's look: all four wheels sit on
        // pivots, the prop's wheel meshes are under RimPivot_R and CasterPivot_L, every copied
        // renderer is on, and the copied model carries no colliders.
        LandVehicle chair = WheelchairSpawn.Spawn(new Vector3(3f, 0f, -3f), Quaternion.identity, "test");
        w.Step(2);
        Assert.Contains("4/4 wheels on pivots", w.Log);
        Assert.NotNull(Named(chair, "RimPivot_R").Find("Wheel"));
        Assert.NotNull(Named(chair, "CasterPivot_L").Find("SmallWheel (1)"));
        Assert.All(chair.transform.Find("ChassisModel").GetComponentsInChildren<MeshRenderer>(true), r => Assert.True(r.enabled));
        Assert.Empty(chair.transform.Find("ChassisModel/wheelchair").GetComponentsInChildren<Collider>(true));
    }

    [Fact]
    public void TheHullIsListedOnceAndAChairWithoutAPropToCopyStaysBare()
    {
        using var w = new World();
        // Calling the manager's Awake a second time must not list the hull twice; the log reports
        // the existing index instead.
        VehicleManager.Instance.Awake();   // a second world start
        Assert.Contains("[Wheelchair] already spawnable at index 9.", w.Log);
        // With the prop destroyed before spawning, the chair has nothing to copy and gets no
        // ChassisModel.
        Object.DestroyImmediate(Prop().gameObject);
        LandVehicle chair = WheelchairSpawn.Spawn(Vector3.zero, Quaternion.identity, "test");
        w.Step(2);
        Assert.Contains("no placed wheelchair prop to copy the look from", w.Log);
        Assert.Null(chair.transform.Find("ChassisModel"));
    }

    [Fact]
    public void TheShippedProfileIsRegisteredAtStartAndAFileOfTheSameCodeWins()
    {
        using (var w = new World())
        {
            // Without a file, the shipped profile seats the rider in the Sitting pose with rim
            // hands starting at RimPivot_L. It also has a push section, so a guest can be posed as
            // the pusher.
            SeatProfile seat = ChassisApi.Get(Code).Seats[0];
            Assert.Equal("Sitting", seat.Pose);
            Assert.Equal(("rim", "RimPivot_L"), (seat.Hands.Mode, seat.Hands.LeftWheel));
            Player guest = Player.Create("Guest", "guest", false);
            LandVehicle chair = WheelchairSpawn.Spawn(new Vector3(3f, 0f, -3f), Quaternion.identity, "test");
            w.Step(2);
            Assert.True(ChassisApi.PoseAsPusher(guest, chair));
            Assert.Equal(chair, ChassisApi.PushedBy(guest));
        }
        // The second World starts with a chassis_wheelchair.json in user data. The file replaces
        // the shipped profile, which is logged as an override, and because it has no Push section
        // the local player cannot be posed as pusher.
        using (var w = new World(ud =>
        {
            Directory.CreateDirectory(Path.Combine(ud, "Chassis"));
            File.WriteAllText(Path.Combine(ud, "Chassis", Code + ".json"), "{ \"Code\": \"chassis_wheelchair\", \"Seats\": [ { \"Index\": 0, \"Pose\": \"Lying\" } ] }");
        }))
        {
            Assert.Equal("Lying", ChassisApi.Get(Code).Seats[0].Pose);
            Assert.Contains("'chassis_wheelchair' registered by a mod, but UserData/Chassis/chassis_wheelchair.json overrides it", w.Log);
            LandVehicle chair = WheelchairSpawn.Spawn(new Vector3(3f, 0f, -3f), Quaternion.identity, "test");
            w.Step(2);
            Assert.False(ChassisApi.PoseAsPusher(w.Player, chair));
            Assert.Contains("chassis_wheelchair has no push profile", w.Log);
        }
    }

    [Fact]
    public void SittingOnThePropSwapsItForAWheelchairAndTheEmptyChairGivesItBack()
    {
        using var w = new World();
        Rigidbody prop = Prop();
        // Presses use as the host's player, who stands at the prop, so the Sit prompt is taken.
        InteractableObject.HostInteract(w.Player);
        w.Step(3);
        Assert.Contains("[Game] prompt 'Sit' (Default)", w.Log);
        // Sitting spawns a chair 0.05 above the prop's spot and seats the player in it; the prop's
        // renderers are hidden and its body made kinematic.
        LandVehicle chair = w.Player.CurrentVehicle.GetComponent<LandVehicle>();
        Assert.True(WheelchairType.Is(chair));
        Assert.Equal(new Vector3(-1.5f, 0.05f, -0.5f), chair.transform.position);
        Assert.All(prop.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.True(prop.isKinematic);
        Assert.Contains("local Host seated in chassis_wheelchair seat 0 (ChassisWheelchair), glide 0.35 s, hands rim on both rims", w.Log);

        chair.transform.SetPositionAndRotation(new Vector3(-1.5f, 0.05f, 1.5f), Quaternion.Euler(0f, 90f, 0f));   // rolled away
        w.Player.ExitVehicle();
        // After 200 steps the empty chair is still there because it was only just spawned. After
        // 130 more it is removed, and the prop reappears at the chair's last position and yaw with
        // its renderers and physics back on.
        w.Step(200);
        Assert.False(chair == null);   // just spawned: not empty yet
        w.Step(130);
        Assert.True(chair == null);
        Assert.Contains("[Swap] prop Wheelchair#0 is back at (-1.50, 0.05, 1.50) yaw 90.", w.Log);
        Assert.Equal(90f, prop.transform.eulerAngles.y, 1);
        Assert.All(prop.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.False(prop.isKinematic);
    }

    [Fact]
    public void ASwappedPropTakesNoSecondSitAndComesBackWhereItStoodWhenItsChairIsGone()
    {
        using var w = new World();
        Player guest = Player.Create("Guest", "guest", false);
        // A request naming a prop that does not exist is logged and dropped.
        FromClient("req.sit", "Nowhere#3", Ids.Of(guest).ToString());
        Assert.Contains("[Swap] host: no prop Nowhere#3, Sit from player", w.Log);
        // The host spawns the chair for the guest but does not seat its own player; the log ties
        // the chair's net id to the guest's id.
        FromClient("req.sit", "Wheelchair#0", Ids.Of(guest).ToString());
        w.Step(2);
        LandVehicle chair = Chair();
        Assert.Null(w.Player.CurrentVehicle);   // the guest's own machine puts the guest in
        Assert.Contains("is vehicle net " + Ids.Of(chair) + " now (player " + Ids.Of(guest) + ")", w.Log);

        // Once swapped, the prop's interaction shows as disabled on hover. A further sit request
        // is refused, leaving exactly one chair.
        InteractableObject sit = Prop().GetComponentInChildren<InteractableObject>(true);
        sit.Hovered();
        Assert.Equal(InteractableObject.EInteractableState.Disabled, sit.interactionState);
        FromClient("req.sit", "Wheelchair#0", Ids.Of(w.Player).ToString());
        Assert.Contains("is already a vehicle (net " + Ids.Of(chair) + ")", w.Log);
        Assert.Single(Object.FindObjectsOfType<LandVehicle>(), WheelchairType.Is);

        // Despawning the chair some other way puts the prop back at its original spot (y 0, not
        // the chair's 0.05), and Sit becomes available again.
        WheelchairSpawn.Despawn(chair, "test");
        w.Step(2);
        Assert.Contains("is gone, the prop comes back where it was", w.Log);
        Assert.Equal(new Vector3(-1.5f, 0f, -0.5f), Prop().transform.position);
        sit.Hovered();
        Assert.Equal(InteractableObject.EInteractableState.Default, sit.interactionState);
    }

    [Fact]
    public void PushingAnOccupiedChairPosesThePusherLocksWalkingAndInteractLetsGo()
    {
        using var w = new World();
        Player guest = Player.Create("Guest", "guest", false);
        FromClient("req.sit", "Wheelchair#0", Ids.Of(guest).ToString());
        w.Step(2);
        LandVehicle chair = Chair();
        int id = Ids.Of(chair);
        var walk = PlayerMovement.Instance;

        // Places the host about 1.5 m behind the chair.
        w.Player.transform.position = new Vector3(-1.5f, 0f, -2f);
        InteractableObject.HostInteract(w.Player);   // nobody sits: no prompt
        Assert.Contains("[Game] prompt 'Push' (Disabled)", w.Log);
        // Once the guest sits, Push is offered. Taking it sets PushedBy, stops walking, and stands
        // the player 0.95 behind the chair model's origin; only z is compared, to two decimal
        // places.
        guest.EnterVehicle(chair, chair.Seats[0]);
        InteractableObject.HostInteract(w.Player);
        w.Step(2);
        Assert.Contains("[Game] prompt 'Push' (Default)", w.Log);
        Assert.Equal(chair, ChassisApi.PushedBy(w.Player));
        Assert.False(walk.CanMove);
        Vector3 stand = chair.transform.Find("ChassisModel").TransformPoint(new Vector3(0f, 0f, -0.95f));
        Assert.Equal(stand.z, w.Player.transform.position.z, 2);

        // The stick at (-0.8, 0.9) arrives in the log as forward 1 and steer -1.
        Il2CppScheduleOne.GameInput.MotionAxis = new Vector2(-0.8f, 0.9f);
        w.Step(2);
        Il2CppScheduleOne.GameInput.MotionAxis = Vector2.zero;
        Assert.Contains("[Push] pusher input on net " + id + ": forward 1, steer -1.", w.Log);

        InteractableObject.HostInteract(w.Player);   // the use key again
        w.Step(2);
        Assert.Null(ChassisApi.PushedBy(w.Player));
        Assert.True(walk.CanMove);
        Assert.Contains("[Push] local player stops pushing net " + id + " (released).", w.Log);
    }

    [Fact]
    public void APushersStickDrivesTheChairAndTheHostRulesWhoPushes()
    {
        // The culture is swapped while messages are built and parsed, and restored in finally
        // whatever the outcome.
        CultureInfo was = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // its minus sign is U+2212
        try
        {
            using var w = new World();
            Player guest = Player.Create("Guest", "guest", false), other = Player.Create("Other", "other", false);
            string g = Ids.Of(guest).ToString(), o = Ids.Of(other).ToString();
            // The host's own player sits, so the chair has a rider and pushes can be claimed.
            InteractableObject.HostInteract(w.Player);   // the local player sits
            w.Step(3);
            LandVehicle chair = Chair();
            string id = Ids.Of(chair).ToString();

            // The guest claims the push first, so a second claim is dropped and a release from the
            // player who is not pushing is ignored.
            FromClient("req.push", id, g, "1");
            FromClient("req.push", id, o, "1");
            Assert.Contains("already has pusher " + g + ", push from player " + o + " dropped", w.Log);
            FromClient("req.push", id, o, "0");
            Assert.Contains("player " + o + " is not pushing net " + id + ", release ignored", w.Log);
            // A pushin message carries forward then steer. A value of 1,-1 gives full throttle and
            // a steer angle past -5 degrees within ten steps; -1,0 gives full reverse.
            FromClient("req.pushin", id, "1", "-1");
            w.Step(10);
            Assert.Equal(1f, chair.currentThrottle);
            Assert.True(chair.CurrentSteerAngle < -5f);
            FromClient("req.pushin", id, "-1", "0");
            w.Step(10);
            Assert.Equal(-1f, chair.currentThrottle);
            Assert.DoesNotContain("[Net] handling", w.Log);
            FromClient("req.push", id, g, "0");      // input still in flight after the release drives nothing
            FromClient("req.pushin", id, "1", "0");
            w.Step(10);
            Assert.Equal(0f, chair.currentThrottle);
            FromClient("req.push", id, g, "1");

            // When the rider gets out, the host drops the pusher, and any later push on the empty
            // chair is refused.
            w.Player.ExitVehicle();
            w.Step(2);
            Assert.Contains("[Push] host: pusher " + g + " lets go of net " + id + " (nobody sits).", w.Log);
            Assert.False(Push.HasPusher(int.Parse(id)));
            FromClient("req.push", id, g, "1");
            Assert.Contains("[Push] host: net " + id + " is empty, push from player " + g + " dropped.", w.Log);
        }
        finally { CultureInfo.CurrentCulture = was; }
    }

    [Fact]
    public void EachDisplayGetsItsCarParkedInItsPaintThatAPlayerCanEnter()
    {
        using var w = new World();
        w.Step(2);
        // CarAt returns a display's parked car and writes out the display's name. Display 0 holds
        // a red cheetah at (-6,0,20), and display 1's car is blue.
        LandVehicle car = Showroom.CarAt(0, out string name);
        Assert.Equal(("Display_cheetah", "cheetah"), (name, car.vehicleCode));
        Assert.Equal(new Vector3(-6f, 0f, 20f), car.transform.position);
        Assert.Equal(EVehicleColor.Red, car.OwnedColor);
        Assert.Equal(EVehicleColor.Blue, Showroom.CarAt(1, out _).OwnedColor);
        // The display car is not player-owned, its body is kinematic with the wheel colliders off,
        // the display's own Body mesh is hidden, and its sale sign stays visible.
        Assert.False(car.IsPlayerOwned);
        Assert.True(car.Rb.isKinematic);
        Assert.All(car.wheels, x => Assert.False(x.wheelCollider.enabled));
        Transform display = Object.FindObjectsOfType<VehicleSaleSign>().First(s => s.VehiclePrefab.vehicleCode == "cheetah").transform.parent;
        Assert.False(display.Find("Body").GetComponent<MeshRenderer>().enabled);
        Assert.True(display.Find("SaleSign").GetComponent<MeshRenderer>().enabled);
        // Press reports the prompt that a press on the display would show, without entering.
        Assert.Equal("showroom press Display_cheetah: prompt 'Enter vehicle' state Default", Showroom.Press(0, false));

        // Standing 3.5 m in front of the car, the use key enters it.
        w.Player.transform.position = new Vector3(-6f, 0f, 16.5f);
        InteractableObject.HostInteract(w.Player);
        w.Step(2);
        Assert.Equal(car, w.Player.CurrentVehicle.GetComponent<LandVehicle>());
        // With the guest in seat 1 the car is full. Five steps later it is still kinematic while
        // occupied.
        Player.Create("Guest", "guest", false).EnterVehicle(car, car.Seats[1]);
        Assert.Equal("showroom press Display_cheetah: prompt 'Vehicle full' state Invalid", Showroom.Press(0, false));
        w.Step(5);
        Assert.True(car.Rb.isKinematic);
    }

    [Fact]
    public void AGoneDisplayCarComesBackAtMostTwiceMoreAndMovesAPlayerStandingInIt()
    {
        using var w = new World();
        w.Step(2);
        // Each round runs 64 steps of 0.5 s, which is 32 s and just past the wait between tries.
        Time.fixedDeltaTime = 0.5f;   // long frames, one physics step each
        // Each round destroys the car while the player stands where it would reappear. The first
        // two losses bring it back and move the player out; the third is final. The log therefore
        // shows three losses, three placements (the first one included) and two player moves.
        for (int round = 0; round < 3; round++)
        {
            Object.Destroy(Showroom.CarAt(0, out _).gameObject);
            w.Player.transform.position = new Vector3(-6f, 0.5f, 20.5f);   // inside where the car comes back
            for (int i = 0; i < 64; i++) Engine.Step(0.5f);   // the 30 s between tries
        }
        Assert.Null(Showroom.CarAt(0, out _));
        Assert.Equal(3, w.Log.Split('\n').Count(l => l.Contains("the car of Display_cheetah is gone - the prop is back")));
        Assert.Equal(2, w.Log.Split('\n').Count(l => l.Contains("the local player stood in or on cheetah")));
        Assert.Equal(3, w.Log.Split('\n').Count(l => l.Contains("placed on Display_cheetah")));
    }
}
