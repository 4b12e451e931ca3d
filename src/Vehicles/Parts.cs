using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Chassis.Api;
using Chassis.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using MelonLoader;
using UnityEngine;

namespace Chassis.Vehicles
{
    /// <summary>
    /// Takes care of the vehicle parts that really move: the steering wheel, the lids and the wipers.
    ///
    /// Each pivot is found once in the model. Every frame it is put back to where it rests and turned by
    /// what the game says: the steering angle of the vehicle, what the host has opened, and the weather.
    ///
    /// The way a part turns comes out of where it already sits, unless the profile gives a sign. A profile
    /// entry decides the angle, how long a part takes, and which end of the storage it belongs to.
    /// </summary>
    internal static class Parts
    {
        /// <summary>
        /// Beyond this distance from the main camera the steering wheel and wipers are not posed,
        /// to save work on far vehicles; lids still move so their state stays current.
        /// </summary>
        private const float PoseRange = 80f;   // metres
        private const float RainPollSeconds = 1f;
        private const float RunningKmh = 2f;
        private const float WheelSpeed = 200f; // deg/s

        // Forces the rain on or off while set. null = ask the weather.
        internal static bool? RainOverride;
        /// <summary>
        /// Set once a weather read throws; from then on RainAt returns 0 without trying again,
        /// until Reset.
        /// </summary>
        private static bool _rainBroken;

        // One rig per vehicle, kept by the vehicle's instance id.
        private static readonly Dictionary<int, Rig> _rigs = new();

        /// <summary>A part hinged on an axis, kept with the rotation it rests in.</summary>
        private sealed class Pivot
        {
            internal PartProfile P;
            internal Transform T;
            internal Quaternion Rest;
            internal Vector3 Axis;       // in the part's rest space
            /// <summary>
            /// Only +1 or -1: a profile sign, if not zero, wins; otherwise TopRight or Lifts pick
            /// it from the rest pose.
            /// </summary>
            internal float Dir = 1f;     // the way the part turns, decided once, from where it rests
            /// <summary>
            /// Lids ease from 0 (rest) to 1 (full Angle); the pose uses a smoothstep of this, not
            /// the raw value.
            /// </summary>
            internal float Open;         // 0..1
            /// <summary>
            /// Wiper cycle position in 0..1; a non-zero phase keeps the wiper moving after the rain
            /// stops until it is back at rest.
            /// </summary>
            internal float Phase;
            /// <summary>
            /// Rate-limited steering angle; TurnedSet is false until the first frame, so that frame
            /// snaps straight to the target.
            /// </summary>
            internal float Turned;       // how far the steering wheel has got
            internal bool TurnedSet;
            /// <summary>
            /// The last open state that was logged, so each change is logged once and not every
            /// frame.
            /// </summary>
            internal bool Logged;
        }

        private sealed class Rig
        {
            internal LandVehicle V;
            internal ChassisProfile Profile;
            internal Transform Frame;
            internal Pivot Steering;
            internal readonly List<Pivot> Lids = new();
            internal readonly List<Pivot> Wipers = new();
            internal bool Wiping;
            internal float Rain;
            internal float NextRain;
        }

        /// <summary>The pivot, the axis it hangs on in world space, and the way it is turned now.</summary>
        internal static bool Wheel(LandVehicle lv, out Transform pivot, out Vector3 axis, out float angle)
        {
            pivot = null;
            axis = Vector3.forward;
            angle = 0f;
            Rig rig = RigOf(lv);
            if (rig?.Steering == null || rig.Steering.T == null) return false;
            Pivot s = rig.Steering;
            pivot = s.T;
            // The hinge axis is taken from the rest rotation and the parent, so the turn the wheel
            // already has does not tilt the reported axis.
            axis = s.T.parent != null ? s.T.parent.rotation * (s.Rest * s.Axis) : s.Rest * s.Axis;
            // Before the first Turn the target angle is reported, so callers never see a stale
            // zero.
            angle = (s.TurnedSet ? s.Turned : SteerAngle(lv, rig.Profile.Steering)) * s.Dir;
            return true;
        }

