/*
 * Acts as the app's shell and turns messages from the default weak-reference messenger into UI
 * actions. Server-sent HTML notices are shown in a popup web view. Terminal mode switches the
 * flyout menu on or off. A reset-done message raises an alert, and navigation is only logged.
 * Handlers are registered after InitializeComponent, so XAML elements such as TabDX already exist.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.SignalR;

using PocketTime.ViewModel;
using PocketTime.UserInterface;
using PocketTime.Model;
using PocketTime.Resources;
using CommunityToolkit.Maui.Markup;
using System.Diagnostics;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Extensions;

namespace PocketTime;

public partial class AppShell : Shell, IRecipient<SignalRLoginMessage>, IRecipient<ResetMandantDoneMessage>, IRecipient<TerminalActiveMessage>
{
    private readonly ViewModelApp _viewModelApp;
    /// <summary>
    /// Set once a popup is queued and never cleared, so ShowOnAppStartOnly messages appear at most
    /// once per shell instance, while other options can show again.
    /// </summary>
    private bool _messageAlreadyShown;

    public AppShell(ViewModelApp viewModelApp)
    {
        InitializeComponent();

        BindingContext = _viewModelApp = viewModelApp;

        Navigating += AppShell_Navigating;

        TabDX.IsVisible = false;
        // Weak registration lets the shell be collected without being unregistered.
        WeakReferenceMessenger.Default.Register<SignalRLoginMessage>(this );
        WeakReferenceMessenger.Default.Register<ResetMandantDoneMessage>(this );
        WeakReferenceMessenger.Default.Register<TerminalActiveMessage>(this );

    }

    public void Receive(SignalRLoginMessage message)
    {
        if (message.Debug)
            return;


        // Checks run in order: debug, already shown, empty HTML, then the version and platform
        // filter, and the first that matches ends the handler.
        if (_messageAlreadyShown && message.MessageOption == SignalRMessageOption.ShowOnAppStartOnly)
        {
            return;
        }

        if (string.IsNullOrEmpty(message.ServerMessageHtml))
        {
            Log.logger.Trace("No Server Message received");
            return;
        }

        if (!message.NeedToShowHtmlForCurrentAppVersionAndPlatform())
        {
            Log.logger.Trace("No need to show message for current app version and platform");
            return;
        }

        WebView webView = new()
        {
            Source = new HtmlWebViewSource
            {
                Html = message.ServerMessageHtml
            }
        };

        Popup popup = new Popup
        {
            Content = webView,
            CanBeDismissedByTappingOutsideOfPopup = message.MessageOption != SignalRMessageOption.ShowPermanent
        };

        // The popup is posted to the main thread and not awaited, so the flag below is set before
        // the popup appears.
        MainThread.BeginInvokeOnMainThread(async () => { await this.ShowPopupAsync(popup); });

        _messageAlreadyShown = true;
    }

    public void Receive(TerminalActiveMessage message)
    {
        // An active terminal hides the flyout menu, and an inactive one restores it.
        FlyoutBehavior = message.Active ? FlyoutBehavior.Disabled : FlyoutBehavior.Flyout;

        Log.Trace($"set FlyoutBehavior to {FlyoutBehavior}");
    }

    public void Receive(ResetMandantDoneMessage message)
    {
        DisplayAlert(LangRes.Info, LangRes.MessageMandantReset, LangRes.OK);
    }

    private void AppShell_Navigating(object sender, ShellNavigatingEventArgs e)
    {
        Log.logger.Trace($"navigating from {e.Source} to {e.Target}");
    }
}
