using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Vehicles;

/*
    Speed steering, as in GTA V: the steering angle shrinks with speed, the
    wheels turn more slowly at speed and ease back to straight. Switched off
    by preference, the game's own steering stays.
*/
internal static class Steering
{
    /* The share of the lock left at top speed. */
    private const float TopSpeedLock = 0.35f;

    /* The share of the steering rate left at top speed. */
    private const float TopSpeedRate = 0.55f;

    /* The steering rate, as a multiple, while the wheels come back. */
    private const float ReturnRate = 1.25f;

    internal static bool Enabled = true;

    internal static void LoadSetting()
    {
        try
        {
            Enabled = MelonLoader.MelonPreferences.CreateCategory("Chassis")
                .CreateEntry("SpeedSteering", true,
                    "Speed steering", "The steering angle shrinks with speed and the wheels ease back to straight, as in GTA V. Off: the game's own steering.").Value;
            Core.Log.Msg("[Steering] speed steering " + (Enabled ? "on" : "off") + " (preference SpeedSteering).");
        }
        catch (System.Exception e)
        {
            Enabled = true;
            Core.Log.Warning("[Steering] reading the SpeedSteering preference failed - speed steering stays on: " + e.Message);
        }
    }

    /* Prefix keeps the angle the wheels had last frame; the postfix moves
       from there towards the speed-scaled target at the speed-scaled rate. */
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Vehicles.LandVehicle), "UpdateSteerAngle")]
    private static class SteerPatch
    {
        private static void Prefix(Il2CppScheduleOne.Vehicles.LandVehicle __instance, out float __state)
        {
            // The angle before the game's update runs, which the postfix steps from and so
            // replaces the game's own move.
            __state = __instance.lastFrameSteerAngle;
        }

        /// <summary>
        /// Harmony runs higher-priority postfixes first, so this one runs ahead of default-priority
        /// ones.
        /// </summary>
        [HarmonyLib.HarmonyPriority(Priority.High)]
        private static void Postfix(Il2CppScheduleOne.Vehicles.LandVehicle __instance, float __state)
        {
            if (!Enabled || !__instance.LocalPlayerIsDriver) return;
            Il2CppScheduleOne.PlayerScripts.Player me = Il2CppScheduleOne.PlayerScripts.Player.Local;
            // During seizure, disorientation or a taser hit the game's steering is left alone.
            if (me == null || me.Seizure || me.Disoriented) return;
            if (__instance.DriverPlayer != null && __instance.DriverPlayer.IsTased) return;

            float axis = Il2CppScheduleOne.GameInput.MotionAxis.x;
            bool held = UnityEngine.Mathf.Abs(axis) > 0.001f
                        && (__instance.State == null || __instance.State.IsAcceptingInput);
            // Speed as a share of top speed, 0-1; the Max keeps a zero or tiny top speed from
            // dividing by it.
            float pace = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Abs(__instance.Speed_Kmh) / UnityEngine.Mathf.Max(1f, __instance.TopSpeed));
            float ease = UnityEngine.Mathf.SmoothStep(0f, 1f, pace);
            // At full speed the lock is 35% of the maximum angle; at half speed SmoothStep gives
            // ease 0.5, so 67.5%.
            float target = held ? axis * __instance.ActualMaxSteeringAngle * UnityEngine.Mathf.Lerp(1f, TopSpeedLock, ease) : 0f;
            // Shrinking toward the target or crossing to the other side counts as returning, which
            // runs at 1.25 times the rate whatever the speed.
            bool returning = UnityEngine.Mathf.Abs(target) < UnityEngine.Mathf.Abs(__state)
                             || !(UnityEngine.Mathf.Sign(target) == UnityEngine.Mathf.Sign(__state));
            float tempo = __instance.steerRate * (returning ? ReturnRate : UnityEngine.Mathf.Lerp(1f, TopSpeedRate, ease));
            float angle = UnityEngine.Mathf.MoveTowards(__state, target, tempo * UnityEngine.Time.deltaTime);
            __instance.CurrentSteerAngle = angle;
            // Writing both keeps the next frame's prefix reading this angle.
            __instance.lastFrameSteerAngle = angle;
        }
    }
}
