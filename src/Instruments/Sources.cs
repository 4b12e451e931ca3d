using Chassis.Api;
using Chassis.Vehicles;
using Chassis.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Chassis.Instruments
{
    /// <summary>
    /// Where a gauge gets its value from, by name, with the unit it reads in.
    /// Displayed speeds are Speed_Kmh times DisplayFactor; mph divides that by
    /// KmPerMile.
    /// </summary>
    internal static class Sources
    {
        /// <summary>
        /// Every displayed speed and every odometer distance is multiplied by this. A Speed_Kmh of
        /// 50 reads 70 km/h, which shows as about 43.5 mph.
        /// </summary>
        internal const float DisplayFactor = 1.4f;
        internal const float KmPerMile = 1.609344f;
        private const float IdleRpm = 800f;
        private const float MaxRpm = 6000f;

        // The SpeedUnit preference, set by LoadSetting.
        internal static bool Mph;

        internal sealed class Def
        {
            internal string Name;
            internal string Unit;
            internal System.Func<LandVehicle, GaugeReading> Read;
            internal bool Custom;
        }

        /// <summary>
        /// Names ignore case, so "Speed" is the built-in "speed" and Register cannot get round the
        /// built-in check by changing case.
        /// </summary>
        private static readonly Dictionary<string, Def> _defs =
            new Dictionary<string, Def>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the names whose read has thrown, so the error is logged once. Register and Reset
        /// clear entries, and after that a name can log again.
        /// </summary>
        private static readonly HashSet<string> _failed =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        static Sources()
        {
            // The lambda reads Mph on every call, so a change of unit applies from the next read.
            Add("speed", "km/h or mph (the SpeedUnit setting)", v => Ok(Kmh(v) / (Mph ? KmPerMile : 1f)));
            Add("speed_kmh", "km/h", v => Ok(Kmh(v)));
            Add("speed_mph", "mph", v => Ok(Kmh(v) / KmPerMile));
            Add("speed_raw", "km/h, signed, without the display factor", v => Ok(v.Speed_Kmh));
            Add("rpm", "revolutions per minute, 0 with nobody aboard", Rpm);
            Add("throttle", "-1 (reverse) to 1", v => Pedals.Throttle(v));
            Add("handbrake", "0 or 1", v => Pedals.Handbrake(v));
            Add("brake", "0 or 1", v => Ok(v.BrakesApplied ? 1f : 0f));
            Add("reverse", "0 or 1", v => Ok(v.IsReversing ? 1f : 0f));
            Add("lights", "0 or 1, the headlights", v =>
                v.lights != null ? Ok(v.lights.HeadlightsOn ? 1f : 0f) : GaugeReading.Invalid);
            // SideOf gives 2 for hazards. Only -1 and 1 pass through here, and any other value
            // reads 0.
            Add("indicator", "-1 left, 0 off, 1 right; 0 while the hazard lights flash",
                v => Ok(Mathf.Abs(Indicators.SideOf(v)) == 1 ? Indicators.SideOf(v) : 0f));
            Add("hazard", "0 or 1", v => Ok(Indicators.SideOf(v) == Indicators.Hazard ? 1f : 0f));
            // With hazards on, both sides are lit. Either side shows only while Indicators.Phase
            // is on.
            Add("indicator_left", "0 or 1, lit in the flash", v => Ok(Lit(v, -1) ? 1f : 0f));
            Add("indicator_right", "0 or 1, lit in the flash", v => Ok(Lit(v, +1) ? 1f : 0f));
            // A maximum angle near 0 would divide by almost nothing, so it reads 0 instead. 15
            // degrees out of 30 reads 0.5.
            Add("steer", "-1 full left to 1 full right", v =>
                Ok(v.ActualMaxSteeringAngle > 0.01f
                    ? Mathf.Clamp(v.CurrentSteerAngle / v.ActualMaxSteeringAngle, -1f, 1f) : 0f));
            Add("steer_deg", "degrees of the front wheels, right positive",
                v => Ok(v.CurrentSteerAngle));
            Add("clock", "game time as HHMM, e.g. 1730", v => Clock(out var t) ? Ok(t) : GaugeReading.Invalid);
            // The hour part uses integer division and the minutes are a fraction. 1730 gives 17 %
            // 12 = 5, plus 30 / 60 = 0.5, so 5.5.
            Add("clock_hours", "0 to 12, for an hour hand", v =>
                Clock(out var t) ? Ok(t / 100 % 12 + t % 100 / 60f) : GaugeReading.Invalid);
            Add("clock_minutes", "0 to 60, for a minute hand", v =>
                Clock(out var t) ? Ok(t % 100) : GaugeReading.Invalid);
            Add("odometer", "km or miles (the SpeedUnit setting)", v => Odometer.Read(v, false, Mph));
            Add("odometer_km", "km", v => Odometer.Read(v, false, false));
            Add("trip", "km or miles (the SpeedUnit setting)", v => Odometer.Read(v, true, Mph));
            Add("trip_km", "km", v => Odometer.Read(v, true, false));
            Add("occupied", "0 or 1, anyone aboard (players or NPCs)", v => Ok(v.IsOccupied ? 1f : 0f));
            Add("driver", "0 or 1, someone at the wheel (a player or an NPC)",
                v => Ok(HasDriver(v) ? 1f : 0f));
        }

        /// <summary>
        /// Custom stays false, so every name added here is a built-in that Register refuses.
        /// </summary>
        private static void Add(string name, string unit, System.Func<LandVehicle, GaugeReading> read) =>
            _defs[name] = new Def { Name = name, Unit = unit, Read = read };

        private static GaugeReading Ok(float v) => new GaugeReading(v, true);

        // -- vehicle values, shared with the watchers ------------------------

        internal static float Kmh(LandVehicle v) => Mathf.Abs(v.Speed_Kmh) * DisplayFactor;

        private static bool Lit(LandVehicle v, int side)
        {
            var s = Indicators.SideOf(v);
            return Indicators.Phase && (s == side || s == Indicators.Hazard);
        }

        // Someone at the wheel: DriverPlayer is a player driving it,
        // OccupantNPCs[0] is an NPC driving it.
        internal static bool HasDriver(LandVehicle v)
        {
            if (v.DriverPlayer != null) return true;
            var npcs = v.OccupantNPCs;
            return npcs != null && npcs.Length > 0 && npcs[0] != null;
        }

        /// <summary>
        /// TopSpeed at or below 1 falls back to 60. At 30 km/h with full throttle the fraction is
        /// 0.5 and the kick is 0.175, so the reading is 800 + 5200 * 0.675 = 4310.
        /// </summary>
        private static GaugeReading Rpm(LandVehicle v)
        {
            if (!v.IsOccupied) return Ok(0f);
            var top = v.TopSpeed > 1f ? v.TopSpeed : 60f;
            var fraction = Mathf.Clamp01(Mathf.Abs(v.Speed_Kmh) / top);
            var throttle = Pedals.Throttle(v);
            // Above idle, spinning the engine without the wheels turning raises it.
            var kick = throttle.Valid ? Mathf.Abs(throttle.Value) * (1f - fraction) * 0.35f : 0f;
            return Ok(IdleRpm + (MaxRpm - IdleRpm) * Mathf.Clamp01(fraction + kick));
        }

        /// <summary>
        /// This is false until the TimeManager exists, so the clock gauges read invalid rather than
        /// 0000.
        /// </summary>
        private static bool Clock(out int hhmm)
        {
            hhmm = 0;
            if (!NetworkSingleton<TimeManager>.InstanceExists) return false;
            hhmm = NetworkSingleton<TimeManager>.Instance.CurrentTime;
            return true;
        }

        // -- custom sources, registered by other mods ------------------------

        // A value defined in one place, read by every gauge that names it.
        // The function takes the vehicle a gauge is fitted to and returns a
        // number on the gauge's own scale, or any NaN / Infinity to mean the
        // value could not be read - that gauge reads as invalid, which is what
        // every built-in does when its part is missing. A built-in name is
        // refused; a custom name that is already taken is replaced.
        internal static void Register(string name, System.Func<LandVehicle, float> read)
        {
            if (string.IsNullOrEmpty(name)) throw new System.ArgumentException("a gauge source needs a name");
            if (read == null) throw new System.ArgumentNullException("read");
            if (_defs.TryGetValue(name, out var existing) && !existing.Custom)
                throw new System.ArgumentException("'" + name + "' is a built-in gauge source");
            // The wrapper turns NaN or Infinity into Invalid. An exception from read is left to
            // the catch in Read.
            _defs[name] = new Def { Name = name, Unit = "set by a mod", Custom = true,
                Read = v => { var x = read(v);
                    return float.IsNaN(x) || float.IsInfinity(x) ? GaugeReading.Invalid : new GaugeReading(x, true); } };
            // A replacement logs its own first failure.
            _failed.Remove(name);
            Core.Log.Msg("[Gauges] source '" + name + "' registered by a mod.");
        }

        // For a mod turning a source off while staying loaded. Built-ins refuse.
        internal static bool Remove(string name)
        {
            // Dictionary throws on a null key, so null is mapped before the lookup.
            if (!_defs.TryGetValue(name ?? string.Empty, out var d) || !d.Custom) return false;
            _defs.Remove(name);
            Core.Log.Msg("[Gauges] source '" + name + "' removed.");
            return true;
        }

        /// <summary>
        /// This is the live collection. Enumerating it while Register or Remove runs throws.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Def> All => _defs.Values;

        internal static bool Exists(string name) => !string.IsNullOrEmpty(name) && _defs.ContainsKey(name);

        // -- public -----------------------------------------------------------

        internal static GaugeReading Read(LandVehicle v, string name)
        {
            if (v == null || string.IsNullOrEmpty(name) || !_defs.TryGetValue(name, out var d))
                return GaugeReading.Invalid;
            // A failed source is still called on every read and reads invalid each time it throws.
            // Only the first failure per name is logged.
            try { return d.Read(v); }
            catch (System.Exception e)
            {
                // Logged once per source.
                if (_failed.Add(name))
                    Core.Log.Error("[Gauges] source '" + name + "' failed on " + Registry.Name(v) +
                        ", it reads as not valid from now on: " + e);
                return GaugeReading.Invalid;
            }
        }

        // -- the speed unit --------------------------------------------------
        //
        // A MelonPreferences entry, held as "kmh" or "mph"; anything else is
        // km/h.

        /// <summary>Read the SpeedUnit preference.</summary>
        internal static void LoadSetting()
        {
            try
            {
                // If the entry is not present yet, it is created with "kmh".
                var entry = MelonPreferences.CreateCategory("Chassis")
                    .CreateEntry("SpeedUnit", "kmh",
                        "Speed unit", "kmh or mph: the speedometer and the odometer in the cars.");
                // Case and spaces are ignored, so " MPH " counts as mph.
                var value = (entry.Value ?? string.Empty).Trim().ToLowerInvariant();
                Mph = value == "mph";
                if (value != "mph" && value != "kmh")
                    Core.Log.Warning("[Gauges] SpeedUnit '" + entry.Value + "' is neither kmh nor mph - km/h it is.");
                Core.Log.Msg("[Gauges] speeds in " + (Mph ? "mph" : "km/h") + " (preference SpeedUnit).");
            }
            catch (System.Exception e)
            {
                // A broken preference must not stop the gauges. Default = km/h.
                Mph = false;
                Core.Log.Warning("[Gauges] reading the SpeedUnit preference failed - speeds stay in km/h: " + e.Message);
            }
        }

        /// <summary>
        /// Only the failure log is cleared. Built-in and registered sources stay.
        /// </summary>
        internal static void Reset() { _failed.Clear(); }
    }
}
