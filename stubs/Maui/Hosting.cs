// Stand-in for .NET MAUI hosting (Microsoft.Maui.Hosting, Microsoft.Maui.Controls.Hosting): a builder with a real
// IServiceCollection; Build() gives the service provider. Fonts are only recorded.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp : IDisposable
    {
        MauiApp(IServiceProvider services) => Services = services;

        /// <summary>The last app built; Shell takes the pages of registered routes from its services.</summary>
        internal static MauiApp? LastBuilt { get; private set; }

        public IServiceProvider Services { get; }

        /// <summary>
        /// The useDefaults argument is not read and nothing is registered up front, whereas MAUI's
        /// builder adds its default services and handlers.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();

        internal static MauiApp Create(IServiceCollection services) => LastBuilt = new MauiApp(services.BuildServiceProvider());

        public void Dispose() => (Services as IDisposable)?.Dispose();
    }

    public sealed class MauiAppBuilder
    {
        internal MauiAppBuilder() { }

        public IServiceCollection Services { get; } = new ServiceCollection();

        internal FontCollection FontCollection { get; } = new();

        public MauiApp Build() => MauiApp.Create(Services);
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    internal sealed class FontCollection : IFontCollection
    {
        public Dictionary<string, string?> Fonts { get; } = new();

        public IFontCollection AddFont(string filename, string? alias = null)
        {
            Fonts[filename] = alias;
            return this;
        }
    }

    public interface IEssentialsBuilder
    {
        IEssentialsBuilder UseVersionTracking();
    }

    public static class FontsMauiAppBuilderExtensions
    {
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(builder.FontCollection);
            return builder;
        }
    }

    public static class EssentialsExtensions
    {
        sealed class EssentialsBuilder : IEssentialsBuilder
        {
            public IEssentialsBuilder UseVersionTracking()
            {
                VersionTracking.Track();
                return this;
            }
        }

        public static MauiAppBuilder ConfigureEssentials(this MauiAppBuilder builder, Action<IEssentialsBuilder>? configureDelegate = null)
        {
            configureDelegate?.Invoke(new EssentialsBuilder());
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        /// <summary>Registers the app class as a singleton (also as Application).</summary>
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : Application
        {
            builder.Services.TryAddSingleton<TApp>();
            builder.Services.TryAddSingleton<Application>(sp => sp.GetRequiredService<TApp>());
            return builder;
        }
    }
}
