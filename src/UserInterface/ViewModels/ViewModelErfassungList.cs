using System.Collections.ObjectModel;
using System.ComponentModel;
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.DateTimeHelper;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;

namespace PocketTime.UserInterface;

// the WinRT tag alone is not sufficient to avoid the extra reflection. You also need to exactly declare the interfaces.

#if WINDOWS
[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
[global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.PocketTimeVtableClasses.PocketTime_UserInterface_ViewModelErfassungListWinRTTypeDetails))]
#endif
public partial class ViewModelErfassungList : ObservableObject,
    IRecipient<MandantSelectedMessage>,
    IRecipient<TeamLightUserSelectedMessage>,
    IRecipient<PermissionsChangedMessage>,
    IRecipient<DateSelectedMessage>,
    IRecipient<EntityChangedMessage<TypeZErfassungApp>>,
    IRecipient<EntityChangedMessage<TypeZPraesenzzeitApp>>,
    IRecipient<FullDataReloadMessage>
{
    public ErfassungViews CurrentView { get; private set; }
    public ErfassungTimeFilters CurrentTimeFilterPresence { get; private set; }
    public ErfassungTimeFilters CurrentTimeFilterErfassung { get; private set; }
    public ErfassungGrouping CurrentGrouping { get; private set; }
    public DateOnly SelectedDate { get; private set; } = DateTimeHelper.Today;
    public ObservableCollection<ErfassungExpandable> EntitiesExpandable { get; set; } = [];


    private readonly ViewModelPresenceToday _vmPresence;
    private readonly ViewModelErfassungToday _vmErfassung;
    private readonly IMandant _mandant;
    private readonly IRepositoryFactory _repositoryFactory;
    private readonly ActiveUserPermissions _permissions;

    public ViewModelErfassungList(IMandant mandant, ViewModelErfassungToday vmErfassung, ViewModelPresenceToday vmPresence,
        IRepositoryFactory repositoryFactory, ActiveUserPermissions permissions)
    {
        _vmPresence = vmPresence;
        _vmErfassung = vmErfassung;
        _mandant = mandant;
        _repositoryFactory = repositoryFactory;
        _permissions = permissions;
        WeakReferenceMessenger.Default.Register<MandantSelectedMessage>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<TypeZErfassungApp>>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<TypeZPraesenzzeitApp>>(this);
        WeakReferenceMessenger.Default.Register<FullDataReloadMessage>(this);
        WeakReferenceMessenger.Default.Register<TeamLightUserSelectedMessage>(this);
        WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<DateSelectedMessage>(this);
    }

    private (string where, object[] statementParameters) GetWhereStatementForView(DateTime filterDate, ErfassungViews view)
    {
        var field = view == ErfassungViews.Presence
            ? nameof(TypeZPraesenzzeitApp.ZPZ_Datum)
            : nameof(TypeZErfassungApp.ZER_Datum);
        var statementParameters = " AND " + nameof(IEditableType.Deleted) + "=0";
        return CurrentTimeFilter switch
        {
            ErfassungTimeFilters.Day => ($"{field}=?{statementParameters}", [filterDate]),
            ErfassungTimeFilters.Week => ($"{field}>=? and {field}<=?{statementParameters}", [DateTimeHelper.WeekStart(filterDate), DateTimeHelper.WeekEnd(filterDate)]),
            ErfassungTimeFilters.Month => ($"{field}>=? and {field}<=?{statementParameters}", [DateTimeHelper.MonthStart(filterDate), DateTimeHelper.MonthEnd(filterDate)]),
            _ => ($"1=1{statementParameters}", []) // select all, used if other filters are null
        };
    }

    private (string where, object[] statementParameters) GetCurrentFilterWhereStatement(DateTime filterDate)
    {
        return GetWhereStatementForView(filterDate, CurrentView);
    }

    public void FillExpandableListView(IEnumerable<IGrouping<string, ITimeEntityViewExpandable>> entitiesGrouped)
    {
        var itemsExpandable = new List<ErfassungExpandable>();
        var childCount = entitiesGrouped.Select(x => x.Count()).Sum();
        var expandGroups = entitiesGrouped.Count() <= 2 || childCount < 20;
        foreach (var item in entitiesGrouped)
        {
            if (item == null) continue;
            var header = item.Key;
            var entitiesGroupedOrdered = item.OrderByDescending(x => x.OrderDateView);
            int lineCount = 0;
            foreach (var child in entitiesGroupedOrdered)
            {
                lineCount++;
                child.CurrentView = CurrentView;
                child.CurrentTimeFilter = CurrentView == ErfassungViews.Presence ? CurrentTimeFilterPresence : CurrentTimeFilterErfassung;
                child.CurrentGrouping = CurrentGrouping;
                child.IsLastItemInGroup = lineCount == entitiesGroupedOrdered.Count();
            }
            var headerSum = GetTotalHours(entitiesGroupedOrdered);
            itemsExpandable.Add(new ErfassungExpandable(header, headerSum,
                new ObservableCollection<ITimeEntityViewExpandable>(entitiesGroupedOrdered), expandGroups));
        }
        EntitiesExpandable = new ObservableCollection<ErfassungExpandable>(itemsExpandable);
        OnPropertyChanged(nameof(EntitiesExpandable));
        ViewHasEntities = EntitiesExpandable.Any();
    }

    private static double GetTotalHours(IEnumerable<ITimeEntityViewExpandable> children)
    {
        return children.Select(x => x.Duration).Sum();
    }

    public TimeSpan TotalPresenceInTimeRange { get; private set; }

    public TimeSpan TotalErfassungInTimeRange { get; private set; }

    [ObservableProperty]
    private bool _viewHasEntities;

    private string GetExpandableHeader(ITimeEntityViewExpandable vmEntity)
    {
        if (CurrentView == ErfassungViews.Erfassung && CurrentGrouping == ErfassungGrouping.ByObject)
            return vmEntity.ViewObject;
        return vmEntity.EntityDate.ToString(LangRes.FormatDate, System.Globalization.CultureInfo.InvariantCulture);
    }

    private async Task UpdateTotalSum()
    {
        var repository = _repositoryFactory.CreateRepository(_mandant.MandantId);
        if (CurrentView == ErfassungViews.Erfassung)
        {
            // we are currently on the Erfassung View -> request hours from the presence context (same filter)
            var queryFilter = GetWhereStatementForView(SelectedDate.ToDateTime(TimeOnly.MinValue), ErfassungViews.Presence);

            string statement = queryFilter.where;
            object[] parameters = queryFilter.statementParameters;

            statement += $" AND {nameof(TypeZPraesenzzeitApp.ZPZ_LPE_ID)}=?";
            parameters = parameters.Append(_vmPresence.CurrentlyValidLpeId).ToArray();
            var presence = await repository.Query<TypeZPraesenzzeitApp>("SELECT sum(" + nameof(TypeZPraesenzzeitApp.ZPZ_Std100) +
                                                                        $") as {nameof(TypeZPraesenzzeitApp.ZPZ_Std100)} FROM PT2_Praesenz WHERE " + statement, parameters);
            TotalPresenceInTimeRange = TimeSpan.FromHours(presence.FirstOrDefault()?.ZPZ_Std100 ?? 0);
            TotalErfassungInTimeRange = TimeSpan.FromHours(EntitiesExpandable.Select(x => x.HeaderSum).Sum());
        }
        else
        {
            // we are currently on Presence View -> request hours from the Erfassung context (same filter)
            var queryFilter = GetWhereStatementForView(SelectedDate.ToDateTime(TimeOnly.MinValue), ErfassungViews.Erfassung);
            string statement = queryFilter.where;
            object[] statementParameters = queryFilter.statementParameters;

            statement += $" AND {nameof(TypeZErfassungApp.ZER_Type)}<>? AND {nameof(TypeZErfassungApp.ZER_Type)}<>? AND {nameof(TypeZErfassungApp.ZER_Type)}<>?" +
                         $" AND {nameof(TypeZErfassungApp.ZER_LPE)}=?";
            statementParameters = statementParameters.Concat(new object[]
            {
                ErfassungKostenartType.Material,
                ErfassungKostenartType.SpesenNichtVerrechnen,
                ErfassungKostenartType.SpesenVerrechnen,
                _vmErfassung.CurrentlyValidLpeId
            }).ToArray();
            var erfassung = await repository.Query<TypeZErfassungApp>("SELECT sum(" + nameof(TypeZErfassungApp.ZER_Std100) +
                                                                      $") as {nameof(TypeZErfassungApp.ZER_Std100)} FROM PT2_Erfassung WHERE " + statement, statementParameters);
            TotalErfassungInTimeRange = TimeSpan.FromHours(erfassung.FirstOrDefault()?.ZER_Std100 ?? 0);
            TotalPresenceInTimeRange = TimeSpan.FromHours(EntitiesExpandable.Select(x => x.HeaderSum).Sum());
        }
        WeakReferenceMessenger.Default.Send(new ErfassungListViewReloadedMessage());
    }

    public async Task LoadData()
    {
        if (_loadDataRunning)
        {
            Log.logger.Warn("ErfassungListExpander: LoadData waits for the running load");
            while (_loadDataRunning)
                await Task.Delay(10);
        }

        _loadDataRunning = true;
        try
        {
            var repository = _repositoryFactory.CreateRepository(_mandant.MandantId);

            IEnumerable<ITimeEntityViewExpandable> entitiesFiltered = new List<ITimeEntityViewExpandable>();

            var query = GetCurrentFilterWhereStatement(SelectedDate.ToDateTime(TimeOnly.MinValue));
            string statement = query.where;
            object[] statementParameters = query.statementParameters;

            if (CurrentView == ErfassungViews.Erfassung)
            {
                var erfassungen = await repository.Select<TypeZErfassungApp>(statement, null, statementParameters);
                if (erfassungen is null || !erfassungen.Any())
                {
                    Log.logger.Trace("no Erfassung found for the given Filter");
                }
                else
                {
                    entitiesFiltered = erfassungen.Select(x => new ViewModelErfassungItem(x, _permissions));
                }
            }
            else
            {
                var presences = await repository.Select<TypeZPraesenzzeitApp>(statement, null, statementParameters);
                if (presences is null || !presences.Any())
                {
                    Log.logger.Trace("no Presence found for the given Filter");
                }
                else
                {
                    entitiesFiltered = presences.Select(x => new ViewModelPresenceItem(x, _permissions));
                }
            }
            FillExpandableListView(entitiesFiltered.GroupBy(x => GetExpandableHeader(x)).OrderByDescending(x => x.Key));
            await UpdateTotalSum();
        }
        catch (Exception ee)
        {
            Log.logger.Error("Error loading data");
            Log.logger.Error(ee);
        }
        finally
        {
            _loadDataRunning = false;
        }
    }

    public async Task EditListItem(DbIdentifier dbIdentifier)
    {
        try
        {
            if (dbIdentifier.TableType == typeof(TypeZErfassungApp))
            {
                await _vmErfassung.EditErfassung(dbIdentifier);
            }
            else if (dbIdentifier.TableType == typeof(TypeZPraesenzzeitApp))
            {
                await _vmPresence.EditPresence(dbIdentifier);
            }
        }
        catch (Exception ee)
        {
            Log.logger.Error(ee);
        }
    }

    public async Task SwitchErfassungView(ErfassungViews? targetView = null, ErfassungTimeFilters? timeFilter = null, ErfassungGrouping? grouping = null)
    {
        Log.logger.Trace($"SwitchErfassungView view {targetView} filter {timeFilter} grouping {grouping} loaddata {_loadDataRunning}");

        if (_loadDataRunning)
        {
            await Task.Delay(10);
        }

        if (targetView.HasValue)
        {
            SwitchView(targetView.Value);
        }

        if (timeFilter.HasValue)
        {
            SetTimeFilter(timeFilter.Value);
        }

        if (grouping.HasValue)
        {
            SetGrouping(grouping.Value);
        }

        await LoadData();
    }

    private void SwitchView(ErfassungViews targetView)
    {
        CurrentView = targetView;
        _mandant.GrundlagenMandant?.WriteAsync(KeyNameMandant.LastErfassungView, (int)targetView);
    }

    private void SetTimeFilter(ErfassungTimeFilters timeFilter)
    {
        if (CurrentView == ErfassungViews.Presence)
        {
            CurrentTimeFilterPresence = timeFilter;
            _mandant.GrundlagenMandant?.WriteAsync(KeyNameMandant.LastTimeFilterPresence, (int)timeFilter);
        }
        else
        {
            CurrentTimeFilterErfassung = timeFilter;
            _mandant.GrundlagenMandant?.WriteAsync(KeyNameMandant.LastTimeFilterErfassung, (int)timeFilter);
        }
    }

    private void SetGrouping(ErfassungGrouping grouping)
    {
        if (CurrentView == ErfassungViews.Presence)
            return;

        CurrentGrouping = grouping;
        _mandant.GrundlagenMandant?.WriteAsync(KeyNameMandant.LastGrouping, (int)grouping);
    }

    private async Task ReadSettingsFromGrundlagen()
    {
        var i = await _mandant.GrundlagenMandant!.ReadAsync<int>(KeyNameMandant.LastErfassungView, 0, true);
        CurrentView = (ErfassungViews)i;
        i = await _mandant.GrundlagenMandant!.ReadAsync<int>(KeyNameMandant.LastTimeFilterPresence, 0, true);
        CurrentTimeFilterPresence = (ErfassungTimeFilters)i;
        i = await _mandant.GrundlagenMandant!.ReadAsync<int>(KeyNameMandant.LastTimeFilterErfassung, 0, true);
        CurrentTimeFilterErfassung = (ErfassungTimeFilters)i;
        i = await _mandant.GrundlagenMandant!.ReadAsync<int>(KeyNameMandant.LastGrouping, 0, true);
        CurrentGrouping = (ErfassungGrouping)i;
    }

    public async void Receive(MandantSelectedMessage message)
    {
        try
        {
            await ReadSettingsFromGrundlagen();
            await LoadData();
        }
        catch (Exception ee)
        {
            Log.logger.Error(ee);
        }
    }

    public async void Receive(TeamLightUserSelectedMessage message)
    {
        await LoadData();
    }

    public async void Receive(PermissionsChangedMessage message)
    {
        if (!_permissions.AllowPresence && _permissions.AllowErfassung)
            await SwitchErfassungView(ErfassungViews.Erfassung);
        if (_permissions.AllowPresence && !_permissions.AllowErfassung)
            await SwitchErfassungView(ErfassungViews.Presence);
    }

    public async void Receive(DateSelectedMessage message)
    {
        SelectedDate = DateOnly.FromDateTime(message.Date);
        await LoadData();
    }
    public ErfassungTimeFilters CurrentTimeFilter => CurrentView == ErfassungViews.Presence ? CurrentTimeFilterPresence : CurrentTimeFilterErfassung;

    public async Task DateNavigation(int direction)
    {
        if (direction == 0)
        {
            if (SelectedDate != DateTimeHelper.Today)
            {
                SelectedDate = DateTimeHelper.Today;
                await LoadData();
            }
        }
        else
        {
            var offset = CurrentTimeFilter switch
            {
                ErfassungTimeFilters.Week => direction * 7,
                ErfassungTimeFilters.Month => SelectedDate.AddMonths(direction).DayNumber - SelectedDate.DayNumber,
                _ => direction,
            };
            SelectedDate = SelectedDate.AddDays(offset);
            await LoadData();
        }
    }

    private void UpdateQueuedEntities()
    {
        // Avoid bug in Maui with iOS 9 -> Do not update during App Startup
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS && DeviceInfo.Current.Version < Version.Parse("10.0.0"))
        {
            ErfassungToUpdate.Clear();
            PresenceToUpdate.Clear();
            return;
        }

        MainThread.InvokeOnMainThreadAsync(DoUpdate);
    }

    private readonly Queue<(EntityChangeOperation changeOperation, TypeZErfassungApp entity)> ErfassungToUpdate = new();
    private readonly Queue<(EntityChangeOperation changeOperation, TypeZPraesenzzeitApp entity)> PresenceToUpdate = new();
    private bool _loadDataRunning;

    private async Task DoUpdate()
    {
        if (CurrentView == ErfassungViews.Erfassung)
        {
            while (ErfassungToUpdate.TryDequeue(out var queued))
            {
                Log.logger.Debug($"Update Erfassung LPE {_vmErfassung.CurrentlyValidLpeId} {queued.entity.ZER_LPE} update " + queued.entity);

                if (queued.entity.ZER_LPE != _vmErfassung.CurrentlyValidLpeId)
                {
                    if (queued.changeOperation != EntityChangeOperation.Delete)
                        continue;
                }

                Update(queued.changeOperation, queued.entity);
            }
        }
        else
        {
            while (PresenceToUpdate.TryDequeue(out var queued))
            {
                if (queued.entity.ZPZ_LPE_ID != _vmPresence.CurrentlyValidLpeId && queued.changeOperation != EntityChangeOperation.Delete)
                    continue;
                Update(queued.changeOperation, queued.entity);
            }
        }
        await UpdateTotalSum();
        ViewHasEntities = EntitiesExpandable.Any();
    }

    private void Update<T>(EntityChangeOperation changeOperation, T entity) where T : IEditableType, IDateTypeWithStartStop, new()
    {
        Log.logger.Trace($"ListView: update {entity} Operation {changeOperation}");

        ITimeEntityViewExpandable? itemToUpdate = null;
        foreach (var erfassungExpandable in EntitiesExpandable)
        {
            itemToUpdate = erfassungExpandable.Children?.FirstOrDefault(x => x.Guid == entity.Guid);
            if (itemToUpdate == null || erfassungExpandable.Children == null) continue;

            ITimeEntityViewExpandable temp;
            switch (entity)
            {
                case TypeZErfassungApp erfassung:
                    temp = new ViewModelErfassungItem(erfassung, _permissions);
                    break;

                case TypeZPraesenzzeitApp presence:
                    temp = new ViewModelPresenceItem(presence, _permissions);
                    break;

                default:
                    return;
            }

            temp.CurrentView = CurrentView;
            temp.CurrentTimeFilter = CurrentView == ErfassungViews.Presence ? CurrentTimeFilterPresence : CurrentTimeFilterErfassung;
            temp.CurrentGrouping = CurrentGrouping;

            if (erfassungExpandable.HeaderText != GetExpandableHeader(temp))     // especially for grouped list and if the field which is used for the group was changed
            {
                RemoveEntity(itemToUpdate, erfassungExpandable);
                erfassungExpandable.HeaderSum = GetTotalHours(erfassungExpandable.Children);
                break;
            }

            if (changeOperation == EntityChangeOperation.Delete || entity.Deleted)
            {
                RemoveEntity(itemToUpdate, erfassungExpandable);
            }
            else if (changeOperation == EntityChangeOperation.InsertOrUpdate)
            {
                var index = erfassungExpandable.Children.IndexOf(itemToUpdate);
                erfassungExpandable.Children[index] = temp;
            }
            else
            {
                Log.logger.Error($"changeOperation {changeOperation} not supported");
            }
            erfassungExpandable.HeaderSum = GetTotalHours(erfassungExpandable.Children);
            return;
        }

        // check if the entity fits the filter, if not the item is not listed
        if (changeOperation == EntityChangeOperation.Delete || entity.Deleted || !CheckIfEntityFitsCurrentFilter(entity))
            return;

        ITimeEntityViewExpandable toAdd;

        switch (entity)
        {
            case TypeZErfassungApp erfassung:
                toAdd = new ViewModelErfassungItem(erfassung, _permissions);
                break;

            case TypeZPraesenzzeitApp presence:
                toAdd = new ViewModelPresenceItem(presence, _permissions);
                break;

            default:
                return;
        }

        toAdd.CurrentView = CurrentView;
        toAdd.CurrentTimeFilter = CurrentView == ErfassungViews.Presence ? CurrentTimeFilterPresence : CurrentTimeFilterErfassung;
        toAdd.CurrentGrouping = CurrentGrouping;

        AddEntityToList(toAdd);
    }

    private void RemoveEntity(ITimeEntityViewExpandable itemToUpdate, ErfassungExpandable group)
    {
        if (group.Children?.Count <= 1)
        {
            EntitiesExpandable.Remove(group);
            return;
        }
        // remove the child
        group.Children?.Remove(itemToUpdate);
    }

    private void AddEntityToList(ITimeEntityViewExpandable vmEntity)
    {
        var entityHeader = GetExpandableHeader(vmEntity);
        var existingGroup = EntitiesExpandable.FirstOrDefault(x => x.HeaderText == entityHeader);
        if (existingGroup is not null)
        {
            var existingChild = existingGroup.Children?.FirstOrDefault(x => x.OrderDateView < vmEntity.OrderDateView);
            int insertAt = existingGroup.Children?.Count ?? 0;
            if (existingChild != null)
            {
                insertAt = existingGroup.Children?.IndexOf(existingChild) ?? 0;
            }
            existingGroup.Children?.Insert(insertAt, vmEntity);
            existingGroup.HeaderSum = GetTotalHours(existingGroup.Children!);
            return;
        }

        // no group found -> we need to add one
        ErfassungExpandable? nextGroup = EntitiesExpandable.FirstOrDefault(x => string.Compare(x.HeaderText, GetExpandableHeader(vmEntity)) < 0);
        int insertIndex = nextGroup is not null ? EntitiesExpandable.IndexOf(nextGroup) : EntitiesExpandable.Count;
        // Add the child to the list
        var children = new List<ITimeEntityViewExpandable> { vmEntity };
        EntitiesExpandable.Insert(insertIndex, new ErfassungExpandable(entityHeader, GetTotalHours(children), new ObservableCollection<ITimeEntityViewExpandable>(children), true));
    }


    private bool CheckIfEntityFitsCurrentFilter<T>(T entity) where T : IDateTypeWithStartStop
    {
        var filter = CurrentView == ErfassungViews.Presence ? CurrentTimeFilterPresence : CurrentTimeFilterErfassung;

        if (filter == ErfassungTimeFilters.Month && DateTimeHelper.MonthStart(SelectedDate) <= entity.Date && entity.Date <= DateTimeHelper.MonthEnd(SelectedDate))
            return true;
        if (filter == ErfassungTimeFilters.Week && DateTimeHelper.WeekStart(SelectedDate) <= entity.Date && entity.Date <= DateTimeHelper.WeekEnd(SelectedDate))
            return true;
        return filter is not (ErfassungTimeFilters.Day or ErfassungTimeFilters.Week or ErfassungTimeFilters.Month) || entity.Date == SelectedDate;
    }

    public void Receive(EntityChangedMessage<TypeZErfassungApp> message)
    {
        ErfassungToUpdate.Enqueue((message.ChangeOperation, message.Entity));
        UpdateQueuedEntities();
    }

    public void Receive(EntityChangedMessage<TypeZPraesenzzeitApp> message)
    {
        PresenceToUpdate.Enqueue((message.ChangeOperation, message.Entity));
        UpdateQueuedEntities();
    }

    public async void Receive(FullDataReloadMessage message)
    {
        if ((message.DoINeedToReload(MandantDataType.Praesenz) && CurrentView == ErfassungViews.Presence) ||
            (message.DoINeedToReload(MandantDataType.Erfassung) && CurrentView == ErfassungViews.Erfassung))
        {
            await LoadData();
        }
    }
}
