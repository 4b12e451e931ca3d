// Stand-in for the game's vehicle parts (Il2CppScheduleOne.Vehicles and .AI, .Sound, .Modification): seats, chase camera, lamps, paint, sale sign, engine sound, mod menu as plain state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    /// A seat: its transform is where the occupant sits; the player's EnterVehicle/ExitVehicle set the occupant.
    public class VehicleSeat : MonoBehaviour
    {
        public bool isDriverSeat;
        public Player Occupant;
    }

    /// The chase camera: while the local player sits in its vehicle it puts the player camera behind and above it.
    public class VehicleCamera : MonoBehaviour
    {
        public LandVehicle vehicle;
        internal Transform cameraOrigin;
        const float Back = 6f, Up = 2.2f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (vehicle == null || !PlayerSingleton<PlayerCamera>.InstanceExists) return;
            Player p = Player.Local;
            if (p == null || p.CurrentVehicle == null || p.CurrentVehicle.gameObject != vehicle.gameObject) return;
            Transform cam = PlayerSingleton<PlayerCamera>.Instance.transform;
            Vector3 look = (cameraOrigin != null ? cameraOrigin : vehicle.transform).position;
            Vector3 from = look - vehicle.transform.forward * Back + Vector3.up * Up;
            cam.position = from;
            cam.rotation = Quaternion.LookRotation(look - from, Vector3.up);
        }
    }

    /// One headlight beam.
    public class HeadlightSource : MonoBehaviour
    {
        public Light _Light;
    }

    /// The lamps: headlights switch their meshes' material and beams; brake and reverse lamps follow the driving state.
    public class VehicleLights : MonoBehaviour
    {
        public Il2CppReferenceArray<MeshRenderer> headLightMeshes, brakeLightMeshes, reverseLightMeshes;
        public Il2CppReferenceArray<HeadlightSource> headLightSources;
        public Material headlightMat_On;
        internal Material headlightMatOff, brakeMatOn, brakeMatOff, reverseMatOn, reverseMatOff;
        bool headlightsOn, braking, reversing;
        LandVehicle vehicle;

        public bool HeadlightsOn
        {
            get => headlightsOn;
            set { headlightsOn = value; Show(headLightMeshes, value, headlightMat_On, headlightMatOff); Beams(value); }
        }

        void Awake() { vehicle = GetComponent<LandVehicle>(); }

        void Update()
        {
            if (vehicle == null) return;
            bool brake = vehicle.BrakesApplied || vehicle.HandbrakeApplied;
            if (brake != braking) { braking = brake; Show(brakeLightMeshes, brake, brakeMatOn, brakeMatOff); }
            if (vehicle.IsReversing != reversing) { reversing = vehicle.IsReversing; Show(reverseLightMeshes, reversing, reverseMatOn, reverseMatOff); }
        }

        static void Show(Il2CppReferenceArray<MeshRenderer> meshes, bool on, Material lit, Material dark)
        {
            Material m = on ? lit : dark;
            if (meshes == null || m == null) return;
            foreach (var r in meshes) if (r != null) r.material = m;
        }

        void Beams(bool on)
        {
            if (headLightSources == null) return;
            foreach (var s in headLightSources) if (s != null && s._Light != null) s._Light.enabled = on;
        }
    }

    /// The body paint: which material slots carry it, and the colour shown.
    public class VehicleColor : MonoBehaviour
    {
        [Serializable]
        public class BodyMesh : Il2CppSystem.Object
        {
            public MeshRenderer Renderer;
            public int MaterialIndex;
        }

        public EVehicleColor displayedColor = EVehicleColor.White;
        // Serialized slot references (remapped when the car is cloned); BodyMeshes is built from them.
        internal MeshRenderer[] paintRenderers = Array.Empty<MeshRenderer>();
        internal int[] paintSlots = Array.Empty<int>();
        BodyMesh[] bodyMeshes;
        Material[] own;

        public Il2CppReferenceArray<BodyMesh> BodyMeshes
        {
            get
            {
                bool stale = bodyMeshes == null || bodyMeshes.Length != paintRenderers.Length;
                for (int i = 0; !stale && i < bodyMeshes.Length; i++) stale = bodyMeshes[i].Renderer != paintRenderers[i];
                if (stale)
                {
                    bodyMeshes = new BodyMesh[paintRenderers.Length];
                    for (int i = 0; i < bodyMeshes.Length; i++)
                        bodyMeshes[i] = new BodyMesh { Renderer = paintRenderers[i], MaterialIndex = paintSlots[i] };
                }
                return bodyMeshes;
            }
        }

        // A clone gets its own paint materials, never the prefab's.
        void Awake() { own = null; bodyMeshes = null; }

        /// Paints every body slot with the colour, on this car's own copy of the slot's material.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyColor(EVehicleColor col)
        {
            displayedColor = col;
            if (own == null || own.Length != paintRenderers.Length) own = new Material[paintRenderers.Length];
            for (int i = 0; i < paintRenderers.Length; i++)
            {
                MeshRenderer r = paintRenderers[i];
                if (r == null) continue;
                Il2CppReferenceArray<Material> mats = r.sharedMaterials;
                int slot = paintSlots[i];
                if (slot < 0 || slot >= mats.Length || mats[slot] == null) continue;
                if (own[i] == null) own[i] = new Material(mats[slot]) { name = mats[slot].name };
                own[i].color = ColorOf(col);
                mats[slot] = own[i];
                r.sharedMaterials = mats;
            }
        }

        static readonly Dictionary<EVehicleColor, Color> Palette = new()
        {
            [EVehicleColor.Black] = new Color(0.05f, 0.05f, 0.05f), [EVehicleColor.DarkGrey] = new Color(0.2f, 0.2f, 0.2f),
            [EVehicleColor.Grey] = new Color(0.5f, 0.5f, 0.5f), [EVehicleColor.White] = new Color(0.95f, 0.95f, 0.95f),
            [EVehicleColor.Red] = new Color(0.75f, 0.08f, 0.08f), [EVehicleColor.Orange] = new Color(0.9f, 0.45f, 0.1f),
            [EVehicleColor.Yellow] = new Color(0.95f, 0.8f, 0.15f), [EVehicleColor.Green] = new Color(0.15f, 0.55f, 0.2f),
            [EVehicleColor.Blue] = new Color(0.15f, 0.3f, 0.75f), [EVehicleColor.DarkBlue] = new Color(0.07f, 0.1f, 0.35f),
            [EVehicleColor.Purple] = new Color(0.45f, 0.15f, 0.6f), [EVehicleColor.Brown] = new Color(0.4f, 0.25f, 0.12f),
        };
        static Color ColorOf(EVehicleColor c) => Palette.TryGetValue(c, out var v) ? v : new Color(0.95f, 0.95f, 0.95f);
    }

    /// The sign on a dealer's display: names the vehicle the display shows.
    public class VehicleSaleSign : MonoBehaviour
    {
        public LandVehicle VehiclePrefab;
    }
}

