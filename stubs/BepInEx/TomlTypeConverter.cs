// Stand-in for BepInEx.Configuration's TomlTypeConverter and KeyboardShortcut (BepInEx 5): values to and from .cfg text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub handles fewer types than BepInEx, which also converts the other integer types,
        /// decimal, and Unity's Color, vectors and Quaternion. Here, CanConvert accepts only the
        /// types listed and enums.
        /// </summary>
        private static readonly Dictionary<Type, (Func<object, string> toText, Func<string, object> fromText)> Converters =
            new Dictionary<Type, (Func<object, string>, Func<string, object>)>
            {
                [typeof(string)] = (o => Escape((string)o), s => Unescape(Unquote(s))),
                [typeof(bool)] = (o => (bool)o ? "true" : "false", s => bool.Parse(s)),
                [typeof(int)] = (o => ((int)o).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(float)] = (o => ((float)o).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(double)] = (o => ((double)o).ToString(CultureInfo.InvariantCulture), s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(KeyboardShortcut)] = (o => ((KeyboardShortcut)o).Serialize(), s => KeyboardShortcut.Deserialize(s)),
            };

        public static bool CanConvert(Type type) => type.IsEnum || Converters.ContainsKey(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum) return value.ToString();
            if (!Converters.TryGetValue(valueType, out var c)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            return c.toText(value);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (!Converters.TryGetValue(valueType, out var c)) throw new InvalidOperationException("Cannot convert to type " + valueType);
            return c.fromText(value);
        }

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    /// <summary>A main key with optional modifier keys, read from UnityEngine.Input.</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _keys;   // main key first, then the modifiers

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None).Distinct().ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (_keys ?? new KeyCode[0]).Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        /// <summary>
        /// This stub only checks that the listed modifiers are held, unlike BepInEx, which also
        /// returns false while some other modifier key is held down.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public string Serialize() => string.Join(" + ", (_keys ?? new KeyCode[0]).Select(k => k.ToString()).ToArray());

        public static KeyboardShortcut Deserialize(string str)
        {
            // A part that names no KeyCode throws out of Deserialize in this stub, unlike BepInEx,
            // which catches the failure, logs an error and returns Empty.
            var keys = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut o && MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Serialize().GetHashCode();
    }
}
