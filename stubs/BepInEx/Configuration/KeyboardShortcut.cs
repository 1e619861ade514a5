// Stands in for BepInEx's KeyboardShortcut: a main key with held modifier keys, read as "Key + Modifier" text and polled through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        /// <summary>Keys that count as modifiers: one of them held and not part of a shortcut keeps the shortcut from firing.</summary>
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        /// <summary>No key: never down, pressed or up.</summary>
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        /// <summary>A shortcut of <paramref name="mainKey"/> with the given modifiers held (repeats and the main key itself are dropped).</summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? Array.Empty<KeyCode>()
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>"Main + Mod1 + Mod2"; an empty shortcut is "None".</summary>
        public string Serialize()
        {
            if (MainKey == KeyCode.None) return KeyCode.None.ToString();
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        /// <summary>Reads "Main + Mod1 + Mod2" (any case); empty text or "None" is Empty, and a name that is no key throws.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select(p => Enum.TryParse(p, true, out KeyCode k) && Enum.IsDefined(typeof(KeyCode), k)
                    ? k
                    : throw new FormatException("\"" + p + "\" is not a key name"))
                .ToArray();
            if (keys.Length == 0 || keys[0] == KeyCode.None) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>True in the frame the main key goes down while exactly the shortcut's modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>True while the main key and exactly the shortcut's modifiers are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        /// <summary>True in the frame the main key is let go while exactly the shortcut's modifiers are held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            foreach (KeyCode m in Modifiers)
                if (!Input.GetKey(m)) return false;
            KeyCode main = MainKey;
            IEnumerable<KeyCode> mine = Modifiers;
            foreach (KeyCode other in ModifierKeys)
                if (other != main && !mine.Contains(other) && Input.GetKey(other)) return false;
            return true;
        }

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));

        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);

        public override int GetHashCode()
        {
            int h = (int)MainKey;
            foreach (KeyCode m in Modifiers.OrderBy(k => k)) h = h * 397 ^ (int)m;
            return h;
        }

        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
