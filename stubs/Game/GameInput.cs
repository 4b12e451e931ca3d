// Stand-in for the game's input hub (Il2CppScheduleOne.GameInput): static state the host sets, per-frame parts valid for one frame.
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Il2CppScheduleOne;

public class GameInput : Singleton<GameInput>
{
    public enum ButtonCode { PrimaryClick, Interact }

    // Per-frame input the host gives between frames counts for the next frame only: it is stamped
    // with the frame it was given in and read back only during the frame after it.
    static Vector2 _mouse; static int _mouseFrame = -1;
    static float _scroll; static int _scrollFrame = -1;
    static readonly System.Collections.Generic.Dictionary<ButtonCode, int> _downs = new();

    /// Held state: the move stick (x strafe/steer, y forward/throttle) and whether a text field has focus.
    public static Vector2 MotionAxis { get; set; }
    public static bool IsTyping { get; set; }

    public static Vector2 MouseDelta => Time.frameCount == _mouseFrame + 1 ? _mouse : Vector2.zero;
    public static float MouseScrollDelta => Time.frameCount == _scrollFrame + 1 ? _scroll : 0f;
    public static bool GetButtonDown(ButtonCode button) => _downs.TryGetValue(button, out int f) && Time.frameCount == f + 1;

    // ---- host side: what the player's hands do ----
    public static void HostMouse(Vector2 delta) { _mouse = delta; _mouseFrame = Time.frameCount; }
    public static void HostScroll(float delta) { _scroll = delta; _scrollFrame = Time.frameCount; }
    public static void HostButtonDown(ButtonCode button) => _downs[button] = Time.frameCount;

    // The game's named input actions, as the rebinding menu knows them.
    readonly System.Collections.Generic.Dictionary<string, InputAction> _actions = new();

    void Awake()
    {
        InputActionMap map = ScriptableObject.CreateInstance(Il2CppType.Of<InputActionAsset>()).Cast<InputActionAsset>().AddActionMap("Game");
        _actions["Motion"] = map.AddAction(name: "Motion", type: InputActionType.Value, binding: "<Keyboard>/w");
        _actions["Interact"] = map.AddAction(name: "Interact", type: InputActionType.Button, binding: "<Keyboard>/e");
        _actions["PrimaryClick"] = map.AddAction(name: "PrimaryClick", type: InputActionType.Button, binding: "<Mouse>/leftButton");
    }

    public bool TryGetAction(string actionName, ref InputAction action)
    {
        bool found = _actions.TryGetValue(actionName, out InputAction a);
        if (found) action = a;
        return found;
    }
}
