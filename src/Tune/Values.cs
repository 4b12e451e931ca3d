/*
 * Parses and formats the strings that tuning keys carry (hex colours, paint with an optional
 * finish, neon with optional sides), and maps a finish name to material numbers; State.Check calls
 * the parsers only to validate.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Chassis.Tune
{
    // ==================================================================
    //  Value formats - one place for parsing and formatting, so every
    //  part of the mod agrees on what a colour or a finish name looks like.
    //
    //  Colour is RRGGBB in hex. Finish is what the paint comes out as -
    //  classic, metallic, matte, metal or chrome - and it is carried in
    //  the same line as the colour: "05b0ff,chrome".
    // ==================================================================
    internal static class Values
    {
        internal static bool Rgb(string s, out Color c) => Hex(s, 6, out c);
        internal static bool Rgba(string s, out Color c) => Hex(s, 8, out c);

        /// <summary>
        /// Leaves c white when it returns false.
        /// </summary>
        static bool Hex(string s, int digits, out Color c)
        {
            c = Color.white;
            if (s == null) return false;
            // Surrounding whitespace and a leading '#' are accepted.
            s = s.Trim().TrimStart('#');
            if (s.Length != digits || !uint.TryParse(s, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var v)) return false;
            // Six digits get an opaque alpha. Example: "05b0ff" becomes 0x05B0FFFF, which gives r
            // 5/255, g 176/255, b 1 and a 1.
            if (digits == 6) v = (v << 8) | 0xFF;
            c = new Color(
                ((v >> 24) & 0xFF) / 255f,
                ((v >> 16) & 0xFF) / 255f,
                ((v >> 8) & 0xFF) / 255f,
                (v & 0xFF) / 255f);
            return true;
        }

        // "RRGGBB" or "RRGGBB,finish".
        internal static bool Paint(string s, out Color c, out string finish)
        {
            finish = "classic";
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            // Example: "05b0ff,chrome" splits into the colour and the finish.
            var parts = s.Split(',');
            if (!Rgb(parts[0], out c)) return false;
            if (parts.Length > 1)
            {
                finish = parts[1].Trim().ToLowerInvariant();
                // The finish must be one of the names in Api.TuningFinish.All.
                if (Array.IndexOf(Api.TuningFinish.All, finish) < 0) return false;
            }
            // Three or more parts fail, even though c and finish have already been filled.
            return parts.Length <= 2;
        }

        // "RRGGBB" or "RRGGBB,fblr" - which sides the light goes on.
        internal static bool Neon(string s, out Color c, out string sides)
        {
            sides = "fblr";
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split(',');
            if (!Rgb(parts[0], out c)) return false;
            if (parts.Length > 1)
            {
                sides = parts[1].Trim().ToLowerInvariant();
                // A trailing comma with no sides after it is refused.
                if (sides.Length == 0) return false;
                foreach (var ch in sides)
                    if ("fblr".IndexOf(ch) < 0) return false;
            }
            return parts.Length <= 2;
        }

        /// <summary>
        /// Gives uppercase RRGGBB with no '#' and no alpha, which Rgb reads back.
        /// </summary>
        internal static string Hex(Color c)
            => B(c.r) + B(c.g) + B(c.b);
        internal static string HexA(Color c) => Hex(c) + B(c.a);
        /// <summary>
        /// Clamped first, so a channel of 1.2 writes "FF".
        /// </summary>
        static string B(float v)
            => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2", CultureInfo.InvariantCulture);

        // Finish -> (metallic, glossiness) for the body material.
        internal static void Finish(string finish, out float metallic, out float smoothness)
        {
            // The match is case-sensitive and Paint lowercases the finish. Any name not listed
            // here gets the classic numbers.
            switch (finish)
            {
                case "metallic":
                    metallic = 0.6f;
                    smoothness = 0.75f;
                    break;
                case "matte":
                    metallic = 0f;
                    smoothness = 0.15f;
                    break;
                case "metal":
                    metallic = 0.9f;
                    smoothness = 0.45f;
                    break;
                case "chrome":
                    metallic = 1f;
                    smoothness = 0.95f;
                    break;
                default:             // classic: the factory look
                    metallic = 0.1f;
                    smoothness = 0.6f;
                    break;
            }
        }
    }
}
