using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using Chassis.Interior;
using Chassis.Net;
using Chassis.Vehicles;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Tune;

/// <summary>
/// Driving state + the registry of loaded vehicles.
///
///   * Everything - driving stats, paint, parts, wheels, glow, smoke, window tint - is applied
///     from the shown state whenever that state's version changes.
///   * Paint and body cuts are RE-CHECKED every second, because the base interior rebuild and
///     the game's own vehicle pipelines run after the first apply.
/// </summary>
internal static class Apply
{
    private static float _nextVerify;
    private static int _epoch;
    private static bool _hooked;

    // -------------------------------------------------------- the registry --

    private static readonly Dictionary<int, Car> _cars = new();
    private static readonly List<int> _gone = new();
    private static readonly HashSet<string> _warned = new();

    internal static IEnumerable<Car> Cars => _cars.Values;

    /// <summary>The registry entry for a vehicle, made on first use. Never null for a live vehicle.</summary>
    internal static Car For(LandVehicle v)
    {
        if (v == null) return null;
        int key = v.GetInstanceID();
        // An entry whose vehicle object was destroyed (Unity null) is replaced rather than reused,
        // even though the instance id key matches.
        if (_cars.TryGetValue(key, out Car c) && c.V != null) return c;
        c = new Car { V = v, Id = Ids.Of(v), Code = ChassisApi.CodeOf(v) };
        _cars[key] = c;
        return c;
    }

    /// <summary>The registry entry, or null when the vehicle has never been tuned.</summary>
    internal static Car Find(LandVehicle v)
        => v != null && _cars.TryGetValue(v.GetInstanceID(), out Car c) && c.V != null ? c : null;

    /// <summary>Re-apply everything needed for every loaded vehicle whose shown tuning changed.</summary>
    internal static void Tick()
    {
        if (!_hooked)
        {
            _hooked = true;
            // Hooked once, lazily on the first tick. A catalogue change bumps the epoch passed to
            // parts and wheels and clears every Seen, so all registered cars re-apply on this same
            // tick.
            Catalog.Changed += id =>
            {
                _epoch++;
                foreach (Car car in _cars.Values) car.Seen = -1;
            };
        }
        foreach (LandVehicle v in Registry.All)
        {
            if (v == null) continue;
            int id = Ids.Of(v);
            if (id < 0) continue;
            int version = State.Version(id);
            Car c = Find(v);
            // Vehicles with no registry entry and an empty shown state are skipped, so stock cars
            // never get an entry.
            if (c == null && State.Shown(id).Count == 0) continue;   // nothing of ours on it
            c ??= For(v);
            // A changed network id means the shown state now comes from another key, so Seen is
            // cleared to force a full re-apply.
            if (c.Id != id) { c.Id = id; c.Seen = -1; }              // the vehicle joined or left a session
            // A code given by ChassisApi.Assign brings its own parts and paint targets, so the car
            // is re-applied from scratch on them.
            string code = ChassisApi.CodeOf(v);
            if (!string.Equals(c.Code, code, System.StringComparison.OrdinalIgnoreCase))
            { c.Code = code; c.PartsKey = ""; Paint.Retarget(c); }
            // Seen holds the last applied state version; -1 never matches, so it always triggers
            // All.
            if (c.Seen != version) { c.Seen = version; All(c); }
        }

        // Unscaled time keeps the one-second re-check going while the game is paused or slowed.
        if (Time.unscaledTime >= _nextVerify)
        {
            _nextVerify = Time.unscaledTime + 1f;
            Verify();
        }

        // Runs every frame after the re-applies, so chrome set by All this tick is seen at once.
        Shine.Tick();
    }

