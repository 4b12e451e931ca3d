/*
 * Binds the switches listed in a vehicle's profile to nodes of its built interior, lets a driver
 * aim at them and use them, and keeps every machine agreeing on their state. A driver's click,
 * scroll or an API call becomes a "req.ctl" request to the host. HostUse checks the seat,
 * normalises the value, runs any built-in effect and broadcasts "ctl". OnUse stores the value,
 * runs a mod's registered handler and raises the API event. Tick animates each bound node toward
 * what the switch shows, and HostReplay/OnStates carry all stored states to a client. Bound cabs
 * live in `_cabs` until Forget, ForgetAll, Reset or pruning drops them.
 */
using Chassis.Api;
using Chassis.Interior;
using Chassis.Net;
using Chassis.Vehicles;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Chassis.Instruments
{
    /// <summary>The switches in a vehicle's cab, each bolted to a node of the kit.</summary>
    internal static class Controls
    {
        /// <summary>How far a driver's hand carries a switch, in metres.</summary>
        internal const float Reach = 0.9f;
        /// <summary>
        /// Tick skips any vehicle farther than this from the main camera; the test compares squared
        /// lengths, so 30 m means 900 m².
        /// </summary>
        const float Range = 30f;
        /// <summary>
        /// Click and OnUse both set PressUntil from this, so a local press and the host's echo each
        /// restart the same window.
        /// </summary>
        const float PressSeconds = 0.18f;     // how long a button stays down after a use
        /// <summary>
        /// Feeds Tick's smoothing factor k = 1 - exp(-dt / 0.06); at 60 fps (dt ≈ 0.0167 s) k ≈
        /// 0.24, so each frame covers about a quarter of the remaining distance, whatever the frame
        /// rate.
        /// </summary>
        const float MoveSeconds = 0.06f;      // time constant of the switch movement
        /// <summary>
        /// Applies only to toggles and knobs, through QuietUntil; a button's click has no such
        /// delay.
        /// </summary>
        const float QuietSeconds = 1f;        // no click in the first second of a cab

        /// <summary>Names of the switch actions the mod knows, lower-cased.</summary>
        internal static readonly HashSet<string> BuiltIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "lights", "hazard", "indicator",
            "indicator_left", "indicator_right", "horn",
            "trip_reset",
        };

        /// <summary>
        /// Handlers registered by mods, keyed case-insensitively by action name. OnUse consults it
        /// only for actions outside BuiltIn, and RegisterAction refuses built-in names, so the two
        /// sets never overlap.
        /// </summary>
        static readonly Dictionary<string, Action<ControlUse>> _actions
            = new Dictionary<string, Action<ControlUse>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys of warnings already logged, so a broken profile entry or an unregistered action is
        /// reported once, not on every bind or use. Binding warnings use "code|kind|name"-style
        /// keys, missing handlers use "action|name". ForgetAll and Reset empty it, and
        /// RegisterAction removes its own key.
        /// </summary>
        static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bound cabs keyed by the vehicle's Unity instance ID, not its network id. Tick drops
        /// entries whose vehicle has been destroyed.
        /// </summary>
        static readonly Dictionary<int, Cab> _cabs = new Dictionary<int, Cab>();

        /// <summary>
        /// One vehicle's bound switches, together with the profile object they came from. Of
        /// compares that object by reference to tell whether the binding is still current.
        /// </summary>
        sealed class Cab
        {
            internal LandVehicle V;
            internal ChassisProfile Profile;            // which profile the switches came from
            /// <summary>
            /// Only switches that passed every check in Of; may be empty while the Cab itself stays
            /// cached.
            /// </summary>
            internal readonly List<Bound> Items = new List<Bound>();
        }

        /// <summary>
        /// Runtime state of one switch bound to one node. Of creates it, Tick moves it, Hit aims at
        /// it and Release puts its node back.
        /// </summary>
        internal sealed class Bound
        {
            internal LandVehicle V;
            internal ControlProfile P;
            /// <summary>
            /// Always "button", "toggle" or "knob" in lower case, since Of skips every other kind.
            /// </summary>
            internal string Kind;

            /// <summary>
            /// The node the switch moves. Tick skips the switch and Hit returns a miss once it is
            /// destroyed.
            /// </summary>
            internal Transform T;
            internal Quaternion Rest;
            /// <summary>
            /// Local pose captured at binding. Tick composes every movement onto Rest and RestPos,
            /// and Release restores them.
            /// </summary>
            internal Vector3 RestPos;

            // The aiming box, in the switch's own node — a box around the piece.
            internal Vector3 BoxCenter;
            /// <summary>
            /// In the node's local space. Box keeps each component at least 2 cm of world length.
            /// </summary>
            internal Vector3 BoxSize;

            // Where the switch is showing right now, in degrees about Axis.
            internal float Angle;                       // toggle and knob
            /// <summary>
            /// Displacement along Axis, in the node's parent units; eases toward P.Press while the
            /// button is down and back to 0.
            /// </summary>
            internal float Pressed;                     // button: how far it is down
            internal float PressUntil;                  // button: in the cab, until this time
            /// <summary>
            /// Kept apart from Angle so the click sounds once when the target changes, not on every
            /// frame of the movement.
            /// </summary>
            internal float Goal;                        // the position being moved to
            internal float QuietUntil;                  // the click waits until this time
            /// <summary>
            /// Whether the button was down on the previous Tick, so a click plays only on the frame
            /// it goes down.
            /// </summary>
            internal bool WasPressed;

            internal bool OutlineMade;
            /// <summary>
            /// Release destroys these objects and the Zone when the cab is unbound.
            /// </summary>
            internal readonly List<GameObject> Outline = new List<GameObject>();
            internal readonly List<Bounds> OutlineBounds = new List<Bounds>();
            internal GameObject Zone;                   // the drawn box the look ray must meet
        }

        // ------------------------------------------------------------------
        // Binding

        static readonly List<Bound> _none = new List<Bound>();
        /// <summary>
        /// Scratch list reused by Tick's pruning, because removing from `_cabs` while enumerating
        /// it would throw.
        /// </summary>
        static readonly List<int> _gone = new List<int>();

        /// <summary>The switches of a car, bound to the nodes of its built kit. Empty while the kit
        /// is incomplete, or when this car is not known. A cab bound from an older profile is
        /// released and bound again from the current one.</summary>
        internal static List<Bound> Of(LandVehicle lv)
        {
            // Each early return hands back the shared `_none` list, so callers must treat the
            // result as read-only.
            if (lv == null) return _none;
            ChassisProfile p = ChassisApi.For(lv);
            // A profile without switches creates no Cab at all.
            if (p == null || p.Controls.Count == 0) return _none;
            if (!BaseInterior.Ready(lv, p)) return _none;           // the kit first, the switches next

            int id = lv.GetInstanceID();
            Cab cab;
            // Cached only while the very same profile object is in use; a replaced profile, even
            // with equal content, causes a rebind.
            if (_cabs.TryGetValue(id, out cab) && ReferenceEquals(cab.Profile, p)) return cab.Items;
            // Release puts the old nodes back at rest first, so the Rest and RestPos captured
            // below are untouched poses, not mid-animation ones.
            if (cab != null) Release(cab);
            cab = new Cab { V = lv, Profile = p };
            // Stored before any switch is checked, so a cab that ends up with no items is still
            // cached, and later calls return its empty list without warning or logging again.
            _cabs[id] = cab;

            // The cab exists, so the kit does too — the frame resolves through the interior.
            Transform frame = Frames.Resolve(lv.transform, p.Frame);

            // Case-insensitive, so "Horn" and "horn" count as the same name and the second one is
            // skipped.
            HashSet<string> named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ControlProfile c in p.Controls)
            {
                if (c == null) continue;
                // A null Kind becomes "" and falls into the warning below.
                string kind = (c.Kind ?? "").ToLowerInvariant();
                if (kind != "button" && kind != "toggle" && kind != "knob")
                {
                    Warn(p.Code, "kind|" + c.Name, "switch '" + c.Name + "' has the kind '" + c.Kind
                        + "' - button, toggle or knob; it is skipped.");
                    continue;
                }
                // Names are registered only after the kind check passes, so duplicates are counted
                // among valid switches only.
                if (string.IsNullOrEmpty(c.Name) || !named.Add(c.Name))
                {
                    Warn(p.Code, "name|" + c.Name, "switch '" + c.Name + "' needs a name of its own in the profile"
                        + " - it is skipped.");
                    continue;
                }
                // Paths are resolved below the profile's frame, not below the vehicle root.
                Transform t = string.IsNullOrEmpty(c.Path) ? null : Frames.Resolve(frame, c.Path);
                if (t == null)
                {
                    Warn(p.Code, "path|" + c.Path, "switch '" + c.Name + "' path '" + c.Path
                        + "' not found below the frame - it cannot be used.");
                    continue;
                }

                Bound b = new Bound
                {
                    V = lv, P = c, Kind = kind, T = t,
                    Rest = t.localRotation, RestPos = t.localPosition,
                };
                // Box also fills BoxCenter and BoxSize on success.
                if (!Box(b))
                {
                    Warn(p.Code, "box|" + c.Name, "switch '" + c.Name + "' has no renderer and no BoxSize"
                        + " - nothing to aim at, it cannot be used.");
                    continue;
                }
                // Angle and Goal start equal to the current target, so the first Tick neither
                // moves the node nor plays a click.
                b.Angle = b.Goal = Target(b);           // it starts where it is, not turned from zero
                // Suppresses the knob and toggle click during the first second, while the stored
                // or sourced value may still arrive.
                b.QuietUntil = Time.time + QuietSeconds;
                cab.Items.Add(b);
            }
            // Logs how many were bound out of how many the profile lists, so skipped entries show
            // up as a difference.
            Core.Log.Msg("[Controls] " + Registry.Name(lv) + ": " + cab.Items.Count + " of "
                + p.Controls.Count + " switch(es) bound.");
            return cab.Items;
        }

        /// <summary>Fits the box to the part along `BoxCenter` and `BoxSize`, in the switch's
        /// node: geometry seeds it — centre of the renderers, ignoring anything the mod put there —
        /// and the profile overrides. False when there is no geometry and no box.</summary>
        static bool Box(Bound b)
        {
            // The mesh is measured in the node's own space, scale divided out, so the minimum
            // thickness below is the same in the world whatever the car's scale.
            Vector3 s = b.T.lossyScale;
            // The largest absolute scale axis; the 0.0001 floor keeps the division used for the
            // minimum thickness away from zero.
            float ls = Mathf.Max(new[] { Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z), 0.0001f });

            // A profile size that is not near zero wins outright, and its BoxCenter is then taken
            // as given, even when that is zero.
            if (b.P.BoxSize.sqrMagnitude > 1e-8f)
            {
                b.BoxCenter = b.P.BoxCenter;
                b.BoxSize = b.P.BoxSize;
            }
            else
            {
                bool any = false;
                Bounds box = default;
                // Includes inactive children, so a hidden mesh still shapes the box.
                MeshFilter[] fs = b.T.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter f in fs)
                {
                    if (f == null || f.sharedMesh == null) continue;
                    // Outline and zone pieces hang below the node and must not inflate the box
                    // they are drawn from.
                    if (IsOurs(f.transform, b.T)) continue;     // a zone or an outline is not the part
                    Bounds mb = f.sharedMesh.bounds;
                    // The corners are taken in each mesh's own space and carried through its
                    // transform, so child offsets, rotations and scales all count.
                    Vector3 lo = mb.min, hi = mb.max;
                    for (int i = 0; i < 8; i++)                 // the eight corners, into the node
                    {
                        // Bits of i select the corner: bit 0 picks x, bit 1 picks y, bit 2 picks
                        // z; i = 5 (binary 101) gives (hi.x, lo.y, hi.z).
                        Vector3 local = new Vector3((i & 1) == 0 ? lo.x : hi.x,
                                                    (i & 2) == 0 ? lo.y : hi.y,
                                                    (i & 4) == 0 ? lo.z : hi.z);
                        // Mesh space to world to the switch node's space, the space Hit tests in.
                        Vector3 c = b.T.InverseTransformPoint(f.transform.TransformPoint(local));
                        // The first corner starts a zero-sized box at itself; growing the default
                        // Bounds would wrongly include the node's origin.
                        if (!any) { box = new Bounds(c, Vector3.zero); any = true; }
                        else box.Encapsulate(c);
                    }
                }
                // No usable mesh anywhere below the node and no profile size: the switch cannot be
                // aimed at.
                if (!any) return false;
                b.BoxCenter = box.center;
                b.BoxSize = box.size;
            }
            // the floor of the box — never thinner than 2 cm in the world, so a thin part
            // still has a surface a ray meets
            float floor = 0.02f / ls;
            // Absolute values accept a negative profile size. Worked example: scale 0.5 gives
            // floor 0.02 / 0.5 = 0.04 local units, which is 2 cm in the world.
            b.BoxSize = new Vector3(Mathf.Max(Mathf.Abs(b.BoxSize.x), floor), Mathf.Max(Mathf.Abs(b.BoxSize.y), floor),
                                    Mathf.Max(Mathf.Abs(b.BoxSize.z), floor));
            return true;
        }

        /// <summary>
        /// Walks from t up the hierarchy, stopping before `stop`; true when any node on the way has
        /// a name beginning "Chassis_Outline" or "Chassis_Zone".
        /// </summary>
        static bool IsOurs(Transform t, Transform stop)
        {
            while (t != null && t != stop)
            {
                if (t.name.StartsWith("Chassis_Outline", StringComparison.Ordinal)) return true;
                if (t.name.StartsWith("Chassis_Zone", StringComparison.Ordinal)) return true;
                t = t.parent;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Aiming

        /// <summary>Where a ray from `origin` along the unit vector `dir` first meets the switch's
        /// box, or -1 when it misses. `origin` and `dir` are in the game's own space; both are
        /// carried into the switch's node, where the box is.</summary>
        internal static float Hit(Bound b, Vector3 origin, Vector3 dir)
        {
            if (b.T == null) return -1f;
            // The inverse of the node's full transform, scale included, so the box is tested
            // exactly as it was measured in Box.
            Matrix4x4 w2l = b.T.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(origin) - b.BoxCenter;
            // Not renormalised on purpose: a point at parameter t on the local ray maps to origin
            // + t·dir in the world, so the returned t is a world distance along the unit `dir`.
            Vector3 d = w2l.MultiplyVector(dir);                // a direction, not a point: no offset
            Vector3 half = b.BoxSize * 0.5f;

            // The slab method: [tmin, tmax] is the part of the ray inside every slab seen so far.
            // Starting tmin at 0 ignores a box behind the origin, and an origin inside the box
            // returns 0.
            float tmin = 0f, tmax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // Nearly parallel to this pair of faces: the ray either always lies between them
                // or never does.
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < -half[i] || o[i] > half[i]) return -1f;
                }
                else
                {
                    // Parameters where the ray crosses the two faces of this axis.
                    float t1 = (-half[i] - o[i]) / d[i];
                    float t2 = (half[i] - o[i]) / d[i];
                    // A negative direction reverses which face is met first.
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                    tmin = Mathf.Max(tmin, t1);
                    tmax = Mathf.Min(tmax, t2);
                    // The intervals no longer overlap, so the ray passes beside the box.
                    if (tmin > tmax) return -1f;
                }
            }
            // Worked example: origin 2 units before a unit box along +x, straight ahead: t1 = 1.5,
            // t2 = 2.5, so the ray hits at 1.5.
            return tmin;
        }

        // ------------------------------------------------------------------
        // What the switches show

        /// <summary>What the switch is showing right now, host and client alike: its source when
        /// it has one and offers a value, else what the cab holds for its name.</summary>
        internal static float Shown(LandVehicle lv, ControlProfile c)
        {
            // A source overrides the stored value only when it reports a valid reading; otherwise
            // the switch falls back to what the cab holds.
            if (!string.IsNullOrEmpty(c.Source))
            {
                GaugeReading r = Sources.Read(lv, c.Source);
                if (r.Valid) return r.Value;
            }
            return Stored(lv, c);
        }

        static float Stored(LandVehicle lv, ControlProfile c)
        {
            // A button has no state - it is a click, gone the moment it is read.
            if (string.Equals(c.Kind, "button", StringComparison.OrdinalIgnoreCase)) return 0f;
            Store.Cab cab = Store.Of(lv);
            float v;
            // A switch never used yet, or a vehicle with no stored cab, shows the profile's
            // Default.
            return cab != null && cab.Controls.TryGetValue(c.Name, out v) ? v : c.Default;
        }

        /// <summary>The value of a switch of a profiled car, shown as a source: 0 when there is
        /// none or the car is not known.</summary>
        internal static float ValueOf(LandVehicle lv, string name)
        {
            // Gives 0 whenever either the profile or a switch of that name is missing.
            ControlProfile c = ChassisApi.For(lv)?.Control(name);
            if (lv == null || c == null) return 0f;
            return Shown(lv, c);
        }

        // ------------------------------------------------------------------
        // Using a switch

        /// <summary>Use from the cab: send the host what the driver did with a switch.</summary>
        internal static void Click(Bound b)
        {
            // Reads the shown value so a toggle flips from what the driver sees, source included.
            float value = Shown(b.V, b.P);
            // Button sends 1, toggle sends the opposite of its shown state (0.7 shows as on, so 0
            // is sent), and a knob clicked goes back to its Default.
            float to = b.Kind == "button" ? 1f
                     : b.Kind == "toggle" ? (value > 0.5f ? 0f : 1f)
                     : b.P.Default;
            // Starts the press animation at once, before the host answers; OnUse restarts the same
            // window when the echo arrives.
            if (b.Kind == "button") b.PressUntil = Time.time + PressSeconds;

            // Sent with the local player so the host can check that this player sits in the
            // vehicle.
            Send(b.V, b.P, to, Il2CppScheduleOne.PlayerScripts.Player.Local);
        }

        /// <summary>A knob turned in the cab, by the number of notches; scroll up turns it up.
        /// The new value is sent to the host.</summary>
        internal static void Scroll(Bound b, int notches)
        {
            // Only knobs turn, and zero notches send nothing.
            if (b.Kind != "knob" || notches == 0) return;
            // A Step of about zero falls back to 0.1 per notch.
            float step = Mathf.Abs(b.P.Step) > 1e-6f ? Mathf.Abs(b.P.Step) : 0.1f;
            // Min and Max may be given in either order.
            float lo = Mathf.Min(b.P.Min, b.P.Max), hi = Mathf.Max(b.P.Min, b.P.Max);
            float value = Shown(b.V, b.P);
            // Worked example: value 0.95, step 0.1, two notches up gives 1.15, clamped to 1 when
            // Max is 1.
            float to = Mathf.Clamp(value + notches * step, lo, hi);
            // Already at the end of its travel, so no request is sent.
            if (Mathf.Abs(to - value) < 1e-5f) return;      // already at the end of its travel
            Send(b.V, b.P, to, Il2CppScheduleOne.PlayerScripts.Player.Local);
        }

        /// <summary>Use from the API: asks the host to use a switch of the vehicle, without a
        /// player. `value` is what a toggle or knob is set to; without it a toggle flips and a
        /// knob goes to its default.</summary>
        internal static void UseFromApi(LandVehicle lv, string name, float? value)
        {
            // Unlike the cab paths, the API path throws on a missing vehicle or switch instead of
            // logging.
            if (lv == null) throw new ArgumentNullException("vehicle");
            ControlProfile c = ChassisApi.For(lv)?.Control(name);
            if (c == null) throw new ArgumentException("the profile of " + Registry.Name(lv)
                + " has no switch '" + name + "'");
            string kind = (c.Kind ?? "").ToLowerInvariant();
            // An explicit toggle value is thresholded at 0.5; without one the toggle flips its
            // shown state. A knob value goes out unclamped, and HostUse clamps it.
            float target = kind == "button" ? 1f
                         : kind == "toggle" ? (value.HasValue ? (value.Value > 0.5f ? 1f : 0f)
                                                            : (Shown(lv, c) > 0.5f ? 0f : 1f))
                         : (value ?? c.Default);
            Send(lv, c, target, null);                      // null: a request from a mod, not from a player
        }

        static void Send(LandVehicle lv, ControlProfile c, float value, Il2CppScheduleOne.PlayerScripts.Player by)
        {
            // A negative id means the vehicle has no network identity, so the host could not find
            // it.
            int net = Ids.Of(lv);
            if (net < 0)
            {
                Core.Log.Warning("[Controls] " + Registry.Name(lv) + " has no network id - switch '"
                    + c.Name + "' not used.");
                return;
            }
            // The log states that a name with a space or '|' cannot travel over the network, so
            // such a switch is never sent.
            if (c.Name.IndexOf('|') >= 0 || c.Name.IndexOf(' ') >= 0)
            {
                Core.Log.Warning("[Controls] switch name '" + c.Name + "' has a space or '|' - it cannot travel over the network.");
                return;
            }
            // Fields in order: vehicle net id, switch name, player net id or -1, and the value in
            // round-trip ("R") invariant form so it parses back exactly.
            ChassisNet.ToHost("req.ctl",
                net.ToString(CultureInfo.InvariantCulture), c.Name,
                (by != null ? Ids.Of(by) : -1).ToString(CultureInfo.InvariantCulture),
                value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>Zero out a car's trip.</summary>
        internal static void RequestTripReset(LandVehicle lv)
        {
            if (lv == null) throw new ArgumentNullException("vehicle");
            // The same network-id check as Send; a vehicle without one logs and sends nothing.
            int net = Ids.Of(lv);
            if (net < 0)
            {
                Core.Log.Warning("[Controls] trip reset for " + Registry.Name(lv)
                          + ", which has no network id - ignored.");
                return;
            }
            // Carries only the vehicle's net id; HostTrip handles it on the host.
            ChassisNet.ToHost("req.trip", net.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------
        // The host

        /// <summary>Zero out a car's trip, acting as its host.</summary>
        internal static void HostTrip(int vehicle)
        {
            // Looks the vehicle up by network id; a vehicle not present on the host drops the
            // request with a warning.
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null)
            {
                Core.Log.Warning("[Controls] trip reset for net " + vehicle + ", which is not here - dropped.");
                return;
            }
            // "a mod" is the label passed for a reset requested this way; a switch passes its own
            // name instead.
            Odometer.HostResetTrip(lv, "a mod");
        }

        /// <summary>Use a switch, acting as the host. `player` is the player's net id or -1 for a
        /// mod acting through `ChassisApi.UseControl`; `value` for a button is ignored.</summary>
        internal static void HostUse(int vehicle, string name, int player, float value)
        {
            // Each check below logs and drops the use; nothing is broadcast unless all of them
            // pass.
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null)
            {
                Core.Log.Warning("[Controls] switch '" + name + "' on net " + vehicle + ", which is not here - dropped.");
                return;
            }
            // The host's own profile decides whether the switch exists, not the sender's.
            ControlProfile c = ChassisApi.For(lv)?.Control(name);
            if (c == null)
            {
                Core.Log.Warning("[Controls] " + Registry.Name(lv) + " has no switch '" + name + "' on the host - dropped.");
                return;
            }
            Il2CppScheduleOne.PlayerScripts.Player by = null;
            // A player id of -1 marks an API use and skips the seat check; any other id must match
            // a present player sitting in the vehicle.
            if (player >= 0)
            {
                by = Ids.PlayerById(player);
                if (by == null)
                {
                    Core.Log.Warning("[Controls] switch '" + name + "' from player net " + player + ", who is not here - dropped.");
                    return;
                }
                // A player must occupy one of the vehicle's seats to use its switches.
                if (!SitsIn(lv, by))
                {
                    Core.Log.Msg("[Controls] " + by.PlayerName + " does not sit in " + Registry.Name(lv)
                          + " - switch '" + name + "' not used.");
                    return;
                }
            }

            // Normalise what travels: a button uses once, a toggle is a flag.
            string kind = (c.Kind ?? "").ToLowerInvariant();
            // NaN or infinity falls back to the switch's Default before normalising.
            if (float.IsNaN(value) || float.IsInfinity(value)) value = c.Default;
            // Worked example: a knob with Min 0 and Max 1 sent 1.3 is broadcast as 1; a toggle
            // sent 0.4 becomes 0; a button always becomes 1.
            if (kind == "button") value = 1f;
            else if (kind == "toggle") value = value > 0.5f ? 1f : 0f;
            else value = Mathf.Clamp(value, Mathf.Min(c.Min, c.Max), Mathf.Max(c.Min, c.Max));

            // Built-in effects run on the host before the broadcast; a null Action becomes "",
            // which is not in the set.
            if (BuiltIn.Contains(c.Action ?? "")) HostBuiltIn(lv, vehicle, c, kind, value);
            // Every use that passes the checks is broadcast with the normalised value, built-in or
            // not, so peers store the same state.
            ChassisNet.ToAll("ctl", vehicle.ToString(CultureInfo.InvariantCulture), c.Name,
                value.ToString("R", CultureInfo.InvariantCulture),
                player.ToString(CultureInfo.InvariantCulture));
        }

        static bool SitsIn(LandVehicle lv, Il2CppScheduleOne.PlayerScripts.Player p)
        {
            // Checks every seat's occupant against the player and returns true on the first match;
            // a vehicle without seats refuses every player.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Vehicles.VehicleSeat> seats = lv.Seats;
            if (seats == null) return false;
            foreach (Il2CppScheduleOne.Vehicles.VehicleSeat s in seats)
            {
                if (s != null && s.Occupant == p) return true;
            }
            return false;
        }

        static void HostBuiltIn(LandVehicle lv, int vehicle, ControlProfile c, string kind, float value)
        {
            string veh = vehicle.ToString(CultureInfo.InvariantCulture);
            // Read once before the switch so each case compares against the current blinker state.
            int side = Indicators.SideOf(lv);                       // 0 off, 1 right, -1 left, 2 both
            // A button acts as a toggle of the current state; a toggle or knob sets the state from
            // its value.
            bool click = kind == "button";

            // Action is not null here, since HostUse calls this only when BuiltIn contains it.
            switch (c.Action.ToLowerInvariant())
            {
                case "lights":
                    if (lv.lights == null) { Core.Log.Warning("[Controls] " + Registry.Name(lv) + " has no headlights to switch."); return; }
                    // A button flips the headlights; a toggle or knob switches them on above 0.5.
                    bool beams = click ? !lv.lights.HeadlightsOn : value > 0.5f;
                    lv.lights.HeadlightsOn = beams;                 // the game's, so its own view agrees
                    Core.Log.Msg("[Controls] headlights of " + Registry.Name(lv) + " " + (beams ? "on" : "off") + " (switch '" + c.Name + "').");
                    break;

                case "hazard":
                    // A button turns hazards on unless they are already on, in which case it turns
                    // them off.
                    bool wanted = click ? side != Indicators.Hazard : value > 0.5f;
                    if (!wanted && side != Indicators.Hazard) break; // four ways off — nothing to do
                    // Side 0 stops all blinking.
                    Blink(veh, wanted ? Indicators.Hazard : 0);
                    break;

                case "indicator":
                    // A button always stops the indicators; otherwise the value is rounded and
                    // clamped to -1..1, so 0.6 blinks right, -0.4 stops, and hazard (2) cannot be
                    // reached this way.
                    Blink(veh, click ? 0 : Mathf.Clamp(Mathf.RoundToInt(value), -1, 1));
                    break;

                case "indicator_left":
                case "indicator_right":
                    // The side comes from the action's name: "left" gives -1, anything else 1.
                    int ownSide = c.Action.EndsWith("left", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                    // A button turns this side on unless it is already blinking, which turns it
                    // off.
                    bool to = click ? side != ownSide : value > 0.5f;
                    if (!to && side != ownSide) break;              // off, and this side is not blinking: nothing to do
                    Blink(veh, to ? ownSide : 0);
                    break;

                case "horn":
                    // Broadcast whatever the kind and value.
                    ChassisNet.ToAll("honk", veh, "0");
                    break;

                case "trip_reset":
                    // The switch's name is passed as the reason.
                    Odometer.HostResetTrip(lv, "switch '" + c.Name + "'");
                    break;
            }
        }

        static void Blink(string id, int side)
        {
            // Goes to every peer with the side as an invariant integer.
            ChassisNet.ToAll("blink", id, side.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------
        // On this machine

        /// <summary>A switch came from the host: record it, animate it, and dispatch a switch action.</summary>
        internal static void OnUse(int vehicle, string name, float value, int player)
        {
            // Runs on every peer that receives "ctl"; a vehicle or switch missing locally only
            // logs.
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null)
            {
                Core.Log.Warning("[Controls] switch '" + name + "' used on net " + vehicle + ", which is not here.");
                return;
            }
            ControlProfile c = ChassisApi.For(lv)?.Control(name);
            if (c == null)
            {
                Core.Log.Warning("[Controls] " + Registry.Name(lv) + " has no switch '" + name + "' on this peer - the use is ignored.");
                return;
            }

            string kind = (c.Kind ?? "").ToLowerInvariant();
            // Buttons store nothing; they restart the press window of each matching bound switch,
            // binding the cab first if needed.
            if (kind == "button")
            {
                foreach (Bound bd in Of(lv))
                {
                    // Matches by profile object, which is the one Of bound from, since Of rebinds
                    // whenever the profile object changes.
                    if (ReferenceEquals(bd.P, c)) bd.PressUntil = Time.time + PressSeconds;
                }
            }
            else Store.Of(vehicle).Controls[c.Name] = value;

            // Null for an API use and also for a player id not present here; the log then names
            // the raw net id.
            Il2CppScheduleOne.PlayerScripts.Player by = player >= 0 ? Ids.PlayerById(player) : null;
            Core.Log.Msg("[Controls] " + Registry.Name(lv) + ": switch '" + c.Name + "' (" + kind
                  + (string.IsNullOrEmpty(c.Action) ? "" : ", " + c.Action) + ") = "
                  + value.ToString("0.##", CultureInfo.InvariantCulture) + " by "
                  + (by != null ? by.PlayerName : (player >= 0 ? "player net " + player : "a mod")) + ".");

            // The same record goes to the handler and to the API event.
            ControlUse u = new ControlUse
            {
                Vehicle = lv, Control = c, Action = c.Action ?? string.Empty,
                Value = value, By = by, IsHost = ChassisNet.IsHost,
            };
            // Built-in actions had their effect on the host already, so only mod actions are
            // looked up here.
            if (!string.IsNullOrEmpty(c.Action) && !BuiltIn.Contains(c.Action))
            {
                Action<ControlUse> run;
                if (_actions.TryGetValue(c.Action, out run))
                {
                    // A failing handler is logged and does not stop the event below.
                    try { run(u); }
                    catch (Exception ex) { Core.Log.Error("[Controls] the handler of action '" + c.Action + "' failed: " + ex); }
                }
                else if (_warned.Add("action|" + c.Action))
                {
                    // Logged once per action name until a handler is registered for it.
                    Core.Log.Warning("[Controls] no mod registered the action '" + c.Action + "' - switch '" + c.Name
                              + "' only keeps its state.");
                }
            }
            // Raised for every use, built-in, handled or unhandled.
            ChassisApi.RaiseControlUsed(u);
        }

        // ------------------------------------------------------------------
        // The cab, for whoever comes into it

        /// <summary>Sends all the host's switch values to everyone, in one line:
        /// `vehicle:Name=value,...;vehicle:...`. Nothing is sent when there is nothing to say.</summary>
        internal static void HostReplay()
        {
            // Worked example of the format: vehicle 12 with lights 1 and dim 0.5 and vehicle 40
            // with hazard 0 give "12:lights=1,dim=0.5;40:hazard=0".
            StringBuilder parcel = new StringBuilder();
            foreach (KeyValuePair<int, Store.Cab> kv in Store.All)
            {
                // A cab with no stored switches adds nothing, not even its id.
                if (kv.Value.Controls.Count == 0) continue;
                if (parcel.Length > 0) parcel.Append(';');
                parcel.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':');
                bool first = true;
                foreach (KeyValuePair<string, float> c in kv.Value.Controls)
                {
                    if (!first) parcel.Append(',');
                    first = false;
                    // Round-trip form so clients store exactly the host's float.
                    parcel.Append(c.Key).Append('=').Append(c.Value.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            // An empty parcel is never sent.
            if (parcel.Length > 0) ChassisNet.ToAll("ctls", parcel.ToString());
        }

        /// <summary>`ctls` from the host: the switch states it holds, taken over on a client.</summary>
        internal static void OnStates(string payload)
        {
            if (ChassisNet.IsHost) return;                  // the host already holds them
            int n = 0;
            // Empty segments are dropped, so a stray ';' does nothing.
            foreach (string line in (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                int veh;
                // A line without a vehicle id before its colon is skipped whole.
                if (colon <= 0 || !int.TryParse(line.Substring(0, colon), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out veh))
                {
                    Core.Log.Warning("[Controls] unreadable switch states '" + line + "' skipped.");
                    continue;
                }
                // States are stored by network id alone, so they wait for a vehicle that is not
                // present yet.
                Store.Cab cab = Store.Of(veh);
                foreach (string kv in line.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = kv.IndexOf('=');
                    // An entry without a name before its '=' is skipped.
                    if (eq <= 0) continue;
                    float v;
                    // An unparseable value is skipped without a warning.
                    if (!float.TryParse(kv.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                    // Overwrites any state this client already held; n counts only accepted
                    // entries.
                    cab.Controls[kv.Substring(0, eq)] = v;
                    n++;
                }
            }
            Core.Log.Msg("[Controls] " + n + " switch state(s) from the host.");
        }

        // ------------------------------------------------------------------
        // Actions that came with the cab

        /// <summary>Registers code to run when a switch whose profile names `action` is used. The
        /// use reaches every machine, so the handler runs on the host and on each client. Throws
        /// `ArgumentException` for an empty name or a name a built-in already claims, and
        /// `ArgumentNullException` for a null `handler`. A later registration of the same name
        /// replaces the earlier.</summary>
        internal static void RegisterAction(string action, Action<ControlUse> handler)
        {
            // Checks run in this order, so an empty name is reported before a null handler.
            if (string.IsNullOrEmpty(action)) throw new ArgumentException("a switch action needs a name");
            if (handler == null) throw new ArgumentNullException("handler");
            if (BuiltIn.Contains(action))
                throw new ArgumentException("'" + action + "' is a built-in switch action");
            // A later registration of the same name replaces the earlier handler.
            _actions[action] = handler;
            _warned.Remove("action|" + action);             // a handler that arrived late is fine now
            Core.Log.Msg("[Controls] action '" + action + "' registered by a mod.");
        }

        /// <summary>Takes a handler away. True when there was one.</summary>
        internal static bool RemoveAction(string action)
        {
            // False for an empty name or one with no handler; the missing-handler warning can then
            // appear again on the next use.
            if (string.IsNullOrEmpty(action) || !_actions.Remove(action)) return false;
            Core.Log.Msg("[Controls] action '" + action + "' removed.");
            return true;
        }

        // ------------------------------------------------------------------

        /// <summary>Once a frame: where each switch is going, animated. Only around the
        /// player — a part nobody looks at needs no knob turning.</summary>
        internal static void Tick()
        {
            // Without a main camera the distance filter is skipped and every profiled vehicle
            // animates.
            Camera cam = Camera.main;
            Vector3 at = cam != null ? cam.transform.position : Vector3.zero;
            // One smoothing factor for the frame, shared by all switches.
            float k = 1f - Mathf.Exp(-Time.deltaTime / MoveSeconds);

            foreach (LandVehicle lv in Registry.Profiled)
            {
                if (lv == null) continue;
                if (cam != null && (lv.transform.position - at).sqrMagnitude > Range * Range) continue;
                // Binding happens lazily here, once a nearby vehicle's interior is ready.
                foreach (Bound b in Of(lv))
                {
                    if (b.T == null) continue;
                    // A missing or near-zero Axis falls back to the node's x axis.
                    Vector3 axis = b.P.Axis.sqrMagnitude > 1e-6f ? b.P.Axis.normalized : Vector3.right;

                    if (b.Kind == "button")
                    {
                        // Down to P.Press while the press window is open, back to 0 after.
                        float goal = Time.time < b.PressUntil ? b.P.Press : 0f;
                        // The click is heard at the moment the switch goes down, in the cab.
                        bool down = Time.time < b.PressUntil;
                        // Only the frame the button goes down plays the click.
                        if (down && !b.WasPressed) Knock(b);
                        b.WasPressed = down;
                        // At rest or fully down, the node is not written.
                        if (Mathf.Abs(goal - b.Pressed) < 1e-5f) continue;
                        b.Pressed = Mathf.Lerp(b.Pressed, goal, k);
                        // Snaps once within 0.0001 so the easing ends.
                        if (Mathf.Abs(goal - b.Pressed) < 0.0001f) b.Pressed = goal;
                        // The axis is turned by the rest rotation, so the button moves along the
                        // node's own axis. Worked example: Rest identity, axis x, Pressed 0.004
                        // moves the node 0.004 along its parent's x.
                        b.T.localPosition = b.RestPos + b.Rest * axis * b.Pressed;
                    }
                    else
                    {
                        // Re-read each frame, so a changed store or source value moves the switch
                        // without any message.
                        float goal = Target(b);
                        // The click is heard as the lever or the wheel starts for a new place, in the cab.
                        if (Mathf.Abs(goal - b.Goal) > 0.01f)
                        {
                            // The new destination is recorded even during the quiet second, so no
                            // click sounds once it ends.
                            b.Goal = goal;
                            if (Time.time >= b.QuietUntil) Knock(b);
                        }
                        // Already within 0.01 degree, so the node is left alone.
                        if (Mathf.Abs(goal - b.Angle) < 0.01f) continue;
                        b.Angle = Mathf.Lerp(b.Angle, goal, k);
                        // Snaps within 0.05 degree so the easing ends.
                        if (Mathf.Abs(goal - b.Angle) < 0.05f) b.Angle = goal;
                        // The turn is applied about the node's own axis, after its rest rotation.
                        b.T.localRotation = b.Rest * Quaternion.AngleAxis(b.Angle, axis);
                    }
                }
            }

            // Pruning runs every two seconds of unscaled time, so it continues while the game is
            // paused.
            if (Time.unscaledTime < _nextPrune) return;
            _nextPrune = Time.unscaledTime + 2f;
            _gone.Clear();
            foreach (KeyValuePair<int, Cab> kv in _cabs)
            {
                // Unity reports a destroyed vehicle as null.
                if (kv.Value.V == null) _gone.Add(kv.Key);
            }
            // Dropped without Release, since their nodes went with the vehicle.
            foreach (int id in _gone) _cabs.Remove(id);
        }

        /// <summary>
        /// Failed: the last attempt threw. Logged: a success has been logged once.
        /// </summary>
        static bool _soundFailed, _soundLogged;
        /// <summary>
        /// Unscaled time of the next pruning pass in Tick; 0 makes the first Tick prune.
        /// </summary>
        static float _nextPrune;

        /// <summary>The click heard in the cab for a switch moving to another position or
        /// going in. Failures logged once until one plays, so a broken asset does not flood the log.</summary>
        static void Knock(Bound b)
        {
            try
            {
                Sounds.InCabin(b.V, b.T.position, "chassis.click", 0.6f);
                // Logs the first click that plays, and the first one after a failure.
                if (_soundFailed || !_soundLogged)
                    Core.Log.Msg("[Controls] switch click played ('" + b.P.Name + "' on "
                          + Registry.Name(b.V) + "); later clicks are not logged.");
                _soundFailed = false;
                _soundLogged = true;
            }
            catch (Exception e)
            {
                // Only the first failure in a run is logged, with the exception.
                if (!_soundFailed) Core.Log.Error("[Controls] the click of switch '" + b.P.Name
                    + "' could not play, logged once until one plays: " + e);
                _soundFailed = true;
            }
        }

        /// <summary>The turn a switch is heading for: a toggle at either end, a knob between them.
        /// Reads what the car is showing now, so a source keeps its needle or handle where it is.</summary>
        static float Target(Bound b)
        {
            // Angle is the switch's full sweep in degrees, centred on rest.
            float m = b.P.Angle * 0.5f;
            float value = Shown(b.V, b.P);
            // Worked example: Angle 60 puts a toggle at +30 when on, -30 when off.
            if (b.Kind == "toggle") return value > 0.5f ? m : -m;
            // Worked example: Angle 60, Min 0, Max 10, value 2.5 gives InverseLerp 0.25 and a turn
            // of -15 degrees; values outside the range stop at the ends.
            if (b.Kind == "knob") return Mathf.Lerp(-m, m, Mathf.InverseLerp(b.P.Min, b.P.Max, value));
            // Buttons never rotate; Tick moves them along their axis instead.
            return 0f;
        }

        static void Warn(string code, string what, string text)
        {
            // The key joins the profile code with the kind of problem and its name or path, so
            // each distinct problem is logged once.
            if (!_warned.Add(code + "|" + what)) return;
            Core.Log.Warning("[Controls] " + code + ": " + text);
        }

        static void Release(Cab cab)
        {
            // Each switch is handled in its own try, so one failure does not stop the others from
            // being put back.
            foreach (Bound b in cab.Items)
            {
                try
                {
                    if (b.T != null)
                    {
                        // Restores the pose captured at binding, undoing any animation.
                        b.T.localRotation = b.Rest;
                        b.T.localPosition = b.RestPos;
                    }
                    foreach (GameObject o in b.Outline) if (o != null) UnityEngine.Object.Destroy(o);
                    if (b.Zone != null) UnityEngine.Object.Destroy(b.Zone);
                }
                catch (Exception e) { Core.Log.Warning("[Controls] putting switch '" + b.P.Name + "' back failed: " + e.Message); }
            }
            // Empties the list in place, so a caller still holding it from Of sees it empty.
            cab.Items.Clear();
        }

        /// <summary>
        /// Puts the vehicle's switches back and drops its cab; the next Of binds afresh.
        /// </summary>
        internal static void Forget(LandVehicle lv)
        {
            Cab cab;
            if (lv == null || !_cabs.TryGetValue(lv.GetInstanceID(), out cab)) return;
            Release(cab);
            _cabs.Remove(lv.GetInstanceID());
        }

        /// <summary>
        /// Also clears the logged warnings, so problems are reported again on the next bind.
        /// </summary>
        internal static void ForgetAll()
        {
            foreach (Cab cab in _cabs.Values) Release(cab);
            _cabs.Clear();
            _warned.Clear();
        }

        /// <summary>
        /// Lazy; binding, forgetting or pruning cabs while a caller iterates changes `_cabs` during
        /// enumeration, which throws.
        /// </summary>
        internal static IEnumerable<Bound> AllBound()
        {
            foreach (Cab cab in _cabs.Values)
                foreach (Bound b in cab.Items) yield return b;
        }

        /// <summary>One line per bound switch of a car: its kind, action, source, value and box.</summary>
        internal static IEnumerable<string> Describe(LandVehicle lv)
        {
            // May bind the cab as a side effect.
            List<Bound> bs = Of(lv);
            // One line for an empty result, whichever reason applies.
            if (bs.Count == 0) { yield return "switches: none bound (no profile switches, or the interior is not built yet)"; yield break; }
            foreach (Bound b in bs)
            {
                yield return "switch " + b.P.Name + " (" + b.Kind + (string.IsNullOrEmpty(b.P.Action) ? "" : ", " + b.P.Action)
                    + (string.IsNullOrEmpty(b.P.Source) ? "" : ", shows " + b.P.Source) + ") = "
                    + Shown(lv, b.P).ToString("0.##", CultureInfo.InvariantCulture) + ", box " + ProfileJson.F(b.BoxSize)
                    + " at " + ProfileJson.F(b.BoxCenter);
            }
        }

        /// <summary>
        /// Unlike ForgetAll, leaves nodes where they are and destroys no outline or zone objects;
        /// zeroing `_nextPrune` makes the next Tick prune.
        /// </summary>
        internal static void Reset()
        {
            _cabs.Clear();
            _warned.Clear();
            _nextPrune = 0f;
        }
    }
}
