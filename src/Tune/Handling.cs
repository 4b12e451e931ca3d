namespace Chassis.Tune;

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Sound;

/// <summary>
/// How the car drives - its torque, brakes, downforce, steering, mass, suspension and the pitch of its engine.
///
/// This is the part that turns a <c>Tuning</c> item into a car that feels different.  The values are fields on
/// the <see cref="LandVehicle"/>, so setting them is all it takes and all that can be taken back - the previous
/// values are saved the first time a car is tuned, and putting the stock item in gives them back.
///
/// <para>
/// The motor curve is the delicate one.  Each key's time is stretched by the gearing and its value scaled by the
/// torque, so raising the torque raises what the engine asks for all along the curve - which is what people mean
/// by "more power" - and the gearing moves where along the curve each band sits.
/// </para>
///
/// <para>
/// <c>Grip</c> is not applied here - the game has no grip knob - but by scaling the stiffness of the tyres'
/// friction curves in <see cref="GripPatch"/>.  The number is kept here, per car, and the patch reads it back.
/// </para>
/// </summary>
static class Handling
{
    /// <summary>
    /// What grip the part asks of a car - read back by <see cref="GripPatch"/>, which is the only thing that acts
    /// on it.  Keyed by the car's instance id; the keys are dropped on a reset.  Absent for a car nothing asks
    /// more of.
    /// </summary>
    static readonly Dictionary<int, float> _grip = new();

    /// <summary>What a car could do before any part changed it - what it takes when nothing that changed it is fitted.</summary>
    internal sealed class Stock
    {
        internal Keyframe[] Torque;
        internal WrapMode Pre, Post;
        internal float Brake, HandBrake, Downforce, Steer, Mass;
        internal float Pitch = 1f;
        internal readonly List<WheelCollider> Wheels = new();

        // Per wheel, parallel to Wheels.
        internal readonly List<JointSpring> Springs = new();
        internal readonly List<Vector3> Centers = new();

        // Null where the game has no engine sound on the car.
        internal VehicleSound Sound;
    }

    /// <summary>
    /// The grip the part asks for, for the <see cref="GripPatch"/> that applies it.  1 - stock - for a car nothing
    /// asks more of, so the patch leaves it exactly as the game has it.
    /// </summary>
    internal static float GripOf(LandVehicle v)
    {
        // An empty table answers 1 without looking up an instance id, which keeps the per-wheel
        // patch cheap when nothing is tuned.
        if (_grip.Count == 0 || v == null) return 1f;
        return _grip.TryGetValue(v.GetInstanceID(), out float g) ? g : 1f;
    }

