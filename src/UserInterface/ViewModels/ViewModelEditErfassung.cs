/*
 * View model of the page that edits one time entry. ApplyQueryAttributes loads or creates the
 * entry from the navigation query, wraps it in SelectedItem, decides edit mode and then fills the
 * display texts, faktura buttons, barcode defaults and team members, in that order. Object,
 * Kostenart and Kostenstelle choices leave through Shell navigation to the object selection page
 * and come back through ApplyQueryAttributes with ObjectType and DbKey, which ApplyObject writes
 * into SelectedItem. Saving and deleting go through the mandant, once per member for team entries
 * that share a team Guid. AskToSaveOnNextExit is cleared before each navigation away that should
 * not count as leaving the page.
 */
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia;
using TalriTia.Barcode;
using TalriTia.Database.Grundlagen;
using TalriTia.Maui.Dialogs;
using TalriTia.Maui.Theme;
using TalriTia.SettingsManager;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;

namespace PocketTime.UserInterface;

public partial class ViewModelEditErfassung : ObservableObject, IQueryAttributable
{
  /// <summary>
  /// Set once an entry has been loaded; NewSaveErfassung navigates back only while it is true.
  /// </summary>
  public bool ViewIsActive { get; set; } = false;

  /// <summary>
  /// Cleared before going to object selection, to pictures, or back after saving or deleting; set
  /// to true again on each load.
  /// </summary>
  public bool AskToSaveOnNextExit { get; set; } = true;

  [ObservableProperty]
  private ViewModelErfassungItem _selectedItem;

  [ObservableProperty]
  private bool _editModeEnabled = true;

  private readonly IRepository _repository;

  private readonly IMandant _mandant;
  private readonly ActiveUserPermissions _permissions;
  private readonly IMauiDialogService _dialogService;
  private readonly SettingsManager<IGrundlagen> _settingsManager;
  private readonly TeamErfassungManager _teamErfassungManager;

  /// <summary>
  /// Set when the entry came from TypeZErfassungApp.GetFromQueryDict; it makes NewSaveErfassung
  /// save even when nothing in the entry changed.
  /// </summary>
  private bool _isNacherfassung;
  private bool _shortButtonText;

  /// <summary>
  /// Team entries as loaded by InitTeam; saving reuses their Guids per member and deletes those
  /// whose member is no longer selected.
  /// </summary>
  List<TypeZErfassungApp> _originalTeam = [];
  /// <summary>
  /// Set by TeamMembersChanged so that a changed team is saved even when the entry itself is
  /// unchanged.
  /// </summary>
  bool _teamChanged;

  public ViewModelEditErfassung(IRepositoryFactory repositoryFactory, IMandant mandant, ActiveUserPermissions permissions, IMauiDialogService dialogService, SettingsManager<IGrundlagen> settingsManager, TeamErfassungManager teamErfassungManager)
  {
    // The repository is bound to the mandant given here and is used for every lookup of this view
    // model.
    _repository = repositoryFactory.CreateRepository(mandant.MandantId);
    _mandant = mandant;
    _permissions = permissions;
    _dialogService = dialogService;
    _settingsManager = settingsManager;
    _teamErfassungManager = teamErfassungManager;
    // Empty item so bindings have something to read before ApplyQueryAttributes runs.
    _selectedItem = new(new(), permissions);
    // A width of 0 counts as unknown, so the buttons start with full texts.
    SetButtonText(0);
  }

  public bool TimeCanBeEdited => SelectedItem.UserAllowedToEditTime;

  public bool DurationEditAllowed => SelectedItem.DurationEditAllowed;

  public bool DateChangeAllowed => _permissions.DatumMutieren && EditModeEnabled;

  /// <summary>
  /// On Windows fast selection is always used; on other platforms the mandant setting decides.
  /// </summary>
  public bool ShallUseTimeFastSelection => DeviceInfo.Current.Platform == DevicePlatform.WinUI || _settingsManager.ReadByName<bool>(KeyNameMandant.SettingTimeFastSelection);

  /// <summary>
  /// For each of Von and Bis either the time picker or the fast-selection label is shown, never
  /// both, and neither when SelectedItem hides that picker.
  /// </summary>
  public bool ShowTimePickerVon => SelectedItem.ShowTimepickerVon && !ShallUseTimeFastSelection;
  public bool ShowLabelFastSelectionVon => SelectedItem.ShowTimepickerVon && ShallUseTimeFastSelection;
  public bool ShowTimePickerBis => SelectedItem.ShowTimepickerBis && !ShallUseTimeFastSelection;
  public bool ShowLabelFastSelectionBis => SelectedItem.ShowTimepickerBis && ShallUseTimeFastSelection;

