// Stand-in for the game's NPCs (Il2CppScheduleOne.NPCs and .Behaviour): health, riding in vehicles, ragdoll and the dead behaviour, as plain state.
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : NetworkBehaviour
    {
        public string FirstName = "NPC";
        public Avatar Avatar;
        public NPCHealth Health;
        public NPCMovement Movement;

        public LandVehicle CurrentVehicle { get; private set; }
        public bool IsInVehicle => CurrentVehicle != null;
        public bool IsConscious => Health == null || (!Health.IsDead && !Health.IsKnockedOut);

        /// Takes the first free seat of the vehicle; the body is hidden inside, as the game does.
        public bool EnterVehicle(LandVehicle vehicle)
        {
            if (vehicle == null || IsInVehicle || vehicle.OccupantNPCs == null) return false;
            var occ = vehicle.OccupantNPCs;
            var seats = vehicle.Seats;
            for (int i = 0; i < occ.Length; i++)
            {
                // Slot i is seat i: free when no NPC and no player sits there.
                VehicleSeat seat = seats != null && i < seats.Length ? seats[i] : null;
                if (occ[i] != null || (seat != null && seat.Occupant != null)) continue;
                occ[i] = this;
                CurrentVehicle = vehicle;
                transform.SetParent(seat != null ? seat.transform : vehicle.transform, false);
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
                if (Avatar != null) Avatar.gameObject.SetActive(false);
                return true;
            }
            return false;
        }

        /// Gets out at the vehicle's first exit point (or beside it) and shows the body again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle()
        {
            LandVehicle lv = CurrentVehicle;
            if (lv == null) { CurrentVehicle = null; return; }
            var occ = lv.OccupantNPCs;
            if (occ != null) for (int i = 0; i < occ.Length; i++) if (occ[i] == this) occ[i] = null;
            Transform exit = lv.GetExitPoint(0);
            transform.SetParent(null, true);
            transform.position = exit != null ? exit.position : lv.transform.position + lv.transform.right * 2f;
            CurrentVehicle = null;
            if (Avatar != null) Avatar.gameObject.SetActive(true);
        }

        // ---- host side: build an NPC ----
        public static NPC Create(string firstName, Vector3 at)
        {
            var go = new GameObject("NPC_" + firstName);
            go.transform.position = at;
            go.AddComponent<NetworkObject>();
            InstanceFinder.ServerManager.Spawn(go);   // server-owned
            var npc = go.AddComponent<NPC>();
            npc.FirstName = firstName;
            npc.Avatar = Avatar.Build(go.transform);
            npc.Health = go.AddComponent<NPCHealth>();
            npc.Movement = go.AddComponent<NPCMovement>();
            go.AddComponent<DeadBehaviour>();
            return npc;
        }
    }

    /// Health: damage below zero kills (or knocks out, for non-lethal damage); a knockout wears off.
    public class NPCHealth : MonoBehaviour
    {
        public const float MaxHealth = 100f;
        public const float KnockOutSeconds = 30f;
        public float Health = MaxHealth;
        public bool IsDead, IsKnockedOut;
        float _wakeAt;

        NPC Npc => GetComponentInParent<NPC>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead) return;
            Health = Mathf.Max(0f, Health - damage);
            if (Health > 0f) return;
            if (isLethal) Die(); else if (!IsKnockedOut) KnockOut();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
            if (IsDead) return;
            IsDead = true; IsKnockedOut = false; Health = 0f;
            NPC npc = Npc;
            DeadBehaviour dead = npc != null ? npc.GetComponent<DeadBehaviour>() : null;
            if (dead != null) dead.Active = true;
            if (npc != null && npc.Movement != null) npc.Movement.ActivateRagdoll(Vector3.zero, Vector3.zero, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockOut()
        {
            if (IsDead) return;
            IsKnockedOut = true;
            _wakeAt = Time.time + KnockOutSeconds;
            NPC npc = Npc;
            if (npc != null && npc.Movement != null) npc.Movement.ActivateRagdoll(Vector3.zero, Vector3.zero, 0f);
        }

        void Update()
        {
            if (!IsKnockedOut || IsDead || Time.time < _wakeAt) return;
            IsKnockedOut = false;
            Health = Mathf.Max(Health, MaxHealth * 0.5f);
            NPC npc = Npc;
            if (npc != null && npc.Avatar != null) npc.Avatar.Ragdolled = false;
        }
    }

    /// Movement: only the ragdoll switch is modelled (the body goes limp where it is).
    public class NPCMovement : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateRagdoll(Vector3 forcePoint, Vector3 forceDir, float forceMagnitude)
        {
            NPC npc = GetComponentInParent<NPC>();
            if (npc != null && npc.Avatar != null) npc.Avatar.Ragdolled = true;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// What a dead NPC does each tick: after a while it is taken to the medical centre (out of any vehicle, hidden).
    public class DeadBehaviour : MonoBehaviour
    {
        public const float SecondsBeforeMedicalCentre = 10f;
        public bool Active;
        float _activeFor;

        void Update() { if (Active) OnActiveTick(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnActiveTick()
        {
            _activeFor += Time.deltaTime;
            if (_activeFor >= SecondsBeforeMedicalCentre) EnterMedicalCentre();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterMedicalCentre()
        {
            NPC npc = GetComponentInParent<NPC>();
            Active = false;
            if (npc != null && npc.IsInVehicle) npc.ExitVehicle();
            if (npc != null && npc.Avatar != null) npc.Avatar.gameObject.SetActive(false);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.CharacterClasses.Jeremy
{
    /// One car on the dealership's list.
    public class DealershipListing : Il2CppSystem.Object
    {
        public string vehicleCode;
        public float price;
        public DealershipListing(string vehicleCode, float price) { this.vehicleCode = vehicleCode; this.price = price; }
    }
}
