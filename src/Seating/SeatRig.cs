using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppRootMotion.FinalIK;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Chassis.Seating;

/// The sitting/pushing driver, one per body.
///
/// The avatar is taken off its own parent and put under an anchor in the vehicle's frame, placed
/// at the seat profile's root, yaw and recline. Its FinalIK hands and feet are then aimed at
/// targets built from the profile every frame, and everything is put back on Detach.
internal sealed class SeatRig
{
    internal const float GlideSeconds = 0.35f;

    /// The hips' height above the avatar's root: a reclined seat turns the body about this point,
    /// so it leans back from the hips rather than from the floor.
    static readonly Vector3 SitHips = new(0, 0.825f, 0);

    internal readonly Player Player;
    internal readonly NPC Npc;
    internal readonly Transform Vehicle;
    private readonly LandVehicle _lv;
    internal readonly string Code;
    internal readonly int SeatIndex;
    private readonly Transform _frame;
    private readonly Avatar _avatar;
    private readonly AvatarIKController _ik;

    private Transform _anchor;
    private Transform _avatarParent0;
    private Vector3 _avatarPos0;
    private Vector3 _avatarScale0;
    private Quaternion _avatarRot0;

    private Transform _gripL, _gripR, _footL, _footR, _kneeL, _kneeR, _elbowL, _elbowR;
    private Transform _rimL, _rimR;
    private Api.SeatProfile _seat;
    private Vector3 _glideFrom;
    private Quaternion _glideFromRot;
    private float _glideT;
    private bool _ikOn;
    private bool _shownLogged;
    private bool _uncrouchLogged;
    /// Debug switch: a rider who got in crouched stays crouched.
    internal static bool DebugKeepCrouch;

    /// The seat index of a body pushing the vehicle from outside (the profile's push pose).
    internal const int PushSeat = -1;
    /// The avatar is moved out under its own parent while its hitbox is armed, and put back
    /// under the anchor with the local pose saved here once it is not.
    private bool _armedOut;
    private Vector3 _armedPos;
    private Vector3 _armedScale;
    private Quaternion _armedRot;
    /// The slump is logged once per fall.
    private bool _slumpLogged;
    /// Times the seat pose was set again after the body was shown. Cf. HoldPose.
    private int _poseHeld;
    /// The last turn the grips followed the steering wheel by.
    private float _wheelFollow;
    internal float DriveInput;
    private HandRig _handL;
    private HandRig _handR;
    private bool _rimGrip;
    private bool _handsRead;
    internal bool Alive => Player != null || Npc != null ? Vehicle != null && _avatar != null && _anchor != null : false;
    internal bool IsPusher => SeatIndex == PushSeat;
    internal Transform Frame => _frame;
    internal Avatar Avatar => _avatar;
    internal Api.SeatProfile Profile => _seat;
    internal Transform Head => _ik != null && _ik.BodyIK != null ? _ik.BodyIK.references.head : null;

    readonly Stroke _strokeL = new();
    readonly Stroke _strokeR = new();
    readonly Dictionary<string, float> _weights = new();
    /// Bend goal, bend modifier, its weight and target of the four limbs before this rig set them.
    readonly List<KeyValuePair<IKSolverLimb, (Transform, IKSolverLimb.BendModifier, float, Transform)>> _limbs = new();
    readonly List<Collider> _ignored = new();
    /// Body colliders switched off while seated, switched back on at detach.
    readonly List<Collider> _bodyCollidersOff = new();

    private SeatRig(Player player, NPC npc, LandVehicle lv, Transform frame,
        string code, int seat, Avatar avatar, AvatarIKController ik)
    {
        Player = player; Npc = npc; _lv = lv; Vehicle = lv.transform; _frame = frame; Code = code; SeatIndex = seat;
        _avatar = avatar; _ik = ik;
    }


    /// Seats a player.
    internal static SeatRig? Create(Player player, LandVehicle lv, string code, int seatIndex, bool glide)
        => Create(player, null, player != null ? player.Avatar : null, Who(player), lv, code, seatIndex, glide);

    /// Seats an NPC.
    internal static SeatRig? CreateNpc(NPC npc, LandVehicle lv, string code, int seatIndex)
        => Create(null, npc, npc != null ? npc.Avatar : null, Who(npc), lv, code, seatIndex, false);

    static SeatRig? Create(Player player, NPC npc, Avatar? avatar, string who, LandVehicle lv, string code, int seatIndex,
        bool glide)
    {
        var profile = Api.ChassisApi.Get(code);
        // The push seat is built from the push profile, while seated riders use the indexed seat.
        // Either one can be missing, and then vanilla keeps the body.
        var seat = seatIndex == PushSeat ? FromPush(profile?.Push) : profile?.Seat(seatIndex);
        if (seat == null) { Core.Log.Msg($"[Seat] '{code}' seat {seatIndex} has no profile, vanilla keeps {who}'s body."); return null; }

        var frame = Vehicles.Frames.Resolve(lv.transform, profile!.Frame!);
        if (frame == null) { Core.Log.Error($"[Seat] '{code}': frame '{profile.Frame}' not found under {lv.name}, body stays hidden."); return null; }
        if (avatar == null) { Core.Log.Error($"[Seat] {who} has no avatar."); return null; }

        var ik = avatar.GetComponentInChildren<AvatarIKController>(true);
        // A missing BipedIK is not fatal. The body is still seated and glides, but Pose returns
        // before any IK work because _ikOn stays false.
        if (ik == null || ik.BodyIK == null)
            Core.Log.Error($"[Seat] {who}'s avatar has no BipedIK, body sits without hand targets.");

        var rig = new SeatRig(player, npc, lv, frame, code, seatIndex, avatar, ik);
        rig.Attach(seat, glide);
        return rig;
    }

    static Api.SeatProfile FromPush(Api.PushProfile? push)
    {
        if (push == null) return null;
        return new()
        {
            Index = PushSeat,
            Root = push.Stand,
            Yaw = 0,
            Pose = "Standing",
            Hands = new() { Mode = "fixed", GripStart = push.Handle, GripEnd = push.Handle, Elbow = push.Elbow,
                            LeanStartWeight = 0, LeanEndWeight = 0 },
            Feet = null
        };
    }

