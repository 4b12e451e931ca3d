// Stand-in for the Input System package (the engine is not available here): actions bound to control paths, resolved against a keyboard and mouse that read the host's keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Actions resolve their control paths against one fixed keyboard and a three-button mouse.
    /// Each button reads the legacy Input key sets, so HostKeyDown or HostPress on the matching
    /// KeyCode makes an enabled action's WasPressedThisFrame true. In Unity, the Input System reads
    /// devices through its own backend, apart from the legacy Input manager.
    /// </summary>
    public enum InputActionType { Value, Button }

    public class InputControl : Il2CppSystem.Object
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
    }

    public class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> all = new();
        internal ButtonControl Control(string n) => all.FirstOrDefault(c => string.Equals(c.name, n, StringComparison.OrdinalIgnoreCase));
        internal void Add(ButtonControl c, string n, KeyCode k) { c.name = n; c.displayName = Display(n); c.Key = k; all.Add(c); }
        // "leftArrow" -> "Left Arrow", "a" -> "A".
        static string Display(string n)
        {
            var s = string.Concat(n.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + ch : ch.ToString()));
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }

    public sealed class Keyboard : InputDevice
    {
        /// The host's keyboard, always connected here.
        public static Keyboard current { get; } = new();
        Keyboard()
        {
            name = displayName = "Keyboard";
            for (char c = 'a'; c <= 'z'; c++) Add(new KeyControl(), c.ToString(), KeyCode.A + (c - 'a'));
            for (int d = 0; d <= 9; d++) Add(new KeyControl(), d.ToString(), KeyCode.Alpha0 + d);
            for (int f = 1; f <= 12; f++) Add(new KeyControl(), "f" + f, KeyCode.F1 + (f - 1));
            foreach (var (n, k) in new[] {
                ("space", KeyCode.Space), ("enter", KeyCode.Return), ("tab", KeyCode.Tab), ("backspace", KeyCode.Backspace),
                ("escape", KeyCode.Escape), ("capsLock", KeyCode.CapsLock), ("leftShift", KeyCode.LeftShift), ("rightShift", KeyCode.RightShift),
                ("leftCtrl", KeyCode.LeftControl), ("rightCtrl", KeyCode.RightControl), ("leftAlt", KeyCode.LeftAlt), ("rightAlt", KeyCode.RightAlt),
                ("leftArrow", KeyCode.LeftArrow), ("rightArrow", KeyCode.RightArrow), ("upArrow", KeyCode.UpArrow), ("downArrow", KeyCode.DownArrow) })
                Add(new KeyControl(), n, k);
        }
        /// The key that types `displayName` on the current layout (a US layout here).
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName)
            => all.OfType<KeyControl>().FirstOrDefault(k => string.Equals(k.displayName, displayName, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Mouse : InputDevice
    {
        /// <summary>
        /// Never null here, unlike Unity, where Mouse.current is null while no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new();
        /// <summary>
        /// Only these three buttons exist here. Unity's mouse also has position, scroll and further
        /// buttons, so paths naming those resolve to no control in this stub.
        /// </summary>
        Mouse()
        {
            name = displayName = "Mouse";
            Add(new ButtonControl(), "leftButton", KeyCode.Mouse0);
            Add(new ButtonControl(), "rightButton", KeyCode.Mouse1);
            Add(new ButtonControl(), "middleButton", KeyCode.Mouse2);
        }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        [Flags] public enum DisplayStringOptions { DontIncludeInteractions = 4 }
    }

    public sealed class InputAction : Il2CppSystem.Object
    {
        readonly List<InputBinding> bindings = new();
        public string name { get; }
        public bool enabled { get; private set; }

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) { Parse(binding); bindings.Add(new InputBinding { path = binding }); }
        }

        /// `<Layout>/control/...`; a layout bracket that is never closed, or an empty part, is no path.
        static (string layout, string control) Parse(string path)
        {
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close < 2 || close + 2 > path.Length || path[close + 1] != '/')
                    throw new ArgumentException($"Invalid control path '{path}'", nameof(path));
                var rest = path.Substring(close + 2);
                if (rest.Split('/').Any(p => p.Length == 0)) throw new ArgumentException($"Invalid control path '{path}'", nameof(path));
                return (path.Substring(1, close - 1), rest);
            }
            if (path.Split('/').Skip(path.StartsWith("/") ? 1 : 0).Any(p => p.Length == 0))
                throw new ArgumentException($"Invalid control path '{path}'", nameof(path));
            return (null, path.TrimStart('/'));
        }

        static IEnumerable<InputControl> Resolve(string path)
        {
            var (layout, control) = Parse(path);
            foreach (InputDevice d in new InputDevice[] { Keyboard.current, Mouse.current })
                if (layout == null || string.Equals(layout, d.name, StringComparison.OrdinalIgnoreCase))
                {
                    var c = d.Control(control);
                    if (c != null) yield return c;
                }
        }

        public Utilities.ReadOnlyArray<InputControl> controls => new(bindings.SelectMany(b => Resolve(b.path)).Distinct().ToArray());

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
        public bool WasPressedThisFrame() => enabled && controls.Any(c => c is ButtonControl b && b.wasPressedThisFrame);

        public string GetBindingDisplayString(int bindingIndex = -1, InputBinding.DisplayStringOptions options = 0)
        {
            if (bindingIndex < 0) return string.Join(" | ", bindings.Select((_, i) => GetBindingDisplayString(i, options)));
            if (bindingIndex >= bindings.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            var path = bindings[bindingIndex].path;
            var c = Resolve(path).FirstOrDefault();
            if (c != null) return c.displayName;
            var last = path.Substring(path.LastIndexOf('/') + 1);
            return last.Length == 0 ? "" : char.ToUpperInvariant(last[0]) + last.Substring(1);
        }
    }

    public sealed class InputActionMap : Il2CppSystem.Object
    {
        readonly List<InputAction> list = new();
        public string name { get; }
        public InputActionMap(string name) { this.name = name; }

        /// <summary>
        /// Here type only reaches the constructor, which ignores it, and interactions, processors,
        /// groups and expectedControlLayout are accepted and dropped. Unity stores all of them on
        /// the new action and its binding.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Action must have name", nameof(name));
            if (list.Any(a => a.name == name)) throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{this.name}'");
            var a = new InputAction(name, type, binding);
            list.Add(a);
            return a;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new();
        public InputActionMap AddActionMap(string name)
        {
            if (maps.Any(m => m.name == name)) throw new InvalidOperationException($"An action map called '{name}' already exists in the asset");
            var m = new InputActionMap(name);
            maps.Add(m);
            return m;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        /// <summary>
        /// Only the action's name is copied here, and the reference keeps no link to the action
        /// itself, unlike Unity, whose reference points back to the action.
        /// </summary>
        public static InputActionReference Create(InputAction action)
        {
            if (action == null) return null;
            var r = CreateInstance<InputActionReference>();
            r.name = action.name;
            return r;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal KeyCode Key;
        public bool wasPressedThisFrame => Input.GetKeyDown(Key);
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] array) { items = array ?? Array.Empty<T>(); }
        public int Count => items?.Length ?? 0;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
