/*
 * Holds bindable view state for a list of ErfassungExpandable items, plus login, pause, search and
 * page-visibility flags; each [ObservableProperty] field gets a generated public property that
 * raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace PocketTime.UserInterface.ViewModel
{
    public partial class ErfassungList : ObservableObject
    {
        [ObservableProperty] private bool viewHasEntities;
        [ObservableProperty] private bool hasOpenEntity;

        /// <summary>
        /// Assigning a new collection to Objects raises a property change, while adding or removing
        /// items is reported by the collection itself.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ErfassungExpandable> objects;

        [ObservableProperty] private bool searchIsFocused = false;
        [ObservableProperty] private bool pauseIsActive;

        /// <summary>
        /// Starts at 3 until the generated setter changes it.
        /// </summary>
        [ObservableProperty] private int hoursToDisplay = 3;

        [ObservableProperty]
        private string teamMembersLight;

        [ObservableProperty]
        private string teamMembersErfassung;

        [ObservableProperty]
        private string personalNummer;

        [ObservableProperty] private bool isPasswordNeeded;
        [ObservableProperty] private bool loginInProgress;
        [ObservableProperty] private bool teamSelectionVisible;
        [ObservableProperty] private bool barcodePageVisible;
        [ObservableProperty] private bool helpPageVisible;
        [ObservableProperty] private bool terminalPageVisible;

    }
}