    internal static string Who(Player? p) => p == null ? "nobody" : (p.IsLocalPlayer ? "local " : "remote ") + p.PlayerName;
    internal static string Who(NPC? n) => n == null ? "nobody" : $"npc {n.FirstName}";
    internal string Name => Npc != null ? Who(Npc) : Who(Player);

    void Attach(Api.SeatProfile seat, bool glide)
    {
        _seat = seat;
        var av = _avatar.transform;
        // The original parent and local pose are saved before any reparenting, so Detach can put
        // them back.
        _avatarParent0 = av.parent; _avatarPos0 = av.localPosition; _avatarRot0 = av.localRotation; _avatarScale0 = av.localScale;

        _anchor = new GameObject("ChassisSeatAnchor_" + SeatIndex).transform;
        _anchor.SetParent(_frame, false);
        PlaceAnchor();

        // Frame-relative vanilla position, captured before the remap so the glide starts where
        // the body was.
        _glideFrom = _frame.InverseTransformPoint(av.position);
        // The rotation is expressed in the frame's space, matching _glideFrom, so the glide stays
        // correct even if the vehicle moves during it.
        _glideFromRot = Quaternion.Inverse(_frame.rotation) * av.rotation;
        _glideT = glide ? 0f : 1f;
        // The anchor carries 1/frame scale, so the avatar keeps its own scale under it.
        av.SetParent(_anchor, worldPositionStays: true);
        av.localScale = _avatarScale0;

        ApplyGlide();

        // A seated player's capsule ignores the vehicle's solid colliders until detach.
        _ignored.Clear();
        if (Player != null && Player.CapCol != null)
            foreach (var c in Vehicle.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) { Physics.IgnoreCollision(Player.CapCol, c, true); _ignored.Add(c); }

        if (Npc != null) NpcBodyColliders(false);
        _rimL = FindRim(seat.Hands?.LeftWheel); _rimR = FindRim(seat.Hands?.RightWheel);
        if (_ik != null && _ik.BodyIK != null) SetIK();

        Core.Log.Msg($"[Seat] {Name}" +
            $"{(IsPusher ? " pushing " + Code : " seated in " + Code + " seat " + SeatIndex)} ({Vehicle.name}), " +
            $"glide {(glide ? GlideSeconds + " s" : "off")}, hands {seat.Hands?.Mode ?? "none"}" +
            $"{(seat.Hands?.Mode == "rim" ? (_rimL != null && _rimR != null ? " on both rims" : " but a rim is missing") : "")}" +
            $"{(seat.Hands?.Mode == "wheel" ? (Vehicles.Parts.Wheel(_lv, out Transform _, out var _, out var _) ? " on the steering wheel" : " but the profile's steering wheel is missing, hands stay at the grip") : "")}" +
            $", {_ignored.Count} vehicle collider(s) ignored by the capsule.");
    }

    /// An NPC's own colliders off and back on, skipping triggers.
    void NpcBodyColliders(bool on)
    {
        if (!on)
        {
            int before = _bodyCollidersOff.Count;
            foreach (var c in _avatar.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger && c.enabled) { c.enabled = false; _bodyCollidersOff.Add(c); }
            // The warning is given only on the first call that finds nothing. Later calls that add
            // nothing stay silent.
            if (_bodyCollidersOff.Count > before)
                Core.Log.Msg($"[Seat] {Name}'s body: {_bodyCollidersOff.Count - before} collider(s) off while seated in {Code}.");
            else if (before == 0)
                Core.Log.Warning($"[Seat] {Name}'s body has no enabled collider to switch off in {Code}.");
        }
        else
        {
            int restored = 0;
            // Destroyed colliders are skipped and the list is cleared, so a second call turns
            // nothing on.
            foreach (var c in _bodyCollidersOff) if (c != null) { c.enabled = true; restored++; }
            _bodyCollidersOff.Clear();
            Core.Log.Msg($"[Seat] {Name}'s body: {restored} collider(s) back on.");
        }
    }

    /// Switches the body colliders that were turned off for the seat on or off again, and while
    /// they are on moves the avatar out under its own parent. Returns how many colliders it set.
    internal int ArmHitbox(bool on)
    {
        int hit = 0;
        foreach (var c in _bodyCollidersOff) if (c != null) { c.enabled = on; hit++; }
        // Reparenting happens only when some collider was actually switched. Without colliders or
        // without the original parent, the avatar stays where it is.
        if (hit == 0 || _avatar == null || _anchor == null || _avatarParent0 == null) return hit;
        var av = _avatar.transform;
        // Armed: out from under the anchor, keeping the world pose and remembering the local one.
        if (on && !_armedOut)
        {
            _armedPos = av.localPosition; _armedRot = av.localRotation; _armedScale = av.localScale;
            av.SetParent(_avatarParent0, worldPositionStays: true);
            _armedOut = true;
        }
        // Disarmed: back under the anchor at the remembered local pose.
        else if (!on && _armedOut)
        {
            // Reparenting with worldPositionStays false, followed by the saved local pose, puts
            // the body back exactly on its seat, even if the vehicle moved while it was out.
            av.SetParent(_anchor, false);
            av.localPosition = _armedPos; av.localRotation = _armedRot; av.localScale = _armedScale;
            _armedOut = false;
        }
        return hit;
    }

    /// A downed rider lets go with both hands and the spine is pulled forward over the seat.
    void Slump(BipedIKSolvers s)
    {
        s.leftHand.IKPositionWeight = 0; s.rightHand.IKPositionWeight = 0;
        s.leftHand.IKRotationWeight = 0; s.rightHand.IKRotationWeight = 0;
        Vector3 tip = _seat.Root + Quaternion.Euler(0f, _seat.Yaw, 0f) *
            new Vector3(0f, SlumpHeight, SlumpForward);
        // The spine target is set in the seat's yawed frame, SlumpForward ahead of the root and
        // SlumpHeight above it.
        _ik.BodyIK.SetSpinePosition(_frame.TransformPoint(tip));
        s.spine.IKPositionWeight = SlumpWeight;
        if (!_slumpLogged)
        {
            _slumpLogged = true;
            Core.Log.Msg($"[Seat] {Name} is down in {Code}, slumped in the seat.");
        }
    }

