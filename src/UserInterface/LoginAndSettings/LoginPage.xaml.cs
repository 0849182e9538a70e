/*
 * Login page code-behind that handles the Mandant login and then the user login. On success it
 * queues cloud data loading, navigates to the capture page and shows a welcome toast. It also
 * builds two settings grids, one for the Mandant and one for the app, from settings managers once
 * they hold entries. OnAppearing records whether the terminal is active, and OnDisappearing
 * compares that snapshot, logs the user out if the terminal was switched off meanwhile, and
 * broadcasts TerminalSettingsChanged. A MandantSelectedMessage clears the Mandant grid flag and
 * rebuilds that grid on the main thread.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.Database.Grundlagen;
using TalriTia.Maui;
using TalriTia.Maui.Theme;
using TalriTia.SettingsManager;
using Microsoft.Maui.Layouts;
using PocketTime.Model;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;

namespace PocketTime.UserInterface;

public partial class LoginPage : ContentPage, IRecipient<MandantSelectedMessage>
{
    private readonly ViewModelLogin _viewModelLogin;
    private readonly SettingsManager<IGrundlagen> _settingsManager;
    private readonly CloudCommunication _cloudCommunication;

    /// <summary>
    /// Delays the demo-login prompt by two seconds on the first OnAppearing only; later appearances
    /// prompt without delay.
    /// </summary>
    private bool _isFirstAppearance = true;

    /// <summary>
    /// Guard flags so each grid is built once; the Mandant flag is reset in Receive so a newly
    /// selected Mandant gets its own settings.
    /// </summary>
    private bool _settingsMandantFilled = false;
    private bool _settingsAppFilled = false;

    private readonly Model.Database.IAppSettings _sqLiteAppSettings;
    private readonly IMandant _mandant;

    /// <summary>
    /// Snapshot taken in OnAppearing and compared with the current value in OnDisappearing.
    /// </summary>
    private bool _terminalActiveWhenSettingPageWasShown = false;

    public LoginPage(ViewModelLogin viewModelLogin, SettingsManager<IGrundlagen> settingsManager, CloudCommunication cloudCommunication,
        Model.Database.IAppSettings sqLiteAppSettings,
        IMandant mandant)
    {
        _sqLiteAppSettings = sqLiteAppSettings;
        _mandant = mandant;
        InitializeComponent();
        BindingContext = _viewModelLogin = viewModelLogin;
        _settingsManager = settingsManager;
        // The default WeakReferenceMessenger holds the page weakly, so this registration alone
        // does not keep the page alive.
        WeakReferenceMessenger.Default.Register<MandantSelectedMessage>(this);
        _cloudCommunication = cloudCommunication;
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        bool isNowActive = await _sqLiteAppSettings.IsTerminalActive();
        // Logout happens only on a change from active to inactive while the page was shown;
        // staying inactive or becoming active leaves the user logged in.
        if (_terminalActiveWhenSettingPageWasShown && isNowActive == false)
        {
            _mandant.LogoutUser();
        }

        // Sent on every disappearance, whether or not any setting changed.
        WeakReferenceMessenger.Default.Send(new TerminalSettingsChanged());
    }

    private async void OnButtonUserLoginClick(object? sender, EventArgs e)
    {
        // With an empty Mandant PIN the user is offered demo data; the login below runs either
        // way, with demo data only after a Yes.
        if (string.IsNullOrEmpty(_viewModelLogin.MandantPin) && await DisplayAlert(LangRes.MessageDemoLoginHeading,
                LangRes.MessageDemoLoginText, LangRes.Yes, LangRes.No))
        {
            _viewModelLogin.FillDemoLogin();
        }

        try
        {
            await Login();
        }
        catch (Exception ex)
        {
            Log.logger.Error(ex);
        }
    }

    /// <summary>
    /// With a selectedMandantId the Mandant comes from the popup and is set without an internet
    /// check; with null the typed-in data is used and internet access is required.
    /// </summary>
    private async Task Login(int? selectedMandantId = null)
    {
        if (selectedMandantId == null && Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert(LangRes.Error, LangRes.LoginErrorNoInternet, LangRes.OK);
            return;
        }
        if (selectedMandantId.HasValue)
        {
            await _viewModelLogin.SetMandant(selectedMandantId.Value, false, true);
        }
        else if (_viewModelLogin.LoginMandant() == false)
        {
            await DisplayAlert(LangRes.Error, LangRes.LoginInputIncomplete, LangRes.OK);
        }
        // Polls every 10 ms until the Mandant login leaves the Running state; there is no timeout.
        while (_viewModelLogin.MandantLoginStatus == MandantLoginState.Running)
        {
            await Task.Delay(10);
        }
        if (_viewModelLogin.MandantLoginStatus != MandantLoginState.Success)
            return;

        UserLoginResult result = await _viewModelLogin.LoginUser();
        if (result == UserLoginResult.Success)
        {
            // Initial data is fetched and awaited only for a typed-in login, not for one picked in
            // the popup; the full cloud fetch below is queued without awaiting.
            if (!selectedMandantId.HasValue)
            {
                await _cloudCommunication.AddTaskAsync(new CloudCommunicationGetInitialData());
            }

            _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.All));
            // The absolute route replaces the navigation stack with the capture page.
            await Shell.Current.GoToAsync("///Erfassung");
            await ShowSuccessfulUserLogin(_viewModelLogin.CurrentLoggedInUser);
        }
        else
        {
            // Any result not listed maps to an empty message, so the alert shows only the heading.
            string error = result switch
            {
                UserLoginResult.Error => LangRes.LoginUserErrorGeneral,
                UserLoginResult.UserWrong => LangRes.LoginUserErrorUserWrong,
                UserLoginResult.PasswordWrong => LangRes.LoginUserErrorPasswordWrong,
                _ => ""
            };
            await DisplayAlert(LangRes.Error, error, LangRes.OK);
        }
    }

    /// <summary>
    /// Shows a short toast at font size 14 with LangRes.Welcome, a space and the user name.
    /// </summary>
    public static Task ShowSuccessfulUserLogin(string userName)
    {
        string text = LangRes.Welcome + " " + userName;
        ToastDuration duration = ToastDuration.Short;
        double fontSize = 14;
        return Toast.Make(text, duration, fontSize).Show();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _viewModelLogin.OnAppearing();
        // The prompt is dispatched rather than awaited, so populating the grids below does not
        // wait for it.
        Dispatcher.DispatchDelayed(_isFirstAppearance==true?TimeSpan.FromSeconds(2) : TimeSpan.Zero, async void () =>
        {
            // The demo prompt appears only when the view model holds no Mandanten.
            if (_viewModelLogin.Mandanten.Any() == false &&
                await DisplayAlert(LangRes.MessageDemoLoginHeading, LangRes.MessageDemoLoginText, LangRes.Yes, LangRes.No))
            {
                _viewModelLogin.FillDemoLogin();
            }
        });
        _isFirstAppearance = false;

        try
        {
            PopulateMandantSettingsGrid();
            Log.Trace("Populate APP settings");
            PopulateAppSettingsGrid();
            Log.Trace("read active");
            _terminalActiveWhenSettingPageWasShown = await _sqLiteAppSettings.IsTerminalActive();
            Log.Trace($"active {_terminalActiveWhenSettingPageWasShown}");
        }
        catch (Exception e)
        {
            Log.logger.Error(e);
        }
    }

    private void PopulateMandantSettingsGrid()
    {
        if (_settingsMandantFilled)
        {
            return;
        }

        // If the manager has no settings yet, the flag stays false so a later appearance or
        // message retries.
        if (_settingsManager.SettingsBool.Any() == false && _settingsManager.SettingsInt.Any() == false)
        {
            return;
        }

        _settingsMandantFilled = true;
        PopulateSettingsGrid(_settingsManager, GridSettingsMandant);
    }

    private void PopulateAppSettingsGrid()
    {
        // Unlike the Mandant grid, which needs bool or int settings, the app grid needs both kinds
        // to be non-empty.
        if (_settingsAppFilled == true ||
            _sqLiteAppSettings.SettingsManager.SettingsBool.Any()==false ||
            _sqLiteAppSettings.SettingsManager.SettingsInt.Any() == false)
        {
            Log.Trace($"Return {_sqLiteAppSettings.SettingsManager.SettingsBool.Count}");
            return;
        }

        _settingsAppFilled = true;
        Log.Trace("Start Populate");
        PopulateSettingsGrid(_sqLiteAppSettings.SettingsManager, GridSettingsApp);
        
    }

    private void PopulateSettingsGrid(SettingsManager<IGrundlagen> settingsManager, Grid grid)
    {
        // One auto-height row per setting; any old children are removed so the grid can be
        // rebuilt.
        IEnumerable<RowDefinition> rows =
            Enumerable.Repeat(new RowDefinition(GridLength.Auto), settingsManager.NumberOfSettings);
        grid.RowDefinitions = new RowDefinitionCollection(rows.ToArray());
        grid.Children.Clear();

        // Bool settings fill the first rows and int settings continue from the same index; column
        // 0 holds the label and column 1 the control.
        int gridIndex = 0;
        foreach (var setting in settingsManager.SettingsBool)
        {
            // Change notification is switched off while the switch is bound and added, and
            // switched back on afterwards.
            setting.PauseChangeNotification = true;

            Switch s = new Switch();
            s.SetBinding(Switch.IsToggledProperty, new Binding(nameof(setting.Value), source: setting));

            Log.Trace("Add Bool Setting " + setting.Name);

            grid.Add(new Label() {Text = setting.Name, VerticalOptions = LayoutOptions.Center}, 0, gridIndex);
            grid.Add(s, 1, gridIndex);
            gridIndex++;
            setting.PauseChangeNotification = false;
        }

        foreach (var setting in settingsManager.SettingsInt)
        {
            setting.PauseChangeNotification = true;

            Picker p = new Picker();
            Log.Trace("Add int Setting " + setting.Name);
            p.SetBinding(Picker.ItemsSourceProperty,new Binding(nameof(setting.DropdownSettings), source:setting));
            // This path is resolved against each item in ItemsSource, so the picker shows each
            // SettingDropdown's Name.
            p.ItemDisplayBinding = new Binding(nameof(SettingDropdown.Name));
            // The selected item is bound to ValueDropdown, so picking an entry writes it back to
            // the setting.
            p.SetBinding(Picker.SelectedItemProperty,new Binding(nameof(setting.ValueDropdown), source:setting));

            grid.Add(new Label() { Text = setting.Name, VerticalOptions = LayoutOptions.Center }, 0, gridIndex);
            grid.Add(p, 1, gridIndex);
            gridIndex++;
            setting.PauseChangeNotification = false;
        }
    }

    /// <summary>
    /// Opens the operating system's settings screen for this app.
    /// </summary>
    private void ButtonSystemSettingsClicked(object? sender, EventArgs e)
    {
        AppInfo.ShowSettingsUI();
    }

    private async void ButtonMandantSelectionClicked(object? sender, EventArgs e)
    {
        // The popup takes 80% of the page's width and height and uses a background that matches
        // the current theme.
        MandantSelectionPopup popup = new MandantSelectionPopup(_viewModelLogin)
        {
            Size = new Size(Width * 0.8, Height * 0.8),
            Color = ThemeHelper.IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke
        };

        // Only a MandantWithUser result starts a login; any other result, including dismissal,
        // does nothing.
        if (await this.ShowPopupAsync(popup) is MandantWithUser result)
        {
            // Stores the user's short name and password hash so that Login with the Mandant id can
            // log in this user.
            _viewModelLogin.SetLoginData(result.Mandant, result.User.UserKurz, result.User.UserPasswordHash);
            try
            {
                await this.Login(result.Mandant.MandantId);
            }
            catch (Exception ex)
            {
                Log.logger.Error(ex);
            }
        }
    }

    private async void ButtonInfoClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("SettingsInfoPage");
    }


    /// <summary>
    /// The message may arrive off the UI thread, so the grid rebuild is marshalled to the main
    /// thread.
    /// </summary>
    public void Receive(MandantSelectedMessage message)
    {
        _settingsMandantFilled = false; // the settings of the company now selected
        MainThread.BeginInvokeOnMainThread(PopulateMandantSettingsGrid);
    }

    private async void ButtonResetMandant(object? sender, EventArgs e)
    {
        try
        {
            // After the reset, Login without an id runs the internet check and the LoginMandant
            // path.
            await _viewModelLogin.ResetMandant();
            await this.Login();
        }
        catch (Exception ex)
        {
            Log.logger.Error(ex);
        }
    }
}
