// Stand-in for the game's vehicle manager (Il2CppScheduleOne.Vehicles.VehicleManager): the prefab per vehicle code and the list of live vehicles.
using System;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles;

public class VehicleManager : NetworkSingleton<VehicleManager>
{
    /// Every live vehicle; a vehicle adds itself on Start and leaves on destruction.
    public Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles = new();
    internal Il2CppSystem.Collections.Generic.List<LandVehicle> VehiclePrefabs = new();

    /// World start: lists the prefab of each stock vehicle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        VehiclePrefabs.Clear();
        foreach (LandVehicle prefab in StockVehicles.Prefabs()) VehiclePrefabs.Add(prefab);
    }

    public LandVehicle GetVehiclePrefab(string vehicleCode)
    {
        for (int i = 0; i < VehiclePrefabs.Count; i++)
            if (VehiclePrefabs[i] != null && string.Equals(VehiclePrefabs[i].vehicleCode, vehicleCode, StringComparison.OrdinalIgnoreCase))
                return VehiclePrefabs[i];
        return null;
    }

    /// Server side: a new vehicle of that code, spawned on the network and listed; null for an unknown code.
    public LandVehicle SpawnAndReturnVehicle(string vehicleCode, Vector3 position, Quaternion rotation, bool playerOwned)
    {
        LandVehicle prefab = GetVehiclePrefab(vehicleCode);
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
        go.name = prefab.gameObject.name;
        LandVehicle lv = go.GetComponent<LandVehicle>();
        lv.IsPlayerOwned = playerOwned || prefab.SpawnAsPlayerOwned;
        InstanceFinder.ServerManager.Spawn(go, null, default);
        if (!AllVehicles.Contains(lv)) AllVehicles.Add(lv);
        return lv;
    }
}
