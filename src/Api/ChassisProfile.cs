using System;
using System.Collections.Generic;
using UnityEngine;

namespace Chassis.Api;

/// <summary>
/// One vehicle's Chassis instructions: where the riders sit, where the hands and feet go, and anything that pushes, opens or watches.
/// </summary>
public sealed class ChassisProfile
{
    /// <summary>Its code.</summary>
    public string Code = string.Empty;

    /// <summary>Its frame.</summary>
    public string Frame = string.Empty;

    /// <summary>The seats riders can take.</summary>
    public List<SeatProfile> Seats = new();

    /// <summary>Moving bolt-on parts.</summary>
    public List<PartProfile> Parts = new();

    /// <summary>Gauges.</summary>
    public List<GaugeProfile> Gauges = new();

    /// <summary>Controls a player uses.</summary>
    public List<ControlProfile> Controls = new();

    /// <summary>Turning the wheel.</summary>
    public SteeringProfile Steering;

    /// <summary>Pushing from behind.</summary>
    public PushProfile Push;

    /// <summary>Indicator glass and colour.</summary>
    public LampProfile Lamps;

    /// <summary>The horn: what sounds, and where it comes from.</summary>
    public HornProfile Horn;

    /// <summary>Whether the lights switch themselves.</summary>
    public bool AutoLights;

    /// <summary>The bed's interior.</summary>
    public InteriorProfile Interior;

