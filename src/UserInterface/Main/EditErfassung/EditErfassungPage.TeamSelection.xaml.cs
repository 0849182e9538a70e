/*
 * Shows a team-selection popup and, when it returns team-selection entries, collects the database
 * users of those marked selected.
 */
using CommunityToolkit.Mvvm.Input;
using PocketTime.Model.Database.DatatypesApp;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PocketTime.UserInterface;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class EditErfassungPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Resolved from ServiceHelper on every access, not stored.
    /// </summary>
    private IPopupService _popupService => ServiceHelper.GetService<IPopupService>();


    private async Task SelectTeamsForErfassungAsync()
    {
        PopupTeamErfassung userSelectionPopup = new();
        object userResult = await UtilitiesPopup.DisplayPopupAsync(userSelectionPopup);


        if (userResult == null)
            return;


        // The as-cast gives null for any other result type, which the following check skips.
        ObservableCollection<TeamSelectionUser>? allUsers = userResult as ObservableCollection<TeamSelectionUser>;

        if (allUsers is not null)
        {
            // Keeps entries whose UserSelected flag is set and takes each one's DbItem.
            List<TypeUserApp> selectedUsers = allUsers
                .Where(x => x.UserSelected)
                .Select(x => x.DbItem)
                .ToList();
        }
    }
}
