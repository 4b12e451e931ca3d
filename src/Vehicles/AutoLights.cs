/*
 * On the host, at most once per second, decides for every profiled vehicle with AutoLights whether
 * its headlights should be on. They should be on only at night, while the vehicle is driven or
 * during the afterglow after it was left. Afterglow keeps the per-vehicle occupancy and deadline
 * state across checks. Apply writes the headlight state only when the decision changes, so a
 * manual switch in between stays until the next change. Reset clears all state for a fresh start.
 */
using System.Collections.Generic;
using Chassis.Api;
using Chassis.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Vehicles;

// Turns the headlights on while it is dark and the car is driven, off otherwise - host
// side, once per second over the registered cars with AutoLights set.
//
// Day and night is the game's clock: dark from 17:30 until 06:00.

internal static class AutoLights
{
    // Both in the game's hhmm time of day.
    private const int OnFrom = 1730, OffFrom = 600;

    // The state is only a spot check, so a second between reads is nothing to miss,
    // and a long parking spell must not pay per frame.
    private const float CheckEvery = 1f;

    // Below a crawl the speed is noise around zero, and a parked car must not blink.
    private const float MovingKmh = 3f;

    // For how long the headlights stay on after the driver left at night.
    private const float AfterglowSeconds = 60f;

    /// <summary>
    /// Time.time of the next allowed check; 0 lets the first Tick run at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Last decision per vehicle; lights are only written when it changes.
    /// </summary>
    private static readonly Dictionary<int, bool> Wanted = new();

    // Last check's occupancy per vehicle; a vehicle never seen counts as not driven.
    private static readonly Dictionary<int, bool> WasDriven = new();

    // Each vehicle's afterglow deadline in Time.time seconds, absent while it has none.
    private static readonly Dictionary<int, float> GlowUntil = new();

    /// <summary>
    /// Keeps the missing-clock warning to one line per absence; it is re-armed once the clock
    /// exists.
    /// </summary>
    private static bool _warned;

    internal static void Tick()
    {
        if (!ChassisNet.IsHost) return;
        float now = Time.time;
        if (now < _next) return;
        // The next check is scheduled before the clock test, so even while waiting the clock is
        // only tested once per second.
        _next = now + CheckEvery;

        // Before the campaign's clock exists (main menu, a load in progress) there is
        // nothing sensible to decide; the cars catch up on the next check once it does.
        if (!NetworkSingleton<TimeManager>.InstanceExists) {
            if (!_warned) Core.Log.Warning("[Lights] no clock yet - automatic headlights wait.");
            _warned = true;
            return;
        }
        _warned = false;
        bool night = NetworkSingleton<TimeManager>.Instance.IsCurrentTimeWithinRange(OnFrom, OffFrom);

        foreach (LandVehicle lv in Registry.Profiled) {
            if (lv == null) continue;
            var profile = ChassisApi.For(lv);
            if (profile == null || !profile.AutoLights) continue;
            int key = lv.GetInstanceID();

            // Any one of these is enough. For example, an empty car rolling at 4 km/h counts as
            // driven, while one at 2 km/h does not.
            bool driven = lv.IsOccupied
                          || (lv.Agent != null && lv.Agent.AutoDriving)
                          || Mathf.Abs(lv.Speed_Kmh) > MovingKmh;

            bool glow = Afterglow(lv, key, now, night, driven);

            // At night the headlights follow the vehicle: on while driven, and on for a
            // minute after the driver left (Afterglow).
            bool want = night && (driven || glow);
            // Wanted is updated before Apply, so a failed or skipped switch is not retried until
            // the decision changes again.
            if (Wanted.TryGetValue(key, out bool prev) && prev == want) continue;

            Wanted[key] = want;
            Apply(lv, want, night, driven, glow);
        }
    }

    // Tracks parkings and alightings across checks and returns whether this vehicle
    // is still in its afterglow.
    private static bool Afterglow(LandVehicle lv, int key, float now, bool night, bool driven)
    {
        // Occupancy is recorded before any early return, so the next check always compares against
        // this one.
        bool was = WasDriven.TryGetValue(key, out bool w) && w;
        WasDriven[key] = driven;

        // Driving again cancels any running afterglow.
        if (driven) { GlowUntil.Remove(key); return false; }

        // The driver has just left at night: the afterglow starts.
        if (was && night) {
            // Starts only on the driven-to-not-driven edge. Leaving at now = 100 sets the deadline
            // to 160, and a later check at 160 or after ends it.
            GlowUntil[key] = now + AfterglowSeconds;
            Core.Log.Msg($"[Lights] {Registry.Name(lv)} parked at night - headlights stay on for {AfterglowSeconds:0} s or until it is locked.");
        }

        // No deadline means no afterglow; this is the usual case for a parked car.
        if (!GlowUntil.TryGetValue(key, out float until)) return false;

        // Daybreak, locking the car or the end of the minute end the afterglow.
        string end = !night                 ? "the day broke"
                   : Fleet.For(lv) is { Locked: true } ? "it was locked"
                   : now >= until           ? "the minute is up"
                   : null;
        // The end reasons are tested in order, so by day "the day broke" is logged even if the car
        // is also locked.
        if (end == null) return true;

        GlowUntil.Remove(key);
        Core.Log.Msg($"[Lights] {Registry.Name(lv)} afterglow ends: {end}.");
        return false;
    }

    private static void Apply(LandVehicle lv, bool on, bool night, bool driven, bool glow)
    {
        VehicleLights lights = lv.lights;
        if (lights == null) { Core.Log.Warning($"[Lights] {Registry.Name(lv)} has no lights to switch."); return; }
        // Returns silently when the lights already match, so nothing is logged.
        if (lights.HeadlightsOn == on) return; // already there

        try {
            lights.HeadlightsOn = on;
            Core.Log.Msg($"[Lights] {Registry.Name(lv)} headlights {(on ? "on" : "off")} ({(night ? "night" : "day")}, {(driven ? "driven" : glow ? "afterglow" : "parked")}).");
        }
        catch (System.Exception e) { Core.Log.Error($"[Lights] switching the headlights of {Registry.Name(lv)} failed: {e.Message}"); }
    }

    /// <summary>
    /// Setting _next to 0 makes the next Tick check at once.
    /// </summary>
    internal static void Reset()
    {
        Wanted.Clear();
        WasDriven.Clear();
        GlowUntil.Clear();
        _next = 0f;
        _warned = false;
    }
}