        /// <summary>
        /// How far the steering wheel has come with the front wheels. It follows the vehicle's steering
        /// angle, but only at the speed a wheel can go - otherwise a tap on the key is a twitch of the
        /// whole wheel.
        /// </summary>
        private static float Turn(Rig rig, LandVehicle lv, float dt)
        {
            Pivot s = rig.Steering;
            float want = SteerAngle(lv, rig.Profile.Steering);
            // At 200 deg/s and 60 fps the wheel moves at most about 3.3 degrees a frame toward the
            // target.
            s.Turned = s.TurnedSet ? Mathf.MoveTowards(s.Turned, want, WheelSpeed * dt) : want;
            s.TurnedSet = true;
            return s.Turned;
        }

        /// <summary>
        /// Max is the limit on the wheel angle after Ratio; with Ratio 10 and Max 450, a 30 degree
        /// steer (300) passes, while 50 degrees (500) is clipped to 450.
        /// </summary>
        private static float SteerAngle(LandVehicle lv, SteeringProfile s)
            => Mathf.Clamp(lv.CurrentSteerAngle * s.Ratio, -s.Max, s.Max);

        /// <summary>Asks the host to open or close a part of the vehicle's profile.</summary>
        internal static void Request(LandVehicle lv, string part, bool open)
        {
            // The request is checked against the local profile first, so unknown parts never reach
            // the host.
            if (lv == null) { Core.Log.Warning($"[Parts] '{part}' asked for a vehicle that is gone."); return; }
            if (ChassisApi.For(lv)?.Part(part) == null)
            {
                Core.Log.Warning($"[Parts] {Registry.Name(lv)} has no part '{part}' in its profile.");
                return;
            }
            // The id is written invariant so a host in any locale parses it the same way.
            ChassisNet.ToHost("req.part", Ids.Of(lv).ToString(CultureInfo.InvariantCulture), part, open ? "1" : "0");
        }

        /// <summary>Tells the host at which end of the storage it is being opened, the front or the rear.</summary>
        internal static void RequestStorageEnd(LandVehicle lv, bool front)
        {
            if (lv == null) { Core.Log.Warning("[Parts] storage end asked for a vehicle that is gone."); return; }
            ChassisNet.ToHost("req.side", Ids.Of(lv).ToString(CultureInfo.InvariantCulture), front ? "1" : "0");
        }

        /// <summary>
        /// Open part names, stored lower-case, by network vehicle id; IsOpen and MoveLids compare
        /// in lower case too.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> _open = new();
        // What the host has said about the ends of the storage.
        private static readonly Dictionary<int, bool> _storageFront = new();

        /// <summary>Whether the host has said a part here is open.</summary>
        internal static bool IsOpen(LandVehicle lv, string part)
            => lv != null && _open.TryGetValue(Ids.Of(lv), out var s) && s.Contains(part.ToLowerInvariant());

        internal static void OnPart(int vehicle, string part, bool open)
        {
            if (!_open.TryGetValue(vehicle, out var s)) _open[vehicle] = s = new HashSet<string>();
            // Only a real change is logged; a repeated open or a close of a closed part stays
            // silent.
            if (open ? s.Add(part.ToLowerInvariant()) : s.Remove(part.ToLowerInvariant()))
                Core.Log.Msg($"[Parts] net {vehicle}: {part}{(open ? " opened" : " closed")} on request.");
        }

        internal static void OnStorageEnd(int vehicle, bool front)
        {
            // A vehicle with no entry counts as rear, so the first "front" message logs and the
            // first "rear" one does not.
            _storageFront.TryGetValue(vehicle, out bool was);
            _storageFront[vehicle] = front;
            if (was != front) Core.Log.Msg($"[Parts] net {vehicle}: storage opened at the {(front ? "front" : "rear")}.");
        }

        /// <summary>Sends every open part and every storage opened at the front to all players.</summary>
        internal static void HostReplay()
        {
            // Only open parts and front ends are sent; the receiving side must therefore start
            // from all closed and rear.
            foreach (var kv in _open)
                foreach (string part in kv.Value)
                    ChassisNet.ToAll("part", kv.Key.ToString(CultureInfo.InvariantCulture), part, "1");
            foreach (var kv in _storageFront)
                if (kv.Value) ChassisNet.ToAll("side", kv.Key.ToString(CultureInfo.InvariantCulture), "1");
        }