    UnityEngine.Transform FindRim(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var t in Vehicle.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        Core.Log.Warning($"[Seat] '{Code}': rim '{name}' not found, that hand stays at the stroke start.");
        return null;
    }

    internal static float SlumpHeight = 1.5f;
    internal static float SlumpForward = 0.3f;
    internal static float SlumpWeight = 0.8f;
    internal static float GripWrap = 40f;
    internal static float PalmHalf = 0.016f;
    internal static float GripAt = 0.85f;
    internal static float Curl1 = 70f;
    internal static float Curl2 = 80f;
    internal static float Curl3 = 70f;
    internal static float Thumb1 = 20f;
    internal static float Thumb2 = 30f;
    internal static float Thumb3 = 30f;
    internal static float KnuckleRoll = 40f;
    static readonly string[] FingerNames = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
    static Vector3 Inverse(Vector3 v) => new(Mathf.Approximately(v.x, 0) ? 1 : 1 / v.x, Mathf.Approximately(v.y, 0) ? 1 : 1 / v.y, Mathf.Approximately(v.z, 0) ? 1 : 1 / v.z);

    void PlaceAnchor()
    {
        // Root is frame-local; yaw then recline about the body's own right, both under the
        // anchor's scale correction (frame scale propagates through the parent chain).
        _anchor.localPosition = BodyRoot();
        _anchor.localRotation = BodyRotation();
        // The component-wise inverse cancels the frame's lossy scale. A zero axis maps to 1 to
        // avoid a division by zero. The cancellation is exact only when the frame has no rotated
        // non-uniform scale above it.
        _anchor.localScale = Inverse(_frame.lossyScale);
    }

    Quaternion BodyRotation() => Quaternion.Euler(0f, _seat.Yaw, 0f) * Quaternion.Euler(-_seat.Recline, 0f, 0f);

    /// The seat root, moved so that the recline turns the body about SitHips.
    Vector3 BodyRoot()
    {
        if (Mathf.Approximately(_seat.Recline, 0))
            return _seat.Root;
        var yaw = Quaternion.Euler(0f, _seat.Yaw, 0f);
        // This moves the root so that SitHips stays fixed while the recline turns the body. For
        // example, with a recline of 90 deg the hips point 0.825 m ahead of the root, so the root
        // moves by that amount in the other direction.
        return _seat.Root + yaw * (SitHips - Quaternion.Euler(-_seat.Recline, 0f, 0f) * SitHips);
    }

    void ApplyGlide()
    {
        var t = _avatar.transform;
        // Once the glide is done, the avatar sits exactly on the anchor; an armed body, out under
        // its own parent, is held on it in world space.
        if (_glideT >= 1f && _armedOut) { t.position = _anchor.position; t.rotation = _anchor.rotation; return; }
        if (_glideT >= 1f) { t.localPosition = Vector3.zero; t.localRotation = Quaternion.identity; return; }
        float e = Mathf.SmoothStep(0f, 1f, _glideT);
        // During the glide, the world pose is blended in frame space from the captured entry pose
        // towards the seat pose, with SmoothStep easing at both ends.
        t.position = _frame.TransformPoint(Vector3.Lerp(_glideFrom, BodyRoot(), e));
        t.rotation = _frame.rotation * Quaternion.Slerp(_glideFromRot, BodyRotation(), e);
    }

    /// Re-reads the seat profile after the profiles were reloaded.
    internal void Refresh()
    {
        var profile = Api.ChassisApi.Get(Code);
        var seat = IsPusher ? FromPush(profile?.Push) : profile?.Seat(SeatIndex);
        if (seat == null) return;
        _seat = seat;
        PlaceAnchor();
    }

    Transform Child(string name) { var t = new GameObject(name).transform; t.SetParent(_frame, false); return t; }

    void SetIK()
    {
        var s = _ik.BodyIK.solvers;
        // The solver weights and limb settings are saved before anything is changed, so Detach can
        // restore the avatar's own IK exactly.
        Save("lh.p", s.leftHand.IKPositionWeight); Save("lh.r", s.leftHand.IKRotationWeight);
        Save("rh.p", s.rightHand.IKPositionWeight); Save("rh.r", s.rightHand.IKRotationWeight);
        Save("lf.p", s.leftFoot.IKPositionWeight); Save("lf.r", s.leftFoot.IKRotationWeight);
        Save("rf.p", s.rightFoot.IKPositionWeight); Save("rf.r", s.rightFoot.IKRotationWeight);
        Save("spine", s.spine.IKPositionWeight); Save("look", s.lookAt.IKPositionWeight); Save("aim", s.aim.IKPositionWeight);
        Save("pelvis.p", s.pelvis.positionWeight); Save("pelvis.r", s.pelvis.rotationWeight);
        foreach (var limb in new[] { s.leftHand, s.rightHand, s.leftFoot, s.rightFoot })
            _limbs.Add(new(limb, (limb.bendGoal, limb.bendModifier, limb.bendModifierWeight, limb.target)));

        // Target transforms live under the frame, not under the avatar.
        _gripL = Child("ChassisGrip_L"); _gripR = Child("ChassisGrip_R");
        _elbowL = Child("ChassisElbow_L"); _elbowR = Child("ChassisElbow_R");
        _footL = Child("ChassisFoot_L"); _footR = Child("ChassisFoot_R");
        _kneeL = Child("ChassisKnee_L"); _kneeR = Child("ChassisKnee_R");

        // Spine, look, aim and pelvis off while seated; the spine is only set again by a lean or a slump.
        s.spine.IKPositionWeight = 0; s.lookAt.IKPositionWeight = 0; s.aim.IKPositionWeight = 0;
        s.pelvis.positionWeight = 0; s.pelvis.rotationWeight = 0;

        if (_seat.Hands != null)
        {
            s.leftHand.target = _gripL; s.rightHand.target = _gripR;
            Bend(s.leftHand, _elbowL); Bend(s.rightHand, _elbowR);
        }
        if (_seat.Feet != null)
        {
            s.leftFoot.target = _footL; s.rightFoot.target = _footR;
            Bend(s.leftFoot, _kneeL); Bend(s.rightFoot, _kneeR);
        }
        // The IK is switched on before the first Pose, so that pose already has the targets to
        // work on.
        _ik.SetIKActive(true);
        _ikOn = true;
        // One pose right away, so the targets are placed before the first frame.
        Pose(0);
    }

