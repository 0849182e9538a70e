/*
 * Drives the edit page for a selected time item. The constructor creates one ReuseableComponents
 * instance that every handler shares, connects its property-change handlers, and routes six
 * category buttons to ArtSelectCommand. Each time the page is navigated to, OnNavigatedTo enables
 * or disables fields based on the item's EntityKostTxtPretty, then initialises the category
 * buttons, the KST and KTR selection and the faktura, and finally runs the edit and date-change
 * checks. A Kostenstelle value change enables the Kostentraeger picker, whose handler writes the
 * picked item's Pretty and Ident through PropertyChangeProcess. In edit mode,
 * ControlTexboxesEditButtons recolours the buttons and text boxes and may execute ArtSelectCommand
 * again for a chained component.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PocketTime.UserInterface;

public partial class EditErfassungPage : ContentPage
{
    /// <summary>
    /// Shared holder for the page's buttons, component view models and picker state; every handler
    /// below reads or changes it.
    /// </summary>
    private readonly ReuseableComponents _reuseable;
    /// <summary>
    /// Values of ViewVmForBindingSelectedKST and ViewVmForBindingSelectedKTR captured when a KST or
    /// KTR value change is handled; they are only written here.
    /// </summary>
    private string _lastSelectedItemKST, _lastSelectedItemKTR;
    #region Constructor

    public EditErfassungPage()
	{
		InitializeComponent();
        // Must be created before the two Init calls, since both reach into it.
        _reuseable = new ReuseableComponents();
        this.InitCommandBindings();
        this.InitSelectionCommands();
        
    }

    #region Initialatisation
    private void InitCommandBindings()
    {
        // Both the event sources and the handlers belong to _reuseable; the page only connects
        // them once per instance.
        this._reuseable.NotationArtSelected.PropertyChanged += this._reuseable.NotationArtSelected_PropertyChanged;
        this._reuseable.NotationType.PropertyChanged += this._reuseable.NotationType_PropertyChanged;
    }
    private void InitSelectionCommands()
    {
        // Uses the first six entries of Explorers.KVPsKostenart, so that list needs at least six
        // entries or the indexer throws.
        for (int i = 0; i < 6; i++)
        {
            KeyValuePair<string, string> kvp = Explorers.KVPsKostenart[i];
            // Reflection lookup: each key must name a Button property on ReuseableComponents. An
            // unknown name makes GetProperty return null and GetValue throw, and a non-Button
            // value fails the cast.
            Button button = (Button)this._reuseable.GetType().GetProperty(kvp.Key).GetValue(this._reuseable);
            // Clicked supplies (sender, EventArgs), so the generic ArtSelectCommand binds with VM
            // as object and takes its e-not-null path.
            button.Clicked += this.ArtSelectCommand;
        }

    }
    #endregion

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Hard cast; any other BindingContext type throws InvalidCastException.
        ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
        // Runs before InitSelection, whose SetButtonsForEdit may call it again when no category is
        // visible.
        HandleKategorieChangedVisibilityFields(viewModelEditErfassung.SelectedItem);
        InitSelection(viewModelEditErfassung);
        (string fakturaType, string description) = FakturaTypesVm.GetLabelAndTooltip(viewModelEditErfassung.SelectedItem.Faktura4);
        _reuseable.SetSelectedFaktura(fakturaType);
        this.CheckEditAllowed();
        this.CheckDateChangeAllowed();

    }

    

    /// <summary>
    /// Runs in a fixed order: category buttons and colours, then KST, then KTR, and last
    /// SetButtonsForEdit, which depends on the visibility flags set by the steps before it.
    /// </summary>
    public void InitSelection(ViewModelEditErfassung viewModelEditErfassung)
    {
        (string, BooleanComponent) ArtMaterial = (Kostenkategorien.MATERIAL, _reuseable.MATERIAL);
        (string, BooleanComponent) ArtKosta = (Kostenkategorien.KOSTEN, _reuseable.KOSTEN);
        ViewModelTimeItem entity = viewModelEditErfassung.SelectedItem;
        InitButtonsAndColors(entity, ArtKosta, ArtMaterial);

        //KostenStelle 
        _reuseable.SetSelectedKST(viewModelEditErfassung, _reuseable);

        //KostenTraeger 
        _reuseable.SetSelectedKTR(viewModelEditErfassung, _reuseable);
        


        #region Initialise bindung properties 

        // First resets the Art selection, then applies the item's kost, then dispatches each of
        // the six pairs by its value to the matching KostenkategorieUI_ method. Pairs whose value
        // matches none of the four constants are skipped.
        void InitButtonsAndColors(ViewModelTimeItem entity, (string, BooleanComponent) ArtKosta, (string, BooleanComponent) ArtMaterial)
        {
            // for controlling the KategoryVisibility 
            (string, BooleanComponent) ArtSpeisen = (Kostenkategorien.SPESEN, _reuseable.SPESEN);
            (string, BooleanComponent) ArtKM = (Kostenkategorien.ARBEIT, _reuseable.ARBEIT);
            _reuseable.SelectedArtReset();
            // Color for style-purpose and entity-property-setter
            _reuseable.UpdateSelectedArtKost(viewModelEditErfassung.SelectedItem);
            KeyValuePair<string, string> kvp;
            // KVP for easy backwards-seraching the key (description) to obtrain value (KostenArtPretty)
            for (int i = 0; i < 6; i++)
            {
                kvp = Explorers.KVPsKostenart[i];
                // Each continue simply ends the current pass, because the switch is the last
                // statement in the loop.
                switch (kvp.Value)
                {
                    case Kostenkategorien.MATERIAL:
                        this._reuseable.KostenkategorieUI_Material(viewModelEditErfassung, ArtMaterial, kvp);
                        continue;
                    case Kostenkategorien.KOSTEN:
                        this._reuseable.KostenkategorieUI_kosta(viewModelEditErfassung, ArtKosta, kvp);
                        continue;
                    case Kostenkategorien.SPESEN:
                        this._reuseable.KostenkategorieUI_Spesen(viewModelEditErfassung, ArtSpeisen, kvp);
                        continue;
                    case Kostenkategorien.ARBEIT:
                        this._reuseable.KostenkategorieUI_Arbeit(viewModelEditErfassung, ArtKM, kvp);
                        continue;
                }
            }
        }

        #endregion

        // Runs after KST and KTR, so edit-mode colours are applied on top of the finished
        // selection.
        this.SetButtonsForEdit(viewModelEditErfassung);
    }

    #region Handle Page-visibility when a item is selected




    /// <summary>
    /// A null EntityKostTxtPretty disables Fakturierung and returns, leaving Kostenstelle
    /// untouched. ARBEIT enables Kostenstelle and its value-change handler. Any other category
    /// disables Kostenstelle and resets KostenStellePretty to Customize.Undefined.
    /// </summary>
    void HandleKategorieChangedVisibilityFields(ViewModelTimeItem viewModelTimeItemSelectedIte)
    {
        if (viewModelTimeItemSelectedIte.EntityKostTxtPretty != null)
        {
            _reuseable.Fakturierung.Enable();
        }
        else { _reuseable.Fakturierung.Disable(); return; }

        if (viewModelTimeItemSelectedIte.EntityKostTxtPretty.Equals(Kostenkategorien.ARBEIT))
        {
            // hier UI+INIT-Binding and style für Arbeit 
            this._reuseable.KostMaterVM.Kostenstelle.VM.ValueChangedEvent -= this.VM_ValueChangedShowKST;
            this._reuseable.KostMaterVM.Kostenstelle.VM.ValueChangedEvent += this.VM_ValueChangedShowKST;
            this._reuseable.KostMaterVM.Kostenstelle.Enable();
        }
        else
        {
            // hier UI-Changes für Spesen 
            this._reuseable.KostMaterVM.Kostenstelle.Disable();
            _reuseable.PropertyChangeProcess(nameof(Customize.KostenStellePretty), Customize.Undefined);
        }
    }
    #endregion

    #region Buildup Selection Scenario

    #region KST 
    /// <summary>
    /// After a KST value change, stores the bound KST value and enables the Kostentraeger picker,
    /// attaching the KTR handler once by the same remove-then-add pattern.
    /// </summary>
    private void VM_ValueChangedShowKST(string propertyName)
    {
        _lastSelectedItemKST = this._reuseable.ViewVmForBindingSelectedKST;
        this._reuseable.KostTrgVM.Kostentraeger.Enable();
        this._reuseable.KostTrgVM.Kostentraeger.VM.SelectedItemChangedEvent -= this.VM_SelectedItemChangedEvent_KTR;
        this._reuseable.KostTrgVM.Kostentraeger.VM.SelectedItemChangedEvent += this.VM_SelectedItemChangedEvent_KTR;

    }

    /// <summary>
    /// Writes KostenStellePretty from the shared picker's current item and KostenStelleIdent from
    /// the event argument.
    /// </summary>
    private async void VM_SelectedItemChangedEvent(string SelectedKST)
    {
        PickerSelectableItem? picker = VM_SelectedItemChangedEvent_common(SelectedKST);
        _reuseable.PropertyChangeProcess(nameof(Customize.KostenStellePretty), picker.Pretty);
        _reuseable.PropertyChangeProcess(nameof(Customize.KostenStelleIdent), SelectedKST);

    }
    #endregion
    #region KTR
    /// <summary>
    /// Same steps as VM_ValueChangedShowKTR's KST counterpart, but it attaches the KTR handler with
    /// += alone.
    /// </summary>
    private void VM_ValueChangedShowKTR(string SelectedKST)
    {
        _lastSelectedItemKTR = this._reuseable.ViewVmForBindingSelectedKTR;
        _reuseable.KostTrgVM.Kostentraeger.Enable();
        this._reuseable.KostTrgVM.Kostentraeger.VM.SelectedItemChangedEvent += this.VM_SelectedItemChangedEvent_KTR;
    }

    /// <summary>
    /// Pretty comes from the shared picker's current item, and Ident from the event argument.
    /// </summary>
    private void VM_SelectedItemChangedEvent_KTR(string point)
    {
        PickerSelectableItem? picker = VM_SelectedItemChangedEvent_common(point);
        _reuseable.PropertyChangeProcess(nameof(Customize.KostenTraegerPretty), picker.Pretty);
        _reuseable.PropertyChangeProcess(nameof(Customize.KostenTraegerIdent), point);

    }
    #endregion

    /// <summary>
    /// The result is the current SelectedItem of _reuseable.PickerViewVmGotSelelectedItem; the
    /// argument is not read.
    /// </summary>
    private PickerSelectableItem? VM_SelectedItemChangedEvent_common(string SelectedKST)
    {
        // KVP nur initialsiert (key= "Pretty"/value="Point")
        PickerSelectableItem? picker = this._reuseable.PickerViewVmGotSelelectedItem.SelectedItem;
        return picker;
    }
    #endregion

    #region Selection-Command

    /// <summary>
    /// Passes the page itself as the parameter of the view model's BackCommand.
    /// </summary>
    private void BackButtonPressed(object obj)
    {
        ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
        viewModelEditErfassung.BackCommand.Execute(this);
    }
    /// <summary>
    /// Serves both Clicked events and direct calls. When e is present, the sender is hard-cast to
    /// Button and any other type throws InvalidCastException. When e is null, a non-Button gives
    /// null and leads to the ArgumentException. The button's CommandParameter identifies the chosen
    /// category for the view model.
    /// </summary>
    public void ArtSelectCommand<VM>(VM a, EventArgs? e = null)
    {
        Button ButtonSelected;
        if (e is not null)
            ButtonSelected = (Button)(object)a;
        else
            ButtonSelected = a as Button;

        if (ButtonSelected is null)
            throw new ArgumentException($"{nameof(ButtonSelected)} cant be null but is {ButtonSelected}");
        ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
        viewModelEditErfassung.ArtSelectCommand.Execute(ButtonSelected.CommandParameter);


    }
    #endregion

    #region Execute ARt-Cat-Selection 
    /// <summary>
    /// In edit mode, if none of the four Art flags is visible, it reapplies field visibility, shows
    /// ArtEditVisible, sets COULD_EDIT and refreshes the controls. Otherwise it only sets
    /// STATIC_WHITE.
    /// </summary>
    private void SetButtonsForEdit(ViewModelEditErfassung viewModelEditErfassung)
    {
        if (viewModelEditErfassung.EditModeEnabled)
        {


            // set UI-state if entityKostTxt is empty
            if (viewModelEditErfassung.ArtKostartVisible == false && viewModelEditErfassung.ArtSpesenVisible == false && viewModelEditErfassung.ArtEditVisible == false && viewModelEditErfassung.ArtMaterialVisible == false)
            {
                HandleKategorieChangedVisibilityFields(viewModelEditErfassung.SelectedItem);
                viewModelEditErfassung.ArtEditVisible = true;
            }

            viewModelEditErfassung.EditModeSelection_ColorIsInEditMode = ColorESet.COULD_EDIT;

            this.ControlTexboxesEditButtons();
            return;
        }


        viewModelEditErfassung.EditModeSelection_ColorIsInEditMode = ColorESet.STATIC_WHITE;

    }

    private void ControlTexboxesEditButtons()
    {
        ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
        // Captured once and also read by the local helper below.
        bool mayEdit = viewModelEditErfassung.EditModeEnabled;

        #region handle the Textboxes for Material and Kosten-buttons

        // Each category button in ButtonKst gets both its BorderColor and its TextColor adjusted.
        foreach (IBooleanComponent kostenart in this._reuseable.ButtonKst)
        {
            SetPropertyGrayWhiteBlack(kostenart, "BorderColor");
            SetPropertyGrayWhiteBlack(kostenart, "TextColor");

        }

        #region set texbox materials

        // Both calls write the same three colour properties, so wherever the Kosta branch writes,
        // it overrides what Material set.
        SetBorderTextBoxColors(this._reuseable.KostMaterVM.Material);
        SetBorderTextBoxColors(this._reuseable.KostMaterVM.Kosta);

        #endregion
        #endregion

        #region handle the Kat-Art buttons

        // The conditional binds last: (mayEdit && next is null) ? self : next. With mayEdit true
        // and no chained component, Kat_Spesen shows itself; in every other case its next
        // component is used, which is null when mayEdit is false and nothing is chained.
        this._reuseable.Kat_Spesen.VisibleSpesen = mayEdit && this._reuseable.Kat_Spesen.GetNextComponent() is null ? this._reuseable.Kat_Spesen : this._reuseable.Kat_Spesen.GetNextComponent();
        this._reuseable.Kat_Km.VisibleKM = mayEdit && this._reuseable.Kat_Km.GetNextComponent() is null ? this._reuseable.Kat_Km : this._reuseable.Kat_Km.GetNextComponent();
        #endregion

        #region set KST/KTR and frame + button visibility
        // Refreshes the KST and KTR controls and their frames after the colours and Art visibility
        // above are settled.
        this._reuseable.KostenStelle.Set();
        this._reuseable.KostenTraeger.Set();
        this._reuseable.KostenStelleFrame.Set();
        this._reuseable.KostentraegerFrame.Set();
        #endregion

        #region Helper-Methods for cotrolling the Texbox-and  styles

        // Reads BorderColor by reflection, converts the Color to ColorESet, and switches on the
        // state returned by SetColor. A component without a BorderColor property makes GetProperty
        // return null and GetValue throw.
        void SetBorderTextBoxColors(ISelectableComponent Boarder)
        {
            ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
            Color color = (Color)Boarder.GetType().GetProperty("BorderColor").GetValue(Boarder);
            ColorISet isSelect = ((ColorESet)color).SetColor();
            switch (isSelect)
            {
                case ColorESet.IS_SELECT:
                    // Only an unchained selected component resets the entry colours and texts and
                    // reopens the edit area; a chained one leaves everything unchanged.
                    if (Boarder.GetNextComponent() is null)
                    {
                        viewModelEditErfassung.MaterialColor = ColorESet.FOR_ENTRY_COLOR(mayEdit);
                        viewModelEditErfassung.SpesenColor = ColorESet.FOR_ENTRY_COLOR(mayEdit);
                        viewModelEditErfassung.KmColor = ColorESet.FOR_ENTRY_COLOR(mayEdit);

                        viewModelEditErfassung.MaterialText = Customize.NotNull;
                        viewModelEditErfassung.SpesenText = Customize.NotNull;
                        viewModelEditErfassung.KmText = Customize.NotNull;


                        this.HandleKategorieChangedVisibilityFields(viewModelEditErfassung.SelectedItem);
                        viewModelEditErfassung.ArtEditVisible = true;
                    }

                    break;
                // A not-selected component greys all three colours and leaves the texts as they
                // are.
                case ColorESet.IS_NOT_SELECT:

                    //return color for the other color-setters
                    viewModelEditErfassung.MaterialColor = ColorESet.IS_NOT_SELECT.SetColor();
                    viewModelEditErfassung.SpesenColor = ColorESet.IS_NOT_SELECT.SetColor();
                    viewModelEditErfassung.KmColor = ColorESet.IS_NOT_SELECT.SetColor();
                    break;
                case ColorESet.IS_UNSELECTED:
                    // An unselected component in edit mode with no chained component offers a new
                    // entry, labelled "Neu" and coloured COULD_EDIT. With a chained component, the
                    // next branch runs whatever mayEdit is.
                    if (mayEdit && Boarder.GetNextComponent() is null)
                    {
                        viewModelEditErfassung.MaterialColor = ColorESet.COULD_EDIT.SetColor();
                        viewModelEditErfassung.SpesenColor = ColorESet.COULD_EDIT.SetColor();
                        viewModelEditErfassung.KmColor = ColorESet.COULD_EDIT.SetColor();
                        viewModelEditErfassung.MaterialText = "Neu";
                        viewModelEditErfassung.SpesenText = "Neu";
                        viewModelEditErfassung.KmText = "Neu";
                        return;
                    }
                    if (Boarder.GetNextComponent() is not null)
                    {
                        // The cast throws if the chained component is not an IBooleanComponent.
                        IBooleanComponent boardes = (IBooleanComponent)Boarder.GetNextComponent();
                        // Copies the current border colours of Material, Kat_Spesen and Kat_Km
                        // instead of computing new ones.
                        viewModelEditErfassung.MaterialColor = (Color)_reuseable.KostMaterVM.Material.GetType().GetProperty("BorderColor").GetValue(_reuseable.KostMaterVM.Material);
                        viewModelEditErfassung.SpesenColor = (Color)_reuseable.Kat_Spesen.GetType().GetProperty("BorderColor").GetValue(_reuseable.Kat_Spesen);
                        viewModelEditErfassung.KmColor = (Color)_reuseable.Kat_Km.GetType().GetProperty("BorderColor").GetValue(_reuseable.Kat_Km);

                        viewModelEditErfassung.MaterialText = Customize.NotNull;
                        viewModelEditErfassung.SpesenText = Customize.NotNull;
                        viewModelEditErfassung.KmText = Customize.NotNull;

                        //logik that will only be ecited as something is not selected
                        viewModelEditErfassung.ArtSelectCommand.Execute(boardes.VM.VM.CommandParameter);
                        return;
                    }
                    break;
            }



        }
        #endregion

    }
    #endregion


    #endregion

    /// <summary>
    /// Ignores args, returns when the shared picker has no selection, and otherwise writes that
    /// item's Point into KostenStelleIdent.
    /// </summary>
    private void OnPickerSelected<TVM>(TVM args)
    {
        PickerSelectableItem? viewmodelSelecyted = _reuseable.PickerViewVmGotSelelectedItem?.SelectedItem;
        if (viewmodelSelecyted is null)
            return;
        string point = viewmodelSelecyted?.Point;

        _reuseable.PropertyChangeProcess(nameof(Customize.KostenStelleIdent), point);

    }

    #region DatePicker and entry

    private async void OnDateSelected(object sender, DateChangedEventArgs e)
    {
        ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
        // Casts the command to AsyncRelayCommand<DateChangedEventArgs> so it can await
        // ExecuteAsync with the event data; a command of another type fails the cast.
        await ((AsyncRelayCommand<DateChangedEventArgs>)viewModelEditErfassung.NewErfassungDateCommand).ExecuteAsync(e);
    }

    /// <summary>
    /// Acts only when both ShowTimePickerVon and TimeCanBeEdited are true. A null TimeStart falls
    /// back to TimeSpan zero, giving "00 : 00", and 9:05 becomes "09 : 05".
    /// </summary>
    private void TimePicker_TimeCanBeEdited()
    {
        ViewModelEditErfassung viewModelEditErfassung = ((ViewModelEditErfassung)BindingContext);
        if (viewModelEditErfassung.ShowTimePickerVon && viewModelEditErfassung.TimeCanBeEdited)
        {
            TimeSpan timeFromPicker = viewModelEditErfassung.SelectedItem.TimeStart ?? default;
            viewModelEditErfassung.SelectedItem.TimeStartFormatted = $"{timeFromPicker.Hours.ToString("D2")} : {timeFromPicker.Minutes.ToString("D2")}";
        }
    }
    #endregion
}
