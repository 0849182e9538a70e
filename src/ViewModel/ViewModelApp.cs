/*
 * Controls which app-level pages are visible and runs the app update flow. The visibility flags
 * are ObservableProperty fields, set on the main thread from user permissions, the logged-in LPE
 * id, camera permission and terminal settings. They are set once at construction and again
 * whenever a PermissionsChangedMessage or TerminalSettingsChanged arrives through the
 * weak-reference messenger. CheckForUpdate asks the updater service for a newer version,
 * HandleUpdate decides whether to ask the user or install at once, and InstallUpdate downloads,
 * extracts and starts the installer before the app quits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia.Maui.Dialogs;
using TalriTia.Update;
using System.Diagnostics;
using TalriTia.FileAndFolders;
using TalriTia.Windows;
using TalriTia.ZipTools;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using System.IO;

namespace PocketTime.ViewModel;

/// <summary>
/// app level ViewModel
/// </summary>
// ReSharper disable once PartialTypeWithSinglePart
public partial class ViewModelApp : ObservableObject, IRecipient<PermissionsChangedMessage>, IRecipient<TerminalSettingsChanged>
{
    public static string UpdaterUrl => $"{Constants.RestApiUrl}/";
    private const int _proId = 84;
    private readonly ActiveUserPermissions _permissions;
    private readonly IMandant _mandant;
    private readonly IMauiDialogService _dialogService;
    private readonly IAppSettings _appSettings;
    private readonly IUpdaterService _updaterService;
    [ObservableProperty] private bool _teamSelectionVisible;

    [ObservableProperty]
    private bool _barcodePageVisible;
    
    [ObservableProperty]
    private bool _helpPageVisible;
    
    [ObservableProperty]
    private bool _terminalPageVisible;
    /// <summary>
    /// Set for the whole of CheckForUpdate, so a second call made while a check is running returns
    /// at once.
    /// </summary>
    private bool _updateInProgress;

    public ViewModelApp(ActiveUserPermissions permissions, IMandant mandant, IMauiDialogService dialogService, IAppSettings appSettings, IUpdaterService updaterService)
    {
        // start receiving messages
        WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<TerminalSettingsChanged>(this);
        
        _permissions = permissions;
        _mandant = mandant;
        _dialogService = dialogService;
        _appSettings = appSettings;
        _updaterService = updaterService;

        SetTeamSelectionVisibility();
        
        // Not awaited, so the constructor returns at once while UpdateTerminalVisibility polls for
        // the settings manager.
        Task.Run(async () => { await UpdateTerminalVisibility(); });
    }

    private async Task UpdateTerminalVisibility()
    {
        // Polls every 100 ms for as long as it takes; IsTerminalActive is queried only after
        // SqLiteAppSettings reports that it is initialized.
        while (!SqLiteAppSettings.AppSettingsManagerInitialized)
        {
            await Task.Delay(100);
        }
        MainThread.BeginInvokeOnMainThread(async void () =>
        {
            TerminalPageVisible = await _appSettings.IsTerminalActive();
        });
    }

    private void SetTeamSelectionVisibility()
    {
        MainThread.BeginInvokeOnMainThread(async void () =>
        {
            // The camera permission is only checked here, never requested. The barcode page shows
            // only when the LPE id is non-zero and camera access is granted.
            var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();

            TeamSelectionVisible = _permissions.IsTeamEnabled;
            BarcodePageVisible = _mandant.LoggedInLpeId != 0 && cameraStatus == PermissionStatus.Granted;
            HelpPageVisible = _permissions.PreviewFeaturesEnabled;
        });
    }

    internal async Task CheckForUpdate()
    {
        if (_updateInProgress)
        {
            return;
        }
        _updateInProgress = true;
        // The mandant id goes in Param0 and is sent with the cleaned app version to
        // GetLatestVersion.
        var updateInfo = new UpdateInfo
        {
            ProId = _proId,
            CurrentVersion = AssemblyInformation.CleanVersion(AppInfo.Current.VersionString),
            Param0 = _mandant.MandantId.ToString(),
            AutoUpdateSelector = 0
        };
        try
        {
            var versionCloud = await _updaterService.GetLatestVersion(updateInfo);
            // A null result ends the check with no dialog; the finally block still clears
            // _updateInProgress.
            if (versionCloud == null)
            {
                return;
            }
            await HandleUpdate(updateInfo, versionCloud);
        }
        catch (Exception e)
        {
            // Any failure in lookup, download, extraction or launch is logged and swallowed here,
            // so callers never see an exception.
            global::TalriTia.Log.Error(e);
        }
        finally
        {
            _updateInProgress = false;
        }
    }

    private async Task HandleUpdate(UpdateInfo updateInfo, VersionCloud newVersion)
    {
        // The user is asked only when the version is flagged NoAutoUpdate; any other option skips
        // the question and goes to the else-if branch. For example, NoAutoUpdate followed by "No"
        // reaches the else branch, which only logs.
        var update = newVersion.Ver_Autoupdate == AutoUpdateOption.NoAutoUpdate;
        if (update)
        {
            update = await _dialogService.DisplayAlertYesNo(Resources.LangRes.MessageTitleUpdateAvailable,
                Resources.LangRes.MessageUpdateAvailable, Resources.LangRes.Yes, Resources.LangRes.No);
        }

        Task taskMsg;
        if (update)
        {
            // This dialog is started but not awaited, so the download and install run while it is
            // open; the app quits only after both have finished.
            taskMsg = _dialogService.DisplayAlert(Resources.LangRes.Info, Resources.LangRes.MessageUpdateDownload, Resources.LangRes.OK);
            global::TalriTia.Log.Info(@"install update from version " + updateInfo.CurrentVersion + " to " + newVersion.Ver_Name);
            await InstallUpdate(updateInfo);
            await taskMsg;
            Application.Current?.Quit();
        }
        else if (newVersion.Ver_Autoupdate != AutoUpdateOption.NoAutoUpdate)
        {
            // Here the install starts first and both dialogs are shown one after the other while
            // it runs; the 2000 ms delay comes after the install has finished.
            taskMsg = InstallUpdate(updateInfo);
            global::TalriTia.Log.Info(@"install update from version " + updateInfo.CurrentVersion + " to " + newVersion.Ver_Name);
            await _dialogService.DisplayAlert(Resources.LangRes.MessageTitleUpdateAvailable, Resources.LangRes.MessageFastUpdateAvailable, Resources.LangRes.OK);
            await _dialogService.DisplayAlert(Resources.LangRes.Info, Resources.LangRes.MessageUpdateDownload, Resources.LangRes.OK);
            await taskMsg;
            await Task.Delay(2000);
            Application.Current?.Quit();
        }
        else
        {
            global::TalriTia.Log.Info(@"user decided to not install the update");
        }
    }

    private async Task InstallUpdate(UpdateInfo updateInfo)
    {
        var pathFile = await _updaterService.DownloadAndCheckUpdate(updateInfo, msg => global::TalriTia.Log.Trace(msg));
        global::TalriTia.Log.Info(@"download finished to " + pathFile);

        var downloadDir = Path.GetTempPath();

        // extract exe
        ZipTools.ExtractZipFileToDirectory(pathFile, downloadDir, true);
        var zipFileName = Path.GetFileName(pathFile);
        // The executable is expected in the temp folder under the zip's name minus its last
        // extension, so a download named Setup.exe.zip gives <temp>/Setup.exe.
        var pathFileExe = Path.Combine(downloadDir, Path.GetFileNameWithoutExtension(zipFileName));
        global::TalriTia.Log.Info(@"extracting finished: " + pathFileExe);

        // start exe
        await ExecuteExe.ExecuteCommandAsync(pathFileExe);
    }

    public void Receive(PermissionsChangedMessage message)
    {
        SetTeamSelectionVisibility();
    }

    /// <summary>
    /// Declared async void to fit the void-returning IRecipient signature, so the messenger does
    /// not wait for the terminal flag to be refreshed.
    /// </summary>
    public async void Receive(TerminalSettingsChanged message)
    {
        await UpdateTerminalVisibility();
    }
}