    /// <summary>
    /// Set this car's driving to what its parts stack to, taking the stock values in first if it is the first time
    /// anything has been tuned here, and putting them back when nothing is - replacing the last tuning rather than
    /// multiplying into it.
    /// </summary>
    internal static void Apply(Apply.Car c, Api.TuningStats s)
    {
        string key = s.ToString();
        // The same stats as last time change nothing, so the car is left as it is and nothing is
        // logged again.
        if (key == c.HandlingKey) return;
        bool stock = key == "stock";

        // Nothing is read until something is asked of the car, so a car the player never tuned costs nothing.
        // The first real change establishes what stock is; every later set is the parts stacked on top of it.
        if (c.Stock == null)
        {
            // A car still at stock is recorded as applied without reading anything, so a later
            // stock set returns early too.
            if (stock) { c.HandlingKey = key; c.Stats = s; return; }    // nothing tuned it away from stock
            // Read only once per car; reading again after a change would save tuned values as
            // stock and stack every later set on top of them.
            c.Stock = Read(c.V);
        }

        LandVehicle lv = c.V;
        Stock st = c.Stock;

        // The torque, with the gearing folded in: each key's time is stretched by the gearing and its value
        // scaled by the torque; the tangents take the torque over the gearing, so the slope at each key stays
        // in proportion to the curve it sits on.
        AnimationCurve t = new();
        foreach (Keyframe key0 in st.Torque)
        {
            // Keyframe is a struct, so this is a copy and the saved stock keys stay untouched for
            // every later set.
            Keyframe k = key0;
            k.time *= s.Gearing;
            k.value *= s.Torque;
            // The gearing is floored at 0.01 so a zero gearing cannot divide by zero; stretching
            // time by g and value by t makes the slope t/g, e.g. torque 1.2 and gearing 1.5 gives
            // tangents times 0.8.
            float slope = s.Torque / Mathf.Max(0.01f, s.Gearing);
            k.inTangent *= slope;
            k.outTangent *= slope;
            t.AddKey(k);
        }

        // The stock wrap modes, so the curve reads past its ends as the car's own did.
        t.preWrapMode = st.Pre;
        t.postWrapMode = st.Post;
        // A new curve is built from the stock keys each time rather than edited in place, so
        // repeated sets never compound.
        lv.motorTorque = t;

        // Brakes and downforce, proportioned to what the part stack says for them, replacing what is fitted
        // rather than multiplying into it.  Both brakes follow the brake stat; the downforce is how well the
        // car holds the road.
        lv.BrakeForceMultiplier = st.Brake * s.Brake;
        // The handbrake follows the brake stat too, scaled from its own stock value.
        lv.handBrakeForce = st.HandBrake * s.Brake;
        lv.downforce = st.Downforce * s.Downforce;

        // How far the front wheels turn, which is what makes a tight car turn tighter rather than merely slower
        lv.maxSteeringAngle = st.Steer * s.Steer;
        // Without a rigidbody the mass is left alone; the stock mass was read as 0 in that case.
        if (lv.Rb != null) lv.Rb.mass = st.Mass * s.Mass;
        for (int i = 0; i < st.Wheels.Count; i++)
        {
            WheelCollider w = st.Wheels[i];
            // Skipping a destroyed collider keeps the index in step with Springs and Centers,
            // which were filled in the same order.
            if (w == null) continue;

            // The suspension pushes back with the spring on the compression and the damper on its speed; the
            // targets and limits are left at what the car has.
            JointSpring j = st.Springs[i];
            j.spring *= s.Spring;
            j.damper *= s.Damper;
            w.suspensionSpring = j;

            // How far down the wheel sits in the car's space, which gives the height the body rides at.  The
            // radius and the suspension distance are left alone.
            w.center = st.Centers[i] - Vector3.up * s.RideHeight;
        }

        // An engine built up, so it sounds like one - a pitch multiplier on the engine sound
        if (st.Sound != null) st.Sound.EnginePitchMultiplier = st.Pitch * s.EnginePitch;

        // Grip: kept for GripPatch, which scales the tyres' friction with it; a car that asks for none is dropped.
        if (MathF.Abs(s.Grip - 1f) > 1e-4f) _grip[lv.GetInstanceID()] = s.Grip;
        else _grip.Remove(lv.GetInstanceID());

        c.HandlingKey = key;
        c.Stats = s;
        Core.Log.Msg($"[Tuning] {Chassis.Vehicles.Registry.Name(lv)} drives {key}: torque {Tune.Apply.F(Peak(t))} peak, brake x{Tune.Apply.F(lv.BrakeForceMultiplier)}, steer {Tune.Apply.F(lv.maxSteeringAngle)} deg, mass {Tune.Apply.F(lv.Rb != null ? lv.Rb.mass : 0)} kg.");
    }

    /// <summary>
    /// Write the car's stock driving aside.  Called by <see cref="Apply"/> before anything is changed, because what
    /// the car could do before the first change is what every later set is the parts stacked on top of.  The
    /// curve's keys are copied, and its wrap modes.
    /// </summary>
    static Stock Read(LandVehicle lv)
    {
        Stock s = new();
        AnimationCurve t = lv.motorTorque;
        // The keys are copied out one by one into a managed array so the stock curve outlives
        // whatever the game does to its own.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Keyframe> keys = t.keys;
        s.Torque = new Keyframe[keys.Length];
        for (int i = 0; i < keys.Length; i++) s.Torque[i] = keys[i];
        s.Pre = t.preWrapMode;
        s.Post = t.postWrapMode;
        s.Brake = lv.BrakeForceMultiplier;
        s.HandBrake = lv.handBrakeForce;
        s.Downforce = lv.downforce;
        s.Steer = lv.maxSteeringAngle;
        s.Mass = lv.Rb != null ? lv.Rb.mass : 0f;
        if (lv.wheels != null)
        {
            foreach (Wheel w in lv.wheels)
            {
                // Wheels without a collider are skipped here, so Wheels may hold fewer entries
                // than lv.wheels.
                WheelCollider c = w != null ? w.wheelCollider : null;
                if (c == null) continue;
                s.Wheels.Add(c);
                s.Springs.Add(c.suspensionSpring);
                s.Centers.Add(c.center);
            }
        }
        // The search includes inactive children, so a sound object that is switched off is still
        // found.
        s.Sound = lv.GetComponentInChildren<VehicleSound>(true);
        if (s.Sound != null) s.Pitch = s.Sound.EnginePitchMultiplier;

        Core.Log.Msg($"[Tuning] stock driving of {Chassis.Vehicles.Registry.Name(lv)}: torque {Tune.Apply.F(Peak(t))} peak over {s.Torque.Length} key(s), brake x{Tune.Apply.F(s.Brake)}, handbrake {Tune.Apply.F(s.HandBrake)}, downforce {Tune.Apply.F(s.Downforce)}, steer {Tune.Apply.F(s.Steer)}, mass {Tune.Apply.F(s.Mass)}, {s.Wheels.Count} wheel(s){(s.Sound == null ? ", no engine sound" : "")}.");
        return s;
    }

