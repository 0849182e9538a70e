// Stand-in for .NET MAUI visual elements and layouts (Microsoft.Maui / Microsoft.Maui.Controls): properties hold
// what is set; nothing is measured, arranged or drawn.
namespace Microsoft.Maui
{
    public interface IView { }

    public enum GridUnitType { Absolute, Star, Auto }

    public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public static GridLength Auto { get; } = new(1, GridUnitType.Auto);
        public static GridLength Star { get; } = new(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new(absoluteValue);
    }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public static implicit operator Thickness(double uniformSize) => new(uniformSize);
    }

    public enum TextAlignment { Start, Center, End, Justify }
}

namespace Microsoft.Maui.Controls
{
    public readonly record struct LayoutOptions(string Alignment, bool Expands)
    {
        public static readonly LayoutOptions Start = new("Start", false);
        public static readonly LayoutOptions Center = new("Center", false);
        public static readonly LayoutOptions End = new("End", false);
        public static readonly LayoutOptions Fill = new("Fill", false);
        public static readonly LayoutOptions FillAndExpand = new("Fill", true);
    }

    public class VisualElement : NavigableElement, IView
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.For<VisualElement, bool>(nameof(IsVisible), true);

        public event EventHandler? Loaded;

        public bool IsVisible { get => Get(true); set => Set(value); }
        public bool IsFocused { get => Get(false); private set => Set(value); }
        public bool IsLoaded { get => Get(false); private set => Set(value); }
        /// <summary>
        /// Width and Height stay -1 here because nothing is laid out; in MAUI the layout pass sets
        /// them to the rendered size.
        /// </summary>
        public double Width { get => Get(-1d); private set => Set(value); }
        public double Height { get => Get(-1d); private set => Set(value); }
        public double HeightRequest { get => Get(-1d); set => Set(value); }
        public double TranslationX { get => Get(0d); set => Set(value); }
        public double TranslationY { get => Get(0d); set => Set(value); }
        public Style? Style { get => Get<Style?>(); set => Set(value); }
        public ResourceDictionary Resources { get => GetOrCreate(() => new ResourceDictionary()); set => Set(value); }

        /// <summary>
        /// Focus always succeeds here and nothing resets IsFocused to false, unlike MAUI, where
        /// focus depends on the platform view.
        /// </summary>
        public bool Focus() => IsFocused = true;

        /// <summary>Called by the shell when the element is first shown.</summary>
        internal void SendLoaded()
        {
            if (IsLoaded)
                return;
            IsLoaded = true;
            Loaded?.Invoke(this, EventArgs.Empty);
        }
    }

    public class View : VisualElement
    {
        public LayoutOptions HorizontalOptions { get => Get(LayoutOptions.Fill); set => Set(value); }
        public LayoutOptions VerticalOptions { get => Get(LayoutOptions.Fill); set => Set(value); }
    }

    public static class ViewExtensions
    {
        /// <summary>No animation: moves the element at once.</summary>
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250)
        {
            view.TranslationX = x;
            view.TranslationY = y;
            // MAUI's TranslateTo gives true only when the animation was cancelled; this stub
            // always gives true and ignores length.
            return Task.FromResult(true);
        }
    }

    public abstract class Layout : View
    {
        public IList<IView> Children { get; } = new List<IView>();
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
        public void Add(IView child) => Children.Add(child);
    }

    public class StackBase : Layout
    {
        public double Spacing { get => Get(0d); set => Set(value); }
    }

    public class VerticalStackLayout : StackBase { }

    public class RowDefinition
    {
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class RowDefinitionCollection : List<RowDefinition>
    {
        public RowDefinitionCollection() { }
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public ColumnDefinitionCollection() { }
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    public class Grid : Layout
    {
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.For<Grid, ColumnDefinitionCollection>(nameof(ColumnDefinitions));
        static readonly BindableProperty RowProperty = BindableProperty.For<Grid, int>("Grid.Row");
        static readonly BindableProperty ColumnProperty = BindableProperty.For<Grid, int>("Grid.Column");
        static readonly BindableProperty ColumnSpanProperty = BindableProperty.For<Grid, int>("Grid.ColumnSpan", 1);

        public RowDefinitionCollection RowDefinitions { get => GetOrCreate(() => new RowDefinitionCollection()); set => Set(value); }
        public ColumnDefinitionCollection ColumnDefinitions { get => GetOrCreate(() => new ColumnDefinitionCollection()); set => Set(value); }
        public double RowSpacing { get => Get(0d); set => Set(value); }

        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
    }

    public static class GridExtensions
    {
        public static void Add(this Grid grid, IView view, int column = 0, int row = 0)
        {
            if (view is BindableObject bindable)
            {
                Grid.SetColumn(bindable, column);
                Grid.SetRow(bindable, row);
            }
            grid.Add(view);
        }
    }

    public class ContentView : View
    {
        public View? Content { get => Get<View?>(); set => Set(value); }
    }

    public class Border : View
    {
        public View? Content { get => Get<View?>(); set => Set(value); }
    }

    public class Frame : ContentView
    {
        /// <summary>
        /// Padding defaults to 0 here, while MAUI's Frame defaults to a padding of 20.
        /// </summary>
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
    }

    public class ScrollView : View
    {
        public View? Content { get => Get<View?>(); set => Set(value); }
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public class Rectangle : View { }
}
