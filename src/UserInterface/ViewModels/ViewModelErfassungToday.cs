/*
 * Shows the current user's entries for today and yesterday, and handles creating, editing, ending,
 * pausing and resuming them. LoadData replaces the Entities collection and is guarded against
 * overlapping runs. Messenger notifications about changed entries or full reloads trigger new
 * loads. PauseErfassung ends the open entry and stores its Guid under a mandant key.
 * ResumeErfassung reads that key, saves resumed copies and then clears the key. For team entries,
 * ending and resuming also cover the other records that share the same PT2_Team Guid.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.DateTimeHelper;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using System.Diagnostics.CodeAnalysis;

using TalriTia.Maui.Dialogs;

// ReSharper disable once RedundantUsing  -- Required for Database Extensions
using TalriTia.Database.Grundlagen;


// ReSharper disable once RedundantUsing

namespace PocketTime.UserInterface;

public partial class ViewModelErfassungToday : ViewModelTime<ViewModelErfassungItem>, IRecipient<EntityChangedMessage<TypeZErfassungApp>>, IRecipient<FullDataReloadMessage>
{
    private readonly IRepositoryFactory _repositoryFactory;
    private readonly IMauiDialogService _dialogService;
    public string CurrentObject { get; private set; } = "";

    public ViewModelErfassungToday(IRepositoryFactory repositoryFactory, IMauiDialogService dialogService, 
      TeamErfassungManager teamErfassungManager, IMandant sqLiteMandant, ActiveUserPermissions permissions) : base(permissions, teamErfassungManager, sqLiteMandant)
    {
      _repositoryFactory = repositoryFactory;
      _dialogService = dialogService;
      // With MandantId 0 no load happens here. LoadData is started without being awaited, so the
      // constructor returns before the data arrives.
      if (_mandant.MandantId != 0)
        LoadData();

      // Weak registration, so the messenger alone does not keep this view model alive.
      WeakReferenceMessenger.Default.Register<EntityChangedMessage<TypeZErfassungApp>>(this);
      WeakReferenceMessenger.Default.Register<FullDataReloadMessage>(this);
    }

    [RelayCommand]
    public async Task NewErfassung(DateTime timeStart)
    {
      Log.logger.Info("Command NewErfassung");

      try
      {
        // View-only permission, or a day that may not be edited, blocks creation and shows an
        // alert instead.
        if (_permissions.ZerNurAnsicht || !IsUserAllowedToEditToday)
        {
          Log.logger.Warn("User is not allowed to create Erfassung");
          await _dialogService.DisplayAlert(LangRes.Error, LangRes.MessageNoPermission, LangRes.OK);
          return;
        }

        var newEntity = TypeZErfassungApp.InitializeNew(timeStart, CurrentlyValidLpeId);
        // For an earlier date, the new entry starts with one hour: the end is set to start plus
        // one hour and Duration to 1.
        if (newEntity.Date < DateTimeHelper.Today)
        {
          newEntity.TimeEnd = newEntity.TimeStart + TimeSpan.FromHours(1);
          newEntity.Duration = 1;
        }
        
        Log.logger.Info($"New Erfassung with guid {newEntity.Guid}");
        // Navigation carries the new record itself plus an IsNewItem flag; EditErfassung passes
        // only a DbIdentifier.
        await Shell.Current.GoToAsync(nameof(EditErfassungPage), true,
          new Dictionary<string, object>
          {
            { nameof(TypeZErfassungApp), newEntity },
                        { "IsNewItem", true }
          });
      }
      catch (Exception e)
      {
        Log.logger.Error(e);
      }
    }

    private bool _loadDataRunning;
    public override async Task LoadData()
    {
      
      // A call made during a running load is dropped, not queued; the flag is reset in finally.
      if (_loadDataRunning)
      {
        Log.logger.Warn("Erfassung: LoadData not allowed");
        return;
      }

      _loadDataRunning = true;
      
      try
      {
        IRepository repo = _repositoryFactory.CreateUnfilteredRepository(_mandant.MandantId);

        var yesterday = DateTime.Today - TimeSpan.FromDays(1);

        // Exact equality with midnight values matches only records whose date is stored at
        // midnight, as ViewModelErfassungItem's EntityDate setter stores it.
        var erfassungList = await repo.Query<TypeZErfassungApp>()
          .Where(x => (x.ZER_Datum == DateTime.Today || x.ZER_Datum == yesterday) && x.ZER_LPE == CurrentlyValidLpeId)
          .ToListAsync();

        // The Select is lazy and runs when the ObservableCollection is constructed.
        var list = erfassungList.Select(x => new ViewModelErfassungItem(x, _permissions));

        // Assignment avoids double rendering
        Entities = new ObservableCollection<ViewModelErfassungItem>(list);
        OnPropertyChanged(nameof(Entities));

        LoadDataBase();

        if (HasOpenEntity)
        {
          var entity = GetOpenEntity();
          CurrentObject = entity?.ObjectPretty ?? "";
        }
        
      }
      catch (Exception e)
      {
        Log.logger.Error("Error loading data");
        Log.logger.Error(e);
      }
      finally
      {
        _loadDataRunning = false;
        // Runs even after a failure, so listeners always receive DataLoadFinishedMessage and the
        // guard is always released.
        _lastDataLoad = DateTime.Now;
        WeakReferenceMessenger.Default.Send(new DataLoadFinishedMessage(MandantDataType.Erfassung));
      }
      
    }

    public async Task EditErfassung(DbIdentifier dbIdentifier)
    {
      try
      {
        if (_permissions.ZerNurAnsicht || !IsUserAllowedToEditToday)
        {
          Log.logger.Warn("User is not allowed to Edit Erfassung");
          await _dialogService.DisplayAlert(LangRes.Error, LangRes.MessageNoPermission, LangRes.OK);
          return;
        }

        Log.logger.Info($"Edit Erfassung with {dbIdentifier}");
        await Shell.Current.GoToAsync(nameof(EditErfassungPage), true,
          new Dictionary<string, object> { { nameof(DbIdentifier), dbIdentifier } });
      }
      catch (Exception e)
      {
        Log.logger.Error(e);
      }
    }

    public async Task PauseErfassung()
    {
      var ended = await EndOpenErfassung();
      if (ended != null)
        await _mandant.GrundlagenMandant!.WriteAsync(KeyNameMandant.PausedErfassungsId, ended.Guid.ToString());
    }

    public async Task<TypeZErfassungApp?> EndOpenErfassung()
    {
      try
      {
        var now = DateTime.Now;
        // One timestamp is shared, so the user's entry and the other team members' entries end at
        // the same moment.
        var entityEnded = await _mandant.EndLastOpenEntity<TypeZErfassungApp>(now, _permissions.LpeIdToLoad);
        if (entityEnded == null)
          return null;

        if (_permissions.TeamErfassung && entityEnded.IsTeam)
        {
          if (entityEnded.PT2_Team != null)
          {
            var teamEnded = await GetAllTeamErfassungen(entityEnded.PT2_Team.Value);

            // Team Erfassungen of other users have to be ended too
            foreach (var lpeId in teamEnded.Select(x => x.LpeId))
              await _mandant.EndLastOpenEntity<TypeZErfassungApp>(now, lpeId);
          }
        }

        return entityEnded;
      }
      catch (Exception e)
      {
        Log.logger.Error(e);
        return null;
      }
    }

    private Task<List<TypeZErfassungApp>> GetAllTeamErfassungen(Guid teamGuid)
    {
      return _repositoryFactory.CreateUnfilteredRepository(_mandant.MandantId)
        .Query<TypeZErfassungApp>("select * from PT2_Erfassung where PT2_Team=?", teamGuid);
    }

    public async Task ResumeErfassung()
    {
      if(_mandant.GrundlagenMandant == null)
        return;
      
      try
      {
        // An empty stored value, as written after a resume, fails to parse and means there is
        // nothing to resume.
        var resumeIsPossible = Guid.TryParse(await _mandant.GrundlagenMandant.TryReadAsync<string>(KeyNameMandant.PausedErfassungsId), out var guid);
        if (!resumeIsPossible)
        {
          Log.logger.Info("No Erfassung to Resume");
          return;
        }

        var erfassung = await _mandant.GetErfassungCopyToResume(guid);
             
        if (erfassung.IsTeam && erfassung.PT2_Team != null)
        {
          // If Erfassung was a team-erfassung, all should be restarted
          var erfassungList = await GetAllTeamErfassungen(erfassung.PT2_Team.Value);
          // Resumed team entries get a new shared team Guid, which keeps them apart from the ended
          // ones.
          var newTeam = Guid.NewGuid();

          foreach (var guidOfTeamerfassung in erfassungList.Select(x => x.Guid))
          {
            var qErfassung = await _mandant.GetErfassungCopyToResume(guidOfTeamerfassung);
            qErfassung.PT2_Team = newTeam;
            await _mandant.SaveData(qErfassung);
          }
        }
        else
        {
          await _mandant.SaveData(erfassung);
        }
        
        // Clearing the key stops a second resume from repeating the same entries.
        await _mandant.GrundlagenMandant.WriteAsync(KeyNameMandant.PausedErfassungsId, "");

      }
      catch (Exception e)
      {
        Log.logger.Error(e);
      }
    }

    public async void Receive(EntityChangedMessage<TypeZErfassungApp> message)
    {
      // Reloads for entries dated today, for entries of the current LPE, and for any delete.
      if (message.Entity.Date == DateTimeHelper.Today || 
          message.Entity.ZER_LPE == CurrentlyValidLpeId || 
          message.ChangeOperation == EntityChangeOperation.Delete)
        await LoadData();
    }

    public async void Receive(FullDataReloadMessage message)
    {
      // LoadData catches its own exceptions, which matters because these handlers are async void.
      if (message.DoINeedToReload(MandantDataType.Erfassung))
        await LoadData();
    }
}
