using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Api;

/// <summary>A rider's gone down in the crash.</summary>
public sealed class OccupantDown
{
    /// <summary>The vehicle they were riding.</summary>
    public LandVehicle Vehicle;

    /// <summary>The rider.</summary>
    public NPC Npc;

    /// <summary>What seat they were in.</summary>
    public int Seat;

    /// <summary>They're dead, not just out.</summary>
    public bool Dead;
}
