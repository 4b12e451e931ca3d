// Stand-in for the game's vehicle wheel (Il2CppScheduleOne.Vehicles.Wheel): collider settings, model spin and steer, no tyre physics.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles;

public class Wheel : MonoBehaviour
{
    public LandVehicle vehicle;
    public WheelCollider wheelCollider;
    /// The steering pivot and, inside it, the spinning model.
    public Transform modelContainer, wheelModel;
    /// Stands in for the wheel while its physics is off (a parked, held car).
    public Collider staticCollider;
    public ParticleSystem DriftParticles;
    public bool DriftParticlesEnabled = true, DriftAudioEnabled = true;

    // The tyre's stock grip, which ApplyFriction sets afresh on every physics step.
    float forwardGrip = 1f, sidewaysGrip = 1f;
    const float HandbrakeSideGrip = 0.45f;

    void Awake()
    {
        if (vehicle == null) vehicle = GetComponentInParent<LandVehicle>();
        if (wheelCollider == null) wheelCollider = GetComponent<WheelCollider>();
        if (wheelCollider != null)
        {
            forwardGrip = wheelCollider.forwardFriction.stiffness;
            sidewaysGrip = wheelCollider.sidewaysFriction.stiffness;
        }
    }

    void FixedUpdate()
    {
        if (wheelCollider != null && wheelCollider.enabled) ApplyFriction();
    }

    /// Writes the tyre's friction for this step: the stock grip, with the sideways grip cut on a
    /// handbraked wheel while the handbrake is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyFriction()
    {
        if (wheelCollider == null) return;
        WheelFrictionCurve f = wheelCollider.forwardFriction;
        f.stiffness = forwardGrip;
        wheelCollider.forwardFriction = f;
        WheelFrictionCurve s = wheelCollider.sidewaysFriction;
        s.stiffness = sidewaysGrip * (vehicle != null && vehicle.HandbrakeApplied && In(vehicle.handbrakeWheels) ? HandbrakeSideGrip : 1f);
        wheelCollider.sidewaysFriction = s;
    }

    public void SetPhysicsEnabled(bool enabled)
    {
        if (wheelCollider != null) wheelCollider.enabled = enabled;
        if (staticCollider != null) staticCollider.enabled = !enabled;
    }

    bool In(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<WheelCollider> set)
    {
        if (set == null || wheelCollider == null) return false;
        foreach (var c in set) if (c == wheelCollider) return true;
        return false;
    }

    // The model rolls with the car's speed and, on a steered wheel, turns with the steer angle.
    void Update()
    {
        if (vehicle == null) return;
        if (modelContainer != null && In(vehicle.steerWheels))
            modelContainer.localRotation = Quaternion.Euler(0f, vehicle.CurrentSteerAngle, 0f);
        float radius = wheelCollider != null && wheelCollider.radius > 0.01f ? wheelCollider.radius : 0.35f;
        float degrees = vehicle.Speed_Kmh / 3.6f / radius * Mathf.Rad2Deg * Time.deltaTime;
        if (wheelModel != null && degrees != 0f) wheelModel.localRotation = wheelModel.localRotation * Quaternion.Euler(degrees, 0f, 0f);
    }
}
