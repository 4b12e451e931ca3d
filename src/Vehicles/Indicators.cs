using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using Chassis.Net;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Vehicles {
    /// <summary>
    /// The signal lamps. The arrow keys ask the host for a signal, and the
    /// host's word is what every machine shows. Lamps are only painted on
    /// the renderers the vehicle's profile names; vehicles without lamps in
    /// their profile use the stock lamps instead. While a signal is on, the
    /// driver hears a relay click inside the cabin.
    /// </summary>
    internal static class Indicators {
        /// <summary>The bound keys (the arrow keys by default) signal left and right.</summary>
        internal static KeyCode LeftKey => Bindings.IndicatorLeft.Key;
        internal static KeyCode RightKey => Bindings.IndicatorRight.Key;

        /// <summary>
        /// Signal values: -1 left, 1 right, 0 off, and this value for hazards.
        /// </summary>
        internal const int Hazard = 2;

        /// <summary>One blink: on for the first half, off for the second.</summary>
        private const float Period = 0.66f;

        /// <summary>
        /// Turning the wheel past this while a signal is on means the turn
        /// is made, so the signal comes off once the wheel is back under
        /// the second value. Hysteresis - a flick-straight must not cancel it.
        /// </summary>
        private const float InTurnDegrees = 12f, OutOfTurnDegrees = 3f;

        /// <summary>The signal the arrow key switched on, and whether the wheel answered yet.</summary>
        private static LandVehicle _keyVehicle;
        private static int _keySide;
        private static bool _inTurn;

        /// <summary>
        /// The host's word per vehicle net id; an off vehicle has no entry rather than a 0.
        /// </summary>
        private static readonly Dictionary<int, int> _sides = new();
        /// <summary>
        /// Found lamps are keyed by Unity instance id, not net id, and kept until Reset.
        /// </summary>
        private static readonly Dictionary<int, Lamps> _lamps = new();

        /// <summary>
        /// Glow materials keyed by "material id|colour|texture use", so vehicles that share a
        /// material and lamp settings share one copy.
        /// </summary>
        private static readonly Dictionary<string, Material> _glow = new();

        /// <summary>Time.time when the last request went out, or -1 (none yet).</summary>
        private static float _sentAt = -1f;

        /// <summary>Whether the blink is in its lit half right now.</summary>
        internal static bool Phase { get { return UnityEngine.Time.time % Period < Period / 2f; } }

        /// <summary>The phase the relay last clicked on.</summary>
        private static bool _relayPhase;

        /// <summary>The last relay click failed; its error is logged once until one plays.</summary>
        private static bool _relayFailed;

        /// <summary>Log the first relay tick actually played; later ticks are not logged.</summary>
        private static bool _relayLogged;

        /// <summary>
        /// No Camera.main yet (early boot or a loading screen). Without a
        /// camera the relay stays silent for now. Logged once.
        /// </summary>
        private static bool _noCamera;

        /// <summary>
        /// The host's word on a vehicle's signal: store it and tell the API
        /// when it changed.
        /// </summary>
        internal static void OnBlink(int vehicle, int side) {
            int before;
            // A vehicle with no entry reads as 0, so an "off" for an unknown vehicle changes
            // nothing and raises no event.
            _sides.TryGetValue(vehicle, out before);

            // The entry is stored before the change check, so a repeated value still ends up in
            // the table.
            if (side == 0) _sides.Remove(vehicle);
            else _sides[vehicle] = side;
            if (before == side) return;

            LandVehicle lv = Registry.ById(vehicle);
            Core.Log.Msg("[Indicators] " + (lv != null ? Registry.Name(lv) : "net " + vehicle) + " signals " + Word(side) + ".");
            // The API hears only about vehicles present on this machine; the stored side is kept
            // either way.
            if (lv != null) ChassisApi.RaiseIndicator(lv, side);
        }

        /// <summary>
        /// The signal a vehicle is currently asking for: -1 left, 1 right,
        /// 2 hazards, 0 off - 0 for anything the host never heard of.
        /// </summary>
        internal static int SideOf(LandVehicle lv) {
            if (lv == null) return 0;
            int side;
            return _sides.TryGetValue(Ids.Of(lv), out side) ? side : 0;
        }

        // --- sending a request --------------------------------------------

        /// <summary>
        /// Asks the host to change a vehicle's signal. A request from the key
        /// is remembered so the signal comes off once the turn is made; any
        /// other request for that vehicle forgets it.
        /// </summary>
        internal static void Request(LandVehicle lv, int side, bool fromKey) {
            if (lv == null) { Core.Log.Warning("[Indicators] signal asked for a vehicle that is gone."); return; }
            side = Clean(side);

            if (fromKey) {
                // An off from the key clears the key signal, so auto-cancel has nothing to watch.
                _keyVehicle = side != 0 ? lv : null;
                _keySide = side;
                _inTurn = false;
            }
            else if (_keyVehicle == lv) {
                _keyVehicle = null;
                _keySide = 0;
            }
            // Auto-cancel measures its two-second wait for the host's answer from this time.
            _sentAt = UnityEngine.Time.time;

            ChassisNet.ToHost("req.blink", new string[] {
                Ids.Of(lv).ToString(CultureInfo.InvariantCulture),
                side.ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>Hazard stays hazard; anything else becomes -1, 0 or 1.</summary>
        internal static int Clean(int side) { return side == Hazard ? Hazard : System.Math.Sign(side); }

        /// <summary>
        /// Keys and auto-cancel run before painting so a change requested this frame is considered
        /// at once; the lamps show the host's word only after it comes back.
        /// </summary>
        internal static void Tick() {
            Keys();
            AutoCancel();
            Flash();
            Relay();
        }

        /// <summary>HOST side: sends every vehicle's current signal to all.</summary>
        internal static void HostReplay() {
            // Replays the full table, e.g. so a joining machine learns signals already on.
            foreach (var pair in _sides)
                ChassisNet.ToAll("blink", new string[] {
                    pair.Key.ToString(CultureInfo.InvariantCulture),
                    pair.Value.ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// The relay click inside the cabin of the vehicle the local player
        /// sits in: one sound at each change of phase while its signal is on,
        /// placed just ahead of and below the camera.
        /// </summary>
        private static void Relay() {
            bool phase = Phase;
            // Clicks only when the blink phase flips, so two clicks per period: a tick at lit and
            // a tock at dark.
            if (phase == _relayPhase) return;
            _relayPhase = phase;

            Player local = Player.Local;
            LandVehicle lv = local != null && local.CurrentVehicle != null
                ? local.CurrentVehicle.GetComponent<LandVehicle>() : null;
            // Only the cabin the local player sits in clicks, whether or not they drive.
            if (lv == null || SideOf(lv) == 0) return;

            Camera camera = Camera.main;
            if (camera == null) {
                if (!_noCamera) Core.Log.Warning("[Indicators] no main camera - the relay does not tick.");
                _noCamera = true;
                return;
            }
            // The flag clears once a camera appears, so a later loss is logged again.
            _noCamera = false;

            try {
                // Placed 0.5 ahead of and 0.2 below the camera, along the vehicle's own axes.
                Sounds.InCabin(lv, camera.transform.position + lv.transform.forward * 0.5f - lv.transform.up * 0.2f,
                    phase ? Sounds.Tick : Sounds.Tock,
                    0.45f);
                // Logs the first click ever played, and the first after a run of failures.
                if (_relayFailed || !_relayLogged)
                    Core.Log.Msg("[Indicators] relay tick played in " + Registry.Name(lv)
                        + "; later ticks are not logged.");
                _relayFailed = false;
                _relayLogged = true;
            }
            catch (System.Exception e) {
                if (!_relayFailed)
                    Core.Log.Error("[Indicators] the relay tick could not play, logged once until one plays: " + e);
                _relayFailed = true;
            }
        }

        private static string Word(int side) {
            switch (side) {
                case Hazard: return "hazard";
                case 0: return "off";
                default: return side < 0 ? "left" : "right";
            }
        }

        // --- the keys -----------------------------------------------------

        /// <summary>
        /// Whether the driver can work this vehicle's indicators: only where its profile names
        /// lamps. The keys and the key hint ask the same question, so the hint never shows a dead key.
        /// </summary>
        internal static bool CanSignal(LandVehicle lv, ChassisProfile profile) => profile?.Lamps != null;

        private static void Keys() {
            // The arrow keys switch the signal on, or off when it already shows that side.
            bool left = Bindings.IndicatorLeft.Down();
            bool right = Bindings.IndicatorRight.Down();
            if (!left && !right) return;
            if (Il2CppScheduleOne.GameInput.IsTyping) return;

            Player player = Player.Local;
            LandVehicle lv = player != null && player.CurrentVehicle != null
                ? player.CurrentVehicle.GetComponent<LandVehicle>() : null;
            if (lv == null || !lv.LocalPlayerIsDriver) return;
            if (lv.State != null && !lv.State.IsAcceptingInput) return;
            // Keys work only where the profile names lamps; vehicles using stock lamps still show
            // signals asked for some other way.
            if (!CanSignal(lv, ChassisApi.For(lv))) {
                Core.Log.Msg("[Indicators] " + Registry.Name(lv) + " has no indicator lamps in its profile - the arrow key does nothing.");
                return;
            }

            int side = left ? -1 : 1;
            // Pressing the side already shown asks for off; pressing the other side, or during
            // hazards, switches to that side.
            Request(lv, SideOf(lv) == side ? 0 : side, true);
        }

        /// <summary>
        /// Switches the arrow key's signal off once the vehicle has made the
        /// turn and the wheel is back.
        /// </summary>
        private static void AutoCancel() {
            if (_keyVehicle == null || _keySide == 0) return;

            // The host has not confirmed the key's side yet, or another machine changed it.
            if (SideOf(_keyVehicle) != _keySide) {
                // The host has not answered the request; after two seconds
                // the key's signal is forgotten.
                if (UnityEngine.Time.time - _sentAt > 2f) {
                    _keyVehicle = null;
                    _keySide = 0;
                }
                return;
            }

            // Steering times the side is positive when turning the signalled way, e.g. -15 degrees
            // with a left signal (-1) gives 15.
            float against = _keyVehicle.CurrentSteerAngle * _keySide;
            if (!_inTurn) {
                // 12 degrees arms the cancel; below that the signal stays on whatever the wheel
                // does.
                if (against > InTurnDegrees) _inTurn = true;
                return;
            }
            // After arming, the signal stays on until the wheel is back within 3 degrees of
            // straight in the signalled direction.
            if (against > OutOfTurnDegrees) return;

            Core.Log.Msg("[Indicators] " + Registry.Name(_keyVehicle) + " is out of the turn - signal off.");
            LandVehicle lv = _keyVehicle;
            // The key state is cleared before the request, as Request would do for any request
            // that is not from the key.
            _keyVehicle = null;
            _keySide = 0;
            _inTurn = false;
            Request(lv, 0, false);
        }

        // --- the paint ----------------------------------------------------

        private static void Flash() {
            bool phase = Phase;

            foreach (LandVehicle lv in Registry.Profiled) {
                if (lv == null) continue;
                ChassisProfile profile = ChassisApi.For(lv);
                if (profile?.Lamps == null) continue;

                Lamps lamps = LampsOf(lv, profile.Lamps);
                int side = SideOf(lv);
                // The non-short-circuit & still reads the phase; the result equals &&.
                bool lit = side != 0 & phase;
                // Materials are swapped only when lit or side changed, not every frame.
                if (lit != lamps.Lit || side != lamps.Shown) {
                    lamps.Lit = lit;
                    lamps.Shown = side;
                    // Hazard lights both sides on the same phase.
                    Paint(lamps.Left, lit && (side < 0 || side == Hazard));
                    Paint(lamps.Right, lit && (side == 1 || side == Hazard));
                }
            }

            // Vehicles without lamps in their profile signal with their stock lamps.
            foreach (var pair in _sides) {
                LandVehicle lv = Registry.ById(pair.Key);
                // Stock lamps are only taken over for vehicles that are currently signalling.
                if (lv != null && ChassisApi.For(lv)?.Lamps == null) VanillaLamps.Ensure(lv);
            }
            VanillaLamps.Paint(phase);
        }

        private static void Paint(List<Lamp> lamps, bool on) {
            foreach (Lamp g in lamps) {
                if (g.R == null) continue;
                // On and off are whole material arrays made at collection, so swapping them keeps
                // every submesh's slot.
                try { g.R.sharedMaterials = on ? g.On : g.Off; }
                catch (System.Exception e) {
                    Core.Log.Error("[Indicators] could not switch a lamp on " + g.R.name + ", it stays as it is: " + e.Message);
                    // The renderer is dropped after one failure, so it is neither logged nor tried
                    // again.
                    g.R = null; // do not try it again every tick
                }
            }
        }

        // --- finding the lamps --------------------------------------------

        private static Lamps LampsOf(LandVehicle lv, LampProfile profile) {
            int key = lv.GetInstanceID();
            Lamps found;
            if (_lamps.TryGetValue(key, out found)) return found;

            found = new Lamps();
            Collect(lv.transform, profile.Left, profile, found.Left);
            Collect(lv.transform, profile.Right, profile, found.Right);
            // An empty profile is reported apart from names that matched nothing.
            if (profile.Left.Count + profile.Right.Count == 0)
                Core.Log.Msg("[Indicators] " + Registry.Name(lv) + ": no lamps in the profile, the mod draws its own.");
            else if (found.Left.Count == 0 && found.Right.Count == 0)
                Core.Log.Warning("[Indicators] " + Registry.Name(lv) + ": none of the lamps "
                    + string.Join(", ", profile.Left) + " / " + string.Join(", ", profile.Right)
                    + " found - the signal stays dark.");
            else
                Core.Log.Msg("[Indicators] " + Registry.Name(lv) + ": " + found.Left.Count
                    + " left and " + found.Right.Count + " right lamp renderer(s).");

            _lamps[key] = found;
            return found;
        }

        /// <summary>
        /// Every renderer under a transform whose name matches one of the
        /// groups, each taken once, with its own materials and a glowing
        /// copy of them.
        /// </summary>
        private static void Collect(Transform root, List<string> groups, LampProfile profile, List<Lamp> into) {
            if (groups == null || groups.Count == 0) return;
            // Nested groups or one renderer under two matching names would otherwise give the same
            // renderer twice.
            var done = new HashSet<int>();

            // Inactive children are included so lamps under hidden objects are found too.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
                bool group = false;
                foreach (string g in groups) if (Frames.InGroup(t.name, g)) { group = true; break; }
                if (!group) continue;

                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) {
                    if (r == null || !done.Add(r.GetInstanceID())) continue;
                    var mats = r.sharedMaterials;
                    var off = new Material[mats.Length];
                    var on = new Material[mats.Length];
                    for (int i = 0; i < mats.Length; i++) {
                        off[i] = mats[i];
                        // Empty material slots stay empty in the glowing copy, keeping the arrays
                        // the same length.
                        on[i] = mats[i] != null ? Glow(mats[i], profile) : null;
                    }
                    into.Add(new Lamp { R = r, Off = off, On = on });
                }
            }
        }

        /// <summary>
        /// A glowing copy of a material, cached per material, colour and
        /// texture use. Where the texture is used it goes onto the emission
        /// map; otherwise the base colour takes the lamp's colour.
        /// </summary>
        private static Material Glow(Material baseMat, LampProfile profile) {
            string key = baseMat.GetInstanceID() + "|" + profile.Color + "|" + profile.UseTexture;
            Material found;
            // A cached copy that Unity has destroyed reads as null and is built again.
            if (_glow.TryGetValue(key, out found) && found != null) return found;

            Material lamp = new Material(baseMat);
            lamp.name = baseMat.name + "_ChassisIndicator";
            // Keeps the copy from being unloaded while it is not on any renderer, i.e. while the
            // lamp is off.
            lamp.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            Texture texture = profile.UseTexture && baseMat.HasProperty("_BaseMap")
                ? baseMat.GetTexture("_BaseMap") : null;
            if (texture != null) {
                lamp.SetTexture("_EmissionMap", texture);
            }
            else {
                lamp.SetColor("_BaseColor", profile.Color);
                // The emission map is cleared so the glow is the plain colour and not a texture
                // inherited from the base material.
                if (lamp.HasProperty("_EmissionMap")) lamp.SetTexture("_EmissionMap", null);
            }

            lamp.EnableKeyword("_EMISSION");
            // Emission is four times the lamp colour, brighter than the base colour alone.
            lamp.SetColor("_EmissionColor", profile.Color * 4.0f);

            lamp.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            _glow[key] = lamp;
            return lamp;
        }

        /// <summary>One line on the current signals for the log.</summary>
        internal static string Describe() {
            if (_sides.Count == 0) return "indicators: all off";
            var parts = new List<string>();
            foreach (var pair in _sides) parts.Add("net " + pair.Key + " " + Word(pair.Value));
            return "indicators: " + string.Join(", ", parts) + (_keyVehicle != null ? " (key signal" + (_inTurn ? ", in the turn)" : ")") : "");
        }

        internal static void Reset() {
            // Clearing the found lamps means renderers are searched again on the next paint.
            _sides.Clear();
            _lamps.Clear();
            VanillaLamps.Reset();
            _keyVehicle = null;
            _keySide = 0;
            // _sentAt and the relay flags are not cleared.
            _inTurn = false;
        }

        private sealed class Lamp { public Renderer R; public Material[] Off, On; }
        private sealed class Lamps { public bool Lit; public int Shown; public readonly List<Lamp> Left = new(); public readonly List<Lamp> Right = new(); }
    }
}
