// Stands in for BepInEx's TomlTypeConverter: how each kind of setting value is written as text in a .cfg file and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A pair of functions turning one type of value into text and back.</summary>
    internal class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (o, t) => (bool)o ? "true" : "false",
                ConvertToObject = (s, t) => bool.Parse(s.Trim()),
            },
            [typeof(byte)] = Number(s => byte.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(sbyte)] = Number(s => sbyte.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(short)] = Number(s => short.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(ushort)] = Number(s => ushort.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(int)] = Number(s => int.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(uint)] = Number(s => uint.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(long)] = Number(s => long.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(ulong)] = Number(s => ulong.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(float)] = Number(s => float.Parse(s, NumberStyles.Float, Inv)),
            [typeof(double)] = Number(s => double.Parse(s, NumberStyles.Float, Inv)),
            [typeof(decimal)] = Number(s => decimal.Parse(s, NumberStyles.Float, Inv)),
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s),
            },
            [typeof(Color)] = new TypeConverter { ConvertToString = (o, t) => ColorToHex((Color)o), ConvertToObject = (s, t) => HexToColor(s) },
        };

        private static TypeConverter Number(Func<string, object> parse) => new TypeConverter
        {
            ConvertToString = (o, t) => ((IFormattable)o).ToString(null, Inv),
            ConvertToObject = (s, t) => parse(s.Trim()),
        };

        /// <summary>The converter for a type, or null when it has none. Every enum is converted by name.</summary>
        internal static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return EnumConverter;
            return Converters.TryGetValue(valueType, out TypeConverter c) ? c : null;
        }

        internal static bool CanConvert(Type type) => GetConverter(type) != null;

        public static string ConvertToString(object value, Type valueType)
        {
            TypeConverter c = GetConverter(valueType) ?? throw new InvalidOperationException("No converter for " + valueType);
            return c.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            TypeConverter c = GetConverter(valueType) ?? throw new InvalidOperationException("No converter for " + valueType);
            return c.ConvertToObject(value ?? "", valueType);
        }

        // ---- enums: by name, any case; flags as "A, B"; a number is taken as it stands ----

        private static readonly TypeConverter EnumConverter = new TypeConverter
        {
            ConvertToString = (o, t) => Enum.Format(t, o, "G"),
            ConvertToObject = (s, t) => Enum.Parse(t, s.Trim(), true),
        };

        // ---- strings: quotes, backslashes and line breaks escaped so the value stays on one line ----

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\\': b.Append(@"\\"); break;
                    case '"': b.Append("\\\""); break;
                    case '\n': b.Append(@"\n"); break;
                    case '\r': b.Append(@"\r"); break;
                    case '\t': b.Append(@"\t"); break;
                    case '\0': b.Append(@"\0"); break;
                    default: b.Append(ch); break;
                }
            }
            return b.ToString();
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A value written with surrounding quotes reads as the text inside them.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch != '\\' || i + 1 >= s.Length) { b.Append(ch); continue; }
                char next = s[++i];
                switch (next)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case '0': b.Append('\0'); break;
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    default: b.Append('\\').Append(next); break;
                }
            }
            return b.ToString();
        }

        // ---- colours: RRGGBBAA in hex, a leading '#' and a missing alpha (opaque) allowed on reading ----

        private static string ColorToHex(Color c)
        {
            static string B(float f) => ((int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f)).ToString("X2", Inv);
            return B(c.r) + B(c.g) + B(c.b) + B(c.a);
        }

        private static Color HexToColor(string s)
        {
            string h = s.Trim().TrimStart('#');
            // Only six or eight hex digits pass here, unlike BepInEx, which reads colours through
            // Unity's ColorUtility.TryParseHtmlString and so also takes the short three and four
            // digit forms.
            if ((h.Length != 6 && h.Length != 8) || !h.All(Uri.IsHexDigit))
                throw new FormatException("\"" + s + "\" is not a colour as RRGGBB or RRGGBBAA");
            float P(int at) => int.Parse(h.Substring(at, 2), NumberStyles.HexNumber, Inv) / 255f;
            return new Color(P(0), P(2), P(4), h.Length == 8 ? P(6) : 1f);
        }
    }
}
