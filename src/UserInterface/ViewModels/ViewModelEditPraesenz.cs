using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia;
using TalriTia.Database.Grundlagen;
using TalriTia.Maui;
using TalriTia.Maui.Dialogs;
using TalriTia.SettingsManager;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using System.Diagnostics.CodeAnalysis;
using XCalendar.Core.Models;

namespace PocketTime.UserInterface;

#if WINDOWS
[WinRT.GeneratedBindableCustomProperty]
#endif
public partial class ViewModelEditPraesenz : ObservableObject, IQueryAttributable
{
  public bool ViewIsActive { get; set; } = false;

  [ObservableProperty]
  private ViewModelPresenceItem _selectedItem;

  private readonly IRepository _repository;

  private readonly IMandant _mandant;
  private readonly ActiveUserPermissions _permissions;
  private readonly IMauiDialogService _dialogService;
  private readonly SettingsManager<IGrundlagen> _settingsManager;
  private readonly TeamErfassungManager _teamErfassungManager;
  public Calendar<CalendarDay> MyCalendar { get; set; } = new Calendar<CalendarDay>();

  private bool _askToSaveOnNextExit = true;
  bool EditAllowed = true;

  private bool _isNacherfassung;

  List<TypeZPraesenzzeitApp> _originalTeam = [];
  bool _teamChanged;

  public ViewModelEditPraesenz(IRepositoryFactory repositoryFactory, IMandant mandant, ActiveUserPermissions permissions, IMauiDialogService dialogService, SettingsManager<IGrundlagen> settingsManager, TeamErfassungManager teamErfassungManager)
  {
    _repository = repositoryFactory.CreateRepository(mandant.MandantId);
    _mandant = mandant;
    _permissions = permissions;
    _dialogService = dialogService;
    _settingsManager = settingsManager;
    _teamErfassungManager = teamErfassungManager;
    _selectedItem = new(new (), permissions, null);
  }

  public bool TimeCanBeEdited => SelectedItem.UserAllowedToEditTime;

  public bool DurationEditAllowed => TimeCanBeEdited;

  public bool ShallUseTimeFastSelection => DeviceInfo.Current.Platform == DevicePlatform.WinUI || _settingsManager.ReadByName<bool>(KeyNameMandant.SettingTimeFastSelection);

  public bool ShowTimePickerVon => SelectedItem.ShowTimepickerVon && !ShallUseTimeFastSelection && (_permissions.RundenMinuten != 1 || DeviceInfo.Platform != DevicePlatform.WinUI);
  public bool ShowLabelFastSelectionVon => SelectedItem.ShowTimepickerVon && ShallUseTimeFastSelection && (_permissions.RundenMinuten != 1 || DeviceInfo.Platform != DevicePlatform.WinUI);
  public bool ShowEntryForTimeEditVon => SelectedItem.ShowTimepickerVon && ShallUseTimeFastSelection && _permissions.RundenMinuten == 1 && DeviceInfo.Platform == DevicePlatform.WinUI;

  public bool ShowTimePickerBis => !ShallUseTimeFastSelection && SelectedItem.ShowTimepickerBis && (_permissions.RundenMinuten != 1 || DeviceInfo.Platform != DevicePlatform.WinUI);
  public bool ShowLabelFastSelectionBis => ShallUseTimeFastSelection && SelectedItem.ShowTimepickerBis && (_permissions.RundenMinuten != 1 || DeviceInfo.Platform != DevicePlatform.WinUI);
  public bool ShowEntryForTimeEditBis => SelectedItem.ShowTimepickerBis && ShallUseTimeFastSelection && _permissions.RundenMinuten == 1 && DeviceInfo.Platform == DevicePlatform.WinUI;


  public bool TeamErfassungEnabled => _permissions.TeamErfassung;

  public void OnPropertyChangedSelectedItem()
  {
    OnPropertyChanged(nameof(SelectedItem));
    OnPropertyChanged(nameof(TimeCanBeEdited));
    OnPropertyChanged(nameof(DurationEditAllowed));
    OnPropertyChanged(nameof(ShowTimePickerVon));
    OnPropertyChanged(nameof(ShowLabelFastSelectionVon));
    OnPropertyChanged(nameof(ShowEntryForTimeEditVon));
    OnPropertyChanged(nameof(ShowTimePickerBis));
    OnPropertyChanged(nameof(ShowLabelFastSelectionBis));
    OnPropertyChanged(nameof(ShowEntryForTimeEditBis));
  }

 

