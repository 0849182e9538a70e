/*
 * Popup that keeps its own list of team candidates and, on OK, passes the database items of the
 * selected users to the edit view model and closes with true. Cancel closes with false and passes
 * nothing.
 */
using CommunityToolkit.Maui.Views;

namespace PocketTime.UserInterface
{
    /// <summary>
    /// Auswahl der Teammitglieder einer Erfassung; OK übergibt die gewählten an das ViewModel
    /// </summary>
    public partial class PopupTeamSelection : Popup
    {
        private readonly ViewModelEditErfassung _viewModel;

        public List<TeamSelectionUser> TeamSelections { get; }

        public PopupTeamSelection(IEnumerable<TeamSelectionUser> teamSelections, ViewModelEditErfassung viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            TeamSelections = teamSelections.ToList();
            // TeamSelections is set after InitializeComponent, when bindings may already have read
            // it, so they are told to read it again.
            OnPropertyChanged(nameof(TeamSelections));
        }

        private async void ButtonOkClicked(object sender, EventArgs e)
        {
            try
            {
                await _viewModel.TeamMembersChanged(TeamSelections.Where(x => x.UserSelected).Select(x => x.DbItem));
            }
            catch (Exception ex)
            {
                // A failure is only logged; the popup still closes with true.
                TalriTia.Log.logger.Error(ex);
            }
            Close(true);
        }

        private void ButtonCancelClicked(object sender, EventArgs e)
        {
            Close(false);
        }
    }
}
