/*
 * Keeps a car standing on each vehicle sale-sign display. A throttled Tick first finds the
 * displays. For each one it looks for an unowned vehicle with the sign's code near the display; on
 * the host it spawns one posed to line up with the display's mesh. While the car is there, the
 * display prop's renderers and colliders are turned off, and they are restored once the car is
 * gone. The display list, the set of demo car instance IDs and the set of already-frozen cars are
 * shared with three Harmony patches, which use IsDemo to let players enter these unowned cars and
 * to keep them parked. Reset drops all of this so the next Tick scans afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Chassis.Net;
using Chassis.Vehicles;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Sound;
using UnityEngine;

namespace Chassis.Rideables
{
    internal static class Showroom
    {
        // ------------------------------------------------------------------
        // Sale-sign display cars
        // ------------------------------------------------------------------
        //
        // Each VehicleSaleSign names the VehiclePrefab its display shows. The host
        // spawns that vehicle in the display's pose, and the display prop is hidden
        // while the car stands there.
        private static readonly System.Collections.Generic.List<Display> _displays = new System.Collections.Generic.List<Display>();
        /// <summary>
        /// Instance IDs of cars treated as display cars. Tick adds matched cars and HostPlace adds
        /// spawned ones, and only Reset ever removes any, so an ID outlives a despawned car.
        /// </summary>
        private static readonly HashSet<int> _demo = new HashSet<int>();
        /// <summary>
        /// Instance IDs of demo cars whose wheel physics StayParkedPatch has already turned off, so
        /// that step and its log run once per car.
        /// </summary>
        private static readonly HashSet<int> _held = new HashSet<int>();
        /// <summary>
        /// A car counts as standing on a display when it is under 1.5 m from the display root;
        /// Match compares squared distances, so against 2.25.
        /// </summary>
        private const float MatchDistance = 1.5f;
        /// <summary>
        /// Tick does its work at most once per 2 s of unscaled time, so pausing or time scaling
        /// does not stall it.
        /// </summary>
        private const float ScanSeconds = 2f;
        /// <summary>
        /// Each display waits at least 30 s between spawn attempts, and gives up after 3.
        /// </summary>
        private const float RetrySeconds = 30f;
        private const int MaxAttempts = 3;
        private static float _nextScan;
        /// <summary>
        /// Set after the first Scan, so the "no display cars" message is logged only once per
        /// Reset.
        /// </summary>
        private static bool _scanned;
        /// <summary>
        /// Makes the "waiting for" message appear only once until Reset.
        /// </summary>
        private static bool _waitLogged;

        /// <summary>
        /// Clears every display, demo ID and frozen car, and rewinds the scan timer so the next
        /// Tick scans at once.
        /// </summary>
        internal static void Reset()
        {
            _displays.Clear();
            _demo.Clear();
            _held.Clear();
            _nextScan = 0f;
            _scanned = false;
            _waitLogged = false;
        }

        /// <summary>A car standing on a sale-sign display. Nobody owns it, but the
        /// enter prompts and vehicle patches must still let a player use it.</summary>
        internal static bool IsDemo(LandVehicle lv)
        {
            // The Count check skips the instance ID lookup entirely while there are no display
            // cars.
            return lv != null && _demo.Count > 0 && _demo.Contains(lv.GetInstanceID());
        }

        // ------------------------------------------------------------------
        // The displays
        // ------------------------------------------------------------------

        // A display is identified by where it is, not by pointer: a scene reload
        // gives the cube a new object.
        private static string KeyOf(Transform t)
        {
            // Builds a path of name#siblingIndex from the root down. For example, a display that
            // is child 2 of "Lot", itself root object 0, gives "Lot#0/Display#2"; two same-named
            // siblings still get distinct keys.
            string k = t.name + "#" + t.GetSiblingIndex();
            for (Transform p = t.parent; p != null; p = p.parent) k = p.name + "#" + p.GetSiblingIndex() + "/" + k;
            return k;
        }

        private static void Scan()
        {
            Il2CppArrayBase<VehicleSaleSign> signs = UnityEngine.Object.FindObjectsOfType<VehicleSaleSign>();

            int n = 0;
            foreach (VehicleSaleSign s in signs)
            {
                if (s == null) continue;
                // The display root is the sign's direct parent; the car's meshes are looked for
                // under it.
                Transform root = s.transform.parent;
                if (root == null) { Core.Log.Warning("[Showroom] sale sign without a display above it - skipped."); continue; }
                if (s.VehiclePrefab == null) { Core.Log.Warning("[Showroom] the sale sign of " + root.name + " names no vehicle - skipped."); continue; }

                string key = KeyOf(root);
                // A root found again keeps its existing Display, with its car, attempts and hidden
                // state.
                if (_displays.Exists(d => d.Key == key)) continue;    // already known, kept
                _displays.Add(new Display { Key = key, Code = s.VehiclePrefab.vehicleCode, Root = root, Sign = s.transform });
                n++;
            }

            // Lists every display only when this scan added some; otherwise the empty-scene
            // message is logged at most once.
            if (n > 0)
            {
                List<string> parts = new List<string>();
                foreach (Display d in _displays) parts.Add(d.Root.name + "=" + d.Code);
                Core.Log.Msg("[Showroom] " + _displays.Count + " display car(s): " + string.Join(", ", parts.ToArray()) + ".");
            }
            else if (_displays.Count == 0 && !_scanned)
            {
                Core.Log.Msg("[Showroom] no display cars in this scene yet (" + signs.Length + " sale sign(s)).");
            }
            _scanned = true;
        }

        /// <summary>Periodic tick: scan for displays, find or spawn their cars, and swap
        /// the prop for the car.</summary>
        internal static void Tick()
        {
            // Throttle: the rest of Tick runs only when the 2 s window has passed.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanSeconds;
            // Scanning happens only while no display is known. Once any are found, signs that
            // appear later in the scene are not added until Reset.
            if (_displays.Count == 0) Scan();
            if (_displays.Count == 0) return;

            // Both the vehicle manager and the local player are needed, by HostPlace and by
            // Unstick; until they exist nothing is matched or spawned.
            if (!NetworkSingleton<VehicleManager>.InstanceExists || Player.Local == null)
            {
                if (!_waitLogged)
                    Core.Log.Msg("[Showroom] waiting for the " + (Player.Local == null ? "local player" : "vehicle manager") + " before the display cars are set up.");
                _waitLogged = true;
                return;
            }

            foreach (Display d in _displays)
            {
                // A destroyed root (Unity null after unload) leaves its entry in the list but
                // skips it.
                if (d.Root == null) continue;

                // The car may have despawned.
                if (d.Car == null) d.Car = Match(d);

                // A newly matched car is registered once. This also covers clients, where the
                // host's spawned car is found by Match rather than by HostPlace. If the local
                // player is standing where it appeared, they are moved out.
                if (d.Car != null && !_demo.Contains(d.Car.GetInstanceID()))
                {
                    _demo.Add(d.Car.GetInstanceID());
                    Core.Log.Msg("[Showroom] " + d.Root.name + " is " + Registry.Name(d.Car) + " here.");
                    Unstick(d.Car);
                }

                // Hide and Show do nothing when the prop is already in that state, so calling them
                // every tick only acts on changes. Only the host spawns; other peers keep the prop
                // until the host's car shows up.
                if (d.Car != null) Hide(d);
                else
                {
                    Show(d);
                    if (ChassisNet.IsHost) HostPlace(d);
                }
            }
        }

        /// <summary>
        /// Returns the first unowned vehicle whose code equals the display's, ignoring case, within
        /// MatchDistance of the display root; otherwise null.
        /// </summary>
        private static LandVehicle Match(Display d)
        {
            Vector3 at = d.Root.position;
            foreach (LandVehicle lv in Registry.All)
            {
                if (lv == null || lv.IsPlayerOwned) continue;    // a sign car is on the lot
                if (!string.Equals(lv.vehicleCode, d.Code, StringComparison.OrdinalIgnoreCase)) continue;
                if ((lv.transform.position - at).sqrMagnitude < MatchDistance * MatchDistance) return lv;
            }
            return null;
        }

        /// <summary>
        /// Rate-limited spawn. The attempt is counted before trying, so a null spawn and an
        /// exception each use one. For a first try at t=10, later tries come no earlier than t=40
        /// and t=70, after which the display stays a prop until Reset.
        /// </summary>
        private static void HostPlace(Display d)
        {
            if (d.Attempts >= MaxAttempts || Time.unscaledTime < d.NextAttempt) return;
            d.Attempts++;
            d.NextAttempt = Time.unscaledTime + RetrySeconds;

            try
            {
                VehicleManager vm = NetworkSingleton<VehicleManager>.Instance;
                LandVehicle prefab = vm.GetVehiclePrefab(d.Code);
                if (prefab == null)
                {
                    Core.Log.Error("[Showroom] no vehicle prefab '" + d.Code + "' for " + d.Root.name + " - it stays a prop.");
                    // A missing prefab won't appear on a retry, so further attempts are used up at
                    // once.
                    d.Attempts = MaxAttempts;
                    return;
                }

                Vector3 pos; Quaternion rot; string how;
                Pose(d, prefab, out pos, out rot, out how);

                LandVehicle car = vm.SpawnAndReturnVehicle(d.Code, pos, rot, false);
                if (car == null)
                {
                    Core.Log.Error("[Showroom] spawning '" + d.Code + "' for " + d.Root.name + " failed (attempt " + d.Attempts + " of " + MaxAttempts + ").");
                    return;    // try again
                }

                // Registered straight away, so IsDemo and the patches treat the car as a display
                // car before the next Tick.
                _demo.Add(car.GetInstanceID());
                d.Car = car;

                // The display's paint, if it has one.
                VehicleColor tint = d.Root.GetComponent<VehicleColor>();
                // Copies the colour shown on the display prop onto the spawned car.
                if (tint != null) car.SetOwnedColor(null, tint.displayedColor);
                else Core.Log.Warning("[Showroom] " + d.Root.name + " has no VehicleColor - the car keeps its default paint.");

                Core.Log.Msg("[Showroom] host: " + Registry.Name(car) + " placed on " + d.Root.name +
                             " at " + pos.ToString("F3") + " yaw " + rot.eulerAngles.y.ToString("F1") +
                             " (" + how + "), paint " + (tint != null ? tint.displayedColor.ToString() : "default") + ".");
                Hide(d);
                // Hide runs first, then the local player is moved off the new car.
                Unstick(car);
            }
            catch (Exception e)
            {
                Core.Log.Error("[Showroom] placing the car on " + d.Root.name + " failed (attempt " + d.Attempts + " of " + MaxAttempts + "): " + e);
            }
        }

        /// <summary>Pose the car so that its largest mesh also found on the display lines up
        /// with the display's copy of that mesh; without a shared mesh, the display root's pose.</summary>
        private static void Pose(Display d, LandVehicle prefab, out Vector3 pos, out Quaternion rot, out string how)
        {
            // Defaults, kept when the prefab and the display share no mesh.
            pos = d.Root.position; rot = d.Root.rotation; how = "display root, no shared mesh";

            // Mesh asset name -> the prefab's transform carrying it. Several transforms can
            // share one mesh; the first one is kept.
            Dictionary<string, Transform> byMesh = new Dictionary<string, Transform>();
            foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.sharedMesh == null) continue;
                string name = f.sharedMesh.name;
                if (!byMesh.ContainsKey(name)) byMesh.Add(name, f.transform);
            }

            MeshFilter best = null; Transform shared = null; float bestSize = 0f;
            // Picks the display mesh with the largest squared bounds diagonal that the prefab also
            // uses, skipping anything under the sign. Because bestSize starts at 0 and the test is
            // strict, zero-sized meshes are never chosen, and the first of equal sizes wins.
            foreach (MeshFilter f in d.Root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.sharedMesh == null) continue;
                Transform t;
                if (f.transform.IsChildOf(d.Sign)) continue;    // the sign itself is no part of the car
                if (!byMesh.TryGetValue(f.sharedMesh.name, out t)) continue;
                float size = f.sharedMesh.bounds.size.sqrMagnitude;
                if (size <= bestSize) continue;
                bestSize = size; best = f; shared = t;
            }
            if (best == null) return;    // stays at the display root

            // prefabTransform * inv(prefabMesh) == slotTransform * inv(slotMesh)
            Matrix4x4 local = prefab.transform.worldToLocalMatrix * shared.localToWorldMatrix;
            // Undoes that offset from the display's copy, which gives where the car root must be.
            // For example, a prefab mesh 1 m above its root, with the display copy at (5,1,3) and
            // no rotation, puts the car at (5,0,3).
            Matrix4x4 world = best.transform.localToWorldMatrix * local.inverse;
            // Position is the matrix's translation column. Rotation comes from its forward (z) and
            // up (y) columns, so any scale in the matrix is dropped.
            pos = world.GetColumn(3);
            rot = Quaternion.LookRotation(world.GetColumn(2), world.GetColumn(1));
            how = "matched on mesh '" + best.sharedMesh.name + "', " + (pos - d.Root.position).magnitude.ToString("F3") + " m from the display root";
        }

        /// <summary>If the local player stands inside or on a car that just appeared, move
        /// them to its exit point.</summary>
        private static void Unstick(LandVehicle car)
        {
            Player p = Player.Local;
            // A player already seated in some vehicle is left alone.
            if (p == null || car == null || p.CurrentVehicle != null) return;
            Vector3 at = p.transform.position;

            // Horizontal inside the car's own box: this is about being over it, not
            // about some distance. And the body itself, not the triggers.
            bool have = false; Bounds box = default;
            // Only enabled, solid colliders on active objects make up the body box; triggers would
            // enlarge it.
            foreach (Collider c in car.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!have) { box = c.bounds; have = true; }
                else box.Encapsulate(c.bounds);
            }
            if (!have) return;
            // The horizontal test is strict, so standing exactly on the box edge doesn't count.
            if (!(at.x > box.min.x && at.x < box.max.x && at.z > box.min.z && at.z < box.max.z)) return;
            // Inside the body, or standing on the roof/bed; not under it.
            if (at.y < box.min.y - 0.2f || at.y > box.max.y + 0.6f) return;

            // Only the car's first exit point is used; the player is placed 0.1 m above it.
            Transform exit = car.GetExitPoint(0);
            if (exit == null) { Core.Log.Error("[Showroom] the local player stands inside " + Registry.Name(car) + ", which has no exit point - not moved."); return; }
            PlayerSingleton<PlayerMovement>.Instance.Teleport(exit.position + Vector3.up * 0.1f, true);
            Core.Log.Msg("[Showroom] the local player stood in or on " + Registry.Name(car) + " at " + at.ToString("F2") + ", moved to its exit point " + exit.position.ToString("F2") + ".");
        }

        // ------------------------------------------------------------------
        // The prop <-> car swap
        // ------------------------------------------------------------------

        private static void Hide(Display d)
        {
            if (d.Hidden || d.Root == null) return;
            // Records each renderer's and collider's current enabled state before turning it off,
            // so Show restores parts that were already off as off. The sign's own subtree is left
            // visible and solid.
            d.Renderers.Clear(); d.Colliders.Clear();
            foreach (Renderer r in d.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.transform.IsChildOf(d.Sign)) continue;    // the sign stays
                d.Renderers.Add(new KeyValuePair<Renderer, bool>(r, r.enabled));
                r.enabled = false;
            }
            foreach (Collider c in d.Root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.transform.IsChildOf(d.Sign)) continue;
                d.Colliders.Add(new KeyValuePair<Collider, bool>(c, c.enabled));
                c.enabled = false;
            }
            d.Hidden = true;
            Core.Log.Msg("[Showroom] " + d.Root.name + " prop hidden (" + d.Renderers.Count + " renderer(s), " + d.Colliders.Count + " collider(s)) - its car stands there.");
        }

        private static void Show(Display d)
        {
            if (!d.Hidden || d.Root == null) return;
            // Parts destroyed since Hide are skipped; the rest get their recorded states back.
            foreach (KeyValuePair<Renderer, bool> r in d.Renderers) if (r.Key != null) r.Key.enabled = r.Value;
            foreach (KeyValuePair<Collider, bool> c in d.Colliders) if (c.Key != null) c.Key.enabled = c.Value;
            d.Hidden = false;
            Core.Log.Warning("[Showroom] the car of " + d.Root.name + " is gone - the prop is back.");
        }

        // ------------------------------------------------------------------
        // In-game checks
        // ------------------------------------------------------------------

        internal static LandVehicle CarAt(int i, out string name)
        {
            name = null;
            // An index outside the list gives null and a null name; a destroyed root gives the
            // name "?".
            if (i < 0 || i >= _displays.Count) return null;
            name = _displays[i].Root != null ? _displays[i].Root.name : "?";
            return _displays[i].Car;
        }

        internal static int Count { get { return _displays.Count; } }

        /// <summary>Show the hidden props' renderers again (or hide them once more) without
        /// spawning anything - for comparing the prop with its car.</summary>
        internal static string Ghost(bool on)
        {
            int n = 0;
            foreach (Display d in _displays)
            {
                if (!d.Hidden) continue;
                // Only renderers change. Colliders stay off and Hidden stays true, so a later Show
                // still restores the recorded states. "On" restores each recorded state, and "off"
                // turns all of them off.
                foreach (KeyValuePair<Renderer, bool> r in d.Renderers) if (r.Key != null) r.Key.enabled = on && r.Value;
                n++;
            }
            return "showroom ghost " + (on ? "on" : "off") + ": " + n + " prop(s)";
        }

        /// <summary>Drive the car's prompt as crosshair input would: hovered first - it
        /// builds the message - then, if asked, the interaction itself.</summary>
        internal static string Press(int i, bool interact)
        {
            string name;
            LandVehicle car = CarAt(i, out name);
            if (car == null || car.intObj == null) return "showroom press: no car at index " + i;
            // Hovered is invoked first so that HoveredPatch has set the message and state read on
            // the next line.
            car.intObj.onHovered.Invoke();
            string state = "prompt '" + car.intObj.message + "' state " + car.intObj.interactionState;
            if (interact) car.intObj.onInteractStart.Invoke();
            return "showroom press " + name + ": " + state + (interact ? ", interacted" : "");
        }

        private static string Engine(LandVehicle car)
        {
            VehicleSound s = car.GetComponentInChildren<VehicleSound>();
            // Reports whether the engine idle sound is playing, or "no sound" when the car has no
            // VehicleSound or idle source.
            if (s == null || s.EngineIdleSource == null) return " engine: no sound";
            return " engine idle " + (s.EngineIdleSource.IsPlaying ? "playing" : "silent")
                 + " vol " + s.EngineIdleSource.VolumeMultiplier.ToString("F2");
        }

        internal static string Describe()
        {
            // The count of known cars is the size of the demo set, which can exceed the number of
            // displays once cars have been replaced.
            StringBuilder sb = new StringBuilder("showroom: " + _displays.Count + " display(s), " + _demo.Count + " car(s) known");
            for (int i = 0; i < _displays.Count; i++)
            {
                Display d = _displays[i];
                sb.Append("\n " + i + " " + (d.Root != null ? d.Root.name : "?") + " " + d.Code + " -> " +
                          (d.Car != null ? Registry.Name(d.Car) + " owned " + d.Car.IsPlayerOwned +
                           " kinematic " + (d.Car.Rb != null && d.Car.Rb.isKinematic) + " paint " + d.Car.OwnedColor +
                           " seats " + d.Car.CurrentPlayerOccupancy + "/" + d.Car.Capacity +
                           " off " + (d.Car.transform.position - d.Root.position).magnitude.ToString("F3") + " m" + Engine(d.Car)
                     : "no car (attempts " + d.Attempts + ")") + (d.Hidden ? ", prop hidden" : ", prop shown"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Per-display state. Key identifies the root by path, and Code is the vehicle code the
        /// sign names. Attempts and NextAttempt limit spawning. Renderers and Colliders pair each
        /// prop part with its enabled state from before Hide.
        /// </summary>
        private sealed class Display
        {
            internal string Key, Code;
            internal Transform Root, Sign;
            internal LandVehicle Car;
            internal int Attempts;
            internal float NextAttempt;
            internal bool Hidden;
            internal readonly List<KeyValuePair<Renderer, bool>> Renderers = new List<KeyValuePair<Renderer, bool>>();
            internal readonly List<KeyValuePair<Collider, bool>> Colliders = new List<KeyValuePair<Collider, bool>>();
        }

        /// <summary>A display car belongs to nobody; offer "Enter vehicle" on it anyway,
        /// or "Vehicle full" when every seat is taken.</summary>
        [HarmonyLib.HarmonyPatch(typeof(LandVehicle), "Hovered")]
        private static class HoveredPatch
        {
            /// <summary>
            /// Runs after the game's Hovered and overrides its prompt, but only for unowned display
            /// cars; owned cars keep the game's behaviour.
            /// </summary>
            private static void Postfix(LandVehicle __instance)
            {
                try
                {
                    if (!Showroom.IsDemo(__instance) || __instance.IsPlayerOwned) return;
                    if (__instance.CurrentPlayerOccupancy < __instance.Capacity)
                    {
                        __instance.intObj.SetMessage("Enter vehicle");
                        __instance.intObj.SetInteractableState(InteractableObject.EInteractableState.Default);
                    }
                    else
                    {
                        __instance.intObj.SetMessage("Vehicle full");
                        __instance.intObj.SetInteractableState(InteractableObject.EInteractableState.Invalid);
                    }
                }
                catch (Exception e) { Core.Log.Error("[Showroom] the Enter prompt failed: " + e.Message); }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LandVehicle), "Interacted")]
        private static class InteractedPatch
        {
            private static void Postfix(LandVehicle __instance)
            {
                try
                {
                    // The checks run in order: only unowned display cars qualify, then a player
                    // who just got out is not put straight back in, then a full car is refused.
                    if (!Showroom.IsDemo(__instance) || __instance.IsPlayerOwned) return;
                    if (__instance.justExitedVehicle) { Core.Log.Msg("[Showroom] " + Registry.Name(__instance) + ": just got out, not entering again."); return; }
                    if (__instance.CurrentPlayerOccupancy >= __instance.Capacity) { Core.Log.Msg("[Showroom] " + Registry.Name(__instance) + " is full."); return; }
                    Core.Log.Msg("[Showroom] entering " + Registry.Name(__instance) + ".");
                    __instance.EnterVehicle();
                }
                catch (Exception e) { Core.Log.Error("[Showroom] entering the showroom car failed: " + e); }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LandVehicle), "UpdatePhysicallySimulated")]
        private static class StayParkedPatch
        {
            /// <summary>
            /// A prefix that returns false skips the game's UpdatePhysicallySimulated for display
            /// cars; every other car returns true and runs normally.
            /// </summary>
            private static bool Prefix(LandVehicle __instance)
            {
                if (!IsDemo(__instance)) return true;
                try
                {
                    // A display car stays put: kinematic, no interpolation, wheels
                    // without physics.
                    UnityEngine.Rigidbody rb = __instance.Rb;
                    // Velocities are zeroed before the body turns kinematic, so the car is left
                    // with no motion.
                    if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
                    if (rb != null) rb.interpolation = UnityEngine.RigidbodyInterpolation.None;
                    if (_held.Add(__instance.GetInstanceID()))
                    {
                        foreach (Il2CppScheduleOne.Vehicles.Wheel w in __instance.wheels)
                            if (w != null) w.SetPhysicsEnabled(false);
                        Core.Log.Msg("[Showroom] " + Registry.Name(__instance) + " held in place (kinematic, wheels off).");
                    }
                    // Cleared on every call, not only the first, so the car never counts as
                    // physically simulated.
                    __instance.IsPhysicallySimulated = false;
                }
                catch (Exception e) { Core.Log.Error("[Showroom] holding " + Registry.Name(__instance) + " in place failed: " + e.Message); }
                // Returns false even when the try block failed, so a display car never runs the
                // game's physics update.
                return false;
            }
        }

    }
}
