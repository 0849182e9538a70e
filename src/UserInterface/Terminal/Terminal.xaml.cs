/*
 * Code-behind for a login terminal page that binds its view model and toggles a shared auto-lock
 * flag while the page is visible. Appearing marks the terminal active, broadcasts that through the
 * messenger and focuses the personnel number entry, while disappearing clears the flag, resumes
 * the auto-lock check and notifies the view model.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui;
using PocketTime.Helpers;
using PocketTime.Model;

namespace PocketTime.UserInterface;

/// <summary>
/// Terminal.
/// </summary>
public partial class Terminal : ContentPage
{
    private readonly TerminalViewModel _vm;
    private readonly TerminalAutoLock _terminalAutoLock;

    public Terminal(TerminalViewModel vm, TerminalAutoLock terminalAutoLock)
    {
        _vm = vm;
        BindingContext = _vm;
        _terminalAutoLock = terminalAutoLock;
        // The lambda reads EntryPassword only when invoked, so assigning it before
        // InitializeComponent works once the control exists.
        _vm.FocusPasswordField = () => { EntryPassword.Focus(); };
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        _terminalAutoLock.TerminalActive = true;
        WeakReferenceMessenger.Default.Send(new TerminalActiveMessage(true));
        base.OnAppearing();
        // Focus is deferred 300 ms, and the continuation may run off the UI thread, so it is
        // marshalled back.
        _ = Task.Delay(300).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => EntryPersonalnummer.Focus()));
        _vm.IsPasswordFocused = false;
    }

    protected override void OnDisappearing()
    {
        _terminalAutoLock.TerminalActive = false;
        _terminalAutoLock.ResumeCheck();
        _vm.OnDisappearing();
        base.OnDisappearing();
    }

    /// <summary>
    /// The user should not change the page in any way - unless he logges in
    /// </summary>
    protected override bool OnBackButtonPressed() => true;

    private async void Entry_Completed(object sender, EventArgs e)
    {
        await _vm.LoginCommand.ExecuteAsync(null);
        EntryPassword.Focus();
    }
    
    private void ButtonKeypadClicked(object sender, EventArgs e) { }

    /// <summary>
    /// IsPasswordFocused follows whichever of the two entries currently holds focus.
    /// </summary>
    private void EntryPersonalnummer_Focused(object sender, FocusEventArgs e) => _vm.IsPasswordFocused = false;

    private void EntryPassword_Focused(object sender, FocusEventArgs e) => _vm.IsPasswordFocused = true;
}
