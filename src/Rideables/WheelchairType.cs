using System;
using System.Collections.Generic;
using System.Linq;
using Chassis.Compat;
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using UnityEngine;

namespace Chassis.Rideables;

/// <summary>
/// The wheelchair rideable. The hull is cloned from a donor vehicle under an inactive
/// parent, shrunk into a wheelchair, kept out of sight below the world and added to
/// FishNet's spawnable prefabs after VehicleManager.Awake.
/// </summary>
internal static class WheelchairType
{
    internal const string Code = "chassis_wheelchair";
    internal const string Name = "Wheelchair";

    // The donor vehicle the hull is cloned from.
    private const string DonorCode = "shitbox";

    // The shared model's frame.
    internal const string FrameName = "ChassisModel";

    // Child names the profiles reference too (Hands.LeftWheel / Hands.RightWheel).
    internal const string RimLeft = "RimPivot_L";
    internal const string RimRight = "RimPivot_R";

    internal const float TopSpeedKmh = 10f;
    private const float ComHeight = 0.22f;
    internal const float MassKg = 110f;

    // Wheel centres in vehicle-local space.
    internal static readonly Vector3 BigWheel = new(0.297f, 0.327f, -0.233f);

    internal static readonly Vector3 Caster = new(0.28f, 0.099f, 0.306f);
    internal const float BigRadius = 0.33f;
    internal const float CasterRadius = 0.10f;
    private const float Suspension = 0.04f;

    /// <summary>The inactive hull that FishNet spawns clones of.</summary>
    private static GameObject? _prefab;

    /// <summary>The built hull as a LandVehicle (null until Build succeeds).</summary>
    internal static LandVehicle? Prefab => _prefab != null ? _prefab.GetComponent<LandVehicle>() : null;

    /// <summary>True for a wheelchair, identified by its vehicle code.</summary>
    internal static bool Is(LandVehicle v)
    {
        // Matches only the exact vehicle code, so a renamed code stops existing wheelchairs from
        // being recognised; a null vehicle is never a wheelchair.
        return v != null && Equals(v.vehicleCode, Code);
    }

    /// <summary>
    /// Builds the hull and puts it on FishNet's spawnable list. Must run after
    /// VehicleManager.Awake.
    /// </summary>
    internal static void Register(VehicleManager manager)
    {
        if (manager == null)
        {
            Core.Log.Error("[Wheelchair] no VehicleManager - the wheelchair is not registered.");
            return;
        }

        // Build runs at most once; later Awake calls reuse the stored hull. A failed build leaves
        // _prefab null, so the next Awake tries again.
        if (_prefab == null && !Build(manager))
        {
            return;
        }

        var nob = _prefab!.GetComponent<NetworkObject>();
        if (nob == null)
        {
            Core.Log.Error("[Wheelchair] the hull has no NetworkObject - it cannot spawn.");
            return;
        }

        var spawnables = InstanceFinder.NetworkManager?.SpawnablePrefabs;
        if (spawnables == null)
        {
            Core.Log.Error("[Wheelchair] FishNet's SpawnablePrefabs is not available - the wheelchair is not registered.");
            return;
        }

        // A repeat Awake must not add the same NetworkObject twice, so the list is scanned first
        // and an existing entry ends registration.
        int n = spawnables.GetObjectCount();
        for (int i = 0; i < n; i++)
        {
            if (Interop.Same(spawnables.GetObject(true, i), nob))
            {
                Core.Log.Msg($"[Wheelchair] already spawnable at index {i}.");
                return;
            }
        }

        // The count taken before adding is the new entry's index, which is why the log prints n.
        spawnables.AddObject(nob, false);
        Core.Log.Msg($"[Wheelchair] registered '{Code}' as FishNet spawnable #{n}, prefab id {nob.PrefabId}.");
    }

