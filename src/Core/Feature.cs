/*
 * Defines configurable keyboard shortcuts, each made of a key and a Shift, Ctrl or Alt modifier
 * stored as two BepInEx config entries, plus an attribute that names a class. Bind creates the two
 * entries, first converting any older combined shortcut still held in the config file's orphaned
 * entries, and adds every binding to a static registry. That registry lets a modifier combo win
 * over a plain binding on the same key, and lets AnyComboDown check all combos at once. Key and
 * modifier are read from config on each call, so edited settings take effect without binding
 * again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PortalNetwork.Core;
using PortalNetwork.Map;
using UnityEngine;

namespace PortalNetwork.Core
{
    // Names a feature class.
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    // A shortcut: one key and the modifier held with it (None is the key on its own).
    internal sealed class KeyBinding
    {
        private readonly ConfigEntry<KeyModifier> _modifier;

        private KeyBinding(ConfigEntry<KeyCode> key, ConfigEntry<KeyModifier> modifier) { KeyEntry = key; _modifier = modifier; }

        internal ConfigEntry<KeyCode> KeyEntry { get; }
        internal KeyCode Key { get { return KeyEntry.Value; } }
        internal KeyModifier Modifier { get { return _modifier.Value; } }

        // Binds the key and its modifier as two settings, first carrying over a combined shortcut saved by an older build.
        internal static KeyBinding Bind(ConfigFile config, string section, string name, KeyCode key, KeyModifier modifier, string description)
        {
            string modifierName = name + " Modifier";
            // This runs before config.Bind, which takes its value from the orphaned entries, so
            // Bind reads the converted values.
            MoveOldShortcut(config, new ConfigDefinition(section, name), new ConfigDefinition(section, modifierName));
            KeyBinding binding = new KeyBinding(
                config.Bind(section, name, key, description),
                config.Bind(section, modifierName, modifier, "Held with the " + name + " key: Shift, Ctrl or Alt (either side), or None for the key on its own."));
            All.Add(binding);
            return binding;
        }

        /// <summary>
        /// A key of None switches the binding off. IsDown is true only on the frame the key is
        /// pressed, while IsHeld is true on every frame it stays down.
        /// </summary>
        internal bool IsDown() { return Key != KeyCode.None && UnityInput.Current.GetKeyDown(Key) && Accepts(); }
        internal bool IsHeld() { return Key != KeyCode.None && UnityInput.Current.GetKey(Key) && Accepts(); }

        // The modifier must be held. A key without a modifier gives way to another binding on the same key
        // whose modifier is held (V versus Shift+V).
        internal bool Accepts()
        {
            // Example: with V and Shift+V both bound, holding Shift makes Shift+V pass and V alone
            // fail; without Shift only V passes. A binding with a modifier ignores any other
            // modifiers, so Ctrl+Shift+V still fires Shift+V.
            if (!ModifierHeld(Modifier)) return false;
            if (Modifier != KeyModifier.None) return true;
            foreach (KeyBinding other in All)
                if (other != this && other.Modifier != KeyModifier.None && other.Key == Key && ModifierHeld(other.Modifier)) return false;
            return true;
        }

        // True when any shortcut with a modifier is pressed this frame.
        internal static bool AnyComboDown()
        {
            foreach (KeyBinding binding in All) if (binding.Modifier != KeyModifier.None && binding.IsDown()) return true;
            return false;
        }

        // The keys of this shortcut, as the game's own hint text lists them.
        internal string[] HintKeys()
        {
            string key = KeyName(Key);
            switch (Modifier)
            {
                // Hints always name the left-side modifier key, whichever side is actually held.
                case KeyModifier.Shift: return new[] { KeyName(KeyCode.LeftShift), key };
                case KeyModifier.Ctrl: return new[] { KeyName(KeyCode.LeftControl), key };
                case KeyModifier.Alt: return new[] { KeyName(KeyCode.LeftAlt), key };
                default: return new[] { key };
            }
        }

        public override string ToString()
        {
            string key = KeyName(Key);
            // For example, Ctrl with Mouse2 reads "Ctrl + Mouse 3".
            return Modifier != KeyModifier.None ? Modifier + " + " + key : key;
        }

        // Readable names for the modifier keys and mouse buttons.
        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                // Unity numbers mouse buttons from 0; they are shown here counting from 1.
                case KeyCode.Mouse0: return "Mouse 1";
                case KeyCode.Mouse1: return "Mouse 2";
                case KeyCode.Mouse2: return "Mouse 3";
                default: return key.ToString();
            }
        }

        private static bool ModifierHeld(KeyModifier modifier)
        {
            switch (modifier)
            {
                case KeyModifier.Shift: return UnityInput.Current.GetKey(KeyCode.LeftShift) || UnityInput.Current.GetKey(KeyCode.RightShift);
                case KeyModifier.Ctrl: return UnityInput.Current.GetKey(KeyCode.LeftControl) || UnityInput.Current.GetKey(KeyCode.RightControl);
                case KeyModifier.Alt: return UnityInput.Current.GetKey(KeyCode.LeftAlt) || UnityInput.Current.GetKey(KeyCode.RightAlt);
                // None, or any other value, counts as held, so an unmodified binding always passes
                // this check.
                default: return true;
            }
        }

        // Splits a shortcut an older build saved as one combined value into the key and modifier settings, while they
        // are still unread orphaned entries. An already saved modifier is left as it is.
        private static void MoveOldShortcut(ConfigFile config, ConfigDefinition keyDefinition, ConfigDefinition modifierDefinition)
        {
            // Reads the non-public OrphanedEntries property through reflection. If it is missing
            // or has another type, nothing is converted.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            if (orphaned == null || !orphaned.TryGetValue(keyDefinition, out string saved)) return;
            // A saved value that already parses as a KeyCode is left alone, so the conversion only
            // happens once.
            if (Enum.TryParse(saved, out KeyCode _)) return; // already a key, not a pairing
            KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(saved);
            orphaned[keyDefinition] = shortcut.MainKey.ToString();
            KeyModifier modifier = KeyModifier.None;
            // Only one modifier survives: the last recognised one in the shortcut's list. Any
            // other held keys are dropped.
            foreach (KeyCode held in shortcut.Modifiers)
            {
                switch (held)
                {
                    case KeyCode.RightShift: case KeyCode.LeftShift: modifier = KeyModifier.Shift; break;
                    case KeyCode.RightControl: case KeyCode.LeftControl: modifier = KeyModifier.Ctrl; break;
                    case KeyCode.RightAlt: case KeyCode.LeftAlt: modifier = KeyModifier.Alt; break;
                }
            }
            if (!orphaned.ContainsKey(modifierDefinition)) orphaned[modifierDefinition] = modifier.ToString();
        }

        private static readonly System.Collections.Generic.List<KeyBinding> All = new System.Collections.Generic.List<KeyBinding>();
    }
}
