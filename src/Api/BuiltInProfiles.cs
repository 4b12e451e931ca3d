/*
 * Describes the profiles Chassis ships for its built-in rideables, which at present is only the
 * wheelchair. All enumerates the profiles, and WheelchairProfile builds the wheelchair's profile.
 * That profile takes its code, frame and rim names from WheelchairType's constants, so it stays
 * matched to the child objects that WheelchairType creates on the hull.
 */
using System.Collections.Generic;
using Chassis.Rideables;
using UnityEngine;

namespace Chassis.Api;

/// <summary>
/// The profiles Chassis ships for its own rideables.
/// </summary>
internal static class BuiltInProfiles
{
    /// <summary>Every rideable Chassis ships a profile for.</summary>
    internal static IEnumerable<ChassisProfile> All()
    {
        // All is an iterator, so every enumeration calls WheelchairProfile again and gets a fresh
        // profile object. A new rideable needs its own yield here.
        yield return WheelchairProfile();
    }

    /// <summary>
    /// The profile for the wheelchair built by <see cref="Rideables.WheelchairType"/>.
    /// </summary>
    internal static ChassisProfile WheelchairProfile()
    {
        // A new instance is built on each call, so a caller can change the profile it gets without
        // affecting other callers.
        return new ChassisProfile
        {
            Code = WheelchairType.Code,
            Frame = WheelchairType.FrameName,
            Seats =
            {
                new SeatProfile
                {
                    // Index 0 is the only seat, because WheelchairType.Seat reduces the hull's
                    // Seats to a one-element array.
                    Index = 0,

                    Root = new Vector3(0f, -0.099f, -0.12f),

                    Eyes = new Vector3(0f, 1.34f, 0.10f),
                    Pose = "Sitting",

                    // The hands follow the rims of the two big wheels.
                    Hands = new HandProfile
                    {
                        Mode = "rim",
                        LeftWheel = WheelchairType.RimLeft,
                        RightWheel = WheelchairType.RimRight,
                        GripStart = new Vector3(0.04f, 0.26f, 0.15f),
                        GripEnd = new Vector3(0.04f, 0.15f, 0.27f),
                        Recovery = 0.35f,
                        Elbow = new Vector3(0.55f, 0.85f, -0.4f),
                        LeanStart = new Vector3(0f, 1.15f, 0.18f),
                        LeanStartWeight = 0.35f,
                        LeanEnd = new Vector3(0f, 1.12f, 0.24f),
                        LeanEndWeight = 0.45f,
                    },

                    // The feet rest on the footrests.
                    Feet = new FootProfile
                    {
                        Position = new Vector3(0.165f, 0.17f, 0.46f),
                        Rotation = new Vector3(-92f, 180f, 0.0f),
                        RotationWeight = 1f,
                        Knee = new Vector3(0.14f, 0.75f, 0.90f),
                    },
                },
            },

            Push = new PushProfile
            {
                Stand = new Vector3(0f, 0f, -0.95f),
                Handle = new Vector3(0.2f, 0.95f, -0.45f),
                Elbow = new Vector3(0.45f, 0.9f, -1.2f),
                Reach = 1.2f,
            },
        };
    }
}
