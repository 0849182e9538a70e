/*
 * Backs one selectable button: it holds a code and caption, derives its color from IsSelected, and
 * on its command asks the shared edit view model to clear every selection before selecting itself
 * and passing its code back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia;
using Microsoft.Maui.Graphics;
using System.Diagnostics.CodeAnalysis;

namespace PocketTime.UserInterface;



public partial class FakturaTypesVm : ObservableObject {
    /// <summary>
    /// The generated IsSelected setter also raises ButtonColor, so the color refreshes without its
    /// own notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ButtonColor))]
    private bool _isSelected;
    private readonly ViewModelEditErfassung _vm;

    public FakturaTypesVm(string code, string caption, ViewModelEditErfassung vm, bool fakturierungEnable = true) {
        Code = code;
        Caption = caption;
        ButtonEnabled = fakturierungEnable;
        _vm = vm;
    }
    /// <summary>
    /// Lets the parent force a refresh of the computed caption and selection state.
    /// </summary>
    public void NotifyChange() {
        OnPropertyChanged(nameof(CaptionToShow));
        OnPropertyChanged(nameof(IsSelected));
    }
    public string Code { get; }
    public string Caption { get; }
    public string CaptionToShow => _vm.GenerateSubstringFakt(Caption);
    public bool ButtonEnabled { get; set; }
    public int GridColumn { get; set; }
    public bool SeparatorNeeded { get; set; }
    public Color ButtonColor => IsSelected ? ViewModelEditErfassung.SelectedButtonColor : ViewModelEditErfassung.NonSelectedButtonColor;
    [RelayCommand]
    void FakturaSelect() {
        // A disabled button ignores the command and leaves the selection unchanged.
        if (!ButtonEnabled) {
            return;
        }
        Log.logger.Info($"Command FakturaSelect for Code {Code}");
        // Deselecting first keeps the parent's reset from clearing this item's new selection.
        _vm.DeselectAllFaktura();
        IsSelected = true;
        _vm.FakturaSelect(Code, false, true, false);
    }
    public override string ToString() {
        return $"Faktura Code {Code} Selected {IsSelected}";
    }
}
