using System;

namespace GaltaTia.Interfaces
{
    /// <summary>
    /// Raised by IClipboardManager.OnChanged: the new clipboard value, a code from the hardware scanner.
    /// </summary>
    public class ClipboardChangedEvent : EventArgs
    {
        public ClipboardChangedEvent(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
