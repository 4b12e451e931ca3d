using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Chassis.Interior;
using Chassis.Vehicles;
using UnityEngine;

namespace Chassis.Seating;

/// Puts NPCs the game has already seated in a profiled vehicle into the occupant
/// rig, and hands them back when they leave it, the vehicle loses its profile or
/// goes out of range, or `npc.riders` is turned off.
internal static class NpcRiders
{
    // The rig stays on an NPC until this much farther off than it was switched on,
    // so a body hovering at the edge of a vehicle's range does not flicker.
    private const float SeatRange = 60f, LeaveRange = 70f;

    /// How often the game is asked who is sitting where.
    private const float ScanSeconds = 0.5f;

    /// <summary>
    /// Unscaled time, so the half-second scan keeps its pace while the game's time scale is slowed
    /// or paused.
    /// </summary>
    private static float _next;

    /// <summary>
    /// Keyed by the NPC's instance id, so one NPC holds at most one rig whichever vehicle it is in.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, SeatRig> _rigs = new System.Collections.Generic.Dictionary<int, SeatRig>();

    /// NPC and vehicle pairs that could not be seated, so they are not tried again.
    private static readonly System.Collections.Generic.HashSet<long> _failed = new System.Collections.Generic.HashSet<long>();

    /// npc.riders. When it goes off, every NPC is released on the next scan.
    internal static bool Enabled => BaseInterior.Enabled;

    /// <summary>
    /// A live view of the rigs; enumerating it while a scan adds or removes one throws.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<SeatRig> All => _rigs.Values;

    /// Run every tick between the occupants and the movement, so a body seated this
    /// frame is taken over on the next rather than left standing.
    internal static void Tick()
    {
        // Posing runs every tick, before the throttled scan, so seated bodies are held even on
        // ticks that do no scan.
        if (_rigs.Count > 0) PoseAll();

        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + ScanSeconds;

        Camera cam = Camera.main;
        Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;

        // Release runs before the enabled check so that switching riders off still hands every
        // body back on this scan. With no camera the range test is skipped rather than measured
        // from the origin.
        Release(eye, cam != null);
        if (!Enabled || cam == null) return;

        // Only what is around the player.
        foreach (LandVehicle v in Registry.Profiled)
        {
            // Seating within SeatRange and releasing past LeaveRange leaves a 10 unit
            // band where a rig is kept but no new one is made.
            if (v == null || (v.transform.position - eye).sqrMagnitude > SeatRange * SeatRange) continue;
            // A vehicle that reports no occupant list is skipped.
            if (v.OccupantNPCs is not { } riders) continue;

            for (int i = 0; i < riders.Length; i++)
            {
                NPC n = riders[i];
                // An NPC already rigged is left alone even if it is now reported in a different
                // vehicle; Release deals with that on the same scan.
                if (n == null || _rigs.ContainsKey(n.GetInstanceID())) continue;

                // NPC id in the high 32 bits, vehicle id in the low 32; the uint cast stops a
                // negative vehicle id from sign-extending over the NPC half. For example, NPC 5
                // and vehicle -2 give 0x00000005_FFFFFFFE.
                long key = ((long)n.GetInstanceID() << 32) ^ (uint)v.GetInstanceID();
                if (_failed.Contains(key)) continue;

                // The seat is taken from the order the NPCs are reported in,
                // clamped to the seats the vehicle has.
                int seat = Mathf.Clamp(i, 0, System.Math.Max(0, (v.Seats?.Length ?? 1) - 1));

                // A null rig and a thrown exception are treated alike: the pair goes into _failed
                // and is not retried until Reset.
                SeatRig rig = null;
                try { rig = SeatRig.CreateNpc(n, v, Api.ChassisApi.CodeOf(v), seat); }
                catch (System.Exception e)
                {
                    Core.Log.Error("[Seat] seating " + SeatRig.Who(n) + " in "
                        + Registry.Name(v) + " failed: " + e);
                }

                if (rig == null) { _failed.Add(key); continue; }

                // The body is the rig's from here, held in the sitting clip.
                if (rig.Avatar.Animation != null) rig.Avatar.Animation.SetBool("Sitting", true);
                // Stored only after the sitting clip is set, so a body is never in the dictionary
                // without its pose being applied.
                _rigs[n.GetInstanceID()] = rig;
            }
        }
    }

