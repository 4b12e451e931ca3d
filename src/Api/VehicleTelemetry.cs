using Chassis.Instruments;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Api;

/// <summary>
/// What Chassis reads off a vehicle at one moment. Read any source by its name with Get, or take the commonly-wanted ones off as properties.
/// </summary>
public sealed class VehicleTelemetry
{
    /// <summary>
    /// Kept so Get can read the same vehicle live after this snapshot has been taken.
    /// </summary>
    private readonly LandVehicle _v;

    /// <summary>
    /// Only the mod creates these. Every property is read once here, so all of them describe the
    /// same moment, At.
    /// </summary>
    internal VehicleTelemetry(LandVehicle v)
    {
        _v = v;
        Vehicle = v;
        // Stamped before the reads. Compare it with Time.time to tell how old these values are.
        At = Time.time;
        Speed = Sources.Read(v, "speed");
        SpeedKmh = Sources.Read(v, "speed_kmh");
        Rpm = Sources.Read(v, "rpm");
        Throttle = Sources.Read(v, "throttle");
        Handbrake = Sources.Read(v, "handbrake");
        Brake = Sources.Read(v, "brake");
        Reverse = Sources.Read(v, "reverse");
        Headlights = Sources.Read(v, "lights");
        Indicator = Sources.Read(v, "indicator");
        Hazard = Sources.Read(v, "hazard");
        Steer = Sources.Read(v, "steer");
        Clock = Sources.Read(v, "clock");
        OdometerKm = Sources.Read(v, "odometer_km");
        TripKm = Sources.Read(v, "trip_km");
        Occupied = Sources.Read(v, "occupied");
        // Unlike these properties, Get reads again on each call, so its value can differ from the
        // matching property.
        Driver = Sources.Read(v, "driver");
    }

    /// <summary>The vehicle these were read from.</summary>
    public LandVehicle Vehicle { get; }

    /// <summary>When they were read — Time.time.</summary>
    public float At { get; }

    /// <summary>Forward speed.</summary>
    public GaugeReading Speed { get; }

    /// <summary>Forward speed in kilometres an hour.</summary>
    public GaugeReading SpeedKmh { get; }

    /// <summary>Engine revolutions a minute.</summary>
    public GaugeReading Rpm { get; }

    /// <summary>Throttle.</summary>
    public GaugeReading Throttle { get; }

    /// <summary>Handbrake.</summary>
    public GaugeReading Handbrake { get; }

    /// <summary>Footbrake.</summary>
    public GaugeReading Brake { get; }

    /// <summary>Reverse.</summary>
    public GaugeReading Reverse { get; }

    /// <summary>Headlight level.</summary>
    public GaugeReading Headlights { get; }

    /// <summary>Indicator.</summary>
    public GaugeReading Indicator { get; }

    /// <summary>Hazards.</summary>
    public GaugeReading Hazard { get; }

    /// <summary>Wheel angle.</summary>
    public GaugeReading Steer { get; }

    /// <summary>Clock.</summary>
    public GaugeReading Clock { get; }

    /// <summary>Odometer, in kilometres.</summary>
    public GaugeReading OdometerKm { get; }

    /// <summary>Trip meter, in kilometres.</summary>
    public GaugeReading TripKm { get; }

    /// <summary>Whether anyone is aboard.</summary>
    public GaugeReading Occupied { get; }

    /// <summary>Whether the player is driving.</summary>
    public GaugeReading Driver { get; }

    /// <summary>Any source by its name, read now.</summary>
    public GaugeReading Get(string source) => Sources.Read(_v, source);
}
