/*
 * Routes a scanned string by parsing it into a time barcode. A valid barcode either runs its
 * command against the presence, overview and entry view models or opens the entry edit page with
 * the barcode as a navigation parameter. The optional callback lets the caller turn detection off
 * with false while a code is handled and back on with true when a command is refused. Navigation
 * is posted to the main thread and is not awaited.
 */
using CommunityToolkit.Maui.Alerts;
using TalriTia;
using TalriTia.Barcode;
using TalriTia.Maui.Dialogs;
using PocketTime.Resources;
using PocketTime.UserInterface;

namespace PocketTime.UI.BarcodePage;

public class BarcodeDistributor
{
    private readonly ViewModelOverview _viewModelOverview;
    private readonly ViewModelPresenceToday _viewModelPresence;
    private readonly ViewModelErfassungToday _viewModelErfassung;
    private readonly IMauiDialogService _dialogService;

    public BarcodeDistributor(ViewModelOverview viewModelOverview, ViewModelPresenceToday viewModelPresence, ViewModelErfassungToday viewModelErfassung, IMauiDialogService dialogService)
    {
        _viewModelOverview = viewModelOverview;
        _viewModelPresence = viewModelPresence;
        _viewModelErfassung = viewModelErfassung;
        _dialogService = dialogService;
    }
    
    /// <summary>
    /// Returns true for every valid barcode, even when its command is refused. Returns false when
    /// parsing fails or the barcode is not valid, and in that case the callback is not called.
    /// </summary>
    public async Task<bool> HandleBarcode(string candidate, Action<bool>? changeDetectionState = null)
    {
        var barcode = ParseBarcode(candidate);
        if (barcode != null && barcode.IsValidForPT2())
        {
            // Detection is switched off before any command or navigation starts.
            changeDetectionState?.Invoke(false);
            Log.logger.Info($"Got valid Barcode {barcode}");
            if (barcode.Command != BarcodeCommand.None)
            {
                await HandleCommand(barcode.Command, changeDetectionState);
                
            }
            else
            {
                // The page change is only queued, so this method returns true before the edit page
                // opens.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Shell.Current.GoToAsync($"///Erfassung/EditErfassungPage", new Dictionary<string, object>
                    {
                        ["Barcode"] = barcode
                    });
                });
            }

            return true;
        }

        return false;
    }

    private async Task HandleCommand(BarcodeCommand command, Action<bool>? changeDetectionState)
    {
        // Kommen is accepted only without an open presence entry and Gehen only with one, and both
        // need no active pause. Both pass the current time to the same Presence call. Pause and
        // Ende have no preconditions here.
        if (command == BarcodeCommand.Kommen &&
            _viewModelPresence.HasOpenEntity == false &&
            _viewModelOverview.PauseIsActive == false)
        {
            await _viewModelOverview.Presence(DateTime.Now, false);
        }
        else if (command == BarcodeCommand.Gehen &&
                 _viewModelPresence.HasOpenEntity &&
                 _viewModelOverview.PauseIsActive == false)
        {
            await _viewModelOverview.Presence(DateTime.Now, false);
        }
        else if(command == BarcodeCommand.Pause)
        {
            await _viewModelOverview.Pause();
        }
        else if(command == BarcodeCommand.Ende)
        {
            await _viewModelErfassung.EndOpenErfassung();
        }
        else
        {
            // A refused command shows a toast, turns detection back on and skips the navigation
            // below.
            await NotifyAboutNotAllowedCommand();
            changeDetectionState?.Invoke(true);
            return;
        }
        
        changeDetectionState?.Invoke(false);
        MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Shell.Current.GoToAsync($"///Erfassung");
            }
        );
    }

    private static async Task NotifyAboutNotAllowedCommand()
    {
        var toast = Toast.Make(LangRes.AlertBarcodeCommandNotAllowed, CommunityToolkit.Maui.Core.ToastDuration.Short, 14);
        await toast.Show();
    }

    /// <summary>
    /// Parse exceptions are logged as warnings and turned into null, so the caller treats an
    /// unreadable string as an ordinary rejection.
    /// </summary>
    private static TimeBarcode? ParseBarcode(string barcode)
    {
        try
        {
            var parsedBarcode =TimeBarcode.ParseBarcode(barcode);
            return parsedBarcode;
        }
        catch (Exception e)
        {
            Log.logger.Warn(e.Message);
        }

        return null;
    }
}
