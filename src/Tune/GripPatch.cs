namespace Chassis.Tune;

using System;
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

/// <summary>
/// How much grip the wheels are given over the road beneath them - read back from <see cref="Handling"/>, which is
/// the only thing that asks for any.  A <i>postfix</i> on the game's own <c>ApplyFriction</c> that scales the
/// stiffness of the tyre's forward and sideways friction curves by the grip the car's parts ask for.
///
/// <para>
/// A failure leaves the game's own <c>ApplyFriction</c> as it was, so the catch ends the part for the session
/// rather than retrying, and says why, once.
/// </para>
/// </summary>
[HarmonyPatch(typeof(Wheel), nameof(Wheel.ApplyFriction))]
static class GripPatch
{
    /// <summary>
    /// Set once on the first failure and never cleared, so the error is logged once and grip stays
    /// off for the session.
    /// </summary>
    static bool _failed;

    static void Postfix(Wheel __instance)
    {
        if (_failed) return;
        try
        {
            float g = Handling.GripOf(__instance.vehicle);
            // An exact compare is enough here: GripOf returns the literal 1 for any car without a
            // stored grip.
            if (g == 1f) return;

            WheelCollider wc = __instance.wheelCollider;
            // The friction curves are structs, so each is copied, scaled and assigned back; this
            // runs after the game's ApplyFriction, so it scales what the game just set and does
            // not compound.
            WheelFrictionCurve f = wc.forwardFriction;
            f.stiffness *= g;
            wc.forwardFriction = f;
            WheelFrictionCurve s = wc.sidewaysFriction;
            s.stiffness *= g;
            wc.sidewaysFriction = s;
        }
        catch (Exception e)
        {
            _failed = true;
            Core.Log.Error($"[Tuning] scaling the tyre grip failed - grip parts stay without effect for this session: {e}");
        }
    }
}
