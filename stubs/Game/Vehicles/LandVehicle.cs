// Stand-in for the game's driveable vehicle (Il2CppScheduleOne.Vehicles.LandVehicle): driving state from the host's input, seats, no physics.
using System;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles;

public class LandVehicle : NetworkBehaviour, IWeatherEntity
{
    // ---- identity (set on the prefab; the GUID is the save's key for an owned car) ----
    public string vehicleCode = "";
    public string vehicleName = "";
    public float vehiclePrice;
    public Guid GUID;
    public bool SpawnAsPlayerOwned;
    public bool IsPlayerOwned;
    public EVehicleColor OwnedColor = EVehicleColor.White;

    // ---- driving setup ----
    public AnimationCurve motorTorque;
    public float diffGearing = 4f;
    public float BrakeForceMultiplier = 1f;
    public float handBrakeForce = 300f;
    public float downforce = 0.2f;
    public float reverseMultiplier = 0.35f;
    public float TopSpeed = 60f;
    public float maxSteeringAngle = 35f;
    public float steerRate = 60f;
    public Il2CppReferenceArray<WheelCollider> driveWheels, steerWheels, handbrakeWheels;
    public Il2CppSystem.Collections.Generic.List<Wheel> wheels = new();

    // ---- driving state ----
    public float currentThrottle;
    public float CurrentSteerAngle;
    public float lastFrameSteerAngle;
    public bool BrakesApplied, HandbrakeApplied, IsReversing;
    public bool IsPhysicallySimulated = true;
    public bool IsUnderCover;
    public bool justExitedVehicle;
    public VehicleState State;

    // ---- parts ----
    public Rigidbody Rb;
    public BoxCollider boundingBox;
    public VehicleLights lights;
    public VehicleColor Color;
    public VehicleAgent Agent;
    public VehicleStorage Storage;
    public InteractableObject intObj;
    public Il2CppReferenceArray<VehicleSeat> Seats;
    public Il2CppReferenceArray<NPC> OccupantNPCs;
    Transform exitPoints;
    bool localWasIn;
    int exitedFrame = -1;

    /// Live on the network: a started vehicle with a network identity (the stand-in network is a lone
    /// host, where a vehicle is spawned as it starts).
    public bool IsSpawned => started && NetworkObject != null;
    bool started;

    public float ActualMaxSteeringAngle => maxSteeringAngle;
    /// Signed forward speed from the body's velocity (the host sets the velocity; nothing integrates it).
    public float Speed_Kmh => Rb != null ? transform.InverseTransformDirection(Rb.velocity).z * 3.6f : 0f;
    public int Capacity => Seats != null ? Seats.Length : 0;
    public int CurrentPlayerOccupancy
    {
        get { int n = 0; if (Seats != null) foreach (var s in Seats) if (s != null && s.Occupant != null) n++; return n; }
    }
    public bool IsOccupied
    {
        get
        {
            if (CurrentPlayerOccupancy > 0) return true;
            if (OccupantNPCs != null) foreach (var n in OccupantNPCs) if (n != null) return true;
            return false;
        }
    }
    /// The player in the driver's seat (the seat flagged as the driver's, else the first).
    public Player DriverPlayer
    {
        get
        {
            if (Seats == null || Seats.Length == 0) return null;
            foreach (var s in Seats) if (s != null && s.isDriverSeat) return s.Occupant;
            return Seats[0] != null ? Seats[0].Occupant : null;
        }
    }
    public bool LocalPlayerIsDriver => Player.Local != null && DriverPlayer == Player.Local;
    bool LocalPlayerIsIn
    {
        get { if (Seats != null && Player.Local != null) foreach (var s in Seats) if (s != null && s.Occupant == Player.Local) return true; return false; }
    }

    void Awake()
    {
        if (Rb == null) Rb = GetComponent<Rigidbody>();
        if (Color == null) Color = GetComponent<VehicleColor>();
        if (lights == null) lights = GetComponent<VehicleLights>();
        if (Agent == null) Agent = GetComponent<VehicleAgent>();
        if (Storage == null) Storage = GetComponentInChildren<VehicleStorage>(true);
        exitPoints = transform.Find("ExitPoints");
        // Per instance: a clone must not share the prefab's state or rider list.
        State = new VehicleState();
        OccupantNPCs = new Il2CppReferenceArray<NPC>(Capacity);
        // Prefabs carry no GUID; each spawned car gets its own (the host may set a saved one after).
        if (GUID == Guid.Empty) GUID = Guid.NewGuid();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (SpawnAsPlayerOwned) IsPlayerOwned = true;
        started = true;
        if (intObj != null)
        {
            intObj.onHovered.AddListener((Action)Hovered);
            intObj.onInteractStart.AddListener((Action)Interacted);
        }
        // Every live vehicle is in the manager's list, as the game keeps it.
        var vm = VehicleManager.InstanceExists ? VehicleManager.Instance : null;
        if (vm != null && !vm.AllVehicles.Contains(this)) vm.AllVehicles.Add(this);
        // The weather (rain on the glass, wind) reaches every vehicle.
        EnvironmentHandler.RegisterWeatherEntity(this);
        if (Color != null) Color.ApplyColor(OwnedColor);
    }

