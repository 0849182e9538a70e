/*
 * Code-behind for a presence edit page that creates a ViewModelEditPraesenz as its binding
 * context, and whose handlers read and change that view model's SelectedItem. Back navigation
 * selects the first tab when the shell's first item is a TabBar. Duration text is filtered and
 * clamped before going through NewDurationPresenceCommand. When a time picker loses focus, the end
 * time is recomputed from TimeEdit plus the duration. The team button syncs member selection flags
 * with the selected project presence's user ID list around a selection dialog.
 */
using CommunityToolkit.Maui.Behaviors;
using PocketTime.Resources;

namespace PocketTime.UserInterface;
#pragma warning disable CS0618
public partial class EditPresencePage
{
    public EditPresencePage()
    {
        BindingContext = new ViewModelEditPraesenz();
        InitializeComponent();
    }

    protected override bool OnBackButtonPressed()
    {
        // When the shell's first item is a TabBar, its first tab is selected before the default
        // back handling runs.
        if (Shell.Current.Items.Count > 0 && Shell.Current.Items[0] is TabBar tabBar)
            tabBar.CurrentItem = tabBar.Items[0];
        return base.OnBackButtonPressed();
    }

    private void NavigateBack(Object sender, TappedEventArgs e)
    {
        // Relative ".." navigation is used only when no TabBar is found as the shell's first item.
        if (Shell.Current.Items.Count > 0 && Shell.Current.Items[0] is TabBar tabBar)
            tabBar.CurrentItem = tabBar.Items[0];
        else
            Shell.Current.GoToAsync("..");
    }

    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is Entry entry && entry.BindingContext is ViewModelEditPraesenz viewModelEditPresence)
        {
            // Accepts only positive numbers made of digits, commas and periods: empty text becomes
            // "0", and any other rejected text such as "abc" reverts to the previous text.
            if (!String.IsNullOrEmpty(e.NewTextValue) &&
                e.NewTextValue.All(i => Char.IsDigit(i) || i is ',' or '.') &&
                Double.TryParse(e.NewTextValue, out double value) && value > 0)
            {
                // Only the value sent is clamped, so typing 1500 sends 1024 while the entry still
                // shows 1500.
                if (value > 1024)
                    value = 1024;
                // The command runs only when the value differs from the current DurationView, so
                // an equal value changes nothing.
                if (value != viewModelEditPresence.SelectedItem.DurationView)
                    viewModelEditPresence.NewDurationPresenceCommand?.Execute(value);
            }
            else if (String.IsNullOrEmpty(e.NewTextValue))
                entry.Text = "0";
            else
                entry.Text = e.OldTextValue;
        }
    }

    private void LabelTimeStartTapped(Object sender, TappedEventArgs e)
    {
        if (this.FindByName<TimePicker>("TimePickerVon") is TimePicker timePicker && !timePicker.IsFocused)
            timePicker.Focus();
    }

    private void LabelTimeEndTapped(Object sender, TappedEventArgs e)
    {
        if (this.FindByName<TimePicker>("TimePickerBis") is TimePicker timePicker && !timePicker.IsFocused)
            timePicker.Focus();
    }

    private void TimePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Acts only when a picker loses focus while SelectedItem is a UIActivityForTimeEdit.
        if (e.PropertyName == nameof(TimePicker.IsFocused) && sender is TimePicker timePicker &&
            BindingContext is ViewModelEditPraesenz viewModelEditPresence &&
            (!timePicker.IsFocused && viewModelEditPresence.SelectedItem is UIActivityForTimeEdit activityForTimeEdit))
        {
            if (this.FindByName<VerticalStackLayout>("StackMain") is VerticalStackLayout verticalStackLayout)
                verticalStackLayout.Focus();
            if (viewModelEditPresence.TimeEdit is not null && viewModelEditPresence.TimeEdit is TimeSpan newTimeSpan)
            {
                // The end time moves only when TimeEdit differs from TimeStart, for example 08:00
                // with a DurationView of 90 gives 09:30.
                if (newTimeSpan != viewModelEditPresence.SelectedItem.TimeStart)
                    activityForTimeEdit.TimeEnd = newTimeSpan + TimeSpan.FromMinutes(viewModelEditPresence.SelectedItem.DurationView);
            }
        }
    }

    private async void ButtonTeamClicked(Object sender, EventArgs e)
    {
        if (BindingContext is ViewModelEditPraesenz viewModelEditPresence)
        {
            if (viewModelEditPresence.TeamErfassungEnabled && viewModelEditPresence.TeamMemberList.Count > 0)
            {
                // All flags are cleared, then members whose User.ID is in UserIdList are marked,
                // so the dialog opens showing the current team.
                foreach (UIProjectTeamMember? teamMember in viewModelEditPresence.TeamMemberList)
                {
                    teamMember.Selected = false;
                }

                if (viewModelEditPresence.SelectedItem is UIProjectPresence proPresence)
                {
                    foreach (UUID userId in proPresence.UserIdList)
                        viewModelEditPresence.TeamMemberList.FirstOrDefault(n => n.User.ID == userId)?.Selected = true;
                }

                // Only a true result writes the selected IDs back, otherwise UserIdList keeps its
                // previous list.
                if (await DisplayActionSelection.TeamSelection(viewModelEditPresence.TeamMemberList))
                {
                    if (viewModelEditPresence.SelectedItem is UIProjectPresence projectPresence)
                        projectPresence.UserIdList = viewModelEditPresence.TeamMemberList
                            .Where(n => n.Selected).Select(n => n.User.ID).ToList();
                }
            }
        }
    }
    
}
