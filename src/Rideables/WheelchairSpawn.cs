using UnityEngine;
using HarmonyLib;
using Chassis.Compat;
using Chassis.Net;
using Il2CppFishNet;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Rideables
{
    // Spawning and despawning the wheelchair at runtime. Host-authoritative: the vehicle is a
    // networked object, so it only exists once the server has spawned it, and the host decides when.
    internal static class WheelchairSpawn
    {
        // Instantiates the hull and spawns it server-side. Returns null, logged, when this is not the
        // host or the hull was never built.
        internal static LandVehicle Spawn(Vector3 position, Quaternion rotation, string why)
        {
            // On a client, Spawn gives back null and nothing is created.
            if (!InstanceFinder.IsServer)
            {
                Core.Log.Warning("[Wheelchair] spawn asked on a client (" + why + ") - only the host spawns.");
                return null;
            }
            LandVehicle prefab = WheelchairType.Prefab;
            if (prefab == null)
            {
                Core.Log.Error("[Wheelchair] spawn failed (" + why + "): the hull was never built.");
                return null;
            }

            GameObject go = Object.Instantiate(prefab.gameObject, position, rotation);
            go.name = "ChassisWheelchair";
            // The instance is switched on before Spawn, so the server spawns an active object.
            go.SetActive(true); // the prefab stays inactive; the instance runs
            // No owner is given, so the server owns the chair.
            InstanceFinder.ServerManager.Spawn(go, null, default);

            LandVehicle lv = go.GetComponent<LandVehicle>();
            Core.Log.Msg("[Wheelchair] spawned at " + position.ToString("F2") + " yaw " + rotation.eulerAngles.y.ToString("F0")
                + " as net " + Ids.Of(lv) + " (" + why + ").");
            return lv;
        }

        internal static void Despawn(LandVehicle lv, string why)
        {
            if (lv == null) return;
            if (!InstanceFinder.IsServer)
            {
                Core.Log.Warning("[Wheelchair] despawn asked on a client (" + why + ").");
                return;
            }
            // The id is read before the despawn, while the object still has it.
            int id = Ids.Of(lv);
            Interop.Despawn(lv.gameObject);
            Core.Log.Msg("[Wheelchair] despawned net " + id + " (" + why + ").");
        }

        // The frame's own Start, run on the real instance (host and clients alike).
        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.Start))]
        private static class BuildLookOnStart
        {
            private static void Postfix(LandVehicle __instance)
            {
                if (!WheelchairType.Is(__instance)) return;
                // Each step has its own try, so one step failing does not stop the others.
                try { WheelchairModel.Build(__instance); }
                catch (System.Exception e) { Core.Log.Error("[Wheelchair] building the look failed: " + e); }
                try { Push.AddHandles(__instance); }
                catch (System.Exception e) { Core.Log.Error("[Wheelchair] adding the push handles failed: " + e); }
                try
                {
                    // A wheelchair has no reason to be moved by the weather.
                    EnvironmentHandler.UnregisterWeatherEntity(__instance.Cast<IWeatherEntity>());
                    Core.Log.Msg("[Wheelchair] net " + Ids.Of(__instance) + " left the weather updates.");
                }
                catch (System.Exception e) { Core.Log.Error("[Wheelchair] leaving the weather updates failed: " + e); }
            }
        }
    }
}
