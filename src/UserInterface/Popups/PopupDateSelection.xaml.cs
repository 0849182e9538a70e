/*
 * Shows a date picker in a popup and closes it as soon as a date is chosen, handing that date back
 * as the popup's result.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace PocketTime.UserInterface;

/// <summary> Date selection </summary>
public partial class PopupDateSelection : Popup
{
    public PopupDateSelection()
	{
		InitializeComponent();

        DatePicker.DateSelected += DatePicker_DateSelected;
    }

    private void DatePicker_DateSelected(object? sender, DateChangedEventArgs e)
    {
        Close(DatePicker.Date);
    }
}
