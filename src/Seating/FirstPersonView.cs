using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Seating
{
    // A first-person camera for the operator: V while seated switches the camera
    // to the seat's eyes, and the mouse turns them. The body never turns with it.
    //
    // The camera is placed after the game's own vehicle camera update, and the
    // render camera under the player camera is brought to the same spot.

    [HarmonyPatch(typeof(VehicleCamera), nameof(VehicleCamera.LateUpdate))]
    internal static class FirstPersonView
    {
        internal static KeyCode Key => Vehicles.Bindings.FirstPerson.Key;
        private const float MaxYaw = 135f, MinPitch = -70f, MaxPitch = 60f;
        // The render camera's near clip plane while first person is on, at most.
        private const float NearClip = 0.03f;

        internal static bool Active { get; private set; }
        private static float _yaw, _pitch;
        private static float _savedNearClip = -1f;
        private static Transform _head;
        private static Il2CppScheduleOne.AvatarFramework.AvatarEffects _effects;
        private static bool _disableHeadBefore;
        private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, UnityEngine.Rendering.ShadowCastingMode>> _hidden
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, UnityEngine.Rendering.ShadowCastingMode>>();

        internal static void Tick()
        {
            SeatRig rig = Occupants.Of(Il2CppScheduleOne.PlayerScripts.Player.Local);
            // Leaving the seat or becoming the pusher turns first person off before any key is
            // read.
            if (Active && (rig == null || rig.IsPusher))
                { Set(false, "not seated"); return; }
            // Ignored while typing so the V key in chat does not toggle the view.
            if (rig == null || rig.IsPusher || Il2CppScheduleOne.GameInput.IsTyping) return;
            if (Vehicles.Bindings.FirstPerson.Down()) Set(!Active, Key + " pressed");
        }

        internal static void Reset()
        {
            if (Active) Set(false, "world unloaded");
        }

        internal static void Set(bool on, string why)
        {
            // Repeated requests for the current state do nothing, so the saved near clip and head
            // state are not overwritten.
            if (on == Active) return;
            SeatRig rig = Occupants.Of(Il2CppScheduleOne.PlayerScripts.Player.Local);
            if (on && rig == null) { Core.Log.Warning("[View] first person asked without a seat (" + why + ")."); return; }
            Active = on;
            // Each switch starts looking straight ahead along the seat.
            _yaw = 0f; _pitch = 0f;
            _announced = false;
            Camera render = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.InstanceExists
                ? Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance.Camera : null;
            if (render != null)
            {
                // The near plane is only lowered, never raised; the saved value stays -1 until
                // first switched on, so switching off before that leaves the camera untouched.
                if (on) { _savedNearClip = render.nearClipPlane; render.nearClipPlane = Mathf.Min(render.nearClipPlane, NearClip); }
                else if (_savedNearClip > 0f) render.nearClipPlane = _savedNearClip;
            }
            else Core.Log.Warning("[View] no player camera - the near clip plane stays as it is.");
            // The head is hidden after the camera is set up and restored on every switch-off path,
            // including camera errors.
            if (on) HideHead(rig); else ShowHead();
            Core.Log.Msg("[View] first person " + (on ? "on" : "off") + " (" + why + ").");
            // Tell the API's listeners.
            Api.ChassisApi.RaiseFirstPerson(on);
        }

        // The avatar's own head would block the camera: the avatar's DisableHead is
        // turned on for as long as first person lasts, and what is left near the
        // eyes - small renderers close to the head bone - is made shadow-only.
        private static void HideHead(SeatRig rig)
        {
            _effects = rig.Avatar.Effects;
            if (_effects != null) { _disableHeadBefore = _effects.DisableHead; _effects.DisableHead = true; }
            else Core.Log.Warning("[View] avatar has no AvatarEffects - the camera may look out of the head.");
            _head = rig.Head;
            // Renderers within 25 cm of the head and no larger than 35 cm in extent are
            // hidden from the camera but keep casting shadows.
            Vector3 eyes = _head != null ? _head.position : rig.Frame.TransformPoint(rig.Profile.Eyes);
            foreach (Renderer r in rig.Avatar.GetComponentsInChildren<Renderer>())
            {
                // Renderers already shadow-only are left out so restoring does not touch them.
                if (r == null || !r.enabled || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                Bounds b = r.bounds;
                // With no head bone, the profile's eye point stands in for the distance test.
                if (Vector3.Distance(b.center, eyes) > 0.25f || b.extents.magnitude > 0.35f) continue;
                // The original mode is recorded so ShowHead puts each renderer back exactly.
                _hidden.Add(new System.Collections.Generic.KeyValuePair<Renderer, UnityEngine.Rendering.ShadowCastingMode>(r, r.shadowCastingMode));
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
            Core.Log.Msg("[View] head hidden locally: neck " + (_effects != null ? "scaled away" : "kept") + ", "
                + _hidden.Count + " face part(s) shadow-only.");
        }

        private static void ShowHead()
        {
            if (_effects != null) _effects.DisableHead = _disableHeadBefore;
            _effects = null;
            _head = null;
            foreach (var hidden in _hidden)
                if (hidden.Key != null) hidden.Key.shadowCastingMode = hidden.Value;
            _hidden.Clear();
        }

        private static void Postfix(VehicleCamera __instance)
        {
            if (!Active) return;
            try
            {
                SeatRig rig = Occupants.Of(Il2CppScheduleOne.PlayerScripts.Player.Local);
                // Only the camera of the vehicle the local player is seated in is moved.
                if (rig == null || __instance.vehicle == null || __instance.vehicle.transform != rig.Vehicle)
                    return;
                LandVehicle v = __instance.vehicle;
                // Mouse look only moves while the vehicle takes input, so menus and pauses leave
                // the view where it was.
                if (v.State != null && v.State.IsAcceptingInput)
                {
                    float sens = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.DevUtilities.Settings>.InstanceExists
                        ? Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.DevUtilities.Settings>.Instance.LookSensitivity : 1f;
                    Vector2 d = Il2CppScheduleOne.GameInput.MouseDelta;
                    // Yaw and pitch are kept as angles relative to the seat, so the view follows
                    // the vehicle as it turns. Pitch subtracts: mouse up looks up.
                    _yaw = Mathf.Clamp(_yaw + d.x * 0.6f * sens, -MaxYaw, MaxYaw);
                    _pitch = Mathf.Clamp(_pitch - d.y * 0.6f * sens, MinPitch, MaxPitch);
                }

                PlayerCamera pc = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;
                Transform cam = pc.transform;
                Transform frame = rig.Frame;
                Vector3 eyes = frame.TransformPoint(rig.Profile.Eyes);
                // Seat frame, then the profile's fixed yaw, then the player's own look; pitch
                // about x, yaw about y.
                Quaternion look = frame.rotation * Quaternion.Euler(0f, rig.Profile.Yaw, 0f) * Quaternion.Euler(_pitch, _yaw, 0f);
                cam.position = eyes;
                cam.rotation = look;
                // When the render camera is a child with its own offset, the player
                // camera is corrected so the render camera ends up at the eyes,
                // looking where the player looks.
                Transform render = pc.Camera != null ? pc.Camera.transform : cam;
                if (render != cam)
                {
                    // Removes the child's own rotation offset, so the render camera, not the
                    // parent, ends up with rotation look.
                    cam.rotation = look * Quaternion.Inverse(render.rotation) * cam.rotation;
                    // Applied after the rotation, since rotating the parent moves the child's
                    // position.
                    cam.position += eyes - render.position;
                }

                if (!_announced)
                {
                    _announced = true;
                    Transform head = rig.Head;
                    Core.Log.Msg("[View] camera at eyes " + Api.ProfileJson.F(rig.Profile.Eyes) + " = " + render.position.ToString("F2")
                        + ", looking " + render.rotation.eulerAngles.ToString("F0")
                        + " (frame " + frame.rotation.eulerAngles.ToString("F0")
                        + ", render camera " + (render == cam ? "is" : "under") + " PlayerCamera, parent "
                        + (cam.parent != null ? cam.parent.name : "none") + ")"
                        + (head != null ? ", head bone at " + Api.ProfileJson.F(frame.InverseTransformPoint(head.position))
                           + " in frame space, scale " + head.lossyScale.x.ToString("F3") : "") + ".");
                }
                // The cockpit's controls are aimed every frame; a failure is logged once
                // until aiming works again.
                try { Instruments.Cockpit.Aim(rig, v, render); _aimFailed = false; }
                catch (System.Exception e) { if (!_aimFailed) Core.Log.Error("[View] finding the switch in view failed, logged once until it works again: " + e); _aimFailed = true; }
            }
            catch (System.Exception e)
            {
                // Any failure drops back to the chase camera instead of leaving the view half
                // placed every frame.
                Core.Log.Error("[View] could not place the camera, back to the chase camera: " + e);
                Set(false, "camera error");
            }
        }

        // Called by the API: steer the eyes' vertical look.
        internal static void Look(float pitch)
        {
            if (!Active) { Core.Log.Warning("[View] pitch " + pitch + " ignored, first person is off."); return; }
            // An out-of-range pitch is clamped, not rejected.
            _pitch = Mathf.Clamp(pitch, MinPitch, MaxPitch);
        }

        /// <summary>Aim the eyes at a world point: yaw and pitch are set from the direction the seat's
        /// frame sees it from. The body does not turn. Takes effect on the next camera update.</summary>
        internal static string LookAt(Vector3 world)
        {
            if (!Active) return "first person is off";
            SeatRig rig = Occupants.Of(Il2CppScheduleOne.PlayerScripts.Player.Local);
            if (rig == null) return "not seated";
            Transform frame = rig.Frame;
            Quaternion fwd = frame.rotation * Quaternion.Euler(0f, rig.Profile.Yaw, 0f);
            // The target is expressed in the seat's forward space, so the angles match those used
            // by Postfix.
            Vector3 rel = Quaternion.Inverse(fwd) * (world - frame.TransformPoint(rig.Profile.Eyes));
            _yaw = Mathf.Clamp(Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg, -MaxYaw, MaxYaw);
            // Negated because positive pitch about x looks down in Unity. A point 1 m ahead and 1
            // m up gives pitch -45.
            _pitch = Mathf.Clamp(-Mathf.Atan2(rel.y, new Vector2(rel.x, rel.z).magnitude) * Mathf.Rad2Deg, MinPitch, MaxPitch);
            return "looking at " + world.ToString("F2") + ", yaw " + _yaw.ToString("F0") + " pitch " + _pitch.ToString("F0");
        }

        internal static string Describe()
        {
            string s = "view=" + (Active ? "first person" : "chase") + " yaw " + _yaw.ToString("F0") + " pitch " + _pitch.ToString("F0");
            if (!Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.InstanceExists) return s;
            var pc = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;
            Transform cam = pc.Camera != null ? pc.Camera.transform : pc.transform;
            return s + ", render camera at " + cam.position.ToString("F2") + " looking " + cam.rotation.eulerAngles.ToString("F0");
        }

        private static bool _announced, _aimFailed;
    }
}
