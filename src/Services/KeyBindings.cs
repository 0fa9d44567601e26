/*
 * Keeps the list of bindable controller controls with their default keys and writes the user's
 * choice to keymap.txt. Effective merges AppSettings.KeyBindings with the defaults into two slots
 * per control. WriteFile turns those slots into Control=Key lines and ends with the clamped mouse
 * sensitivity. FromKey and FromMouse turn WPF input into the stored key names, and Display turns
 * stored names into on-screen text. The class only reads its tables; the stored map lives in the
 * settings passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Keyboard remapping and mouse look, written as keymap.txt for the hook DLL:
    ///   Control=Key             one line per bound key, up to two keys per control
    ///   MouseSensitivity=1.0    clamped to [0.1, 5.0]
    /// </summary>
    public static class KeyBindings
    {
        public const int KeyboardControllerIndex = 5;
        /// <summary>
        /// Written inside the directory passed to WriteFile.
        /// </summary>
        public const string FileName = "keymap.txt";

        /// <summary>
        /// Control is both the dictionary key and the left side of each keymap line. Defaults may
        /// be empty, as for the camera controls, which start unbound.
        /// </summary>
        public sealed class Action
        {
            public Action(string control, string label, params string[] defaults)
            {
                Control = control;
                Label = label;
                Defaults = defaults;
            }

            public string Control { get; }
            public string Label { get; }
            public string[] Defaults { get; }
        }

        // Reserved keys stay at their own behavior and cannot be taken.
        private static readonly HashSet<Key> Reserved = new HashSet<Key>
        {
            Key.F1, Key.F2, Key.F6, Key.F7, Key.F8, Key.F11
        };

        /// <summary>
        /// The bindable controls with their labels and default keys.
        /// </summary>
        public static readonly Action[] Actions =
        {
            new Action("LeftStickUp",    "Move forward",                   "W"),
            new Action("LeftStickDown",  "Move back",                      "S"),
            new Action("LeftStickLeft",  "Move left",                      "A"),
            new Action("LeftStickRight", "Move right",                     "D"),

            new Action("Cross",          "Jump / hover, confirm (✕)",      "Space", "Return"),
            new Action("Square",         "Punch / spin, interact (□)",     "Mouse:Left"),
            new Action("L2",             "Left hand: frog punch, monkey grab (L2)", "Q"),
            new Action("R2",             "Right hand: frog punch, monkey grab, boost (R2)", "E"),
            new Action("Triangle",       "Call the bots (△)",              "F"),
            new Action("Circle",         "Back (○)",                       "Left Ctrl", "Backspace"),
            new Action("Options",        "Pause menu (Options)",           "Escape", "Tab"),

            new Action("Up",             "D-pad up",                       "Up"),
            new Action("Down",           "D-pad down, dance",              "Down", "G"),
            new Action("Left",           "D-pad left",                     "Left"),
            new Action("Right",          "D-pad right",                    "Right"),

            new Action("L1",             "L1",                             "Z"),
            new Action("R1",             "R1",                             "C"),
            new Action("L3",             "L3 (left stick press)",          "Left Shift"),
            new Action("R3",             "R3 (right stick press)",         "Mouse:Middle"),
            new Action("TouchPad",       "Touchpad press",                 "T"),
            new Action("RightStickUp",    "Camera up (the mouse moves the camera too)"),
            new Action("RightStickDown",  "Camera down"),
            new Action("RightStickLeft",  "Camera left"),
            new Action("RightStickRight", "Camera right"),
            new Action("GyroToggle",      "Tilt with the camera keys (toggle)")
        };

        /// <summary>Effective bindings for editing: the stored map, or the defaults when none is stored.</summary>
        public static Dictionary<string, string[]> Effective(AppSettings settings)
        {
            // Every control in Actions gets an entry, even when nothing is stored for it.
            var result = new Dictionary<string, string[]>();
            foreach (Action action in Actions)
            {
                var pair = new string[2];
                string[] stored;
                // A null map means nothing was ever saved, so the defaults apply. Once a map
                // exists, a control that is missing or mapped to null gets no keys instead of its
                // defaults, so a cleared binding stays cleared.
                string[] source = settings.KeyBindings != null
                    ? settings.KeyBindings.TryGetValue(action.Control, out stored) && stored != null
                        ? stored
                        : Array.Empty<string>()
                    : action.Defaults;

                // Always exactly two slots: keys past the second are dropped and empty strings
                // become null, so {"Space"} becomes {"Space", null}.
                for (int i = 0; i < pair.Length; i++)
                {
                    pair[i] = i < source.Length && !string.IsNullOrEmpty(source[i]) ? source[i] : null;
                }
                result[action.Control] = pair;
            }
            return result;
        }

        public static void WriteFile(string runHybridPath, AppSettings settings)
        {
            var lines = new List<string>
            {
                "# Written by AstroHybrid.exe (Controller page); changes here are overwritten at launch."
            };

            // Uses Effective, so the defaults are written when no map is stored. Null slots are
            // skipped, so an unbound control writes no line.
            foreach (var binding in Effective(settings))
            {
                string[] keys = binding.Value;
                foreach (string key in keys.Where(k => k != null))
                {
                    lines.Add(binding.Key + "=" + key);
                }
            }
            // InvariantCulture keeps a dot as the decimal mark in every locale. "0.0#" writes one
            // or two decimals, so 3 becomes "3.0" and 1.25 stays "1.25".
            lines.Add("MouseSensitivity=" + ClampSensitivity(settings.MouseSensitivity)
                .ToString("0.0#", CultureInfo.InvariantCulture));

            // WriteAllLines replaces any existing file.
            File.WriteAllLines(Path.Combine(runHybridPath, FileName), lines);
        }

        /// <summary>
        /// NaN needs its own check because Math.Max and Math.Min pass NaN through; infinities clamp
        /// to 0.1 or 5.0.
        /// </summary>
        public static double ClampSensitivity(double value) =>
            double.IsNaN(value) ? 1.0 : Math.Max(0.1, Math.Min(5.0, value));

        /// <summary>Name of a key the binder can record, or null for one it will not take.</summary>
        public static string FromKey(Key key)
        {
            // Checked first, so F1, F2, F6, F7, F8 and F11 return null even though they fall in
            // the F-key range below.
            if (Reserved.Contains(key)) return null;

            // These range checks rely on the letter, digit, numpad and F-key members of Key being
            // consecutive.
            if (key >= Key.A && key <= Key.Z) return key.ToString();
            // The top-row digits give the bare numbers "0" to "9".
            if (key >= Key.D0 && key <= Key.D9) return ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture);
            // Numpad keys are named "Keypad 0" to "Keypad 9", so they stay separate from the
            // top-row digits.
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return "Keypad " + ((int)key - (int)Key.NumPad0);
            if (key >= Key.F1 && key <= Key.F12) return "F" + ((int)key - (int)Key.F1 + 1);

            switch (key)
            {
                case Key.Space: return "Space";
                case Key.Return: return "Return";
                case Key.Escape: return "Escape";
                case Key.Tab: return "Tab";
                case Key.Back: return "Backspace";
                case Key.Up: return "Up";
                case Key.Down: return "Down";
                case Key.Left: return "Left";
                case Key.Right: return "Right";
                // Right-hand modifiers record under the left-hand names, so either Shift, Ctrl or
                // Alt key binds the same entry.
                case Key.LeftShift:
                case Key.RightShift: return "Left Shift";
                case Key.LeftCtrl:
                case Key.RightCtrl: return "Left Ctrl";
                case Key.LeftAlt:
                case Key.RightAlt: return "Left Alt";
                case Key.CapsLock: return "CapsLock";
                case Key.Insert: return "Insert";
                case Key.Delete: return "Delete";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.PageUp: return "PageUp";
                case Key.PageDown: return "PageDown";
                // Any other key cannot be recorded.
                default: return null;
            }
        }

        public static string FromMouse(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left: return "Mouse:Left";
                case MouseButton.Right: return "Mouse:Right";
                case MouseButton.Middle: return "Mouse:Middle";
                case MouseButton.XButton1: return "Mouse:X1";
                case MouseButton.XButton2: return "Mouse:X2";
                // Other buttons cannot be recorded.
                default: return null;
            }
        }

        public static string Display(string key)
        {
            switch (key)
            {
                // Null is an empty slot and shows as a dash.
                case null: return "—";
                case "Mouse:Left": return "Left click";
                case "Mouse:Right": return "Right click";
                case "Mouse:Middle": return "Middle click";
                case "Mouse:X1": return "Mouse back";
                case "Mouse:X2": return "Mouse forward";
                case "Return": return "Enter";
                case "Escape": return "Esc";
                case "Left Ctrl": return "Ctrl";
                case "Left Shift": return "Shift";
                case "Left Alt": return "Alt";
                case "Up": return "↑";
                case "Down": return "↓";
                case "Left": return "←";
                case "Right": return "→";
                // Other names, such as letters, "F5" or "Keypad 3", are shown as stored.
                default: return key;
            }
        }
    }
}
