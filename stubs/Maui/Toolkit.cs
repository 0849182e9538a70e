// Stand-in for CommunityToolkit.Maui (Popup v1 API, Toast, converters) and CommunityToolkit.Maui.Markup (Bind):
// ShowPopupAsync completes with the value given to Popup.Close; Toast.Show records the text; Bind records a binding.
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged, whereas the real extension registers the toolkit's
        /// handlers and services.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        static readonly List<string> _shown = new();

        public string Text { get; init; } = "";
        public ToastDuration Duration { get; init; }
        public double TextSize { get; init; } = 14;

        /// <summary>Stand-in only: the texts of all toasts shown.</summary>
        public static IReadOnlyList<string> Shown
        {
            get { lock (_shown) return _shown.ToList(); }
        }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
            => new Toast { Text = message, Duration = duration, TextSize = textSize };

        /// <summary>
        /// Only records the text and completes at once, ignoring the token, whereas the toolkit
        /// shows a native toast on screen.
        /// </summary>
        public Task Show(CancellationToken token = default)
        {
            lock (_shown)
                _shown.Add(Text);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : Element
    {
        readonly TaskCompletionSource<object?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public View? Content { get => Get<View?>(); set => Set(value); }
        public Size Size { get => Get<Size>(); set => Set(value); }
        public Color? Color { get => Get<Color?>(); set => Set(value); }
        public bool CanBeDismissedByTappingOutsideOfPopup { get => Get(true); set => Set(value); }

        /// <summary>Completes when the popup is closed, with the value given to Close.</summary>
        public Task<object?> Result => _result.Task;

        public void Close(object? result = null)
        {
            _result.TrySetResult(result);
            lock (PopupExtensions.Open)
                PopupExtensions.Open.Remove(this);
        }
    }

    public static class PopupExtensions
    {
        internal static readonly List<Popup> Open = new();

        /// <summary>Stand-in only: the popups shown and not yet closed.</summary>
        public static IReadOnlyList<Popup> OpenPopups
        {
            get { lock (Open) return Open.ToList(); }
        }

        /// <summary>
        /// Shows nothing and ignores the token: the popup is only listed as open until Close
        /// completes Result, whereas the toolkit displays it over the page.
        /// </summary>
        public static Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
        {
            if (!popup.Result.IsCompleted)
                lock (Open)
                    Open.Add(popup);
            return popup.Result;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
    }
}

namespace CommunityToolkit.Maui.Markup
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitMarkup(this MauiAppBuilder builder) => builder;
    }

    public static class BindableObjectExtensions
    {
        /// <summary>Records a typed binding of targetProperty (no value flows).</summary>
        public static TBindable Bind<TBindable, TBindingContext, TSource>(this TBindable bindable, BindableProperty targetProperty,
            Func<TBindingContext, TSource> getter, Action<TBindingContext, TSource>? setter = null, BindingMode mode = BindingMode.Default,
            object? source = null) where TBindable : BindableObject
        {
            bindable.SetBinding(targetProperty, new TypedBinding<TBindingContext, TSource>(getter, setter) { Mode = mode, Source = source });
            return bindable;
        }
    }
}

namespace Microsoft.Maui.Controls.Internals
{
    public sealed class TypedBinding<TSource, TProperty> : BindingBase
    {
        public TypedBinding(Func<TSource, TProperty> getter, Action<TSource, TProperty>? setter) => (Getter, Setter) = (getter, setter);
        public Func<TSource, TProperty> Getter { get; }
        public Action<TSource, TProperty>? Setter { get; }
        public object? Source { get; init; }
    }
}
