/*
 * Code-behind for a MAUI page that places an injected expander view in its grid and hands entry
 * creation, view switching and date navigation to its view model. On each appearance it refreshes
 * the view model, sends the user to the login route if no user id is set, and resumes the terminal
 * auto-lock check. That check is paused again on disappearing. A barcode editor collects input,
 * and text ending in a line break is trimmed, passed to the barcode distributor and then cleared.
 * The time filter action sheet builds its labels from the list view model's current filter and
 * grouping, and the chosen label is parsed back into a target view.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using TalriTia;
using TalriTia.Maui.Dialogs;
using Microsoft.Maui.Graphics;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using PocketTime.UI.BarcodePage;
using PocketTime.UserInterface;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PocketTime.UserInterface;

public partial class ErfassungPage : ContentPage
{
    private readonly IMandant _sqLiteMandant;
    /// <summary>
    /// Only the first appearance waits 3 seconds before the login redirect; every later appearance
    /// redirects at once.
    /// </summary>
    private bool _isFirstAppearance = true;
    private readonly IMauiDialogService _dialogService;
    private readonly ViewModelErfassungList _viewModelErfassungList;
    private readonly ActiveUserPermissions _permissions;
    private readonly TerminalAutoLock _terminalAutoLock;
    private readonly BarcodeDistributor _barcodeDistributor;
    private readonly ViewModelErfassungPage _viewModel;
    /// <summary>
    /// Row index in GridMain that receives the injected expander view.
    /// </summary>
    private const int RowExpanderView = 6;

    public ErfassungPage(IMandant sqLiteMandant, ViewModelErfassungPage vm, ErfassungExpanderView erfassungExpanderView, IMauiDialogService dialogService, ViewModelErfassungList viewModelErfassungList, ActiveUserPermissions permissions, IRepositoryFactory repositoryFactory, ActiveUserPermissions activeUserPermissions, TerminalAutoLock terminalAutoLock, BarcodeDistributor barcodeDistributor)
    {
        InitializeComponent();

        // Added after InitializeComponent, because GridMain exists only once the XAML has loaded.
        GridMain.Add(erfassungExpanderView, 0, RowExpanderView);

        _sqLiteMandant = sqLiteMandant;
        BindingContext = _viewModel = vm;
        _dialogService = dialogService;
        _viewModelErfassungList = viewModelErfassungList;
        _permissions = permissions;
        _terminalAutoLock = terminalAutoLock;
        _barcodeDistributor = barcodeDistributor;
    }


    private void KeyboardShowMenu(object? sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }


    private void KeyboardNewErfassung(object? sender, EventArgs e)
    {
        _viewModel.Erfassung();
    }

    protected override async void OnAppearing()
    {
        _viewModel.ViewOnAppearing();
        await Task.Delay(100); //cannot catch the focus otherwise...

        // Any id of zero or below counts as not logged in.
        if (_sqLiteMandant.LoggedInLpeId <= 0)
        {
            this.Dispatcher.DispatchDelayed(_isFirstAppearance ? TimeSpan.FromSeconds(3) : TimeSpan.Zero, async () =>
            {
                // The id is checked again inside the delayed callback, so a login that completes
                // during the 3-second wait cancels the redirect.
                if (_sqLiteMandant.LoggedInLpeId <= 0)
                {
                    await Shell.Current.GoToAsync("///LoginPage");
                }
            });
        }

        _isFirstAppearance = false;
        // Resumed here and paused in OnDisappearing, so the auto-lock check runs only while this
        // page is shown.
        _terminalAutoLock.ResumeCheck();

        // Only on Windows is the barcode editor focused and emptied on appearance.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            EditorBarcode.Focus();
            EditorBarcode.Text = "";
        }
    }

    protected override void OnDisappearing()
    {
        _terminalAutoLock.PauseCheck();
    }

    private async void ButtonErfassungPresenceViewClicked(object? sender, EventArgs e)
    {
        // If either the presence or the erfassung permission is missing, the page cannot switch
        // between the two views, so the button opens the time filter sheet instead.
        if (!_permissions.AllowPresence || !_permissions.AllowErfassung)
        {
            await SelectTimeFilter();
            return;
        }

        // Toggles between the two views; any other CurrentView value is left unchanged.
        if (_viewModel.CurrentView == ErfassungViews.Presence)
            await _viewModel.SwitchView(ErfassungViews.Erfassung);
        else if (_viewModel.CurrentView == ErfassungViews.Erfassung)
            await _viewModel.SwitchView(ErfassungViews.Presence);
    }

    private async void ButtonTimeFilterClicked(object? sender, EventArgs e)
    {
        await SelectTimeFilter();
    }

    private async Task SelectTimeFilter()
    {
        // The presence view lists day, week and month. The other view lists six entries, pairing
        // each period with ByTime or ByObject grouping. The entry that matches the current state
        // is upper-cased to mark it; for example, Week with ByObject upper-cases only the
        // week-object label.
        List<string> actionSheetButtons = _viewModel.CurrentView == ErfassungViews.Presence ? 
            new()
                {
                    _viewModelErfassungList.CurrentTimeFilterPresence == ErfassungTimeFilters.Day ? LangRes.ViewPresenceDay.ToUpper() : LangRes.ViewPresenceDay,
                    _viewModelErfassungList.CurrentTimeFilterPresence == ErfassungTimeFilters.Week ? LangRes.ViewPresenceWeek.ToUpper() : LangRes.ViewPresenceWeek,
                    _viewModelErfassungList.CurrentTimeFilterPresence == ErfassungTimeFilters.Month ? LangRes.ViewPresenceMonth.ToUpper() : LangRes.ViewPresenceMonth
                } : 
            new()
                {
                    _viewModelErfassungList.CurrentTimeFilterErfassung == ErfassungTimeFilters.Day && _viewModelErfassungList.CurrentGrouping == ErfassungGrouping.ByTime ? LangRes.ViewErfassungDay.ToUpper() : LangRes.ViewErfassungDay,
                    _viewModelErfassungList.CurrentTimeFilterErfassung == ErfassungTimeFilters.Day && _viewModelErfassungList.CurrentGrouping == ErfassungGrouping.ByObject ? LangRes.ViewErfassungDayObject.ToUpper() : LangRes.ViewErfassungDayObject,                    
                    _viewModelErfassungList.CurrentTimeFilterErfassung == ErfassungTimeFilters.Week && _viewModelErfassungList.CurrentGrouping == ErfassungGrouping.ByTime ? LangRes.ViewErfassungWeek.ToUpper() : LangRes.ViewErfassungWeek,
                    _viewModelErfassungList.CurrentTimeFilterErfassung == ErfassungTimeFilters.Week && _viewModelErfassungList.CurrentGrouping == ErfassungGrouping.ByObject ? LangRes.ViewErfassungWeekObject.ToUpper() : LangRes.ViewErfassungWeekObject,
                    _viewModelErfassungList.CurrentTimeFilterErfassung == ErfassungTimeFilters.Month && _viewModelErfassungList.CurrentGrouping == ErfassungGrouping.ByTime ? LangRes.ViewErfassungMonth.ToUpper() : LangRes.ViewErfassungMonth,
                    _viewModelErfassungList.CurrentTimeFilterErfassung == ErfassungTimeFilters.Month && _viewModelErfassungList.CurrentGrouping == ErfassungGrouping.ByObject ? LangRes.ViewErfassungMonthObject.ToUpper() : LangRes.ViewErfassungMonthObject
                };
        
        string result = await _dialogService.DisplayActionSheet(LangRes.MessageChangeTimeFilter, LangRes.Cancel, null, actionSheetButtons.ToArray());
        // An empty result or Cancel leaves the view unchanged.
        if (string.IsNullOrEmpty(result) || result == LangRes.Cancel) return;

        (ErfassungViews? targetViewType, ErfassungTimeFilters? targetTimeFilter, ErfassungGrouping? targetGrouping) = ErfassungTimeFiltersHelper.ParseTargetView(result);
        await _viewModel.SwitchErfassungView(targetViewType, targetTimeFilter, targetGrouping);
    }

    private async void NavigateToToday(object? sender, TappedEventArgs e)
    {
        await _viewModel.DateNavigation("0");
    }




    private async void NavigateToTeamSelection(object? sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync($"///TeamSelection");
    }


    private async void ButtonCalendarClicked(object? sender, EventArgs e)
    {
        await Task.Delay(0);
    }


    private void TerminalLockClicked(object? sender, EventArgs e)
    {
        // The navigation is posted to the main thread rather than run directly in the handler.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync($"/Terminal");
        });
    }

    private async void EditoBarcode_TextChanged(object? sender, TextChangedEventArgs e)
    {
        Log.Trace(e.NewTextValue);

        // Input counts as complete only when the text ends in a newline, carriage return or line
        // feed; until then the characters build up in the editor.
        if (e.NewTextValue.EndsWith(Environment.NewLine) || e.NewTextValue.EndsWith('\r') || e.NewTextValue.EndsWith('\n')) 
        {
            // Trim strips the trailing line break before the code is handed to the distributor.
            var result = await _barcodeDistributor.HandleBarcode(e.NewTextValue.Trim(), null);
            if (!result)
            {
                await _dialogService.DisplayAlert(LangRes.Error, LangRes.AlertBarcodeInvalid, LangRes.OK);
            }
            
            // Cleared after every completed scan, valid or not, so the next scan starts from empty
            // text. The resulting TextChanged event has no trailing break and is ignored.
            EditorBarcode.Text = "";
        }
    }

}
