/*
 * Base for view models that show a list of time items. It holds Entities together with the shared
 * permissions, team manager and mandant, and it derives the open-entry flag and per-day totals
 * from that list. Subclasses supply LoadData. The base calls LoadData when the app becomes active,
 * if the last load is over a minute old, and when permissions change; in these two cases it first
 * recomputes whether today may be edited. A team-light user selection calls LoadData directly.
 * ViewModelTimeHelper sets either the duration or the end time of an item.
 */
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PocketTime.UserInterface
{
    public abstract partial class ViewModelTime<T> : ObservableObject, IRecipient<PermissionsChangedMessage>, IRecipient<TeamLightUserSelectedMessage>, IRecipient<AppBecomesActiveMessage> where T : IViewModelTimeItem
    {
        /// <summary>
        /// The CommunityToolkit generator creates the HasOpenEntity property, with change
        /// notification, from this field.
        /// </summary>
        [ObservableProperty]
        bool _hasOpenEntity=false;
        public bool IsUserAllowedToEditToday { get; private set; } = true;
        protected readonly ActiveUserPermissions _permissions;
        protected readonly TeamErfassungManager _teamErfassungManager;
        protected readonly IMandant _mandant;
        protected DateTime _lastDataLoad = DateTime.MinValue;
        public ObservableCollection<T> Entities { get; set; } = [];
        protected ViewModelTime(ActiveUserPermissions permissions, TeamErfassungManager teamErfassungManager, IMandant sqLiteMandant)
        {
            _permissions = permissions;
            _teamErfassungManager = teamErfassungManager;
            _mandant = sqLiteMandant;

            WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(this);
            WeakReferenceMessenger.Default.Register<AppBecomesActiveMessage>(this);
            WeakReferenceMessenger.Default.Register<TeamLightUserSelectedMessage>(this);
        }


        /// <summary>
        /// A nonzero team-light selection takes precedence over the logged-in user.
        /// </summary>
        public int CurrentlyValidLpeId
        {
            get
            {
                if (_teamErfassungManager.TeamLightSelectedUserLpe != 0)
                {
                    return _teamErfassungManager.TeamLightSelectedUserLpe;
                }
                return _mandant.LoggedInLpeId;
            }
        }

        public T? GetOpenEntity()
        {
            // An entry counts as open only if it started within StartStopMaximumDiff. With a 12 h
            // limit, an entry started 14 h ago without an end is ignored.
            return Entities.FirstOrDefault(x => x.HasStart && !x.HasEnd && x.StartTime > DateTime.Now - _permissions.StartStopMaximumDiff);
        }

        protected void CheckOpenEntity()
        {
            this.HasOpenEntity = GetOpenEntity() != null;
        }

        public TimeSpan GetTotalTimeForDay(DateOnly date)
        {
            // Durations are summed in hours for the given date, leaving out material. For example,
            // 1.5 + 2.25 gives 3:45.
            return TimeSpan.FromHours(Entities.Where(x => x.EntityDate == date
                                                          && x.Type != ErfassungKostenartType.Material).Select(x => x.Duration)
                .Sum());
        }

        /// <summary>
        /// Subclasses call this after replacing Entities so that HasOpenEntity matches the new
        /// list.
        /// </summary>
        public void LoadDataBase()
        {
            CheckOpenEntity();
        }

        async Task Reload()
        {
            this.IsUserAllowedToEditToday = _permissions.UserIsAllowedToEditThisDate(TalriTia.DateTimeHelper.DateTimeHelper.Today, out var reason);
            Log.AssertAndWarn(IsUserAllowedToEditToday, $"user is not allowed to edit today. Reason: {reason}");
            await this.LoadData();
        }

        public async void Receive(PermissionsChangedMessage message)
        {

            await Reload();
        }

        public async void Receive(AppBecomesActiveMessage message)
        {
            // When the app reactivates 30 s after a load, nothing happens. At 90 s after a load,
            // Reload runs.
            if (DateTime.Now > _lastDataLoad + TimeSpan.FromMinutes(1))
            {
                await Reload();
            }
        }

        public async void Receive(TeamLightUserSelectedMessage message)
        {
            await LoadData();
        }

        public abstract Task LoadData();

    }
    public static class ViewModelTimeHelper
    {
        /// <summary>
        /// Items without a start, and new items, keep only a duration rounded to two decimals, such
        /// as 1.234 to 1.23, and their start and end are cleared.
        /// </summary>
        public static void SetDuration<T>(T entity, double duration) where T : IViewModelTimeItem
        {
            if (!entity.HasStart || entity.IsNewItem)
            {
                entity.Duration = double.Round(duration, 2);
                entity.TimeStart = null;
                entity.TimeEnd = null;
                return;
            }
            // An item that has a start but a null TimeStart is left unchanged.
            if (entity.TimeStart != null)
            {
                var endTime = entity.TimeStart.Value.Add(TimeSpan.FromHours(duration));
                // An end past midnight is rejected: 22:00 plus 3 h gives 25 h, so TimeEnd keeps
                // its old value. Exactly 24:00 still passes.
                if (endTime.TotalDays > 1)
                {
                    Log.logger.Warn("Skipping setting End-Time because it's past midnight");
                    return;
                }
                entity.TimeEnd = entity.TimeStart.Value + TimeSpan.FromHours(duration);
            }
        }

    }

}
