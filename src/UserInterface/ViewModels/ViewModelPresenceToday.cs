/*
 * Lists today's and yesterday's presence entries for the currently valid person, and starts, stops
 * and opens them for editing. The constructor loads immediately when a mandant id is set. It also
 * subscribes to entity-changed and full-reload messages, and each of these can trigger LoadData
 * again. NewPresence either saves a new open entry, one per selected member when team presence
 * applies, or navigates to the edit page with an unsaved entry for late entry. StopPresence ends
 * the open entry of the user or of the whole team, and with automatic mode it also ends open cost
 * entries. LoadData rejects overlapping runs and reports completion through
 * DataLoadFinishedMessage.
 */
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.DateTimeHelper;
using TalriTia.Maui.Dialogs;
using Microsoft.Maui.Controls;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PocketTime.UserInterface
{
    public class ViewModelPresenceToday : ViewModelTime<ViewModelPresenceItem>, IRecipient<EntityChangedMessage<TypeZPraesenzzeitApp>>, IRecipient<FullDataReloadMessage>
    {

        readonly IRepositoryFactory _repositoryFactory;
        private readonly IMauiDialogService _dialogService;
        /// <summary>
        /// The flag is set before the first await, so a call that arrives while a load is suspended
        /// returns at once. The finally block clears it again.
        /// </summary>
        bool _loadDataRunning = false;

        public ViewModelPresenceToday(IRepositoryFactory repositoryFactory, TeamErfassungManager teamErfassungManager, IMauiDialogService dialogService, ActiveUserPermissions permissions, IMandant sqLiteMandant) : base(permissions, teamErfassungManager, sqLiteMandant)
        {
            this._repositoryFactory = repositoryFactory;
            _dialogService = dialogService;
            // With mandant id 0 nothing is loaded here, and the list fills only after a later
            // message triggers LoadData.
            if (this._mandant.MandantId != 0)
            {
                this.LoadData();

            }

            WeakReferenceMessenger.Default.Register<EntityChangedMessage<TypeZPraesenzzeitApp>>(this);
            WeakReferenceMessenger.Default.Register<FullDataReloadMessage>(this);
        }

        public async Task EditPresence(DbIdentifier dbIdentifier)
        {
            try
            {
                // Both rights are required. IsUserAllowedToEditToday refers to today, not to the
                // date of the entry being edited.
                if (!this._permissions.AllowPresence || !this.IsUserAllowedToEditToday)
                {
                    Log.logger.Warn("User is not allowed to Edit Presence");
                    await _dialogService.DisplayAlert(LangRes.Error, LangRes.MessageNoPermission, LangRes.OK);
                    return;
                }
                Log.logger.Info($"Edit Presence with {dbIdentifier}");
                // Navigation goes to the route named after EditPresencePage and passes the
                // identifier under the key "DbIdentifier".
                await Shell.Current.GoToAsync(nameof(EditPresencePage), true, new Dictionary<string, object>
                {
                    {"DbIdentifier", dbIdentifier }
                });
            }
            catch (Exception e)
            {
                // Failures are only logged, so the returned task still completes normally.
                Log.logger.Error(e);
            }
        }

        public async Task NewPresence(DateTime? startTime = null, bool nacherfassung = false)
        {

            // When rounding yields null, the fallback is the unrounded current time, even if a
            // startTime was passed in.
            DateTime startTimeValid = _permissions.GetRoundedTime(startTime ?? DateTime.Now) ?? DateTime.Now;

            Log.logger.Info("Command NewPresence");
            try
            {
                if (!_permissions.UserIsAllowedToEditThisDate(DateOnly.FromDateTime(startTimeValid), out string reason))
                {
                    Log.logger.Warn("User is not allowed to create Presence");
                    await _dialogService.DisplayAlert(LangRes.Error, reason, LangRes.OK);
                    return;
                }
                var newItem = new TypeZPraesenzzeitApp()
                {
                    ZPZ_Datum = startTimeValid.Date,
                    SyncStatus = SyncStatus.New,
                    ZPZ_LPE_ID = this.CurrentlyValidLpeId,
                    ZPZ_Von = startTimeValid,
                    Guid = Guid.NewGuid()
                };
                // This is a deferred query, so Count and the later foreach each enumerate the
                // selected users again.
                var teamlist = _teamErfassungManager.TeamErfassungSelectedUser.Select(x => x.USR_LPE_ID);
                // A team id is assigned only with team presence enabled and at least two selected
                // users. With one user the entry is saved on its own.
                if (_permissions.TeamPräsenz && teamlist.Count() > 1)
                {
                    newItem.PT2_Team = Guid.NewGuid();
                }
                // A late entry gets a one-hour default, so a start of 14:00 ends at 15:00 with
                // Duration 1. It is handed to the edit page unsaved and flagged as new.
                if (nacherfassung)
                {
                    newItem.ZPZ_Bis = newItem.ZPZ_Von + TimeSpan.FromHours(1);
                    newItem.Duration = 1;
                    await Shell.Current.GoToAsync(nameof(EditPresencePage), true, new Dictionary<string, object>
                    {
                        {"TypeZPraesenzzeitApp", newItem},
                        { "IsNewItem",  true}
                    });
                    return;
                }
                Log.logger.Trace($"new Presence {newItem} {(newItem.PT2_Team==null? "":$"For team {newItem.PT2_Team}")}");
                if (newItem.PT2_Team == null)
                {
                    await _mandant.SaveData(newItem);
                }
                else
                {
                    // Each member gets a clone with its own Guid and LpeId. All clones share
                    // PT2_Team, which StopPresence later uses to find the whole team.
                    foreach (var lpe in teamlist)
                    {
                        var teamMemberItem = newItem.Clone() as TypeZPraesenzzeitApp;
                        teamMemberItem.Guid = Guid.NewGuid();
                        teamMemberItem.LpeId = lpe;
                        await _mandant.SaveData(teamMemberItem);
                    }
                }
            }
            catch (Exception e)
            {
                Log.logger.Error(e);
                return;
            }


        }

        public Task NewPresenceIfNotRunning(DateTime startTime)
        {
            if (this._permissions.AllowPresence && this._permissions.ZpzAutomatik && !HasOpenEntity)
            {
                return NewPresence(startTime);
            }
            return Task.CompletedTask;
        }

        public async Task StopPresence(bool automaticallyEndErfassungIfOpen = true)
        {
            Log.logger.Info("Command StopPresence");
            // One timestamp is used for every end below, so all ended entries share the same end
            // time.
            var endTimeRounded = DateTime.Now;
            try
            {
                // The user's own open presence is ended first, and the ended entity decides
                // whether a team stop follows.
                var foundOpenEntity = await this._mandant.EndLastOpenEntity<TypeZPraesenzzeitApp>(endTimeRounded, this._permissions.LpeIdToLoad);
                // The list starts with one item whose ZPZ_LPE_ID is LpeIdToLoad. The loops below
                // read LpeId from each item in this list.
                List<TypeZPraesenzzeitApp> team = [new() { ZPZ_LPE_ID = _permissions.LpeIdToLoad }];
                // The team path runs only with team presence enabled and an ended entity that
                // carries a team Guid.
                if (_permissions.TeamPräsenz && foundOpenEntity is { IsTeam: true } && foundOpenEntity.PT2_Team != null)
                {
                    Guid teamId = foundOpenEntity.PT2_Team.Value;
                    var repo = _repositoryFactory.CreateUnfilteredRepository(_mandant.MandantId);
                    // Every presence row with the same team Guid is loaded through a parameterised
                    // query, and the last open entry of each row's person is ended.
                    team = await repo.Query<TypeZPraesenzzeitApp>(@$"select * from PT2_Praesenz where PT2_Team=?", [teamId]);
                    foreach (var lpe in team.Select(x => x.LpeId))
                    {
                        await _mandant.EndLastOpenEntity<TypeZPraesenzzeitApp>(endTimeRounded, lpe);
                    }


                }
                // Open cost entries are closed too only when the caller asks for it and automatic
                // presence is enabled, for everyone in the list.
                if(automaticallyEndErfassungIfOpen && _permissions.ZpzAutomatik)
                {
                    foreach (var lpe in team.Select(x => x.LpeId))
                    {
                        await _mandant.EndLastOpenEntity<TypeZErfassungApp>(endTimeRounded, lpe);
                    }

                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so entries ended before the failure stay ended.
                Log.logger.Error(e);
            }
        }
        public override async Task LoadData()
        {
            if (_loadDataRunning)
            {
                Log.logger.Warn($"Presence: LoadData not allowed");
                return;
            }
            _loadDataRunning = true;
            try
            {

                // The date comparison is exact. Only records whose ZPZ_Datum is stored at midnight
                // match, which is how NewPresence and the EntityDate setter write it.
                var repo = _repositoryFactory.CreateUnfilteredRepository(_mandant.MandantId);

                DateTime yesterday = DateTime.Today - TimeSpan.FromDays(1);
                var loadedEntities = (await repo.Query<TypeZPraesenzzeitApp>(false)
                    .Where(x=>(x.ZPZ_Datum==DateTime.Today|| x.ZPZ_Datum == yesterday) && x.ZPZ_LPE_ID == CurrentlyValidLpeId)
                    .ToListAsync())
                    .Select(x=>new ViewModelPresenceItem(x,_permissions,null));

                // Entities is replaced rather than refilled, so the change must be raised by hand.
                // LoadDataBase then recomputes HasOpenEntity from the new list.
                this.Entities = new ObservableCollection<ViewModelPresenceItem>(loadedEntities);
                OnPropertyChanged(nameof(Entities));
                this.LoadDataBase();
            }
            catch (Exception e)
            {
                Log.logger.Error("Error loading data");
                Log.logger.Error(e);
            }
            finally
            {
                // _lastDataLoad is set even after a failed load, so app activation will not retry
                // within the next minute.
                _loadDataRunning = false;
                _lastDataLoad = DateTime.Now;
                WeakReferenceMessenger.Default.Send(new DataLoadFinishedMessage(MandantDataType.Praesenz));

            }
        }

        /// <summary>
        /// Any one of the three conditions is enough to reload: today's date, the current person,
        /// or a delete. Because the handler is async void, LoadData's own catch is what keeps
        /// errors from escaping.
        /// </summary>
        public async void Receive(EntityChangedMessage<TypeZPraesenzzeitApp> message)
        {
            if (message.Entity.Date == DateTimeHelper.Today || message.Entity.ZPZ_LPE_ID == CurrentlyValidLpeId || message.ChangeOperation == EntityChangeOperation.Delete)
            {
                await LoadData();
            }
        }

        public async void Receive(FullDataReloadMessage message)
        {
            // The message itself decides whether presence data is affected.
            if (message.DoINeedToReload(MandantDataType.Praesenz))
            {
                await LoadData();
            }
        }
    }
}