    /// <summary>A named control, ignoring case; null if there isn't one.</summary>
    public ControlProfile Control(string name)
    {
        // Linear scan in list order. If two controls share a name that differs only in case, the
        // first one wins. Null entries are skipped, so a half-filled list from JSON does not
        // throw. A null name matches a control whose Name is null, because string.Equals treats
        // two nulls as equal.
        for (int i = 0; i < Controls.Count; i++)
            if (Controls[i] != null && string.Equals(Controls[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return Controls[i];
        // Callers must handle null. An unknown name is not an error here.
        return null;
    }

    /// <summary>The seat with this index; null if there isn't one.</summary>
    public SeatProfile Seat(int index)
    {
        // Matches on the seat's own Index, not its position in the list. Seats can therefore be
        // listed in any order, and gaps such as 0, 2 are allowed. If two seats share an index, the
        // earlier one wins.
        for (int i = 0; i < Seats.Count; i++)
            if (Seats[i] != null && Seats[i].Index == index) return Seats[i];
        // Null for an index no seat claims, including a negative one.
        return null;
    }

    /// <summary>A named part, ignoring case; null if there isn't one.</summary>
    public PartProfile Part(string name)
    {
        // Same rules as Control: case is ignored, the first match wins, and null entries are
        // skipped.
        for (int i = 0; i < Parts.Count; i++)
            if (Parts[i] != null && string.Equals(Parts[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return Parts[i];
        // Null when nothing matches. The caller decides whether a missing part matters.
        return null;
    }

    /// <summary>A deep copy, through JSON so nothing is shared with the original.</summary>
    public ChassisProfile Clone() =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<ChassisProfile>(
            Newtonsoft.Json.JsonConvert.SerializeObject(this, ProfileJson.Settings), ProfileJson.Settings);
}

/// <summary>A seat: where the rider sits and where the hands and feet go.</summary>
public sealed class SeatProfile
{
    /// <summary>Which seat this is.</summary>
    public int Index;

    /// <summary>"Sitting" by default.</summary>
    public string Pose = "Sitting";

    /// <summary>Where the seat root sits, parent local.</summary>
    public Vector3 Root;

    /// <summary>Turn about up, in degrees.</summary>
    public float Yaw;

    /// <summary>Tilt backwards, in degrees.</summary>
    public float Recline;

    /// <summary>Where the eyes are.</summary>
    public Vector3 Eyes;

    /// <summary>The hands.</summary>
    public HandProfile Hands;

    /// <summary>The feet.</summary>
    public FootProfile Feet;
}

/// <summary>Where the hands go.</summary>
public sealed class HandProfile
{
    /// <summary>Where the grip starts.</summary>
    public Vector3 GripStart;

    /// <summary>Where the grip ends.</summary>
    public Vector3 GripEnd;

    /// <summary>How much of the rotation the hand takes.</summary>
    public float RotationWeight;

    /// <summary>The rim's radius.</summary>
    public float RimRadius;

    /// <summary>How far the grip sits off the rim centre.</summary>
    public float RimOffset;

    /// <summary>The rim's thickness.</summary>
    public float RimThickness = 0.03f;

    /// <summary>The grip's angle.</summary>
    public float GripAngle;

    /// <summary>"fixed" by default.</summary>
    public string Mode = "fixed";

    /// <summary>The right wheel's name; empty if none.</summary>
    public string RightWheel = string.Empty;

    /// <summary>The left wheel's name; empty if none.</summary>
    public string LeftWheel = string.Empty;

    /// <summary>The largest angle followed.</summary>
    public float FollowMax = 90f;

    /// <summary>How long going back to rest takes.</summary>
    public float Recovery = 0.35f;

    /// <summary>Where the elbow points.</summary>
    public Vector3 Elbow = new(0.55f, 0.85f, -0.4f);

    /// <summary>Where the lean starts.</summary>
    public Vector3 LeanStart;

    /// <summary>Where the lean ends.</summary>
    public Vector3 LeanEnd;

    /// <summary>The lean's weight at its start.</summary>
    public float LeanStartWeight;

    /// <summary>The lean's weight at its end.</summary>
    public float LeanEndWeight;
}

/// <summary>Where a foot goes.</summary>
public sealed class FootProfile
{
    /// <summary>The foot's position, parent local.</summary>
    public Vector3 Position;

    /// <summary>The foot's rotation, euler degrees parent local.</summary>
    public Vector3 Rotation;

    /// <summary>How firmly the foot takes on that rotation, 0..1.</summary>
    public float RotationWeight = 1f;

    /// <summary>Where the knee points.</summary>
    public Vector3 Knee = new(0.14f, 0.75f, 0.9f);
}

/// <summary>Pushing from behind.</summary>
public sealed class PushProfile
{
    /// <summary>Where the pusher stands.</summary>
    public Vector3 Stand;

    /// <summary>Where the hands hold.</summary>
    public Vector3 Handle;

    /// <summary>Where the elbow points.</summary>
    public Vector3 Elbow = new(0.45f, 0.9f, -1f);

    /// <summary>How far the pusher reaches.</summary>
    public float Reach = 1.2f;
}

/// <summary>Turning the wheel.</summary>
public sealed class SteeringProfile
{
    /// <summary>Which way it turns.</summary>
    public float Sign;

    /// <summary>The wheel's path; empty if none.</summary>
    public string Path = string.Empty;

    /// <summary>The axis it turns about.</summary>
    public Vector3 Axis = Vector3.forward;

    /// <summary>Wheel turn to steering angle.</summary>
    public float Ratio = 5f;

    /// <summary>The largest turn, in degrees.</summary>
    public float Max = 170f;
}

/// <summary>A bolt-on part that moves.</summary>
public sealed class PartProfile
{
    /// <summary>Its name.</summary>
    public string Name = string.Empty;

    /// <summary>What kind of part; "lid" by default.</summary>
    public string Kind = "lid";

    /// <summary>Where the moving part is.</summary>
    public string Path = string.Empty;

    /// <summary>The axis it turns about.</summary>
    public Vector3 Axis = Vector3.right;

    /// <summary>How far it turns, in degrees.</summary>
    public float Angle = 60f;

    /// <summary>Seconds for a full open.</summary>
    public float Seconds = 1.2f;

    /// <summary>Seconds for a quick open.</summary>
    public float FastSeconds = 0.8f;

    /// <summary>Which storage it belongs to.</summary>
    public string Storage = string.Empty;

    /// <summary>Which way it turns.</summary>
    public float Sign;
}

/// <summary>Indicator glass and colour.</summary>
public sealed class LampProfile
{
    /// <summary>Whether to use the texture.</summary>
    public bool UseTexture;

    /// <summary>Left indicator glass.</summary>
    public List<string> Left = new();

    /// <summary>Right indicator glass.</summary>
    public List<string> Right = new();

    /// <summary>Its colour.</summary>
    public Color Color = new(1f, 0.42f, 0f);
}

/// <summary>The horn.</summary>
public sealed class HornProfile
{
    /// <summary>The clip it plays.</summary>
    public string Clip = string.Empty;

    /// <summary>A short one.</summary>
    public string Chirp = string.Empty;

    /// <summary>Where it comes from.</summary>
    public Vector3 Position = new(0f, 0.6f, 1.8f);

    /// <summary>Its volume.</summary>
    public float Volume = 0.8f;
}

/// <summary>The bed's interior.</summary>
public sealed class InteriorProfile
{
    /// <summary>Whether the lid opens.</summary>
    public bool OpenLid;

    /// <summary>Whether the bed is lined.</summary>
    public bool Lining = true;

    /// <summary>The lining's colour.</summary>
    public Color LiningColor = new(0.16f, 0.16f, 0.17f);

    /// <summary>The glass.</summary>
    public GlassProfile Glass = new();

    /// <summary>Benches, tables, racks.</summary>
    public List<KitPart> Parts = new();
}

/// <summary>A piece of interior kit.</summary>
public sealed class KitPart
{
    /// <summary>What kind; "seat" by default.</summary>
    public string Kind = "seat";

    /// <summary>Its name.</summary>
    public string Name = string.Empty;

    /// <summary>Its size.</summary>
    public Vector3 Size = new(0.5f, 0.6f, 0.5f);

    /// <summary>What it's fixed to.</summary>
    public string Parent = string.Empty;

    /// <summary>Its position, parent local.</summary>
    public Vector3 Position;

    /// <summary>Its rotation, parent local.</summary>
    public Vector3 Rotation;

    /// <summary>Its colour.</summary>
    public Color Color = new(0.2f, 0.2f, 0.22f);
}

/// <summary>The glass.</summary>
public sealed class GlassProfile
{
    /// <summary>The materials it applies to.</summary>
    public List<string> Materials = new() { "window_opaque" };

    /// <summary>Its tint.</summary>
    public Color Tint = new(0.2f, 0.24f, 0.28f, 0.55f);
}

/// <summary>A gauge: a needle, a bar, a counter or a readout.</summary>
public sealed class GaugeProfile
{
    /// <summary>Its name.</summary>
    public string Name = string.Empty;

    /// <summary>What kind; "needle" by default.</summary>
    public string Kind = "needle";

    /// <summary>Where it goes.</summary>
    public string Path = string.Empty;

    /// <summary>Which source it reads; "speed" by default.</summary>
    public string Source = "speed";

    /// <summary>The axis a needle turns about.</summary>
    public Vector3 Axis = new(0f, 0f, -1f);

    /// <summary>A needle's start angle, in degrees.</summary>
    public float From = -135f;

    /// <summary>A needle's end angle, in degrees.</summary>
    public float To = 135f;

    /// <summary>How smoothly it follows.</summary>
    public float Smooth = 0.12f;

    /// <summary>Its threshold.</summary>
    public float Threshold = 0.5f;

    /// <summary>Its source value at full.</summary>
    public float Max = 1f;

    /// <summary>Its source value at rest.</summary>
    public float Min;

    /// <summary>Its colour.</summary>
    public Color Color = new(1f, 0.42f, 0f);

    /// <summary>Its number format.</summary>
    public string Format = "0";

    /// <summary>Its text size.</summary>
    public float Size = 0.025f;
}

/// <summary>Something a player handles.</summary>
public sealed class ControlProfile
{
    /// <summary>Its name.</summary>
    public string Name = string.Empty;

    /// <summary>What kind; "button" by default.</summary>
    public string Kind = "button";

    /// <summary>What's moved.</summary>
    public string Path = string.Empty;

    /// <summary>The axis it turns or slides about.</summary>
    public Vector3 Axis = Vector3.right;

    /// <summary>What it does.</summary>
    public string Action = string.Empty;

    /// <summary>Which source it reads.</summary>
    public string Source = string.Empty;

    /// <summary>Rotation at full deflection.</summary>
    public float Angle = 30f;

    /// <summary>How far it travels when pressed.</summary>
    public float Press = 0.004f;

    /// <summary>Its lowest value.</summary>
    public float Min;

    /// <summary>Its highest value.</summary>
    public float Max = 1f;

    /// <summary>Its step per click.</summary>
    public float Step = 0.1f;

    /// <summary>Its value at rest.</summary>
    public float Default;

    /// <summary>What a player reads.</summary>
    public string Label = string.Empty;

    /// <summary>A storage box's centre.</summary>
    public Vector3 BoxCenter;

    /// <summary>A storage box's size.</summary>
    public Vector3 BoxSize;
}

/// <summary>
/// A paint region: one material of one renderer.
/// </summary>
public struct PaintTarget
{
    /// <summary>The renderer the region lies on.</summary>
    public Renderer Renderer;

    /// <summary>Which of its materials.</summary>
    public int MaterialIndex;

    /// <summary>Whether it takes the secondary colour.</summary>
    public bool Secondary;

    /// <summary>Whether it is flat.</summary>
    public bool Flat;

    /// <summary>A primary region.</summary>
    public PaintTarget(Renderer renderer, int materialIndex)
    { Renderer = renderer; MaterialIndex = materialIndex; Secondary = false; Flat = false; }

    /// <summary>A region, primary or secondary.</summary>
    public PaintTarget(Renderer renderer, int materialIndex, bool secondary)
    { Renderer = renderer; MaterialIndex = materialIndex; Secondary = secondary; Flat = false; }
}