namespace Il2CppScheduleOne.Vehicles.AI
{
    /// The vehicle's autopilot; the host switches AutoDriving for an NPC-driven car.
    public class VehicleAgent : MonoBehaviour
    {
        public bool AutoDriving;
    }
}

namespace Il2CppScheduleOne.Vehicles.Sound
{
    /// One looping engine sound with its own volume scale.
    public class VehicleAudioSource : MonoBehaviour
    {
        internal AudioSource AudioSource;
        public float VolumeMultiplier = 1f;
        public bool IsPlaying => AudioSource != null && AudioSource.isPlaying;
        internal void Play() { if (AudioSource != null && !AudioSource.isPlaying) AudioSource.Play(); }
        internal void Stop() { if (AudioSource != null && AudioSource.isPlaying) AudioSource.Stop(); }
    }

    /// The engine sound: the idle loop runs while anybody is in the vehicle.
    public class VehicleSound : MonoBehaviour
    {
        public VehicleAudioSource EngineIdleSource;
        public float EnginePitchMultiplier = 1f;
        LandVehicle vehicle;

        void Awake() { vehicle = GetComponentInParent<LandVehicle>(); }

        void Update()
        {
            if (vehicle == null || EngineIdleSource == null) return;
            if (vehicle.IsOccupied) EngineIdleSource.Play(); else EngineIdleSource.Stop();
        }
    }
}

namespace Il2CppScheduleOne.Vehicles.Modification
{
    public enum EVehicleColor { Black, DarkGrey, Grey, White, Red, Orange, Yellow, Green, Blue, DarkBlue, Purple, Brown }

    /// The paint shop's menu; while open on a vehicle it previews colours on it.
    public class VehicleModMenu : Singleton<VehicleModMenu>
    {
        public LandVehicle currentVehicle;
        public bool IsOpen { get; private set; }

        // Host side: the player opens the menu on a vehicle at the shop, and leaves it.
        public void Open(LandVehicle vehicle) { currentVehicle = vehicle; IsOpen = true; }
        public void Close() { IsOpen = false; currentVehicle = null; }
    }
}
