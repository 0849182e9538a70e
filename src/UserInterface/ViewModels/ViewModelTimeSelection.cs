/*
 * Builds the hour and minute choices for a time picker from the user's permission limits, and
 * marks the entries that match a starting time. The view sets SelectedHour or SelectedMinute and
 * then calls HoursSelected or MinutesSelected. These parse the chosen entry's text into the
 * private values that SelectedTime reads. ShowAllHours widens the hour list to the whole day.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Maui.Controls.PlatformConfiguration;
using PocketTime.Model;
using System.Collections.ObjectModel;

namespace PocketTime.UserInterface
{
    public class Selection
    {
        public Selection(string stringToShow, bool showAsSelected)
        {
            ShowAsSelected = showAsSelected;
            // On Android the text is left-padded to four characters; int.TryParse accepts leading
            // spaces, so the selection handlers still parse it.
            DisplayString = Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ?
                stringToShow.PadLeft(4) : stringToShow;
        }
        public string DisplayString { get; }
        public bool ShowAsSelected { get; }
    }

    public partial class ViewModelTimeSelection : ObservableObject
    {
        public ViewModelTimeSelection(ActiveUserPermissions activeUserPermissions, TimeSpan showSelection)
        {
            _permissions = activeUserPermissions;

            HoursToDisplay.Clear();
            // The count is Max − Min + 1 so both limits are included, e.g. 6 to 10 gives five
            // hours.
            foreach (int hour in Enumerable.Range(_permissions.StundenSchnellauswahlMin,
                _permissions.StundenSchnellauswahlMax - _permissions.StundenSchnellauswahlMin + 1))
                HoursToDisplay.Add(new(hour.ToString(), showSelection.Hours == hour));


            MinutesToDisplay.Clear();
            // Integer division: a step of 15 gives minutes 0, 15, 30 and 45; a step of 25 gives
            // only 0 and 25; a step of zero throws.
            int minSteps = 60 / _permissions.RundenMinuten;
            foreach (int minute in Enumerable.Range(0, minSteps).Select(x => x * _permissions.RundenMinuten))
                MinutesToDisplay.Add(new(minute.ToString(), showSelection.Minutes == minute));

            // Seeded from the given time, so SelectedTime returns it until the user picks
            // something.
            _selectedHour = showSelection.Hours;
            _selectedMinute = showSelection.Minutes;
        }

        [ObservableProperty]
        private ObservableCollection<Selection> _hoursToDisplay = [];

        public List<Selection> MinutesToDisplay { get; private set; } = [];

        private readonly ActiveUserPermissions _permissions;

        private int? _selectedHour;
        private int? _selectedMinute;

        public object? SelectedHour { get; set; } = null;
        public object? SelectedMinute { get; set; } = null;
        public TimeSpan SelectedTime => new(_selectedHour ?? 0, _selectedMinute ?? 0, 0);

        #region Methods
        internal void MinutesSelected()
        {
            // Anything that is not a Selection, or that does not parse, leaves the previous minute
            // unchanged.
            if (SelectedMinute is Selection selection && int.TryParse(selection.DisplayString, out int minute))
                _selectedMinute = minute;
        }

        internal void HoursSelected()
        {
            if (SelectedHour is Selection selection && int.TryParse(selection.DisplayString, out int hour))
                _selectedHour = hour;
        }

        internal void ShowAllHours()
        {
            HoursToDisplay.Clear();
            // Marks the current selection rather than the constructor's time.
            foreach (int hour in Enumerable.Range(0, 24)) HoursToDisplay.Add(new(hour.ToString(), _selectedHour == hour));
        }
        #endregion
    }
}
