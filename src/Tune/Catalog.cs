using System;
using System.Collections.Generic;
using Chassis.Api;
using static Chassis.Core;

namespace Chassis.Tune;

/// <summary>
/// The parts tuning offers, keyed by id: the built-in stages for engine, brakes, transmission,
/// suspension, turbo and tyres. Any part can be replaced under its id, or added: a part's stats
/// reach the running car through the tuning scope, and a part with a model is a model that has
/// to be fitted to the bodies it is meant for.
/// </summary>
internal static class Catalog
{
    /// <summary>
    /// Ids compare without regard to case, so "Engine_1" and "engine_1" are one part and
    /// registering either replaces the other.
    /// </summary>
    private static readonly Dictionary<string, TuningPart> _parts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set before the stages are added, so the built-in parts are loaded once, on the first read,
    /// register or remove.
    /// </summary>
    private static bool _builtIn;

    internal static TuningPart Get(string id)
    {
        EnsureBuiltIn();
        // A null or empty id returns null rather than throwing, as the dictionary would on a null
        // key.
        return !string.IsNullOrEmpty(id) && _parts.TryGetValue(id, out var part) ? part : null;
    }

    internal static IEnumerable<TuningPart> All
    {
        // A copy, so a Changed handler that registers or removes while a caller is walking the
        // list does not break that walk.
        get { EnsureBuiltIn(); return new List<TuningPart>(_parts.Values); }
    }

    /// <summary>Adds a part, or replaces one that is already there by the same id.</summary>
    internal static void Register(TuningPart part)
    {
        if (part == null) throw new ArgumentNullException(nameof(part));
        if (string.IsNullOrEmpty(part.Id)) throw new ArgumentException("a tuning part needs an id");
        if (string.IsNullOrEmpty(part.Slot)) throw new ArgumentException("tuning part '" + part.Id + "' needs a slot");
        // Id and slot are checked as one string, so a bad character in either fails with both
        // shown.
        foreach (var ch in part.Id + part.Slot)
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.')
                throw new ArgumentException("tuning part ids and slots are letters, digits, '_', '-' and '.': "
                    + part.Id + " / " + part.Slot);
        // Built-ins load first, so a part registered under a built-in id replaces that stage
        // rather than being overwritten by it later.
        EnsureBuiltIn();
        var replaced = _parts.ContainsKey(part.Id);
        _parts[part.Id] = part;
        Log.Msg("[Tuning] part '" + part.Id + "' " + (replaced ? "replaced" : "registered")
            + ": slot " + part.Slot + ", " + (part.Build != null ? "model" : "no model") + ", "
            + (part.Stats != null ? part.Stats.ToString() : "no stats") + ", "
            + (part.Fits == null || part.Fits.Count == 0 ? "any car" : string.Join("/", part.Fits.Keys)) + ".");
        Raise(part.Id);
    }

    /// <summary>
    /// Fires when parts come into being or go away, with their id. Tuning's list is already open
    /// when a part mod registers a moment late (they load in unknown order), so a screen showing
    /// one has to notice rather than hope.
    /// </summary>
    internal static event Action<string> Changed;

    /// <summary>
    /// Takes a part out. Cars that carry it keep it until re-tuned and show their stock part.
    /// </summary>
    internal static bool Remove(string id)
    {
        EnsureBuiltIn();
        // An empty id and an unknown id both end up here, logged and answered with false.
        if (string.IsNullOrEmpty(id) || !_parts.Remove(id))
        {
            Log.Warning("[Tuning] remove: no part '" + id + "' is registered.");
            return false;
        }
        Log.Msg("[Tuning] part '" + id + "' removed; cars that carry it show their stock part until it is registered again.");
        Raise(id);
        return true;
    }

    private static void Raise(string id)
    {
        // Reading the event into a local is not needed here because nothing on this path
        // unsubscribes between the check and the call.
        if (Changed == null) return;
        // One listener throwing must not take the registration calling it down with it, nor keep
        // the listeners after it from hearing of the change.
        foreach (Action<string> handler in Changed.GetInvocationList())
            try { handler(id); }
            catch (Exception e) { Log.Error("[Tuning] a part change handler failed for '" + id + "': " + e); }
    }

    private static void EnsureBuiltIn()
    {
        if (_builtIn) return;
        _builtIn = true;
        // Each stat is a multiplier on the stock value, 1.10 being ten percent up; RideHeight is
        // an offset, -0.02 lowering by two centimetres.
        Stage("engine_1", "engine", "Engine Tune 1", 1500, new TuningStats { Torque = 1.10f, EnginePitch = 1.03f });
        Stage("engine_2", "engine", "Engine Tune 2", 3500, new TuningStats { Torque = 1.20f, EnginePitch = 1.06f });
        Stage("engine_3", "engine", "Engine Tune 3", 7000, new TuningStats { Torque = 1.35f, EnginePitch = 1.10f });
        Stage("brakes_1", "brakes", "Street Brakes", 1000, new TuningStats { Brake = 1.20f });
        Stage("brakes_2", "brakes", "Sport Brakes", 2000, new TuningStats { Brake = 1.40f });
        Stage("brakes_3", "brakes", "Race Brakes", 4000, new TuningStats { Brake = 1.60f });
        Stage("transmission_1", "transmission", "Street Transmission", 1500, new TuningStats { Gearing = 1.10f });
        Stage("transmission_2", "transmission", "Sport Transmission", 3000, new TuningStats { Gearing = 1.20f });
        Stage("transmission_3", "transmission", "Race Transmission", 5000, new TuningStats { Gearing = 1.30f });
        Stage("suspension_1", "suspension", "Lowered Suspension", 1000, new TuningStats { RideHeight = -0.02f, Spring = 1.10f, Damper = 1.10f });
        Stage("suspension_2", "suspension", "Street Suspension", 2000, new TuningStats { RideHeight = -0.04f, Spring = 1.20f, Damper = 1.20f });
        Stage("suspension_3", "suspension", "Sport Suspension", 3500, new TuningStats { RideHeight = -0.06f, Spring = 1.30f, Damper = 1.30f });
        Stage("suspension_4", "suspension", "Competition Suspension", 5000, new TuningStats { RideHeight = -0.08f, Spring = 1.40f, Damper = 1.40f });
        Stage("turbo", "turbo", "Turbo Tuning", 5000, new TuningStats { Torque = 1.15f, EnginePitch = 1.05f });
        Stage("tyres_drift", "tyres", "Drift Tyres", 1500, new TuningStats { Grip = 0.70f });
    }

    /// <summary>
    /// Writes straight to the dictionary, so built-ins skip the checks, the log line and Changed.
    /// </summary>
    private static void Stage(string id, string slot, string label, int price, TuningStats stats)
        => _parts[id] = new TuningPart { Id = id, Slot = slot, Label = label, Price = price, Stats = stats };
}
