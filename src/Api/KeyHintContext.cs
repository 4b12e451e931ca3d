using Il2CppScheduleOne.Vehicles;

namespace Chassis.Api;

/// <summary>What a key prompt is about to appear against.</summary>
public sealed class KeyHintContext
{
    /// <summary>The vehicle.</summary>
    public LandVehicle Vehicle { get; internal set; }

    /// <summary>The vehicle's Chassis profile.</summary>
    public ChassisProfile Profile { get; internal set; }

    /// <summary>The seat the player is in.</summary>
    public int Seat { get; internal set; }

    /// <summary>Whether the player is driving.</summary>
    public bool Driver { get; internal set; }

    /// <summary>Whether the player is pushing.</summary>
    public bool Pushing { get; internal set; }
}
