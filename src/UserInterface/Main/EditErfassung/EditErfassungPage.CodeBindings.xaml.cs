/*
 * Wires the edit page's controls to a ViewModelEditErfassung instance through typed code bindings
 * instead of XAML binding markup. The constructor first builds the XAML tree, then binds
 * visibility, texts, colors, column layouts and commands of named elements to view model
 * properties, each binding given the view model as an explicit source. Four type buttons (intern,
 * address, order, work order, project) follow one pattern: a grid shown by a per-type visibility
 * flag, a button whose text, colors and command come from the view model, and a switch border
 * shown in edit mode. Finally the same view model becomes the page's BindingContext.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Markup;

namespace PocketTime.UserInterface;

public partial class EditErfassungPage : ContentPage
{
	/// <summary>
	/// Takes the view model from the caller and keeps no field for it; after construction the page
	/// reaches it only through the bindings' sources and BindingContext.
	/// </summary>
	public EditErfassungPage(ViewModelEditErfassung viewModelEditErfassung)
	{
		// Must run before any Bind call, because the named elements such as BorderFirstShowTeam
		// are created by the XAML loading here and would still be null otherwise.
		InitializeComponent();

        #region Binding View

        #region BorderFirstShowTeam

        // The toolkit's Bind returns the element for chaining, so the result is discarded; with
        // source given explicitly the binding works even before BindingContext is set below, and
        // the static getter lambda keeps the binding from capturing the page.
        _ = BorderFirstShowTeam.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.IsWindows,
            source: viewModelEditErfassung);

        #endregion

        #region BorderEditUserTeam

        // The team edit border shows only while TeamErfassungEnabled is true.
        _ = BorderEditUserTeam.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TeamErfassungEnabled,
            source: viewModelEditErfassung);

        #endregion

        #region SaveHideEditGrid

        // TwoWay means a change to the grid's IsVisible from the view side is written back into
        // EditModeEnabled through the setter, so this binding can change the view model's edit
        // mode, not only show it.
        _ = SaveHideEditGrid.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.EditModeEnabled,
            setter: static (ViewModelEditErfassung src, bool value) => src.EditModeEnabled = value,
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        #endregion

        #region StackLayoutTeamString

        // The team text shown here comes from StringTeamUser and updates whenever the view model
        // raises a change for it.
        _ = StackLayoutTeamString.Bind(Label.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.StringTeamUser,
            source: viewModelEditErfassung);

        #endregion

        #region BorderShowTeamString

        // Visibility of the team string border is decided separately from its text by
        // ShowTeamString.
        _ = BorderShowTeamString.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.ShowTeamString,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonNamesGrid

        // The whole ColumnDefinitions collection comes from the view model, so the number and
        // widths of button columns can change at runtime by replacing ColumnDefinitionTypeButtons.
        _ = ButtonNamesGrid.Bind(Grid.ColumnDefinitionsProperty,
            getter: static (ViewModelEditErfassung src) => src.ColumnDefinitionTypeButtons,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonIntern

        // Start of the intern button block; the address, order, work order and project blocks
        // below repeat the same four bindings with their own text and color properties.
        _ = ButtonIntern.Bind(Button.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.InternText,
            source: viewModelEditErfassung);

        // In OneWay mode values flow only from InternColor to the button, so the setter given here
        // is not called by this binding.
        _ = ButtonIntern.Bind(Button.TextColorProperty,
            getter: static (ViewModelEditErfassung src) => src.InternColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.InternColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        // Border and text color read the same InternColor, so both change together whenever the
        // view model swaps the color, for example to mark the selected type.
        _ = ButtonIntern.Bind(Button.BorderColorProperty,
            getter: static (ViewModelEditErfassung src) => src.InternColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.InternColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        // All five type buttons bind the same TypSelectCommand; changing that command's behavior
        // or CanExecute affects every type button at once.
        _ = ButtonIntern.Bind(Button.CommandProperty,
            getter: static (ViewModelEditErfassung src) => src.TypSelectCommand,
            source: viewModelEditErfassung);

        #endregion

        #region TypeInternGrid

        // The intern grid follows its own flag TypeInternVisible, while its switch border below
        // follows edit mode only.
        _ = TypeInternGrid.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeInternVisible,
            source: viewModelEditErfassung);

        #endregion

        #region TypeInternBorderSwitch

        // The switch border appears only in edit mode; as with SaveHideEditGrid, TwoWay lets a
        // view-side visibility change set EditModeEnabled.
        _ = TypeInternBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.EditModeEnabled,
            setter: static (ViewModelEditErfassung src, bool value) => src.EditModeEnabled = value,
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        #endregion

        #region TypeAdresseGrid

        // Address grid, shown by TypeAdresseVisible; same pattern as the intern grid.
        _ = TypeAdresseGrid.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeAdresseVisible,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonAdresse

        // Address button text from AdresseText, colors from AddressColor below.
        _ = ButtonAdresse.Bind(Button.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.AdresseText,
            source: viewModelEditErfassung);

        _ = ButtonAdresse.Bind(Button.TextColorProperty,
            getter: static (ViewModelEditErfassung src) => src.AddressColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.AddressColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonAdresse.Bind(Button.BorderColorProperty,
            getter: static (ViewModelEditErfassung src) => src.AddressColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.AddressColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonAdresse.Bind(Button.CommandProperty,
            getter: static (ViewModelEditErfassung src) => src.TypSelectCommand,
            source: viewModelEditErfassung);

        #endregion

        #region TypeAdresseBorderSwitch

        _ = TypeAdresseBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeAdresseVisible,
            source: viewModelEditErfassung);

        // Visibility of the address switch border is tied to EditModeEnabled in TwoWay mode, as
        // for the other switch borders.
        _ = TypeAdresseBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.EditModeEnabled,
            setter: static (ViewModelEditErfassung src, bool value) => src.EditModeEnabled = value,
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        #endregion

        #region TypeAuftragGrid

        // Order grid, shown by TypeAuftragVisible.
        _ = TypeAuftragGrid.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeAuftragVisible,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonAuftrag

        // Order button: text from AuftragText, text and border color from AuftragColor, command
        // shared with the other type buttons.
        _ = ButtonAuftrag.Bind(Button.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.AuftragText,
            source: viewModelEditErfassung);

        _ = ButtonAuftrag.Bind(Button.TextColorProperty,
            getter: static (ViewModelEditErfassung src) => src.AuftragColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.AuftragColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonAuftrag.Bind(Button.BorderColorProperty,
            getter: static (ViewModelEditErfassung src) => src.AuftragColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.AuftragColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonAuftrag.Bind(Button.CommandProperty,
            getter: static (ViewModelEditErfassung src) => src.TypSelectCommand,
            source: viewModelEditErfassung);

        #endregion

        #region TypeAuftragBorderSwitch

        _ = TypeAuftragBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeAuftragVisible,
            source: viewModelEditErfassung);

        // Order switch border follows edit mode in TwoWay mode.
        _ = TypeAuftragBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.EditModeEnabled,
            setter: static (ViewModelEditErfassung src, bool value) => src.EditModeEnabled = value,
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        #endregion

        #region TypeWerkauftragGrid

        // Work order grid, shown by TypeWerkauftragVisible.
        _ = TypeWerkauftragGrid.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeWerkauftragVisible,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonWerkauftrag

        // Work order button reads WerkText and WerkauftragColor.
        _ = ButtonWerkauftrag.Bind(Button.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.WerkText,
            source: viewModelEditErfassung);

        _ = ButtonWerkauftrag.Bind(Button.TextColorProperty,
            getter: static (ViewModelEditErfassung src) => src.WerkauftragColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.WerkauftragColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonWerkauftrag.Bind(Button.BorderColorProperty,
            getter: static (ViewModelEditErfassung src) => src.WerkauftragColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.WerkauftragColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonWerkauftrag.Bind(Button.CommandProperty,
            getter: static (ViewModelEditErfassung src) => src.TypSelectCommand,
            source: viewModelEditErfassung);

        #endregion

        #region TypeWerkauftragBorderSwitch

        _ = TypeWerkauftragBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeWerkauftragVisible,
            source: viewModelEditErfassung);

        _ = TypeWerkauftragBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.EditModeEnabled,
            setter: static (ViewModelEditErfassung src, bool value) => src.EditModeEnabled = value,
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        #endregion

        #region TypeProjektGrid

        // Project grid, shown by TypeProjektVisible.
        _ = TypeProjektGrid.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeProjektVisible,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonProject

        // Project button reads ProjektText and ProjectColor.
        _ = ButtonProject.Bind(Button.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.ProjektText,
            source: viewModelEditErfassung);

        _ = ButtonProject.Bind(Button.TextColorProperty,
            getter: static (ViewModelEditErfassung src) => src.ProjectColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.ProjectColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonProject.Bind(Button.BorderColorProperty,
            getter: static (ViewModelEditErfassung src) => src.ProjectColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.ProjectColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonProject.Bind(Button.CommandProperty,
            getter: static (ViewModelEditErfassung src) => src.TypSelectCommand,
            source: viewModelEditErfassung);

        #endregion

        #region TypeProjektBorderSwitch

        _ = TypeProjektBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.TypeProjektVisible,
            source: viewModelEditErfassung);

        _ = TypeProjektBorderSwitch.Bind(IsVisibleProperty,
            getter: static (ViewModelEditErfassung src) => src.EditModeEnabled,
            setter: static (ViewModelEditErfassung src, bool value) => src.EditModeEnabled = value,
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        #endregion

        #region ComboBoxUserSelect

        // The combo box text is the ObjectPretty of the selected item; the cast requires
        // SelectedItem to be a ViewModelErfassungItem, and text typed into the combo box is
        // written back into that item, not into the view model itself.
        _ = ComboBoxUserSelect.Bind(ComboBox.StringProperty,
            getter: static (ViewModelEditErfassung src) => ((ViewModelErfassungItem)src.SelectedItem).ObjectPretty,
            setter: static (ViewModelEditErfassung src, string value) =>
            {
                // Writes only when both the view model and its SelectedItem exist; with no
                // selected item the edited text is dropped instead of stored.
                if (src?.SelectedItem != null)
                {
                    ((ViewModelErfassungItem)src.SelectedItem).ObjectPretty = value;
                }
            },
            source: viewModelEditErfassung,
            mode: BindingMode.TwoWay);

        // No mode is given, so the property's default mode applies; the getter reads SelectedItem
        // and no setter is supplied for writing a selection back.
        _ = ComboBoxUserSelect.Bind(ComboBox.SelectedItemProperty,
            getter: static (ViewModelEditErfassung src) => src.SelectedItem,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonKindGrid

        // The kind buttons get their own column layout from ColumnDefinitionArtButtons,
        // independent of the type buttons' columns.
        _ = ButtonKindGrid.Bind(Grid.ColumnDefinitionsProperty,
            getter: static (ViewModelEditErfassung src) => src.ColumnDefinitionArtButtons,
            source: viewModelEditErfassung);

        #endregion

        #region ButtonKind

        // Kind button text comes from ArbeitText, and its text and border colors both read
        // ArbColor.
        _ = ButtonKind.Bind(Button.TextProperty,
            getter: static (ViewModelEditErfassung src) => src.ArbeitText,
            source: viewModelEditErfassung);

        _ = ButtonKind.Bind(Button.TextColorProperty,
            getter: static (ViewModelEditErfassung src) => src.ArbColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.ArbColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        _ = ButtonKind.Bind(Button.BorderColorProperty,
            getter: static (ViewModelEditErfassung src) => src.ArbColor,
            setter: static (ViewModelEditErfassung src, Color value) => src.ArbColor = value,
            source: viewModelEditErfassung,
            mode: BindingMode.OneWay);

        // Kind selection uses ArtSelectCommand, separate from the TypSelectCommand shared by the
        // type buttons.
        _ = ButtonKind.Bind(Button.CommandProperty,
            getter: static (ViewModelEditErfassung src) => src.ArtSelectCommand,
            source: viewModelEditErfassung);

        #endregion

        #endregion View

		// Set last, so bindings written in the XAML without their own source resolve against this
		// view model; the code bindings above keep their explicit source and do not depend on this
		// line.
		BindingContext = viewModelEditErfassung;

	}
}
