/*
 * Tests how seated bodies are posed. A player or NPC in a profiled vehicle is parented under a
 * seat anchor in the vehicle's frame, posed by IK targets taken from the profile, and put back on
 * leaving. Cases cover steering-wheel, fixed and rim hands, remote and late-seen riders, the rim
 * throttle shared over the network, live profile edits, first-person view, NPC riders near the
 * player, shots and knockouts of seated NPCs with occupant-down handlers, and pushers. Own gives
 * one vehicle a profile of its own, and Start waits until profiles are fitted. State is read back
 * through Occupants.Of, NpcRiders.All, IK solver targets and World.Log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Chassis.Api;
using Chassis.Seating;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Chassis.Tests;

public class SeatingTests
{
    /// <summary>
    /// The default tolerance is 1 mm, and failures print both vectors to three decimals.
    /// </summary>
    static void Near(Vector3 want, Vector3 got, float tol = 1e-3f) =>
        Assert.True(Vector3.Distance(want, got) < tol, $"want {want.ToString("F3")} got {got.ToString("F3")}");

    /// <summary>
    /// Returns the body IK's solvers from the avatar, inactive children included; the tests read
    /// their targets and weights.
    /// </summary>
    static BipedIKSolvers Solvers(Il2CppScheduleOne.AvatarFramework.Avatar a) =>
        a.GetComponentInChildren<AvatarIKController>(true).BodyIK.solvers;

    /// <summary>
    /// Returns the first transform with that exact name; First throws if none exists.
    /// </summary>
    static Transform Bone(Il2CppScheduleOne.AvatarFramework.Avatar a, string name) =>
        a.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// A copy of the vehicle's fitted profile under a code of its own, given to that vehicle only.
    static ChassisProfile Own(LandVehicle v, string code, Action<ChassisProfile> edit)
    {
        var p = ChassisApi.For(v).Clone();
        p.Code = code;
        edit(p);
        // Register has to come before Assign, because a vehicle assigned a code with no profile
        // has none at all (For returns null).
        ChassisApi.Register(p);
        ChassisApi.Assign(v, code);
        return p;
    }

    /// Hands on the wheel rims (the stock wheels' "Rim"), stroking over a short arc.
    static void Rims(ChassisProfile p)
    {
        // Each seat gets rim hands on both wheels' Rim transforms, a grip arc running 0.1 down and
        // 0.1 forward from GripStart, and a spine lean between 0.3 and 0.5, which the rim test
        // checks.
        foreach (var s in p.Seats) { s.Hands.Mode = "rim"; s.Hands.LeftWheel = "Rim"; s.Hands.RightWheel = "Rim";
            s.Hands.GripEnd = s.Hands.GripStart + new Vector3(0f, -0.1f, 0.1f); s.Hands.LeanStartWeight = 0.3f; s.Hands.LeanEndWeight = 0.5f; }
    }

    static World Start(params string[] codes)
    {
        var w = new World(codes);
        w.Step(40); // the base interior fits the vanilla cars' profiles
        return w;
    }

    [Fact]
    public void GettingInPlacesTheBodyAndGettingOutPutsEverythingBack()
    {
        using var w = Start("shitbox");
        Player p = w.Player;
        Transform av = p.Avatar.transform;
        // Records the avatar's offset, the IK solvers and one finger's pose so that getting out
        // can be compared against them.
        Vector3 pos0 = av.localPosition;
        var s = Solvers(p.Avatar);
        Transform finger = Bone(p.Avatar, "RightHandIndex2");
        Quaternion finger0 = finger.localRotation;
        // Takes the vehicle's first solid collider for the collision-ignore check.
        Collider body = w.Vehicle(0).GetComponentsInChildren<Collider>(true).First(c => !c.isTrigger);

        w.Vehicle(0).Interacted();
        w.Step(2);
        SeatRig rig = Occupants.Of(p);
        Transform anchor = av.parent;
        Assert.Equal("ChassisSeatAnchor_0", anchor.name);
        Assert.True(av.localPosition.magnitude > 0.01f); // still gliding
        // Once the glide ends, the avatar sits at the anchor's origin, and the anchor hangs under
        // the rig frame at the profile's root.
        w.Step(30);
        Assert.Equal(Vector3.zero, av.localPosition);
        Assert.Same(rig.Frame, anchor.parent);
        Near(rig.Profile.Root, anchor.localPosition); // the fitted seats are not reclined
        Assert.True(s.rightHand.target != null && s.rightFoot.target != null);
        Near(rig.Frame.TransformPoint(rig.Profile.Feet.Position), s.rightFoot.target.position);
        // While seated, the player's capsule ignores the vehicle body and the body container is
        // shown; V turns first person on.
        Assert.True(Physics.GetIgnoreCollision(p.CapCol, body));
        Assert.True(p.Avatar.BodyContainer.activeSelf);
        Input.HostPress(KeyCode.V);
        w.Step(2);
        Assert.True(ChassisApi.FirstPersonActive);

        // Getting out restores the parent and offset, destroys the anchor, switches IK off and
        // clears its targets, resets the finger pose, re-enables collision, hides the body again
        // and ends first person.
        p.ExitVehicle();
        w.Step();
        Assert.Null(Occupants.Of(p));
        Assert.Same(p.transform, av.parent);
        Assert.Equal(pos0, av.localPosition);
        Assert.True(anchor == null);
        Assert.False(p.Avatar.GetComponentInChildren<AvatarIKController>(true).BodyIK.enabled);
        Assert.Null(s.rightHand.target);
        Assert.Null(s.rightFoot.target);
        Assert.Equal(finger0, finger.localRotation);
        Assert.False(Physics.GetIgnoreCollision(p.CapCol, body));
        Assert.False(p.Avatar.BodyContainer.activeSelf);
        Assert.False(ChassisApi.FirstPersonActive);
        Assert.Contains("local Host left shitbox seat 0 (exited)", w.Log);
    }

    [Fact]
    public void HandsGripTheTurningWheelAFixedGripOrTheRimsAndAFailingPoseLetsGo()
    {
        using var w = Start("shitbox", "cheetah");
        Player p = w.Player;
        var s = Solvers(p.Avatar);
        Transform finger = Bone(p.Avatar, "RightHandIndex2");
        Quaternion finger0 = finger.localRotation;

        // wheel: the grips sit on the steering wheel's rim, turn with it, and the fingers close
        Own(w.Vehicle(0), "seating_hands", _ => { });
        // The empty edit only gives the car a code of its own, which is edited live further down.
        p.EnterVehicle(w.Vehicle(0), w.Vehicle(0).Seats[0]);
        w.Step(30);
        Assert.Contains("hands wheel on the steering wheel", w.Log);
        Assert.NotEqual(finger0, finger.localRotation);
        // Sixty steps of full steer must carry the right-hand target more than 2 cm away from its
        // position with the wheel straight.
        Vector3 straight = s.rightHand.target.position;
        GameInput.MotionAxis = new Vector2(1f, 0f);
        w.Step(60);
        GameInput.MotionAxis = Vector2.zero;
        Assert.True(Vector3.Distance(straight, s.rightHand.target.position) > 0.02f);

        // fixed: a live edit puts the hands at the profile's grip, fingers open
        SeatRig rig = Occupants.Of(p);
        // The mode is edited in place and NotifyChanged is called with the code, so the seated rig
        // picks up fixed hands within two steps.
        rig.Profile.Hands.Mode = "fixed";
        ChassisApi.NotifyChanged("seating_hands");
        w.Step(2);
        // Hand targets sit at the grip start and the elbow goal in frame space, and the fingers
        // are open again.
        Near(rig.Frame.TransformPoint(rig.Profile.Hands.GripStart), s.rightHand.target.position);
        Near(rig.Frame.TransformPoint(rig.Profile.Hands.Elbow), s.rightHand.bendGoal.position);
        Assert.Equal(finger0, finger.localRotation);
        Assert.Contains("local Host lets go of the rim.", w.Log);
        p.ExitVehicle();

        // rim: the hands stroke along the rolling wheels' rims while the throttle is on
        Own(w.Vehicle(1), "seating_rim", Rims);
        p.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[0]);
        w.Step(30);
        Assert.Contains("seated in seating_rim seat 0 (Cheetah), glide 0.35 s, hands rim on both rims", w.Log);
        // With the throttle on and the car rolling at 2 m/s, the left-hand target takes more than
        // ten distinct millimetre positions in 30 steps.
        GameInput.MotionAxis = new Vector2(0f, 1f);
        w.Vehicle(1).Rb.velocity = new Vector3(0f, 0f, 2f);
        var seen = new System.Collections.Generic.HashSet<string>();
        for (int i = 0; i < 30; i++)
        {
            w.Step();
            seen.Add(s.leftHand.target.position.ToString("F3"));
            Assert.InRange(s.spine.IKPositionWeight, 0.3f, 0.5f); // the lean follows the stroke
        }
        Assert.True(seen.Count > 10);
        Assert.Contains("drive 1.00", Occupants.Of(p).Describe());

        // with the grip arc turned the other way, either way the rims roll the hand stays on its arc
        rig = Occupants.Of(p);
        // GripEnd now points up and back, the reverse of the Rims arc. For either direction of
        // roll, the stroke read from Describe stays between 0 and 1.
        rig.Profile.Hands.GripEnd = rig.Profile.Hands.GripStart + new Vector3(0f, 0.1f, -0.1f);
        foreach (float way in new[] { 1f, -1f })
        {
            GameInput.MotionAxis = new Vector2(0f, way);
            for (int i = 0; i < 60; i++)
            {
                w.Vehicle(1).Rb.velocity = new Vector3(0f, 0f, 2f * way);
                w.Step();
                // Describe contains " strokeR <value>r"; the value is cut out between that marker
                // and the next space, its trailing r removed, and parsed invariantly, so " strokeR
                // 0.42r" gives 0.42.
                float stroke = float.Parse(rig.Describe().Split(" strokeR ")[1].Split(' ')[0].TrimEnd('r'), CultureInfo.InvariantCulture);
                Assert.InRange(stroke, 0f, 1f);
            }
        }
        GameInput.MotionAxis = Vector2.zero;

        // a pose that throws hands the body back to vanilla
        p.Avatar.GetComponentInChildren<AvatarIKController>(true).BodyIK = null;
        // Removing BodyIK makes posing throw. The rig is dropped with a pose error and the avatar
        // goes back under the player.
        w.Step();
        Assert.Null(Occupants.Of(p));
        Assert.Contains("posing local Host failed, the body goes back to vanilla", w.Log);
        Assert.Contains("local Host left seating_rim seat 0 (pose error)", w.Log);
        Assert.Same(p.transform, p.Avatar.transform.parent);
    }

    [Fact]
    public void OtherPlayersAreSeatedMovedAndAdoptedOnTheHost()
    {
        using var w = Start("shitbox", "cheetah");
        var guest = Player.Create("Guest", "guest", false);
        // The guest takes seat 1 of the cheetah and is seated there by the rig.
        guest.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[1]);
        w.Step(30);
        Assert.Equal(1, Occupants.Of(guest).SeatIndex);
        Assert.Contains("remote Guest -> cheetah net " + Net.Ids.Of(w.Vehicle(1)) + " (remote entered)", w.Log);
        Assert.True(guest.Avatar.BodyContainer.activeSelf); // vanilla hid it, the rig shows it

        // straight into another vehicle: released from the old one, seated in the new one
        guest.EnterVehicle(w.Vehicle(0), w.Vehicle(0).Seats[1]);
        // One step is enough for the rig to release the guest from the old vehicle and seat them
        // in the new one.
        w.Step();
        Assert.Contains("remote Guest left cheetah seat 1 (remote vehicle changed)", w.Log);
        Assert.Same(w.Vehicle(0).transform, Occupants.Of(guest).Vehicle);

        // one already sitting in a vehicle that had no profile when they got in is adopted by the sweep
        var late = Player.Create("Late", "late", false);
        // Because the code has no profile, Late gets in without a rig. After Unassign, the sweep
        // finds Late already seated within 70 steps.
        ChassisApi.Assign(w.Vehicle(1), "no_such_profile");
        late.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[0]);
        w.Step();
        Assert.Null(Occupants.Of(late));
        ChassisApi.Unassign(w.Vehicle(1));
        w.Step(70);
        Assert.Equal(0, Occupants.Of(late).SeatIndex);
        Assert.Contains("remote Late -> cheetah net " + Net.Ids.Of(w.Vehicle(1)) + " (already seated when seen)", w.Log);
    }

    [Fact]
    public void RimDriversThrottleIsSharedAsStrokesInAnyCulture()
    {
        CultureInfo was = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // its minus sign is U+2212
        try
        {
            using var w = Start("shitbox", "cheetah");
            Player p = w.Player;
            // a car whose driver's hands are not on rims does not pass its throttle on
            p.EnterVehicle(w.Vehicle(0), w.Vehicle(0).Seats[0]);
            // With its stock hands the first car keeps the throttle local, so LocalDriverThrottle
            // stays 0.
            GameInput.MotionAxis = new Vector2(0f, 1f);
            w.Step(5);
            Assert.Equal(0f, ChassisApi.LocalDriverThrottle);
            GameInput.MotionAxis = Vector2.zero;
            p.ExitVehicle();

            // The player drives the rim car from seat 0 with the guest in seat 1. The throttle
            // shows up locally and as the guest's DriveInput: 1, then -1, then 0.
            Own(w.Vehicle(1), "seating_rim", Rims);
            var guest = Player.Create("Guest", "guest", false);
            p.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[0]);
            guest.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[1]);
            GameInput.MotionAxis = new Vector2(0f, 1f);
            w.Step(5);
            Assert.Equal(1f, ChassisApi.LocalDriverThrottle);
            Assert.Equal(1f, Occupants.Of(guest).DriveInput);
            GameInput.MotionAxis = new Vector2(0f, -1f); // standing still: reverse
            w.Step(5);
            Assert.Equal(-1f, ChassisApi.LocalDriverThrottle);
            Assert.Equal(-1f, Occupants.Of(guest).DriveInput);
            GameInput.MotionAxis = Vector2.zero;
            w.Step(5);
            Assert.Equal(0f, ChassisApi.LocalDriverThrottle);
            Assert.Equal(0f, Occupants.Of(guest).DriveInput);
            Assert.DoesNotContain("[Net] handling", w.Log);

            // a local passenger strokes with the remote driver and reports no drive of its own
            p.ExitVehicle(); guest.ExitVehicle();
            // The guest now drives and the player is the passenger.
            guest.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[0]);
            p.EnterVehicle(w.Vehicle(1), w.Vehicle(1).Seats[1]);
            // A drive message for the vehicle with value 1 sets both occupants' DriveInput,
            // including the local passenger's.
            QuestManager.Instance.SendQuestState("CHSS|req.drive|" + Net.Ids.Of(w.Vehicle(1)) + "|1", EQuestState.Inactive);
            w.Step(5);
            Assert.Equal(1f, Occupants.Of(p).DriveInput);
            Assert.Equal(1f, Occupants.Of(guest).DriveInput);
        }
        finally { CultureInfo.CurrentCulture = was; GameInput.MotionAxis = Vector2.zero; }
    }

    [Fact]
    public void AProfileChangedUnderAnyCaseOfItsCodeMovesTheSeatedBody()
    {
        using var w = Start("shitbox");
        Own(w.Vehicle(0), "seating_case", _ => { });
        w.Vehicle(0).Interacted();
        w.Step(30);
        Transform anchor = w.Player.Avatar.transform.parent;
        Vector3 before = anchor.localPosition;
        var p = ChassisApi.Get("seating_case").Clone();
        p.Code = "SEATING_CASE";
        // Moves the seat root 0.1 along z in a copy registered under the upper-case code.
        p.Seat(0).Root += new Vector3(0f, 0f, 0.1f);
        // Codes match regardless of case, so this replaces seating_case, and the seated anchor
        // moves by the same 0.1 on the next step.
        ChassisApi.Register(p);
        w.Step();
        Near(before + new Vector3(0f, 0f, 0.1f), anchor.localPosition);
    }

    [Fact]
    public void VTogglesFirstPersonAtTheEyesWithLimitedLookAndTheHeadHidden()
    {
        using var w = Start("shitbox");
        // Stays null until FirstPersonChanged fires.
        bool? told = null;
        Action<bool> h = on => told = on;
        ChassisApi.FirstPersonChanged += h;
        try
        {
            Input.HostPress(KeyCode.V); // on foot: nothing
            w.Step(2);
            w.Vehicle(0).Interacted();
            w.Step(30);
            // V pressed while typing is ignored: first person stays off and no event fires.
            GameInput.IsTyping = true;
            Input.HostPress(KeyCode.V);
            w.Step(2);
            GameInput.IsTyping = false;
            Assert.False(ChassisApi.FirstPersonActive);
            Assert.Null(told);

            // The camera sits at the profile's eyes in frame space. The head is hidden through the
            // effects, the head bone is scaled to zero, and the Eyes renderer only casts shadows.
            Input.HostPress(KeyCode.V);
            w.Step(2);
            Assert.True(ChassisApi.FirstPersonActive);
            Assert.True(told);
            SeatRig rig = Occupants.Of(w.Player);
            Camera cam = PlayerSingleton().Camera;
            Near(rig.Frame.TransformPoint(rig.Profile.Eyes), cam.transform.position);
            var fx = w.Player.Avatar.Effects;
            Assert.True(fx.DisableHead);
            Assert.Equal(Vector3.zero, w.Player.Avatar.HeadBone.localScale);
            Renderer eyes = w.Player.Avatar.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Eyes");
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, eyes.shadowCastingMode);

            GameInput.HostMouse(new Vector2(1000f, 1000f)); // far past the limits: 135 right, 70 up
            w.Step(2);
            // The expected look is the frame's rotation, then the seat's yaw, then the clamped
            // pitch of -70 (up) with yaw 135, compared within 0.1 degree.
            Quaternion want = rig.Frame.rotation * Quaternion.Euler(0f, rig.Profile.Yaw, 0f) * Quaternion.Euler(-70f, 135f, 0f);
            Assert.True(Quaternion.Angle(want, cam.transform.rotation) < 0.1f);
            Near(rig.Frame.TransformPoint(rig.Profile.Eyes), cam.transform.position);

            // Toggling off restores the head scale and the shadow mode, and reports false.
            Input.HostPress(KeyCode.V);
            w.Step(2);
            Assert.False(ChassisApi.FirstPersonActive);
            Assert.False(told);
            Assert.False(fx.DisableHead);
            Assert.Equal(Vector3.one, w.Player.Avatar.HeadBone.localScale);
            Assert.NotEqual(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, eyes.shadowCastingMode);
        }
        finally { ChassisApi.FirstPersonChanged -= h; GameInput.IsTyping = false; }
    }

    /// <summary>
    /// Returns the player camera held by the game's singleton.
    /// </summary>
    static PlayerCamera PlayerSingleton() => Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;

    [Fact]
    public void NpcsInProfiledVehiclesNearbyAreSeatedAndReleased()
    {
        using var w = Start("shitbox", "cheetah");
        NPC bob = NPC.Create("Bob", new Vector3(-3f, 0f, 5f));
        // Bob gets in near the player. After 40 steps NpcRiders holds a single rig for him, with
        // his avatar under a seat anchor, Sitting set and all colliders off.
        Assert.True(bob.EnterVehicle(w.Vehicle(0)));
        w.Step(40);
        SeatRig rig = NpcRiders.All.Single();
        Assert.Same(bob, rig.Npc);
        Assert.True(bob.Avatar.gameObject.activeSelf); // vanilla hid it inside, the rig shows it
        Assert.StartsWith("ChassisSeatAnchor_0", bob.Avatar.transform.parent.name);
        Assert.True(bob.Avatar.Animation.GetBool("Sitting"));
        Assert.DoesNotContain(bob.Avatar.GetComponentsInChildren<Collider>(true), c => c.enabled);

        // Getting out removes the rig without a step and restores the colliders and the Sitting
        // flag.
        bob.ExitVehicle();
        Assert.Empty(NpcRiders.All);
        Assert.Contains("npc Bob left shitbox seat 0 (got out)", w.Log);
        Assert.True(bob.Avatar.GetComponentsInChildren<Collider>(true).All(c => c.enabled));
        Assert.False(bob.Avatar.Animation.GetBool("Sitting"));

        // out of range, then the vehicle gone
        NPC amy = NPC.Create("Amy", new Vector3(-3f, 0f, 5f));
        amy.EnterVehicle(w.Vehicle(1));
        w.Step(40);
        Assert.Single(NpcRiders.All);
        // Moving the player 200 m away releases Amy as out of range, and bringing the player back
        // seats her again.
        w.Player.transform.position = new Vector3(0f, 0f, 200f);
        w.Step(40);
        Assert.Contains("npc Amy left cheetah seat 0 (out of range)", w.Log);
        w.Player.transform.position = Vector3.zero;
        w.Step(40);
        Assert.Single(NpcRiders.All);
        UnityEngine.Object.Destroy(w.Vehicle(1).gameObject);
        w.Step(40);
        Assert.Empty(NpcRiders.All);
        Assert.Contains("left cheetah seat 0 (vehicle or body gone)", w.Log); // Amy sat in it and went with it
    }

    [Fact]
    public void WithTheBaseInteriorOffNoNpcIsSeated()
    {
        // Preferences turn the base interior off. Even with a seated profile registered and
        // assigned, no NPC is rigged after 60 steps and Bob's avatar stays hidden.
        using var w = new World(dir => File.WriteAllText(Path.Combine(dir, "MelonPreferences.cfg"), "[Chassis]\nBaseInterior = false\n"), "shitbox");
        ChassisApi.Register(new ChassisProfile { Code = "seating_plain", Seats = { new SeatProfile { Hands = new HandProfile() } } });
        ChassisApi.Assign(w.Vehicle(0), "seating_plain");
        NPC bob = NPC.Create("Bob", new Vector3(-3f, 0f, 5f));
        bob.EnterVehicle(w.Vehicle(0));
        w.Step(60);
        Assert.Empty(NpcRiders.All);
        Assert.False(bob.Avatar.gameObject.activeSelf);
        Assert.Equal("npc riders off, 0 seated", NpcRiders.Describe());
    }

    [Fact]
    public void SeatedNpcsCanBeShotAndHandlersKeepThemOrTheyFallOut()
    {
        using var w = Start("shitbox", "cheetah");
        NPC bob = NPC.Create("Bob", Vector3.zero), amy = NPC.Create("Amy", Vector3.zero);
        bob.EnterVehicle(w.Vehicle(0));
        amy.EnterVehicle(w.Vehicle(1));
        w.Step(40);

        // a shot along the player's view hits the seated body, whose hitboxes are off again after it
        Vector3 chest = Bone(bob.Avatar, "Chest").position;
        // Puts the player 4 m along -x from Bob's chest and 1.7 m lower, facing +x.
        w.Player.transform.position = chest + new Vector3(-4f, -1.7f, 0f);
        w.Player.transform.rotation = Quaternion.LookRotation(Vector3.right);
        w.Step();
        // The hit leaves Bob at 65 health, both seated NPCs were made hittable for the shot, and
        // Bob's colliders are off again with him still under his anchor.
        w.Player.gameObject.AddComponent<Equippable_RangedWeapon>().Fire();
        Assert.Equal(65f, bob.Health.Health);
        Assert.Contains("shot fired: 2 seated NPC(s) hittable for it", w.Log);
        Assert.DoesNotContain(bob.Avatar.GetComponentsInChildren<Collider>(true), c => c.enabled);
        Assert.StartsWith("ChassisSeatAnchor_", bob.Avatar.transform.parent.name);

        // a shot that never reached its postfix leaves the body armed; it stays in its seat meanwhile
        Vector3 seated = bob.Avatar.transform.position;
        SeatRig armed = NpcRiders.All.Single(r => r.Npc == bob);
        // Simulates a hitbox left armed; five steps must not move the seated avatar.
        armed.ArmHitbox(true);
        w.Step(5);
        Near(seated, bob.Avatar.transform.position);
        armed.ArmHitbox(false);

        // kept: dead in the seat, no ragdoll, not taken to the medical centre
        ChassisApi.RegisterOccupantDown("test.keep", d => d.Dead);
        // test.keep keeps dead occupants. Bob dies and stays seated without a ragdoll, and after
        // 12 one-second steps he is still in the vehicle and still has his rig.
        bob.Health.Die();
        Assert.Contains("npc Bob died in seat 0 of", w.Log);
        Assert.Contains("stays seated, kept by 'test.keep'", w.Log);
        Assert.False(bob.Avatar.Ragdolled);
        for (int i = 0; i < 12; i++) Engine.Step(1f); // past the 10 s before the medical centre
        Assert.True(bob.IsInVehicle);
        Assert.Contains(NpcRiders.All, r => r.Npc == bob);
        Assert.Contains("npc Bob is dead in", w.Log);

        // not kept: slumped without a ragdoll for 0.5 s, then out and falling
        Assert.True(ChassisApi.RemoveOccupantDown("test.keep"));
        // Removing the handler returned true, so Amy's knockout has no keeper.
        amy.Health.KnockOut();
        Assert.Contains("falls out as in vanilla (0 handler(s) asked)", w.Log);
        // Twenty steps in she is still seated and upright; twenty more and she is out and
        // ragdolled.
        w.Step(20);
        Assert.True(amy.IsInVehicle);
        Assert.False(amy.Avatar.Ragdolled);
        w.Step(20);
        Assert.False(amy.IsInVehicle);
        Assert.True(amy.Avatar.Ragdolled);
        Assert.DoesNotContain(NpcRiders.All, r => r.Npc == amy);

        // one that gets out on its own in the grace is not ejected and ragdolled after it
        NPC carl = NPC.Create("Carl", Vector3.zero);
        // Carl is knocked out and gets out straight away. After 60 steps he is not ragdolled, and
        // no leftover-occupant message names him.
        carl.EnterVehicle(w.Vehicle(1));
        w.Step(40);
        carl.Health.KnockOut();
        carl.ExitVehicle();
        w.Step(60);
        Assert.False(carl.Avatar.Ragdolled);
        Assert.DoesNotContain("Carl is still in cheetah net " + Net.Ids.Of(w.Vehicle(1)) + " with no behaviour", w.Log);

        // kept while knocked out, then dead with nobody keeping it: it falls out all the same
        NPC dan = NPC.Create("Dan", Vector3.zero);
        dan.EnterVehicle(w.Vehicle(1));
        w.Step(40);
        // test.ko keeps only knocked-out occupants and is removed before Die, so the death has no
        // keeper and Dan is out within 60 steps.
        ChassisApi.RegisterOccupantDown("test.ko", d => !d.Dead);
        dan.Health.KnockOut();
        ChassisApi.RemoveOccupantDown("test.ko");
        dan.Health.Die();
        w.Step(60);
        Assert.False(dan.IsInVehicle);
    }

    [Fact]
    public void APlayerIsPosedAsThePusherOnlyWhereTheProfileHasAPush()
    {
        using var w = Start("shitbox", "cheetah");
        Player p = w.Player;
        // The shitbox has no push section, so posing fails, is logged, and leaves no rig.
        Assert.False(ChassisApi.PoseAsPusher(p, w.Vehicle(0)));
        Assert.Contains("shitbox has no push profile - local Host is not posed", w.Log);
        Assert.Null(Occupants.Of(p));

        // The push section puts the stand 3 m behind the vehicle and the handle 0.2 to the side,
        // 0.95 up and 2.4 back.
        var prof = Own(w.Vehicle(1), "seating_push",
            q => q.Push = new PushProfile { Stand = new Vector3(0f, 0f, -3f), Handle = new Vector3(0.2f, 0.95f, -2.4f) });
        Assert.True(ChassisApi.PoseAsPusher(p, w.Vehicle(1)));
        w.Step(30);
        Assert.Same(w.Vehicle(1), ChassisApi.PushedBy(p));
        SeatRig rig = Occupants.Of(p);
        // A pusher's rig has seat index -1, with the avatar at Stand and the right hand at Handle
        // in frame space.
        Assert.Equal(-1, rig.SeatIndex);
        Near(rig.Frame.TransformPoint(prof.Push.Stand), p.Avatar.transform.position);
        Near(rig.Frame.TransformPoint(prof.Push.Handle), Solvers(p.Avatar).rightHand.target.position);
        // V leaves a pusher in third person.
        Input.HostPress(KeyCode.V);
        w.Step(2);
        Assert.False(ChassisApi.FirstPersonActive);

        // Releasing takes the avatar back to the player and logs seat -1.
        ChassisApi.ReleasePusher(p);
        Assert.Null(ChassisApi.PushedBy(p));
        Assert.Contains("local Host left seating_push seat -1 (stopped pushing)", w.Log);
        Assert.Same(p.transform, p.Avatar.transform.parent);

        // a driver is not a pusher, so releasing the pusher leaves them seated
        w.Vehicle(0).Interacted();
        // Seats the player as driver.
        ChassisApi.ReleasePusher(p);
        Assert.NotNull(Occupants.Of(p));
        Assert.Null(ChassisApi.PushedBy(p));
    }

    [Fact]
    public void AnAvatarWithNoParentComesOffTheAnchorAlive()
    {
        using var w = Start("shitbox");
        NPC bob = NPC.Create("Bob", new Vector3(-3f, 0f, 5f));
        Transform av = bob.Avatar.transform;
        // Moves Bob's avatar to the scene root first. On exit it must return to the root at its
        // old world position and survive the anchor's removal.
        av.SetParent(null, true);
        Vector3 at = av.position;
        bob.EnterVehicle(w.Vehicle(0));
        w.Step(40);
        Assert.StartsWith("ChassisSeatAnchor_", av.parent.name);
        bob.ExitVehicle();
        Assert.True(bob.Avatar != null);
        Assert.Null(av.parent);
        Near(at, av.position);
        Assert.Contains("npc Bob's avatar had no parent before sitting; it goes back to the scene root", w.Log);
    }

    [Fact]
    public void SeatsWithoutAProfileKeepTheVanillaBodyAndAreWarnedAboutOnce()
    {
        using var w = Start("cheetah");
        // In the copy seat 1 has no profile. The guest sits there for 200 steps, stays unrigged
        // with the vanilla body hidden, and the could-not-be-seated line appears exactly once.
        Own(w.Vehicle(0), "seating_oneseat", q => q.Seats.RemoveAll(s => s.Index == 1));
        var guest = Player.Create("Guest", "guest", false);
        guest.EnterVehicle(w.Vehicle(0), w.Vehicle(0).Seats[1]);
        w.Step(200);
        Assert.Null(Occupants.Of(guest));
        Assert.False(guest.Avatar.BodyContainer.activeSelf);
        Assert.Contains("'seating_oneseat' seat 1 has no profile, vanilla keeps remote Guest's body", w.Log);
        Assert.Single(w.Log.Split('\n'), l => l.Contains("] remote Guest sits in seating_oneseat net " + Net.Ids.Of(w.Vehicle(0)) + " but could not be seated"));
    }

    [Fact]
    public void OccupantDownHandlersAreNamedOneVoteEachAndDecideOnce()
    {
        using var w = Start("shitbox");
        NPC bob = NPC.Create("Bob", Vector3.zero);
        bob.EnterVehicle(w.Vehicle(0));
        w.Step(40);
        // A null name is refused and logged.
        ChassisApi.RegisterOccupantDown(null, d => true);
        Assert.Contains("RegisterOccupantDown needs a name and a handler; ignored", w.Log);
        // test.a is registered twice, and the second replaces the first; together with test.b that
        // makes 2.
        ChassisApi.RegisterOccupantDown("test.a", d => false);
        ChassisApi.RegisterOccupantDown("test.a", d => throw new InvalidOperationException("boom"));
        ChassisApi.RegisterOccupantDown("test.b", d => !d.Dead);
        Assert.Contains("occupant-down handler 'test.b' registered (2 in total)", w.Log);
        try
        {
            // The throwing test.a counts as vanilla and test.b keeps the knocked-out Bob. A second
            // knockout is not decided again, and his own exit is held back while he is out cold.
            bob.Health.KnockOut();
            Assert.Contains("occupant-down handler 'test.a' threw, counted as vanilla", w.Log);
            Assert.Contains("npc Bob was knocked out in seat 0 of", w.Log);
            Assert.Contains("stays seated, kept by 'test.b'", w.Log);
            bob.Health.KnockOut();
            Assert.Contains("again in a vehicle; decided the first time", w.Log);
            bob.ExitVehicle(); // held back while it is out cold
            Assert.True(bob.IsInVehicle);
            Assert.Contains("npc Bob stays in", w.Log);
        }
        finally { ChassisApi.RemoveOccupantDown("test.a"); ChassisApi.RemoveOccupantDown("test.b"); }
        // The finally block already removed test.a, so removing it again returns false.
        Assert.False(ChassisApi.RemoveOccupantDown("test.a"));
    }
}