    /// <summary>Re-apply the whole tune of one vehicle from its shown state.</summary>
    internal static void All(Car c)
    {
        Dictionary<string, string> shown = State.Shown(c.Id);
        // Each step is wrapped on its own, so one failing part of the tune still lets the later
        // steps run.
        Step(c, "driving", () => Handling.Apply(c, StatsOf(c, shown)));
        Step(c, "paint",   () => Paint.Apply(c, Get(shown, "paint")));
        Step(c, "second paint", () => Paint.Apply2(c, Get(shown, "paint2")));
        // Chrome reflections stay on while either paint slot has the chrome finish.
        Step(c, "chrome reflections", () =>
            Shine.Set(c, IsChrome(Get(shown, "paint")) || IsChrome(Get(shown, "paint2"))));
        Step(c, "parts", () => Body.ApplyParts(c, shown, _epoch));
        Step(c, "wheels", () => Body.ApplyWheels(c, shown, _epoch));
        Step(c, "xenon",  () => Glow.Xenon(c, Get(shown, "xenon")));
        Step(c, "neon",   () => Glow.Neon(c, Get(shown, "neon")));
        Step(c, "tyre smoke", () => Glow.Smoke(c, Get(shown, "smoke")));
        Step(c, "window tint", () => Tint(c, Get(shown, "tint")));
    }

    private static void Step(Car c, string what, System.Action a)
    {
        try { a(); }
        catch (System.Exception ex)
        { Core.Log.Error("[Tuning] applying the " + what + " of " + Registry.Name(c.V) + " failed: " + ex); }
    }

    /// <summary>
    /// An empty value counts the same as a missing key: both come back null, which the steps treat
    /// as stock.
    /// </summary>
    private static string Get(Dictionary<string, string> s, string key)
        => s.TryGetValue(key, out string v) && v.Length > 0 ? v : null;

    private static bool IsChrome(string paint)
        => paint != null && Values.Paint(paint, out _, out string finish) && finish == "chrome";

