/*
 * Settings info page whose bindings come from the login view model passed in.
 */
using PocketTime.Resources;
using PocketTime.UserInterface;

namespace PocketTime.UserInterface;

public partial class SettingsInfoPage : ContentPage
{
    public SettingsInfoPage(ViewModelLogin viewModelLogin)
    {
        InitializeComponent();

        BindingContext = viewModelLogin;
    }
}
