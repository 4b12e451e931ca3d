using Chassis.Net;
using Chassis.Vehicles;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Vehicles;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Chassis.Instruments
{
    /// <summary>The cockpit's memory: two odometers and the switch positions.</summary>
    internal static class Store
    {
        internal const string FileName = "Chassis.instruments";

        /// <summary>
        /// One vehicle's odometer, trip and switch positions.
        /// </summary>
        internal sealed class Cab
        {
            internal double Odo;
            internal double Trip;
            // True once this vehicle's figures are known - loaded from the save
            // or written by the server. A vehicle that is neither reads its
            // cockpit gauges as not valid rather than as 0.
            internal bool Known;
            internal readonly Dictionary<string, float> Controls =
                new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // What the clients were last told, so a broadcast only goes out when
            // a number actually moved.
            internal double SentOdo = -1, SentTrip = -1;
        }

        // Network id -> cab. On a client it is filled from the host's broadcasts.
        private static readonly Dictionary<int, Cab> _byId = new Dictionary<int, Cab>();
        // Figures read from the save but not yet bound to a vehicle: GUID string -> cab.
        private static readonly Dictionary<string, Cab> _fromFile = new Dictionary<string, Cab>();
        // The ids a save has already been applied to.
        private static readonly HashSet<int> _seeded = new HashSet<int>();
        private static string _loadedFrom;

        internal static Cab Of(LandVehicle v)
        {
            var id = Ids.Of(v);
            return id < 0 ? null : Of(id);
        }

        internal static Cab Of(int id)
        {
            // On the host a new cab is known at once and counts from 0 km. On a client it stays
            // unknown until a broadcast brings its figures.
            if (!_byId.TryGetValue(id, out var c)) _byId[id] = c = new Cab { Known = ChassisNet.IsHost };
            return c;
        }

        /// <summary>
        /// First time a tracked vehicle is seen after the save is loaded, take
        /// its figures from the file - keyed by vehicle GUID.
        /// </summary>
        internal static void Seed(LandVehicle v, int id)
        {
            // With no save folder the id is not marked, so a later tick tries again.
            if (_seeded.Contains(id) || SavePath() == null) return;
            _seeded.Add(id);
            EnsureLoaded();
            // The id is marked as seeded before this check, so a vehicle that isn't owned is never
            // looked up again.
            if (!v.IsPlayerOwned) return; // the file only ever holds those - no entry, no figures
            var key = v.GUID.ToString();
            if (!_fromFile.TryGetValue(key, out var c)) return;
            var mine = Of(id); // created if this vehicle has no cab yet
            mine.Odo = c.Odo;
            mine.Trip = c.Trip;
            mine.Known = true;
            foreach (var kv in c.Controls) mine.Controls[kv.Key] = kv.Value;
            // Removing the record stops Save from writing this GUID twice.
            _fromFile.Remove(key);
            Core.Log.Msg("[Instruments] " + Registry.Name(v) + ": " + mine.Odo.ToString("F1", CultureInfo.InvariantCulture) +
                " km, trip " + mine.Trip.ToString("F1", CultureInfo.InvariantCulture) + " km, " +
                mine.Controls.Count + " switch state(s) from the save.");
        }

        // -- save ------------------------------------------------------------

        /// <summary>
        /// One line per saved cockpit: guid|odo|trip|control=value,control=value.
        /// Owned vehicles only.
        /// </summary>
        private static string SavePath()
        {
            if (!Singleton<LoadManager>.InstanceExists) return null;
            var folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            return string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null : Path.Combine(folder, FileName);
        }

        internal static void EnsureLoaded()
        {
            var path = SavePath();
            // The file is read once per save folder, and switching to another save reads its own
            // file.
            if (path == null || path == _loadedFrom) return;
            _loadedFrom = path;
            _fromFile.Clear();
            if (!File.Exists(path)) { Core.Log.Msg("[Instruments] no Chassis.instruments in this save yet."); return; }
            try
            {
                var n = 0;
                foreach (var line in File.ReadAllLines(path))
                {
                    var f = line.Split('|');
                    // Lines with fewer than three fields or an empty GUID are skipped. An
                    // unreadable number leaves that figure at 0, because TryParse writes 0 on
                    // failure.
                    if (f.Length < 3 || f[0].Length == 0) continue;
                    var c = new Cab { Known = true };
                    double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Odo);
                    double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Trip);
                    if (f.Length > 3)
                        foreach (var kv in f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var i = kv.IndexOf('=');
                            // i > 0 rejects pairs with an empty name. A value that doesn't parse
                            // drops only that pair.
                            if (i > 0 && float.TryParse(kv.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) c.Controls[kv.Substring(0, i)] = v;
                        }
                    // If a GUID appears twice, the later line wins.
                    _fromFile[f[0]] = c; n++;
                }
                Core.Log.Msg("[Instruments] loaded " + n + " cockpit record(s) from " + path + ".");
            }
            catch (Exception e) { Core.Log.Error("[Instruments] could not read " + path + ", odometers start at 0: " + e.Message); }
        }

        /// <summary>
        /// Host only. Writes the figures of every owned vehicle, plus the
        /// records from the file that no vehicle has claimed yet.
        /// </summary>
        internal static void Save()
        {
            if (!ChassisNet.IsHost) return;
            var path = SavePath();
            if (path == null) { Core.Log.Warning("[Instruments] no save folder - odometers and switches stay in memory."); return; }
            // Save runs this first, so records not yet claimed are on hand and get written back.
            EnsureLoaded(); // so the unclaimed records are kept
            try
            {
                var sb = new StringBuilder();
                var n = 0;
                // Owned vehicles only: an NPC traffic car that despawns would
                // carry its mileage with it.
                foreach (var v in Registry.All)
                    if (v != null && v.IsPlayerOwned)
                    {
                        var id = Ids.Of(v);
                        // Owned vehicles with no cab yet write no line.
                        if (id >= 0 && _byId.TryGetValue(id, out var c)) { Line(sb, v.GUID.ToString(), c); n++; }
                    }
                // Loaded but never spawned this session: keep them, a save taken
                // now must not forget them.
                foreach (var kv in _fromFile) Line(sb, kv.Key, kv.Value);
                // The whole file is replaced. Any record not in _byId or _fromFile is gone after
                // this.
                File.WriteAllText(path, sb.ToString());
                Core.Log.Msg("[Instruments] saved " + n + " cockpit(s) to " + path + ".");
            }
            catch (Exception e) { Core.Log.Error("[Instruments] could not write " + path + ": " + e.Message); }
        }

        private static void Line(StringBuilder sb, string guid, Cab c)
        {
            // "R" writes the double so that it parses back to the same value on load.
            sb.Append(guid).Append('|').Append(c.Odo.ToString("R", CultureInfo.InvariantCulture))
              .Append('|').Append(c.Trip.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            var first = true;
            foreach (var kv in c.Controls)
            { if (!first) sb.Append(','); first = false; sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("R", CultureInfo.InvariantCulture)); }
            sb.Append('\n');
        }

        internal static IEnumerable<KeyValuePair<int, Cab>> All => _byId;
        /// <summary>
        /// _loadedFrom is cleared so the next EnsureLoaded reads the file again.
        /// </summary>
        internal static void Reset() { _byId.Clear(); _fromFile.Clear(); _seeded.Clear(); _loadedFrom = null; }
    }
}
