/*
 * Manages the local SQLite database of one selected Mandant and keeps it in step with the cloud.
 * SelectMandant loads the Mandant credentials from app settings, creates any missing tables,
 * upgrades the schema, restores the last user and can start a SignalR login. SaveData and
 * DeleteData stamp the audit fields, set SyncStatus, write through a repository and queue a
 * CloudCommunication task for each change. A successful SignalR login re-queues pending local rows
 * and requests fresh data, while a reset command wipes the database and pictures and returns to
 * the login page. MandantId, the Grundlagen store and the logged-in user are shared with
 * CloudCommunication, ActiveUserPermissions and TeamErfassungManager, so SelectMandant has to run
 * before the data methods, which build paths and repositories from MandantId.
 */
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.Database;
using TalriTia.Database.Grundlagen;
using TalriTia.DateTimeHelper;
using TalriTia.FilesFolders;
using TalriTia.SettingsManager;
using TalriTia.SignalR;
using TalriTia.SignalR.Client;
using TalriTia.StringTools;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using TalriTia.Maui.Device;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using SQLite;

namespace PocketTime.Model.Database.Mandanten;

public class SqLiteMandant : SqLiteBase, IMandant,
    IRecipient<ResetMandantCommandReceived>
{
    public const int MandantIdDemoAccount = 16;
    private readonly IAppSettings _appSettings;
    private readonly IRepositoryFactory _repositoryFactory;
    private readonly ISignalRClient _signalRClient;
    /// <summary>
    /// SelectMandant walks these names in order. Every name needs a matching branch in CreateTable,
    /// or a missing table of that name makes CreateTable throw NotImplementedException.
    /// </summary>
    private readonly string[] _tablesNames = ["PT2_Kostenarten","PT2_Kostenstellen", "PT2_Projekt", "PT2_KAuftrag", "PT2_KWerkauftrag",
                                                 "PT2_Adressen", "PT2_Material", "PT2_User", "PT2_Praesenz", "PT2_Erfassung",
                                                 "PT2_Gruppen", "PT2_Filter", "PT2_GruppenKA", "PT2_GruppenKS", "PT2_GruppenTeam", 
                                                 "PT2_Projektphasen", "PT2_Dateien", "PT2_FakturaTypes", "PT2_GruppenFaktura"];
    /// <summary>
    /// Stays null until SelectMandant runs. GrundlagenMandant hands it out with the null-forgiving
    /// operator, so reading it earlier yields null.
    /// </summary>
    private IGrundlagen? _grundlagenMandant;
    private readonly SettingsManager<IGrundlagen> _settingsManager;
    private readonly CloudCommunication _cloudCommunication;
    private readonly ActiveUserPermissions _permissions;
    private readonly TeamErfassungManager _teamErfassungManager;
    /// <summary>
    /// Both parts are joined into EncryptionPassword. They become empty strings when no login
    /// settings are found for the Mandant.
    /// </summary>
    private string _mandantPassword = "";
    private string _mandantCryptoKey = "";

    public SqLiteMandant(ISignalRClient signalRClient, IAppSettings appSettings, ActiveUserPermissions activeUserPermissions,
        IRepositoryFactory repositoryFactory,
        SettingsManager<IGrundlagen> settingsManager,
        CloudCommunication cloudCommunication, TeamErfassungManager teamErfassungManager)
    {
        _signalRClient = signalRClient;
        // Removing the handler first keeps this instance's handler from being attached twice to
        // the same client.
        _signalRClient.OnLogin -= OnSignalRLogin;
        _signalRClient.OnLogin += OnSignalRLogin;
        _appSettings = appSettings;
        _repositoryFactory = repositoryFactory;
        _settingsManager = settingsManager;
        _cloudCommunication = cloudCommunication;
        _permissions = activeUserPermissions;
        _teamErfassungManager = teamErfassungManager;
        // Registers this instance for ResetMandantCommandReceived, which is handled in Receive.
        WeakReferenceMessenger.Default.Register(this);
    }

    /// <summary>
    /// Target schema version. UpdateDatabaseIfNeeded raises the stored version one step at a time
    /// until it reaches this value.
    /// </summary>
    public static int DbVersionApp => 2;
    public TypeUserApp? LoggedInUser { get; private set; }
    public string DbFileNameMandant
    {
        get
        {
            // For example, MandantId 7 gives "Time7.db" inside Constants.DatabasePath. When no
            // Mandant is selected (MandantId 0), the getter logs a fatal entry and returns an
            // empty path.
            if (MandantId != 0) return Path.Combine(Constants.DatabasePath, $"Time{MandantId}.db");
            Log.logger.Fatal("ConnectionString is not set for Mandant");
            return "";
        }
    }

    public IGrundlagen GrundlagenMandant => _grundlagenMandant!;

    public int MandantId { get; private set; }
    public string EncryptionPassword => _mandantPassword + _mandantCryptoKey;

    /// <summary>
    /// Returns 0 when no user is logged in.
    /// </summary>
    public int LoggedInLpeId => LoggedInUser?.USR_LPE_ID ?? 0;

    /// <summary>
    /// Opens a new connection on every call and creates the table only when SqLite.TableExists
    /// reports that it is absent.
    /// </summary>
    public async Task CheckTableExistsAndCreateIfNot(string table)
    {
        SQLiteAsyncConnection connection = new(DbFileNameMandant, SqLiteConstants.Flags);
        if (!await SqLite.TableExists(connection, table)) await CreateTable(connection, table);
    }

    /// <summary>
    /// Rows still marked New are removed from the local database outright. Any other row is
    /// soft-deleted instead: Deleted is set, SyncStatus becomes Edit, and a cloud delete task is
    /// queued so the server is told. Exceptions are only logged, so the caller cannot see a
    /// failure.
    /// </summary>
    public async Task DeleteData<Ttable>(Ttable entity) where Ttable : IEditableType, IAppTypeBase, new()
    {
        SetMutAndErfUserAndDate(entity);
        try
        {
            IRepository repo = _repositoryFactory.CreateRepository(MandantId);
            if (entity.SyncStatus == SyncStatus.New)
            {
                Log.logger.Trace("Delete Entity " + JsonConvert.SerializeObject(entity, Formatting.Indented));
                await repo.Delete(entity);
            }
            else
            {
                entity.SyncStatus = SyncStatus.Edit;
                entity.Deleted = true;
                Log.logger.Trace("Mark Entity as deleted " + JsonConvert.SerializeObject(entity, Formatting.Indented));
                await repo.Update(entity);
                _cloudCommunication.AddTask(new CloudCommunicationDeleteEntity<Ttable>(entity));
            }
        }
        catch (Exception e)
        {
            Log.logger.Error(e);
        }
    }

    /// <summary>
    /// Closes the newest open entry of the given lpeId type at the rounded end time and returns it,
    /// or returns null when no open entry is found. If the entry is dated before today, it is split
    /// at midnight. Example: an entry started yesterday at 22:00 and ended today at 06:30 yields
    /// one part from 22:00 to 23:59:59 (about 2.0 h) and one part from 00:00 to 06:30 (6.5 h).
    /// </summary>
    public async Task<T?> EndLastOpenEntity<T>(DateTime timeEnd, int lpeId) where T : class, IDateTypeWithStartStop, IEditableType, new()
    {
        T? entityUntilMidnight = null;
        // Falls back to the unrounded time when GetRoundedTime returns null.
        timeEnd = _permissions.GetRoundedTime(timeEnd) ?? timeEnd;

        T? openEntity = await GetLastOpenEntity<T>(lpeId);

        if (openEntity == null) return null;
        if (openEntity.Date != DateTimeHelper.Today)
        {
            // Loads the same open entry a second time; this object becomes the part that ends at
            // midnight.
            entityUntilMidnight = await GetLastOpenEntity<T>(lpeId);
        }

        if (entityUntilMidnight != null)
        {
            // The midnight part gets its own Guid, while openEntity keeps the original one.
            entityUntilMidnight.Guid = Guid.NewGuid(); // and change the guid!
            // DateTime.Today minus one second is 23:59:59 of the previous day.
            entityUntilMidnight.TimeEnd = DateTime.Today - TimeSpan.FromSeconds(1);
            // Uses the time of day only, with openEntity's start time: 23:59:59 − 22:00:00 gives
            // 1:59:59, about 2.0 hours. A missing start time gives 0.
            entityUntilMidnight.Duration =
                ((entityUntilMidnight.TimeEnd?.TimeOfDay - openEntity.TimeStart?.TimeOfDay) ?? TimeSpan.Zero).TotalHours;
            await SaveData(entityUntilMidnight);

            // The remaining part of the entry now starts at 00:00 today.
            openEntity.TimeStart = DateTime.Today;
        }

        openEntity.TimeEnd = timeEnd;
        // The date is taken from the end time, so the entry is filed under the day on which it was
        // closed.
        openEntity.Date = DateOnly.FromDateTime(timeEnd);
        openEntity.Duration = ((openEntity.TimeEnd?.TimeOfDay - openEntity.TimeStart?.TimeOfDay) ?? TimeSpan.Zero).TotalHours;
        await SaveData(openEntity);
        return openEntity;
    }

    /// <summary>
    /// Supports only the presence and capture types; any other T returns default. The query finds
    /// rows for lpeId with a start but no end, dated today or yesterday, newest start first. The
    /// first row whose start date and time are no older than StartStopMaximumDiff is taken.
    /// Example: with a 12 h limit at 08:00, a start yesterday at 21:00 qualifies, but a start at
    /// 19:00 does not.
    /// </summary>
    private async Task<T?> GetLastOpenEntity<T>(int lpeId)
    {
        // Uses the unfiltered repository so that the search is not limited by the repository's
        // filtering.
        IRepository repo = _repositoryFactory.CreateUnfilteredRepository(MandantId);
        if (typeof(T) == typeof(TypeZPraesenzzeitApp))
        {
            List<TypeZPraesenzzeitApp> listPz = await repo.Select<TypeZPraesenzzeitApp>(
                "ZPZ_Bis IS NULL and ZPZ_Von IS NOT NULL and ZPZ_LPE_ID=? and (ZPZ_Datum=? OR ZPZ_Datum=?) ",
                "ORDER BY ZPZ_Von DESC",
                new object[] { lpeId, DateTime.Today, DateTime.Today - TimeSpan.FromDays(1) });
            TypeZPraesenzzeitApp? pz =
                listPz.Find(x => x.ZPZ_Von.HasValue &&
                                 x.Date.ToDateTime(TimeOnly.FromDateTime(x.ZPZ_Von.Value)) >= DateTime.Now - _permissions.StartStopMaximumDiff);
            
            // Here T is exactly TypeZPraesenzzeitApp, so the conversion only returns pz typed as
            // T.
            return (T?)Convert.ChangeType(pz, typeof(T));
        }

        if (typeof(T) == typeof(TypeZErfassungApp))
        {
            List<TypeZErfassungApp> listPz = await repo.Select<TypeZErfassungApp>(
                "ZER_Bis IS NULL and ZER_Von IS NOT NULL and ZER_LPE=? and (ZER_Datum=? OR ZER_Datum=?) ",
                "ORDER BY ZER_Von DESC",
                new object[] { lpeId, DateTime.Today, DateTime.Today - TimeSpan.FromDays(1) });

            TypeZErfassungApp? pz =
                listPz.Find(x => x.ZER_Von.HasValue &&
                                 x.Date.ToDateTime(TimeOnly.FromDateTime(x.ZER_Von.Value)) >= DateTime.Now - _permissions.StartStopMaximumDiff);
            return (T?)Convert.ChangeType(pz, typeof(T));
        }
        return default(T);
    }

    /// <summary>
    /// Resets the Mandant in this order: reset the database, delete and recreate the picture
    /// folder, clear MandantId in this class and in the shared components, log the user out,
    /// broadcast NotLoggedIn, then go to the login page. If any step throws, the remaining steps
    /// are skipped and the error is logged.
    /// </summary>
    public void ResetMandant()
    {
        Log.logger.Warn($"reset Mandant with ID {MandantId}");
        try
        {
            ResetDatabase(new SQLiteAsyncConnection(DbFileNameMandant, SqLiteConstants.Flags));
            FilesAndFolders.DeleteFolder(Constants.PicturePath);
            Directory.CreateDirectory(Constants.PicturePath);
            MandantId = 0;
            _cloudCommunication.MandantId = 0;
            _permissions.MandantID = 0;
            LoggedInUser = null;
            WeakReferenceMessenger.Default.Send(new UserLoginMessage(UserLoginStatus.NotLoggedIn));
            // Shell navigation is posted to the main thread. BeginInvokeOnMainThread returns
            // immediately, so ResetMandant does not wait for the page change.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Shell.Current.GoToAsync("///LoginPage");
            });
        }
        catch (Exception e)
        {
            Log.logger.Error("When resetting DB");
            Log.logger.Error(e);
        }
    }

    /// <summary>
    /// MutUser becomes the user's short name plus "-PT2", or just "-PT2" when nobody is logged in.
    /// The Erf fields are set only while ErfUser is empty, so the original creator and creation
    /// date are kept.
    /// </summary>
    private void SetMutAndErfUserAndDate<Ttable>(Ttable entity) where Ttable : IEditableType
    {
        string? userKurz = LoggedInUser?.USR_Kurz + "-PT2";
        entity.MutDat = DateTime.Now;
        entity.MutUser = userKurz;
        if (string.IsNullOrEmpty(entity.ErfUser))
        {
            entity.ErfDat = DateTime.Now;
            entity.ErfUser = userKurz;
        }
    }

    /// <summary>
    /// A New row stays New, and every other row becomes Edit. The cloud post task is queued only
    /// after InsertOrReplace succeeds. A failure is logged, and the entity is returned either way.
    /// </summary>
    public async Task<Ttable> SaveData<Ttable>(Ttable entity) where Ttable : class, IEditableType, new()
    {
        SetMutAndErfUserAndDate(entity);
        IRepository repo = _repositoryFactory.CreateRepository(MandantId);
        try
        {
            if (entity.SyncStatus != SyncStatus.New) entity.SyncStatus = SyncStatus.Edit;
            Log.logger.Trace("Save Entity " + JsonConvert.SerializeObject(entity, Formatting.Indented));
            await repo.InsertOrReplace(entity);

            _cloudCommunication.AddTask(new CloudCommunicationPostEntity<Ttable>(entity));
        }
        catch (Exception e)
        {
            Log.logger.Error(e);
        }

        return entity;
    }

    /// <summary>
    /// The order matters. MandantId is set first because DbFileNameMandant and the repositories
    /// depend on it. Tables must exist before the Grundlagen store and the version check use the
    /// file. The user is restored only after the schema is current.
    /// </summary>
    public async Task SelectMandant(int mandantId, bool doSignalRLogin)
    {
        MandantId = mandantId;

        Log.logger.Info("Db Path is " + DbFileNameMandant);

        var settings = await _appSettings.GetMandantLogin(MandantId);
        // Only logs when the settings are missing; selection then continues with an empty password
        // and key.
        Log.AssertAndError(settings is not null,
            $"could not select Mandant with ID {mandantId} from appsettings");

        _mandantPassword = settings?.PasswordDecrypted ?? "";
        _mandantCryptoKey = settings?.CryptoKey ?? "";
        
        foreach (string table in _tablesNames)
        {
            await CheckTableExistsAndCreateIfNot(table);
        }

        // The same Grundlagen instance is handed to CloudCommunication, TeamErfassungManager and
        // the settings manager, so all of them read and write the same store.
        _grundlagenMandant = new GrundlagenSqLite(DbFileNameMandant);
        _cloudCommunication.Grundlagen = _grundlagenMandant;
        _cloudCommunication.MandantId = MandantId;
        _cloudCommunication.EncryptionPassword = EncryptionPassword;
        _permissions.MandantID = MandantId;
        _teamErfassungManager.Grundlagen = _grundlagenMandant;
        // Started without await so it runs during the version check and user selection. It is
        // awaited before ApplyInitialTheme, which reads from _settingsManager.
        Task taskSettingsInit = _settingsManager.Initilize(_grundlagenMandant);

        // Database update
        await CheckDbVersion();
        
        // -1 means no user was remembered for this Mandant, so listeners are told that nobody is
        // logged in.
        int lastLpeId = await GrundlagenMandant.ReadAsync(KeyNameMandant.LastLpeId, -1);
        if (lastLpeId != -1)
        {
            await SelectUser(lastLpeId);
        }
        else
            WeakReferenceMessenger.Default.Send(new UserLoginMessage(UserLoginStatus.NotLoggedIn));

        if (doSignalRLogin)
        {
            await SignalRLogin();
        }

        // Waits for the settings initialization started above before the theme is applied.
        await taskSettingsInit;
        
        Log.logger.Info($"Selected Mandant with mandantId {mandantId}. We are " +
                        $"{(_signalRClient.ConnectedAndLoggedIn ? "" : "not ")}online", mandantId);
        AppSettingsManager.ApplyInitialTheme(_settingsManager);
        
        WeakReferenceMessenger.Default.Send(new MandantSelectedMessage());
        // The cloud queue is resumed only after selection is complete, and a full download is
        // queued behind it.
        _cloudCommunication.ResumeTask();
        _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.All));
    }

    /// <summary>
    /// The credentials come from the last Mandant login in app settings, not from the MandantId
    /// field. The outcome arrives later through OnLogin in OnSignalRLogin.
    /// </summary>
    private async Task SignalRLogin()
    {
        MandantLogin? lastMandant = await _appSettings.GetLastMandantLogin();

        if (lastMandant == null)
        {
            Log.logger.Fatal("Could not get LastMandantLogin from appsettings. Cannot login");
            return;
        }

        // Device details are attached only when Constants.DeviceGuid has a value.
        MauiDeviceInfo? devInfo = Constants.DeviceGuid.HasValue ? MauiDeviceInfo.GetForCurrentDevice(Constants.DeviceGuid.Value) : null;
        LoginDataClient login = new()
        {
            MandantPin = lastMandant.MandantPin,
            MandantPW = lastMandant.MandantPassword,
            ClientType = ClientType.App
        };
        if (devInfo != null)
        {
            login.DeviceInformation = new LoginDataClient.DeviceInfo(devInfo.AppVersion, devInfo.Os, devInfo.OsVersion, devInfo.DeviceGuid);
        }
        // startLogin returns immediately
        _signalRClient.StartLogin(login);
    }

    /// <summary>
    /// Exactly one of lpeId or userKurz must be given; otherwise the result is Error. Lookup by
    /// short name compares the trimmed, lower-cased stored value with the lower-cased input. A null
    /// password skips the password check, which is how SelectMandant restores the last user.
    /// </summary>
    public async Task<UserLoginResult> SelectUser(int lpeId = 0, string? userKurz = null, string? password = null,
        bool fromTerminal = false)
    {
        IRepository repo = _repositoryFactory.CreateRepository(MandantId);

        TypeUserApp? user;

        if (lpeId == 0 && !string.IsNullOrEmpty(userKurz))
        {
            try
            {
                // The input itself is lower-cased but not trimmed, so surrounding spaces in
                // userKurz make the match fail.
                user = (await repo.Select<TypeUserApp>($"trim(LOWER({TypeUserApp.Ncl_UserKurzName}))=?", null,
                        new object[] { userKurz!.ToLower() }))
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                Log.logger.Error(e);
                return UserLoginResult.Error;
            }
            if (user is not null)
            {
                lpeId = user.USR_LPE_ID;
            }
        }
        else if (lpeId != 0 && string.IsNullOrEmpty(userKurz))
        {
            user = (await repo.Select<TypeUserApp>($"{TypeUserApp.Ncl_UserLpeId}={lpeId}")).FirstOrDefault();
        }
        else
        {
            Log.logger.Error("lpeId OR userKurz has to be provided not both or none");
            return UserLoginResult.Error;
        }

        if (user == null)
        {
            Log.logger.Error($"User LPE_ID: {lpeId} or UserKurz: {userKurz} not found");
            return UserLoginResult.UserWrong;
        }

        // Only runs when a password is passed. A null password always passes this step.
        if (password != null && !IsPasswordCorrect(password, user))
        {
            Log.logger.Warn("User Password does not match");
            return UserLoginResult.PasswordWrong;
        }

        // wenn wir hier sind haben wir einen gültigen Login
        LoggedInUser = user;
        // The user is set both here and on the shared permissions object, so permission checks use
        // the same user.
        _permissions.LoggedInUser = user;
        
        // only remember this user if it is logged in via LoginPage
        if (!fromTerminal)
        {
            await _appSettings.RememberLastUser(new UserLogin
            {
                MandantId = MandantId,
                UserKurz = user.USR_Kurz,
                UserPasswordHash = user.USR_UserPW
            }, MandantId);
            // The stored LastLpeId is what SelectMandant reads to restore this user automatically
            // the next time.
            await GrundlagenMandant.WriteAsync(KeyNameMandant.LastLpeId, lpeId);
        }
        WeakReferenceMessenger.Default.Send(new FullDataReloadMessage(MandantDataType.Permissions));
        Log.logger.Info("Selected User with LPE_ID {lpeId}", lpeId);
        WeakReferenceMessenger.Default.Send(new UserLoginMessage(UserLoginStatus.UserLoggedIn));
        return UserLoginResult.Success;
    }

    /// <summary>
    /// Accepts a match of the hash of the input, a plain-text match, or blank input when the stored
    /// password is empty.
    /// </summary>
    private static bool IsPasswordCorrect(string? password, TypeUserApp user)
    {
        return Hash.GetHash(password ?? "", true) == user.USR_UserPW || // Passwort ist nicht asciiisiert gespeichert
               password == user.USR_UserPW ||
               (string.IsNullOrWhiteSpace(password) && string.IsNullOrEmpty(user.USR_UserPW));
    }

    /// <summary>
    /// Handler for server push notifications. It queues a full download whatever the notification
    /// contains.
    /// </summary>
    private void DataUpdateAvailable(SignalRNotification? notification = null)
    {
        Log.logger.Trace("Data update available {notification}", notification);
        _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.All));
    }

    /// <summary>
    /// On a failed login nothing happens beyond logging. On success the push handler is attached
    /// and the server response is broadcast and stored. Local changes are replayed only when a
    /// Mandant is selected and the login belongs to it.
    /// </summary>
    private async void OnSignalRLogin(object? sender, SignalRConnectedAndLoggedInEventArgs eventArgs)
    {
        if (eventArgs.LoginResult.LoginStatus != LoginStatus.Success)
        {
            Log.logger.Trace("SignalR Login failed");
            return;
        }

        Log.logger.Trace("SignalR Login");
        // When Connection is null, no push handler is attached for this login.
        eventArgs.Connection?.On<SignalRNotification>(SignalrMethodNames.DataUpdateAvailable, DataUpdateAvailable);
        LoginResult.ResponseMessage? lastServerResponse = eventArgs.LoginResult.ServerResponse;
        WeakReferenceMessenger.Default.Send(new SignalRLoginMessage(lastServerResponse));
        LastServerResponse = lastServerResponse;
        if (MandantId != 0 && MandantId == eventArgs.LoginResult.MandantID)
        {
            // Pending local rows are queued before the full download, so local changes are posted
            // ahead of the incoming data.
            await ProcessLocalChanges();
            _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.All));
            await _cloudCommunication.ResumeSpecificTypes();
        }
    }

    public LoginResult.ResponseMessage? LastServerResponse { get; private set; }
    /// <summary>
    /// Set in Receive before ResetMandant sets MandantId to 0, so the previous Mandant can still be
    /// read after the reset.
    /// </summary>
    public int MandantIdBeforeReset { get; private set; }

    /// <summary>
    /// Captures are processed first, then presence entries, then files. An exception stops the
    /// types that follow and is only logged.
    /// </summary>
    private async Task ProcessLocalChanges()
    {
        try
        {
            // start processing with TypeZErfassungApp...
            await ProcessLocalChanges<TypeZErfassungApp>();
            // continue processing with TypeZPraesenzzeitApp
            await ProcessLocalChanges<TypeZPraesenzzeitApp>();
            await ProcessLocalChanges<Dateien>();
        }
        catch (Exception e)
        {
            Log.logger.Error("ProcessLocalChanges");
            Log.logger.Error(e);
        }
    }

    /// <summary>
    /// Collects every row still marked New or Edit, across the whole table, and queues a delete
    /// task for rows flagged Deleted and a post task for all others.
    /// </summary>
    private async Task ProcessLocalChanges<T>() where T : class, IEditableType, new()
    {
        List<T> lostEntities = await _repositoryFactory.CreateUnfilteredRepository(MandantId).Query<T>().Where(x =>
                x.SyncStatus == SyncStatus.Edit || x.SyncStatus == SyncStatus.New)
            .ToListAsync();

        Log.logger.Info($"process {lostEntities.Count} local Changes");

        foreach (T entity in lostEntities)
        {
            _cloudCommunication.AddTask(entity.Deleted
                ? new CloudCommunicationDeleteEntity<T>(entity)
                : new CloudCommunicationPostEntity<T>(entity));
        }
    }

    /// <summary>
    /// Turns an existing capture into a new open entry starting now: rounded start, no end, zero
    /// hours, a new Guid, status New and today's date. It is not saved here. When the Guid is not
    /// found, it returns an empty entry with a fresh Guid.
    /// </summary>
    public async Task<TypeZErfassungApp> GetErfassungCopyToResume(Guid guid)
    {
        IRepository repo = _repositoryFactory.CreateRepository(MandantId);
        TypeZErfassungApp? entity = await repo.SelectSingle<TypeZErfassungApp>(guid);

        if (entity == null)
        {
            Log.logger.Warn($"Could not find Erfassung entity for dbId {guid}");
            return new TypeZErfassungApp {Guid = Guid.NewGuid()};
        }

        entity.ZER_Von = _permissions.GetRoundedTime(DateTime.Now);
        entity.ZER_Bis = null;
        entity.ZER_Std100 = 0;
        entity.Guid = Guid.NewGuid();
        entity.SyncStatus = SyncStatus.New;
        entity.Date = DateTimeHelper.Today;
        return entity;
    }

    /// <summary>
    /// Resets only when the command is newer than the last full sync. Before any full sync, or
    /// before a Mandant is selected, the comparison is against DateTime.MinValue, so any command
    /// triggers the reset.
    /// </summary>
    public async void Receive(ResetMandantCommandReceived message)
    {
        Log.logger.Info($"received Command to reset current Mandant {MandantId}");
        DateTime lastFullSync = DateTime.MinValue;
        if (GrundlagenMandant is not null)
        {
            lastFullSync = (await GrundlagenMandant.TryReadDateTimeAsync(KeyNameMandant.LastFullSync)) ?? DateTime.MinValue;
        }
        if (message.CommandTime > lastFullSync)
        {
            // Remember MandantId to reset it later
            MandantIdBeforeReset = MandantId;
            // Reset local database
            ResetMandant();
            WeakReferenceMessenger.Default.Send(new ResetMandantDoneMessage());
        }
    }

    /// <summary>
    /// Clears only this property. The user on the permissions object and the remembered last user
    /// stay as they are.
    /// </summary>
    public void LogoutUser() { LoggedInUser = null; }

    /// <summary>
    /// Maps each name in _tablesNames to its entity type. The two Faktura tables also queue a
    /// download of their data right after creation. An unknown name throws NotImplementedException.
    /// </summary>
    private async Task CreateTable(SQLiteAsyncConnection connection, string tableName)
    {
        Log.logger.Info("create Table {TableName}", tableName);
        if (tableName == "PT2_Erfassung")
            await connection.CreateTableAsync<TypeZErfassungApp>();
        else if (tableName == "PT2_Praesenz")
            await connection.CreateTableAsync<TypeZPraesenzzeitApp>();
        else if (tableName == "PT2_User")
            await connection.CreateTableAsync<TypeUserApp>();
        else if (tableName == "PT2_Kostenarten")
            await connection.CreateTableAsync<Kostenart>();
        else if (tableName == "PT2_Kostenstellen")
            await connection.CreateTableAsync<Kostenstelle>();
        else if (tableName == "PT2_KWerkauftrag")
            await connection.CreateTableAsync<Werkauftrag>();
        else if (tableName == "PT2_KAuftrag")
            await connection.CreateTableAsync<Auftrag>();
        else if (tableName == "PT2_Projekt")
            await connection.CreateTableAsync<Projekt>();
        else if (tableName == "PT2_Adressen")
            await connection.CreateTableAsync<Adresse>();
        else if (tableName == "PT2_Material")
            await connection.CreateTableAsync<Material>();
        else if (tableName == "PT2_Gruppen")
            await connection.CreateTableAsync<Gruppen>();
        else if (tableName == "PT2_GruppenKA")
            await connection.CreateTableAsync<GruppenKA>();
        else if (tableName == "PT2_GruppenKS")
            await connection.CreateTableAsync<GruppenKS>();
        else if (tableName == "PT2_Filter")
            await connection.CreateTableAsync<GruppenFilter>();
        else if (tableName == "PT2_GruppenTeam")
            await connection.CreateTableAsync<GruppenTeam>();
        else if (tableName == "PT2_Projektphasen")
            await connection.CreateTableAsync<Projektphasen>();
        else if (tableName == "PT2_Dateien")
            await connection.CreateTableAsync<Dateien>();
        else if (tableName == "PT2_FakturaTypes")
        {
            await connection.CreateTableAsync<FakturaTypesDto>();
            _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.FakturaTypes));
        }
        else if (tableName == "PT2_GruppenFaktura")
        {
            await connection.CreateTableAsync<GruppenFakturaTypes>();
            _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.GruppenFakturaTypes));
        }
        else
            throw new NotImplementedException("unknown Table " + tableName + ". Cannot create it");
    }

    /// <summary>
    /// Runs in this order: upgrade the version, add missing columns, then clean the user table.
    /// </summary>
    private async Task CheckDbVersion()
    {
        await UpdateDatabaseIfNeeded();
        await AddMissingColumns();
        await CleanUserTable();
    }

    /// <summary>
    /// Rows with LPE_Nr 0 or NULL are deleted only when at least one user with a positive LPE_Nr
    /// exists. A table holding only such rows is left untouched.
    /// </summary>
    private async Task CleanUserTable()
    {
        SQLiteAsyncConnection conn = new(DbFileNameMandant, SqLiteConstants.Flags);
        List<TypeUserApp> list = await conn.QueryAsync<TypeUserApp>("select * from PT2_User");
        bool hasInvalidUsers = list.Exists(x => x.LPE_Nr == 0);
        if (hasInvalidUsers)
        {
            bool hasValidUsers = list.Exists(x=> x.LPE_Nr > 0);
            if (hasValidUsers)
            {
                // we have some strange invalid users and some valid users -> delete invalids
                Log.Info("Clean old users");
                await conn.ExecuteAsync($"delete from PT2_User where LPE_Nr=0 or LPE_NR IS NULL");
            }
        }
    }

    /// <summary>
    /// AddColumns returns true when it added columns. In that case a download of that data type is
    /// queued so the new columns are filled. Captures, presence entries and the filter columns of
    /// the five listed tables are extended without a re-download.
    /// </summary>
    private async Task AddMissingColumns()
    {
        SQLiteAsyncConnection conn = new(DbFileNameMandant, SqLiteConstants.Flags);

        if (await TypeUserApp.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetUser());

        if (await Gruppen.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Gruppen));

        await TypeZErfassungApp.AddColumns(conn);
        await TypeZPraesenzzeitApp.AddColumns(conn);

        await SqliteFilter.AddFilterColumns(conn, "PT2_Material");
        await SqliteFilter.AddFilterColumns(conn, "PT2_Adressen");
        await SqliteFilter.AddFilterColumns(conn, "PT2_Projekt");
        await SqliteFilter.AddFilterColumns(conn, "PT2_KAuftrag");
        await SqliteFilter.AddFilterColumns(conn, "PT2_KWerkauftrag");

        if (await Projekt.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Projekt));
        if (await Auftrag.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Auftrag));
        if (await Werkauftrag.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Werkauftrag));
        if (await Material.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Material));
        if (await Kostenart.AddColumns(conn)) _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Kostenart));
    }

    /// <summary>
    /// Only the step from version 1 is known: PT2_Kostenarten is dropped, recreated and downloaded
    /// again. Any other version throws NotImplementedException.
    /// </summary>
    private async Task UpdateDatabaseByOneVersion(int currentDbVersion)
    {
        SQLiteAsyncConnection connection = new(DbFileNameMandant, SqLiteConstants.Flags);
        await Task.Delay(1); // so return Task will not directly return and throw exceptions
        if (currentDbVersion == 1)
        {
            // simplest update! we have no data to lose, drop and recreate table
            await connection.ExecuteAsync("drop table PT2_Kostenarten");
            await CreateTable(connection, "PT2_Kostenarten");
            _cloudCommunication.AddTask(new CloudCommunicationGetDataFromCloud(DataTypes.Kostenart));
        }
        else throw new NotImplementedException($"Database update from version {currentDbVersion} not known");
    }

    /// <summary>
    /// When no version is stored, DbVersionApp is assumed, so a new database is treated as current.
    /// Each loop pass raises the version by one. The finally block saves the raised version even
    /// when a step failed, so a failed step is not retried and the loop always ends. Example:
    /// stored 1 and app 2 give one step and a stored version of 2.
    /// </summary>
    private async Task UpdateDatabaseIfNeeded()
    {
        int currentVersion = await GrundlagenMandant.ReadAsync(KeyNameMandant.DbVersion, DbVersionApp);
        while (currentVersion < DbVersionApp)
        {
            Log.logger.Info($"update Mandant {MandantId} Db from Version {currentVersion} to {DbVersionApp}");
            try
            {
                await UpdateDatabaseByOneVersion(currentVersion);
            }
            catch (Exception e)
            {
                Log.logger.Error(e);
            }
            finally
            {
                currentVersion++;
                await GrundlagenMandant.WriteAsync(KeyNameMandant.DbVersion, currentVersion);
            }
        }
    }
}
