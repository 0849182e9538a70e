/*
 * Shows a camera barcode scanner that runs only while the page is visible and passes detected
 * barcodes to the injected distributor. Detection batches are throttled to one per second through
 * a shared timestamp. Each raw value goes to the distributor in turn, with a callback that lets it
 * switch the camera. The first value it reports as handled ends processing; otherwise a toast
 * lists every value as invalid.
 */
using BarcodeScanning;
using CommunityToolkit.Maui.Alerts;
using TalriTia;
using PocketTime.Resources;
using PocketTime.UI.BarcodePage;

namespace PocketTime.UserInterface;

public partial class BarcodeScanPage : ContentPage
{
    private readonly BarcodeDistributor _barcodeDistributor;
    /// <summary>
    /// MinValue lets the first detection pass the throttle.
    /// </summary>
    private DateTime _lastBarcodeScan = DateTime.MinValue;

    public BarcodeScanPage(BarcodeDistributor barcodeDistributor)
    {
        InitializeComponent();

        _barcodeDistributor = barcodeDistributor;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BarcodeScanner.CameraEnabled = true;
    }

    protected override void OnDisappearing()
    {
        BarcodeScanner.CameraEnabled = false;
        base.OnDisappearing();
    }

    private async void CameraView_OnDetectionFinished(object sender, OnDetectionFinishedEventArg e)
    {
        // Drops empty batches and any batch within 1000 ms of the last accepted one; a scan at
        // 10:00:00.400 blocks batches until 10:00:01.400.
        if (e.BarcodeResults.Length == 0 || _lastBarcodeScan.AddMilliseconds(1000) > DateTime.UtcNow)
            return;

        Log.Info($"Got Barcode {e.BarcodeResults.Length}");

        // Set before the awaited handling, so batches arriving meanwhile are also throttled.
        _lastBarcodeScan = DateTime.UtcNow;

        foreach (var barcodeResult in e.BarcodeResults)
        {
            Log.Info($"Scanned Barcode: {barcodeResult.DisplayValue} / " +
                     $"format: {barcodeResult.BarcodeFormat} / type: {barcodeResult.BarcodeType} / ");

            try
            {
                //Handles the Barcode and performs the appropriate actions
                var handled = await _barcodeDistributor.HandleBarcode(barcodeResult.RawValue, state =>
                {
                    BarcodeScanner.CameraEnabled = state;
                });

                // Returning here skips the remaining results and the invalid-barcode toast.
                if (handled)
                    return;
            }
            catch (Exception exception)
            {
                // The failure is only logged, so the loop moves on to the next result.
                Log.Error("Could not send barcode to the calling page.");
                Log.Error(exception);
            }
        }

        // Reached only when no result was handled, including when every call threw.
        await ShowToast($"{LangRes.AlertBarcodeInvalid}: " + string.Join("; ", e.BarcodeResults.Select(x => x.RawValue)));
    }

    private static async Task ShowToast(string text)
    {
        await Toast.Make(text).Show();
    }

    private void ButtonToggleFlash(object sender, EventArgs e)
    {
        if (BarcodeScanner.TorchOn)
        {
            BarcodeScanner.TorchOn = false;
            return;
        }

        BarcodeScanner.TorchOn = true;
    }

    private void ButtonBackClicked(object? sender, EventArgs e)
    {
        // The triple-slash Shell route navigates absolutely rather than pushing onto the stack.
        Dispatcher.Dispatch(async () => { await Shell.Current.GoToAsync("///Erfassung"); });
    }
}
