/*
 * Popup bound to the login view model; tapping a list item closes it.
 */
using CommunityToolkit.Maui.Views;
using PocketTime.Model.Database;

namespace PocketTime.UserInterface;

public partial class MandantSelectionPopup : Popup
{
    public MandantSelectionPopup(ViewModelLogin vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        // The tapped item becomes the popup's result, handed back to the caller awaiting it.
        Close(e.Item);
    }
}
