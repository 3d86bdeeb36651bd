// Stand-in for BepInEx's KeyboardShortcut (BepInEx.Configuration): a main key plus modifier keys,
// read from UnityEngine.Input and stored in the .cfg as "LeftControl + I".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = mainKey == KeyCode.None ? Array.Empty<KeyCode>() : (modifiers ?? Array.Empty<KeyCode>()).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Array.Empty<KeyCode>();

        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }

        /// <summary>
        /// Only the listed modifiers are checked here, while BepInEx's test also fails while any
        /// other key is held.
        /// </summary>
        private bool ModifiersHeld() { return Modifiers.All(Input.GetKey); }

        /// <summary>"I", "LeftControl + I"; the main key last. An empty shortcut reads "None".</summary>
        public override string ToString() { return string.Join(" + ", Modifiers.Append(MainKey)); }

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                // The last key becomes the main one here, while BepInEx writes and reads the main
                // key first.
                KeyCode[] keys = str.Split('+').Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        public bool Equals(KeyboardShortcut other) { return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers); }
        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k); }
    }
}
