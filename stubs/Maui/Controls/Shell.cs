// Stand-in for .NET MAUI Shell navigation (Microsoft.Maui.Controls): GoToAsync records the location, shows the page of a
// shell content (made once from its template through the app's services) or pushes and pops pages of routes registered
// with Routing.RegisterRoute, hands the shown page the query parameters (IQueryAttributable / [QueryProperty] on the
// page or its BindingContext) and lets it appear and the page left disappear. Nothing is drawn.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls;

public interface IQueryAttributable
{
    void ApplyQueryAttributes(IDictionary<string, object> query);
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class QueryPropertyAttribute : Attribute
{
    public QueryPropertyAttribute(string name, string queryId) => (Name, QueryId) = (name, queryId);
    public string Name { get; }
    public string QueryId { get; }
}

public static class Routing
{
    static readonly Dictionary<string, Type> _routes = new();

    public static void RegisterRoute(string route, Type type)
    {
        lock (_routes)
            _routes[route] = type;
    }

    internal static Type? Find(string route)
    {
        lock (_routes)
            return _routes.TryGetValue(route, out var type) ? type : null;
    }
}

public enum FlyoutBehavior { Disabled, Flyout, Locked }

public sealed class ShellNavigationState
{
    public ShellNavigationState(string location) => Location = new Uri(location, UriKind.RelativeOrAbsolute);
    public Uri Location { get; }
    public override string ToString() => Location.OriginalString;
}

public class ShellNavigatingEventArgs : EventArgs
{
    public ShellNavigatingEventArgs(ShellNavigationState current, ShellNavigationState target) => (Current, Target) = (current, target);
    public ShellNavigationState Current { get; }
    public ShellNavigationState Source => Current;
    public ShellNavigationState Target { get; }
}

public class BaseShellItem : NavigableElement
{
    public bool IsVisible { get => Get(true); set => Set(value); }
}

/// <summary>What {DataTemplate type} names: the type of the content to create.</summary>
public class DataTemplate
{
    public DataTemplate(Type type) => Type = type;
    public Type Type { get; }
}

public class ShellContent : BaseShellItem
{
    public string? Route { get => Get<string?>(); set => Set(value); }
    public DataTemplate? ContentTemplate { get => Get<DataTemplate?>(); set => Set(value); }

    /// <summary>The page made from ContentTemplate when the content is first shown, and kept.</summary>
    public object? Content { get => Get<object?>(); set => Set(value); }
}

public class ShellSection : BaseShellItem
{
    public IList<ShellContent> Items { get; } = new List<ShellContent>();
}

public class ShellItem : BaseShellItem
{
    public ShellSection? CurrentItem { get => Get<ShellSection?>(); set => Set(value); }
    public IList<ShellSection> Items { get; } = new List<ShellSection>();
}

public class FlyoutItem : ShellItem { }

public class TabBar : ShellItem { }

public class Shell : Page
{
    /// <summary>
    /// Shell.Current in MAUI is null when no Shell is the main page; this stub instead hands out
    /// one shared Shell, made on first use, so navigation without an app is still recorded.
    /// </summary>
    static readonly Lazy<Shell> _standIn = new(() => new Shell());
    readonly object _lock = new();
    ShellContent? _content;
    List<(string Route, Page? Page)> _stack = new();

    /// <summary>The app's Shell (Application.Current.MainPage); without one, a stand-in Shell that only records navigation.</summary>
    public static Shell Current => Application.Current?.MainPage as Shell ?? _standIn.Value;

    public event EventHandler<ShellNavigatingEventArgs>? Navigating;

    public IList<ShellItem> Items { get; } = new List<ShellItem>();
    public FlyoutBehavior FlyoutBehavior { get => Get(FlyoutBehavior.Flyout); set => Set(value); }
    public bool FlyoutIsPresented { get => Get(false); set => Set(value); }
    public ShellNavigationState CurrentState { get => Get(new ShellNavigationState("//")); private set => Set(value); }

    /// <summary>The page shown: the last page pushed, else the page of the current shell content.</summary>
    public Page? CurrentPage { get => Get<Page?>(); private set => Set(value); }

    public static void SetTitleView(BindableObject obj, View? value) => obj.SetValue(TitleViewProperty, value);

    static readonly BindableProperty TitleViewProperty = BindableProperty.For<Shell, View?>("Shell.TitleView");

