using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using Newtonsoft.Json;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Il2CppTMPro;
using System;
using System.Collections.Generic;
using System.Text;
using Chassis.Api;
using Chassis.Seating;

namespace Chassis.Vehicles;

// Chassis draws its own vehicle keys into the game's key hint strip: one module, Id chassis_vehicle_keys,
// said again whenever its entries change with what the player is doing (driving, riding or pushing).
internal static class KeyHints
{
    private const string ModuleId = "chassis_vehicle_keys";

    private static string? _shownSig;
    private static bool _loaded;

    private static readonly List<Entry> _builtIn = new List<Entry> {
        new Entry { Id = "chassis.firstperson", Label = "First Person",
            Keys = () => new[] { KeyCode.V },
            Show = c => !c.Pushing && Occupants.Of(Player.Local) != null },
        new Entry { Id = "chassis.horn", Label = "Horn",
            Keys = () => new[] { KeyCode.G },
            Show = c => c.Driver },
        new Entry { Id = "chassis.indicators", Label = "Indicators",
            Keys = () => new[] { KeyCode.LeftArrow, KeyCode.RightArrow },
            Show = c => c.Driver && c.Profile?.Lamps != null, Last = true },
        // A pusher's keys are the game's own input actions, so they follow the player's rebinding
        new Entry { Id = "chassis.push", Label = "Push", Buttons = new[] { "Motion" },
            Show = c => c.Pushing },
        new Entry { Id = "chassis.letgo", Label = "Let Go", Buttons = new[] { "Interact" },
            Show = c => c.Pushing },
    };

    // mod-registered hints (Add), in the order the mods registered them
    private static readonly List<Entry> _mods = new List<Entry>();

    // found unusable; log once each
    private static readonly HashSet<string> _failed = new HashSet<string>();

    private static readonly KeyHintContext _context = new KeyHintContext();

    private static readonly List<Entry> _shown = new List<Entry>();
    private static readonly List<KeyCode[]> _shownKeys = new List<KeyCode[]>();
    private static readonly StringBuilder _sig = new StringBuilder();

    private static readonly Dictionary<string, InputPromptsData> _cache = new Dictionary<string, InputPromptsData>();

    private static readonly Dictionary<string, List<string[]>> _labels = new Dictionary<string, List<string[]>>();

