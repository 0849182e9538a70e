/*
 * Lets the user pick team members in a popup and hands the selected database items to the view
 * model. The popup gets a new list built from the view model's current team members. A selection
 * is applied only when the popup returns true, and any exception is logged instead of rethrown.
 */
using CommunityToolkit.Maui.Views;
using static TalriTia.Log;
using TalriTia.Maui.Theme;
using Microsoft.Maui.Graphics;
using PocketTime.UserInterface;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace PocketTime.UserInterface
{
    public partial class EditPresencePage
    {
        private async Task StartPopupTeamErfassung()
        {
            try
            {
                // The size comes from the page's current size, so a 400×800 page gives a 320×640
                // popup.
                PopupTeamErfassung popup = new PopupTeamErfassung([.. _viewModel.TeamMembers])
                {
                    Size = new Size(this.Width * 0.8, this.Height * 0.8),
                    Color = ThemeHelper.IsDarkModeEnabled ? PocketTime.Resources.TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke
                };

                // recieve the result
                var result = await this.ShowPopupAsync(popup);

                // A null, false or non-bool result leaves the team members unchanged.
                if (result is bool rueckgabeAuswahlAktion && rueckgabeAuswahlAktion == true)
                {
                    var selectedUsers = popup.TeamMembersErfassung?
                        .Where(x => x.UserSelected == true)
                        .Select(x => x.DbItem);

                    // The null-conditional chain yields null when the popup's list is null, so it
                    // is swapped for an empty set and TeamMembersChanged still runs, with no
                    // users.
                    if (selectedUsers == null)
                    {
                        selectedUsers = [];
                    }

                    await _viewModel.TeamMembersChanged(selectedUsers);
                }

            }
            catch (Exception ex)
            {
                logger.Error("when opening popup for goup-Selection");
                logger.Error(ex);
            }

            return;
        }
    }
}
