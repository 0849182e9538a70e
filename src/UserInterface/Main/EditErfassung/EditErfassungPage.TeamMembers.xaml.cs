/*
 * Lets the user choose team members for the entry being edited through a popup, but only while
 * edit mode is on. The popup gets a snapshot of the current members; if it closes with true, the
 * database items of the users selected in it go to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using TalriTia.Maui.Theme;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Resources;

namespace PocketTime.UserInterface;

public partial class EditErfassungPage : ContentPage
{
    private async Task OnOpenGroupsClicked(object? sender, EventArgs e)
    {
        if (!_viewModel.EditModeEnabled)
        {
            await WarnEditMode();
            return;
        }

        try
        {
            // The popup is sized to 80% of the page, so a 400x800 page gives 320x640.
            PopupTeamErfassung popup = new(_viewModel.TeamMembers.ToList()) { Size = new(Width * 0.8, Height * 0.8) };
            popup.Color = ThemeHelper.IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke;
            var result = await this.ShowPopupAsync(popup);
            // Only a boxed true result applies the selection, so any other result leaves the
            // members unchanged.
            if (result is bool and true)
            {
                // A null list from the popup is replaced by an empty list.
                await _viewModel.TeamMembersChanged(popup.TeamMembersErfassung?.Where(x => x.UserSelected).Select(x => x.DbItem) ?? new List<TypeUserApp>());
            }
            popup = default!;
        }
        catch (Exception exc)
        {
            // Exceptions are logged here and not rethrown.
            global::TalriTia.Log.logger.Error($"when opening popup for goup-Selection");
            global::TalriTia.Log.logger.Error(exc);
        }
    }
}
