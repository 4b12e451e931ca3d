using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Api;

/// <summary>
/// How a part changes a vehicle's handling, as multipliers on its stock values. 1 is stock.
/// </summary>
public sealed class TuningStats
{
    /// <summary>Torque.</summary>
    public float Torque = 1f;

    /// <summary>Gearing.</summary>
    public float Gearing = 1f;

    /// <summary>Brake strength.</summary>
    public float Brake = 1f;

    /// <summary>Grip.</summary>
    public float Grip = 1f;

    /// <summary>Steering angle.</summary>
    public float Steer = 1f;

    /// <summary>Mass.</summary>
    public float Mass = 1f;

    /// <summary>Suspension spring.</summary>
    public float Spring = 1f;

    /// <summary>Suspension damper.</summary>
    public float Damper = 1f;

    /// <summary>Downforce.</summary>
    public float Downforce = 1f;

    /// <summary>Engine sound pitch.</summary>
    public float EnginePitch = 1f;

    /// <summary>Ride height change, in metres.</summary>
    public float RideHeight;

    /// <summary>Two sets together: multipliers multiplied, ride heights added.</summary>
    public static TuningStats Combine(TuningStats a, TuningStats b)
    {
        // Returns the other argument itself, not a copy. Changing the result can therefore change
        // a part's own stats. If both are null, the result is null.
        if (a == null) return b;
        if (b == null) return a;
        // Multipliers compose, and ride height adds. For example, torque 1.5 combined with 1.2
        // gives 1.8, and ride +0.05 combined with -0.02 gives +0.03. Order does not matter.
        return new TuningStats
        {
            Torque = a.Torque * b.Torque, Gearing = a.Gearing * b.Gearing, Brake = a.Brake * b.Brake,
            Grip = a.Grip * b.Grip, Steer = a.Steer * b.Steer, Mass = a.Mass * b.Mass,
            Spring = a.Spring * b.Spring, Damper = a.Damper * b.Damper,
            Downforce = a.Downforce * b.Downforce, EnginePitch = a.EnginePitch * b.EnginePitch,
            RideHeight = a.RideHeight + b.RideHeight,
        };
    }

    /// <summary>What's adjusted, or "stock" — "torque x1.5, spring x1.2" and such.</summary>
    public override string ToString()
    {
        var adjusted = new List<string>();
        // Values within 0.0001 of 1 count as stock and are left out, so 1.00005 does not appear.
        void F(string n, float v) { if (Mathf.Abs(v - 1f) > 0.0001f) adjusted.Add(n + " x" + v.ToString("0.###", CultureInfo.InvariantCulture)); }
        F("torque", Torque); F("gearing", Gearing); F("brake", Brake); F("grip", Grip);
        F("steer", Steer); F("mass", Mass); F("spring", Spring); F("damper", Damper);
        F("downforce", Downforce); F("pitch", EnginePitch);
        // Ride height is an offset, so it is compared against 0, not 1.
        if (Mathf.Abs(RideHeight) > 0.0001f)
            adjusted.Add("ride " + RideHeight.ToString("+0.###;-0.###", CultureInfo.InvariantCulture) + " m");
        // The sign is always shown, so 0.05 is written as "ride +0.05 m".
        return adjusted.Count == 0 ? "stock" : string.Join(", ", adjusted);
    }
}

/// <summary>
/// The paint finishes by name.
/// </summary>
public static class TuningFinish
{
    /// <summary>Classic.</summary>
    public const string Classic = "classic";

    /// <summary>Metallic.</summary>
    public const string Metallic = "metallic";

    /// <summary>Matte.</summary>
    public const string Matte = "matte";

    /// <summary>Metal.</summary>
    public const string Metal = "metal";

    /// <summary>Chrome.</summary>
    public const string Chrome = "chrome";

    /// <summary>All of them.</summary>
    public static readonly string[] All = { Classic, Metallic, Matte, Metal, Chrome };
}