    static void Bend(IKSolverLimb limb, Transform goal)
    {
        limb.bendGoal = goal;
        limb.bendModifier = IKSolverLimb.BendModifier.Goal;
        limb.bendModifierWeight = 1f;
    }

    void Save(string k, float v) => _weights[k] = v;
    float Load(string k) => _weights.TryGetValue(k, out var v) ? v : 0f;

    /// Puts the right target at `v` and the left one at its mirror image across the seat.
    void Mirror(Transform left, Transform right, Vector3 v, float centre = 0f)
    {
        // Mirrors in the seat's own yawed frame about x = centre, so a turned seat's left
        // target stays on the body's left.
        var yaw = Quaternion.Euler(0f, _seat.Yaw, 0f);
        // The position is taken relative to the seat root and unturned by the yaw, so that x is
        // the body's sideways axis.
        var local = Quaternion.Inverse(yaw) * (v - _seat.Root);
        local.x = 2f * centre - local.x;
        left.position = _frame.TransformPoint(_seat.Root + yaw * local);
        right.position = _frame.TransformPoint(v);
    }

    /// The steering wheel's sideways offset in the seat's frame, or 0 without a wheel.
    float WheelCentre()
    {
        // The steering wheel's centre in the seat's unturned frame. Its x is the mirror line, so
        // the hands sit evenly about a wheel that is off the seat's axis.
        return Vehicles.Parts.Wheel(_lv, out var wheel, out _, out _)
            ? (Quaternion.Inverse(Quaternion.Euler(0f, _seat.Yaw, 0f)) * (_frame.InverseTransformPoint(wheel.position) - _seat.Root)).x
            : 0f;
    }

    /// Sets the seat's pose bool on the avatar's animation again.
    void HoldPose()
    {
        if (IsPusher || _seat == null || string.IsNullOrEmpty(_seat.Pose)) return;
        if (_avatar.Animation == null)
        {
            Core.Log.Warning($"[Seat] {Name} has no avatar animation, the pose {_seat.Pose} is not set.");
            return;
        }
        _avatar.Animation.SetBool(_seat.Pose, true);
        _poseHeld++;
        // Only the first three re-sets are logged, because this can repeat whenever vanilla hides
        // the body.
        if (_poseHeld <= 3)
            Core.Log.Msg($"[Seat] {Name}'s pose {_seat.Pose} set again after the body was shown ({_poseHeld}).");
    }

    internal void Pose(float dt)
    {
        if (!Alive) return;
        // Vanilla hides a seated body; it is shown again and the seat pose set on it.
        if (_avatar.BodyContainer != null && !_avatar.BodyContainer.gameObject.activeSelf)
        {
            _avatar.SetVisible(true);
            HoldPose();
            if (!_shownLogged) { _shownLogged = true; Core.Log.Msg($"[Seat] {Name}'s body was hidden by vanilla, shown again."); }
        }
        if (Npc != null && !_avatar.gameObject.activeSelf)
        {
            _avatar.gameObject.SetActive(true);
            HoldPose();
            // A reactivated NPC body may have had its colliders enabled again, so they are
            // switched off once more. Colliders already in the list are skipped because they are
            // disabled.
            NpcBodyColliders(false);
            if (!_shownLogged) { _shownLogged = true; Core.Log.Msg($"[Seat] {Name} was hidden in the vehicle by vanilla, shown again."); }
        }
        // A crouch flag would fight the sitting pose, so it is cleared every frame for riders,
        // though not for pushers.
        if (!IsPusher && !DebugKeepCrouch && _avatar.Animation != null && _avatar.Animation.IsCrouched) { _avatar.Animation.SetCrouched(false); if (!_uncrouchLogged) { _uncrouchLogged = true; Core.Log.Msg($"[Seat] {Name} got in crouched, seated upright."); } }
        if (_glideT < 1f) _glideT = Mathf.Min(1f, _glideT + dt / GlideSeconds);
        ApplyGlide();
        if (!_ikOn) return;
        var s = _ik.BodyIK.solvers;
        var h = _seat.Hands;
        var rimGrip = false;

        // An unconscious NPC takes the slump instead of the hands. The flag resets on the next
        // conscious frame, so each fall is logged once.
        if (Npc != null && !Npc.IsConscious)
            Slump(s);
        else if (h != null)
        {
            _slumpLogged = false;
            float fraction = 0f;
            if (h.Mode == "rim")
            {
                float swingL = _strokeL.Step(this, _rimL, h, dt);
                float swingR = _strokeR.Step(this, _rimR, h, dt);
                PlaceGrip(_gripL, _rimL, h, -1, _strokeL);
                PlaceGrip(_gripR, _rimR, h, +1, _strokeR);
                fraction = (swingL + swingR) * 0.5f;
            }
            else if (h.Mode == "wheel")
                if (PlaceRimGrips(h))
                    rimGrip = true;
                else
                    Mirror(_gripL, _gripR, h.GripStart, WheelCentre());
            else
                Mirror(_gripL, _gripR, h.GripStart);

            // Plain grips turn with the seat, the two hands mirrored about its axis.
            if (!rimGrip)
            {
                var yawq = _frame.rotation * Quaternion.Euler(0f, _seat.Yaw, 0f);
                _gripR.rotation = yawq * Quaternion.Euler(0f, 0f, 90);
                _gripL.rotation = yawq * Quaternion.Euler(0f, 0f, -90);
            }
            // This runs after the grip is placed. The turn is applied to that placement every
            // frame, so it never accumulates.
            if (h.Mode == "wheel")
                TurnWithWheel(h);

            Mirror(_elbowL, _elbowR, h.Elbow);

            // The lean weight follows the stroke fraction. The fraction stays 0 outside "rim"
            // mode, so only LeanStartWeight applies there.
            float lean = Mathf.Lerp(h.LeanStartWeight, h.LeanEndWeight, fraction);
            if (lean > 0f)
            {
                _ik.BodyIK.SetSpinePosition(_frame.TransformPoint(Vector3.Lerp(h.LeanStart, h.LeanEnd, fraction)));
                s.spine.IKPositionWeight = lean;
            }
            else
                s.spine.IKPositionWeight = 0f;

            s.leftHand.IKPositionWeight = 1f; s.rightHand.IKPositionWeight = 1f;
            // A rim grip always uses full rotation weight, so the fingers wrap as computed. Other
            // grips use the profile's weight.
            float rotation = rimGrip ? 1f : h.RotationWeight;
            s.leftHand.IKRotationWeight = rotation; s.rightHand.IKRotationWeight = rotation;
        }

        if (rimGrip != _rimGrip)
        {
            Core.Log.Msg($"[Seat] {Name}" + (rimGrip
                ? $" holds the rim of {Code}'s wheel (radius {h.RimRadius:F3} m, at {h.GripAngle:F0} deg)."
                : h != null && h.Mode == "wheel" && h.RimRadius > 0
                    ? $" lets go of the rim (no wheel, no hand bones or slumped), hands on the plain grip."
                    : " lets go of the rim."));
            _rimGrip = rimGrip;
        }

        var f = _seat.Feet;
        if (f != null)
        {
            Mirror(_footL, _footR, f.Position); Mirror(_kneeL, _kneeR, f.Knee);
            // Seat-frame feet, else a turned seat's feet stay put under a body that turned away.
            var yawq = _frame.rotation * Quaternion.Euler(0f, _seat.Yaw, 0f);
            // Mirrored about the seat's vertical plane, unlike the hand rotation mirror.
            _footR.rotation = yawq * Quaternion.Euler(f.Rotation);
            // The left foot's y and z angles are negated to mirror its rotation across the seat's
            // vertical plane.
            _footL.rotation = yawq * Quaternion.Euler(f.Rotation.x, -f.Rotation.y, -f.Rotation.z);
            s.leftFoot.IKPositionWeight = 1f; s.rightFoot.IKPositionWeight = 1f;
            s.leftFoot.IKRotationWeight = f.RotationWeight; s.rightFoot.IKRotationWeight = f.RotationWeight;
        }
        else
        {
            s.leftFoot.IKPositionWeight = 0f; s.rightFoot.IKPositionWeight = 0f;
            s.leftFoot.IKRotationWeight = 0f; s.rightFoot.IKRotationWeight = 0f;
        }
    }

