/*
 * Writes a fixed label into an input prompt descriptor through reflection helpers. A descriptor
 * with a _displayName field gets the text on the LocalizableString held there. If that field is
 * still null, a LocalizableString is created from whichever of the two type names resolves and
 * written back afterwards. A descriptor without the field gets its DisplayName set instead.
 * Failures are logged and never thrown.
 */
using System;
using System.Reflection;
using WelteNia.Compat;
using Il2CppScheduleOne.UI.Input;

namespace Chassis.Vehicles;

// Sets the label of a prompt descriptor as the hint line shows it.
//
// The field is a LocalizableString; when it is still empty a new one is created and
// stored. Without that field the descriptor's DisplayName is set instead.

internal static class PromptName
{
    /// <summary>
    /// The Il2Cpp-prefixed name is tried first, then the plain one.
    /// </summary>
    private const string LocalizableTypeIl2Cpp = "Il2CppScheduleOne.Core.Localization.LocalizableString";
    private const string LocalizableType = "ScheduleOne.Core.Localization.LocalizableString";

    internal static void Set(InputPromptsDescriptorData descriptor, string text)
    {
        // The fallback runs only when the field cannot be read at all, not when it reads as null.
        if (!GameCompat.TryGet<object>(descriptor, out var field, new[] { "_displayName" })) {
            if (!GameCompat.Set(descriptor, text, new[] { "DisplayName" }))
                MelonLoader.MelonLogger.Warning($"[KeyHints] could not set the label '{text}' on the hint line.");
            return;
        }
        try {
            bool created = false;
            if (field == null) {
                var t = GameCompat.FindType(LocalizableTypeIl2Cpp) ?? GameCompat.FindType(LocalizableType);
                if (t == null) {
                    MelonLoader.MelonLogger.Warning($"[KeyHints] the game has no LocalizableString type - the label '{text}' is not set.");
                    return;
                }
                // Needs a public parameterless constructor. If there is none, the exception is
                // caught below and logged as an error.
                field = Activator.CreateInstance(t);
                created = true;
            }

            // The text itself, then the string's mode set to its first value.
            GameCompat.Call(field, new[] { "SetNonLocalizedString" }, new object[] { text });
            // Looked up by name with one parameter, across public, non-public, instance and static
            // members. The argument is the enum value 0 of that parameter's type.
            MethodInfo setMode = GameCompat.FindMethod(field.GetType(), new[] { "SetMode" }, 1,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (setMode != null)
                 setMode.Invoke(field, new object[] { Enum.ToObject(setMode.GetParameters()[0].ParameterType, 0) });
            else MelonLoader.MelonLogger.Warning($"[KeyHints] LocalizableString has no SetMode - the label '{text}' may follow the game language.");

            // Only a newly created instance is written back, since the descriptor does not hold it
            // yet. An existing one was updated through the calls above.
            if (created) GameCompat.Set(descriptor, field, new[] { "_displayName" });
        }
        catch (Exception e) { MelonLoader.MelonLogger.Error($"[KeyHints] could not set the label '{text}' on the hint line: {e}"); }
    }
}