        /// <summary>After the game has moved every vehicle for the frame.</summary>
        internal static void LateTick()
        {
            // With no profiled vehicles nothing is ticked, and rigs stay as they are.
            if (Registry.Profiled.Count == 0) return;
            float now = Time.time;
            float dt = Time.deltaTime;
            Camera cam = Camera.main;
            // With no camera the range check is skipped and every vehicle is posed.
            Vector3 at = cam != null ? cam.transform.position : Vector3.zero;

            foreach (LandVehicle lv in Registry.Profiled)
            {
                if (lv == null) continue;
                Rig rig = RigOf(lv);
                if (rig == null) continue;

                // Lids move before the range check, so a far lid's Open value stays in step and
                // does not jump when it comes back into range.
                MoveLids(rig, dt);

                if (cam != null && (lv.transform.position - at).sqrMagnitude > PoseRange * PoseRange) continue;
                if (rig.Steering != null && rig.Steering.T != null) Pose(rig.Steering, Turn(rig, lv, dt));
                Wipe(rig, now, dt);
            }
        }

        internal static void Forget(LandVehicle lv)
        {
            // A null entry is still removed; a real rig is first put back to rest so the model is
            // not left turned.
            if (lv == null || !_rigs.TryGetValue(lv.GetInstanceID(), out Rig rig)) return;
            if (rig != null) Restore(rig);
            _rigs.Remove(lv.GetInstanceID());
        }

        private static Rig RigOf(LandVehicle lv)
        {
            if (lv == null) return null;
            ChassisProfile profile = ChassisApi.For(lv);
            int id = lv.GetInstanceID();
            // A rig is rebuilt when the profile object changes or the frame transform was
            // destroyed.
            if (_rigs.TryGetValue(id, out Rig rig) && rig != null && ReferenceEquals(rig.Profile, profile) && rig.Frame != null)
                return rig;
            // The old rig's pivots go back to rest before a new rig poses them, so rest rotations
            // are read from the untouched model.
            if (rig != null) Restore(rig);
            if (profile == null) { _rigs.Remove(id); return null; }   // loses the assignment: stock behaviour again
            rig = Build(lv, profile);
            _rigs[id] = rig;
            return rig;
        }

        /// <summary>
        /// Finds the frame of the profile in the model, and under it the steering wheel and every part
        /// the profile names.
        /// </summary>
        private static Rig Build(LandVehicle lv, ChassisProfile profile)
        {
            // A rig without a frame is kept and returned, so it is not rebuilt every frame; it has
            // no pivots and so moves nothing.
            var rig = new Rig { V = lv, Profile = profile, Frame = Frames.Resolve(lv.transform, profile.Frame) };
            if (rig.Frame == null)
            {
                Core.Log.Warning($"[Parts] {Registry.Name(lv)}: frame '{profile.Frame}' not found - nothing moves on it yet.");
                return rig;
            }

            var missing = new List<string>();
            if (profile.Steering != null && !string.IsNullOrEmpty(profile.Steering.Path))
            {
                Pivot p = MakePivot(rig, profile.Steering.Path, profile.Steering.Axis);
                if (p == null) missing.Add($"steering wheel '{profile.Steering.Path}'");
                else
                {
                    // Mathf.Sign turns any non-zero profile sign into +1 or -1.
                    p.Dir = profile.Steering.Sign != 0f ? Mathf.Sign(profile.Steering.Sign) : TopRight(rig, p);
                    rig.Steering = p;
                }
            }
            foreach (PartProfile part in profile.Parts)
            {
                if (part == null || string.IsNullOrEmpty(part.Path)) continue;
                Pivot p = MakePivot(rig, part.Path, part.Axis);
                if (p == null) { missing.Add($"{part.Kind} '{part.Path}'"); continue; }
                p.P = part;
                p.Dir = part.Sign != 0f ? Mathf.Sign(part.Sign) : Lifts(rig, p);
                // Any kind other than "wiper" is treated as a lid.
                if (part.Kind == "wiper") rig.Wipers.Add(p); else rig.Lids.Add(p);
            }

            Core.Log.Msg($"[Parts] {Registry.Name(lv)} ({profile.Code}): {(rig.Steering != null ? $"steering wheel turning {(rig.Steering.Dir > 0f ? "+" : "-")}" : "no steering wheel")}, {rig.Lids.Count} lid(s), {rig.Wipers.Count} wiper(s)" +
                       (missing.Count > 0 ? $"; not in the model: {string.Join(", ", missing)}" : "") + ".");
            return rig;
        }