    /// signed angle about the wheel's axle to the grip, in the grip plane
    static float Angle(Vector3 grip) => Mathf.Atan2(grip.y, grip.z) * Mathf.Rad2Deg;

    void PlaceGrip(Transform grip, Transform rim, Api.HandProfile h, float side, Stroke stroke)
    {
        float start = Angle(h.GripStart), end = Angle(h.GripEnd);
        float radiusStart = new Vector2(h.GripStart.y, h.GripStart.z).magnitude;
        float radiusEnd = new Vector2(h.GripEnd.y, h.GripEnd.z).magnitude;

        float swing = stroke.Fraction;
        // Along the shorter arc from start to end.
        float angle = (start + Mathf.DeltaAngle(start, end) * swing) * Mathf.Deg2Rad;
        float radius = Mathf.Lerp(radiusStart, radiusEnd, swing);
        float sideways = Mathf.Lerp(h.GripStart.x, h.GripEnd.x, swing);

        // A recovering hand arcs out and away from the rim on its way back.
        float back = stroke.Recovering > 0f
            ? Mathf.Sin(Mathf.PI * (1f - stroke.Recovering / Mathf.Max(0.05f, h.Recovery))) * 0.06f
            : 0f;

        var rimLocal = rim != null
            ? _frame.InverseTransformPoint(rim.position)
            : Vector3.zero;

        // The profile's y and z give the grip around the rim's centre, and x the sideways offset,
        // which side mirrors for the left hand. Without a rim the grip is built around the frame
        // origin.
        var gripLocal = rimLocal + new Vector3(sideways * side + back * side, Mathf.Sin(angle) * (radius + back), Mathf.Cos(angle) * (radius + back));
        grip.position = _frame.TransformPoint(gripLocal);
    }

    /// Turns both grips about the steering wheel's axle by its current turn, clamped to the profile's limit.
    void TurnWithWheel(Api.HandProfile hands)
    {
        if (!Vehicles.Parts.Wheel(_lv, out var wheel, out var axle, out var angle))
            return;
        float turn = Mathf.Clamp(angle, -hands.FollowMax, +hands.FollowMax);
        // Turns under 0.01 deg are skipped, which leaves the last reported turn in _wheelFollow.
        if (Mathf.Abs(turn) < 0.01f) return;
        var turnRotation = Quaternion.AngleAxis(turn, axle);
        var pivot = wheel.position;
        foreach (var grip in new[] { _gripL, _gripR })
        {
            grip.position = pivot + turnRotation * (grip.position - pivot);
            grip.rotation = turnRotation * grip.rotation;
        }
        _wheelFollow = turn;
    }

    /// True while the rider gives drive input.
    internal bool Driving() => Mathf.Abs(DriveInput) > 0.05f;

