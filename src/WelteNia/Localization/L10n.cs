using System;
using System.Globalization;
using System.Reflection;

namespace WelteNia.Localization;

// Texts the player reads. No catalogue ships with this version, so every text stays as written;
// the calls mark the places a catalogue would apply to. It runs inside preference setup and the
// per-frame key hints, so it never throws and never returns null.
internal static class L10n
{
    /// <summary>
    /// Marks a text for translation without translating it, for texts stored first and shown later.
    /// </summary>
    internal static string N(string text) => text ?? "";

    /// <summary>The text in the game's language; without a catalogue, the text itself.</summary>
    internal static string T(string text) => text ?? "";

    /// <summary>
    /// Translated, then formatted with the current culture. A format that does not fit its
    /// arguments gives the translated text unformatted.
    /// </summary>
    internal static string T(string text, params object[] args)
    {
        string t = T(text);
        if (args == null || args.Length == 0) return t;
        try { return string.Format(CultureInfo.CurrentCulture, t, args); }
        catch (Exception) { return t; }
    }

    /// <summary>
    /// A text of another mod, looked up in that mod's catalogue; null for Chassis's own. Neither
    /// ships one, so this is T.
    /// </summary>
    internal static string TFor(Assembly owner, string text) => T(text);
}
