using HarmonyLib;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Seating
{
    // When the first seat's hands drive by the rims, the local driver's throttle is passed on
    // to the occupants' drive input.
    internal static class DriveInput
    {
        /// <summary>
        /// True only when the vehicle has an API entry with a first seat whose hands are in "rim"
        /// mode; any null along the way reads as false.
        /// </summary>
        private static bool RimDriven(LandVehicle lv)
            => Api.ChassisApi.For(lv)?.Seat(0)?.Hands?.Mode == "rim";

        [HarmonyPatch(typeof(LandVehicle), "UpdateThrottle")]
        private static class ThrottlePatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(LandVehicle __instance)
            {
                // Only the local driver's own throttle is passed on; on other clients this
                // vehicle's throttle is not theirs to forward.
                if (!__instance.LocalPlayerIsDriver) return;
                if (RimDriven(__instance)) Occupants.LocalDrive = __instance.currentThrottle;
            }
        }
    }
}
