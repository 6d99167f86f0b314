// Stand-in for the ZXing.Net.Mobile and ZXing.Net.Mobile.Forms packages (not served for this
// platform): the camera scanner page. A camera is a device and is not rebuilt: the text that the
// camera would read is handed in by the start or a test through Scan, and the page raises
// OnScanResult with a real ZXing.Result, as the camera page does after a read.
using ZXing;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public System.Collections.Generic.List<BarcodeFormat> PossibleFormats { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : Xamarin.Forms.ContentPage
    {
        public ZXingScannerPage(MobileBarcodeScanningOptions options = null)
        {
            Options = options ?? new MobileBarcodeScanningOptions();
            Title = "Scannen";
        }

        public MobileBarcodeScanningOptions Options { get; }

        public bool IsScanning { get; set; }

        public event ScanResultDelegate OnScanResult;

        /// <summary>The camera reads <paramref name="text"/>.</summary>
        public void Scan(string text)
        {
            if (!IsScanning) return;
            var format = Options.PossibleFormats != null && Options.PossibleFormats.Count > 0
                ? Options.PossibleFormats[0] : BarcodeFormat.EAN_13;
            OnScanResult?.Invoke(new Result(text, null, null, format));
        }
    }
}
