// Stand-in for the game's interaction prompts and HUD (Il2CppScheduleOne.Interaction, .UI, .UI.Input, .Core.Localization): plain state, no drawing.
using Il2CppScheduleOne.Core.Localization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Il2CppScheduleOne.Interaction
{
    /// Something the player can look at and use: the prompt text and state, and the hover/use events.
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled }

        public string message = "Interact";
        public EInteractableState interactionState = EInteractableState.Default;
        public float MaxInteractionRange = 5f;
        public UnityEvent onHovered = new();
        public UnityEvent onInteractStart = new();

        public void SetMessage(string text) => message = text;
        public void SetInteractableState(EInteractableState state) => interactionState = state;

        /// The player's look rests on it this frame (the player's interaction code calls it).
        public void Hovered() => onHovered.Invoke();

        /// The use key went down while hovering; only a usable object starts the interaction.
        public void StartInteract() { if (interactionState == EInteractableState.Default) onInteractStart.Invoke(); }

        /// Host side: the interact key. On foot it goes to the nearest object whose collider is on and
        /// within its range of the eye: hovered (its prompt printed as the game shows it), then used.
        public static void HostInteract(Il2CppScheduleOne.PlayerScripts.Player player)
        {
            GameInput.HostButtonDown(GameInput.ButtonCode.Interact);
            if (player == null || player.CurrentVehicle != null) return;
            Vector3 eye = player.transform.position + Vector3.up * 1.7f;
            InteractableObject best = null;
            foreach (InteractableObject io in FindObjectsOfType<InteractableObject>())
            {
                Collider c = io.GetComponent<Collider>();
                float d = Vector3.Distance(eye, io.transform.position);
                if (c != null && c.enabled && d <= io.MaxInteractionRange && (best == null || d < Vector3.Distance(eye, best.transform.position))) best = io;
            }
            if (best == null) { System.Console.WriteLine("[Game] nothing to interact with"); return; }
            best.Hovered();
            System.Console.WriteLine("[Game] prompt '" + best.message + "' (" + best.interactionState + ")");
            best.StartInteract();
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    /// The HUD; only the hotbar's selected-item label is read (for its font).
    public class HUD : Singleton<HUD>
    {
        public TextMeshProUGUI selectedItemLabel;

        void Awake()
        {
            var label = new GameObject("SelectedItemLabel");
            label.transform.SetParent(transform, false);
            selectedItemLabel = label.AddComponent<TextMeshProUGUI>();
            // The HUD's text is drawn in the font the game ships, loaded with the HUD.
            selectedItemLabel.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            selectedItemLabel.font.name = "LiberationSans SDF";
        }
    }
}

namespace Il2CppScheduleOne.Core.Localization
{
    public enum ELocalizationMode { NonLocalized, Localized }

    /// A text that is either fixed or looked up in the language tables (no tables here: the key is the text).
    public class LocalizableString : Il2CppSystem.Object
    {
        public ELocalizationMode Mode = ELocalizationMode.Localized;
        public string Text = string.Empty;
        public void SetNonLocalizedString(string text) => Text = text ?? string.Empty;
        public void SetMode(ELocalizationMode mode) => Mode = mode;
        public override string ToString() => Text;
    }
}

namespace Il2CppScheduleOne.UI.Input
{
    public enum EInputPromptPosition { Left }

    /// One panel of key hints: its id, side and lines.
    public class InputPromptsData : ScriptableObject
    {
        public string Id;
        public EInputPromptPosition Position;
        public Il2CppSystem.Collections.Generic.List<InputPromptsDescriptorData> Descriptors = new();
    }

    /// One line: a label and the actions whose keys are pictured.
    public class InputPromptsDescriptorData : ScriptableObject
    {
        public LocalizableString _displayName;
        public Color DisplayColor = Color.white;
        public Il2CppSystem.Collections.Generic.List<InputActionReference> Actions = new();

