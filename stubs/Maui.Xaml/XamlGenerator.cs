// Stand-in for the .NET MAUI XAML compiler (XamlG): for each XAML file with x:Class it emits a partial class with
// the x:Name fields and an InitializeComponent() that creates them, and for a Shell its items (FlyoutItem/TabBar with
// their ShellContent: Route and ContentTemplate). It builds no other tree, sets no other property, wires no event.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace Maui.Xaml;

[Generator(LanguageNames.CSharp)]
public sealed class XamlGenerator : IIncrementalGenerator
{
    const string MauiXmlns = "http://schemas.microsoft.com/dotnet/2021/maui";
    const string ToolkitXmlns = "http://schemas.microsoft.com/dotnet/2022/maui/toolkit";

    static readonly string[] MauiNamespaces = { "Microsoft.Maui.Controls", "Microsoft.Maui.Controls.Shapes", "Microsoft.Maui" };
    static readonly string[] ToolkitNamespaces =
    {
        "CommunityToolkit.Maui.Views", "CommunityToolkit.Maui.Behaviors", "CommunityToolkit.Maui.Converters",
        "CommunityToolkit.Maui.Layouts", "CommunityToolkit.Maui",
    };

    sealed class XamlFile
    {
        public string Path = "";
        public string? Class;
        public XName? Root;
        public string? RootName;
        public List<(string Name, XName Type)> Named = new();
        public List<(string? Name, XName Type, List<(string? Name, string? Route, XName? Template)> Contents)> ShellItems = new();
        public string? Error;
    }

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider
            .Where(t => t.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Select((t, ct) => Parse(t.Path, t.GetText(ct)?.ToString() ?? ""))
            .Collect();
        context.RegisterSourceOutput(files.Combine(context.CompilationProvider), (spc, input) => Emit(spc, input.Left, input.Right));
    }

    static bool IsX(XName n, string local) =>
        n.LocalName == local && n.NamespaceName.StartsWith("http://schemas.microsoft.com/winfx/", StringComparison.Ordinal);

    static XamlFile Parse(string path, string text)
    {
        var file = new XamlFile { Path = path };
        try
        {
            var root = XDocument.Parse(text).Root!;
            file.Class = root.Attributes().FirstOrDefault(a => IsX(a.Name, "Class"))?.Value;
            file.Root = root.Name;
            file.RootName = root.Attributes().FirstOrDefault(a => IsX(a.Name, "Name"))?.Value;
            Collect(root, file, isRoot: true);
            if (root.Name.LocalName == "Shell")
                foreach (var item in root.Elements().Where(e => !e.Name.LocalName.Contains(".")))
                    file.ShellItems.Add((NameOf(item), item.Name, item.Elements().Where(e => e.Name.LocalName == "ShellContent")
                        .Select(c => (NameOf(c), c.Attribute("Route")?.Value, TemplateType(c))).ToList()));
        }
        catch (Exception e)
        {
            file.Error = e.Message;
        }
        return file;
    }

    static string? NameOf(XElement element) => element.Attributes().FirstOrDefault(a => IsX(a.Name, "Name"))?.Value;

    /// <summary>The type that ContentTemplate="{DataTemplate prefix:Type}" names.</summary>
    static XName? TemplateType(XElement content)
    {
        var value = content.Attribute("ContentTemplate")?.Value.Trim('{', '}', ' ').Split(' ');
        if (value is not { Length: 2 } || value[0] != "DataTemplate")
            return null;
        var parts = value[1].Split(':');
        return parts.Length == 2 ? content.GetNamespaceOfPrefix(parts[0])! + parts[1] : content.GetDefaultNamespace() + parts[0];
    }

    static void Collect(XElement element, XamlFile file, bool isRoot)
    {
        // names inside templates belong to the template's own name scope
        if (!isRoot && (element.Name.LocalName == "DataTemplate" || element.Name.LocalName == "ControlTemplate"))
            return;
        var name = element.Attributes().FirstOrDefault(a => IsX(a.Name, "Name"))?.Value;
        if (name != null && !isRoot && !element.Name.LocalName.Contains("."))
            file.Named.Add((name, element.Name));
        foreach (var child in element.Elements())
            Collect(child, file, isRoot: false);
    }

