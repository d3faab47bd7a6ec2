/*
 * Turns a BepInEx keyboard shortcut into text: modifiers in their stored order, then the main key,
 * joined with " + ". Left modifiers get bare names and right ones a "Right" prefix, so LeftControl
 * with K gives "Ctrl + K".
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace Cofferforge
{
    internal static class ShortcutLabel
    {
        internal static string Format(KeyboardShortcut shortcut)
        {
            var parts = new List<string>();
            foreach (var modifier in shortcut.Modifiers)
                parts.Add(KeyName(modifier));
            parts.Add(KeyName(shortcut.MainKey));
            return string.Join(" + ", parts);
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift: return "Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftControl: return "Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftAlt: return "Alt";
                case KeyCode.RightAlt: return "Right Alt";
                // Other keys use their KeyCode name.
                default: return key.ToString();
            }
        }
    }
}