    private static bool Build(VehicleManager manager)
    {
        var donor = manager.GetVehiclePrefab(DonorCode);
        if (donor == null)
        {
            Core.Log.Error($"[Wheelchair] donor '{DonorCode}' not found - the wheelchair is not registered.");
            return false;
        }

        // Instantiated under an inactive parent so the clone stays inactive; the staging
        // parent is then destroyed and the hull is parked below the world.
        var staging = new GameObject("Chassis_InactiveStaging");
        staging.SetActive(false);
        GameObject prefab;
        try
        {
            // Cloning straight into an inactive parent keeps the clone from ever running Awake or
            // OnEnable as a live car in the scene.
            prefab = UnityEngine.Object.Instantiate(donor.gameObject, staging.transform, false);
            prefab.SetActive(false);
            // The clone is detached before the staging object is destroyed; otherwise
            // DestroyImmediate would take the hull with it.
            prefab.transform.SetParent(null, false);
        }
        finally
        {
            // In finally so a failed Instantiate leaves no staging object behind.
            UnityEngine.Object.DestroyImmediate(staging);
        }
        prefab.name = "ChassisWheelchair";
        // Parked below the world so the stored hull stays out of view and out of reach.
        prefab.transform.position = new Vector3(0f, -100f, 0f);
        UnityEngine.Object.DontDestroyOnLoad(prefab);

        try
        {
            Shrink(prefab.GetComponent<LandVehicle>());
        }
        catch (Exception e)
        {
            Core.Log.Error($"[Wheelchair] shrinking the hull failed - the wheelchair is not registered: {e}");
            // A half-shrunk hull is destroyed rather than kept, so _prefab only ever holds a fully
            // built chair.
            UnityEngine.Object.DestroyImmediate(prefab);
            return false;
        }

        _prefab = prefab;
        Core.Log.Msg($"[Wheelchair] built the '{Code}' hull from '{DonorCode}'.");
        return true;
    }