        public string DisplayName
        {
            get => _displayName != null ? _displayName.Text : string.Empty;
            set { _displayName ??= new LocalizableString(); _displayName.SetNonLocalizedString(value); }
        }
    }

    /// A key picture the strip can draw, by control path.
    public class InputPromptBindingData : Il2CppSystem.Object
    {
        public string ControlPath;
    }

    /// The hint strip: loaded panels by id, each drawn as lines of key pictures with a label.
    public class InputPromptsManager : Singleton<InputPromptsManager>
    {
        public System.Collections.Generic.Dictionary<string, InputPromptsData> _inputDataLookup = new();
        public Il2CppSystem.Collections.Generic.List<InputPromptBindingData> _bindingDataList = new();
        public InputPromptsUI _inputPromptsUI;
        readonly System.Collections.Generic.Dictionary<string, System.Action> _onUnload = new();

        void Awake()
        {
            // Pictures exist for letters, digits, arrows, space, shift, ctrl, escape, enter and the mouse buttons.
            foreach (char c in "abcdefghijklmnopqrstuvwxyz0123456789") AddPicture("<Keyboard>/" + c);
            foreach (string k in new[] { "leftArrow", "rightArrow", "upArrow", "downArrow", "space", "leftShift", "leftCtrl", "escape", "enter" }) AddPicture("<Keyboard>/" + k);
            AddPicture("<Mouse>/leftButton"); AddPicture("<Mouse>/rightButton");
            var ui = new GameObject("InputPromptsUI");
            ui.transform.SetParent(transform, false);
            _inputPromptsUI = ui.AddComponent<InputPromptsUI>();
        }

        void AddPicture(string path) => _bindingDataList.Add(new InputPromptBindingData { ControlPath = path });

        public bool HasActivePrompt(string id) => _inputPromptsUI != null && _inputPromptsUI._activePrompts.ContainsKey(id);

        public void LoadModule(InputPromptsData data, EInputPromptPosition position, System.Action onUnload)
        {
            if (data == null || string.IsNullOrEmpty(data.Id) || HasActivePrompt(data.Id)) return;
            var module = new GameObject("Prompts_" + data.Id).AddComponent<InputPromptsModuleUI>();
            module.transform.SetParent(_inputPromptsUI.transform, false);
            foreach (InputPromptsDescriptorData d in data.Descriptors)
            {
                var line = new GameObject("Line_" + d.DisplayName).AddComponent<InputPromptUI>();
                line.transform.SetParent(module.transform, false);
                line.Text = d.DisplayName;
                foreach (InputActionReference a in d.Actions)
                {
                    var pic = new GameObject("Key").AddComponent<InputPromptImage>();
                    pic.transform.SetParent(line.transform, false);
                    var label = new GameObject("Label");
                    label.transform.SetParent(pic.transform, false);
                    pic.Label = label.AddComponent<TextMeshProUGUI>();
                    label.SetActive(false);   // only wide keys show a text label
                    line._promptImages.Add(pic);
                }
                module._activePrompts.Add(line);
            }
            _inputPromptsUI._activePrompts[data.Id] = module;
            if (onUnload != null) _onUnload[data.Id] = onUnload;
        }

        public void UnloadModule(string id)
        {
            if (!HasActivePrompt(id)) return;
            Destroy(_inputPromptsUI._activePrompts[id].gameObject);
            _inputPromptsUI._activePrompts.Remove(id);
            if (_onUnload.Remove(id, out System.Action done)) done();
        }
    }

    public class InputPromptsUI : MonoBehaviour
    {
        public System.Collections.Generic.Dictionary<string, InputPromptsModuleUI> _activePrompts = new();
    }

    public class InputPromptsModuleUI : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<InputPromptUI> _activePrompts = new();
    }

    public class InputPromptUI : MonoBehaviour
    {
        public string Text;
        public Il2CppSystem.Collections.Generic.List<InputPromptImage> _promptImages = new();
    }

    public class InputPromptImage : MonoBehaviour
    {
        public TextMeshProUGUI Label;
    }
}
