/*
 * Declares clipboard text access, a setup call, and change notification through OnChanged and
 * ClipboardChanged.
 */
using System;

namespace GaltaTia.Interfaces
{
    public interface IClipboardManager
    {
        event EventHandler OnChanged;

        string GetClipboard();

        void InitClipboard();

        void ClipboardChanged(string changedValue);
    }
}
