/*
 * Code-behind for a page that edits one presence entry, bound to its edit view model for the
 * page's lifetime. The time pickers, duration entry and tap gestures change the view model's
 * selected item directly, through a shared time-selection popup, or through the team selection.
 * Leaving the page hands control back to the view model.
 */
using CommunityToolkit.Maui.Views;
using TalriTia;
using TalriTia.Maui.Theme;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PocketTime.Model;
using PocketTime.Resources;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace PocketTime.UserInterface
{
    public partial class EditPresencePage : ContentPage
    {
        private readonly ViewModelEditPraesenz _viewModel;
        private readonly ActiveUserPermissions _permissions;

        public EditPresencePage(ViewModelEditPraesenz vm, ActiveUserPermissions permissions)
        {
            // The binding context is assigned before InitializeComponent, so the XAML bindings
            // have the view model from the start.
            BindingContext = _viewModel = vm;
            _permissions = permissions;

            InitializeComponent();
        }

        private async void TimePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The IsLoaded check skips Time changes raised while the page is still being built and
            // bound.
            if (e.PropertyName == "Time" && IsLoaded)
            {
                if (sender is TimePicker timePicker)
                {
                    var widgetTime = timePicker.Time;

                    // If the picker's time differs from the selected item's matching start or end
                    // afterwards, the input counts as an invalid start/end, an alert is shown, and
                    // logging is skipped.
                    if ((timePicker == TimePickerVon && widgetTime != _viewModel.SelectedItem.TimeStart) ||
                        (timePicker == TimePickerBis && widgetTime != _viewModel.SelectedItem.TimeEnd))
                    {
                        await DisplayAlert("", LangRes.MessageStartEndNotOk, LangRes.OK);
                        return;
                    }

                    TalriTia.Log.logger.Trace($"Time picker changed to {widgetTime}");
                }
            }
        }

        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only text typed while the duration entry has focus is parsed, and not while it ends
            // with a separator, so partial input such as "1," is not applied early.
            if (IsLoaded && EntryDuration.IsFocused && !e.NewTextValue.EndsWith(',') && !e.NewTextValue.EndsWith(',') && !e.NewTextValue.EndsWith('.'))
            {
                // Commas become dots and minus signs are removed before an invariant-culture
                // parse, so "-1,5" becomes 1.5; text that still fails to parse is ignored.
                if (double.TryParse(e.NewTextValue.Replace(',', '.').Replace("-", ""), CultureInfo.InvariantCulture, out var duration))
                {
                    _viewModel.NewDurationPresence(duration);
                }
            }
        }

        protected async override void OnDisappearing()
        {
            base.OnDisappearing();

            await _viewModel.ViewOnDisappearing();
        }

        private async void LabelTimeStartTapped(object sender, TappedEventArgs e)
        {
            if (!_viewModel.TimeCanBeEdited)
            {
                return;
            }

            // An unset start time opens the popup at the current time of day.
            var time = await AskTimeViaPopup(_viewModel.SelectedItem.TimeStart ?? DateTime.Now.TimeOfDay);
            if (time != null)
            {
                _viewModel.SelectedItem.TimeStart = time;
            }
        }

        /// <summary>
        /// Returns the chosen time, or null when the popup result is not a TimeSpan, for example
        /// when it is dismissed.
        /// </summary>
        private async Task<TimeSpan?> AskTimeViaPopup(TimeSpan initialTime)
        {
            var viewModel = new ViewModelTimeSelection(_permissions, initialTime);
            // The popup takes 90% of the page width and 80% of its height, with a background that
            // follows dark mode.
            var popup = new PopupTimeSelection(viewModel)
            {
                Size = new Size(Width * 0.9, Height * 0.8),
                Color = TalriTia.Maui.Theme.ThemeHelper.IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke
            };
            var storedTime = await this.ShowPopupAsync(popup);
            if (storedTime is TimeSpan time)
            {
                return time;
            }
            else
            {
                return null;
            }
        }

        private async void LabelTimeEndTapped(object sender, TappedEventArgs e)
        {
            if (!_viewModel.TimeCanBeEdited)
            {
                return;
            }

            var time = await AskTimeViaPopup(_viewModel.SelectedItem.TimeEnd ?? DateTime.Now.TimeOfDay);
            if (time != null)
            {
                _viewModel.SelectedItem.TimeEnd = time;
            }
        }

        private async void TeamLabelTapped(object sender, TappedEventArgs e)
        {
            await ShowTeamSelection();
        }

        /// <summary>
        /// Both the team label tap and the team button open the same selection.
        /// </summary>
        private async void ButtonTeamClicked(object sender, EventArgs e)
        {
            await ShowTeamSelection();
        }

        private async Task ShowTeamSelection()
        {
            await StartPopupTeamErfassung();
        }

        private void NavigateBack(object sender, TappedEventArgs e)
        {
            // ".." goes back one level in Shell navigation, and the task is not awaited.
            _ = Shell.Current.GoToAsync("..");
        }
    }
}