  public bool TypeInternVisible => _permissions.TypIntern;
  public bool TypeAdresseVisible => _permissions.TypAdresse;
  public bool TypeAuftragVisible => _permissions.TypAuftrag;
  public bool TypeWerkauftragVisible => _permissions.TypWerkauftrag;
  public bool TypeProjektVisible => _permissions.TypProjekt;

  public bool ArtKostartVisible => _permissions.ArtKostenart;
  public bool ArtMaterialVisible => _permissions.ArtMaterial;
  public bool ArtSpesenVisible => _permissions.ArtSpesen;
  public bool ArtKmVisible => _permissions.ArtKm;

  /// <summary>
  /// The Kostenstelle is shown unless its permission is Hide, and it can be changed only with Edit
  /// permission while edit mode is on.
  /// </summary>
  public bool KostenstelleVisible => _permissions.KostenstelleBer != GroupPermission.Hide;
  public bool KostenstelleEnable => _permissions.KostenstelleBer == GroupPermission.Edit && EditModeEnabled;

  public bool FakturaVisible => _permissions.Fakturierung != GroupPermission.Hide;

  /// <summary>
  /// Pictures are offered only for an entry that is not new.
  /// </summary>
  public bool PicturesVisible => _permissions.FotosAktivieren && !IsNewItem;

  public string CurrentUserRufname => _mandant.LoggedInUser?.USR_Kurz ?? "";

  [ObservableProperty]
  private string _internText = "";
  [ObservableProperty]
  private string _adresseText = "";
  [ObservableProperty]
  private string _auftragText = "";
  [ObservableProperty]
  private string _werkText = "";
  [ObservableProperty]
  private string _projektText = "";

  /// <summary>
  /// Evaluated on each read, so it follows the theme that is active at that moment.
  /// </summary>
  public static Color SelectedButtonColor => ThemeHelper.IsDarkModeEnabled ? TimeColors.ErfassungSelectedButtonColorDark : TimeColors.ErfassungSelectedButtonColorLight;
  public static Color NonSelectedButtonColor => Colors.Transparent;

  public List<FakturaTypesVm> FakturaTypes { get; private set; } = [];

  /// <summary>
  /// Raises notifications for SelectedItem and every derived property that depends on it or on
  /// EditModeEnabled; it is also passed to SelectedItem as a callback when the item is created.
  /// </summary>
  public void OnPropertyChangedSelectedItem()
  {
    OnPropertyChanged(nameof(SelectedItem));
    OnPropertyChanged(nameof(TimeCanBeEdited));
    OnPropertyChanged(nameof(DurationEditAllowed));
    OnPropertyChanged(nameof(DateChangeAllowed));
    OnPropertyChanged(nameof(KostenstelleEnable));
    OnPropertyChanged(nameof(ShowTimePickerVon));
    OnPropertyChanged(nameof(ShowLabelFastSelectionVon));
    OnPropertyChanged(nameof(ShowTimePickerBis));
    OnPropertyChanged(nameof(ShowLabelFastSelectionBis));
    OnPropertyChanged(nameof(PicturesVisible));
  }

  public void SetEditMode(bool editModeEnabled)
  {
    // Setting EditModeEnabled alone notifies only that property, so DateChangeAllowed,
    // KostenstelleEnable and the others need the full notification that follows.
    EditModeEnabled = editModeEnabled;
    OnPropertyChangedSelectedItem();
  }

  /// <summary>
  /// Kurze Texte auf den Typ- und Faktura-Buttons, wenn der Bildschirm schmal ist
  /// </summary>
  public void SetButtonText(double width)
  {
    // Short texts only for a known width below 500: width 400 shortens, while 0 and 600 keep full
    // texts.
    _shortButtonText = width > 0 && width < 500;
    InternText = ButtonText(LangRes.TypeIntern);
    AdresseText = ButtonText(LangRes.Address);
    AuftragText = ButtonText(LangRes.Auftrag);
    WerkText = ButtonText(LangRes.Werkauftrag);
    ProjektText = ButtonText(LangRes.Project);
    // Faktura buttons are notified so they can show their captions in the new mode.
    foreach (var faktura in FakturaTypes)
      faktura.NotifyChange();
  }

