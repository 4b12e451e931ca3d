using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Chassis.Api;
using Chassis.Net;
using UnityEngine;

namespace Chassis.Seating;

/// Seats players in a vehicle that has a profile and keeps the seated body fitting
/// it. Players are seated after the game's own `EnterVehicle` has run.
internal static class Occupants
{
    /// <summary>
    /// Keyed by the player's instance id, so each player holds at most one rig.
    /// </summary>
    private static readonly Dictionary<int, SeatRig> _rigs = new Dictionary<int, SeatRig>();
    private static readonly List<int> _dead = new List<int>();

    /// The drive input each remote driver last reported, by vehicle, so a rig that
    /// arrives after the report - because it was switched on later - still has it.
    private static readonly Dictionary<int, float> _remoteDrive = new Dictionary<int, float>();

    /// The last reading this client sent up, so it is only said again when it changes.
    private static int _sentDriveVehicle = -1;
    /// <summary>
    /// Holds only -1, 0 or 1: the sign of the input, not its size.
    /// </summary>
    private static float _sentDrive;

    /// The local driver's drive input, fed to the rig while driving.
    internal static float LocalDrive;

    internal static System.Collections.Generic.IEnumerable<SeatRig> All => _rigs.Values;

    /// <summary>
    /// Null for a null player or one with no rig.
    /// </summary>
    internal static SeatRig Of(Player p)
    {
        return p != null && _rigs.TryGetValue(p.GetInstanceID(), out SeatRig r) ? r : null;
    }

    internal static bool HasProfile(LandVehicle lv) =>
        lv != null && Api.ChassisApi.For(lv) != null;

    // ------------------------------------------------------------------ seating

    internal static SeatRig Seat(Player p, LandVehicle lv, int seatIndex, bool glide, string why)
    {
        // Both are needed to build a rig, and a missing one is logged rather than thrown.
        if (p == null || lv == null)
        {
            Core.Log.Warning("[Seat] seat asked without a player or vehicle (" + why + ").");
            return null;
        }

        // Called on every seat, because the handler must exist before the first rig does; repeat
        // calls return at once.
        Subscribe();

        SeatRig existing = Of(p);
        if (existing != null)
        {
            // Already seated where asked: nothing should move.
            if (existing.Vehicle == lv.transform && existing.SeatIndex == seatIndex) return existing;

            // The old rig is detached first so its sitting clip and visibility are undone before
            // the new rig sets them.
            Leave(p, "moved to another seat");
        }

        SeatRig rig = SeatRig.Create(p, lv, Api.ChassisApi.CodeOf(lv), seatIndex, glide);
        // Nothing is stored when the rig cannot be built, so the player stays in the vanilla pose.
        if (rig == null) return null;

        // The rig is stored before the visibility and animation calls, so Leave can undo them even
        // if those calls throw.
        _rigs[p.GetInstanceID()] = rig;

        // A pusher is not sitting in the vehicle, so the body and clip are left as the game has
        // them.
        if (p.IsLocalPlayer && !rig.IsPusher)
        {
            // The local body is shown while seated; remote bodies keep the
            // visibility the game gave them.
            p.SetThirdPersonMeshesVisibility(true);

            // A sitting profile sends the sitting clip so other peers see it.
            if (rig.Profile.Pose == "Sitting")
                p.SendAnimationBool("Sitting", true);
        }

        Core.Log.Msg("[Seat] " + SeatRig.Who(p) + " -> " + Api.ChassisApi.CodeOf(lv) + " net "
                + Net.Ids.Of(lv) + " (" + why + ").");
        return rig;
    }