    /// <summary>
    /// Searches inactive children too, since the hull itself is inactive. Returns the first match
    /// in hierarchy order, or null.
    /// </summary>
    private static Transform? Find(Transform root, string name)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == name)
            {
                return t;
            }
        }

        return null;
    }

    // --- shrinking ---------------------------------------------------

    /// <summary>
    /// Turns the donor into a wheelchair: two big rear drive wheels, two small casters in
    /// front, one seat, a small body collider and gentle handling.
    /// </summary>
    private static void Shrink(LandVehicle lv)
    {
        var root = lv.transform;
        lv.vehicleCode = Code;
        lv.vehicleName = Name;
        lv.vehiclePrice = 0f;

        lv.TopSpeed = TopSpeedKmh;

        // Set on the hull so every spawned wheelchair is flagged player-owned.
        lv.SpawnAsPlayerOwned = true;

        var interior = Find(root, "IntObj");

        // Hide the truck and switch off its colliders outside the interior; wheel colliders
        // are left as they are.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
        {
            // Wheel colliders are skipped here; they are reshaped later in Place.
            if (Interop.As<WheelCollider>(c) != null)
            {
                continue;
            }

            // With no interior, every non-wheel collider is switched off.
            bool keep = interior != null
                        && (c.transform == interior || c.transform.IsChildOf(interior));
            c.enabled = keep;
        }
        foreach (var l in root.GetComponentsInChildren<Light>(true))
        {
            l.enabled = false;
        }
        foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
        {
            a.enabled = false;
            a.playOnAwake = false;
        }

        // Body collider on its own child object.
        var body = new GameObject("ChassisBody");
        body.transform.SetParent(root, false);
        body.layer = root.gameObject.layer;
        var col = body.AddComponent<BoxCollider>();
        // The box sits ComHeight above the root, so its centre is 0.22 + 0.46 = 0.68 and its
        // bottom 0.68 - 0.36 = 0.32.
        col.center = new Vector3(0f, ComHeight + 0.46f, -0.06f);
        col.size = new Vector3(0.62f, 0.72f, 0.72f);

        // The interaction object, moved onto the vehicle root.
        if (interior != null)
        {
            interior.SetParent(root, false);
            // Lifted onto the chair at seat height; the rotation is reset so the trigger lines up
            // with the chair's axes.
            interior.localPosition = new Vector3(0f, 0.55f, 0f);
            interior.localRotation = Quaternion.identity;

            // Its box colliders become triggers sized to the chair.
            foreach (var c in interior.GetComponentsInChildren<BoxCollider>(true))
            {
                // Re-enabled because the collider loop above may have switched these off.
                c.enabled = true;
                c.isTrigger = true;
                c.center = Vector3.zero;
                c.size = new Vector3(0.7f, 0.9f, 0.9f);
                // Scale is reset so the 0.7 x 0.9 x 0.9 size is in vehicle units and not scaled by
                // the donor's transform.
                c.transform.localScale = Vector3.one;
            }
        }
        else
        {
            Core.Log.Warning("[Wheelchair] the donor has no IntObj - nobody can get in.");
        }

        // --- wheels -------------------------------------------------

        Wheels(lv);

        // --- seat + exits --------------------------------------------

        Seat(lv);

        // --- stiff, steady body --------------------------------------

        var rb = lv.GetComponent<Rigidbody>();
        rb.mass = MassKg;
        rb.drag = 0.15f;
        rb.angularDrag = 2f;

        // The centre of mass sits low and slightly behind the middle, towards the rear wheels.
        var at = new Vector3(0f, ComHeight, -0.02f);
        var comT = Find(root, "CenterOfMass");
        if (comT != null)
        {
            // The CenterOfMass marker is moved too, so it agrees with the rigidbody.
            comT.localPosition = at;
        }
        rb.centerOfMass = at;

        lv.diffGearing = 1f;
        // Torque falls from 100 at rest to 40 at TopSpeedKmh (10) and to 0 at 11.5 km/h, which
        // caps speed just above the top speed.
        var torque = new AnimationCurve();
        torque.AddKey(0f, 100f);
        torque.AddKey(7.0f, 90f);
        torque.AddKey(TopSpeedKmh, 40f);
        torque.AddKey(11.5f, 0f);
        lv.motorTorque = torque;

        lv.BrakeForceMultiplier = 0.06f;
        lv.handBrakeForce = 60f;
        lv.maxSteeringAngle = 45f;
        lv.downforce = 0f;
        lv.reverseMultiplier = 0.6f;

        // The bounding box is shrunk to the chair.
        if (lv.boundingBox != null)
        {
            lv.boundingBox.transform.localPosition = Vector3.zero;
            lv.boundingBox.transform.localRotation = Quaternion.identity;
            lv.boundingBox.transform.localScale = Vector3.one;
            lv.boundingBox.center = new Vector3(0f, 0.55f, 0f);
            lv.boundingBox.size = new Vector3(0.7f, 1.1f, 0.9f);
        }

        var eyes = Find(root, "CameraOrigin");
        if (eyes != null)
        {
            eyes.localPosition = new Vector3(0f, 1.2f, 0f);
        }
    }

    /// <summary>
    /// Two front casters that steer and two big rear wheels that drive and take the
    /// handbrake. The rear wheels spin the model's rim pivots.
    /// </summary>
    private static void Wheels(LandVehicle lv)
    {
        var root = lv.transform;

        // The donor's wheels, picked by name.
        var found = new Dictionary<string, Wheel>();
        foreach (var w in root.GetComponentsInChildren<Wheel>(true))
        {
            // Names are compared lower-cased with underscores and spaces removed, so "Wheel_FL"
            // and "wheel fl" both give a key containing "fl".
            string key = w.name.ToLowerInvariant().Replace("_", "").Replace(" ", "");
            // The first match wins in the order fl, fr, rl, rr. A later wheel with the same key
            // replaces an earlier one.
            if (key.Contains("fl"))
            {
                found["FL"] = w;
            }
            else if (key.Contains("fr"))
            {
                found["FR"] = w;
            }
            else if (key.Contains("rl"))
            {
                found["RL"] = w;
            }
            else if (key.Contains("rr"))
            {
                found["RR"] = w;
            }
        }

        // All four corners must be found, or Shrink throws and Build discards the hull.
        if (found.Values.Any(w => w == null)
                || !found.ContainsKey("FL") || !found.ContainsKey("FR")
                || !found.ContainsKey("RL") || !found.ContainsKey("RR"))
        {
            throw new InvalidOperationException("the donor's wheels are not named FL/FR/RL/RR");
        }

        // Left wheels mirror the right-hand centre through x, so both sides stay symmetric when
        // one constant changes.
        Place(lv, found["FL"], new Vector3(-Caster.x, Caster.y, Caster.z), CasterRadius, "CasterPivot_L");
        Place(lv, found["FR"], Caster, CasterRadius, "CasterPivot_R");
        // The rim pivot names must match the profile's Hands.LeftWheel and Hands.RightWheel, or
        // the hands lose their rims.
        Place(lv, found["RL"], new Vector3(-BigWheel.x, BigWheel.y, BigWheel.z), BigRadius, RimLeft);
        Place(lv, found["RR"], BigWheel, BigRadius, RimRight);

        // Rear wheels drive, front casters steer.
        lv.driveWheels = Interop.Arr(new[] { found["RL"].wheelCollider, found["RR"].wheelCollider });
        lv.steerWheels = Interop.Arr(new[] { found["FL"].wheelCollider, found["FR"].wheelCollider });

        // The handbrake acts on the rear wheels only.
        lv.handbrakeWheels = Interop.Arr(new[]
        {
            found["RL"].wheelCollider,
            found["RR"].wheelCollider,
        });
    }

    private static void Place(
        LandVehicle lv, Wheel w, Vector3 centre, float radius, string pivotName)
    {
        var root = lv.transform;
        w.transform.SetParent(root, false);
        // Raised 0.02 above the nominal centre. The caster's 0.099 centre less its 0.10 radius
        // puts its bottom about 0.001 below the root, and the rear wheel's bottom (0.327 - 0.33)
        // sits at -0.003.
        w.transform.localPosition = centre + (Vector3.up * 0.02f);
        w.transform.localRotation = Quaternion.identity;
        w.transform.localScale = Vector3.one;

        var wc = w.wheelCollider;
        // A collider on a child object is zeroed so it sits exactly at the wheel centre.
        if (wc.transform != w.transform)
        {
            wc.transform.localPosition = Vector3.zero;
            wc.transform.localRotation = Quaternion.identity;
            wc.transform.localScale = Vector3.one;
        }
        wc.center = Vector3.zero;
        wc.radius = radius;
        wc.mass = 2f;
        wc.suspensionDistance = Suspension;
        // suspensionSpring is a struct, so it is changed on a copy and assigned back.
        var spring = wc.suspensionSpring;
        spring.spring = 9000f;
        spring.damper = 900f;
        spring.targetPosition = 0.5f;
        wc.suspensionSpring = spring;
        // Forces act at the centre-of-mass height, which cuts the roll torque from the tyres.
        wc.forceAppPointDistance = ComHeight;

        // A container with a spin pivot inside it, used as the wheel's model.
        var container = new GameObject(pivotName + "_Container").transform;
        container.SetParent(w.transform, false);
        var pivot = new GameObject(pivotName).transform;
        pivot.SetParent(container, false);
        // Empty pivots stand in for the donor's wheel meshes; the rider's hands follow their spin.
        w.modelContainer = container;
        w.wheelModel = pivot;

        w.DriftParticlesEnabled = false;
        w.DriftAudioEnabled = false;
        if (w.staticCollider != null)
        {
            w.staticCollider.enabled = false;
        }
    }

    // --- seat + exits --------------------------------------------

    private static void Seat(LandVehicle lv)
    {
        var seats = lv.Seats;
        if (seats == null || seats.Length == 0)
        {
            throw new InvalidOperationException("the donor has no seats");
        }

        VehicleSeat? seat = null;
        foreach (var s in seats)
        {
            if (s != null && s.isDriverSeat)
            {
                seat = s;
                break;
            }
        }
        // With no seat flagged as driver, the first seat is used, even if it is null.
        seat ??= seats[0];

        // The driver seat moves onto the vehicle root; every other seat is switched off.
        seat.transform.SetParent(lv.transform, false);
        seat.transform.localPosition = new Vector3(0f, 0.5f, -0.12f);
        seat.transform.localRotation = Quaternion.identity;
        seat.transform.localScale = Vector3.one;

        foreach (var s in seats)
        {
            if (s != null && s != seat)
            {
                s.gameObject.SetActive(false);
            }
        }

        // Only the one seat stays, so a second rider cannot enter.
        lv.Seats = Interop.Arr(new[] { seat });

        // The exit points move with the hull and are placed around the chair.
        var ep = Find(lv.transform, "ExitPoints");
        if (ep == null)
        {
            Core.Log.Warning("[Wheelchair] the donor has no ExitPoints - leaving drops the player at the car's old doors.");
            return;
        }

        ep.SetParent(lv.transform, false);
        ep.localPosition = Vector3.zero;
        ep.localRotation = Quaternion.identity;
        ep.localScale = Vector3.one;

        Vector3[] offsets =
        {
            new(-0.85f, 1.0f, 0f),
            new(0.85f, 1.0f, 0f),
            new(0f, 1.0f, -1.0f),
            new(0f, 1.0f, 1.0f),
        };
        for (int i = 0; i < ep.childCount; i++)
        {
            // With more than four exit points, the extra ones all share the last offset, in front
            // of the chair.
            ep.GetChild(i).localPosition = offsets[Mathf.Min(i, offsets.Length - 1)];
            ep.GetChild(i).localRotation = Quaternion.identity;
        }
    }

    /// <summary>Registers the wheelchair after VehicleManager.Awake.</summary>
    [HarmonyPatch(typeof(VehicleManager), nameof(VehicleManager.Awake))]
    private static class RegisterOnAwake
    {
        private static void Postfix(VehicleManager __instance)
        {
            // Exceptions are caught so a failed registration cannot break VehicleManager.Awake.
            try
            {
                Register(__instance);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Wheelchair] registration failed: {e}");
            }
        }
    }
}
