/*
 * Registers system-wide key combinations written as text, such as "Ctrl+Shift+A", and raises
 * HotKeyPressed with that same text when the combination is pressed. Register parses the text into
 * a HotKey, derives an id from it and registers the key without a window handle. Each hot key
 * therefore belongs to the calling thread's message queue, which is the queue the
 * ComponentDispatcher filter watches. The filter maps incoming ids back through the shared list of
 * registered keys. Unregister and UnregisterAll release ids, and only UnregisterAll detaches the
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;

using wellevia.Interfaces;

namespace wellevia.Services
{
    internal class HotKeysService : IHotKeysService
    {
        #region P/Invoke

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        #endregion

        public event EventHandler<string> HotKeyPressed;

        /// <summary>
        /// Maps display names to WPF Key enum values. GetHotKeyFromString looks up the part after
        /// the last '+' here, exactly and case-sensitively, and casts the value to Key. The "Num +
        /// " entry includes a trailing space, which the parser supplies itself.
        /// </summary>
        public Dictionary<string, int> Keys { get; } = new Dictionary<string, int>()
        {
            {"None", 0},
            {"Backspace", 2},
            {"Tab", 3},
            {"Enter", 6},
            {"Esc", 13},
            {"Space", 18},
            {"Page Up", 19},
            {"Page Down", 20},
            {"End", 21},
            {"Home", 22},
            {"Left", 23},
            {"Up", 24},
            {"Right", 25},
            {"Down", 26},
            {"Insert", 31},
            {"Delete", 32},

            {"0", 34},
            {"1", 35},
            {"2", 36},
            {"3", 37},
            {"4", 38},
            {"5", 39},
            {"6", 40},
            {"7", 41},
            {"8", 42},
            {"9", 43},

            {"A", 44},
            {"B", 45},
            {"C", 46},
            {"D", 47},
            {"E", 48},
            {"F", 49},
            {"G", 50},
            {"H", 51},
            {"I", 52},
            {"J", 53},
            {"K", 54},
            {"L", 55},
            {"M", 56},
            {"N", 57},
            {"O", 58},
            {"P", 59},
            {"Q", 60},
            {"R", 61},
            {"S", 62},
            {"T", 63},
            {"U", 64},
            {"V", 65},
            {"W", 66},
            {"X", 67},
            {"Y", 68},
            {"Z", 69},

            {"Num 0", 74},
            {"Num 1", 75},
            {"Num 2", 76},
            {"Num 3", 77},
            {"Num 4", 78},
            {"Num 5", 79},
            {"Num 6", 80},
            {"Num 7", 81},
            {"Num 8", 82},
            {"Num 9", 83},
            {"Num *", 84},
            {"Num + ", 85},
            {"Num -", 87},
            {"Num .", 88},
            {"Num /", 89},

            {"F1", 90},
            {"F2", 91},
            {"F3", 92},
            {"F4", 93},
            {"F5", 94},
            {"F6", 95},
            {"F7", 96},
            {"F8", 97},
            {"F9", 98},
            {"F10", 99},
            {"F11", 100},
            {"F12", 101},

            {";", 140},
            {"=", 141},
            {",", 142},
            {"-", 143},
            {".", 144},
            {"/", 145},
            {"`", 146},
            {"[", 149},
            {"\\", 150},
            {"]", 151},
            {"'", 152}
        };

        /// <summary>
        /// Holds every hot key that Register has passed to RegisterHotKey. The list turns reported
        /// ids back into strings and tells UnregisterAll what to release.
        /// </summary>
        private Collection<HotKey> _registeredHotKeys = new Collection<HotKey>();

        protected virtual void OnHotKeyPressed(string hotKeyString)
        {
            HotKeyPressed?.Invoke(this, hotKeyString);
        }

        /// <summary>
        /// Text that is blank, has no Alt, Shift or Ctrl, or names an unknown key is ignored
        /// without raising any error.
        /// </summary>
        public void Register(string hotKeyString)
        {
            if (string.IsNullOrWhiteSpace(hotKeyString))
            {
                return;
            }

            var hotKey = GetHotKeyFromString(hotKeyString);
            if (hotKey == null)
            {
                return;
            }

            var key = KeyInterop.VirtualKeyFromKey(hotKey.Key);

            // Places the modifier flags above the 16-bit virtual key, so each combination gets its
            // own id. For a virtual key of 65 and a modifier value of 3, the id is 65 + 3 × 65536
            // = 196673.
            hotKey.Id = key + ((int) hotKey.KeyModifier * 0x10000);
            RegisterHotKey(IntPtr.Zero, hotKey.Id, (uint) hotKey.KeyModifier, (uint) key);

            // Removing the handler before adding it keeps exactly one filter subscription, however
            // many keys are registered.
            ComponentDispatcher.ThreadFilterMessage -= OnHotKeyPressed;
            ComponentDispatcher.ThreadFilterMessage += OnHotKeyPressed;
            _registeredHotKeys.Add(hotKey);
        }

        /// <summary>
        /// Matches on the exact original string, so "Shift+Ctrl+A" does not release a key
        /// registered as "Ctrl+Shift+A". The filter stays attached even when the list becomes
        /// empty.
        /// </summary>
        public void Unregister(string hotKeyString)
        {
            if (string.IsNullOrWhiteSpace(hotKeyString))
            {
                return;
            }

            var hotKey = _registeredHotKeys.FirstOrDefault(x => x.HotKeyString == hotKeyString);

            if (hotKey == null)
            {
                return;
            }

            UnregisterHotKey(IntPtr.Zero, hotKey.Id);
            _registeredHotKeys.Remove(hotKey);
        }

        /// <summary>
        /// Releases every id, empties the list and detaches the filter. Register must run again
        /// before any event can fire.
        /// </summary>
        public void UnregisterAll()
        {
            foreach (var hotKey in _registeredHotKeys)
            {
                UnregisterHotKey(IntPtr.Zero, hotKey.Id);
            }

            _registeredHotKeys.Clear();
            ComponentDispatcher.ThreadFilterMessage -= OnHotKeyPressed;
        }

        /// <summary>
        /// Runs for every message on the thread's queue. Only the one message id checked below is
        /// treated as a hot key, and its wParam carries the id chosen in Register.
        /// </summary>
        private void OnHotKeyPressed(ref MSG msg, ref bool handled)
        {
            if (handled)
            {
                return;
            }

            if (msg.message != 786)
            {
                return;
            }

            var id = (int) msg.wParam;
            var hotKey = _registeredHotKeys.FirstOrDefault(x => x.Id == id);

            if (hotKey != null)
            {
                OnHotKeyPressed(hotKey.HotKeyString);
            }

            // Marks the message handled even when its id is not in the list, so later filters do
            // not see it.
            handled = true;
        }

        private HotKey GetHotKeyFromString(string hotKeyString)
        {
            // A modifier is required, so a bare key such as "A" yields null and is never
            // registered.
            var modifierKey = GetKeyModifier(hotKeyString);

            if (modifierKey == KeyModifier.None)
            {
                return null;
            }

            // "Ctrl+Num +" splits into "Ctrl", "Num " and an empty last part, and "Ctrl+Num + "
            // ends with the full name. Both cases end up with the key "Num + ".
            var key = hotKeyString.Split('+').Last();
            if (string.IsNullOrEmpty(key) || hotKeyString.EndsWith("Num + "))
            {
                key = "Num + ";
            }

            if (Keys.TryGetValue(key, out var value))
            {
                return new HotKey {KeyModifier = modifierKey, Key = (Key) value, HotKeyString = hotKeyString};
            }

            return null;
        }

        /// <summary>
        /// Uses case-sensitive substring tests anywhere in the text, so the order of modifiers does
        /// not matter. The flags are combined with bitwise OR.
        /// </summary>
        private static KeyModifier GetKeyModifier(string input)
        {
            var result = KeyModifier.None;

            if (input.Contains("Alt"))
            {
                result |= KeyModifier.Alt;
            }

            if (input.Contains("Shift"))
            {
                result |= KeyModifier.Shift;
            }

            if (input.Contains("Ctrl"))
            {
                result |= KeyModifier.Ctrl;
            }

            return result;
        }
    }

    /// <summary>
    /// Holds the parsed form of one hot key string. Id is set by Register and is the value reported
    /// back in the message's wParam.
    /// </summary>
    internal class HotKey
    {
        public Key Key { get; set; }
        public KeyModifier KeyModifier { get; set; }
        public string HotKeyString { get; set; }
        public int Id { get; set; }
    }
}
