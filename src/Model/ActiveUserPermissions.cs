/*
 * Keeps the permission set of the app user for one mandant and rebuilds it from the database on
 * request. LoadForUser works out which user is being edited (a team-light selection or else the
 * logged-in user) and reads that user's group row and the logged-in user's group row. It turns
 * their flag strings and columns into the boolean and numeric properties, replaces the permitted
 * cost-centre, cost-type, billing-type and LPE collections and the filters, then sends
 * PermissionsChangedMessage. Messenger notifications about group tables, full reloads or a team
 * user selection all go through LoadDelayed, which collapses bursts into one load. Server time
 * from the SignalR login is compared with the local clock, and a large gap turns recording into
 * view-only.
 */
using System.Collections.Concurrent;
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.DateTimeHelper;
using TalriTia.Maui.Dialogs;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using NLog;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Resources;

namespace PocketTime.Model;

/// <summary>
/// Class responsible for maintaining the available permissions for the Applications-User
/// </summary>
public class ActiveUserPermissions : IRecipient<FullDataReloadMessage>, IRecipient<EntityChangedMessage<Gruppen>>,
    IRecipient<EntityChangedMessage<GruppenTeam>>, IRecipient<EntityChangedMessage<GruppenFilter>>, IRecipient<EntityChangedMessage<GruppenKA>>,
    IRecipient<EntityChangedMessage<GruppenKS>>, IRecipient<EntityChangedMessage<GruppenFakturaTypes>>, IRecipient<TeamLightUserSelectedMessage>, IRecipient<SignalRLoginMessage>
{
    #region public readonly values & Properties

    /// <summary>
    /// Booking lock date: every date on or before it is locked. ParsePermissions sets it from the
    /// selected user's group.
    /// </summary>
    private DateOnly _buchungssperre;
    /// <summary>
    /// Server clock value taken from the most recent SignalR login message. It is only used while
    /// _lastReceivedServerTime is less than an hour old.
    /// </summary>
    private DateTime _serverTime;
    private readonly IMauiDialogService _dialogService;
    private readonly TeamErfassungManager _teamErfassungManager;

    public TypeUserApp? LoggedInUser { get; set; }

    /// <summary>
    /// A team-light selection of 0 means none, so the logged-in user's LPE is used, or 0 if no user
    /// is set. A result of 0 makes LoadForUser stop. Example: selected 0 and logged-in 42 gives 42;
    /// selected 17 gives 17.
    /// </summary>
    public int LpeIdToLoad => _teamErfassungManager.TeamLightSelectedUserLpe == 0
        ? LoggedInUser?.USR_LPE_ID ?? 0
        : _teamErfassungManager.TeamLightSelectedUserLpe;

    /// <summary>
    /// The group-name assigned to the user permissions
    /// </summary>
    public string GroupName { get; private set; } = "";

    public int MandantID { get; set; }

    /// <summary>
    /// Each load assigns a new bag to these collections rather than emptying the old one, so a
    /// caller that keeps the old reference still sees the previous set.
    /// </summary>
    public ConcurrentBag<string> PermittedKostenstellen { get; private set; } = new();
    public ConcurrentBag<string> PermittedKostenarten { get; private set; } = new();
    public ConcurrentBag<string> PermittedFakturaTypes { get; private set; } = new();
    public ConcurrentBag<int> PermittedLpeIds { get; private set; } = new();
    /// <summary>
    /// Replaced when the group has filters for an existing user, otherwise emptied in place.
    /// </summary>
    public List<GruppenFilter> CurrentFilter { get; private set; } = [];

    private bool _isFirstLoad = true;

    #endregion

    #region Initialisation

    /// <summary>
    /// Belongs to the delayed load that is currently waiting; LoadDelayed cancels it when a newer
    /// change arrives.
    /// </summary>
    private CancellationTokenSource _tokenSource = new();
    /// <summary>
    /// MinValue makes CheckServerTimeVsLocalTime treat the server time as never received.
    /// </summary>
    private DateTime _lastReceivedServerTime = DateTime.MinValue;

    /// <summary>
    /// The default WeakReferenceMessenger holds only weak references, so this instance must be kept
    /// alive elsewhere to go on receiving messages.
    /// </summary>
    public ActiveUserPermissions(IMauiDialogService dialogService, TeamErfassungManager teamErfassungManager)
    {
        //Register messenger for full database reload because in this case we might need to reload the permissions
        WeakReferenceMessenger.Default.Register<FullDataReloadMessage>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<Gruppen>>(this);

        WeakReferenceMessenger.Default.Register<EntityChangedMessage<GruppenTeam>>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<GruppenFilter>>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<GruppenKA>>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<GruppenKS>>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<GruppenFakturaTypes>>(this);
        WeakReferenceMessenger.Default.Register<SignalRLoginMessage>(this);
        WeakReferenceMessenger.Default.Register<TeamLightUserSelectedMessage>(this);
        _dialogService = dialogService;
        _teamErfassungManager = teamErfassungManager;
    }

    /// <summary>
    /// Catches and logs every exception from LoadForUser, because the async void message handlers
    /// reach it through LoadDelayed and an uncaught exception there would not reach any caller.
    /// </summary>
    public async Task TryLoadForUser()
    {
        try
        {
            await LoadForUser();
        }
        catch (Exception e)
        {
            Log.logger.Error("Problem loading the permissions");
            Log.logger.Error(e);
        }
    }

    public async Task LoadForUser()
    {
        // MandantID selects the database and LpeIdToLoad the user, so nothing can be loaded while
        // either is 0.
        if (LpeIdToLoad == 0 || MandantID == 0)
        {
            Log.logger.Error($"Cannot load Permissions because Mandant {MandantID} or {nameof(LoggedInUser)} are not set ");
            return;
        }
        var bo = new DbRepository(MandantID);
        var userSelected = await bo.SelectSingle<TypeUserApp, int>(LpeIdToLoad);
        TypeUserApp? userLoggedIn = userSelected;
        // With no logged-in user this falls back to the selected LPE, and the second query only
        // runs when the two LPEs differ.
        var lpe_loggedin = LoggedInUser?.USR_LPE_ID ?? LpeIdToLoad;
        Log.logger.Trace($"Load permissions for user {lpe_loggedin}");
        if (lpe_loggedin != LpeIdToLoad)
        {
            userLoggedIn = await bo.SelectSingle<TypeUserApp, int>(lpe_loggedin);
        }

        if (userSelected == null)
        {
            Log.logger.Error($"Could not load user for Mandant {MandantID} and LPE {LpeIdToLoad} because the user was not found");
            return;
        }

        // A missing logged-in user is tolerated by using the selected user for both roles; a
        // missing selected user aborts the load.
        if (userLoggedIn == null)
        {
            Log.logger.Warn($"Could not load logged-in user for Mandant {MandantID} and LPE {LoggedInUser?.USR_LPE_ID} because the user was not found");
            userLoggedIn = userSelected;
        }

        // The selected user's group supplies most flags and the KS/KA/billing lists and filters.
        // The logged-in user's group supplies the team and preview flags and the LPE IDs that may
        // be acted for.
        var permissionsSelectedUser = await bo.SelectSingle<Gruppen, int>(userSelected.USR_BER_ID);
        var permissionsLoggedInUser = await bo.SelectSingle<Gruppen, int>(userLoggedIn.USR_BER_ID);
        if (permissionsSelectedUser == null)
        {
            Log.logger.Error($"Could not load permissions for Mandant {MandantID} and LPE {LpeIdToLoad} and BER_ID {userSelected.USR_BER_ID} because the permission was not found in PT2_Gruppen");
            return;
        }

        GroupName = permissionsSelectedUser.BER_Bezeichnung;

        // Flags are parsed before the lists are loaded, and PermissionsChangedMessage is sent only
        // after both steps are done.
        ParsePermissions(permissionsSelectedUser, permissionsLoggedInUser);

        await LoadPermittedKostenstellen(bo, userSelected.USR_BER_ID);
        await LoadPermittedKostenarten(bo, userSelected.USR_BER_ID);
        await LoadPermittedFakturaTypes(bo, userSelected.USR_BER_ID);
        await LoadPermittedLpeIds(bo, userLoggedIn.USR_BER_ID);
        await LoadFilter(bo, userSelected.USR_BER_ID);

        WeakReferenceMessenger.Default.Send(new PermissionsChangedMessage());
        // Runs after parsing because ParsePermissions resets ZerNurAnsicht and AllowPresence from
        // the database and sets StundenAbweichungMax, which the check needs.
        CheckServerTimeVsLocalTime();
        if (_isFirstLoad)
        {
            _isFirstLoad = false;
        }
    }

    private async Task LoadFilter(DbRepository repository, int BER_ID)
    {
        var filtersList = await repository.Query<GruppenFilter>().Where(x => x.PFI_BER_ID == BER_ID).ToListAsync();
        // Filters are resolved against the user being edited (LpeIdToLoad), not against the
        // logged-in user.
        var users = await repository.Query<TypeUserApp>().Where(x => x.USR_LPE_ID == LpeIdToLoad).ToListAsync();

        var user = users.FirstOrDefault();
        if (user != null && filtersList.Any())
        {
            // ParseSql is applied to each filter with that user, before the list becomes
            // CurrentFilter.
            filtersList.ForEach(x => x.ParseSql(user));
            CurrentFilter = filtersList;
        }
        else
        {
            CurrentFilter.Clear();
        }
    }

    public bool FilterContainsType(string type)
    {
        // Case-insensitive substring match on the filter's table name, so "Auftrag" also matches a
        // table such as "PT2_Auftrag".
        return CurrentFilter.Exists(x => x.PFI_Tabelle.ToLower().Contains(type.ToLower()));
    }

    public string? GetFilterSqlForType(string type)
    {
        // Strips everything up to and including the first underscore: "PT2_Auftrag" becomes
        // "Auftrag". Without an underscore IndexOf gives -1, +1 gives 0 and the whole string is
        // kept. The first matching filter's SQL is returned, or null if none matches.
        type = type[(type.IndexOf('_') + 1)..];
        return CurrentFilter.Find(x => x.PFI_Tabelle.ToLower().Contains(type.ToLower()))?.PFI_SQL;
    }

    private async Task LoadPermittedKostenstellen(IRepository repository, int BER_ID)
    {
        var ksAssignedToUser = await repository.Query<GruppenKS>().Where(x => x.GKS_BER_ID == BER_ID).ToListAsync();
        PermittedKostenstellen = new ConcurrentBag<string>(ksAssignedToUser.Select(x => x.GKS_KS));
    }

    private async Task LoadPermittedKostenarten(IRepository repository, int BER_ID)
    {
        var kaAssignedToUser = await repository.Query<GruppenKA>().Where(x => x.GKA_BER_ID == BER_ID).ToListAsync();
        PermittedKostenarten = new ConcurrentBag<string>(kaAssignedToUser.Select(x => x.GKA_KA));
    }

    private async Task LoadPermittedFakturaTypes(IRepository repository, int BER_ID)
    {
        var ftAssignedToUser = await repository.Query<GruppenFakturaTypes>().Where(x => x.GFT_BER_ID == BER_ID).ToListAsync();
        PermittedFakturaTypes = new ConcurrentBag<string>(ftAssignedToUser.Select(x => x.GFT_Code));
    }

    private async Task LoadPermittedLpeIds(IRepository repository, int BER_ID)
    {
        var lpeIdsTeamAssignedToUser = await repository.Query<GruppenTeam>().Where(x => x.GTE_BER_ID == BER_ID).ToListAsync();
        // Built from the logged-in user's group, because it lists whose times that user may
        // record.
        PermittedLpeIds = new ConcurrentBag<int>(lpeIdsTeamAssignedToUser.Select(x => x.GTE_LPE));

        // The logged-in user's own LPE is always added; the bag does not remove duplicates.
        if (LoggedInUser != null)
        {
            PermittedLpeIds.Add(LoggedInUser.USR_LPE_ID);
        }
    }

    #endregion

    private void ParsePermissions(Gruppen permissionsSelectedUser, Gruppen? permissionsLoggedInUser)
    {
        if (permissionsLoggedInUser == null)
        {
            Log.logger.Warn($"{nameof(permissionsLoggedInUser)} was null => load for selected user instead");
            permissionsLoggedInUser = permissionsSelectedUser;
        }

        // Right-padding with '0' lets short flag strings be indexed safely, with the missing
        // positions read as off: "11" becomes "11000", which gives TypIntern and TypAdresse true.
        // Longer strings are not cut; characters past the read positions are ignored.
        permissionsSelectedUser.BER_Typ = permissionsSelectedUser.BER_Typ.PadRight(5, '0');
        permissionsSelectedUser.BER_Art = permissionsSelectedUser.BER_Art.PadRight(4, '0');

        TypIntern = permissionsSelectedUser.BER_Typ[0] == '1';
        TypAdresse = permissionsSelectedUser.BER_Typ[1] == '1';
        TypAuftrag = permissionsSelectedUser.BER_Typ[2] == '1';
        TypWerkauftrag = permissionsSelectedUser.BER_Typ[3] == '1';
        TypProjekt = permissionsSelectedUser.BER_Typ[4] == '1';

        ArtKostenart = permissionsSelectedUser.BER_Art[0] == '1';
        ArtMaterial = permissionsSelectedUser.BER_Art[1] == '1';
        ArtSpesen = permissionsSelectedUser.BER_Art[2] == '1';
        ArtKm = permissionsSelectedUser.BER_Art[3] == '1';

        // Numeric columns count as enabled when they are non-zero.
        AllowPresence = permissionsSelectedUser.BER_Praesenzzeit != 0;
        InZukunftErlauben = permissionsSelectedUser.BER_InZukunftErlauben != 0;
        ZerNurAnsicht = permissionsSelectedUser.BER_ZERnurAnsicht != 0;
        _buchungssperre = DateOnly.FromDateTime(permissionsSelectedUser.BER_Buchungssperre);
        ZpzAutomatik = permissionsSelectedUser.BER_ZPZ_automatik != 0;
        DatumMutieren = permissionsSelectedUser.BER_DatumMutieren != 0;
        Fakturierung = permissionsSelectedUser.BER_Fakt;
        KostenstelleBer = permissionsSelectedUser.BER_KS;
        TageVeraenderbar = permissionsSelectedUser.BER_TageVeraenderbar;
        ZerStartStop = permissionsSelectedUser.BER_ZER_startstop != 0;
        ZpzStartStop = permissionsSelectedUser.BER_ZPZ_startstop != 0;
        // A stored 0 means the default of 12 hours.
        StartStopMaximumDiff = TimeSpan.FromHours(permissionsSelectedUser.BER_StartStopStunden == 0 ? 12 : permissionsSelectedUser.BER_StartStopStunden);
        ProjektphasenIgnorieren = permissionsSelectedUser.BER_PhasenIgnorieren != 0;
        StundenAbweichungMax = permissionsSelectedUser.BER_StundenAbweichung;
        // These team and preview flags come from the logged-in user's group, so a team user keeps
        // them while editing someone else.
        PreviewFeaturesEnabled = permissionsLoggedInUser.BER_PreviewFeatures != 0;
        TeamAuchMaterial = permissionsLoggedInUser.BER_TeamAuchMaterial != 0;
        TeamErfassung = permissionsLoggedInUser.BER_Teamerfassung != 0;
        TeamLight = permissionsLoggedInUser.BER_TeamLight != 0;
        TeamPräsenz = permissionsLoggedInUser.BER_TeamPraesenzzeit != 0;
        RundenMinuten = permissionsSelectedUser.BER_Runden;
        StundenSchnellauswahlMin = permissionsSelectedUser.BER_StundenSchnellauswahlMin;
        StundenSchnellauswahlMax = permissionsSelectedUser.BER_StundenSchnellauswahlMax;
        AllowErfassung = permissionsSelectedUser.BER_ErfassungAktivieren != 0;
        FotosAktivieren = permissionsSelectedUser.BER_FotosAktivieren != 0;
        FotosResizeToPixel = permissionsSelectedUser.BER_FotosResize;
        ZusatztextMut = permissionsSelectedUser.BER_ZusatztextMut != 0;
        BezeichnungMut = permissionsSelectedUser.BER_BezeichnungMut != 0;
    }

    private bool DateIsBeforeBuchungssperre(DateOnly date)
    {
        // Inclusive: the lock date itself is also locked.
        return date <= _buchungssperre;
    }

    public bool UserIsAllowedToEditThisDate(DateOnly date, out string message)
    {
        //Check 1: is it in the future?
        if (date > DateTimeHelper.Today && !InZukunftErlauben)
        {
            message = LangRes.MessageNoPermissionFuture;
            Log.logger.Trace("User not allowed to edit future times");
            return false;
        }

        //Check 2: Buchungssperre
        if (DateIsBeforeBuchungssperre(date))
        {
            message = LangRes.MessageNoPermissionBuchungssperre;
            Log.logger.Trace("Date is before Buchungssperre. User is not allowed.");
            return false;
        }

        //Check 3: Tage veraenderbar
        if (date.AddDays(TageVeraenderbar) < DateTimeHelper.Today)
        {
            message = LangRes.MessageNoPermissionPast;
            Log.logger.Trace("User not allowed because TageVeraenderbar limit reached");
            return false;
        }

        message = "";
        return true;
    }
    /// <summary>
    /// Only reloads when the full reload covers permission data.
    /// </summary>
    public async void Receive(FullDataReloadMessage message)
    {
        if (message.DoINeedToReload(MandantDataType.Permissions))
        {
            await LoadDelayed();
        }
    }

    public async void Receive(EntityChangedMessage<Gruppen> message)
    {
        await LoadDelayed();
    }

    public void Receive(SignalRLoginMessage message)
    {
        // The local receive time is stored with it, so that the check can expire stale server
        // time.
        _serverTime = message.ServerTime;
        _lastReceivedServerTime = DateTime.Now;
        CheckServerTimeVsLocalTime();
    }

    public async void Receive(EntityChangedMessage<GruppenTeam> message)
    {
        await LoadDelayed();
    }

    public async void Receive(EntityChangedMessage<GruppenFilter> message)
    {
        await LoadDelayed();
    }

    public async void Receive(EntityChangedMessage<GruppenKA> message)
    {
        await LoadDelayed();
    }

    public async void Receive(EntityChangedMessage<GruppenKS> message)
    {
        await LoadDelayed();
    }

    public async void Receive(EntityChangedMessage<GruppenFakturaTypes> message)
    {
        await LoadDelayed();
    }

    public async void Receive(TeamLightUserSelectedMessage message)
    {
        await LoadDelayed();
    }

    private void CheckServerTimeVsLocalTime()
    {
        var timeSinceLastReceive = DateTime.Now - _lastReceivedServerTime;
        // Server time older than one hour, including the initial MinValue, skips the check.
        if (timeSinceLastReceive.TotalHours >= 1)
        {
            Log.logger.Trace("no server Time received yet");
            return;
        }

        var timeDifference = _serverTime - DateTime.Now;
        // The tolerance is StundenAbweichungMax hours plus one minute. With a maximum of 0, any
        // gap over one minute triggers.
        if (timeDifference.Duration().TotalHours > StundenAbweichungMax + TimeSpan.FromMinutes(1).TotalHours)
        {
            // These overrides last until the next ParsePermissions run sets them again from the
            // database.
            ZerNurAnsicht = true;
            AllowPresence = false;
            WeakReferenceMessenger.Default.Send(new PermissionsChangedMessage());
            // The alert is marshalled to the UI thread because message handlers may run on other
            // threads.
            MainThread.BeginInvokeOnMainThread(() => _dialogService.DisplayAlert(LangRes.Error, LangRes.MessageTimeDiffToServerTooBig, LangRes.OK));
        }
    }

    public async Task LoadDelayed()
    {
        //Cancel and create a new one for the next transaction
        _tokenSource.Cancel();
        _tokenSource.Dispose();
        _tokenSource = new CancellationTokenSource();

        // ContinueWith runs whether or not the delay was cancelled, so a cancelled delay ends
        // quietly through the IsCanceled check instead of throwing to the awaiting handler.
        await Task.Delay(TimeSpan.FromMilliseconds(100), _tokenSource.Token)
            .ContinueWith(async t =>
            {
                if (!t.IsCanceled)
                {
                    await TryLoadForUser();
                }
            }).Unwrap();
    }

    public TimeSpan? GetRoundedTime(TimeSpan? time)
    {
        // The rounding step in minutes comes from the selected user's group (BER_Runden).
        return DateTimeHelper.RoundToMinutes(time, RundenMinuten);
    }

    public DateTime? GetRoundedTime(DateTime? dateTime)
    {
        return DateTimeHelper.RoundToMinutes(dateTime, RundenMinuten);
    }

    public bool TypIntern { get; private set; }
    public bool TypAdresse { get; private set; }
    public bool TypAuftrag { get; private set; }
    public bool ArtMaterial { get; private set; }
    public bool ArtKm { get; private set; }
    public bool AllowPresence { get; private set; }
    public bool InZukunftErlauben { get; private set; }
    public bool ZerNurAnsicht { get; private set; }
    public TypeUserApp? TeamLightUserSelected { get; private set; }
    public bool ZpzAutomatik { get; private set; }
    public bool DatumMutieren { get; private set; }
    public GroupPermission Fakturierung { get; private set; }
    public GroupPermission KostenstelleBer { get; private set; }
    public int TageVeraenderbar { get; private set; }
    public bool ZerStartStop { get; private set; }
    public bool ZpzStartStop { get; private set; }
    public TimeSpan StartStopMaximumDiff { get; private set; }
    public bool ProjektphasenIgnorieren { get; private set; }
    public int StundenAbweichungMax { get; private set; }
    public bool PreviewFeaturesEnabled { get; private set; }
    public bool TeamAuchMaterial { get; private set; }
    public bool ArtSpesen { get; private set; }
    public bool TypWerkauftrag { get; private set; }
    public bool TypProjekt { get; private set; }
    public bool ArtKostenart { get; private set; }
    public bool TeamErfassung { get; private set; }
    public bool TeamLight { get; private set; }
    public bool TeamPräsenz { get; private set; }
    public int RundenMinuten { get; private set; }
    public int StundenSchnellauswahlMin { get; private set; }
    /// <summary>
    /// True when any one of the three team modes is granted to the logged-in user's group.
    /// </summary>
    public bool IsTeamEnabled => TeamErfassung || TeamLight || TeamPräsenz;
    public int StundenSchnellauswahlMax { get; private set; }
    public bool AllowErfassung { get; private set; }
    public bool FotosAktivieren { get; private set; }
    public int FotosResizeToPixel { get; private set; }
    public bool BezeichnungMut { get; private set; }
    public bool ZusatztextMut { get; private set; }
}
