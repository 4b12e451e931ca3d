using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Api;

/// <summary>One moment a player uses a cab control.</summary>
public sealed class ControlUse
{
    /// <summary>The vehicle.</summary>
    public LandVehicle Vehicle { get; internal set; }

    /// <summary>Which control; may be null.</summary>
    public ControlProfile Control { get; internal set; }

    /// <summary>What was done.</summary>
    public string Action { get; internal set; }

    /// <summary>The value after the use.</summary>
    public float Value { get; internal set; }

    /// <summary>The player who used it.</summary>
    public Player By { get; internal set; }

    /// <summary>True on the host.</summary>
    public bool IsHost { get; internal set; }
}
