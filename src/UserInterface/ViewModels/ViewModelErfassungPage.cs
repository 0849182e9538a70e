/*
 * Page view model for the time-entry screen. It exposes the record buttons, totals and date label
 * by combining live button state from ViewModelOverview with the selected date and view held by
 * ViewModelErfassungList. It also reads team-mode state from TeamErfassungManager, rights from
 * ActiveUserPermissions and the terminal flag from TerminalAutoLock. Most properties are computed
 * on read. The class keeps them current by relaying the overview's PropertyChanged events and by
 * raising batches of notifications when it receives messenger messages or when the page appears.
 * SelectedDayIsToday is the switch: on any other day, several buttons show a fixed stopped state
 * or are hidden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia.DateTimeHelper;
using PocketTime.Model;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using Color = Microsoft.Maui.Graphics.Color;
using PocketTime.Model.Database.DatatypesApp;
using System.Linq;

namespace PocketTime.UserInterface;

public partial class ViewModelErfassungPage : ObservableObject, IRecipient<ErfassungListViewReloadedMessage>, IRecipient<MandantSelectedMessage>, IRecipient<AppStatusUpdateMessage>, IRecipient<AppBecomesActiveMessage>,
                                               IRecipient<TeamLightUserSelectedMessage>, IRecipient<TeamErfassungChangedMessage>, IRecipient<PermissionsChangedMessage>, IRecipient<TerminalActiveMessage>
{
    /// <summary>
    /// Source of the live start/stop and pause button state that the date-dependent properties
    /// below pass through or override.
    /// </summary>
    private readonly ViewModelOverview _viewModelOverview;
    /// <summary>
    /// Holds the selected date, current view, time filter and totals; date navigation and view
    /// switching are delegated to it.
    /// </summary>
    private readonly ViewModelErfassungList _viewModelErfassungList;
    private readonly TeamErfassungManager _teamErfassungManager;
    private readonly ActiveUserPermissions _permissions;
    private readonly TerminalAutoLock _terminalAutoLock;

    private readonly IMandant _mandant;

    public ViewModelErfassungPage(ViewModelOverview viewModelOverview, ViewModelErfassungList modelErfassungListViewExpander,
                                  TeamErfassungManager teamErfassungManager, ActiveUserPermissions permissions, TerminalAutoLock terminalAutoLock, IMandant mandant)
    {
        _viewModelOverview = viewModelOverview;
        // Each overview change is raised again under the same name, so bindings to pass-through
        // properties such as PauseButtonText update without extra code here.
        _viewModelOverview.PropertyChanged += ViewModelOverview_PropertyChanged;
        _viewModelErfassungList = modelErfassungListViewExpander;
        _teamErfassungManager = teamErfassungManager;
        _permissions = permissions;
        _terminalAutoLock = terminalAutoLock;
        _mandant = mandant;

        // The default WeakReferenceMessenger keeps only weak references to recipients, so
        // registering does not by itself keep this instance alive.
        WeakReferenceMessenger.Default.Register<MandantSelectedMessage>(this);
        WeakReferenceMessenger.Default.Register<ErfassungListViewReloadedMessage>(this);
        WeakReferenceMessenger.Default.Register<AppStatusUpdateMessage>(this);
        WeakReferenceMessenger.Default.Register<AppBecomesActiveMessage>(this);
        WeakReferenceMessenger.Default.Register<TeamLightUserSelectedMessage>(this);
        WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<TeamErfassungChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<TerminalActiveMessage>(this);
    }

    private void ViewModelOverview_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(e.PropertyName);
    }

    /// <summary>
    /// Re-raises the team, terminal and login properties, which otherwise change only when a
    /// matching message arrives, so the page shows current values each time it appears.
    /// </summary>
    public void ViewOnAppearing()
    {
        OnPropertyChanged(nameof(StringTeamErfassungUser));
        OnPropertyChanged(nameof(StringTeamLightUser));
        OnPropertyChanged(nameof(TeamErfassungActive));
        OnPropertyChanged(nameof(TeamLightUserSelected));
        OnPropertyChanged(nameof(IsTerminalEnabledOnWindows));
        OnPropertyChanged(nameof(LoggedInUser));
    }

    /// <summary>
    /// Builds a new collection on every read; on Windows the first column gets width 0, which
    /// collapses it, while other platforms give it 30 units.
    /// </summary>
    public ColumnDefinitionCollection ColumnDefinitionHeader
    {
        get
        {
            return DeviceInfo.Platform == DevicePlatform.WinUI ?
                   [new ColumnDefinition { Width = 0 }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = 40 }]
                   : [new ColumnDefinition { Width = 30 }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = 40 }];
        }
    }

    public bool ButtonCalendarVisible
    {
        get => DeviceInfo.Platform != DevicePlatform.WinUI;
    }

    public bool IsTerminalEnabledOnWindows
    {
        get => DeviceInfo.Platform == DevicePlatform.WinUI && _terminalAutoLock.IsTerminalEnabled;
    }

    private bool SelectedDayIsToday
    {
        // Drives most button properties below, so a date change must be followed by
        // OnPropertyChangedStatus for the buttons to re-evaluate.
        get => _viewModelErfassungList.SelectedDate == DateTimeHelper.Today;
    }

    public string? PresenceButtonText
    {
        get => SelectedDayIsToday ? _viewModelOverview.PresenceButtonText : LangRes.Presence;
    }

    public string PauseButtonText
    {
        get => _viewModelOverview.PauseButtonText;
    }

    public string PresenceButtonGlyph
    {
        get => SelectedDayIsToday ? _viewModelOverview.PresenceButtonGlyph : "\uDB86\uDD9F";
    }

    public bool PauseIsActive
    {
        get => _viewModelOverview.PauseIsActive;
    }

    public bool PresenceButtonVisible
    {
        // On a past day with ZpzStartStop granted the button is hidden; without that right it
        // stays visible for back-entry, provided the overview also shows it.
        get => _viewModelOverview.PresenceButtonVisible && (SelectedDayIsToday || !_permissions.ZpzStartStop);
    }

    public bool ErfassungButtonVisible
    {
        get => _viewModelOverview.ErfassungButtonVisible && (SelectedDayIsToday || !_permissions.ZerStartStop);
    }

    public bool PauseButtonVisible
    {
        // Pause is only offered for today, whatever the permissions.
        get => _viewModelOverview.PauseButtonVisible && SelectedDayIsToday;
    }

    public Color ErfassungButtonColor
    {
        // For any day other than today the button shows the fixed stopped color instead of the
        // live recording color.
        get => SelectedDayIsToday ? _viewModelOverview.ErfassungButtonColor : ViewModelOverview.TimeStoppedButtonColor;
    }

    public string? ErfassungButtonText
    {
        get => _viewModelOverview.ErfassungButtonText;
    }

    public Color PresenceButtonColor
    {
        get => SelectedDayIsToday ? _viewModelOverview.PresenceButtonColor : ViewModelOverview.TimeStoppedButtonColor;
    }

    public Color PauseButtonColor
    {
        get => _viewModelOverview.PauseButtonColor;
    }

    public string StringPresenceInTimeRange
    {
        get => _viewModelErfassungList.TotalPresenceInTimeRange.FormatAsDecimal(LangRes.DimensionHoursShort);
    }

    public string StringErfassungInTimeRange
    {
        get => _viewModelErfassungList.TotalErfassungInTimeRange.FormatAsDecimal(LangRes.DimensionHoursShort);
    }

    public string StringErfassungDifference
    {
        // Presence minus recorded time, formatted without the hours unit; for 8 presence hours and
        // 7.5 recorded hours the value before formatting is 0.5.
        get => (_viewModelErfassungList.TotalPresenceInTimeRange - _viewModelErfassungList.TotalErfassungInTimeRange).FormatAsDecimal();
    }

    public string StringButtonSwitchView
    {
        get => _viewModelErfassungList.CurrentView == ErfassungViews.Presence ? LangRes.Erfassung : LangRes.Presence;
    }

    public string StringTeamLightUser
    {
        get => $"{LangRes.TeamLightUserPrefix}: {_teamErfassungManager.TeamLightSelectedUser?.USR_UserName}";
    }

    public string StringTeamErfassungUser
    {
        // Short names are sorted before joining, so the label does not depend on selection order;
        // with no users selected only the prefix and colon remain.
        get => $"{LangRes.TeamErfassungUserPrefix}: {string.Join(", ", _teamErfassungManager.TeamErfassungSelectedUser.Select(x => x.USR_Kurz).Order())}";
    }

    public bool TeamLightUserSelected
    {
        // All three conditions must hold: a non-zero LPE value, a loaded user object and the
        // TeamLight right.
        get => _teamErfassungManager.TeamLightSelectedUserLpe != 0 && _teamErfassungManager.TeamLightSelectedUser != null && _permissions.TeamLight;
    }

    public bool TeamErfassungActive
    {
        get => _teamErfassungManager.TeamErfassungActive && _permissions.TeamErfassung;
    }

    public string LoggedInUser
    {
        get => _mandant.LoggedInUser?.USR_UserName ?? "";
    }

    public DateOnly SelectedDate => _viewModelErfassungList.SelectedDate;

    public ErfassungViews CurrentView => _viewModelErfassungList.CurrentView;

    [RelayCommand]
    public Task Pause()
    {
        return _viewModelOverview.Pause();
    }

    [RelayCommand]
    public Task Presence()
    {
        // Combines the selected date with the current clock time. If yesterday is selected and the
        // time is now 14:05, the overview gets yesterday at 14:05 and a true back-entry flag.
        return _viewModelOverview.Presence(_viewModelErfassungList.SelectedDate.ToDateTime(TimeOnly.FromTimeSpan(DateTime.Now.TimeOfDay)), !SelectedDayIsToday);
    }

    [RelayCommand]
    public Task Erfassung()
    {
        return _viewModelOverview.Erfassung(_viewModelErfassungList.SelectedDate.ToDateTime(TimeOnly.FromTimeSpan(DateTime.Now.TimeOfDay)), nacherfassung: !SelectedDayIsToday);
    }

    public async Task SwitchView(ErfassungViews targetView)
    {
        // Unlike SwitchErfassungView, this path refreshes the switch-button caption and not the
        // date label.
        await _viewModelErfassungList.SwitchErfassungView(targetView);
        OnPropertyChanged(nameof(StringButtonSwitchView));
    }

    internal async Task SwitchErfassungView(ErfassungViews? targetView = null, ErfassungTimeFilters? timeFilter = null, ErfassungGrouping? grouping = null)
    {
        await _viewModelErfassungList.SwitchErfassungView(targetView, timeFilter, grouping);
        OnPropertyChanged(nameof(CurrentTimeRange));
    }

    [RelayCommand]
    public async Task DateNavigation(object param)
    {
        // Accepts only a string parameter holding an integer offset; anything else is ignored
        // without navigating or raising notifications. An offset of "0" reloads the current date.
        if (param is string p && int.TryParse(p, out int timeOffset))
        {
            await _viewModelErfassungList.DateNavigation(timeOffset);

            // Navigation can move to or away from today, so every date-dependent button property
            // is raised again.
            OnPropertyChangedStatus();
        }
    }

    private void OnPropertyChangedStatus()
    {
        OnPropertyChanged(nameof(CurrentTimeRange));
        OnPropertyChanged(nameof(PresenceButtonText));
        OnPropertyChanged(nameof(PresenceButtonGlyph));
        OnPropertyChanged(nameof(PresenceButtonColor));
        OnPropertyChanged(nameof(ErfassungButtonColor));
        OnPropertyChanged(nameof(ErfassungButtonVisible));
        OnPropertyChanged(nameof(PresenceButtonVisible));
        OnPropertyChanged(nameof(PauseButtonVisible));
        OnPropertyChanged(nameof(StringButtonSwitchView));
    }

    public void Receive(ErfassungListViewReloadedMessage message)
    {
        // The totals and the date label read the reloaded list, so they are refreshed together
        // here.
        OnPropertyChanged(nameof(StringPresenceInTimeRange));
        OnPropertyChanged(nameof(StringErfassungInTimeRange));
        OnPropertyChanged(nameof(StringErfassungDifference));
        OnPropertyChanged(nameof(CurrentTimeRange));
    }

    public async void Receive(MandantSelectedMessage message)
    {
        // welird workaround for StringButtonSwitchView not beeing correct updatet with the call of OnPropertyChanged(nameof(StringButtonSwitchView));
        await Task.Delay(10).ContinueWith(t => OnPropertyChanged(nameof(StringButtonSwitchView)));
    }

    public void Receive(PermissionsChangedMessage message)
    {
        OnPropertyChanged(nameof(StringButtonSwitchView));
    }

    public void Receive(AppStatusUpdateMessage message)
    {
        SyncInProgress = message.SyncInProgress;
        // Stores the complement of the message type's static percentage: a value of 30 becomes 70.
        SyncProgressPercentage = 100 - AppStatusUpdateMessage.SyncProgressPercentage;
    }

    public async void Receive(AppBecomesActiveMessage message)
    {
        // Refreshes only on platforms other than Windows, and only after more than 30 minutes
        // inactive; it uses the same offset-0 path as the date buttons.
        if (DeviceInfo.Platform != DevicePlatform.WinUI && message.TimeSinceLastAcitvation > TimeSpan.FromMinutes(30))
        {
            // aktualisiert Ansicht, wenn sich Datum über Mitternacht geändert hat
            await DateNavigation("0");
        }
    }

    public void Receive(TeamLightUserSelectedMessage message)
    {
        OnPropertyChanged(nameof(TeamLightUserSelected));
        OnPropertyChanged(nameof(StringTeamErfassungUser));
        OnPropertyChanged(nameof(StringTeamLightUser));
        OnPropertyChanged(nameof(TeamErfassungActive));
        OnPropertyChanged(nameof(TeamLightUserSelected));

        // Team changes can alter which user's data and buttons apply, so the full button status is
        // raised as well.
        OnPropertyChangedStatus();
    }

    public void Receive(TeamErfassungChangedMessage message)
    {
        OnPropertyChanged(nameof(TeamLightUserSelected));
        OnPropertyChanged(nameof(StringTeamErfassungUser));
        OnPropertyChanged(nameof(StringTeamLightUser));
        OnPropertyChanged(nameof(TeamErfassungActive));
        OnPropertyChanged(nameof(TeamLightUserSelected));

        OnPropertyChangedStatus();
    }

    public void Receive(TerminalActiveMessage message)
    {
        // When the terminal becomes inactive, the list reloads at offset 0 without being awaited.
        // Unlike DateNavigation, no button notifications are raised here.
        if (!message.Active)
        {
            _ = _viewModelErfassungList.DateNavigation(0);
        }
    }

    public string CurrentTimeRange
    {
        get
        {
            string strDateRange = _viewModelErfassungList.CurrentTimeFilter switch
            {
                ErfassungTimeFilters.Day => (DeviceDisplay.Current.MainDisplayInfo.Width > 1100 ? _viewModelErfassungList.SelectedDate.ToString("ddd").Substring(0, 2) + " " : "") + _viewModelErfassungList.SelectedDate.ToString(LangRes.FormatDate),
                ErfassungTimeFilters.Week => LangRes.CalendarweekShort + $"{DateTimeHelper.GetWeekOfYear(_viewModelErfassungList.SelectedDate):00}",
                ErfassungTimeFilters.Month => _viewModelErfassungList.SelectedDate.ToString("MMM") + "." + _viewModelErfassungList.SelectedDate.ToString("yy"),
                _ => LangRes.TitleErfassung,
            };

            return strDateRange;
        }
    }

    /// <summary>
    /// The toolkit's source generator creates the public SyncInProgress property with change
    /// notification; only AppStatusUpdateMessage sets it.
    /// </summary>
    [ObservableProperty]
    private bool _syncInProgress;

    /// <summary>
    /// Backing field for the generated SyncProgressPercentage property, which holds the value
    /// computed in Receive(AppStatusUpdateMessage).
    /// </summary>
    [ObservableProperty]
    private int _syncProgressPercentage;
}
