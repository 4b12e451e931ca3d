using System.Globalization;

namespace Chassis.Api;

/// <summary>One gauge's current value, or nothing to show.</summary>
public readonly struct GaugeReading
{
    /// <summary>The number; zero when not valid.</summary>
    public readonly float Value;

    /// <summary>Whether there is anything to show.</summary>
    public readonly bool Valid;

    /// <summary>A reading of this number.</summary>
    public GaugeReading(float value, bool valid) { Value = valid ? value : 0f; Valid = valid; }

    /// <summary>A reading that blanks the gauge.</summary>
    public static GaugeReading Invalid => new(0f, false);

    /// <summary>The value as written on the gauge, or a dash when not valid.</summary>
    public override string ToString() => Valid ? Value.ToString("0.##", CultureInfo.InvariantCulture) : "-";
}