    /// <summary>
    /// One scratch list, shared by Release and PoseAll, so that no rig is removed from _rigs while
    /// it is being enumerated.
    /// </summary>
    private static readonly System.Collections.Generic.List<int> _drop = new System.Collections.Generic.List<int>();

    /// Hand back the NPCs whose rig should no longer hold them: the rig is dead,
    /// riders were switched off, they are no longer in that vehicle, it has no
    /// profile, or it is out of range.
    private static void Release(Vector3 eye, bool haveEye)
    {
        // Nothing is held, so there is nothing to release.
        if (_rigs.Count == 0) return;

        _drop.Clear();
        foreach (var kv in _rigs)
        {
            SeatRig rig = kv.Value;

            string why = null;
            // The checks run in order and the first that matches names the reason logged by
            // Detach.
            if (!rig.Alive) why = "vehicle or body gone";
            else if (!Enabled) why = "npc riders off";
            else if (rig.Npc.CurrentVehicle == null
                || rig.Npc.CurrentVehicle.transform != rig.Vehicle) why = "left the vehicle";
            else if (Api.ChassisApi.For(rig.Npc.CurrentVehicle) == null) why = "the vehicle has no profile";
            else if (haveEye && (rig.Vehicle.position - eye).sqrMagnitude > LeaveRange * LeaveRange)
                why = "out of range";

            if (why == null) continue;

            _drop.Add(kv.Key);
            // One rig failing to let go must not stop the rest from being put back.
            try { rig.Detach(why); }
            catch (System.Exception e) { Core.Log.Error("[Seat] releasing " + rig.Name + " failed: " + e); }
        }

        // Each rig is removed even when its Detach threw, so a failing rig is never retried every
        // scan.
        foreach (int k in _drop) _rigs.Remove(k);
    }

    /// Pose every seated NPC for this frame. One whose pose fails goes back to
    /// vanilla and is not seated again in that vehicle.
    private static void PoseAll()
    {
        float dt = Time.deltaTime;
        _drop.Clear();

        foreach (var kv in _rigs)
        {
            try { kv.Value.Pose(dt); }
            catch (System.Exception e)
            {
                Core.Log.Error("[Seat] posing " + kv.Value.Name
                    + " failed, the body goes back to vanilla: " + e);
                _drop.Add(kv.Key);
            }
        }

        foreach (int k in _drop)
        {
            // The rig is read back before removal because the vehicle id must be taken from it.
            SeatRig rig = _rigs[k];
            _rigs.Remove(k);

            var v = rig.Vehicle != null ? rig.Vehicle.GetComponent<LandVehicle>() : null;
            // The same key layout as in Tick. With the vehicle gone it uses 0, which no later
            // scan's key will match.
            _failed.Add(((long)k << 32) ^ (uint)(v != null ? v.GetInstanceID() : 0));
            try { rig.Detach("pose error"); }
            catch (System.Exception e) { Core.Log.Error("[Seat] releasing " + rig.Name + " after a pose error failed: " + e.Message); }
        }
    }

    /// A new world: the vehicles are new, so nothing kept here may name one of them,
    /// and the scan must begin again at once.
    internal static void Reset()
    {
        foreach (var r in _rigs.Values)
        {
            try { r.Detach("world reset"); }
            catch (System.Exception e) { Core.Log.Error("[Seat] reset of " + r.Name + " failed: " + e.Message); }
        }

        _rigs.Clear();
        _failed.Clear();
        // Zero makes the next Tick scan at once rather than waiting out the half-second.
        _next = 0;
    }

    /// The game has let this NPC go of its own accord, so the pose is taken off
    /// rather than left pinning an NPC nobody drives.
    internal static void Drop(NPC npc, string why)
    {
        // An NPC this class never seated is ignored.
        if (npc == null || !_rigs.TryGetValue(npc.GetInstanceID(), out SeatRig rig)) return;

        // Removed before Detach, so a throwing Detach still leaves no rig behind.
        _rigs.Remove(npc.GetInstanceID());
        try { rig.Detach(why); }
        catch (System.Exception e) { Core.Log.Error("[Seat] releasing " + rig.Name + " failed: " + e); }
    }

    internal static string Describe() => "npc riders " + (Enabled ? "on" : "off")
                                         + ", " + _rigs.Count + " seated";
}
