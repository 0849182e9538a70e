/*
 * Page bound to an injected view model; it reloads data each time it appears, and both label taps
 * and button clicks pass a user name to one view-model selection method.
 */
using System.Collections.Concurrent;
using PocketTime.Helpers;

namespace PocketTime.UserInterface;

public partial class TeamSelectionPage : ContentPage
{
    private readonly ViewModelTeamSelection _vm;
    
    public TeamSelectionPage(ViewModelTeamSelection viewModelTeamSelection)
    {
        InitializeComponent();
        BindingContext = _vm = viewModelTeamSelection;
    }

    protected override async void OnAppearing()
    {
        await _vm.LoadData();
    }


    private async void TeamErfassungLabelNameTapped(object sender, TappedEventArgs e)
    {
        if (sender is Label label)
        {
            await _vm.TeamErfassungUserSelected(label.Text);   
        }
    }

    private async void TeamErfassungItemClicked(object sender, EventArgs e)
    {
        // A click is ignored unless the button's CommandParameter holds a string.
        if (sender is Button button && button.CommandParameter is string userName)
        {
            await _vm.TeamErfassungUserSelected(userName);
        }
    }
}
