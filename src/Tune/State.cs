/*
 * Keeps each car's tuning as case-insensitive key/value sets keyed by network id, with a separate
 * preview layer and a per-id version counter that moves on every commit, preview change or drop.
 * Committed changes land only through OnTune, OnTunes or the host's Seed, and each of these bumps
 * the version and raises the API tuning event, so watchers can compare Version() instead of the
 * dictionaries. Tick throttles itself to once a second on unscaled time, so it can be called every
 * frame. Encode and Parse share one text format for the wire and the save file. Reset forgets
 * everything, including which save was read, so the next EnsureLoaded reads the file again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Tune
{
    // ==================================================================
    //  The shared tuning.
    //
    //  CLIENT
    //      asks the host (req.tune), never applies directly.
    //
    //  HOST
    //      checks who owns the car (a car somebody else paid for does not get
    //      repainted by a guest), checks the value is one we understand
    //      (Check), and tells everybody with "tune". Every machine, the host
    //      included, writes the change down in OnTune.
    //
    //  JOINING
    //      the host replays the tuning of every car with "tunes" (HostReplay)
    //      - tunes (plural) for the whole set, tune (singular) for one change.
    //
    //      On the host the tuning in the save is keyed to the car's GUID, not
    //      to the network id. Tick() seeds each player-owned car FROM THE SAVE
    //      the first time it sees it, and sends it to the others.
    //
    //  LEAVING
    //      the host writes the tuning of every player-owned car, by GUID, to a
    //      file in the save folder (Save), together with what was read from
    //      the file and has not found its car yet.
    //
    //  A preview is drawn over the tuning on this machine only, and is never
    //  sent or saved.
    // ==================================================================
    internal static class State
    {
        // The name of the tuning file in the save folder.
        internal const string FileName = "Chassis.tuning";
        // The key that clears every other key of a car.
        internal const string ClearAll = "*";
        /// <summary>
        /// The committed tuning per network id. Sets are created by Writable with
        /// OrdinalIgnoreCase, so "Paint" and "paint" are the same key, and only Tick removes a
        /// whole entry.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, string>> _byId
            = new Dictionary<int, Dictionary<string, string>>();
        // A live tuning: drawn over what is there WITHOUT replacing it and
        // without saying a word to anybody. When the preview ends the car's
        // own tuning is shown again.
        private static readonly Dictionary<int, Dictionary<string, string>> _preview
            = new Dictionary<int, Dictionary<string, string>>();

        // How many versions a car's tuning has had, so a watcher can tell
        // that it has changed.
        private static readonly Dictionary<int, int> _versions = new Dictionary<int, int>();

        // The tuning read from the save, by vehicle GUID, waiting for its car.
        private static readonly Dictionary<string, Dictionary<string, string>> _fromFile
            = new Dictionary<string, Dictionary<string, string>>();
        // Per net id, seeded from the save once. See Seed().
        private static readonly HashSet<int> _seeded = new HashSet<int>();
        /// <summary>
        /// Ids that have been in the registry on some tick. Tick drops tuning only for ids in this
        /// set, so a "tune" for a car that has not registered here yet is kept until the car
        /// appears.
        /// </summary>
        private static readonly HashSet<int> _seenAlive = new HashSet<int>();
        // Per-tick scratch, cleared rather than reallocated.
        private static readonly HashSet<int> _alive = new HashSet<int>();
        /// <summary>
        /// The ids to drop are gathered here first because _byId cannot be changed while its keys
        /// are being enumerated.
        /// </summary>
        private static readonly List<int> _gone = new List<int>();
        // Read-only, returned where nothing is tuned. Shared, never mutated.
        private static readonly Dictionary<string, string> Empty
            = new Dictionary<string, string>();
        // Which save has been read into _fromFile, so we read it once and not
        // every time the path is asked for.
        private static string _loadedFrom;
        /// <summary>
        /// Unscaled time keeps the tick running when the game's time scale is zero. Reset sets it
        /// to 0 so the next Tick runs at once.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// A negative id means no network id, and it gets the shared Empty set. Callers must not
        /// write into the result; writes go through Writable.
        /// </summary>
        internal static Dictionary<string, string> Of(int id)
            => id >= 0 && _byId.TryGetValue(id, out var s) ? s : Empty;

        internal static Dictionary<string, string> Of(LandVehicle v) => Of(Net.Ids.Of(v));

        /// <summary>
        /// Null means the key is unset. OnTune never stores an empty value, so a cleared key also
        /// reads as null here.
        /// </summary>
        internal static string Get(LandVehicle v, string key)
            => Of(v).TryGetValue(key, out var s) ? s : null;

        // ---- the look you are given ---------------------------------------
        //
        // Of() is the tuning the car actually is. Shown() is that tuning with
        // the preview laid over it, or the very dictionary Of() returns when
        // there is no preview.

        internal static Dictionary<string, string> Shown(int id)
        {
            // Example: own {paint=ff0000}, preview {paint=00ff00} gives a copy holding
            // paint=00ff00. After Preview("*") and then Preview("paint","00ff00"), the preview is
            // {*="", paint=00ff00}, and the shown set holds only paint.
            var own = Of(id);
            // With no preview, the caller gets the committed set itself and no copy is made.
            if (id < 0 || !_preview.TryGetValue(id, out var p) || p.Count == 0)
                return own;
            // "*" in a preview means: start from the stock car, and lay only
            // the other keys of the preview over it. An empty value removes
            // the key.
            var shown = p.ContainsKey("*")
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(own, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in p)
            {
                // The "*" marker only chooses the starting point and never appears in the result.
                if (kv.Key == "*") continue;
                if (kv.Value.Length == 0) shown.Remove(kv.Key);
                else shown[kv.Key] = kv.Value;
            }
            // When a preview exists, a new dictionary is built on every call, so the result is not
            // tied to either layer.
            return shown;
        }

        /// <summary>
        /// Returns null for a key that is unset or hidden by the preview.
        /// </summary>
        internal static string GetShown(LandVehicle v, string key)
            => Shown(Net.Ids.Of(v)).TryGetValue(key, out var s) && s.Length > 0 ? s : null;

        /// <summary>
        /// A preview holding only the "*" marker still counts, because it shows the stock car.
        /// </summary>
        internal static bool HasPreview(LandVehicle v)
            => _preview.TryGetValue(Net.Ids.Of(v), out var p) && p.Count > 0;

        // Draw one tuning over a car for this machine's eyes only. Nothing is
        // sent and nothing is written down, so ending it is a local job - see
        // EndPreview().
        internal static bool Preview(LandVehicle v, string key, string value, string why)
        {
            if (v == null) { Core.Log.Warning($"[Tuning] {why}: no vehicle given - ignored."); return false; }
            // Null is treated as the empty value, which means remove the key.
            value = value ?? string.Empty;
            // The same check as Request, so a preview never shows a value the host would refuse.
            var bad = Check(v, key, value);
            if (bad != null) { Core.Log.Warning($"[Tuning] {why} on {Vehicles.Registry.Name(v)}: {key} = '{value}' refused, {bad}."); return false; }
            var id = Net.Ids.Of(v);
            // Previews are keyed by network id, so a car without one cannot be previewed.
            if (id < 0) { Core.Log.Warning($"[Tuning] {why}: {v.vehicleCode} has no network id yet - ignored."); return false; }
            if (!_preview.TryGetValue(id, out var p)) _preview[id] = p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The clear key first wipes the earlier preview keys. It is then stored with its empty
            // value as the marker that Shown looks for.
            if (key == ClearAll) p.Clear();
            p[key] = value;
            // Bumped even though _byId does not change, so watchers repaint the previewed look.
            Bump(id);
            Core.Log.Msg($"[Tuning] {Vehicles.Registry.Name(v)}: preview {(key == ClearAll ? "of the stock car" : $"{key} = '{value}'")} ({why}).");
            return true;
        }

        // End a preview, for one key or all of them. The car's own tuning is
        // already the thing underneath, so the car comes back the moment this
        // returns. Returns whether there was one to end.
        internal static bool EndPreview(LandVehicle v, string key, string why)
        {
            if (v == null) { Core.Log.Warning($"[Tuning] {why}: no vehicle given - ignored."); return false; }
            var id = Net.Ids.Of(v);
            // With no preview, or an empty one, there is nothing to end and the version stays the
            // same.
            if (!_preview.TryGetValue(id, out var p) || p.Count == 0) return false;
            // With a null key everything ends, and the count is known to be positive after the
            // check above. Ending only "*" lays the other preview keys back over the car's own
            // tuning.
            var gone = key == null ? p.Count > 0 : p.Remove(key);
            if (key == null) _preview.Remove(id);
            // A key that was not in the preview changes nothing, so there is no bump.
            if (!gone) return false;
            Bump(id);
            Core.Log.Msg($"[Tuning] {Vehicles.Registry.Name(v)}: preview {(key == null ? "ended" : $"of {key} ended")} ({why}).");
            return true;
        }

        /// <summary>
        /// Ids never touched read as 0. Tick bumps on a drop and never removes the counter, so a
        /// car that later reuses the id gets a version its watchers have not seen.
        /// </summary>
        internal static int Version(int id)
            => _versions.TryGetValue(id, out var n) ? n : 0;

        /// <summary>
        /// Creates the case-insensitive set on the first write to an id.
        /// </summary>
        private static Dictionary<string, string> Writable(int id)
        {
            if (!_byId.TryGetValue(id, out var s))
                _byId[id] = s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return s;
        }

        private static void Bump(int id) => _versions[id] = Version(id) + 1;

        // ---- the asking side (client) -------------------------------------

        // Ask the host for one change. On the host itself the change is set
        // directly.
        internal static bool Request(LandVehicle v, string key, string value, string why)
        {
            if (v == null) { Core.Log.Warning($"[Tuning] {why}: no vehicle given - ignored."); return false; }
            value = value ?? string.Empty;
            var bad = Check(v, key, value);
            if (bad != null) { Core.Log.Warning($"[Tuning] {why} on {Vehicles.Registry.Name(v)}: {key} = '{value}' refused, {bad}."); return false; }
            var id = Net.Ids.Of(v);
            if (id < 0) { Core.Log.Warning($"[Tuning] {why}: {v.vehicleCode} has no network id yet - ignored."); return false; }
            // On the host the request skips the network and goes straight to HostSet.
            if (Net.ChassisNet.IsHost) return HostSet(v, key, value, why);
            // The local player's code goes with the request because the host uses it for the
            // ownership check in HostRequest.
            var code = Vehicles.Fleet.MyCode();
            if (code.Length == 0) { Core.Log.Warning($"[Tuning] {why}: the local player does not exist yet - not sent."); return false; }
            // The fields arrive in the order HostRequest takes them: vehicle id in invariant
            // digits, player code, key, value. True here means sent, not applied; the car changes
            // only when "tune" comes back.
            Net.ChassisNet.ToHost("req.tune", id.ToString(CultureInfo.InvariantCulture), code, key, value);
            Core.Log.Msg($"[Tuning] asked the host to set {key} = '{value}' on {Vehicles.Registry.Name(v)} ({why}).");
            return true;
        }

        // ---- the host's side ----------------------------------------------

        internal static void HostRequest(int vehicle, string player, string key, string value)
        {
            // The id is looked up in the host's own registry.
            var v = Vehicles.Registry.ById(vehicle);
            if (v == null) { Core.Log.Warning($"[Tuning] {player} asked to tune net {vehicle}, which is not here - dropped."); return; }
            if (!Vehicles.Fleet.IsOwner(v, player))
            {
                Core.Log.Msg($"[Tuning] {player} does not own {Vehicles.Registry.Name(v)} - {key} refused.");
                return;
            }
            // The host checks again with its own catalog and sounds rather than relying on the
            // sender's check.
            var bad = Check(v, key, value);
            if (bad != null) { Core.Log.Warning($"[Tuning] {player}: {key} = '{value}' on {Vehicles.Registry.Name(v)} refused, {bad}."); return; }
            HostSet(v, key, value, $"asked by {player}");
        }

        // The one place the host's shell changes its mind. Broadcasting here,
        // rather than having the caller broadcast, is what keeps a change the
        // host accepted from one of its own players identical to one a peer
        // requested: same number of messages, same order.
        internal static bool HostSet(LandVehicle v, string key, string value, string why)
        {
            var id = Net.Ids.Of(v);
            if (id < 0) { Core.Log.Warning($"[Tuning] {Vehicles.Registry.Name(v)} has no network id - {key} not set."); return false; }
            // Unset keys read as null, so an empty value is compared as null. Example: key unset,
            // value "" counts as unchanged and no message goes out. The clear key always goes out.
            if (key != ClearAll && Get(v, key) == (value.Length == 0 ? null : value))
            {
                Core.Log.Msg($"[Tuning] {Vehicles.Registry.Name(v)}: {key} is already '{value}'.");
                return true;
            }
            Core.Log.Msg($"[Tuning] {Vehicles.Registry.Name(v)}: {(key == ClearAll ? "everything back to stock" : $"{key} = '{value}'")} ({why}).");
            // _byId is not written here. The host's copy changes when this broadcast reaches its
            // own OnTune, like on every other machine.
            Net.ChassisNet.ToAll("tune", id.ToString(CultureInfo.InvariantCulture), key, value);
            return true;
        }

        // ---- everybody else -----------------------------------------------

        internal static void OnTune(int id, string key, string value)
        {
            // Creates the set even for a car not registered here yet, so the change waits for it.
            var s = Writable(id);
            if (key == ClearAll) s.Clear();
            else if (string.IsNullOrEmpty(value)) s.Remove(key);
            else s[key] = value;
            Bump(id);
            // The host has already logged this change in HostSet.
            if (!Net.ChassisNet.IsHost)
                Core.Log.Msg($"[Tuning] net {id}: {(key == ClearAll ? "back to stock" : $"{key} = '{value}'")}.");
            // The key is passed on so listeners can redo just that part. The clear key tells them
            // to redo everything.
            Api.ChassisApi.RaiseTuning(Vehicles.Registry.ById(id), key);
        }

        internal static void OnTunes(int id, string payload)
        {
            // The host handed this out (Seed, HostReplay) and IS the source -
            // a second copy of it coming back round the network would only
            // repaint the same numbers a frame later.
            if (Net.ChassisNet.IsHost) return;
            // The whole set is replaced rather than merged, so keys the host no longer has
            // disappear here too.
            var s = Writable(id);
            s.Clear();
            Parse(payload, s);
            Bump(id);
            Core.Log.Msg($"[Tuning] net {id}: {s.Count} tuning key(s) from the host.");
            // The clear key is raised because the whole set may have changed.
            Api.ChassisApi.RaiseTuning(Vehicles.Registry.ById(id), ClearAll);
        }

        // Send the known tuning of every car to everybody.
        internal static void HostReplay()
        {
            int sent = 0;
            foreach (var kv in _byId)
            {
                // Cars with nothing tuned send nothing.
                if (kv.Value.Count == 0) continue;
                Net.ChassisNet.ToAll("tunes", kv.Key.ToString(CultureInfo.InvariantCulture), Encode(kv.Value));
                sent++;
            }
            Core.Log.Msg($"[Tuning] replayed the tuning of {sent} car(s).");
        }

        // ---- what a value has to be ---------------------------------------

        internal static string Check(LandVehicle v, string key, string value)
        {
            // Returns null when the pair is accepted, otherwise a reason that the callers put in
            // their log lines.
            if (string.IsNullOrEmpty(key)) return "no key";
            if (key == ClearAll)
            {
                return value.Length == 0 ? null : "the clear key takes no value";
            }
            // Keeping '=', ';' and '|' out of keys lets Parse split each entry at its first '='
            // and the file line at its first '|'.
            foreach (var c in key)
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-'))
                    return "keys are letters, digits, '_', '.' and '-'";

            // ';' separates entries, '|' separates the GUID in the file, and a line break
            // separates cars. An '=' in a value is fine because Parse splits at the first one.
            if (value.IndexOfAny(new[] { '|', ';', '\n', '\r' }) >= 0)
                return "a value may not contain '|', ';' or a line break";
            // An empty value is always accepted; it removes the key.
            if (value.Length == 0) return null;

            if (key.StartsWith("part.", StringComparison.OrdinalIgnoreCase))
            {
                // The text after "part." is the slot. Example: "part.wheels" gives slot "wheels",
                // and the named part must be registered for that slot and fit the car's code.
                var slot = key.Substring(5);
                var p = Catalog.Get(value);
                if (p == null) return "no part '" + value + "' is registered";
                if (!string.Equals(p.Slot, slot, StringComparison.OrdinalIgnoreCase))
                    return "'" + value + "' goes into slot " + p.Slot + ", not " + slot;
                if (!p.FitsCode(Api.ChassisApi.CodeOf(v)))
                    return "'" + value + "' does not fit a " + Api.ChassisApi.CodeOf(v);
                return null;
            }

            // Lowercased so these keys match case-insensitively, like the dictionaries.
            switch (key.ToLowerInvariant())
            {
                case "paint":
                case "paint2":
                case "rims":
                    return Values.Paint(value, out _, out _) ? null
                        : "expected RRGGBB,finish (finish: "
                        + string.Join(", ", Api.TuningFinish.All) + ")";
                case "xenon":
                case "smoke":
                    return Values.Rgb(value, out _) ? null : "expected RRGGBB";
                case "tint":
                    return Values.Rgba(value, out _) ? null : "expected RRGGBBAA";
                case "neon":
                    return Values.Neon(value, out _, out _) ? null
                        : "expected RRGGBB,sides with sides from f, b, l, r";
                case "horn":
                    return Vehicles.Sounds.Has(value) ? null
                        : "no sound '" + value + "' is registered";
            }
            return null;   // any other key is accepted as it is
        }

        // ---- the running world --------------------------------------------

        // Once a second: on the host, seed every car seen for the first time
        // from the save; everywhere, drop the tuning of cars that have gone.
        internal static void Tick()
        {
            // Runs at most once per second of unscaled time.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 1f;
            var all = Vehicles.Registry.All;
            // With an empty registry nothing is seeded and nothing is dropped.
            if (all.Count == 0) return;
            _alive.Clear();
            foreach (var v in all)
            {
                if (v == null) continue;
                var id = Net.Ids.Of(v);
                // A car without an id yet is skipped and picked up on a later tick.
                if (id < 0) continue;
                _alive.Add(id);
                _seenAlive.Add(id);
                if (Net.ChassisNet.IsHost) Seed(v, id);
            }
            _gone.Clear();
            // Only ids seen before and missing now are dropped.
            foreach (var id in _byId.Keys)
                if (_seenAlive.Contains(id) && !_alive.Contains(id))
                    _gone.Add(id);
            foreach (var id in _gone)
            {
                _byId.Remove(id);
                _preview.Remove(id);
                _seenAlive.Remove(id);
                // Clearing the seeded mark lets a new car that gets the same id be seeded from the
                // save again.
                _seeded.Remove(id);
                // Bumped so watchers of the id see that its tuning has gone.
                Bump(id);
                Core.Log.Msg($"[Tuning] net {id} is gone - its tuning is dropped.");
            }
        }

        // Give a player-owned car the tuning the save holds for its GUID,
        // once, and tell everybody.
        private static void Seed(LandVehicle v, int id)
        {
            // Without a save folder the car is not marked, so it is tried again next tick. Once
            // marked, a car that is not player-owned or has nothing saved is never tried again.
            if (_seeded.Contains(id) || SavePath() == null) return;
            _seeded.Add(id);
            EnsureLoaded();
            if (!v.IsPlayerOwned) return;
            var guid = v.GUID.ToString();
            if (!_fromFile.TryGetValue(guid, out var saved)) return;
            // Taken out of the leftovers so Save does not write this GUID twice and no other car
            // can claim it.
            _fromFile.Remove(guid);
            var s = Writable(id);
            // The saved set replaces whatever had already arrived for this id.
            s.Clear();
            foreach (var kv in saved) s[kv.Key] = kv.Value;
            Bump(id);
            Core.Log.Msg($"[Tuning] {Vehicles.Registry.Name(v)}: {s.Count} tuning key(s) from the save.");
            // The host's own OnTunes ignores this; it already wrote the set above.
            Net.ChassisNet.ToAll("tunes", id.ToString(CultureInfo.InvariantCulture), Encode(s));
            Api.ChassisApi.RaiseTuning(v, ClearAll);
        }

        private static string SavePath()
        {
            // Null means no loaded save or no folder, and every caller treats that as having no
            // save.
            if (!Singleton<LoadManager>.InstanceExists) return null;
            var folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                ? Path.Combine(folder, FileName)
                : null;
        }

        internal static void EnsureLoaded()
        {
            var path = SavePath();
            // Reads each save's file only once. A different path, such as another save, causes a
            // fresh read.
            if (path == null || path == _loadedFrom) return;
            // Recorded before reading, so a file that fails to read is not retried for the same
            // path.
            _loadedFrom = path;
            // Leftovers from the previous save must not be carried into this one.
            _fromFile.Clear();
            if (!File.Exists(path))
            {
                Core.Log.Msg("[Tuning] no Chassis.tuning in this save yet.");
                return;
            }
            try
            {
                int read = 0;
                foreach (var line in File.ReadAllLines(path))
                {
                    // Each line is "GUID|key=value;key=value". A line with no '|', or with nothing
                    // before it, is skipped.
                    var bar = line.IndexOf('|');
                    if (bar <= 0) continue;
                    var s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    Parse(line.Substring(bar + 1), s);
                    // A later line for the same GUID replaces an earlier one.
                    _fromFile[line.Substring(0, bar)] = s;
                    read++;
                }
                Core.Log.Msg($"[Tuning] loaded the tuning of {read} car(s) from {path}.");
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Tuning] could not read {path}, the cars stay stock: {e.Message}");
            }
        }

        // Write the tuning of every player-owned car, by GUID, and keep what
        // the file held for cars that have not turned up.
        internal static void Save()
        {
            // Only the host holds the authoritative tuning and the save.
            if (!Net.ChassisNet.IsHost) return;
            var path = SavePath();
            if (path == null)
            {
                Core.Log.Warning("[Tuning] no save folder - the tuning stays in memory.");
                return;
            }
            // Loads the leftovers first so that cars which have not turned up are written back,
            // not lost.
            EnsureLoaded();
            try
            {
                var sb = new StringBuilder();
                int written = 0;
                foreach (var v in Vehicles.Registry.All)
                {
                    if (v == null || !v.IsPlayerOwned) continue;
                    var id = Net.Ids.Of(v);
                    // Empty sets are not written, so a car reset to stock drops out of the file.
                    if (id < 0 || !_byId.TryGetValue(id, out var s) || s.Count == 0) continue;
                    sb.Append(v.GUID.ToString()).Append('|').Append(Encode(s)).Append('\n');
                    written++;
                }
                foreach (var kv in _fromFile)
                    sb.Append(kv.Key).Append('|').Append(Encode(kv.Value)).Append('\n');
                // The whole file is rewritten on each save.
                File.WriteAllText(path, sb.ToString());
                Core.Log.Msg($"[Tuning] saved the tuning of {written} car(s) to {path}.");
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Tuning] could not write {path}: {e.Message}");
            }
        }

        // ---- the wire and file format: key=value;key=value ----------------

        internal static string Encode(Dictionary<string, string> s)
        {
            // Example: {paint=05b0ff,chrome; horn=x} becomes "paint=05b0ff,chrome;horn=x", in the
            // dictionary's enumeration order.
            var sb = new StringBuilder();
            foreach (var kv in s)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        private static void Parse(string payload, Dictionary<string, string> into)
        {
            // Empty entries are dropped, so an empty payload or a trailing ';' adds nothing.
            foreach (var entry in (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = entry.IndexOf('=');
                // An entry with no '=', or with nothing before it, is logged and skipped.
                if (eq <= 0)
                {
                    Core.Log.Warning($"[Tuning] unreadable entry '{entry}' skipped.");
                    continue;
                }
                into[entry.Substring(0, eq)] = entry.Substring(eq + 1);
            }
        }

        /// <summary>
        /// The per-tick scratch sets need no reset because Tick clears them before each use.
        /// </summary>
        internal static void Reset()
        {
            _byId.Clear();
            _preview.Clear();
            _versions.Clear();
            _fromFile.Clear();
            _seeded.Clear();
            _seenAlive.Clear();
            _loadedFrom = null;
            _nextTick = 0f;
        }
    }
}