        private static Pivot MakePivot(Rig rig, string path, Vector3 axis)
        {
            Transform t = Frames.Resolve(rig.Frame, path);
            // The frame itself is refused as a pivot, as turning it would turn the whole set of
            // parts.
            if (t == null || t == rig.Frame) return null;
            // A zero axis falls back to forward, so AngleAxis always gets a unit axis.
            return new Pivot { T = t, Rest = t.localRotation, Axis = axis.sqrMagnitude > 0f ? axis.normalized : Vector3.forward };
        }

        private static Vector3 AxisWorld(Pivot p)
            => p.T.parent != null ? p.T.parent.rotation * (p.Rest * p.Axis) : p.Rest * p.Axis;

        /// <summary>
        /// The way that turns the top of the wheel to the right of the frame, which is the way that makes
        /// the vehicle steer to the right.
        /// </summary>
        private static float TopRight(Rig rig, Pivot p)
        {
            Vector3 a = AxisWorld(p);
            // The frame's up direction is flattened into the wheel's plane of turning, so the 10
            // degree test turn measures sideways travel of the rim top.
            Vector3 top = Vector3.ProjectOnPlane(rig.Frame.up, a).normalized;
            Vector3 push = Quaternion.AngleAxis(10f, a) * top - top;
            return Vector3.Dot(push, rig.Frame.right) >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// Which way lifts the part: the way that moves the centre of its renderers upwards, found from the
        /// geometry itself and wherever the hinge is.
        /// </summary>
        private static float Lifts(Rig rig, Pivot p)
        {
            Vector3 centre = Vector3.zero;
            int n = 0;
            foreach (Renderer r in p.T.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                centre += r.bounds.center;
                n++;
            }
            // Nothing to lift.
            if (n == 0) return 1f;
            // The renderers' mean centre relative to the hinge; a 10 degree turn that raises it
            // sets Dir to +1.
            Vector3 above = centre / n - p.T.position;
            Vector3 push = Quaternion.AngleAxis(10f, AxisWorld(p)) * above - above;
            return Vector3.Dot(push, rig.Frame.up) >= 0f ? 1f : -1f;
        }

        private static void Pose(Pivot p, float degrees)
        {
            // The turn is applied on top of the rest rotation, so poses never add up from frame to
            // frame.
            p.T.localRotation = p.Rest * Quaternion.AngleAxis(degrees * p.Dir, p.Axis);
        }

        private static void MoveLids(Rig rig, float dt)
        {
            if (rig.Lids.Count == 0) return;
            int id = Ids.Of(rig.V);
            _open.TryGetValue(id, out HashSet<string> open);
            bool storageOpen = false;
            // Storage is read through the interop wrapper and may throw; then the storage counts
            // as closed for this frame.
            try { storageOpen = rig.V.Storage != null && rig.V.Storage.IsOpened; }
            catch (Exception e) { Core.Log.Warning($"[Parts] could not read the storage of {Registry.Name(rig.V)}: {e.Message}"); }
            // Which end of the storage it is opened at, as the host has said.
            _storageFront.TryGetValue(id, out bool front);

            foreach (Pivot p in rig.Lids)
            {
                // Wipers move with the rain, not with this.
                bool want = (open != null && open.Contains(p.P.Name.ToLowerInvariant())) ||
                            (storageOpen && ((p.P.Storage == "front" && front) || (p.P.Storage == "rear" && !front)));
                if (want != p.Logged)
                {
                    p.Logged = want;
                    Core.Log.Msg($"[Parts] {Registry.Name(rig.V)} {p.P.Name} {(want ? "opens" : "closes")}.");
                }
                // Seconds is the full open or close time, kept at 0.05 s or more to avoid a
                // division by zero.
                p.Open = Mathf.MoveTowards(p.Open, want ? 1f : 0f, dt / Mathf.Max(0.05f, p.P.Seconds));
                // Smoothstep: 0.5 gives 0.5 and 0.25 gives about 0.16, so the lid starts and stops
                // gently.
                float e = p.Open * p.Open * (3f - 2f * p.Open);
                Pose(p, p.P.Angle * e);
            }
        }

        private static void Wipe(Rig rig, float now, float dt)
        {
            if (rig.Wipers.Count == 0) return;

            // Rain and running state are polled once a second; the sweep itself runs every frame.
            if (now >= rig.NextRain)
            {
                rig.NextRain = now + RainPollSeconds;
                float rain = RainAt(rig.V);
                // The wipers are off until somebody is in the car or it is moving, and finish their sweep
                // when the rain stops.
                bool going = rig.V.IsOccupied || Mathf.Abs(rig.V.Speed_Kmh) > RunningKmh;
                bool raining = rain > 0f && !rig.V.IsUnderCover;
                bool on = raining && going;
                if (on != rig.Wiping)
                    Core.Log.Msg($"[Parts] {Registry.Name(rig.V)} wipers {(on ? $"on (rain {rain:F2})" : $"off ({(!raining ? (rig.V.IsUnderCover ? "under cover" : "no rain") : "not running")})")}.");
                rig.Wiping = on;
                rig.Rain = rain;
            }

            foreach (Pivot p in rig.Wipers)
            {
                if (!rig.Wiping && p.Phase == 0f) continue;
                // Rain 0 uses Seconds per cycle and rain 1 uses FastSeconds; rain above 1 is
                // clamped.
                float secondsCycle = Mathf.Lerp(p.P.Seconds, p.P.FastSeconds, Mathf.Clamp01(rig.Rain));
                p.Phase += dt / Mathf.Max(0.1f, secondsCycle);
                // When the wiper is off, phase stops at 0, which is the rest pose, so the wiper
                // parks instead of freezing mid-sweep.
                if (p.Phase >= 1f) p.Phase = rig.Wiping ? p.Phase - 1f : 0f;
                // A cosine from 0 to Angle and back over one cycle: 0.5 phase gives the full
                // Angle.
                Pose(p, p.P.Angle * (0.5f - 0.5f * Mathf.Cos(p.Phase * 2f * Mathf.PI)));
            }
        }

        /// <summary>
        /// How rainy it is where the vehicle is, from the weather volumes of the game's environment
        /// manager. Once reading it fails, it counts as dry from then on.
        /// </summary>
        private static float RainAt(LandVehicle lv)
        {
            // The override wins even after a failed read.
            if (RainOverride.HasValue) return RainOverride.Value ? 1f : 0f;
            if (_rainBroken) return 0f;
            try
            {
                if (!NetworkSingleton<EnvironmentManager>.InstanceExists) return 0f;
                EnvironmentManager env = NetworkSingleton<EnvironmentManager>.Instance;
                if (!env.HasActiveWeatherVolumes()) return 0f;
                var weather = env.GetWeatherProfileFromPosition(lv.transform.position);
                return weather != null && weather.Conditions != null ? weather.Conditions.Rainy : 0f;
            }
            catch (Exception e)
            {
                _rainBroken = true;
                Core.Log.Error($"[Parts] reading the weather failed, the wipers stay still from now on: {e.Message}");
                return 0f;
            }
        }

        /// <summary>Puts every pivot back to where it rests.</summary>
        private static void Restore(Rig rig)
        {
            if (rig.Steering?.T != null) rig.Steering.T.localRotation = rig.Steering.Rest;
            foreach (Pivot p in rig.Lids) if (p.T != null) p.T.localRotation = p.Rest;
            foreach (Pivot p in rig.Wipers) if (p.T != null) p.T.localRotation = p.Rest;
        }

        // --- diagnostics ---------------------------------------------------------------------------

        internal static string Describe(LandVehicle lv)
        {
            string Rot(Transform t) => t == null ? "-" : t.localEulerAngles.ToString("F0");
            Rig rig = RigOf(lv);
            if (rig == null) return $"parts: {Registry.Name(lv)} has no profile";
            var sb = new StringBuilder($"parts of {Registry.Name(lv)}: steer {lv.CurrentSteerAngle:F1}");
            if (rig.Steering != null) sb.Append($" wheel {Rot(rig.Steering.T)} dir {rig.Steering.Dir}");
            foreach (Pivot p in rig.Lids) sb.Append($" | {p.P.Name} {p.Open:F2} {Rot(p.T)}");
            sb.Append($" | wipers {(rig.Wiping ? "on" : "off")}");
            foreach (Pivot p in rig.Wipers) sb.Append($" {p.P.Name} {Rot(p.T)}");
            return sb.ToString();
        }

        internal static void Reset()
        {
            // Rigs are dropped without Restore; the pivots are not put back to rest here.
            _rigs.Clear();
            _open.Clear();
            _storageFront.Clear();
            _rainBroken = false;
            RainOverride = null;
        }
    }
}
