/*
 * Backs the terminal login screen, where a personnel number is typed on the keypad or in the
 * fields, is looked up in the tenant repository and is passed to the tenant's user selection.
 * Login works in two steps when the user's permission group requires a password or has no
 * permission record. The first press finds the user, shows and focuses the password field, and
 * stops. The next press logs in with the typed password. On success it sends messages that end
 * terminal mode and reload all data, then goes to the entry page. OnDisappearing resets the inputs
 * and the password step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using CommunityToolkit.Mvvm;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using Microsoft.Maui.Devices;
using PocketTime.Model.Database.DatatypesApp;

namespace PocketTime.UserInterface;

public partial class TerminalViewModel : ObservableObject
{
    private readonly IMandant _mandant;
    private readonly IRepositoryFactory _repositoryFactory;
    [ObservableProperty] private bool _isPasswordNeeded;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LoginNotInProgress))] private bool _loginInProgress;
    [ObservableProperty] private string _personalNummer = string.Empty;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private string _userPassword = string.Empty;
    [ObservableProperty] private bool _showPasswordHidden = true;

    public TerminalViewModel(IMandant mandant, IRepositoryFactory repositoryFactory)
    {
        _repositoryFactory = repositoryFactory;
        _mandant = mandant;
    }

    /// <summary>
    /// A value that does not parse becomes 0, which is treated as user not found. For example, "
    /// 0042 " trims to "0042" and gives 42.
    /// </summary>
    private int GetPersonalNummer()
    {
        int.TryParse(PersonalNummer.Trim(), out var nr);
        return nr;
    }

    public void OnDisappearing()
    {
        IsPasswordNeeded = false;
        UserPassword = string.Empty;
        PersonalNummer = string.Empty;
    }
    
    [RelayCommand]
    private async Task Login()
    {
        try
        {
            Log.Trace("start Terminal login");
            await CheckLogin();
        }
        catch (Exception e)
        {
            Log.Error(e);
            // Any exception during the lookup or the login shows only the general error text.
            ErrorText = LangRes.LoginUserErrorGeneral;
        }
    }

    public bool LoginNotInProgress => !LoginInProgress;

    private async Task CheckLogin()
    {
        // The error text is cleared on each attempt so that an old message does not remain.
        ErrorText = "";
        var lpeNr = GetPersonalNummer();
        if (lpeNr == 0)
        {
            ErrorText = LangRes.TerminalMessageUserNotFound;
            Log.Trace("Personalnummer could not be parsed or was 0");
            return;
        }

        var repo = _repositoryFactory.CreateRepository(_mandant.MandantId);

        var user = await repo.Query<TypeUserApp>()
            .Where(u => u.LPE_Nr == lpeNr)
            .FirstOrDefaultAsync();
        if (user == null)
        {
            ErrorText = LangRes.TerminalMessageUserNotFound;
            Log.Trace($"User not found for LPE_Nr {lpeNr}");
            return;
        }

        var permissions = await repo.SelectSingle<Model.Database.Interfaces.Gruppen, int>(user.USR_BER_ID, true);
        Log.AssertAndWarn(permissions != null, "Permissions not found for user " + user.USR_Kurz);
        // The password step is entered only once. When IsPasswordNeeded is already true, the flow
        // continues to DoLogin with whatever UserPassword holds, even if it is empty.
        if ((permissions is null || permissions.BER_TerminalMitKennwort != 0) && IsPasswordNeeded == false)
        {
            IsPasswordNeeded = true;
            FocusPasswordField?.Invoke();
            return;
        }

        // A password is passed only when the password step has been reached, otherwise null.
        await DoLogin(user, IsPasswordNeeded ? UserPassword : null);
    }

    private async Task DoLogin(TypeUserApp user, string? password)
    {
        // Results other than PasswordWrong and Success leave the screen unchanged.
        var result = await _mandant.SelectUser(user.USR_LPE_ID, null, password, fromTerminal: true);
        if (result == UserLoginResult.PasswordWrong)
        {
            ErrorText = LangRes.LoginUserErrorPasswordWrong;
            Log.Warn("Password wrong for user " + user.USR_Kurz);
            return;
        }
        

        if (result == UserLoginResult.Success)
        {
            Log.Info($"Terminal User-Login: {user}");

            // Both messages are sent before navigation is queued, and the success popup is awaited
            // after that.
            WeakReferenceMessenger.Default.Send(new TerminalActiveMessage(false));
            WeakReferenceMessenger.Default.Send(new FullDataReloadMessage(MandantDataType.All));

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Shell.Current.GoToAsync("///Erfassung");
            });

            await LoginPage.ShowSuccessfulUserLogin(user.USR_UserName);
        }
    }

    public Action? FocusPasswordField { get; set; }

    [RelayCommand]
    private void TogglePasswordClearText()
    {
        ShowPasswordHidden = !ShowPasswordHidden;
    }
    
    public bool IsWindows => DeviceInfo.Platform == DevicePlatform.WinUI;

    public bool IsPasswordFocused { get; set; }

    [RelayCommand]
    private async Task ButtonKeyPad(string param)
    {
        // DEL removes the last character of the focused field, ENTER runs the login, and any other
        // key is appended to the focused field. For example, "12" followed by "3" gives "123".
        if (param == "DEL")
        {
            if (IsPasswordFocused && UserPassword.Length > 0)
                UserPassword = UserPassword[..^1];
            else if (!IsPasswordFocused && PersonalNummer.Length > 0)
                PersonalNummer = PersonalNummer[..^1];
        }
        else if (param == "ENTER")
        {
            await Login();
        }
        else if (IsPasswordFocused)
        {
            UserPassword += param;
        }
        else
        {
            PersonalNummer += param;
        }
    }
}
