/*
 * Code-behind for a page that edits the view model's SelectedItem. Taps, picker changes and
 * duration input go to the view model, and popups for HTML info, team choice and times are sized
 * relative to the page. Each time the page appears, a save prompt on exit is armed. On
 * disappearing, if the item changed, the user is asked and the item is saved in edit mode. The
 * duration entry drops its two-way binding while a trailing decimal separator is typed and gets it
 * back on the next value.
 */
using CommunityToolkit.Maui.Views;
using PocketTime.Resources;
using PocketTime.Model;
using TalriTia.Maui.Theme;

namespace PocketTime.UserInterface;

public partial class EditErfassungPage : ContentPage
{
    /// <summary>
    /// Also the page's BindingContext; handed to the team popup and used by every handler.
    /// </summary>
    readonly ViewModelEditErfassung _viewModel;
    /// <summary>
    /// Passed on to team selection building and to each time selection view model.
    /// </summary>
    readonly ActiveUserPermissions _permissions;

    /// <summary>
    /// False only between a typed trailing separator and the next parsed duration, while
    /// EntryDuration.Text is unbound.
    /// </summary>
    bool entryHasBinding = true;
    public EditErfassungPage(ViewModelEditErfassung vm, ActiveUserPermissions permissions)
	{
		// Set before InitializeComponent so bindings created from XAML resolve against this view
		// model right away.
		BindingContext = _viewModel = vm;
		InitializeComponent();
        Loaded += EditErfassungPage_Loaded;
        _permissions = permissions;
    }

    private void EditErfassungPage_Loaded(object sender, EventArgs e)
    {
        // Runs on Loaded because the page's real Width is needed for the button text.
        _viewModel.SetButtonText(Width);
    }

    async void KostenStelleTap(object sender, TappedEventArgs e)
    {
        try
        {
            // When disabled the tap is ignored silently, unlike KostenartTap, which warns.
            if (_viewModel.KostenstelleEnable)
            {
                await _viewModel.SelectKostenstelle();
            }
        }
        catch (Exception ex)
        {
            TalriTia.Log.logger.Error(ex);
        }
    }

    protected override void OnAppearing()
    {
        // Re-armed on every appearance, so returning from a sub-page brings the prompt back.
        _viewModel.AskToSaveOnNextExit = true;
        _viewModel.ViewIsActive = _viewModel.SelectedItem.ViewIsLoaded; // again when back from the object selection or the photos
    }

    protected override async void OnDisappearing()
    {
        try
        {
            base.OnDisappearing();
            _viewModel.ViewIsActive = false;
            // Asks only when armed and the item changed; with no MainPage it saves without asking,
            // otherwise only a Yes answer saves and Cancel or No discards.
            if (_viewModel.AskToSaveOnNextExit && _viewModel.SelectedItem.DidAnythingChange() && (Application.Current?.MainPage == null || await Application.Current.MainPage.DisplayActionSheet(LangRes.MessageSaveItemOnExit, LangRes.Cancel, null, LangRes.Yes, LangRes.No) == LangRes.Yes))
            {
                // Edit mode is switched on before saving.
                _viewModel.SetEditMode(true);
                await _viewModel.NewSaveErfassung();
            }
        }
        catch (Exception ex)
        {
            TalriTia.Log.logger.Error(ex);
        }
    }

    async void KostenartTap(object sender, TappedEventArgs e)
    {
        if (!_viewModel.EditModeEnabled)
        {
            await WarnEditMode();
            return;
        }
        try
        {
            await _viewModel.SelectKostenart();
        }
        catch (Exception ex)
        {
            TalriTia.Log.logger.Error(ex);
        }
    }

