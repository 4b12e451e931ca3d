using System.Collections.Generic;
using Chassis.Api;
using Chassis.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Vehicles
{
    /// <summary>
    /// The vehicles the game knows about, and those of them that have a profile.
    /// The lists are refreshed once a second.
    /// </summary>
    internal static class Registry
    {
        /// <summary>
        /// Measured in unscaled time, so a paused or slowed game still refreshes.
        /// </summary>
        private const float RefreshSeconds = 1f;

        private static readonly List<LandVehicle> _all = new();
        private static readonly List<LandVehicle> _profiled = new();
        private static readonly HashSet<int> _alive = new();
        private static readonly List<LandVehicle> _unlisted = new();
        private static float _next;
        private static bool _warned;

        internal static List<LandVehicle> All => _all;

        // The vehicles that have a profile.
        internal static List<LandVehicle> Profiled => _profiled;

        // Makes the next Tick refresh the lists.
        internal static void Touch() => _next = 0f;

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + RefreshSeconds;

            // Both lists are cleared before the manager check, so with no manager every caller
            // sees empty lists.
            _all.Clear();
            _profiled.Clear();
            if (!NetworkSingleton<VehicleManager>.InstanceExists)
            {
                if (!_warned) Core.Log.Warning("[Vehicles] no vehicle manager yet - horn, indicators and parts wait.");
                _warned = true;
                return;
            }
            // Cleared once the manager exists, so a later loss of it warns again.
            _warned = false;

            Il2CppSystem.Collections.Generic.List<LandVehicle> list = NetworkSingleton<VehicleManager>.Instance.AllVehicles;
            _alive.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                LandVehicle lv = list[i];
                if (lv == null) continue;
                _all.Add(lv);
                _alive.Add(lv.GetInstanceID());

                if (ChassisApi.For(lv) != null) _profiled.Add(lv);
            }

            // The assignments are pruned against the vehicles still alive; the vehicles they hand back that
            // are not in the manager's list still count.
            _unlisted.Clear();
            // Assignments whose vehicle id is not in _alive are pruned; vehicles handed back in
            // _unlisted are added to the lists as well.
            ChassisApi.PruneAssignments(_alive, _unlisted);
            foreach (LandVehicle lv in _unlisted)
            {
                _all.Add(lv);
                if (ChassisApi.For(lv) != null) _profiled.Add(lv);
            }
        }

        internal static LandVehicle ById(int id)
        {
            // A negative id never matches a vehicle here.
            if (id < 0) return null;
            foreach (LandVehicle lv in _all)
                if (lv != null && Ids.Of(lv) == id) return lv;
            // Not in the lists since the last refresh: look it up by its id.
            return Ids.Find<LandVehicle>(id);
        }

        internal static string Name(LandVehicle v)
            => v != null ? $"{v.vehicleCode} net {Ids.Of(v)}" : "a vehicle that is gone";

        internal static void Reset()
        {
            _all.Clear();
            _profiled.Clear();
            _next = 0f;
            _warned = false;
        }
    }
}
