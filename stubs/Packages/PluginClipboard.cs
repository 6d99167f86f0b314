// Stand-in for the Plugin.Clipboard package (not served by any registry): the system clipboard.
// It keeps the text; it does not raise the app's IClipboardManager.OnChanged (that is the
// hardware scanner's path).
namespace Plugin.Clipboard
{
    public static class CrossClipboard
    {
        public static Clipboard Current { get; } = new Clipboard();
    }

    public class Clipboard
    {
        public string Text { get; private set; }

        public void SetText(string text)
        {
            Text = text;
        }
    }
}
