using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Vehicles;
using Chassis.Api;

namespace Chassis.Seating;

// What a seated occupant is to the world outside its seat.
//
// Targeting: for the span of one ranged weapon's Fire call (its prefix and postfix), the hitboxes of every
// living seated NPC are switched on, then off again.
//
// Outcomes, decided by the host when an NPC in a vehicle dies or is knocked out: SeatedTargets asks every
// registered occupant-down handler, and the NPC is kept seated if any opts in; otherwise it falls out,
// as in vanilla.
internal static class SeatedTargets
{
    private const float HoldSeconds = 3f;
    private const float EjectSeconds = 0.5f;

    private static readonly Dictionary<string, Func<OccupantDown, bool>> _handlers = new();
    // npc instance id -> time the keep decision was made
    private static readonly Dictionary<int, float> _kept = new();
    private static readonly HashSet<int> _ragdollSkipLogged = new();
    private static readonly List<SeatRig> _armed = new();

    // NPCs decided to fall out: if still in the vehicle once the grace has passed, the host takes
    // them out by hand and ragdolls them.
    private static readonly Dictionary<int, (Il2CppScheduleOne.NPCs.NPC npc, float due)> _eject = new();
    private static readonly List<int> _due = new();

    // ---- registry --------------------------------------------------------------------------------

    internal static void Register(string name, Func<OccupantDown, bool> keepSeated)
    {
        if (string.IsNullOrEmpty(name) || keepSeated == null)
        {
            Core.Log.Error("[Targets] RegisterOccupantDown needs a name and a handler; ignored (name '" + name + "').");
            return;
        }
        // A name already registered is replaced, not added, so re-registering under one name never
        // asks the same handler twice.
        _handlers[name] = keepSeated;
        Core.Log.Msg("[Targets] occupant-down handler '" + name + "' registered (" + _handlers.Count + " in total).");
    }

    internal static bool Remove(string name)
    {
        // The null check comes first because Dictionary.Remove throws on a null key.
        bool removed = name != null && _handlers.Remove(name);
        Core.Log.Msg("[Targets] occupant-down handler '" + name + "' " + (removed ? "removed." : "was not registered."));
        return removed;
    }

    /// <summary>
    /// Disarm runs with a reason, so any bodies still hittable at reset are logged as a warning.
    /// </summary>
    internal static void Reset()
    {
        Disarm("world reset");
        _kept.Clear();
        _eject.Clear();
        _ragdollSkipLogged.Clear();
        _deadDayLogged.Clear();
    }

    // ---- firing window ---------------------------------------------------------------------------

    private static void Arm()
    {
        // Normally finds nothing armed. If a previous Fire threw before its postfix ran, those
        // hitboxes are switched off here before this shot arms its own.
        Disarm("a shot before ended without its postfix");
        int colliders = 0;
        foreach (SeatRig r in NpcRiders.All)
        {
            if (!r.Alive || r.Npc == null)
                continue;
            int n = r.ArmHitbox(true);
            // Riders with no colliders are left out of _armed, so Disarm only touches bodies that
            // were actually switched on.
            if (n == 0)
                continue;
            colliders += n;
            _armed.Add(r);
        }
        if (_armed.Count == 0)
            return;
        // Seated bodies are kinematic and their transforms are not synced to the physics world every
        // frame; bring them in line now, or this shot's ray misses the colliders it was just armed on.
        Physics.SyncTransforms();
        // The counts cover only this one shot; Postfix disarms them again.
        Core.Log.Msg("[Targets] shot fired: " + _armed.Count + " seated NPC(s) hittable for it, "
            + colliders + " collider(s).");
    }

    internal static void Disarm(string why = null)
    {
        if (_armed.Count == 0)
            return;
        if (why != null)
            Core.Log.Warning("[Targets] " + _armed.Count + " seated body(ies) still hittable (" + why + "), switched off.");
        foreach (SeatRig r in _armed)
        {
            // Each rig is switched off on its own; one failure must not leave the rest hittable.
            // Rigs no longer alive are skipped.
            try { if (r.Alive) r.ArmHitbox(false); }
            catch (Exception e) { Core.Log.Error("[Targets] switching " + r.Name + "'s colliders off failed: " + e.Message); }
        }
        _armed.Clear();
    }

    private static Il2CppScheduleOne.NPCs.NPC NpcOf(Component c)
    {
        return c != null ? c.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() : null;
    }