  public async void ApplyQueryAttributes(IDictionary<string, object> query)
  {
    TypeZPraesenzzeitApp appItem = null;
    try
    {
      var dbIdentifier = DbIdentifier.GetFromQueryDict(query);
      if (dbIdentifier is not null)
        appItem = await dbIdentifier.GetDbItem<TypeZPraesenzzeitApp>(_repository);
      else
      {
        var nacherfassung = TypeZPraesenzzeitApp.GetFromQueryDict(query);
        if (nacherfassung is not null)
        {
          appItem = nacherfassung;
          _isNacherfassung = true;
        }
      }

      if (appItem is null)
      {
        Log.logger.Error($"Cannot initilize viewmodel with query-keys {string.Join(", ", query.Keys)} and values {string.Join(", ", query.Values)}");
        return;
      }

      if (!_permissions.UserIsAllowedToEditThisDate(appItem.Date, out string message))
      {
        await _dialogService.DisplayAlert(LangRes.Error, message, LangRes.OK);
        _askToSaveOnNextExit = false;
        await Shell.Current.GoToAsync("..");
        return;
      }

      CheckIfNewItem(query);

      SelectedItem = new(appItem, _permissions, OnPropertyChangedSelectedItem);

      ViewIsActive = true;
      SelectedItem.ViewIsLoaded = true;
      _askToSaveOnNextExit = true;

      await InitTeam();
      OnPropertyChangedSelectedItem();
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
    query.Clear();
  }

  private void CheckIfNewItem(IDictionary<string, object> query)
  {
    IsNewItem = query.TryGetValue(nameof(IsNewItem), out var _);
  }
 

  [RelayCommand]
  public void NewDurationPresence(double newDuration)
  {
    Log.logger.Info($"Command {nameof(NewDurationPresence)}");
    try
    {
      ViewModelTimeHelper.SetDuration(SelectedItem, newDuration);
      OnPropertyChangedSelectedItem();
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
  }

  [RelayCommand]
  void NewEndTimePresence()
  {
    Log.logger.Info($"Command {nameof(NewEndTimePresence)}");

    TimeSpan timeNow = DateTime.Now.TimeOfDay;
    if (SelectedItem.TimeStart > timeNow)
    {
      SelectedItem.TimeEnd = SelectedItem.TimeStart;
    }
    else
    {
      SelectedItem.TimeEnd = timeNow;
    }
    OnPropertyChanged(nameof(SelectedItem));
  }

  [RelayCommand]
  async Task DeletePresence()
  {
    Log.logger.Info($"Command {nameof(DeletePresence)}");
    try
    {
      var answer = await _dialogService.DisplayAlertYesNo(LangRes.MessageDeleteEntityTitle, LangRes.MessageDeleteEntity, LangRes.Yes, LangRes.No);
      if (answer)
      {
        if (SelectedItem.IsTeam && SelectedItem.TeamGuid is not null)
        {
          var itemsToDelete = await GetAllTeamPräsenz(SelectedItem.TeamGuid.Value);
          foreach (var itm in itemsToDelete)
          {
            await _mandant.DeleteData(itm);
          }
        }
        else
          await _mandant.DeleteData(SelectedItem.DbItem);
        _askToSaveOnNextExit = false;
        await Shell.Current.GoToAsync("..");
      }
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
  }

  private Task<List<TypeZPraesenzzeitApp>> GetAllTeamPräsenz(Guid teamGuid)
  {
    return _repository.Query<TypeZPraesenzzeitApp>("select * from PT2_Praesenz where PT2_Team=?", teamGuid);
  }

  [RelayCommand]
  public async Task SavePresence()
  {
    Log.logger.Info($"Command {nameof(SavePresence)}");
    try
    {
      if (_isNacherfassung && !SelectedItem.HasEnd)
      {
        await _dialogService.DisplayAlert(LangRes.AlertEndTimeMissingTitle, LangRes.AlertEndTimeMissingMessage, LangRes.OK);
        return;
      }

      // ab hier sollte immer nur aktuelle erfassung sein da beim nacherfassen immer schon ein ende erfordert wird
      if(!_isNacherfassung && _permissions.ZpzAutomatik && !SelectedItem.OriginalItemHasEnd && SelectedItem.HasEnd)
      {
        if(SelectedItem.IsTeam)
        {
          foreach (var lpeId in TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem.USR_LPE_ID))
          {
            await _mandant.EndLastOpenEntity<TypeZErfassungApp>(SelectedItem.EndTime, lpeId);
          }

        }
        else
        {
          await _mandant.EndLastOpenEntity<TypeZErfassungApp>(SelectedItem.EndTime, _permissions.LpeIdToLoad);
        }
      }

      if (SelectedItem.DidAnythingChange() || _isNacherfassung || _teamChanged)
      {
        if (SelectedItem.IsTeam)
        {
        // speichere neue bzw. aktualisiert bestehende items
          var selectedLpeIds = TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem.USR_LPE_ID);
          foreach (var lpeId in selectedLpeIds)
          {
            var eintrag = SelectedItem.DbItem;
            var originalItem = _originalTeam.Find(x => x.LpeId == lpeId);
            if (originalItem is null)
              eintrag.Guid = Guid.NewGuid();
            else
              eintrag.Guid = originalItem.Guid;
            eintrag.PT2_Team = SelectedItem.TeamGuid;
            eintrag.ZPZ_LPE_ID = lpeId;
            await _mandant.SaveData(eintrag);
          }
        // lösche vorhandene
          var toRemove = _originalTeam.Select(x => x.LpeId).Except(selectedLpeIds);
          foreach (var lpe in toRemove)
          {
            Log.logger.Info($"remove LPE {lpe} from team {SelectedItem.TeamGuid}");
            await _mandant.DeleteData(_originalTeam.First(x => x.LpeId == lpe));
          }

        }
        else
        {
          await _mandant.SaveData(SelectedItem.DbItem);
        }
      }

      _askToSaveOnNextExit = false;
      if (ViewIsActive) // not when saved on leaving the page
        await Shell.Current.GoToAsync("..");
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
  }

  public bool DateChangeAllowed => _permissions.DatumMutieren && EditAllowed;

  internal async Task ViewOnDisappearing()
  {
    ViewIsActive = false;
    try
    {   
      var answer = _askToSaveOnNextExit && SelectedItem.DidAnythingChange();
      if (answer)
      {
        answer = await _dialogService.DisplayActionSheet(LangRes.MessageSaveItemOnExit, LangRes.Cancel, null, LangRes.Yes, LangRes.No) == LangRes.Yes;
      }
      if (answer)
      {
        await SavePresence();
      }
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
  }

  public string StringTeamUser => $"{LangRes.TeamErfassungUserPrefix}: {string.Join(", ", TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem.USR_Kurz).Order())}";

  public bool ShowTeamString => TeamMembers.Count(x => x.UserSelected) > 1;

  public bool IsWindows => DeviceInfo.Platform == DevicePlatform.WinUI;

  public IEnumerable<TeamSelectionUser> TeamMembers { get; private set; } = [];

  private void TeamChanged()
  {
    OnPropertyChanged(nameof(StringTeamUser));
    OnPropertyChanged(nameof(ShowTeamString));
  }

  private async Task InitTeam()
  {
    var user = await ViewModelTeamSelection.GetAllPermittedUser(_repository, _permissions);
    List<int> teamLpeIds = [];
    if (_permissions.TeamPräsenz && IsNewItem)
    {
      teamLpeIds = _teamErfassungManager.GetCurrentTeamLpeIds();
    }
    else if (_permissions.TeamPräsenz && SelectedItem.IsTeam)
    {
      
      if (SelectedItem.TeamGuid is not null && SelectedItem.TeamGuid.Value != Guid.Empty)
      {
        _originalTeam = await _repository.Query<TypeZPraesenzzeitApp>("select * from PT2_Praesenz where PT2_Team=?", SelectedItem.TeamGuid.Value);
        teamLpeIds = _originalTeam.Select(x => x.LpeId).ToList();
      }
    }

    TeamMembers = user.Select(x => new TeamSelectionUser(x, teamLpeIds.Contains(x.USR_LPE_ID)));

    TeamChanged();
  }

  public IEnumerable<TypeUserApp> SelectedTeamMembers => TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem);

 
  public bool IsNewItem { get; private set; }

  public async Task TeamMembersChanged(IEnumerable<TypeUserApp> selectedTeamMembers)
  {
    await Task.Delay(1); // hack zum auslösen der aktualisierung des binding im view
    Log.logger.Trace("team memers selected in EditErfassung: " + string.Join(", ", selectedTeamMembers.Select(x => x.USR_Kurz)));
    var selectedLpes = selectedTeamMembers.Select(x => x.USR_LPE_ID);
    TeamMembers = TeamMembers.Select(x => new TeamSelectionUser(x.DbItem, selectedLpes.Contains(x.DbItem.USR_LPE_ID)));
    TeamChanged();
    _teamChanged = true;
  }
}