    static string TypeName(XName name, Compilation compilation, out bool creatable)
    {
        var uri = name.NamespaceName;
        IEnumerable<string> candidates;
        if (uri == MauiXmlns)
            candidates = MauiNamespaces;
        else if (uri == ToolkitXmlns)
            candidates = ToolkitNamespaces;
        else if (uri.StartsWith("clr-namespace:", StringComparison.Ordinal) || uri.StartsWith("using:", StringComparison.Ordinal))
            candidates = new[] { uri.Substring(uri.IndexOf(':') + 1).Split(';')[0] };
        else
            candidates = MauiNamespaces;

        foreach (var ns in candidates)
        {
            var symbol = compilation.GetTypeByMetadataName(ns + "." + name.LocalName);
            if (symbol != null)
            {
                creatable = !symbol.IsAbstract && symbol.InstanceConstructors.Any(c => c.Parameters.Length == 0 && c.DeclaredAccessibility == Accessibility.Public);
                return "global::" + symbol.ToDisplayString();
            }
        }
        creatable = true; // unknown type: let the compiler name it
        return "global::" + candidates.First() + "." + name.LocalName;
    }

    static void Emit(SourceProductionContext spc, ImmutableArray<XamlFile> files, Compilation compilation)
    {
        foreach (var group in files.Where(f => f.Class != null).GroupBy(f => f.Class!).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var cls = group.Key;
            var dot = cls.LastIndexOf('.');
            var ns = dot < 0 ? null : cls.Substring(0, dot);
            var name = cls.Substring(dot + 1);
            var first = group.OrderBy(f => f.Path, StringComparer.Ordinal).First();
            var baseType = TypeName(first.Root!, compilation, out _);

            var fields = new List<(string Name, string Type, bool Creatable, bool IsRoot)>();
            var seen = new HashSet<string>();
            foreach (var file in group.OrderBy(f => f.Path, StringComparer.Ordinal))
            {
                if (file.RootName != null && seen.Add(file.RootName))
                    fields.Add((file.RootName, TypeName(file.Root!, compilation, out _), false, true));
                foreach (var (fieldName, type) in file.Named)
                    if (seen.Add(fieldName))
                    {
                        var typeName = TypeName(type, compilation, out var creatable);
                        fields.Add((fieldName, typeName, creatable, false));
                    }
            }

            var sb = new StringBuilder();
            sb.AppendLine("// <auto-generated/> by the XAML stand-in (stubs/Maui.Xaml) from:");
            foreach (var file in group)
                sb.AppendLine("//   " + Path.GetFileName(file.Path));
            sb.AppendLine("#nullable disable");
            sb.AppendLine("#pragma warning disable");
            if (ns != null)
                sb.AppendLine("namespace " + ns).AppendLine("{");
            sb.AppendLine($"partial class {name} : {baseType}").AppendLine("{");
            foreach (var f in fields)
                sb.AppendLine($"    private {f.Type} {f.Name};");
            sb.AppendLine().AppendLine("    private void InitializeComponent()").AppendLine("    {");
            foreach (var f in fields)
            {
                if (f.IsRoot)
                    sb.AppendLine($"        {f.Name} = this;");
                else if (f.Creatable)
                    sb.AppendLine($"        {f.Name} = new {f.Type}();");
            }
            var shellItems = group.SelectMany(f => f.ShellItems).ToList();
            for (var i = 0; i < shellItems.Count; i++)
            {
                var (itemName, itemType, contents) = shellItems[i];
                sb.AppendLine($"        var shellItem{i} = {itemName ?? "new " + TypeName(itemType, compilation, out _) + "()"};");
                sb.AppendLine($"        var shellSection{i} = new global::Microsoft.Maui.Controls.ShellSection();");
                sb.AppendLine($"        shellItem{i}.Items.Add(shellSection{i});");
                for (var j = 0; j < contents.Count; j++)
                {
                    var (contentName, route, template) = contents[j];
                    var content = $"shellContent{i}_{j}";
                    sb.AppendLine($"        var {content} = {contentName ?? "new global::Microsoft.Maui.Controls.ShellContent()"};");
                    sb.AppendLine($"        {content}.Route = \"{route}\";");
                    if (template != null)
                        sb.AppendLine($"        {content}.ContentTemplate = new global::Microsoft.Maui.Controls.DataTemplate(typeof({TypeName(template, compilation, out _)}));");
                    sb.AppendLine($"        shellSection{i}.Items.Add({content});");
                }
                sb.AppendLine($"        Items.Add(shellItem{i});");
            }
            sb.AppendLine("    }").AppendLine("}");
            if (ns != null)
                sb.AppendLine("}");
            spc.AddSource(cls + ".xaml.g.cs", SourceText.From(sb.ToString(), Encoding.UTF8));
        }

        foreach (var file in files.Where(f => f.Error != null))
            spc.ReportDiagnostic(Diagnostic.Create(
                new DiagnosticDescriptor("MAUIXAML1", "XAML not read", "{0}: {1}", "Xaml", DiagnosticSeverity.Warning, true),
                Location.None, file.Path, file.Error));
    }
}
