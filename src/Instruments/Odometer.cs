using Chassis.Api;
using Chassis.Net;
using Chassis.Vehicles;
using Il2CppScheduleOne.Vehicles;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Chassis.Instruments
{
    /// <summary>
    /// Kilometres driven, per vehicle. The host integrates the distance
    /// between two observations of every tracked car, times the display
    /// factor, so the mileage reads on the same scale as the speedometer, and
    /// sends the figures to the clients once a second. A jump of 30 metres or
    /// more, such as a teleport, does not count.
    /// </summary>
    internal static class Odometer
    {
        private const float SendEvery = 1f;
        private const float TeleportMetres = 30f;

        private static readonly Dictionary<int, Vector3> _last = new Dictionary<int, Vector3>();
        private static float _nextSend;

        // -- clients ----------------------------------------------------------

        internal static GaugeReading Read(LandVehicle v, bool trip, bool miles)
        {
            // This reads invalid when the vehicle has no network id or its figures are not yet
            // known.
            var c = Store.Of(v);
            if (c == null || !c.Known) return GaugeReading.Invalid;
            var km = trip ? c.Trip : c.Odo;
            return new GaugeReading((float)(miles ? km / Sources.KmPerMile : km), true);
        }

        // -- host -------------------------------------------------------------

        internal static void Tick()
        {
            if (!ChassisNet.IsHost) return;
            foreach (var v in Registry.All)
            {
                if (v == null) continue;
                var id = Ids.Of(v);
                if (id < 0) continue;
                // Seed must run before any distance is added, because it overwrites Odo and Trip.
                Store.Seed(v, id); // first sight after a load: take the saved mileage
                var p = v.transform.position;
                if (_last.TryGetValue(id, out var before))
                {
                    var d = Vector3.Distance(before, p);
                    // Steps of 0.5 mm or less are ignored as jitter. A 10 m step adds 10 * 1.4 /
                    // 1000 = 0.014 km.
                    if (d > 0.0005f && d < TeleportMetres)
                    {
                        var c = Store.Of(id);
                        var km = d * Sources.DisplayFactor / 1000.0;
                        c.Odo += km;
                        c.Trip += km;
                    }
                }
                // The position is stored even after a jump, so counting resumes from the new spot.
                _last[id] = p;
            }
            // Unscaled time keeps the figures going out when the game's time scale is 0.
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + SendEvery;
            Broadcast(false);
        }

        /// <summary>Send the figures that moved since the last broadcast, or all of them.</summary>
        internal static void Broadcast(bool all)
        {
            var sb = new StringBuilder();
            foreach (var kv in Store.All)
            {
                var c = kv.Value;
                // The threshold is 0.001 km, which is 1 m on either figure.
                if (!all && Math.Abs(c.Odo - c.SentOdo) < 0.001 && Math.Abs(c.Trip - c.SentTrip) < 0.001) continue;
                c.SentOdo = c.Odo;
                c.SentTrip = c.Trip;
                if (sb.Length > 0) sb.Append(';');
                // Records are "id,odo,trip" separated by ';', to three decimals (metres). OnOdo
                // parses exactly this form.
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(c.Odo.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                  .Append(c.Trip.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (sb.Length == 0) return;
            ChassisNet.ToAll("odo", sb.ToString());
        }

        // -- clients ----------------------------------------------------------

        internal static void OnOdo(string payload)
        {
            // The host holds the real figures and must not overwrite them with its own broadcast.
            if (ChassisNet.IsHost) return;
            foreach (var one in (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = one.Split(',');
                if (p.Length < 3 ||
                    !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ||
                    !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var odo) ||
                    !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var trip))
                { Core.Log.Warning("[Instruments] unreadable odometer '" + one + "' skipped."); continue; }
                // An id not seen before gets a new cab here.
                var c = Store.Of(id);
                c.Odo = odo; c.Trip = trip; c.Known = true;
            }
        }

        // -- the trip button --------------------------------------------------

        /// <summary>
        /// Zero one vehicle's trip. Host only - it is the host that holds the
        /// figures and the host that must tell the rest. <paramref name="why"/>
        /// is the log line's reason, e.g. "button".
        /// </summary>
        internal static void HostResetTrip(LandVehicle v, string why)
        {
            var c = Store.Of(v);
            if (c == null) { Core.Log.Warning("[Instruments] trip reset for a vehicle without a network id - ignored."); return; }
            c.Trip = 0;
            // This also makes a trip that was already 0 go out.
            c.SentTrip = -1; // send it even if the next second's number rounds the same
            Core.Log.Msg("[Instruments] trip of " + Registry.Name(v) + " reset (" + why + ").");
            Broadcast(false);
        }

        /// <summary>
        /// After this the next tick counts no distance, since there is no earlier position to
        /// compare with.
        /// </summary>
        internal static void Reset() { _last.Clear(); _nextSend = 0; }
    }
}
