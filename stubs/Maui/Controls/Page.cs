// Stand-in for .NET MAUI pages and the application (Microsoft.Maui.Controls): Page dialogs record the question in
// PageDialogs.Asked and return the next answer from PageDialogs.Answers (none queued: cancel / false / null).
using System.Collections.Concurrent;
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls
{
    public class NavigableElement : Element { }

    public class NavigatedToEventArgs : EventArgs { }

    /// <summary>Stand-in only: one question that a page showed (DisplayAlert, DisplayActionSheet, DisplayPromptAsync).</summary>
    public sealed record PageDialog(string Kind, string? Title, string? Message, IReadOnlyList<string?> Buttons);

    /// <summary>Stand-in only: what the pages asked, and the answers a caller of the stand-in queued for them.</summary>
    public static class PageDialogs
    {
        static readonly List<PageDialog> _asked = new();

        /// <summary>Answers, taken in order: bool (or the accept text) for DisplayAlert, the button text for
        /// DisplayActionSheet, the text for DisplayPromptAsync.</summary>
        public static ConcurrentQueue<object?> Answers { get; } = new();

        public static IReadOnlyList<PageDialog> Asked
        {
            get { lock (_asked) return _asked.ToList(); }
        }

        internal static object? Ask(string kind, string? title, string? message, params string?[] buttons)
        {
            lock (_asked)
                _asked.Add(new PageDialog(kind, title, message, buttons));
            return Answers.TryDequeue(out var answer) ? answer : null;
        }
    }

    public class Page : VisualElement
    {
        public string? Title { get => Get<string?>(); set => Set(value); }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        /// <summary>Called by the shell when navigation shows the page, or leaves it.</summary>
        internal void SendAppearing() => OnAppearing();
        internal void SendDisappearing() => OnDisappearing();
        protected virtual bool OnBackButtonPressed() => false;
        protected virtual void OnNavigatedTo(NavigatedToEventArgs args) { }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            PageDialogs.Ask(nameof(DisplayAlert), title, message, cancel);
            return Task.CompletedTask;
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = PageDialogs.Ask(nameof(DisplayAlert), title, message, accept, cancel);
            return Task.FromResult(answer is true || (answer is string text && text == accept));
        }

        public Task<string> DisplayActionSheet(string? title, string? cancel, string? destruction, params string[] buttons)
        {
            var answer = PageDialogs.Ask(nameof(DisplayActionSheet), title, null, [cancel, destruction, .. buttons]);
            return Task.FromResult((answer as string ?? cancel)!);
        }

        public Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
            string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
        {
            var answer = PageDialogs.Ask(nameof(DisplayPromptAsync), title, message, accept, cancel);
            return Task.FromResult((answer as string)!);
        }
    }

    public class ContentPage : Page
    {
        public View? Content { get => Get<View?>(); set => Set(value); }
    }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(AppTheme appTheme) => RequestedTheme = appTheme;
        public AppTheme RequestedTheme { get; }
    }

    public class Application : Element
    {
        public Application() => Current = this;

        public static Application? Current { get; set; }

        public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged;

        public Page? MainPage { get => Get<Page?>(); set => Set(value); }
        public ResourceDictionary Resources { get => GetOrCreate(() => new ResourceDictionary()); set => Set(value); }
        public AppTheme UserAppTheme { get => Get(AppTheme.Unspecified); set => Set(value); }
        public AppTheme RequestedTheme => UserAppTheme == AppTheme.Unspecified ? AppTheme.Light : UserAppTheme;

        /// <summary>Stand-in only: true after Quit().</summary>
        public bool HasQuit { get; private set; }

        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnSleep() { }

        /// <summary>Called by the host when the app starts: the window shows MainPage (a shell its first visible item), then OnStart.</summary>
        public void SendStart()
        {
            if (MainPage is Shell shell)
                shell.ShowFirstItem();
            OnStart();
        }

        /// <summary>Called by the host when the app comes back to the foreground.</summary>
        public void SendResume() => OnResume();

        /// <summary>Called by the host when the app goes to the background.</summary>
        public void SendSleep() => OnSleep();

        public void Quit() => HasQuit = true;

        /// <summary>Called by the host when the system theme changes.</summary>
        public void SendRequestedThemeChanged(AppTheme theme) => RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(theme));
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }
}