    /// <summary>The catalogued parts a vehicle's shown state points at.</summary>
    internal static List<TuningPart> Parts(Car c, Dictionary<string, string> shown)
    {
        var parts = new List<TuningPart>();
        foreach (KeyValuePair<string, string> kv in shown)
        {
            // Only keys starting with "part." (any case) name parts; their value is the catalogue
            // id. Empty values mean a stock slot.
            if (!kv.Key.StartsWith("part.", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (kv.Value.Length == 0) continue;
            TuningPart p = Catalog.Get(kv.Value);
            if (p == null) { Warn(c, kv.Value, "is not registered on this peer - the slot stays stock"); continue; }
            if (!p.FitsCode(c.Code)) { Warn(c, kv.Value, "does not fit a " + c.Code + " - the slot stays stock"); continue; }
            parts.Add(p);
        }
        return parts;
    }

    private static void Warn(Car c, string part, string why)
    {
        // The key is id, part and reason together, so each warning prints once per vehicle until
        // Reset clears the set.
        if (_warned.Add(c.Id + "|" + part + "|" + why))
            Core.Log.Warning("[Tuning] " + Registry.Name(c.V) + ": part '" + part + "' " + why + ".");
    }

    /// <summary>Every fitted part's performance effect. Combining happens only here.</summary>
    internal static TuningStats StatsOf(Car c, Dictionary<string, string> shown)
    {
        // Starts null so a single part's stats go to Combine with no stock base; with no
        // stat-bearing parts a fresh TuningStats is returned.
        TuningStats stats = null;
        foreach (TuningPart p in Parts(c, shown))
            if (p.Stats != null) stats = TuningStats.Combine(stats, p.Stats);
        return stats ?? new TuningStats();
    }

    /// <summary>The shown window tint of a vehicle, or null.</summary>
    internal static Color? TintOf(LandVehicle v)
    {
        string t = State.GetShown(v, "tint");
        return t != null && Values.Rgba(t, out Color c) ? c : null;
    }

    /// <summary>
    /// Window tint. It is rebuilt through the vehicle's base interior (RetintVehicle), and when
    /// there is none it says so instead of pretending.
    /// </summary>
    private static void Tint(Car c, string value)
    {
        // Null maps to "", which matches the initial TintKey, so an untinted vehicle does no
        // retint on first apply.
        string v = value ?? "";
        if (v == c.TintKey) return;
        c.TintKey = v;
        // RetintVehicle reports false when there is no base interior; the warning then shows only
        // once per vehicle and only for a real tint.
        if (BaseInterior.RetintVehicle(c.V))
            Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": windows " + (value != null ? "tinted " + value : "back to the profile's tint") + ".");
        else if (value != null && !c.TintWarned)
        {
            c.TintWarned = true;
            Core.Log.Warning("[Tuning] " + Registry.Name(c.V) + " has no base interior with glass - the window tint " + value + " shows once one is built.");
        }
    }

    /// <summary>
    /// The periodic part of the tune: re-check the paint and the body cuts, and drop the
    /// registry entries of destroyed vehicles.
    /// </summary>
    private static void Verify()
    {
        // Dead keys are gathered first because removing from _cars while enumerating it would
        // throw.
        _gone.Clear();
        foreach (KeyValuePair<int, Car> kv in _cars)
        {
            Car c = kv.Value;
            // Unity's null check is true once the vehicle object is destroyed, so such entries are
            // dropped after the loop.
            if (c.V == null) { _gone.Add(kv.Key); continue; }
            try { Paint.Verify(c); }
            catch (System.Exception ex) { Core.Log.Error("[Tuning] checking the paint of " + Registry.Name(c.V) + " failed: " + ex.Message); }
            try { Body.VerifyCuts(c); }
            catch (System.Exception ex) { Core.Log.Error("[Tuning] checking the body cuts of " + Registry.Name(c.V) + " failed: " + ex.Message); }
        }
        foreach (int key in _gone)
        {
            // Handling keeps its own per-key state, which is dropped with the entry.
            Handling.Forget(key);
            _cars.Remove(key);
        }
    }

    /// <summary>One-vehicle dump for the console command.</summary>
    internal static string Describe(LandVehicle v)
    {
        int id = Ids.Of(v);
        Dictionary<string, string> all = State.Of(id);
        var lines = new List<string> { Registry.Name(v) + ": " + (all.Count > 0 ? all.Count + " tuning key(s)" : "stock") };
        foreach (KeyValuePair<string, string> kv in all) lines.Add("  " + kv.Key + " = " + kv.Value);
        // Lists only preview values that differ from or are missing in the vehicle's own state.
        if (State.HasPreview(v))
            foreach (KeyValuePair<string, string> kv in State.Shown(id))
                if (!all.TryGetValue(kv.Key, out string own) || own != kv.Value) lines.Add("  preview: " + kv.Key + " = " + kv.Value);
        Car c = Find(v);
        lines.Add("  driving: " + (c?.Stats != null ? c.Stats.ToString() : "stock"));
        return string.Join("\n", lines);
    }

    /// <summary>Scene unload - every vehicle object is about to die.</summary>
    internal static void Reset()
    {
        _cars.Clear();
        _warned.Clear();
        // Zero makes the first tick after the scene load run the re-check at once.
        _nextVerify = 0f;
        Handling.Reset();
        Body.Reset();
        Glow.Reset();
        Shine.Reset();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign on every locale; 1.23456 prints as
    /// "1.235", 2 as "2".
    /// </summary>
    internal static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The per-vehicle tuning record.</summary>
    internal sealed class Car
    {
        internal LandVehicle V;
        internal int Id;
        internal string Code;
        internal Handling.Stock Stock;
        internal TuningStats Stats;
        internal Material XenonStock;
        internal GameObject Neon;
        internal bool TintWarned;
        /// <summary>
        /// -1 matches no state version, so a new record always gets a full apply.
        /// </summary>
        internal int Seen = -1;
        internal string HandlingKey = "";
        internal readonly List<Paint.Slot> PaintSlots = new();
        internal string PaintKey = "";
        internal readonly List<Paint.Slot> Paint2Slots = new();
        internal string Paint2Key = "";
        internal string PartsKey = "";
        internal readonly List<GameObject> Built = new();
        internal readonly List<GameObject> Hidden = new();
        internal readonly List<Body.CutMesh> Cuts = new();
        internal List<Bounds> Boxes = new();
        internal string BoxesKey = "";
        internal string WheelsKey = "";
        internal readonly List<Body.WheelSwap> Wheels = new();
        internal string XenonKey = "";
        internal readonly List<KeyValuePair<Light, Color>> XenonLights = new();
        internal string NeonKey = "";
        internal string SmokeKey = "";
        internal readonly List<KeyValuePair<ParticleSystem, Color>> Smoke = new();
        internal string TintKey = "";
    }
}
