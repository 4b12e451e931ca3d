/*
 * Tracks four cockpit states per vehicle and raises a watch event whenever one of them flips. Tick
 * packs headlights, brake, reverse and driver into a bit mask for each registered vehicle and
 * compares it with the mask stored from the previous tick. Only the bits that differ raise events,
 * each carrying the new state. The stored masks are dropped while nobody listens and pruned for
 * vehicles that are no longer registered. In both cases a vehicle seen again starts over with a
 * silent baseline. Reset clears the stored masks.
 */
using System;
using System.Collections.Generic;
using Chassis.Api;
using Chassis.Vehicles;
using WelteNia.Compat;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Instruments;

// Reports the semantic cockpit edges the mods react to, without doing anything about
// them. Polled every tick while somebody listens: the game fires no events for its
// switches, so the four states are read and compared instead.
internal static class Watch
{
    /// <summary>
    /// Bit flags combined into one int per vehicle; together they span 0 to 15.
    /// </summary>
    private const int Lights = 1, Brake = 2, Reverse = 4, Driver = 8;

    /// <summary>
    /// Instance ID to the mask read on the previous tick; a missing key means the next read is only
    /// a baseline.
    /// </summary>
    private static readonly Dictionary<int, int> _last = new();
    /// <summary>
    /// Reused scratch list of stale keys, so pruning allocates nothing per tick.
    /// </summary>
    private static readonly List<int> _gone = new();
    // Refilled every tick and never dropped.
    private static readonly HashSet<int> _seen = new();

    internal static void Tick()
    {
        // Clearing while nobody listens means a listener added later gets baselines, not stale
        // edges from long ago.
        if (!ChassisApi.HasDrivingWatchers) {
            if (_last.Count > 0) _last.Clear();
            return;
        }

        _seen.Clear();
        foreach (LandVehicle lv in Registry.All) if (lv != null) {
            int key = lv.GetInstanceID();
            _seen.Add(key);

            var v = (lv.lights != null && lv.lights.HeadlightsOn ? Lights : 0)
                | (lv.BrakesApplied ? Brake : 0)
                | (lv.IsReversing ? Reverse : 0)
                | (Sources.HasDriver(lv) ? Driver : 0);

            if (!_last.TryGetValue(key, out int prev)) {
                // The first sighting is the baseline: switches are already in place when
                // a vehicle comes into view, and reporting them would be a lie.
                _last[key] = v;
                continue;
            }
            if (prev == v) continue;
            _last[key] = v;

            // The XOR keeps only the changed bits. For example, prev 9 (Lights|Driver) and v 8
            // (Driver) give diff 1, so only a Lights event is raised, carrying false.
            int diff = prev ^ v;
            if ((diff & Lights) != 0) ChassisApi.RaiseWatch(DrivingWatch.Lights, lv, (v & Lights) != 0);
            if ((diff & Brake) != 0) ChassisApi.RaiseWatch(DrivingWatch.Brake, lv, (v & Brake) != 0);
            if ((diff & Reverse) != 0) ChassisApi.RaiseWatch(DrivingWatch.Reverse, lv, (v & Reverse) != 0);
            if ((diff & Driver) != 0) ChassisApi.RaiseWatch(DrivingWatch.Driver, lv, (v & Driver) != 0);
        }

        // Drop vehicles that left or despawned, so it comes back with a fresh baseline.
        if (_last.Count == _seen.Count) return;
        // Every seen key was written into _last above, so equal counts mean no stale key. Keys are
        // collected first because removing from a Dictionary while enumerating it throws.
        _gone.Clear();
        foreach (KeyValuePair<int, int> kv in _last) if (!_seen.Contains(kv.Key)) _gone.Add(kv.Key);
        foreach (int id in _gone) _last.Remove(id);
    }

    /// <summary>
    /// Forgets all baselines, so the next Tick reports nothing and only records states.
    /// </summary>
    internal static void Reset() => _last.Clear();
}