    async void TimePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // IsLoaded keeps Time changes raised while the page is built from being checked.
        if (e.PropertyName == nameof(TimePicker.Time) && IsLoaded)
        {
            if (sender is TimePicker timePicker)
            {
                TimeSpan newValue = timePicker.Time;
                // If the picker's time still differs from the item's TimeStart or TimeEnd after
                // the change, the item did not take it over, so the user gets the start/end
                // message.
                if ((timePicker == TimePickerVon && newValue != _viewModel.SelectedItem.TimeStart) || (timePicker == TimePickerBis && newValue != _viewModel.SelectedItem.TimeEnd))
                {
                    await DisplayAlert("", LangRes.MessageStartEndNotOk, LangRes.OK);
                    return;
                }
                TalriTia.Log.logger.Trace($"Time picker changed to {newValue}");
            }
        }
    }

    void Stepper_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Refreshes SelectedItem as a whole so bindings depending on the stepper value update.
        _viewModel.OnPropertyChangedSelectedItem();
    }

    void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Example: "-3,5" becomes "3.5", so a minus sign is dropped and a comma parses with the
        // invariant culture.
        string s = e.NewTextValue.Replace(',', '.').Replace("-", "");
        // workaround for bug: TwoWay Binding in Entry does not work when "3," is entered, it evaluates to "3" but must be 3.0
        if (IsLoaded && EntryDuration.IsFocused && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var dNum))
        {
            // "3." or "3.0" parses as 3; the binding would rewrite the text to "3" and erase the
            // separator, so the binding is removed and 3 is pushed directly.
            if (s.EndsWith('.') || s.EndsWith(".0"))
            {
                EntryDuration.RemoveBinding(Entry.TextProperty);
                // now no binding available because comma removed it...
                entryHasBinding = false;
                _viewModel.NewDurationErfassung(dNum);
                return;
            }
            else if (!entryHasBinding)
            {
                // The next parseable text, such as "3.5", updates the duration and restores the
                // binding.
                _viewModel.NewDurationErfassung(dNum);
                // Path resolves to SelectedItem.DurationView on the BindingContext.
                EntryDuration.SetBinding(Entry.TextProperty, nameof(_viewModel.SelectedItem) + "." + nameof(ViewModelErfassungItem.DurationView));
                entryHasBinding = true;
                return;
            }

            // Normal case with the binding intact.
            _viewModel.NewDurationErfassung(dNum);
        }
    }

    async void LabelObjectTapped(object sender, TappedEventArgs e)
    {
        var html = await _viewModel.GetHtmlForCurrentObject();
        // No popup when the view model returns no HTML for this entry type.
        if(string.IsNullOrEmpty(html))
        {
            TalriTia.Log.logger.Info($"Cannot show HTML because it is not set in the database for {_viewModel.SelectedItem.ErfassungsType}");
            return;
        }
        var webView = new WebView
        {
            Source = new HtmlWebViewSource
            {
                Html = html
            }
        };
        // The popup covers 80% of the page, and its colour follows the dark or light theme.
        var popup = new Popup
        {
            Content = webView,
            Size = new Microsoft.Maui.Graphics.Size(Width * 0.8, Height * 0.8),
            Color = ThemeHelper.IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke
        };
        await this.ShowPopupAsync(popup);
    }

    async void ButtonTeamClicked(object sender, EventArgs e)
    {
        await ShowTeamSelection();
    }

    async Task ShowTeamSelection()
    {
        // No current user name means no team popup.
        if(string.IsNullOrWhiteSpace(_viewModel.CurrentUserRufname))
        {
            return;
        }
        var teamSelections = await _viewModel.BuildAllowedTeamsSelections(_permissions);
        // An empty list of allowed teams shows nothing.
        if (!teamSelections.Any())
        {
            return;
        }
        var popup = new PopupTeamSelection(teamSelections, _viewModel)
        {
            Size = new Microsoft.Maui.Graphics.Size(Width * 0.9, Height * 0.8),
            Color = ThemeHelper.IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke
        };
        await this.ShowPopupAsync(popup);
    }


    async void ButtonOverlayWhenReadOnly_Clicked(object sender, EventArgs e)
    {
       await WarnEditMode();
    }
    async Task WarnEditMode()
    {
        await DisplayAlert(LangRes.Info, LangRes.MessageNotInEditMode, LangRes.OK);
    }

    void EntryDuration_Focused(object sender, FocusEventArgs e)
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            // On iOS the layout slides up 300 units over 250 ms while the duration field has
            // focus; Unfocused slides it back.
            layout.TranslateTo(0, -300, 250);
        }
    }

    void EntryDuration_Unfocused(object sender, FocusEventArgs e)
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            layout.TranslateTo(0, 0, 250);
        }
    }

    async void LabelTimeStartTapped(object sender, TappedEventArgs e)
    {
        if (!_viewModel.TimeCanBeEdited)
        {
            return;
        }
        var x = _viewModel.SelectedItem.TimeStart;
        // A missing start time opens the popup at the current time of day.
        var newStartTime = await AskTimeViaPopup(x != null ? x.Value : DateTime.Now.TimeOfDay);
        if(newStartTime != null)
        {
            // Left unchanged when the popup gave no time.
            _viewModel.SelectedItem.TimeStart = newStartTime.Value;
        }
    }

    async Task<TimeSpan?> AskTimeViaPopup(TimeSpan initialTime)
    {
        // Outside edit mode returns null without a warning, so callers keep the old time.
        if (!_viewModel.EditModeEnabled)
        {
            return null;
        }
        var viewModel = new ViewModelTimeSelection(_permissions, initialTime);
        var popup = new PopupTimeSelection(viewModel)
		{
            Size = new Microsoft.Maui.Graphics.Size(Width * 0.9, Height * 0.8),
            Color = ThemeHelper.IsDarkModeEnabled ? TimeColors.BackgroundSecondaryDarkTheme : Colors.WhiteSmoke
        };
        var result = await this.ShowPopupAsync(popup);
        // Any result that is not a TimeSpan, such as a dismissed popup, gives null.
        if(result is TimeSpan time)
        {
            return time;
        }
        return null;
    }
    async void LabelTimeEndTapped(object sender, TappedEventArgs e)
    {
        if (!_viewModel.TimeCanBeEdited)
        {
            return;
        }
        var x = _viewModel.SelectedItem.TimeEnd;
        // default: now
        var newEndTime = await AskTimeViaPopup(x != null ? x.Value: DateTime.Now.TimeOfDay);
        if (newEndTime != null)
        {
            _viewModel.SelectedItem.TimeEnd = newEndTime.Value;
        }
    }

    async void TeamLabelTapped(object sender, TappedEventArgs e)
    {
        // same as button tap
        await ShowTeamSelection();
    }

    void NavigateBack(object sender, TappedEventArgs e)
    {
        // ".." goes back one level; the returned task is not awaited.
        Shell.Current.GoToAsync("..");
    }
}