    void OnDestroy()
    {
        var vm = VehicleManager.InstanceExists ? VehicleManager.Instance : null;
        if (vm != null) vm.AllVehicles.Remove(this);
        EnvironmentHandler.UnregisterWeatherEntity(this);
    }

    void Update()
    {
        // The interact press that got the local player out must not put them straight back in.
        bool inNow = LocalPlayerIsIn;
        if (localWasIn && !inNow) { justExitedVehicle = true; exitedFrame = Time.frameCount; }
        else if (justExitedVehicle && Time.frameCount > exitedFrame + 1) justExitedVehicle = false;
        localWasIn = inNow;

        if (LocalPlayerIsDriver)
        {
            UpdateThrottle();
            UpdateSteerAngle();
        }
        else if (DriverPlayer == null)
        {
            currentThrottle = 0f;
            BrakesApplied = IsReversing = HandbrakeApplied = false;
        }
        UpdatePhysicallySimulated();
    }

    bool AcceptingInput => State == null || State.IsAcceptingInput;

    /// The driver's throttle from the move stick: forward drives, backward brakes while rolling
    /// forward and reverses once stopped; Space holds the handbrake.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateThrottle()
    {
        float y = AcceptingInput ? GameInput.MotionAxis.y : 0f;
        float speed = Speed_Kmh;
        BrakesApplied = false;
        IsReversing = false;
        currentThrottle = 0f;
        if (y > 0.01f)
        {
            if (speed < -1f) BrakesApplied = true; else currentThrottle = y;
        }
        else if (y < -0.01f)
        {
            if (speed > 1f) BrakesApplied = true; else { IsReversing = true; currentThrottle = y; }
        }
        HandbrakeApplied = AcceptingInput && Input.GetKey(KeyCode.Space);
    }

    /// The wheels turn toward the stick's angle at the steer rate.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSteerAngle()
    {
        float x = AcceptingInput ? GameInput.MotionAxis.x : 0f;
        CurrentSteerAngle = Mathf.MoveTowards(lastFrameSteerAngle, x * ActualMaxSteeringAngle, steerRate * Time.deltaTime);
        lastFrameSteerAngle = CurrentSteerAngle;
    }

    /// No distance culling here: a vehicle is always simulated, and its body is dynamic while it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePhysicallySimulated()
    {
        IsPhysicallySimulated = true;
        if (Rb != null && Rb.isKinematic) Rb.isKinematic = false;
    }

    /// The prompt under the crosshair: owned cars offer a free seat, others are not offered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hovered()
    {
        if (intObj == null) return;
        if (!IsPlayerOwned) { intObj.SetInteractableState(InteractableObject.EInteractableState.Disabled); return; }
        bool room = CurrentPlayerOccupancy < Capacity;
        intObj.SetMessage(room ? "Enter vehicle" : "Vehicle full");
        intObj.SetInteractableState(room ? InteractableObject.EInteractableState.Default : InteractableObject.EInteractableState.Invalid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interacted()
    {
        if (!IsPlayerOwned || justExitedVehicle || CurrentPlayerOccupancy >= Capacity) return;
        EnterVehicle();
    }

    /// Puts the local player in the first free seat, the driver's seat first.
    public void EnterVehicle()
    {
        Player p = Player.Local;
        if (p == null || Seats == null || p.CurrentVehicle != null) return;
        VehicleSeat free = null;
        foreach (var s in Seats) if (s != null && s.isDriverSeat && s.Occupant == null) { free = s; break; }
        if (free == null) foreach (var s in Seats) if (s != null && s.Occupant == null) { free = s; break; }
        if (free != null) p.EnterVehicle(this, free);
    }

    public Transform GetExitPoint(int index)
    {
        if (exitPoints == null || exitPoints.childCount == 0) return null;
        return exitPoints.GetChild(Mathf.Clamp(index, 0, exitPoints.childCount - 1));
    }

    /// The owner's colour, as every machine applies it (the stand-in network is a lone host).
    public void SetOwnedColor(NetworkConnection conn, EVehicleColor col)
    {
        OwnedColor = col;
        if (Color != null) Color.ApplyColor(col);
    }

    /// A repaint bought at the shop: sent to the server, which tells every machine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendOwnedColor(EVehicleColor col) => SetOwnedColor(null, col);
}

/// Whether the vehicle takes its driver's input now (menus and cutscenes switch it off).
public class VehicleState : Il2CppSystem.Object
{
    public bool IsAcceptingInput = true;
}

/// The vehicle's storage compartment; the host opens and closes it.
public class VehicleStorage : MonoBehaviour
{
    public bool IsOpened;
}
