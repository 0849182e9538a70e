/*
 * Popup that picks a time in two taps. The hour list's selection goes to the view model, then a
 * chosen minute closes the popup with the view model's SelectedTime; cancel closes it with null.
 */
using CommunityToolkit.Maui.Views;

namespace PocketTime.UserInterface;

/// <summary>
/// Schnellauswahl einer Uhrzeit: zuerst die Stunde, dann die Minute antippen; schliesst mit der gewählten Zeit (TimeSpan)
/// </summary>
public partial class PopupTimeSelection : Popup
{
    private readonly ViewModelTimeSelection _viewModel;

    public PopupTimeSelection(ViewModelTimeSelection viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    private void HoursSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.SelectedHour = e.CurrentSelection.FirstOrDefault();
        _viewModel.HoursSelected();
    }

    private void MinutesSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.SelectedMinute = e.CurrentSelection.FirstOrDefault();
        _viewModel.MinutesSelected();
        // When the event arrives with nothing selected, the popup stays open rather than closing
        // with an incomplete time.
        if (_viewModel.SelectedMinute != null)
        {
            Close(_viewModel.SelectedTime);
        }
    }

    private void ButtonAllHoursClicked(object sender, EventArgs e)
    {
        _viewModel.ShowAllHours();
    }

    private void ButtonCancelClicked(object sender, EventArgs e)
    {
        Close(null);
    }
}