    private static int SeatOf(Il2CppScheduleOne.NPCs.NPC npc, LandVehicle lv)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.NPCs.NPC> occ = lv.OccupantNPCs;
        if (occ == null)
            return 0;
        // Seats are matched by instance id. An NPC not found in OccupantNPCs, or a null array,
        // reports seat 0, the same as the first seat.
        for (int i = 0; i < occ.Length; i++)
            if (occ[i] != null && occ[i].GetInstanceID() == npc.GetInstanceID())
                return i;
        return 0;
    }

    // ---- the world's decisions -------------------------------------------------------------------

    // An NPC health about to die or be knocked out. If it already is, the first decision stands.
    private static void Decide(Il2CppScheduleOne.NPCs.NPCHealth health, bool dead)
    {
        string what = dead ? "died" : "was knocked out";
        Il2CppScheduleOne.NPCs.NPC npc = NpcOf(health);
        if (npc == null)
        {
            Core.Log.Warning("[Targets] an NPC health with no NPC above it " + what + "; nothing to decide.");
            return;
        }
        string who = SeatRig.Who(npc);
        if (!npc.IsInVehicle)
        {
            Core.Log.Msg("[Targets] " + who + " " + what + " on foot; vanilla handles it.");
            return;
        }
        // Only the host decides. Clients log and let the host's outcome reach them.
        if (!InstanceFinder.IsServer)
        {
            Core.Log.Msg("[Targets] " + who + " " + what + " in a vehicle; the host decides whether it stays seated.");
            return;
        }
        // This runs as a Die/KnockOut prefix, so the state has not changed yet for a first call.
        // Already being dead or knocked out means a repeat call, and the stored decision is not
        // overwritten.
        if (dead && health.IsDead || !dead && health.IsKnockedOut)
        {
            Core.Log.Msg("[Targets] " + who + " " + what + " again in a vehicle; decided the first time.");
            return;
        }

        LandVehicle lv = npc.CurrentVehicle;
        OccupantDown info = new OccupantDown { Vehicle = lv, Npc = npc, Seat = SeatOf(npc, lv), Dead = dead };

        string keeper = null;
        foreach (KeyValuePair<string, Func<OccupantDown, bool>> h in _handlers)
        {
            bool keep;
            // Every handler is called even after one has opted in. Handlers may rely on being
            // told, and a throwing handler only loses its own vote.
            try { keep = h.Value(info); }
            catch (Exception e) { Core.Log.Error("[Targets] occupant-down handler '" + h.Key + "' threw, counted as vanilla: " + e); continue; }
            // The first opting-in key in dictionary enumeration order is the one named in the log.
            // Any single opt-in keeps the NPC seated.
            if (keep && keeper == null)
                keeper = h.Key;
        }

        if (keeper == null)
        {
            // A repeat decision for the same NPC restarts its grace: a due time of now + 0.5 s. An
            // earlier keep no longer holds its exit back.
            _kept.Remove(npc.GetInstanceID());
            _eject[npc.GetInstanceID()] = (npc, Time.time + EjectSeconds);
            Core.Log.Msg("[Targets] " + who + " " + what + " in seat " + info.Seat + " of "
                + Vehicles.Registry.Name(lv) + ": falls out as in vanilla (" + _handlers.Count + " handler(s) asked).");
            return;
        }
        _kept[npc.GetInstanceID()] = Time.time;
        Core.Log.Msg("[Targets] " + who + " " + what + " in seat " + info.Seat + " of "
            + Vehicles.Registry.Name(lv) + ": stays seated, kept by '" + keeper + "'.");
    }

    // After Die or KnockOut on the host: a health that did not go down (invincible) has its decision dropped.
    private static void Confirm(Il2CppScheduleOne.NPCs.NPCHealth health, bool dead)
    {
        // Confirm runs only on the host, matching Decide, which only records decisions there.
        if (!InstanceFinder.IsServer)
            return;
        Il2CppScheduleOne.NPCs.NPC npc = NpcOf(health);
        // If the health did go down, the decision recorded in the prefix stands. Only an NPC that
        // stayed up, for example because it is invincible, has its entry dropped.
        if (npc == null || (dead ? health.IsDead : health.IsKnockedOut))
            return;
        int id = npc.GetInstanceID();
        // Single '|' rather than '||' so both maps are cleared even when the first removal
        // succeeds; an NPC is normally in only one of them.
        if (_kept.Remove(id) | _eject.Remove(id))
            Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " is invincible and stays up; decision dropped.");
    }

    // Frame tick, host. Enforces what the ejection decision asked for: an NPC whose behaviour took it
    // out of the vehicle in the grace is left to it, one still in the vehicle is taken out by hand.
    internal static void Tick()
    {
        if (_eject.Count == 0)
            return;
        // _due is gathered first because _eject cannot be changed while it is being enumerated.
        // The list is reused across ticks to avoid a new allocation every frame.
        _due.Clear();
        foreach (KeyValuePair<int, (Il2CppScheduleOne.NPCs.NPC npc, float due)> p in _eject)
            if (p.Value.npc == null || !p.Value.npc.IsInVehicle || Time.time >= p.Value.due)
                _due.Add(p.Key);
        foreach (int id in _due)
        {
            Il2CppScheduleOne.NPCs.NPC npc = _eject[id].npc;
            _eject.Remove(id);
            if (npc == null)
                continue;
            if (!npc.IsInVehicle)
            {
                Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " got out by its own behaviour, as in vanilla.");
                continue;
            }
            // Nothing took it out: exit its vehicle and fall, the vanilla outcome, enforced here.
            Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " is still in " + Vehicles.Registry.Name(npc.CurrentVehicle)
                + " with no behaviour to take it out; it gets out and falls.");
            // Exit must come before the ragdoll: RagdollPatch refuses to ragdoll an NPC that is
            // still in a vehicle, so ragdolling first would be swallowed.
            npc.ExitVehicle();
            if (npc.Movement != null && npc.Avatar != null && !npc.Avatar.Ragdolled)
                npc.Movement.ActivateRagdoll(Vector3.zero, Vector3.zero, 0f);
        }
    }

    // ---- the hooks -------------------------------------------------------------------------------

    [HarmonyPatch(typeof(Il2CppScheduleOne.Equipping.Equippable_RangedWeapon), nameof(Il2CppScheduleOne.Equipping.Equippable_RangedWeapon.Fire))]
    private static class FirePatch
    {
        private static void Prefix()
        {
            try { SeatedTargets.Arm(); }
            catch (Exception e) { Core.Log.Error("[Targets] making seated NPCs hittable failed, this shot passes through them: " + e); }
        }

        private static void Postfix()
        {
            try { SeatedTargets.Disarm(); }
            catch (Exception e) { Core.Log.Error("[Targets] switching seated bodies off after the shot failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.NPCHealth), nameof(Il2CppScheduleOne.NPCs.NPCHealth.TakeDamage))]
    private static class DamagePatch
    {
        private static void Postfix(Il2CppScheduleOne.NPCs.NPCHealth __instance, float damage)
        {
            try
            {
                Il2CppScheduleOne.NPCs.NPC npc = SeatedTargets.NpcOf(__instance);
                if (npc == null || !npc.IsInVehicle)
                    return;
                Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " took " + damage.ToString("F0") + " damage in "
                    + Vehicles.Registry.Name(npc.CurrentVehicle) + ", health now " + __instance.Health.ToString("F0") + ".");
            }
            catch (Exception e) { Core.Log.Error("[Targets] logging damage to a seated NPC failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.NPCHealth), nameof(Il2CppScheduleOne.NPCs.NPCHealth.Die))]
    private static class DiePatch
    {
        private static void Prefix(Il2CppScheduleOne.NPCs.NPCHealth __instance)
        {
            try { SeatedTargets.Decide(__instance, true); }
            catch (Exception e) { Core.Log.Error("[Targets] deciding about a seated NPC that dies failed, it falls out as in vanilla: " + e); }
        }

        private static void Postfix(Il2CppScheduleOne.NPCs.NPCHealth __instance)
        {
            try { SeatedTargets.Confirm(__instance, true); }
            catch (Exception e) { Core.Log.Error("[Targets] checking a seated NPC after Die failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.NPCHealth), nameof(Il2CppScheduleOne.NPCs.NPCHealth.KnockOut))]
    private static class KnockOutPatch
    {
        private static void Prefix(Il2CppScheduleOne.NPCs.NPCHealth __instance)
        {
            try { SeatedTargets.Decide(__instance, false); }
            catch (Exception e) { Core.Log.Error("[Targets] deciding about a seated NPC that is knocked out failed, it falls out as in vanilla: " + e); }
        }

        private static void Postfix(Il2CppScheduleOne.NPCs.NPCHealth __instance)
        {
            try { SeatedTargets.Confirm(__instance, false); }
            catch (Exception e) { Core.Log.Error("[Targets] checking a seated NPC after KnockOut failed: " + e.Message); }
        }
    }

    // An NPC kept seated by a handler has its exits held back for a short while, unless it is conscious.
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.NPC), nameof(Il2CppScheduleOne.NPCs.NPC.ExitVehicle))]
    private static class ExitPatch
    {
        private static bool Prefix(Il2CppScheduleOne.NPCs.NPC __instance)
        {
            try
            {
                int id = __instance.GetInstanceID();
                if (!SeatedTargets._kept.TryGetValue(id, out float keptAt))
                    return true;               // not a kept occupant: vanilla
                // Waking from a knockout ends the hold at once, whatever time is left.
                if (__instance.IsConscious)    // conscious again: it may get out
                {
                    SeatedTargets._kept.Remove(id);
                    return true;
                }
                // The hold runs from the moment of the keep decision, not from the exit attempt.
                // Kept at 10.0 s with HoldSeconds 3, an exit at 12.5 s is blocked and one at 13.1
                // s goes through.
                if (Time.time - keptAt > SeatedTargets.HoldSeconds)
                {
                    SeatedTargets._kept.Remove(id);
                    return true;
                }
                Core.Log.Msg("[Targets] " + SeatRig.Who(__instance) + " stays in "
                    + Vehicles.Registry.Name(__instance.CurrentVehicle) + ": exit held back.");
                return false;
            }
            catch (Exception e) { Core.Log.Error("[Targets] checking a seated NPC's exit failed, it gets out: " + e.Message); return true; }
        }

        // An NPC that got out: any pending ejection is done, and its seat is released.
        private static void Postfix(Il2CppScheduleOne.NPCs.NPC __instance)
        {
            try
            {
                // Exits can also be refused by the prefix or fail inside vanilla. Clean-up happens
                // only when the NPC really left the vehicle.
                if (__instance == null || __instance.IsInVehicle)
                    return;
                // The NPC has left, so there is nothing left for Tick to enforce.
                SeatedTargets._eject.Remove(__instance.GetInstanceID());
                NpcRiders.Drop(__instance, "got out");
            }
            catch (Exception e) { Core.Log.Error("[Targets] releasing the seat of an NPC that got out failed, the next scan does it: " + e.Message); }
        }
    }

    // A dead NPC in a vehicle is left in it for the day, where vanilla would send it to the
    // medical centre.
    private static readonly HashSet<int> _deadDayLogged = new();

    [HarmonyPatch(typeof(DeadBehaviour), nameof(DeadBehaviour.OnActiveTick))]
    private static class DeadTickPatch
    {
        private static bool Prefix(DeadBehaviour __instance)
        {
            try
            {
                Il2CppScheduleOne.NPCs.NPC npc = SeatedTargets.NpcOf(__instance);
                // Only dead NPCs still inside a vehicle are held. On foot, vanilla dead behaviour
                // runs unchanged.
                if (npc == null || !npc.IsInVehicle)
                    return true;
                int id = npc.GetInstanceID();
                // The HashSet makes this log once per NPC even though the tick repeats. The entry
                // is cleared when the NPC leaves for the medical centre or at reset.
                if (SeatedTargets._deadDayLogged.Add(id))
                    Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " is dead in " + Vehicles.Registry.Name(npc.CurrentVehicle)
                        + ": stays seated until the day ends, not sent to the medical centre.");
                return false;
            }
            catch (Exception e) { Core.Log.Error("[Targets] checking a dead NPC in a vehicle failed, vanilla goes on: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(DeadBehaviour), nameof(DeadBehaviour.EnterMedicalCentre))]
    private static class MedicalPatch
    {
        private static void Prefix(DeadBehaviour __instance)
        {
            try
            {
                Il2CppScheduleOne.NPCs.NPC npc = SeatedTargets.NpcOf(__instance);
                // The forced exit happens only on the host; clients follow the host's vehicle
                // state.
                if (npc == null || !npc.IsInVehicle || !InstanceFinder.IsServer)
                    return;
                SeatedTargets._kept.Remove(npc.GetInstanceID());
                SeatedTargets._deadDayLogged.Remove(npc.GetInstanceID());
                Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " leaves " + Vehicles.Registry.Name(npc.CurrentVehicle)
                    + " for the medical centre.");
                // _kept was cleared just above so ExitPatch does not hold this exit back for the
                // first HoldSeconds after the keep decision.
                npc.ExitVehicle();
            }
            catch (Exception e) { Core.Log.Error("[Targets] taking a dead NPC out of its vehicle for the medical centre failed: " + e.Message); }
        }
    }

    // An NPC that is still in a vehicle does not ragdoll; it stays slumped in its seat. Once it is out
    // of the vehicle the ragdoll goes ahead.
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.NPCMovement), nameof(Il2CppScheduleOne.NPCs.NPCMovement.ActivateRagdoll))]
    private static class RagdollPatch
    {
        private static bool Prefix(Il2CppScheduleOne.NPCs.NPCMovement __instance)
        {
            try
            {
                Il2CppScheduleOne.NPCs.NPC npc = SeatedTargets.NpcOf(__instance);
                if (npc == null || !npc.IsInVehicle)
                    return true;
                // Logged once per NPC, since ragdoll requests can repeat while it sits in the
                // seat.
                if (SeatedTargets._ragdollSkipLogged.Add(npc.GetInstanceID()))
                    Core.Log.Msg("[Targets] " + SeatRig.Who(npc) + " is still in " + Vehicles.Registry.Name(npc.CurrentVehicle) + ": no ragdoll, slumped in the seat.");
                return false;
            }
            catch (Exception e) { Core.Log.Error("[Targets] checking a ragdoll for a seated NPC failed, it ragdolls: " + e.Message); return true; }
        }
    }
}
