using System;
using System.Collections.Generic;
using MelonLoader.Utils;
using Newtonsoft.Json;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
namespace Chassis.Api;

/// <summary>
/// A bolt-on tuning part for a land vehicle.
/// </summary>
public sealed class TuningPart
{
    /// <summary>Its id.</summary>
    public string Id;

    /// <summary>Which slot it fills.</summary>
    public string Slot;

    /// <summary>Its shown name.</summary>
    public string Label;

    /// <summary>What it costs.</summary>
    public int Price;

    /// <summary>Builds its object for a vehicle; null for a part with none.</summary>
    public Func<LandVehicle, GameObject> Build;

    /// <summary>The handling it changes; null for a part with none.</summary>
    public TuningStats Stats;

    /// <summary>Whether it fits a cab of this code: a part with nothing to build, or a wheel, fits any when it lists none; others only the listed ones.</summary>
    public bool FitsCode(string code) =>
        Build == null || string.Equals(Slot, "wheels", StringComparison.OrdinalIgnoreCase)
            ? Fits == null || Fits.Count == 0 || (code != null && Fits.ContainsKey(code))
            : code != null && Fits != null && Fits.ContainsKey(code);

    /// <summary>Where this part sits on that cab; null if not listed.</summary>
    public PartFit FitFor(string code) => code != null && Fits != null && Fits.TryGetValue(code, out var f) ? f : null;

    /// <summary>Where this part goes on each cab, by the cab's code, ignoring case.</summary>
    public Dictionary<string, PartFit> Fits = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Where one part sits on one cab.</summary>
public sealed class PartFit
{
    /// <summary>Its position.</summary>
    public Vector3 Position;

    /// <summary>Its rotation and scale.</summary>
    public Vector3 Rotation, Scale = Vector3.one;

    /// <summary>Regions cut away.</summary>
    public List<Bounds> Cut = new();

    /// <summary>Cab renderers hidden while this part's fitted.</summary>
    public List<string> Hide = new();
}
