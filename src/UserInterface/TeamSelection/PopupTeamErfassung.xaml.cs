/*
 * Popup that lets the user toggle team members' selection by tapping a name label or a checkbox,
 * and reports when fewer than two are selected. Each change raises notifications for both the list
 * and that flag.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace PocketTime.UserInterface
{
	public partial class PopupTeamErfassung :Popup
    {
        public List<TeamSelectionUser> TeamMembersErfassung { get; private set; }

        /// <summary>
        /// A null list counts as two and so is not deactivated; one selected user gives 1 &lt; 2,
        /// which is true.
        /// </summary>
        public bool TeamErfassungDeactivated => (TeamMembersErfassung?.Count(x => x.UserSelected) ?? 2) < 2;

        public PopupTeamErfassung(List<TeamSelectionUser> teamMembersErfassung)
        {
            InitializeComponent();

            TeamMembersErfassung = teamMembersErfassung;
            OnPropertyChanged(nameof(TeamMembersErfassung));
        }

        private void LabelNameTapped(object sender, TappedEventArgs e)
        {
            if (sender is Label label)
            {
                // Rebuilds the list with new entries and flips UserSelected on those whose
                // UserName matches the tapped label's text.
                TeamMembersErfassung = TeamMembersErfassung?.Select(x => new TeamSelectionUser(x.DbItem, x.UserName == label.Text ? !x.UserSelected : x.UserSelected))
                    .ToList();
                OnPropertyChanged(nameof(TeamMembersErfassung));
                OnPropertyChanged(nameof(TeamErfassungDeactivated));
            }
        }

        private void ButtonCloseClicked(object sender, EventArgs e)
        {
            Close(true);
        }

        private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // The list is not changed here, so the flag is recomputed from the entries' current
            // UserSelected values.
            OnPropertyChanged(nameof(TeamMembersErfassung));
            OnPropertyChanged(nameof(TeamErfassungDeactivated));
        }
    }
}