    /// <summary>
    /// Starts from 0, so a curve with only negative values, or no keys, reports 0.
    /// </summary>
    internal static float Peak(AnimationCurve c)
    {
        float p = 0f;
        foreach (Keyframe k in c.keys) p = Mathf.Max(p, k.value);
        return p;
    }

    /// <summary>
    /// Stock against now, as the diagnosis has it - the saved stock reads alongside the values the car has.
    /// </summary>
    internal static string Describe(LandVehicle lv)
    {
        Apply.Car car = Tune.Apply.Find(lv);
        Stock st = car?.Stock;
        string now = $"torque {Tune.Apply.F(Peak(lv.motorTorque))} peak (last key at {Tune.Apply.F(LastTime(lv.motorTorque))}), brake x{Tune.Apply.F(lv.BrakeForceMultiplier)}, handbrake {Tune.Apply.F(lv.handBrakeForce)}, downforce {Tune.Apply.F(lv.downforce)}, steer {Tune.Apply.F(lv.maxSteeringAngle)}, mass {Tune.Apply.F(lv.Rb != null ? lv.Rb.mass : 0)}, grip x{Tune.Apply.F(GripOf(lv))}";

        // Only the first wheel is shown, taken as standing for all of them.
        WheelCollider w = lv.wheels != null && lv.wheels.Count > 0 && lv.wheels[0] != null ? lv.wheels[0].wheelCollider : null;
        if (w != null) now += $", spring {Tune.Apply.F(w.suspensionSpring.spring)}, damper {Tune.Apply.F(w.suspensionSpring.damper)}, wheel centre y {Tune.Apply.F(w.center.y)}";
        VehicleSound vs = lv.GetComponentInChildren<VehicleSound>(true);
        if (vs != null) now += $", pitch x{Tune.Apply.F(vs.EnginePitchMultiplier)}";
        // Without saved stock the current values are the stock ones, since nothing has changed
        // them.
        if (st == null) return $"now:   {now}\nstock: same (no part changed the driving)";

        // The stock spring, damper and centre are shown only when at least one wheel was read.
        string stock = $"torque {Tune.Apply.F(MaxOf(st.Torque))} peak, brake x{Tune.Apply.F(st.Brake)}, handbrake {Tune.Apply.F(st.HandBrake)}, downforce {Tune.Apply.F(st.Downforce)}, steer {Tune.Apply.F(st.Steer)}, mass {Tune.Apply.F(st.Mass)}" + (st.Springs.Count > 0 ? $", spring {Tune.Apply.F(st.Springs[0].spring)}, damper {Tune.Apply.F(st.Springs[0].damper)}, wheel centre y {Tune.Apply.F(st.Centers[0].y)}" : "") + $", pitch x{Tune.Apply.F(st.Pitch)}";
        return $"now:   {now}\nstock: {stock}\nparts: {(car.Stats != null ? car.Stats.ToString() : "stock")}";
    }

    static float MaxOf(Keyframe[] k)
    {
        float p = 0f;
        foreach (Keyframe x in k) p = Mathf.Max(p, x.value);
        return p;
    }

    static float LastTime(AnimationCurve c)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Keyframe> keys = c.keys;
        return keys.Length > 0 ? keys[keys.Length - 1].time : 0f;
    }

    /// <summary>A car the game has taken away - the grip has nothing left to reach.</summary>
    internal static void Forget(int instanceId) => _grip.Remove(instanceId);

    /// <summary>Back to stock - every grip asked of a car is dropped.</summary>
    internal static void Reset() => _grip.Clear();
}
