/*
 * Contract for hotkeys named by strings, with a Keys map from string to int, register and
 * unregister calls, and an event carrying a string.
 */
using System;
using System.Collections.Generic;

namespace wellevia.Interfaces
{
    interface IHotKeysService
    {
        Dictionary<string, int> Keys { get; }
        void Register(string hotKeyString);
        void Unregister(string hotKeyString);
        void UnregisterAll();
        event EventHandler<string> HotKeyPressed;
    }
}
