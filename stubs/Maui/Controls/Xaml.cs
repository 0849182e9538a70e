// Stand-in for Microsoft.Maui.Controls.Xaml: the attribute that code-behind files carry (no XAML is compiled at run time).
namespace Microsoft.Maui.Controls.Xaml;

[Flags]
public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class)]
public sealed class XamlCompilationAttribute : Attribute
{
    public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) => XamlCompilationOptions = xamlCompilationOptions;
    public XamlCompilationOptions XamlCompilationOptions { get; }
}