    internal void Detach(string why)
    {
        try
        {
            if (_ikOn && _ik != null && _ik.BodyIK != null)
            {
                var s = _ik.BodyIK.solvers;
                s.leftHand.IKPositionWeight = Load("lh.p"); s.leftHand.IKRotationWeight = Load("lh.r");
                s.rightHand.IKPositionWeight = Load("rh.p"); s.rightHand.IKRotationWeight = Load("rh.r");
                s.leftFoot.IKPositionWeight = Load("lf.p"); s.leftFoot.IKRotationWeight = Load("lf.r");
                s.rightFoot.IKPositionWeight = Load("rf.p"); s.rightFoot.IKRotationWeight = Load("rf.r");
                s.spine.IKPositionWeight = Load("spine"); s.lookAt.IKPositionWeight = Load("look"); s.aim.IKPositionWeight = Load("aim");
                s.pelvis.positionWeight = Load("pelvis.p"); s.pelvis.rotationWeight = Load("pelvis.r");
                foreach (var p in _limbs)
                {
                    p.Key.bendGoal = p.Value.Item1; p.Key.bendModifier = p.Value.Item2; p.Key.bendModifierWeight = p.Value.Item3; p.Key.target = p.Value.Item4;
                }
                _ik.SetIKActive(false);
            }

            // Only undone when it is still parked under our anchor (or moved out by an armed
            // hitbox); otherwise someone else already moved it and it is left there.
            if (_avatar != null)
            {
                var tr = _avatar.transform;
                // _armedOut is checked as well as the parent, because an armed body has been moved
                // to its own parent and would otherwise be treated as moved by someone else.
                if (tr.parent == _anchor || _armedOut)
                {
                    _armedOut = false;
                    // Without a saved parent it goes back to the scene root, where the local pose
                    // below is the world pose it had, and off the anchor destroyed further down.
                    if (_avatarParent0 != null) tr.SetParent(_avatarParent0, false);
                    else { tr.SetParent(null, false); Core.Log.Warning($"[Seat] {Name}'s avatar had no parent before sitting; it goes back to the scene root."); }
                    tr.localPosition = _avatarPos0; tr.localRotation = _avatarRot0; tr.localScale = _avatarScale0;
                }
                else
                    Core.Log.Msg($"[Seat] {Name}'s avatar was already moved to {(tr.parent != null ? tr.parent.name : "the scene root")}, left there.");
            }

            if (Player != null && Player.CapCol != null)
                foreach (var c in _ignored) if (c != null) Physics.IgnoreCollision(Player.CapCol, c, false);

            if (Npc != null && _avatar != null)
            {
                NpcBodyColliders(true);
                if (_avatar.Animation != null) _avatar.Animation.SetBool("Sitting", false);
                // An NPC still in the vehicle is hidden again, as vanilla keeps it.
                if (Npc.IsInVehicle) _avatar.gameObject.SetActive(false);
            }
        }
        catch (Exception e) { Core.Log.Error($"[Seat] detaching {Name} failed: {e}"); }
        // The hands are opened in their own try, so a failure in restoring the IK or the
        // transforms still lets the fingers return to rest. The targets and the anchor are
        // destroyed after both.
        try { ReleaseGrip(); }
        catch (Exception e) { Core.Log.Error($"[Seat] opening {Name}'s hands failed: {e}"); }

        foreach (var t in new[] { _gripL, _gripR, _footL, _footR, _kneeL, _kneeR, _elbowL, _elbowR, _anchor })
            if (t != null) UnityEngine.Object.Destroy(t.gameObject);
        // A null anchor makes Alive false, so Pose and the finger curl stop for this rig.
        _anchor = null;
        Core.Log.Msg($"[Seat] {Name} left {Code} seat {SeatIndex} ({why}).");
    }

    internal string Describe() => $"{Name} in {Code}#{SeatIndex} glide {_glideT:F2} ik {_ikOn}"
        + $" strokeL {_strokeL.Fraction:F2}{(_strokeL.Recovering > 0f ? "r" : "")}"
        + $" strokeR {_strokeR.Fraction:F2}{(_strokeR.Recovering > 0f ? "r" : "")}"
        + $" spin {_strokeR.SpinDelta:F1} drive {DriveInput:F2} wheel {_wheelFollow:F0}"
        + $" root {(_avatar != null ? Api.ProfileJson.F(_frame.InverseTransformPoint(_avatar.transform.position)) : "-")}";

    /// Reads a hand's finger bones: which way the fingers and the knuckle line point in hand
    /// space, the joints that close around a rim and the axis each one bends about.
    HandRig BuildHand(IKSolverLimb limb, float side)
    {
        var bone = limb?.bone3?.transform;
        string which = side > 0f ? "right" : "left";
        if (bone == null)
        {
            Core.Log.Warning($"[Seat] {Name}: no {which} hand bone, that hand keeps the plain wheel grip.");
            return null;
        }

        var bones = new Dictionary<string, Transform>();
        foreach (var t in bone.GetComponentsInChildren<Transform>(true))
            foreach (var finger in FingerNames)
                for (int i = 1; i <= 3; i++)
                    if (t.name.EndsWith(finger + i)) bones[finger + i] = t;

        bones.TryGetValue("Index1", out var index);
        bones.TryGetValue("Thumb1", out var thumb);
        bones.TryGetValue("Pinky1", out var pinky);
        var fingerBase = bones.TryGetValue("Middle1", out var middle) ? middle : index;
        // Reading the hand needs a middle or index bone for the finger direction, and either a
        // pinky (paired with the index) or a thumb for the knuckle line. Otherwise the palm side
        // cannot be found.
        if (fingerBase == null || (pinky == null && thumb == null) || (pinky != null && index == null))
        {
            Core.Log.Warning($"[Seat] {Name}'s {which} hand has no finger and thumb bones to read it from ({bones.Count} finger bones) - that hand keeps the plain wheel grip.");
            return null;
        }

        var fingers = fingerBase.position - bone.position;
        // Without a pinky the knuckle line is taken from the thumb, rolled into place.
        var knuckles = pinky != null
            ? index.position - pinky.position
            : Quaternion.AngleAxis(-side * KnuckleRoll, fingers) * Vector3.ProjectOnPlane(thumb.position - bone.position, fingers);
        if (knuckles.sqrMagnitude < 1e-8f || fingers.sqrMagnitude < 1e-8f)
        {
            Core.Log.Warning($"[Seat] {Name}'s {which} hand bones sit on one point - that hand keeps the plain wheel grip.");
            return null;
        }

        var toHand = Quaternion.Inverse(bone.rotation);
        var hand = new HandRig { Bone = bone, Side = side, Fingers = toHand * fingers, Knuckles = toHand * knuckles };
        // side flips the cross product, so the palm normal points to the palm on both the left and
        // the right hand.
        var palm = (side * Vector3.Cross(fingers, knuckles)).normalized;
        var across = Vector3.ProjectOnPlane(knuckles, fingers).normalized;
        for (int f = 0; f < FingerNames.Length; f++)
            for (int step = 1; step <= 3; step++)
            {
                if (!bones.TryGetValue(FingerNames[f] + step, out var joint)) continue;
                // The last segment of a finger has no numbered successor, so its first child (the
                // tip bone) gives the direction. A joint with neither is skipped.
                var next = bones.TryGetValue(FingerNames[f] + (step + 1), out var after) ? after : joint.childCount > 0 ? joint.GetChild(0) : null;
                if (next == null) continue;
                var along = next.position - joint.position;
                if (along.sqrMagnitude < 1e-8f) continue;
                // The thumb bends across its own segment direction. The other fingers bend about
                // the knuckle line.
                var axis = f == 0 ? Vector3.Cross(along, palm) : across;
                if (axis.sqrMagnitude < 1e-8f) continue;
                axis.Normalize();
                // Bending must move the segment towards the palm.
                if (Vector3.Dot(Quaternion.AngleAxis(10f, axis) * along - along, palm) < 0f) axis = -axis;
                hand.Joints.Add(new Joint { T = joint, Base = joint.localRotation, Written = joint.localRotation, Axis = toHand * axis, Finger = f, Step = step });
            }

        // The fist's centre is read from the middle finger (or the index) down to its tip.
        string loopFinger = middle != null ? "Middle" : "Index";
        for (int step = 1; step <= 3; step++)
            if (bones.TryGetValue(loopFinger + step, out var segment)) hand.Loop.Add(segment);
        if (hand.Loop.Count > 0)
        {
            var last = hand.Loop[hand.Loop.Count - 1];
            // Up to two child tips are added below the last numbered segment, to reach the
            // fingertip for the fist centre.
            if (last.childCount > 0) hand.Loop.Add(last.GetChild(0));
            if (hand.Loop[hand.Loop.Count - 1].childCount > 0) hand.Loop.Add(hand.Loop[hand.Loop.Count - 1].GetChild(0));
        }

        Core.Log.Msg($"[Seat] {Name}'s {which} hand: {hand.Joints.Count} finger joints to close around the rim, knuckles "
            + $"{hand.Fingers.magnitude:F3} m from the wrist, hand space fingers {hand.Fingers.normalized.ToString("F2")} "
            + $"knuckle line {hand.Knuckles.normalized.ToString("F2")}{(pinky == null ? " (from the thumb)" : "")}.");
        return hand;
    }