    private const string FallbackPath = "<Keyboard>/space";
    internal static void Add(string id, string label, Func<KeyHintContext, bool> show, Func<KeyCode[]> keys)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("a key hint needs an id");
        if (string.IsNullOrEmpty(label)) throw new ArgumentException("a key hint needs a label");
        // Registering an id again replaces the old entry and moves it to the end of the mod order.
        _mods.RemoveAll(e => e.Id == id);
        _mods.Add(new Entry { Id = id, Label = label, Show = show, Keys = keys });
        // Re-adding is the only way to lift the hide that Consider applies after an exception.
        _failed.Remove(id);
        Core.Log.Msg($"[KeyHints] a mod added '{label}' ({id}).");
    }
    internal static bool Remove(string id)
    {
        var gone = _mods.RemoveAll(e => e.Id == id) > 0;
        if (gone) Core.Log.Msg($"[KeyHints] a mod removed {id}.");
        return gone;
    }
    /// <summary>
    /// Forces every row to be built again on the next tick, for example after the strip's pictures
    /// or the layout change.
    /// </summary>
    internal static void Rebuild()
    {
        _cache.Clear();
        _labels.Clear();
        _shownSig = null;
    }
    /// <summary>
    /// Keeps the cache, but makes the next tick load the module again.
    /// </summary>
    internal static void Reset()
    {
        _shownSig = null;
        _loaded = false;
    }
    internal static void Tick()
    {
        // A null signature means there is no local player or vehicle. An empty one means there is
        // a vehicle but no entry qualifies. The two are kept apart so that leaving a vehicle
        // unloads the module without logging "no keys".
        var sig = Collect() ? Signature() : null;
        var prompts = Singleton<InputPromptsManager>.InstanceExists ? Singleton<InputPromptsManager>.Instance : null;

        // Every 30 frames, check whether the game has dropped the module while the set is
        // unchanged. Clearing _shownSig makes the rest of this call load it again.
        if (sig is not null && sig == _shownSig && prompts != null && _loaded && Time.frameCount % 30 == 0
            && !prompts.HasActivePrompt(ModuleId))
        {
            Core.Log.Msg("[KeyHints] the game removed the vehicle key hints - showing them again.");
            _shownSig = null; // then load the shown set again
        }
        else if (sig is not null && sig == _shownSig && _loaded && Time.frameCount % 30 == 0)
            ShortLabels(prompts, sig, false);
        // The module is touched only when the signature changes, or when it was forced to change
        // above.
        if (sig == _shownSig) return;
        _shownSig = sig;
        // Until LoadModule succeeds, the 30-frame checks above stay off.
        _loaded = false;
        if (prompts == null)
        {
            Core.Log.Warning("[KeyHints] no InputPromptsManager - the vehicle keys are not shown.");
            return;
        }
        // a module shown earlier comes down first
        if (prompts.HasActivePrompt(ModuleId)) prompts.UnloadModule(ModuleId);

        if (sig is null) return;
        if (sig.Length == 0) { Core.Log.Msg("[KeyHints] this seat offers no Chassis keys."); return; }

        // The prompt data is built from _shown and _shownKeys, which Collect filled in this same
        // call for this signature.
        var data = Data(sig, prompts);
        if (data == null) return; // Data already logged why
        prompts.LoadModule(data, EInputPromptPosition.FirstPerson, null);
        // Whether the module loaded is read back from the strip rather than assumed from the call.
        _loaded = prompts.HasActivePrompt(ModuleId);
        if (_loaded)
        {
            Core.Log.Msg($"[KeyHints] shown in the key hints: {sig}.");
            CheckDrawn(prompts, data.Descriptors.Count);
            ShortLabels(prompts, sig, true);
        }
        else Core.Log.Warning($"[KeyHints] the key hints refused the vehicle keys ({sig}).");
    }
    /// <summary>
    /// Returns false when there is no local player or no vehicle; in that case the lists stay
    /// empty. The entry order is fixed: built-in entries, then mod entries in registration order,
    /// then the built-in entries marked Last. This way, Indicators always closes the strip.
    /// </summary>
    private static bool Collect()
    {
        _shown.Clear();
        _shownKeys.Clear();
        var player = Player.Local;
        if (player == null) return false;
        // the driven vehicle, or the one this player is pushing while on foot
        LandVehicle? vehicle = null;
        // Pushing counts only while the player is not in a vehicle, so sitting in one always takes
        // precedence.
        var ridden = player.CurrentVehicle == null ? ChassisApi.PushedBy(player) : null;
        var pushing = ridden != null;
        if (pushing) vehicle = ridden;
        else if (player.CurrentVehicle != null) vehicle = player.CurrentVehicle.GetComponent<LandVehicle>();
        if (vehicle == null) return false;
        _context.Vehicle = vehicle;
        _context.Profile = ChassisApi.For(vehicle);
        _context.Pushing = pushing;
        _context.Driver = !pushing && vehicle.LocalPlayerIsDriver;
        // -1 when pushing, or when no seat of this vehicle holds the player.
        _context.Seat = pushing ? -1 : SeatOf(vehicle, player);
        foreach (var e in _builtIn) if (!e.Last) Consider(e);
        foreach (var e in _mods) Consider(e);
        foreach (var e in _builtIn) if (e.Last) Consider(e);
        return true;
    }
    /// <summary>
    /// An entry is kept only if Show allows it (a missing Show counts as yes) and it has either
    /// game buttons or at least one key. _shown and _shownKeys grow together, so index n means the
    /// same entry in both. For button entries, the key slot may hold null.
    /// </summary>
    private static void Consider(Entry e)
    {
        if (_failed.Contains(e.Id)) return;
        try
        {
            if (e.Show is not null && !e.Show(_context)) return;
            var keys = e.Keys?.Invoke();
            if (e.Buttons is null && (keys is null || keys.Length == 0)) return;
            _shown.Add(e);
            _shownKeys.Add(keys!);
        }
        catch (Exception ex)
        {
            // An entry that throws stays hidden on every later tick; only Add with the same id
            // clears it.
            _failed.Add(e.Id);
            Core.Log.Error($"[KeyHints] the key hint '{e.Label}' ({e.Id}) failed and is hidden until it is " +
                           $"added again: {ex}");
        }
    }
    private static int SeatOf(LandVehicle lv, Player p)
    {
        var seats = lv.Seats;
        if (seats is null) return -1;
        for (int i = 0; i < seats.Length; i++)
            if (seats[i] != null && seats[i].Occupant == p) return i;
        return -1;
    }
    /// <summary>
    /// Example: "V First Person, G Horn, LeftArrow RightArrow Indicators". The label is part of the
    /// signature, so two entries with the same keys still differ. The signature also keys _cache
    /// and _labels.
    /// </summary>
    private static string Signature()
    {
        _sig.Clear();
        for (int i = 0; i < _shown.Count; i++)
        {
            if (i > 0) _sig.Append(", ");
            var e = _shown[i];
            if (e.Buttons is not null) foreach (var b in e.Buttons) _sig.Append(b).Append(' ');
            else foreach (var k in _shownKeys[i]) _sig.Append(k).Append(' ');
            _sig.Append(e.Label);
        }
        return _sig.ToString();
    }
    private static InputPromptsData? Data(string sig, InputPromptsManager prompts)
    {
        // A signature always yields the same rows, so its built data is reused until Rebuild
        // clears the cache.
        if (_cache.TryGetValue(sig, out var cached) && cached != null) return cached;
        // Each build gets a fresh asset and map, so the action names only have to be unique within
        // one build.
        var map = Create<InputActionAsset>().AddActionMap("Chassis");
        var data = Create<InputPromptsData>();
        data.Id = ModuleId;
        data.Position = EInputPromptPosition.FirstPerson;
        data.Descriptors = new Il2CppSystem.Collections.Generic.List<InputPromptsDescriptorData>();
        var kept = new List<string[]>();
        for (int n = 0; n < _shown.Count; n++)
        {
            var add = _shown[n];
            var actions = new Il2CppSystem.Collections.Generic.List<InputActionReference>();
            string[]? shorten = null;
            if (add.Buttons is not null) GameActions(add, actions);
            else shorten = KeyActions(add, _shownKeys[n], map, n, actions, prompts);
            if (actions.Count == 0)
            {
                Core.Log.Warning($"[KeyHints] '{add.Label}' has no key the hints can draw - not shown.");
                continue;
            }
            var descriptor = Create<InputPromptsDescriptorData>();
            descriptor.DisplayName = add.Label;
            descriptor.DisplayColor = Color.white;
            descriptor.Actions = actions;
            data.Descriptors.Add(descriptor);
            // Rows are appended only when a descriptor is added, so kept[d] matches the d-th drawn
            // row. A row gets short labels only if every key became an action. Otherwise the
            // labels would be out of step with the key pictures.
            kept.Add(add.Buttons is null && actions.Count == _shownKeys[n].Length
                ? Merge(ShortNames(_shownKeys[n]), shorten) : null);
        }
        if (data.Descriptors.Count == 0)
        {
            Core.Log.Warning($"[KeyHints] none of the vehicle keys can be drawn ({sig}).");
            return null;
        }
        // Only data that has at least one drawable row is cached.
        _cache[sig] = data;
        _labels[sig] = kept;
        return data;
    }
    private static string[]? KeyActions(Entry e, KeyCode[] keys, InputActionMap map,
        int index, Il2CppSystem.Collections.Generic.List<InputActionReference> into, InputPromptsManager prompts)
    {
        string[]? shorten = null;
        for (int i = 0; i < keys.Length; i++)
        {
            var path = ControlPath(keys[i]);
            if (path is null)
            {
                Core.Log.Warning($"[KeyHints] no keyboard path for {keys[i]} - left out of '{e.Label}'.");
                continue;
            }
            // Example: row 2, key 1 becomes "k2_1". The "_pic" variant below gets its own name, so
            // both can sit in the same map.
            var action = map.AddAction("k" + index + "_" + i, InputActionType.Button, path);
            if (!HasPicture(prompts, path))
            {
                // a key without a picture is drawn as the wide space key, labelled with its own name
                var label = action.GetBindingDisplayString(0, InputBinding.DisplayStringOptions.DontIncludeInteractions);
                // If the binding has no display string, the KeyCode name is used instead, e.g.
                // "Home".
                if (string.IsNullOrEmpty(label)) label = keys[i].ToString();
                action = map.AddAction("k" + index + "_" + i + "_pic", InputActionType.Button, FallbackPath);
                shorten ??= new string[keys.Length];
                shorten[i] = label;
                Core.Log.Msg($"[KeyHints] the hint strip has no picture for {path} - '{e.Label}' shows it as " +
                             $"a wide key labelled '{label}'.");
            }
            into.Add(InputActionReference.Create(action));
        }
        return shorten;
    }

    /// <summary>
    /// If the picture list cannot be read, this answers yes, so the key keeps its own path rather
    /// than being swapped for the space key.
    /// </summary>
    private static bool HasPicture(InputPromptsManager prompts, string path)
    {
        try
        {
            var list = prompts._bindingDataList;
            if (list is null) { Core.Log.Warning($"[KeyHints] the hint strip's picture list is not set - {path} is drawn as it is."); return true; }
            for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].ControlPath == path) return true;
            return false;
        }
        catch (Exception ex)
        {
            Core.Log.Warning($"[KeyHints] could not read the hint strip's picture list, {path} is drawn as it is: {ex.Message}");
            return true;
        }
    }
    /// <summary>
    /// Entries in first take precedence: an arrow glyph beats a wide-key label. Positions that are
    /// null in both stay null, and those keep the game's label.
    /// </summary>
    private static string[]? Merge(string[]? first, string[]? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        var m = new string[first.Length];
        for (int i = 0; i < m.Length; i++) m[i] = first[i] ?? (i < second.Length ? second[i] : null);
        return m;
    }

    /// <summary>
    /// This only logs. It never changes what is shown.
    /// </summary>
    private static void CheckDrawn(InputPromptsManager prompts, int given)
    {
        try
        {
            var ui = prompts._inputPromptsUI;
            if (ui == null || !ui._activePrompts.ContainsKey(ModuleId))
            { Core.Log.Warning($"[KeyHints] no panel {ModuleId} in the hint strip - cannot count the drawn keys."); return; }
            int drawn = ui._activePrompts[ModuleId]._activePrompts.Count;
            if (drawn < given) Core.Log.Warning($"[KeyHints] the hint strip drew {drawn} of {given} vehicle key line(s); the rest have no key picture.");
        }
        catch (Exception ex) { Core.Log.Warning($"[KeyHints] could not count the drawn key lines: {ex.Message}"); }
    }
    private static void GameActions(Entry e, Il2CppSystem.Collections.Generic.List<InputActionReference> into)
    {
        if (!Singleton<GameInput>.InstanceExists)
        { Core.Log.Warning($"[KeyHints] no GameInput - '{e.Label}' is not shown."); return; }
        var gi = Singleton<GameInput>.Instance;
        InputAction? action = null;
        foreach (var name in e.Buttons!)
        {
            // Names the game does not know are skipped. If none are found, the row is dropped in
            // Data.
            if (!gi.TryGetAction(name, out action) || action is null)
            { Core.Log.Warning($"[KeyHints] the game has no input action {name} - left out of '{e.Label}'."); continue; }
            into.Add(InputActionReference.Create(action));
        }
    }

    /// <summary>
    /// Generated assets are flagged so that Unity's unused-asset sweep does not unload data still
    /// held in _cache.
    /// </summary>
    private static T Create<T>() where T : ScriptableObject
    {
        var o = ScriptableObject.CreateInstance(Il2CppType.Of<T>())!.Cast<T>()!;
        o.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return o;
    }
    /// <summary>
    /// Only the four arrow keys get a glyph. Returns null when none of the keys is an arrow.
    /// </summary>
    private static string[]? ShortNames(KeyCode[] keys)
    {
        string[]? r = null;
        for (int i = 0; i < keys.Length; i++)
        {
            var g = keys[i] == KeyCode.LeftArrow ? "←" : keys[i] == KeyCode.RightArrow ? "→"
                  : keys[i] == KeyCode.UpArrow ? "↑" : keys[i] == KeyCode.DownArrow ? "↓" : null;
            if (g is null) continue;
            g = string.Format(ArrowFormat, g);
            r ??= new string[keys.Length];
            r[i] = g;
        }
        return r;
    }

    /// <summary>
    /// The value is a format string with a single {0} placeholder. A different value must keep that
    /// placeholder.
    /// </summary>
    internal static string ArrowFormat = "<b><size=250%>{0}</size></b>";

    private static void ShortLabels(InputPromptsManager prompts, string sig, bool log)
    {
        // Nothing happens for a signature built before the last Rebuild.
        if (!_labels.TryGetValue(sig, out var want)) return;

        // Someone else's keys carry no short label, so only what this module drew is corrected
        bool any = false;
        foreach (var row in want) if (row is not null) { any = true; break; }
        if (!any) return;
        try
        {
            var ui = prompts._inputPromptsUI;
            if (ui == null || !ui._activePrompts.ContainsKey(ModuleId))
            {
                if (log) Core.Log.Warning($"[KeyHints] no panel {ModuleId} in the hint strip - the arrow keys keep the game's labels.");
                return;
            }
            var panel = ui._activePrompts[ModuleId];
            var drawn = panel._activePrompts;
            int set = 0;
            // d only advances together across our rows and drawn rows, and k together across keys
            // and pictures. Anything the strip drew beyond our list is left alone.
            for (int d = 0; d < drawn.Count && d < want.Count; d++)
            {
                if (want[d] is null) continue;
                var images = drawn[d]._promptImages;
                for (int k = 0; k < want[d].Length && k < images.Count; k++)
                {
                    // A label that already matches is skipped, so the repeated 30-frame calls
                    // count and log only real changes.
                    if (want[d][k] is null || images[k].Label == null || images[k].Label.text == want[d][k]) continue;
                    images[k].Label.text = want[d][k];
                    images[k].Label.gameObject.SetActive(true); // may have been switched off
                    set++;
                }
            }
            if (log || set > 0) Core.Log.Msg($"[KeyHints] {set} key picture label(s) shortened.");
        }
        catch (Exception ex) { Core.Log.Error($"[KeyHints] could not shorten the arrow key labels, the game's stay: {ex.Message}"); }
    }
    internal static string? ControlPath(KeyCode key)
    {
        // Letters are looked up by what the current layout types. Example: on an AZERTY keyboard,
        // Q maps to the key at the US "a" position.
        if (key >= KeyCode.A && key <= KeyCode.Z)
        {
            var name = key.ToString().ToLowerInvariant();

            // a physical position and a letter are not the same for a French or a German layout, and every
            // hint picture is drawn from the path - so find the key the keyboard actually types name on
            var found = Keyboard.current?.FindKeyOnCurrentKeyboardLayout(name);
            if (found is not null) return "<Keyboard>/" + found.name;
            Core.Log.Warning($"[KeyHints] no key on the current keyboard layout types '{name}' - the hint uses the US position.");
            return "<Keyboard>/" + name;
        }
        // The offset from Alpha0 is the digit itself. Example: Alpha3 gives "<Keyboard>/3".
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return "<Keyboard>/" + (key - KeyCode.Alpha0);
        if (key >= KeyCode.F1 && key <= KeyCode.F12) return "<Keyboard>/" + key.ToString().ToLowerInvariant();
        // Keys that are not listed have no path, and KeyActions leaves them out of the row.
        return key switch
        {
            KeyCode.LeftArrow => "<Keyboard>/leftArrow", KeyCode.RightArrow => "<Keyboard>/rightArrow",
            KeyCode.UpArrow => "<Keyboard>/upArrow", KeyCode.DownArrow => "<Keyboard>/downArrow",
            KeyCode.Space => FallbackPath, KeyCode.Tab => "<Keyboard>/tab",
            KeyCode.Return => "<Keyboard>/enter", KeyCode.Backspace => "<Keyboard>/backspace",
            KeyCode.CapsLock => "<Keyboard>/capsLock",
            KeyCode.LeftShift => "<Keyboard>/leftShift", KeyCode.RightShift => "<Keyboard>/rightShift",
            KeyCode.LeftControl => "<Keyboard>/leftCtrl", KeyCode.RightControl => "<Keyboard>/rightCtrl",
            KeyCode.LeftAlt => "<Keyboard>/leftAlt", KeyCode.RightAlt => "<Keyboard>/rightAlt",
            KeyCode.Mouse0 => "<Mouse>/leftButton", KeyCode.Mouse1 => "<Mouse>/rightButton",
            KeyCode.Mouse2 => "<Mouse>/middleButton",
            _ => null,
        };
    }
    /// <summary>
    /// "not in a vehicle" reflects a null signature; "(not shown)" means the last load did not
    /// take.
    /// </summary>
    internal static string Describe() =>
        $"key hints: {(_shownSig is null ? "not in a vehicle" : _shownSig.Length == 0 ? "none" : _shownSig)}" +
        $"{(_loaded ? "" : " (not shown)")}, {_mods.Count} from mods";
    private sealed class Entry
    {
        internal string Id, Label;
        internal Func<KeyHintContext, bool>? Show;
        internal Func<KeyCode[]>? Keys;
        internal string[]? Buttons;
        internal bool Last;
    }
}
