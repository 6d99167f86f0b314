using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GaltaTia.Interfaces;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace GaltaTia.Services
{
    /// <summary>
    /// Scans a barcode with the camera: pushes the camera scanner page and, after a read, pops it
    /// and, once the page that asked has appeared again, hands it the text on the UI thread.
    /// </summary>
    public static class ScannerService
    {
        public static async Task StartScanning(INavigation navigation, string page, Action<string, string, bool> onScanned)
        {
            if (!DependencyService.Get<IPermissionManager>().RequestCameraPermission())
            {
                return;
            }

            var options = new MobileBarcodeScanningOptions
            {
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.CODE_128 }
            };
            var scannerPage = new ZXingScannerPage(options);
            scannerPage.OnScanResult += (result) =>
            {
                scannerPage.IsScanning = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Set before the pop, so the page that reappears leaves its focus to the
                    // scanned result.
                    UtilityService.scannedfromcamera = true;
                    await navigation.PopAsync(false);
                    // Handed on after the page below has appeared again, as on a device.
                    Device.BeginInvokeOnMainThread(() => onScanned(result.Text, page, true));
                });
            };
            scannerPage.IsScanning = true;
            await navigation.PushAsync(scannerPage, false);
        }
    }
}
