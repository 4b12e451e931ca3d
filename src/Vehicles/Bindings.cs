/*
 * Holds four rebindable actions, each with a keyboard key and an optional controller button stored
 * in the "Chassis" preferences. Load creates the entries once; until then, or if it fails, Key
 * gives the built-in default and Button is empty. Down is polled per frame. The first time a
 * button path is asked for, or after the path changes, it builds a new single-action map for that
 * path. An invalid path is remembered, so it is only reported once until the setting changes.
 */
using System;
using WelteNia.Localization;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Chassis.Vehicles;

// User-settable keys and controller buttons for the Chassis actions, kept in the
// "Chassis" preferences category. A controller button gets a small action map of its
// own, built when the button is first asked for and rebuilt when the setting changes.

internal static class Bindings
{
    /// <summary>
    /// Numbers each new map, so a rebuilt binding gets a new name such as
    /// "ChassisBindings_Ignition_1" after "_0".
    /// </summary>
    private static int _serial;
    /// <summary>
    /// Set before the try, so a failed Load is not retried; the defaults then stay.
    /// </summary>
    private static bool _created;

    internal static readonly Binding IndicatorLeft = new("IndicatorLeft", KeyCode.LeftArrow);
    internal static readonly Binding IndicatorRight = new("IndicatorRight", KeyCode.RightArrow);
    internal static readonly Binding FirstPerson = new("FirstPerson", KeyCode.V);
    internal static readonly Binding Ignition = new("Ignition", KeyCode.I);

    private static InputActionMap Map(string name) =>
        KeyHints.Create<InputActionAsset>().AddActionMap("ChassisBindings_" + name);

    internal static void Load()
    {
        if (_created) return;
        _created = true;

        try {
            MelonPreferences_Category cat = MelonPreferences.CreateCategory("Chassis");
            IndicatorLeft.Create(cat, L10n.N("Left indicator"), L10n.N("switches the left indicator on and off"));
            IndicatorRight.Create(cat, L10n.N("Right indicator"), L10n.N("switches the right indicator on and off"));
            FirstPerson.Create(cat, L10n.N("First person"), L10n.N("switches the first-person view in a seat"));
            Ignition.Create(cat, L10n.N("Ignition"), L10n.N("turns the ignition key of the car you sit in"));
            Core.Log.Msg($"[Bindings] {IndicatorLeft}, {IndicatorRight}, {FirstPerson}, {Ignition}.");
        }
        catch (Exception e) {
            Core.Log.Error($"[Bindings] could not read the key preferences - the default keys stay: {e}");
        }
    }

    internal static string Describe() =>
        $"bindings: {IndicatorLeft}, {IndicatorRight}, {FirstPerson}, {Ignition}";

    // One action: a keyboard key and, optionally, a controller button as an Input
    // System path.
    internal sealed class Binding
    {
        internal readonly string Name;
        private readonly KeyCode _defaultKey;
        private MelonPreferences_Entry<KeyCode> _key;
        private MelonPreferences_Entry<string> _button;
        private InputAction _action;
        private string _actionPath;
        private bool _actionFailed;

        internal Binding(string name, KeyCode key)
        {
            Name = name;
            _defaultKey = key;
        }

        internal KeyCode Key => _key?.Value ?? _defaultKey;

        internal string Button => _button?.Value?.Trim() ?? "";

        internal void Create(MelonPreferences_Category cat, string label, string what)
        {
            // Entry identifiers are the binding name plus "Key" or "Button", for example
            // "IgnitionKey".
            _key = cat.CreateEntry(Name + "Key", _defaultKey,
                L10n.T("{0} key", new object[] { L10n.T(label) }),
                L10n.T("Keyboard key that {0}. A Unity key name such as {1}; JoystickButton0 to JoystickButton19 are controller buttons.",
                    new object[] { L10n.T(what), _defaultKey }));
            _button = cat.CreateEntry(Name + "Button", "",
                L10n.T("{0} controller button", new object[] { L10n.T(label) }),
                L10n.T("Controller button that {0}, as an Input System path such as <Gamepad>/select or <Gamepad>/dpad/left. Most pad buttons already do something in the game (Y opens the phone); pick one that is free while driving. Empty: none.",
                    new object[] { L10n.T(what) }));
        }

        /// <summary>
        /// Parsed as (key set and pressed) || ButtonDown(). When the key fires, the button is not
        /// polled and its action is not built that frame.
        /// </summary>
        internal bool Down() => Key != KeyCode.None && Input.GetKeyDown(Key) || ButtonDown();

        private bool ButtonDown()
        {
            string path = Button;
            // Clearing the setting releases any action built earlier.
            if (path.Length == 0) { Drop(); return false; }
            // The same path that failed before is skipped without another attempt. A new path
            // passes, because Drop below clears the flag.
            if (_actionFailed && path == _actionPath) return false;

            if (_action == null || path != _actionPath) {
                Drop();
                _actionPath = path;
                try {
                    // A fresh uniquely named map for each rebuild, holding a single Button action
                    // bound to the path.
                    InputActionMap map = Map(Name + "_" + _serial++);
                    _action = map.AddAction(Name, InputActionType.Button, path);
                    _action.Enable();
                    // An action with no matching control is still kept enabled, so the path is not
                    // rebuilt every frame.
                    if (_action.controls.Count == 0)
                        Core.Log.Warning($"[Bindings] {Name} button '{path}' matches no connected controller yet - it works once one with that control is plugged in.");
                    else
                        Core.Log.Msg($"[Bindings] {Name} on controller button '{path}'.");
                }
                catch (Exception e) {
                    // The failing path stays in _actionPath, so the check above recognizes it on
                    // later frames.
                    _actionFailed = true;
                    _action = null;
                    Core.Log.Error($"[Bindings] {Name} button '{path}' is no valid Input System path - the button is ignored: {e.Message}");
                    return false;
                }
            }
            return _action.WasPressedThisFrame();
        }

        /// <summary>
        /// Disable errors are only logged, so the binding state is still reset.
        /// </summary>
        private void Drop()
        {
            if (_action != null) {
                try { _action.Disable(); }
                catch (Exception e) { Core.Log.Warning($"[Bindings] could not disable the old {Name} button: {e.Message}"); }
            }
            _action = null;
            _actionFailed = false;
            _actionPath = null;
        }

        /// <summary>
        /// For example, "Ignition I" or "IndicatorLeft LeftArrow / &lt;Gamepad&gt;/dpad/left".
        /// </summary>
        public override string ToString() => Name + " " + Key + (Button.Length > 0 ? " / " + Button : "");
    }
}
