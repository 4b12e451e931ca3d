using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Chassis.Api;
using Chassis.Vehicles;

namespace Chassis.Vehicles
{
    /// <summary>
    /// Headlights switch on when a vehicle is being driven in the dark, and off
    /// again when it parks - or when the night is over.
    ///
    /// Host only.
    /// </summary>
    internal static class AutoLights
    {
        private const int OnFrom = 1730;
        private const int OffFrom = 600;
        private const float CheckEvery = 1f;
        private const float MovingKmh = 3f;
        // A parked driven one keeps its lights this long after night (or after the
        // window runs out) unless it is locked - the gap where its owner got out.
        private const float AfterglowSeconds = 60f;

        private static float _next;
        private static bool _warned;

        private static readonly Dictionary<int, bool> Wanted = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> WasDriven = new Dictionary<int, bool>();
        private static readonly Dictionary<int, float> GlowUntil = new Dictionary<int, float>();

        internal static void Tick()
        {
            if (!Net.ChassisNet.IsHost) return;

            float now = Time.time;
            // Checked once per second, not every frame; Reset sets _next to 0 so the first tick in
            // a new world checks at once.
            if (now < _next) return;
            _next = now + CheckEvery;
            if (!NetworkSingleton<TimeManager>.InstanceExists)
            {
                // Warn once per wait; _warned clears as soon as the clock exists, so a later loss
                // of the clock warns again.
                if (!_warned) Core.Log.Warning("[Lights] no clock yet - automatic headlights wait.");
                _warned = true;
                return;
            }
            _warned = false;
            // The range crosses midnight: from 1730 through to 600 the next morning counts as
            // night.
            bool night = NetworkSingleton<TimeManager>.Instance.IsCurrentTimeWithinRange(OnFrom, OffFrom);

            foreach (var lv in Registry.Profiled)
            {
                if (lv == null) continue;
                if (!(ChassisApi.For(lv)?.AutoLights ?? false)) continue;
                int key = lv.GetInstanceID();
                // Occupied, autopilot driving, or moving faster than 3 km/h in either direction
                // all count as driven.
                bool driven = lv.IsOccupied || lv.Agent != null && lv.Agent.AutoDriving || Mathf.Abs(lv.Speed_Kmh) > MovingKmh;
                // Afterglow must run for every vehicle each check, even in daytime, so WasDriven
                // stays current.
                bool glow = Afterglow(lv, key, now, night, driven);
                bool want = night && (driven || glow);
                bool had;
                // Lights are switched only when the wanted state changes, so a driver's manual
                // switching holds until the next change.
                if (!Wanted.TryGetValue(key, out had) || had != want)
                {
                    Wanted[key] = want;
                    Apply(lv, want, night, driven, glow);
                }
            }
        }

        // True while a driven vehicle that just parked at night is still allowed
        // to light up: until the minute is up, or until it is locked.
        private static bool Afterglow(LandVehicle lv, int key, float now, bool night, bool driven)
        {
            bool was;
            WasDriven.TryGetValue(key, out was);
            // Store the new state first; the earlier value tells whether this is the check where
            // the vehicle stopped.
            WasDriven[key] = driven;
            if (driven) { GlowUntil.Remove(key); return false; }
            if (was && night)
            {
                // Only the check where driving stops starts the minute; later parked checks only
                // test whether it ended.
                GlowUntil[key] = now + AfterglowSeconds;
                Core.Log.Msg("[Lights] " + Registry.Name(lv) + " parked at night - headlights stay on for " + AfterglowSeconds.ToString("0") + " s or until it is locked.");
            }
            float until;
            if (!GlowUntil.TryGetValue(key, out until)) return false;
            // Day ends the glow before a lock or the timer does; a vehicle with no fleet entry
            // counts as unlocked.
            string why = !night ? "the day broke"
                       : Fleet.For(lv)?.Locked ?? false ? "it was locked"
                       : now >= until ? "the minute is up"
                       : null;
            if (why == null) return true;
            GlowUntil.Remove(key);
            Core.Log.Msg("[Lights] " + Registry.Name(lv) + " afterglow ends: " + why + ".");
            return false;
        }

        private static void Apply(LandVehicle lv, bool on, bool night, bool driven, bool glow)
        {
            var lights = lv.lights;
            if (lights == null) { Core.Log.Warning("[Lights] " + Registry.Name(lv) + " has no lights to switch."); return; }
            // Already in the wanted state: nothing to set and nothing to log.
            if (lights.HeadlightsOn == on) return;
            try
            {
                lights.HeadlightsOn = on;
                Core.Log.Msg("[Lights] " + Registry.Name(lv) + " headlights " + (on ? "on" : "off") + " (" + (night ? "night" : "day") + ", " + (driven ? "driven" : glow ? "afterglow" : "parked") + ").");
            }
            catch (Exception e) { Core.Log.Error("[Lights] switching the headlights of " + Registry.Name(lv) + " failed: " + e.Message); }
        }

        internal static void Reset()
        {
            Wanted.Clear();
            WasDriven.Clear();
            GlowUntil.Clear();
            _next = 0f;
            _warned = false;
        }
    }
}
