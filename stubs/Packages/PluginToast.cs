// Stand-in for the Plugin.Toast package (not served by any registry): a toast is a short message
// on the device screen. Here each message is kept, in order, and written to the console.
using System;
using System.Collections.Generic;

namespace Plugin.Toast
{
    public static class CrossToastPopUp
    {
        public static ToastPopUp Current { get; } = new ToastPopUp();
    }

    public class ToastPopUp
    {
        readonly List<string> messages = new List<string>();

        /// <summary>Every message shown so far, oldest first (a copy).</summary>
        public List<string> Messages
        {
            get { lock (messages) return new List<string>(messages); }
        }

        public void ShowToastMessage(string message)
        {
            lock (messages) messages.Add(message);
            Console.WriteLine("[toast] " + message);
        }
    }
}
