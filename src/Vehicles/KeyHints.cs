/*
 * Keeps the game's input prompt strip showing one panel of vehicle key hints that matches what the
 * local player can do right now. Each `Tick`, `Collect` picks the rows whose conditions hold from
 * the built-in list and the mods' list, and `Signature` turns them into a string. Only a change of
 * that string makes `Tick` unload the old panel and load one built by `Data`, which creates and
 * caches the Unity input data per signature. Keys the strip has no picture for are drawn with the
 * space key's picture, and `ShortLabels` writes their names, and arrow glyphs, into the drawn
 * labels. Every 30th frame `Tick` also checks whether the game removed or re-showed the panel on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Chassis.Api;
using Chassis.Seating;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Il2CppTMPro;

using WelteNia.Localization;

namespace Chassis.Vehicles
{
    /// The hints along the bottom of the screen for the vehicle the local player sits in or
    /// pushes. *Only Chassis keys.*
    ///
    /// The game's hint strip shows panels by id. Chassis shows its own panel while the local
    /// player sits in a vehicle or pushes one, and removes it otherwise.
    ///
    /// Rows come from Chassis itself and from mods, through `Add` and `Remove`. The panel is
    /// rebuilt whenever the set of shown rows, their keys or their texts change.
    internal static class KeyHints
    {
        /// The strip's id for the panel.
        const string ModuleId = "chassis_vehicle_keys";

        /// <summary>
        /// One hint row. A row with `Buttons` set draws the game's own actions; any other row draws
        /// the `KeyCode`s from `Keys`.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Key for replacing and removing a mod's row in `_mods`, and the key under which a
            /// throwing row is remembered in `_failed`.
            /// </summary>
            internal string Id;

            /// <summary>
            /// The untranslated text that `Text` looks up through `L10n.TFor`. It is also used
            /// as-is in log messages.
            /// </summary>
            internal string Label;

            /// The mod that added the row, or null for one of Chassis's own.
            internal Assembly Owner;

            /// <summary>
            /// Asked on every tick with the shared `_context`; a null `Show` means the row is
            /// always a candidate (see `Consider`).
            /// </summary>
            internal Func<KeyHintContext, bool> Show;

            /// <summary>
            /// Called on every tick in which the row is shown, so it may return different keys over
            /// time. A changed result changes the signature and rebuilds the panel. A null or empty
            /// result hides an ordinary row.
            /// </summary>
            internal Func<KeyCode[]> Keys;

            /// *Game* inputs to show as they are bound today, instead of `Keys`: the names of
            /// the game's input actions. Null for an ordinary row. See `GameActions`.
            internal string[] Buttons;

            /// Whether the row is shown after the mods' rows. Only Chassis's own rows use it.
            internal bool Last;

            /// The row's text, for the game's current language, resolved in the owner's
            /// assembly.
            internal string Text => L10n.TFor(Owner, Label);
        }

        /// <summary>
        /// Chassis's own rows. `Collect` takes them in this order, except that the `Last` one
        /// (indicators) goes after every mod row. First person and ignition need the player to be
        /// seated and not pushing, horn and indicators need the driver, and push and let go show
        /// only while pushing.
        /// </summary>
        private static readonly List<Entry> _builtIn = new()
        {
            new Entry
            {
                Id = "chassis.firstperson",
                Label = L10n.N("First Person"),
                Keys = () => new[] { FirstPersonView.Key },
                Show = (KeyHintContext c) => !c.Pushing && Occupants.Of(Player.Local) != null,
            },
            new Entry
            {
                Id = "chassis.horn",
                Label = L10n.N("Horn"),
                Keys = () => new[] { Horn.Key },
                Show = (KeyHintContext c) => c.Driver,
            },
            new Entry
            {
                Id = "chassis.ignition",
                Label = L10n.N("Ignition"),
                Keys = () => new[] { Bindings.Ignition.Key },
                Show = (KeyHintContext c) => !c.Pushing && c.Vehicle != null && Occupants.Of(Player.Local) != null && Ignition.Has(c.Vehicle),
            },
            new Entry
            {
                Id = "chassis.indicators",
                Label = L10n.N("Indicators"),
                Keys = () => new[] { Indicators.LeftKey, Indicators.RightKey },
                Show = (KeyHintContext c) => c.Driver && Indicators.CanSignal(c.Vehicle, c.Profile),
                Last = true,
            },
            new Entry
            {
                Id = "chassis.push",
                Label = L10n.N("Push"),
                Show = (KeyHintContext c) => c.Pushing,
                Buttons = new[] { "Motion" },
            },
            new Entry
            {
                Id = "chassis.letgo",
                Label = L10n.N("Let Go"),
                Show = (KeyHintContext c) => c.Pushing,
                Buttons = new[] { "Interact" },
            },
        };

        /// Hints added by mods, through `Add`, in the order of calls.
        private static readonly List<Entry> _mods = new();

        /// Ids of rows whose `Show` or `Keys` has thrown once. A mistake in one must not cost
        /// the rest of the strip its hints. An id is cleared by a new `Add` of it.
        private static readonly HashSet<string> _failed = new();

        /// The context the rows' `Show` is asked with, filled on every tick.
        private static readonly KeyHintContext _context = new();

        /// The shown rows in draw order, from which the signature is built.
        private static readonly List<Entry> _shown = new();

        /// The keys `_shown` draws, in the same order.
        private static readonly List<KeyCode[]> _shownKeys = new();

        /// Created data by signature, cleared by `Rebuild`.
        private static readonly Dictionary<string, InputPromptsData> _cache = new();

        /// The keys' label texts per signature, same indices as a data's descriptors, null
        /// where the key keeps its own label, cleared with `_cache`.
        private static readonly Dictionary<string, List<string[]>> _labels = new();

        /// The picture shown for a key the strip has no picture for; the key's name goes into
        /// its label text instead.
        private const string FallbackPath = "<Keyboard>/space";

        /// The format of an arrow key's label text.
        internal static string ArrowFormat = "<b><size=250%>{0}</size></b>";

        /// The last built signature, `null` while not in a vehicle.
        private static string _shownSig;

        /// Whether the current signature's data is shown.
        private static bool _loaded;

        /// Adds a hint for a mod, replacing one with the same id.
        internal static void Add(
            string id,
            string label,
            Func<KeyHintContext, bool> show,
            Func<KeyCode[]> keys,
            Assembly owner = null)
        {
            // An empty id could not be removed or replaced by id, and an empty label would give no
            // text to look up.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("a key hint needs an id");
            }

            if (string.IsNullOrEmpty(label))
            {
                throw new ArgumentException("a key hint needs a label");
            }

            // Same id replaces: the old row is dropped and the new one is appended, so a re-added
            // row moves to the end of the mods' order.
            _mods.RemoveAll(e => e.Id == id);
            _mods.Add(new Entry { Id = id, Label = label, Show = show, Keys = keys, Owner = owner });
            // A new `Add` gives a row that threw before another chance; this is the only place
            // `_failed` is cleared.
            _failed.Remove(id);
            Core.Log.Msg($"[KeyHints] a mod added '{label}' ({id}).");
        }

        /// Removes the hint a mod added under `id`; whether there was one.
        internal static bool Remove(string id)
        {
            // Only mods' rows can be removed; a built-in id matches nothing here and returns
            // false.
            var removed = _mods.RemoveAll(e => e.Id == id) > 0;
            if (removed)
            {
                Core.Log.Msg($"[KeyHints] a mod removed {id}.");
            }

            return removed;
        }

        /// Drops the cached data and labels, so the next tick builds the panel anew.
        internal static void Rebuild()
        {
            // Clearing the caches forces `Data` to create fresh objects, since the texts may now
            // resolve differently (for example after a language change).
            _cache.Clear();
            _labels.Clear();
            // A null `_shownSig` never equals a non-empty signature, so the next `Tick` while in a
            // vehicle unloads and reloads the panel.
            _shownSig = null;
        }

        /// Forgets the shown panel, at a scene change.
        internal static void Reset()
        {
            // `_cache` is kept across scenes. Only the memory of what is shown is dropped, so the
            // next `Tick` in a vehicle loads the panel again into the new scene's manager.
            _shownSig = null;
            _loaded = false;
        }

        /// Updates which hints the strip should show.
        internal static void Tick()
        {
            // The signature changes when the vehicle state, the shown rows, their keys or
            // their texts change. A null signature means the player is in no vehicle.
            var sig = Collect() ? Signature() : null;
            // The manager can be missing, for example between scenes; every use below checks
            // `prompts` for null first.
            var prompts = InputPromptsManager.InstanceExists ? InputPromptsManager.Instance : null;

            // A game state may show the panel again outside a vehicle.
            if (sig == null && _shownSig == null && prompts != null && Time.frameCount % 30 == 0 && prompts.HasActivePrompt(ModuleId))
            {
                // Runs only when both the current and the last signature are null, that is, the
                // player was and still is out of a vehicle. It is checked every 30th frame to keep
                // `HasActivePrompt` off most frames.
                Core.Log.Msg("[KeyHints] a game state showed the vehicle key hints again outside a vehicle - removed.");
                prompts.UnloadModule(ModuleId);
            }

            // Detects the game removing the panel, which does not change the signature.
            if (sig != null && sig == _shownSig && prompts != null && _loaded && Time.frameCount % 30 == 0 && !prompts.HasActivePrompt(ModuleId))
            {
                // Clearing `_shownSig` makes the equality check below fail, so this same tick
                // unloads and loads the panel again.
                Core.Log.Msg("[KeyHints] the game removed the vehicle key hints - showing them again.");
                _shownSig = null;
            }

            // Unchanged and shown: the shortened labels are put back, in case the strip reset them.
            else if (sig != null && sig == _shownSig && _loaded && Time.frameCount % 30 == 0)
            {
                // `log` is false here, so this repeated call logs only when it actually rewrote a
                // label. It is an `else`, so it is skipped in the frame where the panel is found
                // missing.
                ShortLabels(prompts, sig, false);
            }

            // String equality is by value, so two equal signatures built on different ticks count
            // as unchanged; two nulls are equal too, which ends the tick when out of a vehicle.
            if (sig == _shownSig)
            {
                return;
            }

            // The signature is recorded before the manager check. Without a manager the warning
            // below is logged once per change, not every frame, and nothing is retried until the
            // signature changes again.
            _shownSig = sig;
            _loaded = false;

            if (prompts == null)
            {
                Core.Log.Warning("[KeyHints] no InputPromptsManager - the vehicle keys are not shown.");
                return;
            }

            // One panel each, so the old one goes before the new goes up.
            if (prompts.HasActivePrompt(ModuleId))
            {
                // Out of a vehicle (`sig` null) this unload is the whole job; the return below
                // leaves the strip without the panel.
                prompts.UnloadModule(ModuleId);
            }

            // An empty signature means the player is in or at a vehicle but no row passed
            // `Consider`, so no panel is shown and only that case is logged.
            if (sig == null || sig.Length == 0)
            {
                if (sig != null)
                {
                    Core.Log.Msg("[KeyHints] this seat offers no Chassis keys.");
                }
                return;
            }

            // Null when no row could be drawn. `_loaded` then stays false and `_shownSig` holds
            // this signature, so nothing is tried again until the rows change.
            var data = Data(sig, prompts);
            if (data == null)
            {
                return;
            }

            // Registered before `LoadModule`, so the lookup already holds this data if the game
            // reloads the panel by its id.
            Register(prompts, data);
            prompts.LoadModule(data, EInputPromptPosition.Left, null);
            // `_loaded` is read back from the manager rather than assumed, because the periodic
            // checks above act only while it is true.
            _loaded = prompts.HasActivePrompt(ModuleId);
            if (_loaded)
            {
                Core.Log.Msg($"[KeyHints] shown in the key hints: {sig}.");
                // The descriptor count is compared with the lines the UI made; a line whose key
                // has no picture may be left out by the strip.
                CheckDrawn(prompts, data.Descriptors.Count);
                // Must run after `LoadModule`, because it edits the label objects the strip has
                // just created for this panel.
                ShortLabels(prompts, sig, true);
            }
            else
            {
                Core.Log.Warning($"[KeyHints] the key hints refused the vehicle keys ({sig}).");
            }
        }

        /// Fills `_shown` and `_shownKeys` with the rows to show; false if the player is in no
        /// vehicle. The vehicle comes from `ChassisApi.PushedBy` if the player is in none.
        private static bool Collect()
        {
            // Both lists are cleared at the start, so on a false return they are empty and
            // `Signature` is not called.
            _shown.Clear();
            _shownKeys.Clear();

            var p = Player.Local;
            if (p == null)
            {
                return false;
            }

            LandVehicle lv = null;
            // Pushing is looked up only when the player sits in no vehicle, so sitting always wins
            // over pushing.
            var pushed = p.CurrentVehicle == null
                ? ChassisApi.PushedBy(p)
                : null;
            var isPushed = pushed != null;

            if (isPushed)
            {
                lv = pushed;
            }
            else if (p.CurrentVehicle != null)
            {
                // The current vehicle may not be a `LandVehicle`; then `lv` stays null and the
                // player counts as in no vehicle.
                lv = p.CurrentVehicle.GetComponent<LandVehicle>();
            }

            if (lv == null)
            {
                return false;
            }

            // `_context` is one shared object filled here before any row's `Show` runs, so all
            // rows of a tick see the same state.
            _context.Vehicle = lv;
            _context.Profile = ChassisApi.For(lv);
            _context.Pushing = isPushed;
            // A player who is pushing is never the driver, even if the game's flag says so.
            _context.Driver = !isPushed && lv.LocalPlayerIsDriver;
            // −1 both while pushing and when `SeatOf` finds no seat holding the player.
            _context.Seat = isPushed ? -1 : SeatOf(lv, p);

            // First pass: built-in rows that are not `Last`, in list order.
            foreach (var e in _builtIn)
            {
                if (!e.Last)
                {
                    Consider(e);
                }
            }

            // Mods' rows come between the two built-in passes, in the order they were added.
            foreach (var e in _mods)
            {
                Consider(e);
            }

            // The `Last` rows come after the mods' rows.
            foreach (var e in _builtIn)
            {
                if (e.Last)
                {
                    Consider(e);
                }
            }

            return true;
        }

        /// Adds a row to `_shown` and `_shownKeys` if its `Show` says so and it has keys or
        /// game inputs. A row whose `Show` or `Keys` throws is hidden until it is added again.
        private static void Consider(Entry e)
        {
            // A row that threw once is skipped without calling its delegates again.
            if (_failed.Contains(e.Id))
            {
                return;
            }

            try
            {
                // `Show` runs before `Keys`, so a hidden row's `Keys` is never called.
                if (e.Show != null && !e.Show(_context))
                {
                    return;
                }

                // Both delegates are called before either list is appended to, so a throw leaves
                // `_shown` and `_shownKeys` the same length and index-aligned.
                var keys = e.Keys != null ? e.Keys() : null;
                // A row with `Buttons` always passes; an ordinary row needs at least one key. For
                // example, `Keys` returning an empty array hides the row, while the push row with
                // null `Keys` stays.
                if (e.Buttons == null ? keys == null || keys.Length == 0 : false)
                {
                    return;
                }

                _shown.Add(e);
                _shownKeys.Add(keys);
            }
            catch (Exception ex)
            {
                // The row stays hidden on every later tick until a new `Add` with its id; no other
                // call clears `_failed`.
                _failed.Add(e.Id);
                Core.Log.Error($"[KeyHints] the key hint '{e.Label}' ({e.Id}) failed and is hidden until it is added again: {ex}");
            }
        }

        /// The index of the seat whose `Occupant` is `p`, −1 if the player is in no seat.
        private static int SeatOf(LandVehicle lv, Player p)
        {
            // A vehicle with no seat array yields −1, the same as a player in no seat.
            var seats = lv.Seats;
            if (seats == null)
            {
                return -1;
            }

            // The first seat whose occupant is the player wins; null seats are skipped.
            for (var i = 0; i < seats.Length; i++)
            {
                if (seats[i] != null && seats[i].Occupant == p)
                {
                    return i;
                }
            }

            return -1;
        }

        /// The rows of `_shown` with their keys or game inputs and texts, in their order, as
        /// one string. Empty when no row is shown.
        private static readonly StringBuilder _sig = new();

        /// <summary>
        /// Every part that changes the drawn panel goes in: key names, game action names and the
        /// translated text. For example, a row with keys `LeftArrow` and `RightArrow` and the text
        /// Indicators gives "LeftArrow RightArrow Indicators", and rows are joined by ", ".
        /// </summary>
        private static string Signature()
        {
            // One builder is reused on every tick, so this is not safe to call from two threads at
            // once.
            _sig.Clear();
            for (var i = 0; i < _shown.Count; i++)
            {
                if (i > 0)
                {
                    _sig.Append(", ");
                }
                var e = _shown[i];
                // For game-input rows the action names go in, not keys, since the keys they are
                // bound to are read by the strip itself.
                if (e.Buttons != null)
                {
                    foreach (var b in e.Buttons)
                    {
                        _sig.Append(b).Append(' ');
                    }
                }
                else
                {
                    // `KeyCode` values append their enum names, such as "G".
                    foreach (var k in _shownKeys[i])
                    {
                        _sig.Append(k).Append(' ');
                    }
                }

                // The text is included so a language change alters the signature and the panel is
                // rebuilt.
                _sig.Append(e.Text);
            }

            return _sig.ToString();
        }

        /// The data for `sig`, created and kept once per signature.
        private static InputPromptsData Data(string sig, InputPromptsManager prompts)
        {
            // A cached null is treated as a miss, so the data is built again.
            InputPromptsData built;
            if (_cache.TryGetValue(sig, out built) && built != null)
            {
                return built;
            }

            // Each new signature gets its own asset and map. Action names only need to be unique
            // within this map.
            var map = Create<InputActionAsset>().AddActionMap("Chassis");

            // All objects come from `Create`, so Unity's unused-asset sweep leaves the cached data
            // alone.
            var data = Create<InputPromptsData>();
            data.Id = ModuleId;
            data.Position = EInputPromptPosition.Left;
            // The descriptor list is one Il2Cpp list, as the game's data type expects.
            data.Descriptors = new Il2CppSystem.Collections.Generic.List<InputPromptsDescriptorData>();
            var labels = new List<string[]>();

            for (var i = 0; i < _shown.Count; i++)
            {
                var hint = _shown[i];

                // The references for one row; a row can end up with fewer actions than keys when
                // some keys have no control path.
                var actions = new Il2CppSystem.Collections.Generic.List<InputActionReference>();
                string[] shorts = null;

                if (hint.Buttons != null)
                {
                    GameActions(hint, actions);
                }
                else
                {
                    // `i` is the row's index in `_shown`, which keeps action names such as "k1_0"
                    // unique across rows.
                    shorts = KeyActions(hint, _shownKeys[i], map, i, actions, prompts);
                }

                // A row with nothing drawable is left out of the descriptors and of `labels`
                // alike, so both lists stay index-aligned.
                if (actions.Count == 0)
                {
                    Core.Log.Warning($"[KeyHints] '{hint.Label}' has no key the hints can draw - not shown.");
                    continue;
                }

                // One descriptor per shown row, in `_shown` order; `ShortLabels` relies on the
                // strip keeping this order.
                var descriptor = Create<InputPromptsDescriptorData>();
                PromptName.Set(descriptor, hint.Text);
                descriptor.DisplayColor = Color.white;
                descriptor.Actions = actions;
                data.Descriptors.Add(descriptor);

                // Per-key label texts are kept only when every key got an action, because a
                // dropped key would shift the picture positions. Arrow glyphs win over fallback
                // names: for keys {LeftArrow, Tab}, with no picture for tab, {arrow glyph, null}
                // merged with {null, "Tab"} gives {arrow glyph, "Tab"}.
                labels.Add(hint.Buttons == null && actions.Count == _shownKeys[i].Length
                    ? Merge(ShortNames(_shownKeys[i]), shorts)
                    : null);
            }

            // A signature that yields no descriptor is not cached, so the next `Data` call for it
            // tries again.
            if (data.Descriptors.Count == 0)
            {
                Core.Log.Warning($"[KeyHints] none of the vehicle keys can be drawn ({sig}).");
                return null;
            }

            // Data and labels are stored under the same key, so `ShortLabels` finds the texts of
            // exactly the data that was loaded.
            _cache[sig] = data;
            _labels[sig] = labels;
            return data;
        }

        /// Puts the data into the game's prompt lookup under the panel's id, so a game state
        /// that reloads the panel by id finds it.
        private static void Register(InputPromptsManager prompts, InputPromptsData data)
        {
            try
            {
                // Reads the manager's internal lookup; any access failure is caught below and only
                // warned about.
                var inputDataLookup = prompts._inputDataLookup;
                if (inputDataLookup == null)
                {
                    Core.Log.Warning($"[KeyHints] the game's prompt lookup is not set - a game state reloading the vehicle keys logs an error.");
                    return;
                }

                // Indexer assignment adds or overwrites, so registering the same id again replaces
                // the earlier data.
                inputDataLookup[ModuleId] = data;
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[KeyHints] could not put the vehicle keys into the game's prompt lookup, a game state reloading them logs an error: {ex.Message}");
            }
        }

        /// Every key of one hint as an action, with the fallback picture for a key that has
        /// none; returns the label text per key, `null` per key that has a picture.
        private static string[] KeyActions(
            Entry e,
            KeyCode[] keys,
            InputActionMap map,
            int index,
            Il2CppSystem.Collections.Generic.List<InputActionReference> into,
            InputPromptsManager prompts)
        {
            // Stays null unless some key lacks a picture, so rows without fallbacks cost no array.
            string[] shorts = null;

            for (var k = 0; k < keys.Length; k++)
            {
                // A key without a control path is skipped, which leaves this row with fewer
                // actions than keys and no per-key labels.
                var path = ControlPath(keys[k]);
                if (path == null)
                {
                    Core.Log.Warning($"[KeyHints] no keyboard path for {keys[k]} - left out of '{e.Label}'.");
                    continue;
                }

                // This first action is needed even when replaced below, because the key's display
                // name is read from its binding.
                var action = map.AddAction(
                    name: $"k{index}_{k}",
                    type: InputActionType.Button,
                    binding: path);

                // Pictures are matched by exact control path, as `HasPicture` compares strings.
                if (!HasPicture(prompts, path))
                {
                    // The strip has no picture for this key: the fallback picture instead, and
                    // the key's name in the label text.
                    var name = action.GetBindingDisplayString(0, InputBinding.DisplayStringOptions.DontIncludeInteractions);
                    // Falls back to the enum name when the binding yields no display string.
                    if (string.IsNullOrEmpty(name))
                    {
                        name = keys[k].ToString();
                    }

                    // The replacement action draws the space key's picture; its name ends in
                    // "_pic" so it does not clash with the first action.
                    action = map.AddAction(
                        name: $"k{index}_{k}_pic",
                        type: InputActionType.Button,
                        binding: FallbackPath);

                    // The array has one slot per key, so `shorts[k]` lines up with the key order
                    // even when earlier keys have pictures.
                    if (shorts == null)
                    {
                        shorts = new string[keys.Length];
                    }

                    shorts[k] = name;
                    Core.Log.Msg($"[KeyHints] the hint strip has no picture for {path} - '{e.Label}' shows it as a wide key labelled '{name}'.");
                }

                into.Add(InputActionReference.Create(action));
            }

            return shorts;
        }

        /// Whether the strip's picture list holds a picture for the control path `path`.
        /// "Yes" if the list cannot be read, so the key is drawn as it is.
        private static bool HasPicture(InputPromptsManager prompts, string path)
        {
            try
            {
                // Reads the strip's internal binding list. Unreadable cases answer true, so a key
                // is drawn normally rather than forced onto the fallback picture.
                var list = prompts._bindingDataList;
                if (list == null)
                {
                    Core.Log.Warning($"[KeyHints] the hint strip's picture list is not set - {path} is drawn as it is.");
                    return true;
                }

                // Linear scan with ordinal string comparison, so "<Keyboard>/leftArrow" matches
                // only that exact path.
                for (var i = 0; i < list.Count; i++)
                {
                    if (list[i] != null && list[i].ControlPath == path)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[KeyHints] could not read the hint strip's picture list, {path} is drawn as it is: {ex.Message}");
                return true;
            }
        }

        /// `first`'s names, with `second`'s where `first` has none. The other set if one is null.
        private static string[] Merge(string[] first, string[] second)
        {
            // With one side null the other array is returned as-is, not copied.
            if (first == null)
            {
                return second;
            }

            if (second == null)
            {
                return first;
            }

            // The result is as long as `first`; a shorter `second` leaves the remaining slots
            // null.
            var merged = new string[first.Length];
            for (var i = 0; i < merged.Length; i++)
            {
                // A slot of `first` that is set always wins; `second` fills only the empty ones.
                merged[i] = first[i] ?? (i < second.Length ? second[i] : null);
            }

            return merged;
        }

        /// Warns if the panel drew fewer lines than `given`. Left quiet if it cannot be read.
        private static void CheckDrawn(InputPromptsManager prompts, int given)
        {
            try
            {
                // Reads the strip's internal UI state; any failure is caught below and only warned
                // about.
                var ui = prompts._inputPromptsUI;
                if (ui == null || !ui._activePrompts.ContainsKey(ModuleId))
                {
                    Core.Log.Warning($"[KeyHints] no panel {ModuleId} in the hint strip - cannot count the drawn keys.");
                    return;
                }

                // The count of line objects the UI made for this panel, compared with the
                // descriptors given.
                var drawn = ui._activePrompts[ModuleId]._activePrompts.Count;
                if (drawn < given)
                {
                    Core.Log.Warning($"[KeyHints] the hint strip drew {drawn} of {given} vehicle key line(s); the rest have no key picture.");
                }
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[KeyHints] could not count the drawn key lines: {ex.Message}");
            }
        }

        /// The named game input actions, each drawn with the key or button the player has it
        /// bound to today.
        private static void GameActions(Entry e, Il2CppSystem.Collections.Generic.List<InputActionReference> into)
        {
            // Without the game's input singleton nothing is added, and `Data` then leaves this row
            // out.
            if (!GameInput.InstanceExists)
            {
                Core.Log.Warning($"[KeyHints] no GameInput - '{e.Label}' is not shown.");
                return;
            }

            var gi = GameInput.Instance;
            // One variable is reused for every name; a failed or null lookup skips just that name.
            var action = default(InputAction);
            foreach (var name in e.Buttons)
            {
                // `TryGetAction` writes through `ref`, so the found action lands in `action`.
                if (!gi.TryGetAction(name, ref action) || action == null)
                {
                    Core.Log.Warning($"[KeyHints] the game has no input action {name} - left out of '{e.Label}'.");
                    continue;
                }

                // References the game's own action, so the picture follows the player's current
                // binding instead of a fixed key.
                into.Add(InputActionReference.Create(action));
            }
        }

        /// The arrow glyph for each arrow key, in `ArrowFormat`, null for other keys. Null if
        /// no key is an arrow.
        private static string[] ShortNames(KeyCode[] keys)
        {
            // Stays null when no key is an arrow, and `Merge` then uses the fallback names alone.
            string[] shorts = null;
            for (var i = 0; i < keys.Length; i++)
            {
                // Only the four arrow keys get a glyph; every other key leaves its slot null.
                var arrow = keys[i] == KeyCode.LeftArrow
                    ? "←"
                    : keys[i] == KeyCode.RightArrow
                    ? "→"
                    : keys[i] == KeyCode.UpArrow
                    ? "↑"
                    : keys[i] == KeyCode.DownArrow
                    ? "↓"
                    : null;

                if (arrow != null)
                {
                    // `ArrowFormat` is a public static setting and must be a valid composite
                    // format; its `{0}` receives the glyph.
                    arrow = string.Format(ArrowFormat, arrow);
                    if (shorts == null)
                    {
                        // Sized to all keys, so slots match key positions, the same as in
                        // `KeyActions`.
                        shorts = new string[keys.Length];
                    }

                    shorts[i] = arrow;
                }
            }

            return shorts;
        }

        /// Writes the kept label texts of `sig` into the drawn key pictures' labels.
        private static void ShortLabels(InputPromptsManager prompts, string sig, bool log)
        {
            List<string[]> shorts;
            // Returns early when this signature kept no labels or every row's entry is null, so
            // panels without arrows or fallbacks are never touched.
            if (!_labels.TryGetValue(sig, out shorts) ||
                !shorts.Exists(names => names != null))
            {
                return;
            }

            try
            {
                // Reaches into the strip's internal UI; any failure is caught below and the game's
                // own labels stay.
                var ui = prompts._inputPromptsUI;
                if (ui == null || !ui._activePrompts.ContainsKey(ModuleId))
                {
                    if (log)
                    {
                        Core.Log.Warning($"[KeyHints] no panel {ModuleId} in the hint strip - the arrow keys keep the game's labels.");
                    }

                    return;
                }

                // The drawn lines of this panel; indices match the descriptors, and thus `shorts`,
                // only if no line was left out.
                var lines = ui._activePrompts[ModuleId]._activePrompts;
                var shortened = 0;

                // The lines are in the descriptors' order, so a text per key is that row's.
                for (var i = 0; i < lines.Count && i < shorts.Count; i++)
                {
                    // A null entry means the row keeps the game's labels, for example a game-input
                    // row.
                    if (shorts[i] == null)
                    {
                        continue;
                    }

                    // The key pictures of one line, in key order; both bounds guard against a line
                    // with fewer pictures than texts.
                    var pics = lines[i]._promptImages;
                    for (var k = 0; k < shorts[i].Length && k < pics.Count; k++)
                    {
                        // Writes only when the text differs, so the call every 30 frames does
                        // nothing once the labels are set.
                        if (shorts[i][k] != null && pics[k].Label != null && pics[k].Label.text != shorts[i][k])
                        {
                            pics[k].Label.text = shorts[i][k];
                            // The label object is switched on because an inactive object's text
                            // does not render.
                            pics[k].Label.gameObject.SetActive(true);
                            shortened++;
                        }
                    }
                }

                // On the first show a count is always logged; on the repeated call only actual
                // rewrites are.
                if (log || shortened > 0)
                {
                    Core.Log.Msg($"[KeyHints] {shortened} key picture label(s) shortened.");
                }
            }
            catch (Exception ex)
            {
                Core.Log.Error($"[KeyHints] could not shorten the arrow key labels, the game's stay: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates Unity objects through the Il2Cpp type system, which a generic `CreateInstance`
        /// call cannot do for interop types.
        /// </summary>
        internal static T Create<T>() where T : ScriptableObject
        {
            // The native instance is created by `Il2CppType` and then cast back to the managed
            // wrapper type `T`.
            var data = ScriptableObject.CreateInstance(Il2CppType.Of<T>()).Cast<T>();
            // Keeps Unity's unused-asset sweep from destroying objects that only this class's
            // caches hold.
            data.hideFlags = HideFlags.DontUnloadUnusedAsset;

            return data;
        }

        /// <summary>
        /// Maps a `KeyCode` to an Input System control path, or null for keys it does not cover
        /// (such as keypad keys), which `KeyActions` then leaves out.
        /// </summary>
        internal static string ControlPath(KeyCode key)
        {
            // The key that types the letter on the current keyboard layout.
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                // For example, `KeyCode.A` becomes "a". The layout lookup returns the key that
                // types "a" now, and the path uses that control's name.
                var name = key.ToString().ToLowerInvariant();
                // With no keyboard, `Keyboard.current` is null, and the layout lookup is skipped.
                var mapped = Keyboard.current?.FindKeyOnCurrentKeyboardLayout(name);

                if (mapped != null)
                {
                    return $"<Keyboard>/{mapped.name}";
                }

                Core.Log.Warning($"[KeyHints] no key on the current keyboard layout types '{name}' - the hint uses the US position.");
                return $"<Keyboard>/{name}";
            }

            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // Digits map by offset: `Alpha3` minus `Alpha0` is 3, giving "<Keyboard>/3".
                return $"<Keyboard>/{(int)key - (int)KeyCode.Alpha0}";
            }

            // F1–F12 keep their names in lower case, for example `F5` gives "<Keyboard>/f5".
            if (key >= KeyCode.F1 && key <= KeyCode.F12)
            {
                return $"<Keyboard>/{key.ToString().ToLowerInvariant()}";
            }

            switch (key)
            {
                case KeyCode.LeftArrow:
                    return "<Keyboard>/leftArrow";
                case KeyCode.RightArrow:
                    return "<Keyboard>/rightArrow";
                case KeyCode.UpArrow:
                    return "<Keyboard>/upArrow";
                case KeyCode.DownArrow:
                    return "<Keyboard>/downArrow";
                case KeyCode.Space:
                    // Space maps to the same path as the fallback picture.
                    return FallbackPath;
                case KeyCode.Tab:
                    return "<Keyboard>/tab";
                case KeyCode.Return:
                    return "<Keyboard>/enter";
                case KeyCode.Backspace:
                    return "<Keyboard>/backspace";
                case KeyCode.CapsLock:
                    return "<Keyboard>/capsLock";
                case KeyCode.LeftShift:
                    return "<Keyboard>/leftShift";
                case KeyCode.RightShift:
                    return "<Keyboard>/rightShift";
                case KeyCode.LeftControl:
                    return "<Keyboard>/leftCtrl";
                case KeyCode.RightControl:
                    return "<Keyboard>/rightCtrl";
                case KeyCode.LeftAlt:
                    return "<Keyboard>/leftAlt";
                case KeyCode.RightAlt:
                    return "<Keyboard>/rightAlt";
                case KeyCode.Mouse0:
                    return "<Mouse>/leftButton";
                case KeyCode.Mouse1:
                    return "<Mouse>/rightButton";
                case KeyCode.Mouse2:
                    return "<Mouse>/middleButton";
                // Every other key has no path here and is dropped from its row with a warning.
                default:
                    return null;
            }
        }

        /// The strip and whether the built one is drawn, for the dump.
        internal static string Describe() =>
            $"key hints: {(_shownSig == null ? "not in a vehicle" : _shownSig.Length == 0 ? "none" : _shownSig)}" +
            $"{(_loaded ? "" : " (not shown)")}, {_mods.Count} from mods";
    }
}
