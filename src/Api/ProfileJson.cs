/*
 * Gives Newtonsoft a settings object whose two converters write Unity vectors and colours as plain
 * numeric arrays and read them back, plus a fixed-precision vector formatter for text.
 * ChassisProfile.Clone serialises and deserialises through these same settings, so every vector
 * and colour in a clone passes through the rounding below. Output is indented, null fields are
 * written, and JSON properties with no matching member are ignored on read.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Chassis.Api;

/// <summary>JSON as the mod writes it: vectors and colours as plain arrays.</summary>
internal static class ProfileJson
{
    /// <summary>The settings to serialise and read with — arrays for vectors and colours, unknown properties skipped.</summary>
    internal static readonly JsonSerializerSettings Settings = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new Vector3Converter(), new ColorConverter() },
        NullValueHandling = NullValueHandling.Include,
        MissingMemberHandling = MissingMemberHandling.Ignore,
    };

    /// <summary>A vector as text, three places each, invariant culture.</summary>
    internal static string F(Vector3 v) =>
        "(" + v.x.ToString("F3", CultureInfo.InvariantCulture) + ", " +
        v.y.ToString("F3", CultureInfo.InvariantCulture) + ", " +
        v.z.ToString("F3", CultureInfo.InvariantCulture) + ")";

    private sealed class Vector3Converter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Vector3);

        /// <summary>
        /// Writes [x, y, z] with each component rounded to four decimal places, so 0.123456 becomes
        /// 0.1235, and a cloned profile carries the rounded value.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var v = (Vector3)value;
            writer.WriteStartArray();
            writer.WriteValue(Math.Round(v.x, 4));
            writer.WriteValue(Math.Round(v.y, 4));
            writer.WriteValue(Math.Round(v.z, 4));
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            // Only an array of exactly three elements is read as an array; two or four elements
            // fall through to the exception.
            if (token is JArray arr && arr.Count == 3)
                return new Vector3(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>());
            // A {x,y,z} object too, in case something else writes them that way.
            if (token is JObject obj)
                return new Vector3(obj.Value<float>("x"), obj.Value<float>("y"), obj.Value<float>("z"));
            throw new JsonSerializationException(
                "a vector must be [x, y, z], got " + token.ToString(Formatting.None));
        }
    }

    private sealed class ColorConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Color);

        /// <summary>
        /// Always writes four elements, alpha included, each rounded to three places, so 0.55 stays
        /// 0.55 but 0.4217 becomes 0.422.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var c = (Color)value;
            writer.WriteStartArray();
            writer.WriteValue(Math.Round(c.r, 3));
            writer.WriteValue(Math.Round(c.g, 3));
            writer.WriteValue(Math.Round(c.b, 3));
            writer.WriteValue(Math.Round(c.a, 3));
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            // A three-element array gets alpha 1, so [0.2, 0.24, 0.28] reads as fully opaque; any
            // other length, or a non-array such as an {r,g,b} object, throws.
            if (token is JArray arr && (arr.Count == 3 || arr.Count == 4))
                return new Color(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(),
                    arr.Count == 4 ? arr[3].Value<float>() : 1f);
            throw new JsonSerializationException(
                "a colour must be [r, g, b] or [r, g, b, a], got " + token.ToString(Formatting.None));
        }
    }
}
