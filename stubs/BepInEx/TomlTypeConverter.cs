// Stand-in for BepInEx's TomlTypeConverter: the text form of config values (invariant culture)
// for string, bool, int, float, enums and Unity's Color (hex RRGGBBAA).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }

        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx also converts other types, such as double, long and byte. Here, any type other
        /// than these five and enums has no converter, so Bind throws for it.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter
            {
                ConvertToString = (value, type) => Escape((string)value),
                ConvertToObject = (text, type) => Unescape(text)
            },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (value, type) => (bool)value ? "true" : "false",
                ConvertToObject = (text, type) => bool.Parse(text)
            },
            [typeof(int)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((int)value).ToString(CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)
            },
            [typeof(float)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((float)value).ToString(CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
            },
            [typeof(Color)] = new TypeConverter
            {
                ConvertToString = (value, type) => ColorToHex((Color)value),
                ConvertToObject = (text, type) => HexToColor(text)
            }
        };

        private static readonly TypeConverter enumConverter = new TypeConverter
        {
            ConvertToString = (value, type) => value.ToString(),
            ConvertToObject = (text, type) => Enum.Parse(type, text, true)
        };

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException(nameof(valueType));
            }
            if (valueType.IsEnum)
            {
                return enumConverter;
            }
            return converters.TryGetValue(valueType, out TypeConverter converter) ? converter : null;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static string ConvertToString(object value, Type valueType)
        {
            TypeConverter converter = GetConverter(valueType) ?? throw new InvalidOperationException("No config converter for " + valueType);
            return converter.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            TypeConverter converter = GetConverter(valueType) ?? throw new InvalidOperationException("No config converter for " + valueType);
            return converter.ConvertToObject(value, valueType);
        }

        private static string ColorToHex(Color c)
        {
            return Channel(c.r) + Channel(c.g) + Channel(c.b) + Channel(c.a);
        }

        private static string Channel(float v)
        {
            return ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
        }

        private static Color HexToColor(string text)
        {
            string hex = text.Trim().TrimStart('#');
            // Only six or eight hex digits parse here. BepInEx goes through Unity's
            // ColorUtility.TryParseHtmlString, which also accepts the shorter hex forms and color
            // names.
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint bits))
            {
                throw new FormatException("Invalid color string, expected hex RRGGBBAA");
            }
            if (hex.Length == 6)
            {
                bits = (bits << 8) | 0xFF;
            }
            return new Color((bits >> 24) / 255f, ((bits >> 16) & 0xFF) / 255f, ((bits >> 8) & 0xFF) / 255f, (bits & 0xFF) / 255f);
        }

        /// <summary>
        /// BepInEx's escaping also covers further control characters such as \0 and \b. This stub
        /// writes those unchanged.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
