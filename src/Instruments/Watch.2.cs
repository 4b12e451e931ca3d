using Chassis.Api;
using Chassis.Vehicles;
using Il2CppScheduleOne.Vehicles;
using System;
using System.Collections.Generic;

namespace Chassis.Instruments
{
    /// <summary>
    /// Notices when a vehicle's headlights, brakes, reverse gear or driver
    /// change and raises the matching Chassis.Api watcher for it. It reads
    /// game state, owns nothing, and touches no audio or screen. It stays idle
    /// as long as no watcher is attached.
    /// </summary>
    internal static class Watch
    {
        /// <summary>
        /// Bit flags packed into one int per vehicle.
        /// </summary>
        private const int Lights = 1, Brake = 2, Reverse = 4, Driver = 8;
        private static readonly Dictionary<int, int> _last = new Dictionary<int, int>();
        private static readonly List<int> _gone = new List<int>();
        private static readonly HashSet<int> _seen = new HashSet<int>();

        internal static void Tick()
        {
            if (!ChassisApi.HasDrivingWatchers)
            {
                if (_last.Count > 0) _last.Clear(); // forget, so a fresh watcher does not miss the transition
                return;
            }
            _seen.Clear();
            foreach (var v in Registry.All)
            {
                if (v == null) continue;
                // Entries are keyed by instance id rather than network id, so vehicles without a
                // network id are watched too.
                var id = v.GetInstanceID();
                _seen.Add(id);
                int now = ((v.lights != null && v.lights.HeadlightsOn) ? Lights : 0)
                    | (v.BrakesApplied ? Brake : 0) | (v.IsReversing ? Reverse : 0)
                    | (Sources.HasDriver(v) ? Driver : 0);
                if (!_last.TryGetValue(id, out var before)) { _last[id] = now; continue; } // first sight: nothing to compare with
                if (before == now) continue;
                _last[id] = now;
                // XOR leaves only the bits that changed, and each changed bit is raised with its
                // new state.
                int flip = before ^ now;
                if ((flip & Lights) != 0) ChassisApi.RaiseWatch(Watcher.Lights, v, (now & Lights) != 0);
                if ((flip & Brake) != 0) ChassisApi.RaiseWatch(Watcher.Brake, v, (now & Brake) != 0);
                if ((flip & Reverse) != 0) ChassisApi.RaiseWatch(Watcher.Reverse, v, (now & Reverse) != 0);
                if ((flip & Driver) != 0) ChassisApi.RaiseWatch(Watcher.Driver, v, (now & Driver) != 0);
            }
            // Every seen id was just put in _last, so equal counts mean no entry is stale.
            if (_last.Count == _seen.Count) return;
            _gone.Clear();
            foreach (var kv in _last) if (!_seen.Contains(kv.Key)) _gone.Add(kv.Key);
            foreach (var id in _gone) _last.Remove(id);
        }

        internal static void Reset() { _last.Clear(); }
    }
}
