using Il2CppScheduleOne.Vehicles;

namespace Chassis.Vehicles;

// The ignition key. This version has no ignition module: nothing reacts to Bindings.Ignition,
// so no vehicle has an ignition it can turn. Has answers false, and the key hint row never
// advertises a dead key.
internal static class Ignition
{
    internal static bool Has(LandVehicle lv) => false;
}