    /// Places both hands on the steering wheel's rim; false when the profile has no rim, a hand
    /// could not be read or the vehicle has no steering wheel.
    bool PlaceRimGrips(Api.HandProfile h)
    {
        if (h.RimRadius <= 0f) return false;
        // The hands are read only once per rig. A failed read stays null, so the hands keep the
        // plain grip for the rest of the ride.
        if (!_handsRead)
        {
            _handsRead = true;
            var s = _ik.BodyIK.solvers;
            _handL = BuildHand(s.leftHand, -1f);
            _handR = BuildHand(s.rightHand, +1f);
        }
        if (_handL == null || _handR == null) return false;
        if (!Vehicles.Parts.Wheel(_lv, out var wheel, out var axle, out _)) return false;

        var seat = _frame.rotation * Quaternion.Euler(0f, _seat.Yaw, 0f);
        // The wheel's normal points at the rider's eyes.
        var normal = axle.normalized;
        // The axle's sign depends on the vehicle's model. Flipping it towards the seat's eyes
        // makes the rim offset and the wrap always go towards the rider.
        if (Vector3.Dot(_frame.TransformPoint(_seat.Eyes) - wheel.position, normal) < 0f) normal = -normal;
        var right = Vector3.ProjectOnPlane(seat * Vector3.right, normal).normalized;
        var top = Vector3.Cross(normal, right).normalized;
        // "Top" is flipped so that it leans with the seat's up and forward, so GripAngle measures
        // from the side the rider sees as the top.
        if (Vector3.Dot(top, seat * Vector3.up) + Vector3.Dot(top, seat * Vector3.forward) < 0f) top = -top;
        var centre = wheel.position + normal * h.RimOffset;
        Place(_gripR, _handR, h, centre, normal, right, top);
        Place(_gripL, _handL, h, centre, normal, right, top);
        return true;
    }

    /// One hand's target on the rim at the profile's grip angle, fingers wrapped around it.
    static void Place(Transform grip, HandRig hand, Api.HandProfile h, Vector3 centre, Vector3 n, Vector3 right, Vector3 top)
    {
        float angle = h.GripAngle * Mathf.Deg2Rad;
        float wrap = GripWrap * Mathf.Deg2Rad;
        // hand.Side mirrors the angle across the wheel's vertical line. For example, a GripAngle
        // of 0 puts the right hand at +right and the left hand at -right, both at the height of
        // the centre.
        var radial = right * (hand.Side * Mathf.Cos(angle)) + top * Mathf.Sin(angle);
        var tangent = -right * (hand.Side * Mathf.Sin(angle)) + top * Mathf.Cos(angle);
        var palmOut = (radial * Mathf.Cos(wrap) + n * Mathf.Sin(wrap)).normalized;
        // This builds the target rotation that turns the hand's own finger and knuckle directions
        // onto the wrap direction and the rim tangent. The fingers point into the rim, tilted by
        // GripWrap towards the wheel's back face.
        var rot = Quaternion.LookRotation((radial * Mathf.Sin(wrap) - n * Mathf.Cos(wrap)).normalized, tangent)
            * Quaternion.Inverse(Quaternion.LookRotation(hand.Fingers, hand.Knuckles));
        if (hand.FistSeen)
            grip.position = centre + radial * h.RimRadius - rot * hand.Fist;
        else
        {
            // Without a fist reading, the palm sits just outside the rim's surface: half the rim
            // thickness plus PalmHalf out along palmOut. The wrist is then set back from it by
            // GripAt of the hand's wrist-to-knuckle vector.
            var palm = centre + radial * h.RimRadius + palmOut * (h.RimThickness * 0.5f + PalmHalf);
            grip.position = palm - rot * (hand.Fingers * GripAt);
        }
        grip.rotation = rot;
    }

    /// Closes the fingers while the hands hold the rim, opens them otherwise.
    internal void PoseFingers()
    {
        bool on = _rimGrip && _ikOn && Alive;
        Curl(_handR, on);
        Curl(_handL, on);
    }

