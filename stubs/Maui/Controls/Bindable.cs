// Stand-in for .NET MAUI's property system (Microsoft.Maui.Controls): BindableObject keeps a plain name → value
// dictionary and raises PropertyChanged; SetBinding/Bind only record the binding (there is no binding engine).
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Controls;

public sealed class BindableProperty
{
    BindableProperty(string name, Type returnType, Type declaringType, object? defaultValue)
        => (PropertyName, ReturnType, DeclaringType, DefaultValue) = (name, returnType, declaringType, defaultValue);

    public string PropertyName { get; }
    public Type ReturnType { get; }
    public Type DeclaringType { get; }
    public object? DefaultValue { get; }

    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null)
        => new(propertyName, returnType, declaringType, defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null));

    internal static BindableProperty For<TOwner, T>(string name, T defaultValue = default!) => Create(name, typeof(T), typeof(TOwner), defaultValue);
}

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public interface IValueConverter
{
    object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
}

public abstract class BindingBase
{
    public BindingMode Mode { get; set; }
    public string? StringFormat { get; set; }
}

public sealed class Binding : BindingBase
{
    public Binding() { }

    public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null,
        object? converterParameter = null, string? stringFormat = null, object? source = null)
    {
        Path = path;
        Mode = mode;
        Converter = converter;
        ConverterParameter = converterParameter;
        StringFormat = stringFormat;
        Source = source;
    }

    public string Path { get; set; } = ".";
    public IValueConverter? Converter { get; set; }
    public object? ConverterParameter { get; set; }
    public object? Source { get; set; }
}

public abstract class BindableObject : INotifyPropertyChanged
{
    readonly Dictionary<string, object?> _values = new();
    readonly Dictionary<BindableProperty, BindingBase> _bindings = new();

    public static readonly BindableProperty BindingContextProperty = BindableProperty.For<BindableObject, object?>(nameof(BindingContext));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Unlike MAUI, setting BindingContext here does not flow down to child elements; each element
    /// keeps only the value set on it.
    /// </summary>
    public object? BindingContext
    {
        get => Get<object?>();
        set
        {
            if (Set(value))
                OnBindingContextChanged();
        }
    }

    public IDispatcher Dispatcher => Dispatching.Dispatcher.Instance;

    /// <summary>Stand-in only: the bindings recorded by SetBinding/Bind, by target property.</summary>
    public IReadOnlyDictionary<BindableProperty, BindingBase> Bindings => _bindings;

    /// <summary>
    /// Values are keyed by property name, not by the BindableProperty object as in MAUI, so a CLR
    /// property and a BindableProperty of the same name share one value.
    /// </summary>
    public object? GetValue(BindableProperty property)
    {
        lock (_values)
            return _values.TryGetValue(property.PropertyName, out var value) ? value : property.DefaultValue;
    }

    public void SetValue(BindableProperty property, object? value) => Set(value, property.PropertyName);

    public void SetBinding(BindableProperty targetProperty, BindingBase binding)
    {
        lock (_values)
            _bindings[targetProperty] = binding;
    }

    public void RemoveBinding(BindableProperty property)
    {
        lock (_values)
            _bindings.Remove(property);
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected virtual void OnBindingContextChanged() { }

    private protected T Get<T>(T defaultValue = default!, [CallerMemberName] string name = "")
    {
        lock (_values)
            return _values.TryGetValue(name, out var value) ? (T)value! : defaultValue;
    }

    private protected T GetOrCreate<T>(Func<T> create, [CallerMemberName] string name = "")
    {
        lock (_values)
        {
            if (!_values.TryGetValue(name, out var value))
                _values[name] = value = create();
            return (T)value!;
        }
    }

    private protected bool Set<T>(T value, [CallerMemberName] string name = "")
    {
        lock (_values)
        {
            if (_values.TryGetValue(name, out var old) && Equals(old, value))
                return false;
            _values[name] = value;
        }
        OnPropertyChanged(name);
        return true;
    }
}

public static class BindableObjectExtensions
{
    public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
        BindingMode mode = BindingMode.Default, IValueConverter? converter = null, string? stringFormat = null)
        => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));

    /// <summary>No theme switching here: the value for the light theme is set.</summary>
    public static void SetAppTheme<T>(this BindableObject self, BindableProperty targetProperty, T light, T dark)
        => self.SetValue(targetProperty, light);
}

public abstract class Element : BindableObject { }

public static class NameScopeExtensions
{
    /// <summary>Finds an x:Name field (made by the XAML stand-in) of the element.</summary>
    public static T FindByName<T>(this Element element, string name)
    {
        for (var type = element.GetType(); type != null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly) is { } field)
                return field.GetValue(element) is T found ? found : default!;
        return default!;
    }
}

public sealed class ResourceDictionary : Dictionary<string, object> { }

public sealed class Style
{
    /// <summary>
    /// In this stub Style holds only its TargetType and has no setters, so assigning it changes no
    /// property, unlike MAUI, where a style sets its values on the element.
    /// </summary>
    public Style(Type targetType) => TargetType = targetType;
    public Type TargetType { get; }
}