    /// <summary>At start the shell shows its first visible item.</summary>
    internal void ShowFirstItem()
    {
        var first = Items.Where(i => i.IsVisible).SelectMany(i => i.Items).Where(s => s.IsVisible)
            .SelectMany(s => s.Items).FirstOrDefault(c => c.IsVisible);
        if (_content == null && first?.Route != null)
            GoToAsync("//" + first.Route);
    }

    ShellContent? FindContent(string route) =>
        Items.SelectMany(i => i.Items).SelectMany(s => s.Items).FirstOrDefault(c => c.Route == route);

    public Task GoToAsync(string state) => GoToAsync(state, true, null);
    public Task GoToAsync(string state, bool animate) => GoToAsync(state, animate, null);
    public Task GoToAsync(string state, IDictionary<string, object> parameters) => GoToAsync(state, true, parameters);

    /// <summary>"//route" shows a shell content (its page made once from its template) and empties the stack, a registered
    /// route pushes a new page, ".." pops one. The page left disappears; the page shown gets the parameters and appears.</summary>
    public Task GoToAsync(string state, bool animate, IDictionary<string, object>? parameters)
    {
        // The animate argument is never read here, whereas MAUI uses it to animate the page
        // change.
        var query = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>());
        var route = state;
        var mark = state.IndexOf('?');
        if (mark >= 0)
        {
            route = state[..mark];
            foreach (var pair in state[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                query.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts.Length > 1 ? parts[1] : ""));
            }
        }

        Page? left, page;
        lock (_lock)
        {
            left = CurrentPage;
            var absolute = route.StartsWith("//", StringComparison.Ordinal);
            var content = absolute ? null : _content;
            var stack = absolute ? new List<(string Route, Page? Page)>() : _stack.ToList();
            // A segment that is neither a shell content nor a registered route stays on the stack
            // with a null page, so as the last segment it leaves CurrentPage null; MAUI instead
            // throws ArgumentException for a route it cannot resolve.
            foreach (var segment in route.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == "..")
                {
                    if (stack.Count > 0)
                        stack.RemoveAt(stack.Count - 1);
                }
                else if (absolute && content == null && stack.Count == 0 && FindContent(segment) is { } root)
                    content = root;
                else if (Routing.Find(segment) is { } type)
                    stack.Add((segment, CreatePage(type)));
                else
                    stack.Add((segment, null));
            }
            if (content is { Content: null, ContentTemplate: { } template })
                content.Content = CreatePage(template.Type);

            var target = new ShellNavigationState("//" + string.Join('/', stack.Select(p => p.Route).Prepend(content?.Route).OfType<string>()));
            // Handlers cannot cancel or defer here, unlike MAUI's ShellNavigatingEventArgs with
            // Cancel and GetDeferral, and no Navigated event follows.
            Navigating?.Invoke(this, new ShellNavigatingEventArgs(CurrentState, target));
            (_content, _stack) = (content, stack);
            CurrentState = target;
            CurrentPage = page = stack.Count > 0 ? stack[^1].Page : content?.Content as Page;
        }

        if (page != null)
        {
            ApplyQuery(page, query);
            if (page.BindingContext is { } context)
                ApplyQuery(context, query);
        }
        if (page != left)
        {
            left?.SendDisappearing();
            page?.SendLoaded();
            page?.SendAppearing();
        }
        // All navigation work is done before this returns, so the task is already complete, unlike
        // MAUI, whose task can finish later, after the transition.
        return Task.CompletedTask;
    }

    static Page CreatePage(Type type)
    {
        var services = MauiApp.LastBuilt?.Services;
        return (Page)(services != null ? ActivatorUtilities.GetServiceOrCreateInstance(services, type) : Activator.CreateInstance(type)!);
    }

    static void ApplyQuery(object target, Dictionary<string, object> query)
    {
        if (query.Count == 0)
            return;
        if (target is IQueryAttributable attributable)
            attributable.ApplyQueryAttributes(query);
        foreach (var attribute in target.GetType().GetCustomAttributes<QueryPropertyAttribute>())
        {
            if (!query.TryGetValue(attribute.QueryId, out var value)
                || target.GetType().GetProperty(attribute.Name) is not { CanWrite: true } property)
                continue;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value is string text && type != typeof(string) && !type.IsInstanceOfType(value))
                value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            property.SetValue(target, value);
        }
    }
}
