// Stand-in for the .NET MAUI controls and event arguments that PocketTime uses (Microsoft.Maui / Microsoft.Maui.Controls):
// properties hold what is set, events are raised where a setter or method of the stand-in changes the state.
using System.Windows.Input;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    public class Keyboard
    {
        Keyboard(string name) => Name = name;
        public string Name { get; }
        public static Keyboard Default { get; } = new(nameof(Default));
        public static Keyboard Numeric { get; } = new(nameof(Numeric));
        public override string ToString() => Name;
    }
}

namespace Microsoft.Maui.Controls
{
    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public sealed class Command<T> : ICommand
    {
        readonly Action<T> _execute;
        public Command(Action<T> execute) => _execute = execute;
        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// This always gives true, whereas MAUI's Command&lt;T&gt; gives false for a parameter that
        /// is not a T.
        /// </summary>
        public bool CanExecute(object? parameter) => true;
        /// <summary>
        /// A parameter that is not a T, or null for a value-type T, throws here, whereas MAUI's
        /// Command&lt;T&gt; just does not run the action.
        /// </summary>
        public void Execute(object? parameter) => _execute((T)parameter!);
    }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.For<Label, string?>(nameof(Text));
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.For<Button, string?>(nameof(Text));
        public static readonly BindableProperty TextColorProperty = BindableProperty.For<Button, Color?>("TextColor");
        public static readonly BindableProperty BorderColorProperty = BindableProperty.For<Button, Color?>("BorderColor");
        public static readonly BindableProperty CommandProperty = BindableProperty.For<Button, ICommand?>(nameof(Command));

        public event EventHandler? Clicked;

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object? CommandParameter { get => Get<object?>(); set => Set(value); }
        public ImageSource? ImageSource { get => Get<ImageSource?>(); set => Set(value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(); set => Set(value); }

        /// <summary>What a tap does: runs Clicked and the command.</summary>
        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            if (Command?.CanExecute(CommandParameter) == true)
                Command.Execute(CommandParameter);
        }
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.For<InputView, string?>(nameof(Text));

        public event EventHandler<TextChangedEventArgs>? TextChanged;

        public string? Text
        {
            get => (string?)GetValue(TextProperty);
            set
            {
                var old = Text;
                SetValue(TextProperty, value);
                if (old != value)
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }

        public string? Placeholder { get => Get<string?>(); set => Set(value); }
        public Keyboard Keyboard { get => Get(Keyboard.Default); set => Set(value); }
    }

    public class Entry : InputView
    {
        public static readonly BindableProperty IsPasswordProperty = BindableProperty.For<Entry, bool>(nameof(IsPassword));
        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty)!; set => SetValue(IsPasswordProperty, value); }
    }

    public class SearchBar : InputView { }

    public class Editor : InputView { }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.For<Switch, bool>("IsToggled");
    }

    public class Picker : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.For<Picker, System.Collections.IList?>("ItemsSource");
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.For<Picker, object?>("SelectedItem");
        public BindingBase? ItemDisplayBinding { get => Get<BindingBase?>(); set => Set(value); }
    }

    public class DatePicker : View
    {
        public event EventHandler<DateChangedEventArgs>? DateSelected;

        /// <summary>
        /// A set value keeps its time of day and is not held to MinimumDate or MaximumDate, whereas
        /// MAUI keeps only the date part and clamps it to that range.
        /// </summary>
        public DateTime Date
        {
            get => Get(DateTime.Today);
            set
            {
                var old = Date;
                if (Set(value))
                    DateSelected?.Invoke(this, new DateChangedEventArgs(old, value));
            }
        }
    }

    public class TimePicker : View
    {
        public TimeSpan Time { get => Get<TimeSpan>(); set => Set(value); }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = BindableProperty.For<ActivityIndicator, bool>("IsRunning");
    }

    public class Image : View
    {
        public ImageSource? Source { get => Get<ImageSource?>(); set => Set(value); }
    }

    public abstract class ImageSource : Element
    {
        /// <summary>
        /// Every string becomes a file source here, whereas MAUI turns an absolute URI that is not
        /// a file URI into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string file) => new FileImageSource { File = file };
    }

    public sealed class FileImageSource : ImageSource
    {
        public string? File { get => Get<string?>(); set => Set(value); }
    }

    public class FontImageSource : ImageSource
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.For<FontImageSource, Color?>("Color");
        public string? FontFamily { get => Get<string?>(); set => Set(value); }
        public string? Glyph { get => Get<string?>(); set => Set(value); }
        public double Size { get => Get(30d); set => Set(value); }
    }

    public class WebView : View
    {
        public WebViewSource? Source { get => Get<WebViewSource?>(); set => Set(value); }
    }

    public abstract class WebViewSource : BindableObject { }

    public class HtmlWebViewSource : WebViewSource
    {
        public string? Html { get => Get<string?>(); set => Set(value); }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string? oldTextValue, string? newTextValue) => (OldTextValue, NewTextValue) = (oldTextValue, newTextValue);
        public string? OldTextValue { get; }
        public string? NewTextValue { get; }
    }

    public class FocusEventArgs : EventArgs { }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate) => (OldDate, NewDate) = (oldDate, newDate);
        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }

    public class TappedEventArgs : EventArgs { }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object? item) => Item = item;
        public object? Item { get; }
    }

    public class CheckedChangedEventArgs : EventArgs { }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs() { }
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
        {
            PreviousSelection = previousSelection;
            CurrentSelection = currentSelection;
        }
        public IReadOnlyList<object> PreviousSelection { get; } = Array.Empty<object>();
        public IReadOnlyList<object> CurrentSelection { get; } = Array.Empty<object>();
    }

    public class ValueChangedEventArgs : EventArgs { }
}
