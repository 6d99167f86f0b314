using GaltaTia.Interfaces;
using Xamarin.Forms;

namespace GaltaTia.Services
{
    /// <summary>
    /// Hands the platform's clipboard to the pages: the hardware scanner delivers its codes through
    /// the clipboard, and the scan pages listen to _clipboardManager.OnChanged.
    /// </summary>
    public class ClipboardService
    {
        public IClipboardManager _clipboardManager;

        public ClipboardService()
        {
            _clipboardManager = DependencyService.Get<IClipboardManager>();
            _clipboardManager.InitClipboard();
        }
    }
}
