/*
 * Bit flags for hotkey modifiers that are combined with OR, e.g. Ctrl | Shift gives 6.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using wellevia.Interfaces;

namespace wellevia.Services
{
    /// <summary>
    /// The values equal the Win32 RegisterHotKey MOD_ constants, with NoRepeat at 0x4000.
    /// </summary>
    [Flags]
    enum KeyModifier
    {
        None = 0,
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        Win = 8,
        NoRepeat = 0x4000
    }
}
