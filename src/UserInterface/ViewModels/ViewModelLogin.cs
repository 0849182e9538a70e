/*
 * Drives a login screen in two stages: a Mandant login against a server over SignalR, then a user
 * login through IMandant. LoginMandant starts the SignalR login and subscribes OnSignalRLogin.
 * That handler checks the server result and the entered crypto key, saves the Mandant, and calls
 * SetMandant, which selects it, optionally waits for the user list from the cloud, reloads data
 * and marks the login as Success. LoadData rebuilds the Mandanten and User collections from app
 * settings and can refill the form from the last used Mandant. Other commands zip and share logs
 * or the database, and reset or delete Mandanten.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia.Crypto;
using TalriTia.Database.Grundlagen;
using static TalriTia.Log;
using TalriTia.Maui.Dialogs;
using TalriTia.Maui.Mailing;
using TalriTia.Maui.Sharing;
using TalriTia.SignalR;
using TalriTia.SignalR.Client;
using TalriTia.ZipTools;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using System.Collections.ObjectModel;

namespace PocketTime.UserInterface;

public partial class ViewModelLogin : ObservableObject
{
  private readonly IAppSettings _appSettings;
  private readonly IGrundlagen _grundlagen;
  private readonly ISignalRClient _signalRClient;
  private readonly IMandant _mandant;
  private readonly ActiveUserPermissions _userPermissions;
  private readonly IMauiDialogService _dialogService;
  private readonly CloudCommunication _cloudCommunication;

  public global::TalriTia.SignalR.LoginResult.ResponseMessage? LastServerResponse { get => _mandant.LastServerResponse; }

  [ObservableProperty]
  private string _logfileContent = "";

  [ObservableProperty]
  private string _appStatusString = "";

  [ObservableProperty]
  private string _mandantPassword = "";

  [ObservableProperty]
  private string _mandantPin = "";

  [ObservableProperty]
  private bool _signalRLoginInProgress;

  [ObservableProperty]
  private string _userKurz = "";

  [ObservableProperty]
  private string _userPassword = "";

  [ObservableProperty]
  private string _cryptoKey = "";

  [ObservableProperty]
  private string _errorText = "";

  /// <summary>
  /// Setting this also raises a change notification for ShowSettings, because ShowSettings is
  /// computed from it.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(ShowSettings))]
  private MandantLoginState _mandantLoginStatus;

  /// <summary>
  /// LoadData replaces this collection as a whole and raises the notification by hand, since the
  /// auto-property setter raises none.
  /// </summary>
  public ObservableCollection<MandantLogin> Mandanten { get; set; } = new();

  public ObservableCollection<UserLogin> User { get; set; } = new();

  [ObservableProperty]
  private bool _showPasswordHidden = true;

  public ViewModelLogin(ISignalRClient signalRClient, IAppSettings appSettings, IGrundlagen grundlagen, IMandant mandant, ActiveUserPermissions userPermissions, IMauiDialogService dialogService, CloudCommunication cloudCommunication)
  {
    _signalRClient = signalRClient;
    _appSettings = appSettings;
    _grundlagen = grundlagen;
    _mandant = mandant;
    _userPermissions = userPermissions;
    // A MandantId of 0 means no Mandant is selected, so the screen starts in NotDone; any other id
    // counts as already logged in.
    MandantLoginStatus = _mandant.MandantId == 0 ? MandantLoginState.NotDone : MandantLoginState.Success;
    _dialogService = dialogService;
    _cloudCommunication = cloudCommunication;
    // Not awaited, so the constructor returns before the collections are filled and the form fills
    // in later.
    LoadData(true);
    // Permission changes alter the group name, so UserGroup is re-announced for the view to read
    // again.
    WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(this, (r, msg) =>
    {
      OnPropertyChanged(nameof(UserGroup));
    });
    WeakReferenceMessenger.Default.Register<AppStatusUpdateMessage>(this, (r, msg) =>
    {
      AppStatusString = msg.AppStatusString;
    });
  }

  public string CurrentLoggedInUser { get => _mandant.LoggedInUser?.USR_UserName ?? ""; }

  public string AppInformation
  {
    // The server stats use '|' as a separator and are split onto separate lines; with no server
    // response the second line stays empty.
    get => $"Version {AppInfo.Current.VersionString}\n{_mandant.LastServerResponse?.Stats.Replace('|', '\n')}\n";
  }

  [RelayCommand]
  private async Task LogfileShare()
  {
    logger.Info("Command LogfileShare");
    try
    {
      var zipFileName = ZipLogFolder();
      await ShareHelper.ShareFile($"PocketTime logfile", zipFileName);
    }
    catch (Exception ex)
    {
      logger.Error("When Sharing Logfile");
      logger.Error(ex);
    }
  }

  private static string ZipLogFolder()
  {
    // Each call writes to the same fixed file name, so the newest archive is the one that gets
    // shared or mailed.
    var zipFileName = Path.Combine(Constants.AppDataPath, "logs.zip");
    ZipTools.ZipDirectory(Constants.LogfilePath, zipFileName, true);
    return zipFileName;
  }

  [RelayCommand]
  private async Task LogfileEmail()
  {
    logger.Info("Command LogfileEmail");
    try
    {
      var zipFileName = ZipLogFolder();
      // The Mandant id goes into the subject so a received log can be matched to its Mandant.
      await EmailHelper.SendMail($"Logfile PocketTime Mandant-ID {_mandant.MandantId}", $"App-Info:\n  Version {AppInfo.Current.VersionString}\n  Build {AppInfo.Current.BuildString}", ["entwicklung@support.example"], [zipFileName]);
    }
    catch (Exception ex)
    {
      logger.Error("When Mailing Logfile");
      logger.Error(ex);
    }
  }

  [RelayCommand]
  private async Task DatabaseShare()
  {
    logger.Info("Command DatabaseShare");
    try
    {
      var zipFileName = Path.Combine(Constants.AppDataPath, "debug.zip");
      ZipTools.ZipDirectory(Constants.DatabasePath, zipFileName, true);
      await ShareHelper.ShareFile($"PocketTime Database file", zipFileName);
    }
    catch (Exception ex)
    {
      logger.Error("When Sharing Database");
      logger.Error(ex);
    }
  }

  /// <summary>
  /// Pairs each Mandant with each of its users; for example Mandant 1 with users a and b, plus
  /// Mandant 2 with user c, yields three entries. Users whose MandantId matches no Mandant are left
  /// out.
  /// </summary>
  public List<MandantWithUser> MandantWithUser =>
    [.. Mandanten.SelectMany(m => User.Where(u => u.MandantId == m.MandantId).Select(u => new MandantWithUser(m, u)))];

  public bool ShowSettings => MandantLoginStatus == MandantLoginState.Success;

  public async Task LoadData(bool fillLoginForm)
  {
    try
    {
      var mandanten = await _appSettings.GetMandanten();
      Mandanten = new ObservableCollection<MandantLogin>(mandanten);
      var users = await _appSettings.GetUser();
      User = new ObservableCollection<UserLogin>(users);
      OnPropertyChanged(nameof(Mandanten));
      OnPropertyChanged(nameof(MandantWithUser));
      // After a reset MandantId is 0, so the id saved before the reset is used and the form can
      // still show the previous Mandant.
      var mandantId = _mandant.MandantId == 0 ? _mandant.MandantIdBeforeReset : _mandant.MandantId;
      if (fillLoginForm && mandantId > 0)
      {
        var mandant = Mandanten.FirstOrDefault(x => x.MandantId == mandantId);
        if (mandant != null)
        {
          // If the last user is not found, user is null and SetLoginData receives a null short
          // name, leaving the user fields unchanged.
          var user = User.FirstOrDefault(x => x.Id == mandant.LastLoggedInUserId);
          SetLoginData(mandant, user?.UserKurz, user?.UserPasswordHash);
        }
      }
    }
    catch (Exception ex)
    {
      logger.Error(ex);
    }
  }

  public void FillDemoLogin()
  {
    // MandantPassword holds the RC4-encrypted form, and SetLoginData reads it back through
    // PasswordDecrypted.
    SetLoginData(new MandantLogin { MandantPin = 2001, MandantPassword = RC4.Encrypt("demo") ?? "", CryptoKey = "demo123" }, "demo", "demo");
  }

  public void SetLoginData(MandantLogin login, string? userKurz, string? userPassword)
  {
    MandantPin = login.MandantPin.ToString();
    MandantPassword = login.PasswordDecrypted;
    CryptoKey = login.CryptoKey;
    // The user fields are overwritten only when a short name is given; otherwise whatever the user
    // already typed stays.
    if (!string.IsNullOrEmpty(userKurz))
    {
      UserKurz = userKurz;
      UserPassword = userPassword ?? "";
    }
  }

  public bool LoginMandant()
  {
    // Returning true only means the login was started; the outcome arrives later in
    // OnSignalRLogin. A non-numeric PIN makes int.Parse throw, which resets the state to NotDone
    // and returns false.
    MandantLoginStatus = MandantLoginState.Running;
    SignalRLoginInProgress = true;
    ErrorText = "";
    try
    {
      var login = new MandantLogin { MandantPin = int.Parse(MandantPin), MandantPassword = MandantPassword };
      logger.Trace("Login Mandant " + login);
      // Removing before adding keeps repeated attempts from stacking several handlers on the
      // event.
      _signalRClient.OnLogin -= OnSignalRLogin;
      _signalRClient.OnLogin += OnSignalRLogin;
      _signalRClient.StartLogin(new LoginDataClient
      {
        MandantPin = login.MandantPin,
        MandantPW = RC4.Encrypt(login.MandantPassword),
        ClientType = ClientType.App
      }, true, false);
      return true;
    }
    catch (Exception ex)
    {
      logger.Error(ex);
      MandantLoginStatus = MandantLoginState.NotDone;
      SignalRLoginInProgress = false;
      return false;
    }
  }

  public async Task<UserLoginResult> LoginUser()
  {
    try
    {
      // An empty short name is rejected without contacting IMandant.
      if (string.IsNullOrEmpty(UserKurz))
        return UserLoginResult.UserWrong;

      UserLoginResult result = await _mandant.SelectUser(0, UserKurz.Trim(), UserPassword, false);
      // The data is reloaded without refilling the form, and every listener is then told to reload
      // all data.
      await LoadData(false);
      WeakReferenceMessenger.Default.Send(new FullDataReloadMessage(MandantDataType.All));
      return result;
    }
    catch (Exception ex)
    {
      logger.Error(ex);
      return UserLoginResult.Error;
    }
  }

  /// <summary>
  /// This is an async void event handler, so it catches its own exceptions. It unsubscribes first,
  /// which makes it run once per login attempt.
  /// </summary>
  private async void OnSignalRLogin(object? sender, SignalRConnectedAndLoggedInEventArgs e)
  {
    _signalRClient.OnLogin -= OnSignalRLogin;
    try
    {
      if (e.LoginResult.LoginStatus != LoginStatus.Success)
      {
        ErrorText = e.LoginResult.LoginStatus == LoginStatus.Error ? LangRes.LoginErrorMessage : LangRes.LoginErrorMessageGeneral;
        return;
      }
      // The server's check string is compared with one derived from the entered key, so a wrong
      // key is rejected before anything is saved.
      if (e.LoginResult.CryptoCheckString != AesHelper.GetCryptoCheckString(CryptoKey))
      {
        ErrorText = LangRes.LoginFailedKeyWrong;
        return;
      }
      await _appSettings.SaveMandant(new MandantLogin { MandantId = e.LoginResult.MandantID, MandantPassword = e.Password ?? "", MandantPin = e.MandantPin, MandantFirma = e.LoginResult.MandantFirma, CryptoKey = CryptoKey });
      await SetMandant(e.LoginResult.MandantID, true, false);
    }
    catch (Exception ex)
    {
      logger.Error(ex);
      MandantLoginStatus = MandantLoginState.Error;
    }
    finally
    {
      // The early returns above leave the state as Running; this turns any path that did not reach
      // Success in SetMandant into Error.
      if (MandantLoginStatus == MandantLoginState.Running)
        MandantLoginStatus = MandantLoginState.Error;
      SignalRLoginInProgress = false;
    }
  }

  /// <summary>
  /// The order matters: persist the id, select the Mandant, optionally await the user list so
  /// LoadData already sees it, reload, mark Success, and finally queue a full cloud fetch without
  /// awaiting it.
  /// </summary>
  public async Task SetMandant(int mandantId, bool waitForGettingUsers, bool doSignalRLogin)
  {
    await _grundlagen.WriteAsync(KeyNameAppSettings.LastMandantId, mandantId);
    await _mandant.SelectMandant(mandantId, doSignalRLogin);
    if (waitForGettingUsers)
      await _cloudCommunication.AddTaskAsync(new CloudCommunicationGetUser());
    await LoadData(false);
    MandantLoginStatus = MandantLoginState.Success;
    _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.All));
  }

  public string UserGroup { get => _userPermissions.GroupName; }    

  public async Task ResetMandant()
  {
    logger.Info("Reset Mandant Command");
    // Nothing happens unless the user confirms.
    if (!await _dialogService.DisplayAlertYesNo(LangRes.DialogMandantResetMessageTitle, LangRes.DialogMandantResetMessage, LangRes.Yes, LangRes.No))
      return;
    try
    {
      _mandant.ResetMandant();
    }
    catch (Exception ex)
    {
      logger.Error(ex);
      // When the reset fails, the error is logged and the success dialog is skipped.
      return;
    }
    await _dialogService.DisplayAlert(LangRes.Info, LangRes.DialogMandantResetOkMessage, LangRes.OK);
  }

  internal async void OnAppearing()
  {
    OnPropertyChanged(nameof(AppStatusString));
    // Refills the form each time the page appears, so a Mandant chosen elsewhere shows up here.
    await LoadData(true);
  }

  [RelayCommand]
  private void TogglePasswordClearText()
  {
    ShowPasswordHidden = !ShowPasswordHidden;
  }

  [RelayCommand]
  private async Task DeleteMandant(int userId)
  {
    if (!await _dialogService.DisplayAlertYesNo(LangRes.Delete, LangRes.MessageDeleteEntity, LangRes.Yes, LangRes.No))
      return;

    try
    {
      // The id passed to the command is handed to DeleteAccountMandant, and the list is then
      // reloaded without refilling the form.
      await _appSettings.DeleteAccountMandant(userId);
      await LoadData(false);
    }
    catch (Exception ex)
    {
      logger.Error(ex);
    }
  }
}