    internal static void Leave(Player p, string why)
    {
        // Leaving without a rig does nothing, so the exit patch is harmless for unprofiled
        // vehicles.
        SeatRig rig = Of(p);
        if (rig == null) return;

        // Removed before Detach so a throwing Detach still does not leave a stale rig.
        _rigs.Remove(p.GetInstanceID());
        rig.Detach(why);

        // Undoes only what Seat did for a local non-pusher, using the same test.
        if (p != null && p.IsLocalPlayer && !rig.IsPusher)
        {
            // Cancel the sitting clip sent when seated.
            if (rig.Profile != null && rig.Profile.Pose == "Sitting")
                p.SendAnimationBool("Sitting", false);

            // Hides the third-person body again and restores first person for the local player.
            p.SetThirdPersonMeshesVisibility(false);
            FirstPersonView.Set(false, "left the seat");
        }
    }

    // ------------------------------------------------------------------ lifetime

    private static bool _subscribed;

    /// Lets a profile edited while in play take effect on the rigs using it.
    /// Registered at most once, however many rigs are made.
    private static void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;

        // Only rigs whose profile code matches the changed code, ignoring case as profile codes
        // do, are refreshed.
        Api.ChassisApi.Changed += code =>
        {
            foreach (SeatRig r in _rigs.Values)
                if (string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase)) r.Refresh();
        };
    }

    /// A new world is a new everything: the players' objects and the vehicles they
    /// were sitting in are all gone, so the rigs kept here must not survive.
    internal static void Reset()
    {
        // A copy is enumerated so that Detach cannot change the dictionary while it is walked.
        foreach (SeatRig r in new List<SeatRig>(_rigs.Values))
        {
            try { r.Detach("world reset"); }
            catch (System.Exception e) { Core.Log.Error("[Seat] reset of a rig failed: " + e.Message); }
        }

        _rigs.Clear();

        _remoteDrive.Clear();
        _adoptFailed.Clear();
        _nextAdopt = 0f;

        // -1 matches no vehicle id, so the first drive reading in the new world is always sent.
        _sentDriveVehicle = -1;
        _sentDrive = 0f;
    }

    // ------------------------------------------------------------------ seating entry

    /// A player entering a profiled vehicle is seated here, in the seat they took.
    [HarmonyPatch(typeof(Player), "EnterVehicle")]
    private static class EnterPatch
    {
        private static void Postfix(Player __instance, LandVehicle vehicle, VehicleSeat seat)
        {
            try
            {
                if (vehicle == null || Api.ChassisApi.For(vehicle) == null) return;

                // A seat not found in the vehicle's array gives -1, and the occupant search is
                // used in its place.
                int idx = seat != null && vehicle.Seats != null
                    ? Array.IndexOf((VehicleSeat[])vehicle.Seats, seat) : 0;
                // SeatOf falls back to seat 0 when the player is in no seat.
                if (idx < 0) idx = SeatOf(__instance, vehicle);

                Seat(__instance, vehicle, idx, true, "entered");
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Seat] seating " + SeatRig.Who(__instance) + " after EnterVehicle failed: " + e);
            }
        }
    }

    /// The game's own exit releases the seat first.
    [HarmonyPatch(typeof(Player), "ExitVehicle")]
    private static class ExitPatch
    {
        /// <summary>
        /// A prefix, so the rig lets go while the game still has the player in the vehicle.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try { Leave(__instance, "exited"); }
            catch (System.Exception e)
            {
                Core.Log.Error("[Seat] releasing " + SeatRig.Who(__instance) + " before ExitVehicle failed: " + e);
            }
        }
    }

    // ------------------------------------------------------------------ remote seating

    /// Remote players: released from their old vehicle before the change, and
    /// seated in the new one after it if it has a profile.
    [HarmonyPatch(typeof(Player), "CurrentVehicleChanged")]
    private static class RemotePatch
    {
        private static void Prefix(Player __instance, NetworkObject oldVeh, NetworkObject newVeh)
        {
            try
            {
                // The owner is handled by the Enter and Exit patches, so only remote players pass;
                // a change to the same vehicle is ignored.
                if (__instance.IsOwner || oldVeh == newVeh) return;

                SeatRig rig = Occupants.Of(__instance);
                // A pusher's rig is not tied to the vehicle the player is in, so it is kept.
                if (rig != null && !rig.IsPusher) Leave(__instance, "remote vehicle changed");
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Seat] releasing remote " + SeatRig.Who(__instance) + " failed: " + e);
            }
        }

        private static void Postfix(Player __instance, NetworkObject oldVeh, NetworkObject newVeh)
        {
            try
            {
                // Leaving to no vehicle needs only the prefix's release.
                if (__instance.IsOwner || oldVeh == newVeh || newVeh == null) return;

                var lv = newVeh.GetComponent<LandVehicle>();
                if (!HasProfile(lv)) return;

                Seat(__instance, lv, SeatOf(__instance, lv), true, "remote entered");
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Seat] seating remote " + SeatRig.Who(__instance) + " failed: " + e);
            }
        }
    }

    // ------------------------------------------------------------------ the pose

    /// Runs after the player's own Update, so the seated pose is what is drawn.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class PosePatch
    {
        private static void Postfix(Player __instance)
        {
            // Any failure drops that player's rig, so the error is not thrown again every frame.
            try { Occupants.Tick(__instance); }
            catch (System.Exception e)
            {
                Core.Log.Error("[Seat] posing " + SeatRig.Who(__instance) + " failed, the body goes back to vanilla: " + e);
                try { Occupants.Leave(__instance, "pose error"); }
                catch (System.Exception e2) { Core.Log.Error("[Seat] releasing after the pose error failed too: " + e2.Message); }
            }
        }
    }

    /// Keep a seated player's rig: release it when the rig is dead or the player is
    /// no longer in that vehicle, otherwise feed it the drive input and pose it.
    private static void Tick(Player p)
    {
        SeatRig rig = Of(p);
        if (rig == null) return;

        if (!rig.Alive)
        {
            Leave(p, "vehicle or body gone");
            return;
        }

        if (!rig.IsPusher)
        {
            NetworkObject current = p.CurrentVehicle;
            // Pushers are not in the vehicle they push, so only seated riders are checked against
            // it.
            if (current == null || current.transform != rig.Vehicle)
            {
                Leave(p, "no longer in that vehicle");
                return;
            }
        }

        UpdateDrive(rig);
        rig.Pose(Time.deltaTime);
    }

    // ------------------------------------------------------------------ drive input

    /// The local driver's own input, sent up to the host whenever its direction
    /// changes; everyone else gets the last direction reported for the vehicle.
    private static void UpdateDrive(SeatRig rig)
    {
        if (rig.IsPusher)
        {
            rig.DriveInput = 0f;
            return;
        }

        // The component can be missing; Ids.Of is then given null and the rig gets 0 drive.
        LandVehicle lv = rig.Vehicle.GetComponent<LandVehicle>();
        int net = Net.Ids.Of(lv);

        if (rig.Player.IsLocalPlayer && lv != null && lv.LocalPlayerIsDriver)
        {
            rig.DriveInput = LocalDrive;

            // Readings within 0.05 of zero count as coasting, so noise near the centre does not
            // send a message every frame. For example, 0.03 gives 0, and -0.4 gives -1.
            float sign = Mathf.Abs(rig.DriveInput) > 0.05f ? Mathf.Sign(rig.DriveInput) : 0f;
            // Sent when either the vehicle or the direction changes, so switching vehicles resends
            // even when the sign is the same.
            if (net != _sentDriveVehicle || sign != _sentDrive)
            {
                _sentDriveVehicle = net;
                _sentDrive = sign;
                Net.ChassisNet.ToHost("req.drive", new[] { net.ToString(), ((int)sign).ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
            return;
        }

        // A vehicle with no report yet gets 0, so the rig coasts.
        rig.DriveInput = _remoteDrive.TryGetValue(net, out float reported) ? reported : 0f;
    }

    /// A remote driver's drive direction for a vehicle, as reported over the wire.
    internal static void OnDrive(int vehicle, float sign)
    {
        // A vehicle seen for the first time counts as 0 before, so a first report of 0 is not
        // logged.
        _remoteDrive.TryGetValue(vehicle, out float before);
        _remoteDrive[vehicle] = sign;

        // Only a change is logged, and not the echo of this client's own report.
        if (before == sign || vehicle == _sentDriveVehicle) return;

        Core.Log.Msg("[Seat] remote stroke on net " + vehicle + ": "
            + (sign > 0f ? "forward" : sign < 0f ? "back" : "coasting") + ".");
    }

    /// A remote player already in a profiled vehicle when it is first seen is never
    /// announced again, so once a second the player list is looked through for
    /// anyone like that who has no rig yet.
    private static float _nextAdopt;
    /// <summary>
    /// Keyed by player id and the vehicle's network id, so the same player in another vehicle is
    /// tried again.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<long> _adoptFailed = new System.Collections.Generic.HashSet<long>();

    private static void Adopt()
    {
        // Scaled time, so adoption stops while the game's time is paused.
        if (Time.time < _nextAdopt) return;
        _nextAdopt = Time.time + 1f;

        Il2CppSystem.Collections.Generic.List<Player> all = Player.PlayerList;
        if (all == null) return;

        for (int pi = 0; pi < all.Count; pi++)
        {
            Player p = all[pi];
            // Skips the local owner and anyone who already has a rig.
            if (p == null || p.IsOwner || Of(p) != null) continue;

            LandVehicle lv = p.CurrentVehicle != null ? p.CurrentVehicle.GetComponent<LandVehicle>() : null;
            if (!HasProfile(lv)) continue;

            // Same key layout as the NPC keys: player id in the high 32 bits, network id in the
            // low 32.
            long key = ((long)p.GetInstanceID() << 32) ^ (uint)Net.Ids.Of(lv);
            if (_adoptFailed.Contains(key)) continue;

            // A pair that could not be seated is warned about once and not tried again.
            if (Seat(p, lv, SeatOf(p, lv), false, "already seated when seen") == null)
            {
                _adoptFailed.Add(key);
                Core.Log.Warning("[Seat] " + SeatRig.Who(p) + " sits in " + Api.ChassisApi.CodeOf(lv)
                                 + " net " + Net.Ids.Of(lv) + " but could not be seated - vanilla keeps the body hidden.");
            }
        }
    }

    // ------------------------------------------------------------------ upkeep

    /// Looks for remote players to seat, and drops every rig whose player or
    /// vehicle is gone.
    internal static void Sweep()
    {
        // Adopt runs first, so a rig made now is checked for a gone player or vehicle on this same
        // sweep.
        Adopt();

        _dead.Clear();
        foreach (var kv in _rigs)
            if (kv.Value.Player == null || kv.Value.Vehicle == null) _dead.Add(kv.Key);

        foreach (int k in _dead)
        {
            SeatRig r = _rigs[k];
            _rigs.Remove(k);
            // This Detach is not wrapped, so a throw here leaves the rest of _dead unreleased
            // until the next sweep, though they are already out of _rigs.
            r.Detach("player or vehicle gone");
        }
    }

    internal static string Describe()
    {
        if (_rigs.Count == 0) return "occupants: none";

        var parts = new List<string>();
        foreach (SeatRig r in _rigs.Values) parts.Add(r.Describe());
        return "occupants: " + string.Join(" | ", parts);
    }

    // ------------------------------------------------------------------ helpers

    private static int SeatOf(Player p, LandVehicle lv)
    {
        // Matches the occupant by reference and falls back to seat 0 when the player is in no seat
        // or the vehicle has no seats.
        Il2CppReferenceArray<VehicleSeat> seats = lv.Seats;
        if (seats == null) return 0;

        for (int i = 0; i < seats.Length; i++)
            if (seats[i] != null && seats[i].Occupant == p) return i;

        return 0;
    }
}