    static void Curl(HandRig h, bool on)
    {
        // An open hand that was never curled is left alone, so the animation keeps full control of
        // the fingers.
        if (h == null || (!on && !h.Curled)) return;
        foreach (var j in h.Joints)
        {
            if (j.T == null || h.Bone == null) continue;
            // A joint the animation moved since the last write takes that as its new rest.
            var now = j.T.localRotation;
            // On the first curl, or when the animation has written a different rotation since our
            // last write, the current rotation becomes the rest pose. Opening the hand then
            // returns it to the animated pose, not to a stale one.
            if (!h.Curled || Quaternion.Angle(now, j.Written) > 0.01f) j.Base = now;
            if (on)
            {
                var parent = j.T.parent != null ? j.T.parent.rotation : Quaternion.identity;
                // The bend axis is stored in hand space. It is mapped through the hand bone's
                // current rotation into the joint's local frame on its rest pose, so the curl
                // follows the hand wherever IK has put it.
                var axis = Quaternion.Inverse(parent * j.Base) * (h.Bone.rotation * j.Axis);
                j.Written = j.Base * Quaternion.AngleAxis(Bend(j), axis);
                j.T.localRotation = j.Written;
            }
            else
                j.T.localRotation = j.Base;
        }
        h.Curled = on;
        // The fist centre is averaged from the curled middle (or index) chain and stored in hand
        // space. Once it has been seen, Place puts this point on the rim instead of the estimated
        // palm point.
        if (on && h.Loop.Count > 1 && h.Bone != null)
        {
            var sum = Vector3.zero;
            // A destroyed loop bone counts as the wrist position, so the divisor stays the loop
            // count.
            foreach (var t in h.Loop) sum += t != null ? t.position : h.Bone.position;
            h.Fist = Quaternion.Inverse(h.Bone.rotation) * (sum / h.Loop.Count - h.Bone.position);
            h.FistSeen = true;
        }
    }

    static float Bend(Joint j) => j.Finger == 0
        ? (j.Step == 1 ? Thumb1 : j.Step == 2 ? Thumb2 : Thumb3)
        : (j.Step == 1 ? Curl1 : j.Step == 2 ? Curl2 : Curl3);

    internal static void LateTick()
    {
        foreach (var rig in Occupants.All) rig.LateFrame();
        foreach (var rig in NpcRiders.All) rig.LateFrame();
    }

    void LateFrame() => PoseFingers();

    void ReleaseGrip()
    {
        _rimGrip = false;
        Curl(_handR, false);
        Curl(_handL, false);
    }

    /// One hand's stroke on a rim: follows the rim's spin from grip start to grip end while
    /// driving, then swings back.
    sealed class Stroke
    {
        internal float Fraction;
        internal float Recovering;
        float _recoverFrom;
        internal float SpinDelta;
        float _recoverTo;
        float _lastSpin = float.NaN;

        internal float Step(SeatRig rig, Transform rim, Api.HandProfile h, float dt)
        {
            if (rim == null) { Fraction = 0f; return 0f; }
            var up = rig._frame.InverseTransformDirection(rim.up);
            float spin = Mathf.Atan2(up.z, up.y) * Mathf.Rad2Deg;
            // The first call only records the rim's angle, because there is no earlier angle yet
            // to take a difference from, so the stroke cannot jump on the first frame.
            if (float.IsNaN(_lastSpin)) { _lastSpin = spin; SpinDelta = 0f; return Fraction; }
            SpinDelta = Mathf.DeltaAngle(_lastSpin, spin);
            _lastSpin = spin;

            float arc = Mathf.DeltaAngle(Angle(h.GripStart), Angle(h.GripEnd));
            bool driving = rig.Driving();
            if (Recovering > 0f)
            {
                Recovering = Mathf.Max(0f, Recovering - dt);
                // The 0.05 s floor keeps the division finite when a profile gives Recovery as
                // zero. The same floor is used in Swing and PlaceGrip, so all three agree on the
                // length.
                float done = 1f - Recovering / Mathf.Max(0.05f, h.Recovery);
                Fraction = Mathf.Lerp(_recoverFrom, _recoverTo, Mathf.SmoothStep(0f, 1f, done));
                return Fraction;
            }
            // Without drive input, or when grip start and end are nearly the same angle (which
            // would make the division below blow up), the hand eases back to the start at the
            // recovery speed.
            if (!driving || Mathf.Abs(arc) < 1f)
            {
                Fraction = Mathf.MoveTowards(Fraction, 0f, dt / Mathf.Max(0.05f, h.Recovery));
                return Fraction;
            }
            // The stroke advances by the rim's turn as a share of the grip arc, with the sign
            // flipped so a rim spinning forward moves the hand from start to end. For example,
            // with an arc of -60 deg and a spin step of 6 deg, Fraction grows by 0.1.
            Fraction += -SpinDelta / arc;
            // At the end of the arc the hand swings back to the start. When the rim turns
            // backwards past the start, the hand swings to the end instead, so reversing also
            // strokes.
            if (Fraction >= 1f) Swing(1f, 0f, h);
            else if (Fraction <= 0f && SpinDelta / arc > 0f) Swing(0f, 1f, h);
            return Fraction;
        }

        void Swing(float from, float to, Api.HandProfile h)
        {
            _recoverFrom = from;
            _recoverTo = to;
            Fraction = from;
            // Recovering counts down from the recovery time, and Step returns early while it is
            // above zero, so a swing-back always finishes before the rim can drive the hand again.
            Recovering = Mathf.Max(0.05f, h.Recovery);
        }
    }

    sealed class Joint
    {
        internal Transform T;
        internal Quaternion Base;
        internal Quaternion Written;
        internal Vector3 Axis;
        internal int Finger;
        internal int Step;
    }

    sealed class HandRig
    {
        internal Transform Bone;
        internal float Side;
        internal Vector3 Fingers;
        internal Vector3 Knuckles;
        internal bool Curled;
        internal Vector3 Fist;
        internal bool FistSeen;
        internal readonly List<Joint> Joints = new();
        internal readonly List<Transform> Loop = new();
    }
}
