/*
 * Binds the carrier's two delegates to a pair of op switches. OnRequest runs on the host and
 * either re-broadcasts a normalised state with ChassisNet.ToAll or hands the request to the
 * feature that owns it. OnState turns each state op back into typed arguments for its feature.
 * Arguments are positional strings, parsed with the helpers below.
 */
using System.Globalization;
using MelonLoader;

namespace Chassis.Net;

/// <summary>
/// Routing between the wire and the features. The host receives requests,
/// hands them to the feature that validates them or regenerates the state
/// with ChassisNet.ToAll. A client receives state and each feature enacts it.
/// </summary>
internal static class ChassisSync
{
    /// <summary>
    /// Must run before any message is dispatched. Until it does, ChassisNet logs each message as
    /// having no handler and drops it.
    /// </summary>
    internal static void Init()
    {
        ChassisNet.OnRequest = OnRequest;
        ChassisNet.OnState = OnState;
    }

    // All numbers travel invariant-culture.
    private static int I(string s) { return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Invariant culture makes Fl("0.75") read 0.75 on every machine, whatever its decimal
    /// separator. A missing or malformed argument makes either helper throw, and
    /// ChassisNet.Dispatch then logs the message as failed.
    /// </summary>
    private static float Fl(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

    // ---- host: validate and regenerate ----

    private static void OnRequest(ChassisNet.Msg m)
    {
        // Simple states are echoed straight back with ToAll, with flags rewritten to exactly "1"
        // or "0". The remaining requests are handed to a host method of the feature concerned.
        switch (m.Op)
        {
            case "req.drive":
                // Both arguments pass through unparsed, so OnDrive on each machine is where a bad
                // value first fails.
                ChassisNet.ToAll("drive", m.Arg(0), m.Arg(1));
                break;

            case "req.honk":
                Vehicles.Horn.HostHonk(I(m.Arg(0)), I(m.Arg(1)), m.Arg(2) == "1", m.Arg(3) == "1");
                break;

            case "req.honk.stop":
                ChassisNet.ToAll("honk.stop", m.Arg(0));
                break;

            case "req.blink":
                // The rate is cleaned on receipt, never trusted off the wire.
                ChassisNet.ToAll("blink", m.Arg(0), Vehicles.Indicators.Clean(I(m.Arg(1))).ToString(CultureInfo.InvariantCulture));
                break;

            case "req.part":
                // Any flag value other than "1", including a missing one, goes out as "0".
                ChassisNet.ToAll("part", m.Arg(0), m.Arg(1), m.Arg(2) == "1" ? "1" : "0");
                break;

            case "req.side":
                ChassisNet.ToAll("side", m.Arg(0), m.Arg(1) == "1" ? "1" : "0");
                break;

            case "req.bought":
                Vehicles.Fleet.Announce(m.Arg(0), m.Arg(1));
                break;

            case "req.lock":
                Vehicles.Fleet.HostLock(I(m.Arg(0)), m.Arg(1), m.Arg(2) == "1");
                break;

            case "req.trip":
                Instruments.Controls.HostTrip(I(m.Arg(0)));
                break;

            case "req.tune":
                Tune.State.HostRequest(I(m.Arg(0)), m.Arg(1), m.Arg(2), m.Arg(3));
                break;

            case "req.pedal":
                ChassisNet.ToAll("pedal", m.Arg(0), m.Arg(1), m.Arg(2) == "1" ? "1" : "0");
                break;

            case "req.ctl":
                Instruments.Controls.HostUse(I(m.Arg(0)), m.Arg(1), I(m.Arg(2)), Fl(m.Arg(3)));
                break;

            case "req.sit":
                Rideables.PropSwap.HostSit(m.Arg(0), I(m.Arg(1)));
                break;

            case "req.push":
                Rideables.Push.HostRequest(I(m.Arg(0)), I(m.Arg(1)), m.Arg(2) == "1");
                break;

            case "req.pushin":
                // The two input components travel as integers and become the vector's float
                // components.
                Rideables.Push.HostInput(I(m.Arg(0)), new UnityEngine.Vector2(I(m.Arg(1)), I(m.Arg(2))));
                break;

            case "req.sync":
                // The first argument is used only in this log line.
                Core.Log.Msg("[Net] " + m.Arg(0) + " asked for the current vehicle state.");
                Vehicles.Fleet.Broadcast(true);
                Vehicles.Indicators.HostReplay();
                Vehicles.Parts.HostReplay();
                Instruments.Odometer.Broadcast(true);
                Instruments.Controls.HostReplay();
                Tune.State.HostReplay();
                break;

            default: Core.Log.Warning("[Net] unknown request " + m + ", dropped."); break;
        }
    }

    // ---- client: enact the host's state ----

    private static void OnState(ChassisNet.Msg m)
    {
        // This also runs on the host, because ToAll dispatches each state locally before sending
        // it, so every handler here must work on the host as well as on clients.
        switch (m.Op)
        {
            case "drive": Seating.Occupants.OnDrive(I(m.Arg(0)), Fl(m.Arg(1))); break;
            case "honk": Vehicles.Horn.OnHonk(I(m.Arg(0)), m.Arg(1) == "1"); break;
            case "honk.stop": Vehicles.Horn.OnStop(I(m.Arg(0))); break;
            case "chirp": Vehicles.Horn.OnChirp(I(m.Arg(0)), m.Arg(1) == "1"); break;
            case "blink": Vehicles.Indicators.OnBlink(I(m.Arg(0)), I(m.Arg(1))); break;
            case "part": Vehicles.Parts.OnPart(I(m.Arg(0)), m.Arg(1), m.Arg(2) == "1"); break;
            case "side": Vehicles.Parts.OnStorageEnd(I(m.Arg(0)), m.Arg(1) == "1"); break;
            case "own": Vehicles.Fleet.ApplyState(m.Arg(0)); break;
            case "pedal": Instruments.Pedals.OnPedal(I(m.Arg(0)), Fl(m.Arg(1)), m.Arg(2) == "1"); break;
            case "odo": Instruments.Odometer.OnOdo(m.Arg(0)); break;
            case "ctl": Instruments.Controls.OnUse(I(m.Arg(0)), m.Arg(1), Fl(m.Arg(2)), I(m.Arg(3))); break;
            case "ctls": Instruments.Controls.OnStates(m.Arg(0)); break;
            case "tune": Tune.State.OnTune(I(m.Arg(0)), m.Arg(1), m.Arg(2)); break;
            case "tunes": Tune.State.OnTunes(I(m.Arg(0)), m.Arg(1)); break;
            case "swap": Rideables.PropSwap.OnSwap(m.Arg(0), I(m.Arg(1)), I(m.Arg(2))); break;
            case "unswap":
                // The unswap position and yaw are read from the whole argument list, while
                // argument 0 is also passed on by itself.
                Rideables.PropSwap.Parse(m.Args, out UnityEngine.Vector3 pos, out float yaw);
                Rideables.PropSwap.OnUnswap(m.Arg(0), pos, yaw);
                break;
            case "push": Rideables.Push.OnPush(I(m.Arg(0)), I(m.Arg(1))); break;
            case "pushin": Rideables.Push.OnInput(I(m.Arg(0)), new UnityEngine.Vector2(I(m.Arg(1)), I(m.Arg(2)))); break;
            default: Core.Log.Warning("[Net] unknown state " + m + ", dropped."); break;
        }
    }
}
