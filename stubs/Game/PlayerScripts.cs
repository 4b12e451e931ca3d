// Stand-in for the game's player scripts (Il2CppScheduleOne.PlayerScripts): the player, its camera and movement, as plain state.
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Il2CppScheduleOne.PlayerScripts;

public class Player : NetworkBehaviour
{
    /// This machine's player, and every player in the session.
    public static Player Local;
    public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();

    public string PlayerName = "Player";
    public string PlayerCode = "0";
    public Avatar Avatar;
    public CapsuleCollider CapCol;
    public bool Seizure, Disoriented, IsTased;

    /// The vehicle the player sits in (its network object), or null.
    public NetworkObject CurrentVehicle { get; private set; }
    public VehicleSeat CurrentSeat { get; private set; }
    public bool IsLocalPlayer => Local == this;
    public bool ThirdPersonMeshesVisible { get; private set; } = true;

    void Awake() { if (!PlayerList.Contains(this)) PlayerList.Add(this); }
    void OnDestroy() { PlayerList.Remove(this); if (Local == this) Local = null; }

    /// Frame upkeep: a vehicle that vanished under the player drops them out of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (CurrentVehicle is not null && CurrentVehicle == null)
        {
            NetworkObject old = CurrentVehicle;
            CurrentVehicle = null; CurrentSeat = null;
            transform.SetParent(null, true);
            CurrentVehicleChanged(old, null);
        }
    }

    /// Gets in: parented to the seat, the seat's occupant, the vehicle's network object as CurrentVehicle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterVehicle(LandVehicle vehicle, VehicleSeat seat)
    {
        if (vehicle == null) return;
        NetworkObject old = CurrentVehicle;
        Transform at = seat != null ? seat.transform : vehicle.transform;
        transform.SetParent(at, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        if (seat != null) seat.Occupant = this;
        CurrentSeat = seat;
        CurrentVehicle = vehicle.GetComponent<NetworkObject>();
        if (IsLocalPlayer && PlayerSingleton<PlayerMovement>.InstanceExists) PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
        CurrentVehicleChanged(old, CurrentVehicle);
    }

    /// Gets out at the vehicle's first exit point (or beside it) and walks again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitVehicle()
    {
        if (CurrentVehicle == null) return;
        NetworkObject old = CurrentVehicle;
        LandVehicle lv = old.GetComponent<LandVehicle>();
        if (CurrentSeat != null && CurrentSeat.Occupant == this) CurrentSeat.Occupant = null;
        Transform exit = lv != null ? lv.GetExitPoint(0) : null;
        Vector3 to = exit != null ? exit.position : old.transform.position + old.transform.right * 2f;
        transform.SetParent(null, true);
        transform.position = to;
        transform.rotation = Quaternion.Euler(0f, old.transform.eulerAngles.y, 0f);
        CurrentSeat = null;
        CurrentVehicle = null;
        if (IsLocalPlayer && PlayerSingleton<PlayerMovement>.InstanceExists) PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
        CurrentVehicleChanged(old, null);
    }

    /// The synced hook every machine runs when the vehicle changes: a seated body is hidden in the vehicle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CurrentVehicleChanged(NetworkObject oldVeh, NetworkObject newVeh)
    {
        if (Avatar != null) Avatar.SetVisible(newVeh == null && (!IsLocalPlayer || ThirdPersonMeshesVisible));
    }

    /// The local player's own body is normally not drawn (first person); this shows or hides it.
    public void SetThirdPersonMeshesVisibility(bool visible)
    {
        ThirdPersonMeshesVisible = visible;
        if (Avatar != null) Avatar.SetVisible(visible || !IsLocalPlayer);
    }

    /// Sets an animator bool on this body (and, in the game, on the other machines' copies).
    public void SendAnimationBool(string name, bool value)
    {
        if (Avatar != null && Avatar.Animation != null) Avatar.Animation.SetBool(name, value);
    }

    // ---- host side: build a player ----
    /// A player object: capsule, network object, avatar; the local one also gets movement and the camera rig.
    public static Player Create(string name, string code, bool local)
    {
        var go = new GameObject("Player_" + name);
        go.AddComponent<NetworkObject>();
        // Spawned for every machine; this machine's client owns the local player, another client a remote one.
        InstanceFinder.ServerManager.Spawn(go, local ? InstanceFinder.ClientManager.Connection : InstanceFinder.ServerManager.HostAddClient());
        var cap = go.AddComponent<CapsuleCollider>();
        cap.height = 1.8f; cap.radius = 0.35f; cap.center = new Vector3(0f, 0.9f, 0f);
        var p = go.AddComponent<Player>();
        p.PlayerName = name; p.PlayerCode = code; p.CapCol = cap;
        p.Avatar = Avatar.Build(go.transform);
        if (!local) return p;
        Local = p;
        go.AddComponent<CharacterController>();
        go.AddComponent<PlayerMovement>();
        var cam = new GameObject("PlayerCamera");
        var pc = cam.AddComponent<PlayerCamera>();
        var render = new GameObject("Camera");
        render.transform.SetParent(cam.transform, false);
        pc.Camera = render.AddComponent<Camera>();
        pc.Camera.tag = "MainCamera";
        cam.transform.position = go.transform.position + new Vector3(0f, 1.7f, 0f);
        p.SetThirdPersonMeshesVisibility(false);
        return p;
    }
}

/// The local player's view: the rig transform and its render camera, which follows the player's head when on foot.
public class PlayerCamera : PlayerSingleton<PlayerCamera>
{
    public Camera Camera;

    // In play the mouse looks around: the cursor is locked and hidden (a menu or the phone frees it).
    void Awake() { Cursor.lockState = CursorLockMode.Locked; }

    void LateUpdate()
    {
        Player p = Player.Local;
        if (p == null || p.CurrentVehicle != null) return;   // the vehicle camera places it while driving
        transform.position = p.transform.position + new Vector3(0f, 1.7f, 0f);
        transform.rotation = p.transform.rotation;
    }
}

/// The local player's walking: moves the body by the move stick while it may move.
public class PlayerMovement : PlayerSingleton<PlayerMovement>
{
    public const float WalkSpeed = 3.25f;
    public bool CanMove = true;
    public CharacterController Controller => GetComponent<CharacterController>();

    void Update()
    {
        Vector2 m = GameInput.MotionAxis;
        if (!CanMove || m == Vector2.zero) return;
        transform.position += (transform.right * m.x + transform.forward * m.y) * (WalkSpeed * Time.deltaTime);
    }

    /// Puts the body at a point; the controller is switched off around the move, as it would fight it.
    public void Teleport(Vector3 position, bool resetVelocity)
    {
        CharacterController cc = Controller;
        if (cc != null) cc.enabled = false;
        transform.position = position;
        if (cc != null) cc.enabled = true;
    }
}