  /// <summary>
  /// Example: with short texts on, "Address" (7 characters) becomes "Addr."; texts of four
  /// characters or fewer stay as they are.
  /// </summary>
  private string ButtonText(string text) => _shortButtonText && text.Length > 4 ? text[..4] + "." : text;

  /// <summary>
  /// Faktura captions are cut to three characters without a dot, so "ABCDE" becomes "ABC"; with
  /// short texts off the caption is unchanged.
  /// </summary>
  public string GenerateSubstringFakt(string caption) => _shortButtonText && caption.Length > 3 ? caption[..3] : caption;

  /// <summary>
  /// Async void because Shell calls it; every failure is caught and logged, and the query is
  /// cleared at the end so a later return to the page does not apply the same attributes again.
  /// </summary>
  public async void ApplyQueryAttributes(IDictionary<string, object> query)
  {
    try
    {
      // zurück von der Objektauswahl
      if (query.TryGetValue("ObjectType", out var objectType) && query.TryGetValue("DbKey", out var dbKey))
      {
        // Only the chosen object is applied here; the loaded entry, edit mode and team stay as
        // they were.
        await ApplyObject((ObjectType)objectType, dbKey.ToString()!);
        query.Clear();
        return;
      }

      TypeZErfassungApp appItem = null;
      TimeBarcode barcode = null;
      // Three sources are tried in order: a stored entry found by its identifier, a new entry from
      // a barcode, or an entry passed in for Nacherfassung.
      var dbIdentifier = DbIdentifier.GetFromQueryDict(query);
      if (dbIdentifier is not null)
        appItem = await dbIdentifier.GetDbItem<TypeZErfassungApp>(_repository);
      else if (query.TryGetValue("Barcode", out var barcodeObj) && barcodeObj is TimeBarcode timeBarcode)
      {
        barcode = timeBarcode;
        // The new entry starts at the rounded current time, or at the unrounded time when rounding
        // gives null.
        appItem = TypeZErfassungApp.InitializeNew(_permissions.GetRoundedTime(DateTime.Now) ?? DateTime.Now, _permissions.LpeIdToLoad);
      }
      else
      {
        var nacherfassung = TypeZErfassungApp.GetFromQueryDict(query);
        if (nacherfassung is not null)
        {
          appItem = nacherfassung;
          _isNacherfassung = true;
        }
      }

      if (appItem is null)
      {
        // No source matched: the previous item stays, and the method returns before the query is
        // cleared.
        Log.logger.Error($"Cannot initilize viewmodel with query-keys {string.Join(", ", query.Keys)} and values {string.Join(", ", query.Values)}");
        return;
      }

      // A barcode always means a new entry; otherwise the mere presence of an IsNewItem key marks
      // it new, whatever its value.
      IsNewItem = barcode is not null || query.ContainsKey(nameof(IsNewItem));

      SelectedItem = new(appItem, _permissions, IsNewItem, OnPropertyChangedSelectedItem);
      // Editing needs both write access and a date the user may still edit; the reason text is
      // discarded here.
      EditModeEnabled = !_permissions.ZerNurAnsicht && _permissions.UserIsAllowedToEditThisDate(appItem.Date, out _);

      ViewIsActive = true;
      SelectedItem.ViewIsLoaded = true;
      AskToSaveOnNextExit = true;

      // Order matters: the faktura buttons are built from the stored Verrechnen before a barcode
      // may change it, and InitTeam runs after IsNewItem and SelectedItem are set because it reads
      // both.
      await LoadPrettyTexts();
      InitFaktura();
      if (barcode is not null)
        await ApplyBarcode(barcode);
      await InitTeam();
      OnPropertyChangedSelectedItem();
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
    query.Clear();
  }

  public bool IsNewItem { get; private set; }

  #region Objekt, Kostenart, Kostenstelle

  [RelayCommand]
  async Task TypSelect(ObjectType type)
  {
    Log.logger.Info($"Command {nameof(TypSelect)} {type}");
    if (!EditModeEnabled)
    {
      await _dialogService.DisplayAlert(LangRes.Info, LangRes.MessageNotInEditMode, LangRes.OK);
      return;
    }

    // Intern has no object to pick, so the object fields are cleared and the label set without
    // leaving the page.
    if (type == ObjectType.Intern)
    {
      SelectedItem.ResetTypToNull();
      SelectedItem.ObjectPretty = LangRes.TypeIntern;
      OnPropertyChangedSelectedItem();
      return;
    }

    await GoToObjectSelection(type);
  }

  [RelayCommand]
  async Task ArtSelect(ObjectType art)
  {
    Log.logger.Info($"Command {nameof(ArtSelect)} {art}");
    if (!EditModeEnabled)
    {
      await _dialogService.DisplayAlert(LangRes.Info, LangRes.MessageNotInEditMode, LangRes.OK);
      return;
    }

    await GoToObjectSelection(art);
  }

  public Task SelectKostenart()
  {
    var (art, _) = SelectedItem.DbItem.GetErfassungArt();
    // The list of the entry's current art is opened; an entry whose art is still Default starts at
    // Kostenart.
    return GoToObjectSelection(art == ObjectType.Default ? ObjectType.Kostenart : art);
  }

  public Task SelectKostenstelle()
  {
    return GoToObjectSelection(ObjectType.Kostenstelle);
  }

  /// <summary>
  /// Opens the selection page for one object type; the choice comes back through
  /// ApplyQueryAttributes and ApplyObject.
  /// </summary>
  private async Task GoToObjectSelection(ObjectType objectType)
  {
    // die Seite verschwindet nur kurz, nicht fragen ob gespeichert werden soll
    AskToSaveOnNextExit = false;
    await Shell.Current.GoToAsync(nameof(ObjectSelectionPage), new Dictionary<string, object>
    {
      ["ObjectType"] = objectType,
      ["PredefinedFilter"] = new List<string>()
    });
  }

  [RelayCommand]
  private Task Pictures()
  {
    // die Seite verschwindet nur kurz, nicht fragen ob gespeichert werden soll
    AskToSaveOnNextExit = false;
    return Shell.Current.GoToAsync(nameof(PicturePage), new Dictionary<string, object> { ["ZER_Guid"] = SelectedItem.Guid });
  }

  /// <summary>
  /// Writes the chosen object into SelectedItem by type; a key that finds no row leaves the entry
  /// unchanged, but the notifications are raised in every case.
  /// </summary>
  private async Task ApplyObject(ObjectType objectType, string dbKey)
  {
    Log.logger.Info($"Selected {objectType} {dbKey}");
    switch (objectType)
    {
      case ObjectType.Address:
        // SetObject calls ResetTypToNull before the new ID is set, so only the latest of Adresse,
        // Projekt, Auftrag and Werkauftrag remains.
        var adresse = await SetObject<Adresse>(dbKey);
        if (adresse is not null)
          SelectedItem.ADR_ID = adresse.ADR_ID;
        break;
      case ObjectType.Projekt:
        var projekt = await SetObject<Projekt>(dbKey);
        if (projekt is not null)
          SelectedItem.PRO_ID = projekt.PRO_ID;
        break;
      case ObjectType.Auftrag:
        var auftrag = await SetObject<Auftrag>(dbKey);
        if (auftrag is not null)
          SelectedItem.RKA_ID_A = auftrag.RKA_ID;
        break;
      case ObjectType.Werkauftrag:
        var werkauftrag = await SetObject<Werkauftrag>(dbKey);
        if (werkauftrag is not null)
          SelectedItem.RKA_ID_W = werkauftrag.RKA_ID;
        break;
      case ObjectType.Kostenart:
        // Kostenart, Spesen and Km are loaded as their own types and passed to SetKostenart, which
        // takes each of them as a Kostenart.
        await SetKostenart(await _repository.SelectSingle<Kostenart, string>(dbKey));
        break;
      case ObjectType.Spesen:
        await SetKostenart(await _repository.SelectSingle<Spesen, string>(dbKey));
        break;
      case ObjectType.Km:
        await SetKostenart(await _repository.SelectSingle<Kilometer, string>(dbKey));
        break;
      case ObjectType.Material:
        var material = await _repository.SelectSingle<Material, string>(dbKey);
        if (material is not null)
        {
          // A material replaces any cost type: the art fields are cleared, the type set to
          // Material, and the unit taken from the material, empty when it has none.
          SelectedItem.ResetArtToNull();
          SelectedItem.MAT_ID = material.MAT_ID;
          SelectedItem.Type = ErfassungKostenartType.Material;
          SelectedItem.Einheit = material.MAT_Mengeneinheit ?? "";
          SelectedItem.KostenArtPretty = material.Bezeichnung ?? "";
        }
        break;
      case ObjectType.Kostenstelle:
        var kostenstelle = await _repository.SelectSingle<Kostenstelle, string>(dbKey);
        if (kostenstelle is not null)
        {
          // The chosen Kostenstelle always replaces the current one, unlike the default of a
          // Kostenart.
          SelectedItem.Kostenstelle = kostenstelle.ZKS_Nr;
          SelectedItem.KostenStellePretty = kostenstelle.Bezeichnung;
        }
        break;
    }
    OnPropertyChangedSelectedItem();
  }

  /// <summary>
  /// Returns default when the key finds no row, leaving the entry untouched; otherwise the object
  /// is shown as filter and name, for example "1001 - Name".
  /// </summary>
  private async Task<T?> SetObject<T>(string dbKey) where T : IAppTypeBase, IObjectSelectionType, new()
  {
    var selectedObject = await _repository.SelectSingle<T, string>(dbKey);
    if (selectedObject is null)
      return default;

    SelectedItem.ResetTypToNull();
    SelectedItem.ObjectPretty = $"{selectedObject.Filter} - {selectedObject.Bezeichnung}";
    // An object's own Kostenstelle overrides the current one; when that Kostenstelle row is
    // missing, its code is shown in place of a name.
    if (selectedObject is ITypeKostenstelle typeKostenstelle && !string.IsNullOrEmpty(typeKostenstelle.PT2_KS))
    {
      SelectedItem.Kostenstelle = typeKostenstelle.PT2_KS;
      SelectedItem.KostenStellePretty = (await _repository.SelectSingle<Kostenstelle, string>(typeKostenstelle.PT2_KS))?.Bezeichnung ?? typeKostenstelle.PT2_KS;
    }
    // An object's faktura code passes through the fromObject check, so with buttons present it is
    // taken only when one of them has that code.
    if (selectedObject is ITypeFakturaCode typeFaktura && !string.IsNullOrEmpty(typeFaktura.FakturaCode))
      FakturaSelect(typeFaktura.FakturaCode, false, false, true);
    return selectedObject;
  }

  private async Task SetKostenart(Kostenart? kostenart)
  {
    if (kostenart is null)
      return;
    SelectedItem.ResetArtToNull();
    SelectedItem.Kostenart = kostenart.ZKA_Nr;
    SelectedItem.Type = kostenart.ZKA_TYPE;
    SelectedItem.ETyp = kostenart.ZKA_StdETyp;
    SelectedItem.KostenArtPretty = kostenart.Bezeichnung;
    // The default Kostenstelle of a Kostenart only fills an empty one and never replaces a chosen
    // one.
    if (string.IsNullOrEmpty(SelectedItem.Kostenstelle) && !string.IsNullOrEmpty(kostenart.ZKA_KS))
    {
      SelectedItem.Kostenstelle = kostenart.ZKA_KS;
      SelectedItem.KostenStellePretty = (await _repository.SelectSingle<Kostenstelle, string>(kostenart.ZKA_KS))?.Bezeichnung ?? kostenart.ZKA_KS;
    }
  }

  /// <summary>
  /// A material wins over a Kostenart for the shown cost text; when the lookup finds nothing, a
  /// material keeps the existing text and a Kostenart shows its code, and the Kostenstelle shows
  /// its code likewise.
  /// </summary>
  private async Task LoadPrettyTexts()
  {
    if (SelectedItem.MAT_ID > 0)
      SelectedItem.KostenArtPretty = (await _repository.SelectSingle<Material, int>(SelectedItem.MAT_ID))?.Bezeichnung ?? SelectedItem.KostenArtPretty;
    else if (!string.IsNullOrEmpty(SelectedItem.Kostenart))
      SelectedItem.KostenArtPretty = (await _repository.SelectSingle<Kostenart, string>(SelectedItem.Kostenart))?.Bezeichnung ?? SelectedItem.Kostenart;

    if (!string.IsNullOrEmpty(SelectedItem.Kostenstelle))
      SelectedItem.KostenStellePretty = (await _repository.SelectSingle<Kostenstelle, string>(SelectedItem.Kostenstelle))?.Bezeichnung ?? SelectedItem.Kostenstelle;
  }

  private async Task ApplyBarcode(TimeBarcode barcode)
  {
    Log.logger.Info($"New Erfassung from barcode {barcode}");
    // Objects are looked up by number, orders by external order number, and the first match is
    // used; each part then goes through ApplyObject as if chosen by hand, so the same reset and
    // default rules apply.
    IObjectSelectionType? barcodeObject = barcode.ObjectType switch
    {
      BarcodeObject.Adresse => (await _repository.Select<Adresse>("ADR_Nr=?", null, barcode.ObjectNr)).FirstOrDefault(),
      BarcodeObject.Projekt => (await _repository.Select<Projekt>("PRO_Nr=?", null, barcode.ObjectNr)).FirstOrDefault(),
      BarcodeObject.Auftrag => (await _repository.Select<Auftrag>("RKA_ExtAufNr=?", null, barcode.ObjectNr)).FirstOrDefault(),
      BarcodeObject.Werkauftrag => (await _repository.Select<Werkauftrag>("RKA_ExtAufNr=?", null, barcode.ObjectNr)).FirstOrDefault(),
      _ => null
    };
    // Any other barcode object maps to Werkauftrag here, but barcodeObject is then null, so
    // nothing is applied for it.
    var objectType = barcode.ObjectType switch
    {
      BarcodeObject.Adresse => ObjectType.Address,
      BarcodeObject.Projekt => ObjectType.Projekt,
      BarcodeObject.Auftrag => ObjectType.Auftrag,
      _ => ObjectType.Werkauftrag
    };
    if (barcodeObject is IAppTypeBase appType)
      await ApplyObject(objectType, appType.DbKey);

    // A material number takes precedence: the barcode's Kostenart is used only when there is no
    // material number, even when that material is not found.
    if (!string.IsNullOrEmpty(barcode.MatNr))
    {
      var material = (await _repository.Select<Material>("MAT_Nr=?", null, barcode.MatNr)).FirstOrDefault();
      if (material is not null)
        await ApplyObject(ObjectType.Material, material.DbKey);
    }
    else if (!string.IsNullOrEmpty(barcode.Kostenart))
      await ApplyObject(ObjectType.Kostenart, barcode.Kostenart);

    if (!string.IsNullOrEmpty(barcode.Kostenstelle))
      await ApplyObject(ObjectType.Kostenstelle, barcode.Kostenstelle);

    if (!string.IsNullOrEmpty(barcode.Text))
      SelectedItem.Text = barcode.Text;

    // Faktura comes last, so a code from the barcode overrides one set by its object, provided a
    // button with that code exists.
    if (!string.IsNullOrEmpty(barcode.Faktura))
      FakturaSelect(barcode.Faktura, false, false, true);
  }

  /// <summary>
  /// Returns the HTML of the entry's Adresse, Projekt, Auftrag or Werkauftrag; null for other types
  /// or when the row is missing.
  /// </summary>
  public async Task<string?> GetHtmlForCurrentObject()
  {
    var (objectType, objectId) = SelectedItem.ErfassungsType;
    IHtmlObject? htmlObject = objectType switch
    {
      ObjectType.Address => await _repository.SelectSingle<Adresse, int>(objectId),
      ObjectType.Projekt => await _repository.SelectSingle<Projekt, int>(objectId),
      ObjectType.Auftrag => await _repository.SelectSingle<Auftrag, int>(objectId),
      ObjectType.Werkauftrag => await _repository.SelectSingle<Werkauftrag, int>(objectId),
      _ => null
    };
    return htmlObject?.Html;
  }

  #endregion

  #region Faktura

  private void InitFaktura()
  {
    var fakturierungEnable = _permissions.Fakturierung == GroupPermission.Edit;
    // One button per permitted code, sorted, each in the grid column of its position: codes B and
    // A give A in column 0 and B in column 1; the entry's code starts selected, and buttons are
    // enabled only with Edit permission.
    FakturaTypes = _permissions.PermittedFakturaTypes.Order()
      .Select((code, i) => new FakturaTypesVm(code, code, this, fakturierungEnable) { GridColumn = i, IsSelected = code == SelectedItem.Verrechnen })
      .ToList();
    // FakturaTypes has a plain setter that raises no notification, so it is raised here after the
    // list is replaced.
    OnPropertyChanged(nameof(FakturaTypes));
  }

  public void DeselectAllFaktura()
  {
    foreach (var faktura in FakturaTypes)
      faktura.IsSelected = false;
  }

  /// <param name="code">Faktura-Code</param>
  /// <param name="isInitialisation">nur die Buttons setzen, den Eintrag nicht ändern</param>
  /// <param name="selectedByUser">der Button ist schon gesetzt (vom FakturaTypesVm)</param>
  /// <param name="fromObject">Vorgabe eines Objekts oder Barcodes: nur übernehmen, wenn der Code erlaubt ist</param>
  public void FakturaSelect(string code, bool isInitialisation, bool selectedByUser, bool fromObject)
  {
    // Example: with buttons A and B, a code C from an object is ignored with a warning; with no
    // buttons at all any code is accepted.
    if (fromObject && FakturaTypes.Count > 0 && !FakturaTypes.Any(x => x.Code == code))
    {
      Log.logger.Warn($"Faktura code {code} is not permitted");
      return;
    }

    // When the user pressed a button it is already set, so the others are not touched here;
    // otherwise exactly the buttons with this code are selected.
    if (!selectedByUser)
    {
      foreach (var faktura in FakturaTypes)
        faktura.IsSelected = faktura.Code == code;
    }

    // During initialisation only the buttons are set and Verrechnen of the entry stays as it is.
    if (!isInitialisation)
      SelectedItem.Verrechnen = code;
  }

  #endregion

  [RelayCommand]
  public void NewDurationErfassung(double newDuration)
  {
    Log.logger.Info($"Command {nameof(NewDurationErfassung)}");
    // A failure is only logged and the entry keeps its previous duration state.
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
  async Task DeleteErfassung()
  {
    Log.logger.Info($"Command {nameof(DeleteErfassung)}");
    try
    {
      if (!EditModeEnabled)
      {
        await _dialogService.DisplayAlert(LangRes.Info, LangRes.MessageNotInEditMode, LangRes.OK);
        return;
      }
      var answer = await _dialogService.DisplayAlertYesNo(LangRes.MessageDeleteEntityTitle, LangRes.MessageDeleteEntity, LangRes.Yes, LangRes.No);
      if (answer)
      {
        // For a team entry every entry stored under the team Guid is deleted, this one included; a
        // team flag without a Guid deletes only this entry.
        if (SelectedItem.IsTeam && SelectedItem.TeamGuid is not null)
        {
          var itemsToDelete = await GetAllTeamErfassung(SelectedItem.TeamGuid.Value);
          foreach (var itm in itemsToDelete)
          {
            await _mandant.DeleteData(itm);
          }
        }
        else
          await _mandant.DeleteData(SelectedItem.DbItem);
        // Cleared so that navigating back after deleting does not ask to save the deleted entry.
        AskToSaveOnNextExit = false;
        await Shell.Current.GoToAsync("..");
      }
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
  }

  private Task<List<TypeZErfassungApp>> GetAllTeamErfassung(Guid teamGuid)
  {
    // Parameterized query on PT2_Team; the result also contains the entry being edited.
    return _repository.Query<TypeZErfassungApp>($"select * from {TypeZErfassungApp.TableName} where PT2_Team=?", teamGuid);
  }

  [RelayCommand]
  public async Task NewSaveErfassung()
  {
    Log.logger.Info($"Command {nameof(NewSaveErfassung)}");
    try
    {
      if (!EditModeEnabled)
      {
        await _dialogService.DisplayAlert(LangRes.Info, LangRes.MessageNotInEditMode, LangRes.OK);
        return;
      }

      // Uses the entry's current date, which may differ from the date checked when the entry was
      // loaded.
      if (!_permissions.UserIsAllowedToEditThisDate(SelectedItem.EntityDate, out string message))
      {
        await _dialogService.DisplayAlert(LangRes.Error, message, LangRes.OK);
        return;
      }

      // Saves only when something changed, the entry is new, it is a Nacherfassung or its team was
      // changed; the page is left after the checks pass either way.
      if (SelectedItem.DidAnythingChange() || _isNacherfassung || IsNewItem || _teamChanged)
      {
        var teamMembers = TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem.USR_LPE_ID).ToList();
        // A team save needs more than one selected member and a type allowed for teams; otherwise
        // only this entry is saved and the loaded team entries are left as they are.
        if (teamMembers.Count > 1 && SelectedItem.TypeIsAllowedForTeam)
        {
          if (SelectedItem.TeamGuid is null || SelectedItem.TeamGuid == Guid.Empty)
            SelectedItem.TeamGuid = Guid.NewGuid();

          // speichere neue bzw. aktualisiert bestehende items
          foreach (var lpeId in teamMembers)
          {
            var eintrag = SelectedItem.DbItem;
            // A member with a loaded team entry keeps that entry's Guid; a new member gets a new
            // Guid, except the entry's own member, who keeps the entry's Guid.
            var originalItem = _originalTeam.Find(x => x.LpeId == lpeId);
            if (originalItem is null)
              eintrag.Guid = lpeId == eintrag.LpeId ? eintrag.Guid : Guid.NewGuid();
            else
              eintrag.Guid = originalItem.Guid;
            eintrag.PT2_Team = SelectedItem.TeamGuid;
            eintrag.ZER_LPE = lpeId;
            await _mandant.SaveData(eintrag);
          }
          // lösche vorhandene
          var toRemove = _originalTeam.Select(x => x.LpeId).Except(teamMembers);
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

      AskToSaveOnNextExit = false;
      if (ViewIsActive) // not when saved on leaving the page
        await Shell.Current.GoToAsync("..");
    }
    catch (Exception ex)
    {
      Log.logger.Error(ex);
    }
  }

  #region Team

  public bool TeamErfassungEnabled => _permissions.TeamErfassung;

  /// <summary>
  /// Short names of the selected members, sorted, after the prefix.
  /// </summary>
  public string StringTeamUser => $"{LangRes.TeamErfassungUserPrefix}: {string.Join(", ", TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem.USR_Kurz).Order())}";

  /// <summary>
  /// Shown only for a team of two or more selected members.
  /// </summary>
  public bool ShowTeamString => TeamMembers.Count(x => x.UserSelected) > 1;

  public bool IsWindows => DeviceInfo.Platform == DevicePlatform.WinUI;

  public IEnumerable<TeamSelectionUser> TeamMembers { get; private set; } = [];

  private void TeamChanged()
  {
    OnPropertyChanged(nameof(StringTeamUser));
    OnPropertyChanged(nameof(ShowTeamString));
  }

  /// <summary>
  /// Lists all permitted users; a new entry preselects the current team of TeamErfassungManager, a
  /// stored team entry preselects the members found under its team Guid, and otherwise nobody is
  /// selected. Only the stored team case fills _originalTeam.
  /// </summary>
  private async Task InitTeam()
  {
    var user = await ViewModelTeamSelection.GetAllPermittedUser(_repository, _permissions);
    List<int> teamLpeIds = [];
    if (_permissions.TeamErfassung && IsNewItem)
    {
      teamLpeIds = _teamErfassungManager.GetCurrentTeamLpeIds();
    }
    else if (_permissions.TeamErfassung && SelectedItem.IsTeam)
    {
      if (SelectedItem.TeamGuid is not null && SelectedItem.TeamGuid.Value != Guid.Empty)
      {
        _originalTeam = await GetAllTeamErfassung(SelectedItem.TeamGuid.Value);
        teamLpeIds = _originalTeam.Select(x => x.LpeId).ToList();
      }
    }

    TeamMembers = user.Select(x => new TeamSelectionUser(x, teamLpeIds.Contains(x.USR_LPE_ID))).ToList();

    TeamChanged();
  }

  public async Task<IEnumerable<TeamSelectionUser>> BuildAllowedTeamsSelections(ActiveUserPermissions permissions)
  {
    // Empty when the user may not record teams or the entry's type is not allowed for teams.
    if (!permissions.TeamErfassung || !SelectedItem.TypeIsAllowedForTeam)
      return [];

    var selectedLpes = TeamMembers.Where(x => x.UserSelected).Select(x => x.DbItem.USR_LPE_ID).ToList();
    var user = await ViewModelTeamSelection.GetAllPermittedUser(_repository, permissions);
    // Sorted by user name, with the current selection carried over.
    return user.OrderBy(x => x.USR_UserName).Select(x => new TeamSelectionUser(x, selectedLpes.Contains(x.USR_LPE_ID))).ToList();
  }

  public async Task TeamMembersChanged(IEnumerable<TypeUserApp> selectedTeamMembers)
  {
    await Task.Delay(1); // hack zum auslösen der aktualisierung des binding im view
    Log.logger.Trace("team memers selected in EditErfassung: " + string.Join(", ", selectedTeamMembers.Select(x => x.USR_Kurz)));
    var selectedLpes = selectedTeamMembers.Select(x => x.USR_LPE_ID).ToList();
    // Builds a new list from the users already listed, so a selected user who is not in
    // TeamMembers is ignored.
    TeamMembers = TeamMembers.Select(x => new TeamSelectionUser(x.DbItem, selectedLpes.Contains(x.DbItem.USR_LPE_ID))).ToList();
    TeamChanged();
    _teamChanged = true;
  }

  #endregion
}
