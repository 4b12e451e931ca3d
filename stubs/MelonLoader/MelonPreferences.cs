// Stand-in for MelonLoader's preferences: categories and typed entries kept in <UserData>/MelonPreferences.cfg (`[Category]`, `Key = value`).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> _categories = new();
        // The file's values as written, by category then key; read once, kept for keys no entry claims.
        static Dictionary<string, Dictionary<string, string>> _stored;

        static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// An existing category of that name, or a new one.
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category c = _categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category(identifier);
            _categories.Add(c);
            return c;
        }

        /// Writes every category and entry (and any value the file held for keys no entry has claimed).
        public static void Save()
        {
            Load();
            var sb = new StringBuilder();
            var names = _categories.Select(c => c.Identifier).Concat(_stored.Keys).Distinct().ToList();
            foreach (string name in names)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append('[').Append(name).AppendLine("]");
                MelonPreferences_Category cat = _categories.FirstOrDefault(c => c.Identifier == name);
                var written = new HashSet<string>();
                if (cat != null)
                    foreach (MelonPreferences_Entry e in cat.Entries)
                    {
                        if (!string.IsNullOrEmpty(e.Description))
                            foreach (string line in e.Description.Split('\n')) sb.Append("# ").AppendLine(line.TrimEnd('\r'));
                        sb.Append(e.Identifier).Append(" = ").AppendLine(e.Encode());
                        written.Add(e.Identifier);
                    }
                if (_stored.TryGetValue(name, out var raw))
                    foreach (var kv in raw) if (!written.Contains(kv.Key)) sb.Append(kv.Key).Append(" = ").AppendLine(kv.Value);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, sb.ToString());
        }

        internal static string Stored(string category, string key)
        {
            Load();
            return _stored.TryGetValue(category, out var d) && d.TryGetValue(key, out string v) ? v : null;
        }

        static void Load()
        {
            if (_stored != null) return;
            _stored = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return;
            Dictionary<string, string> cat = null;
            foreach (string l in File.ReadAllLines(FilePath))
            {
                string t = l.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // A `[[name]]` line, which TOML reads as an array of tables, is taken here as a
                // category named `[name]`.
                if (t[0] == '[' && t[t.Length - 1] == ']')
                {
                    string name = t.Substring(1, t.Length - 2).Trim();
                    if (!_stored.TryGetValue(name, out cat)) _stored[name] = cat = new Dictionary<string, string>();
                    continue;
                }
                int eq = t.IndexOf('=');
                if (eq <= 0 || cat == null) continue;
                // Everything after the first '=' is kept, so a trailing `# note`, which TOML drops
                // as a comment, becomes part of the value, and decoding it as a number or bool
                // then fails.
                cat[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
            }
        }

        /// Host side: forget what was read, so a new start reads the (perhaps other) UserData folder again.
        internal static void Forget() { _categories.Clear(); _stored = null; }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// An existing entry of that name, or a new one holding the file's value if the file has a valid one, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            MelonPreferences_Entry e = Entries.FirstOrDefault(x => x.Identifier == identifier);
            if (e != null) return (MelonPreferences_Entry<T>)e;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, description);
            Entries.Add(entry);
            string raw = MelonPreferences.Stored(Identifier, identifier);
            if (raw == null) MelonPreferences.Save(); // the file shows the new entry with its default, for the user to edit
            else if (!entry.Decode(raw))
                MelonLogger.Warning($"[Preferences] {Identifier}.{identifier} = {raw} is not a {typeof(T).Name} - the default {entry.Encode()} stays.");
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        public string Description { get; }

        protected MelonPreferences_Entry(string identifier, string description)
        { Identifier = identifier; Description = description; }

        internal abstract string Encode();
        internal abstract bool Decode(string raw);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal MelonPreferences_Entry(string identifier, T defaultValue, string description)
            : base(identifier, description) { Value = defaultValue; }

        // Strings and enum names are quoted, as TOML writes them; bools and numbers are bare, invariant.
        internal override string Encode()
        {
            object v = Value;
            if (v is string || v is Enum)
                return "\"" + (v?.ToString() ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal override bool Decode(string raw)
        {
            string s = raw.Trim();
            // Only \" and \\ are unescaped here; other TOML escapes such as \n or \t stay as
            // typed, and an unquoted value is still taken as a string, which a TOML reader would
            // refuse.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                s = s.Substring(1, s.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            Type t = typeof(T);
            try
            {
                if (t == typeof(string)) Value = (T)(object)s;
                else if (t.IsEnum)
                {
                    if (!Enum.TryParse(t, s.Trim(), true, out object e)) return false;
                    Value = (T)e;
                }
                else if (t == typeof(bool))
                {
                    if (!bool.TryParse(s.Trim(), out bool b)) return false;
                    Value = (T)(object)b;
                }
                else Value = (T)Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception x) when (x is FormatException || x is InvalidCastException || x is OverflowException) { return false; }
        }
    }
}
