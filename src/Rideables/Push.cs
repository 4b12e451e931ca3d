using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Chassis.Api;
using Chassis.Seating;
using Chassis.Net;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Rideables
{
    // Another player can push an occupied wheelchair. The game has no push for a vehicle, so the
    // prompt, the network flow and the steering are all ours.
    //
    // The handles:
    //     The frame carries a trigger with an InteractableObject on it. The prompt is offered only
    //     while somebody sits, nobody pushes yet and the local player is not pushing already.
    //
    // The host holds the state:
    //     A request goes to the host, which checks the chair and answers everyone with the pusher's
    //     network id, or -1 once they let go. One pusher per chair. A pusher whose chair is gone,
    //     emptied, or who left the game is released by the host.
    //
    // The pusher:
    //     The local pusher cannot walk; each late update their body is stood behind the handles at
    //     the chair's push pose, and their view turns by as much as the chair turned since the last
    //     frame.
    //
    // The steering:
    //     The pusher's stick is quantised to -1, 0 or 1, sent to the host and relayed to everyone.
    //     On the client that drives the chair, two patches fold it into the throttle and the steer
    //     angle.
    internal static class Push
    {
        private const string TriggerName = "ChassisPushTrigger";

        // Centre of the trigger in the frame's own space.
        private static readonly Vector3 TriggerCentre = new(0f, 0.98f, -0.55f);
        private static readonly Vector3 TriggerSize = new(0.7f, 0.4f, 0.32f);

        /// <summary>
        /// Vehicle network id to the pusher's network id. Every client fills it from the host's
        /// "push" messages, so it says the same thing everywhere.
        /// </summary>
        private static readonly Dictionary<int, int> _pushers = new();
        /// <summary>
        /// Vehicle network id to the last relayed input, x forward and y steer, each -1, 0 or 1. An
        /// entry goes with its pusher in OnPush.
        /// </summary>
        private static readonly Dictionary<int, Vector2> _input = new();

        // The vehicle the local player pushes, -1 when none.
        private static int _localVehicle = -1;

        // The chair's heading last frame: watching it is how the view learns the chair turned.
        private static float _lastChairYaw = float.NaN;

        /// <summary>
        /// Frame the local push began. The use key that started the push is still down then, and
        /// must not count as letting go.
        /// </summary>
        private static int _localSince;
        /// <summary>
        /// Last input sent to the host. Only a change is sent, so a held stick costs one message.
        /// </summary>
        private static Vector2 _sentInput;

        // Debug override: one vector stands in for the driver's stick
        // (x forward -1..1, y steer -1..1), until the clock runs out.
        internal static Vector2 DebugDrive;
        internal static float DebugUntil;
        private static float _debugSteer;

        // Debug override: the same vector, read where a pusher's stick is read.
        internal static Vector2 DebugPush;
        internal static float DebugPushUntil;

        internal static bool HasPusher(int vehicle) => _pushers.ContainsKey(vehicle);

        internal static bool LocalPushing => _localVehicle >= 0;
        internal static int LocalVehicleId => _localVehicle;

        /// <summary>
        /// Stops the local push first, so movement is given back before the tables are cleared.
        /// </summary>
        internal static void Reset()
        {
            if (_localVehicle >= 0) StopLocal("world reset");
            _pushers.Clear();
            _input.Clear();
        }

        // ---- frame construction -----------------------------------------------------

        internal static void AddHandles(LandVehicle lv)
        {
            Transform frame = lv.transform.Find(WheelchairType.FrameName);
            if (frame == null) { Core.Log.Warning("[Push] " + lv.name + " has no frame, no handles to push."); return; }
            // Start can run again on the same chair. A second trigger would offer two prompts.
            if (frame.Find(TriggerName) != null) return;

            // The trigger takes IntObj's layer so the interaction hover sees it.
            Transform intObj = lv.transform.Find("IntObj");
            GameObject go = new(TriggerName);
            go.transform.SetParent(frame, false);
            go.transform.localPosition = TriggerCentre;
            // Without IntObj, the vehicle's own layer is used.
            go.layer = intObj != null ? intObj.gameObject.layer : lv.gameObject.layer;

            BoxCollider col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = TriggerSize;

            InteractableObject io = go.AddComponent<InteractableObject>();
            io.MaxInteractionRange = 2.5f;
            io.SetMessage("Push");
            // The Il2Cpp events take an Action, hence the cast. The listeners hold lv and io for
            // as long as the trigger lives.
            io.onHovered.AddListener((Action)(() => Hovered(lv, io)));
            io.onInteractStart.AddListener((Action)(() => Interacted(lv)));
        }

        private static void Hovered(LandVehicle lv, InteractableObject io)
        {
            // Offered only while somebody sits, nobody pushes this chair and we push none.
            bool free = lv != null && lv.IsOccupied && !_pushers.ContainsKey(Ids.Of(lv)) && !LocalPushing;
            // The message is set again on every hover, as the state change may leave it unset.
            io.SetMessage("Push");
            io.SetInteractableState(free
                ? InteractableObject.EInteractableState.Default
                : InteractableObject.EInteractableState.Disabled);
        }

        private static void Interacted(LandVehicle lv)
        {
            Player local = Player.Local;
            if (lv == null || local == null) { Core.Log.Warning("[Push] Push pressed without a vehicle or local player."); return; }

            // Only an occupied chair can be pushed.
            if (!lv.IsOccupied) { Core.Log.Msg("[Push] Push pressed on an empty wheelchair, ignored."); return; }

            Core.Log.Msg("[Push] Push on net " + Ids.Of(lv) + " - asking the host.");
            // The last field "1" asks to start pushing; Tick sends "0" to let go.
            ChassisNet.ToHost("req.push", new[] { Ids.Of(lv).ToString(), Ids.Of(local).ToString(), "1" });
        }

        // ---- the host's decisions ---------------------------------------------------

        // A request that arrives while the prompt was live but the chair is gone or empty is
        // dropped. The prompt reads IsOccupied locally and can race the teardown by one frame.
        internal static void HostRequest(int vehicle, int player, bool on)
        {
            // cur is 0 when the chair has no pusher. It is only read when taken is true.
            _pushers.TryGetValue(vehicle, out int cur);
            bool taken = _pushers.ContainsKey(vehicle);

            if (on)
            {
                LandVehicle lv = Ids.Find<LandVehicle>(vehicle);
                if (lv == null || !lv.IsOccupied)
                { Core.Log.Msg("[Push] host: net " + vehicle + " is " + (lv == null ? "gone" : "empty") + ", push from player " + player + " dropped."); return; }
                if (taken)
                { Core.Log.Msg("[Push] host: net " + vehicle + " already has pusher " + cur + ", push from player " + player + " dropped."); return; }
                // The host keeps no table of its own here. _pushers changes only when its own
                // "push" broadcast comes back through OnPush.
                ChassisNet.ToAll("push", new[] { vehicle.ToString(), player.ToString() });
            }
            else
            {
                // Only the current pusher can release. A late or foreign release leaves the chair
                // as it is.
                if (!taken || cur != player)
                { Core.Log.Msg("[Push] host: player " + player + " is not pushing net " + vehicle + ", release ignored."); return; }
                ChassisNet.ToAll("push", new[] { vehicle.ToString(), "-1" });
            }
        }

        // A pusher's quantised input, relayed to every client. Input for a chair nobody pushes
        // (sent before a release took effect) is dropped.
        internal static void HostInput(int vehicle, Vector2 input)
        {
            if (!_pushers.ContainsKey(vehicle)) return;
            ChassisNet.ToAll("pushin", new[] { vehicle.ToString(),
                ((int)input.x).ToString(CultureInfo.InvariantCulture), ((int)input.y).ToString(CultureInfo.InvariantCulture) });
        }

        // A pusher whose chair is gone or empty, or who left the game, is released.
        private static void HostTick()
        {
            if (_pushers.Count == 0) return;
            // Iterates over a copy, so the messages sent here cannot touch the dictionary mid-loop
            // if they come back at once.
            foreach (KeyValuePair<int, int> kv in new List<KeyValuePair<int, int>>(_pushers))
            {
                LandVehicle lv = Ids.Find<LandVehicle>(kv.Key);
                Player player = PlayerById(kv.Value);
                // Checked in order, so only the first cause is logged.
                string why = lv == null ? "vehicle gone" : !lv.IsOccupied ? "nobody sits" : player == null ? "pusher left" : null;
                if (why == null) continue;
                Core.Log.Msg("[Push] host: pusher " + kv.Value + " lets go of net " + kv.Key + " (" + why + ").");
                // The release is sent again on every tick until OnPush removes the entry.
                ChassisNet.ToAll("push", new[] { kv.Key.ToString(), "-1" });
            }
        }

        /// <summary>
        /// Applies the host's decision on every client, the host included. player -1 releases the
        /// chair; any other value replaces the old pusher.
        /// </summary>
        internal static void OnPush(int vehicle, int player)
        {
            // Whoever was pushing lets go first, their input with them.
            if (_pushers.TryGetValue(vehicle, out int prev))
            {
                _pushers.Remove(vehicle);
                _input.Remove(vehicle);
                Player gone = PlayerById(prev);
                if (gone != null)
                {
                    if (gone.IsLocalPlayer) StopLocal("released");
                    else Occupants.Leave(gone, "stopped pushing");
                }
            }
            // The chair is already clear at this point, so the release is complete.
            if (player < 0) { Core.Log.Msg("[Push] net " + vehicle + " has no pusher now."); return; }

            LandVehicle lv = Ids.Find<LandVehicle>(vehicle);
            Player p = PlayerById(player);
            // A chair or a player this client does not know of: nothing to pose.
            if (lv == null || p == null)
            { Core.Log.Warning("[Push] pusher " + player + " on net " + vehicle + ": " + (lv == null ? "vehicle" : "player") + " not found here."); return; }

            // Recorded before seating, so the pusher counts even when no pose is found.
            _pushers[vehicle] = player;
            // Seat index -1 with the last flag true selects the push pose rather than a seat.
            if (Occupants.Seat(p, lv, -1, true, "pushing") == null)
                Core.Log.Error("[Push] no push pose for " + Api.ChassisApi.CodeOf(lv) + " - the pusher stands where they are.");
            if (p.IsLocalPlayer) StartLocal(vehicle);
        }

        // On every client, the input the host relayed for a chair.
        internal static void OnInput(int vehicle, Vector2 input)
        {
            // prev is zero when there is no entry, so a first input of zero is not logged.
            _input.TryGetValue(vehicle, out Vector2 prev);
            _input[vehicle] = input;
            if (prev != input) Core.Log.Msg("[Push] pusher input on net " + vehicle
                + ": forward " + input.x + ", steer " + input.y + ".");
        }

        // ---- local player -----------------------------------------------------------

        private static void StartLocal(int vehicle)
        {
            _localVehicle = vehicle;
            _localSince = Time.frameCount;
            // Starts at zero so the first non-zero stick is sent.
            _sentInput = Vector2.zero;
            // NaN tells LateTick to face the chair's heading on its first frame.
            _lastChairYaw = float.NaN;
            // A pusher on their own feet would walk away from the chair on the next frame.
            if (PlayerSingleton<PlayerMovement>.InstanceExists) PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
            else Core.Log.Warning("[Push] no PlayerMovement - the pusher can still walk away.");
            Core.Log.Msg("[Push] local player pushes net " + vehicle + ".");
        }

        // Every way to stop pushing, own or remote, ends here: the body is always back in control.
        private static void StopLocal(string why)
        {
            Player me = Player.Local;
            if (me != null) Occupants.Leave(me, "stopped pushing");
            if (PlayerSingleton<PlayerMovement>.InstanceExists) PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
            Core.Log.Msg("[Push] local player stops pushing net " + _localVehicle + " (" + why + ").");
            // Cleared last, so the log line still names the chair.
            _localVehicle = -1;
        }

        internal static void Tick()
        {
            // Runs before the early return, so the host releases pushers even when it pushes
            // nothing itself.
            if (ChassisNet.IsHost) HostTick();
            if (_localVehicle < 0) return;

            LandVehicle lv = Ids.Find<LandVehicle>(_localVehicle);
            // Despawned, the flow below would post to a chair that is not there any more.
            if (lv == null) { StopLocal("vehicle gone"); return; }

            // Let go: the use key asks the host for the release, though not in the frame the push began.
            bool typing = GameInput.IsTyping;
            // The frame the push began and the frame after it are both skipped. While typing in
            // chat the key does nothing.
            if (!typing && Time.frameCount > _localSince + 1 && GameInput.GetButtonDown(GameInput.ButtonCode.Interact))
            {
                ChassisNet.ToHost("req.push", new[] { _localVehicle.ToString(), Ids.Of(Player.Local).ToString(), "0" });
                // Input is not sent on this frame. The local push stays on until the host answers.
                return;
            }

            // The drive on the pusher's keys, sent only when it changes.
            Vector2 move = typing ? Vector2.zero : GameInput.MotionAxis;
            // A debug override in its window: the stick the pusher would have, in the local vocabulary
            // (x steer, y throttle).
            if (Time.time < DebugPushUntil) move = new Vector2(DebugPush.y, DebugPush.x);
            // The stick is swapped into wire order: x forward from move.y, y steer from move.x.
            Vector2 input = new(Quant(move.y), Quant(move.x));
            if (input != _sentInput)
            {
                _sentInput = input;
                ChassisNet.ToHost("req.pushin", new[] { _localVehicle.ToString(),
                    ((int)input.x).ToString(CultureInfo.InvariantCulture), ((int)input.y).ToString(CultureInfo.InvariantCulture) });
            }
        }

        // Past 0.3 of the stick's travel counts as a press.
        private static float Quant(float v) => v > 0.3f ? 1f : v < -0.3f ? -1f : 0f;

        // After Update, so nothing the game put there last gets the last word on it.
        internal static void LateTick()
        {
            if (_localVehicle < 0) return;
            LandVehicle lv = Ids.Find<LandVehicle>(_localVehicle);
            Player me = Player.Local;
            // Nothing is placed while any of these is missing. The push stays on, and Tick stops
            // it if the chair goes.
            if (lv == null || me == null || !PlayerSingleton<PlayerMovement>.InstanceExists) return;

            Transform model = lv.transform.Find(WheelchairType.FrameName) ?? lv.transform;
            // The chair's own push pose: where the pusher stands behind the handles.
            PushProfile push = Api.ChassisApi.For(lv)?.Push;
            // A chair without a push profile leaves the pusher where they are.
            if (push == null) return;

            CharacterController cc = PlayerSingleton<PlayerMovement>.Instance.Controller;
            // The stand spot in the frame's own space, at the frame's height.
            Vector3 stand = model.TransformPoint(new Vector3(push.Stand.x, 0f, push.Stand.z));
            // The stand spot is pinned to the frame's height, so a chair on a slope does not lift
            // or sink the pusher.
            stand.y = model.position.y;

            // The body's position is raised by half the controller's height, so the feet end up at
            // the frame's height. 0.9 is used when there is no controller.
            Vector3 target = stand + Vector3.up * (cc != null ? cc.height * 0.5f : 0.9f);
            // The controller off while the body is placed, so it does not fight the move.
            if (cc != null) cc.enabled = false;
            me.transform.position = target;
            if (cc != null) cc.enabled = true;

            // The view turns by as much as the chair turned since the last frame; the first frame
            // faces the chair's heading.
            float yaw = model.eulerAngles.y;
            if (float.IsNaN(_lastChairYaw))
            {
                me.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                Core.Log.Msg("[Push] view turned to the chair's heading " + yaw.ToString("F0") + ".");
            }
            else
            {
                // DeltaAngle takes the short way round. A turn from 359 to 1 adds 2 degrees, not
                // -358.
                me.transform.rotation = Quaternion.Euler(0f,
                    me.transform.eulerAngles.y + Mathf.DeltaAngle(_lastChairYaw, yaw), 0f);
            }
            _lastChairYaw = yaw;
        }

        // ---- helpers ----------------------------------------------------------------

        internal static Player PlayerById(int id)
        {
            // -1 means no pusher.
            if (id < 0) return null;
            // There is no per-id lookup: the player list, scanned.
            Il2CppSystem.Collections.Generic.List<Player> all = Player.PlayerList;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && Ids.Of(all[i]) == id) return all[i];
            return null;
        }

        internal static string Describe()
        {
            List<string> who = new();
            foreach (KeyValuePair<int, int> kv in _pushers)
                who.Add("net " + kv.Key + " by " + kv.Value
                    + (_input.TryGetValue(kv.Key, out Vector2 i) ? " in " + i : ""));
            return "push: " + (who.Count == 0 ? "none" : string.Join(", ", who))
                + (LocalPushing ? " (local pushes " + _localVehicle + ")" : "");
        }

        // ---- steering: the driver's client folds the pusher's input in ---------------

        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.UpdateThrottle))]
        private static class ThrottlePatch
        {
            // On the client that drives a wheelchair: the debug throttle if one is running, then
            // the pusher's forward added on top.
            private static void Postfix(LandVehicle __instance)
            {
                if (!__instance.LocalPlayerIsDriver) return;
                if (!WheelchairType.Is(__instance)) return;
                // The debug throttle replaces the game's throttle while it lasts. LocalDrive
                // records the value before the push is added.
                float t = Time.time < DebugUntil ? DebugDrive.x : __instance.currentThrottle;
                __instance.currentThrottle = t;
                Occupants.LocalDrive = t;
                // A cheap exit on the common path, where no chair is being pushed.
                if (_input.Count == 0) return;
                if (!_input.TryGetValue(Ids.Of(__instance), out Vector2 input) || input.x == 0f) return;
                // Driver and pusher together can reach ±2. For example, a driver at 1 plus a
                // pusher at 1 gives 2.
                __instance.currentThrottle = Mathf.Clamp(t + input.x, -2f, 2f);
            }
        }

        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.UpdateSteerAngle))]
        private static class SteerPatch
        {
            // The angle the chair ended last frame on, before the game's update moves it back.
            private static void Prefix(LandVehicle __instance, out float __state) => __state = __instance.CurrentSteerAngle;

            // On the client that drives a wheelchair: the debug steer if one is running, and the
            // pusher's steer while the driver's own stick is centred.
            private static void Postfix(LandVehicle __instance, float __state)
            {
                // This part runs for any vehicle the local player drives, not only wheelchairs.
                if (Time.time < DebugUntil && DebugDrive.y != 0f && __instance.LocalPlayerIsDriver)
                {
                    _debugSteer = Mathf.MoveTowards(_debugSteer, DebugDrive.y * __instance.ActualMaxSteeringAngle,
                        __instance.steerRate * Time.deltaTime);
                    __instance.CurrentSteerAngle = _debugSteer;
                }
                else if (__instance.LocalPlayerIsDriver)
                    // Keeps the debug steer at the real angle between its pulses, otherwise it eases
                    // from the last pulse.
                    _debugSteer = __instance.CurrentSteerAngle;

                if (_input.Count == 0 || !__instance.LocalPlayerIsDriver || !WheelchairType.Is(__instance)) return;
                if (!_input.TryGetValue(Ids.Of(__instance), out Vector2 input) || input.y == 0f) return;
                // The driver's own steer wins. The pusher steers only while the driver's stick is
                // centred.
                if (Mathf.Abs(GameInput.MotionAxis.x) > 0.001f) return;
                // The steer eases toward the target at the game's steer rate, as the driver's own
                // steer does, from where it ended last frame.
                __instance.CurrentSteerAngle = Mathf.MoveTowards(__state,
                    input.y * __instance.ActualMaxSteeringAngle, __instance.steerRate * Time.deltaTime);
                // The game's next update steps from lastFrameSteerAngle, so it keeps this angle too.
                __instance.lastFrameSteerAngle = __instance.CurrentSteerAngle;
            }
        }

        // ---- the prompt of the chair being pushed -----------------------------------

        [HarmonyPatch(typeof(LandVehicle), "Hovered")]
        private static class HoverPatch
        {
            // While the local player pushes this chair, its own prompt is disabled.
            private static void Postfix(LandVehicle __instance)
            {
                // Only the chair being pushed is touched; other vehicles keep their prompt.
                if (_localVehicle < 0 || Ids.Of(__instance) != _localVehicle) return;
                InteractableObject io = __instance.intObj;
                if (io != null)
                    io.SetInteractableState(InteractableObject.EInteractableState.Disabled);
            }
        }
    }
}
