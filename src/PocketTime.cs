/*
 * Builds the MAUI application: it fixes the storage paths and sync endpoints, starts file logging,
 * creates the data folders, reads or creates the device id, and registers fonts, services, pages,
 * view models, SignalR options and the settings manager in the dependency container. CreateMauiApp
 * drives every step in sequence, and pages are also given Shell routes named after their types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PocketTime.ViewModel;
using PocketTime.UserInterface;
using PocketTime.Model;
using PocketTime.RestApi;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Mvvm.ComponentModel;
using Maui.FixesAndWorkarounds;
using PocketTime.UI.BarcodePage;
using TalriTia;
using TalriTia.Maui.Dialogs;
using TalriTia.Maui.Connection;
using TalriTia.Database.Grundlagen;
using TalriTia.SignalR;
using TalriTia.SignalR.Client;
using Microsoft.Extensions.Options;
using TalriTia.Update;
using TalriTia.SettingsManager;
using TalriTia.Maui.Theme;

namespace PocketTime {
	/// <summary>
	/// Central paths and endpoints; each path is derived from the app data directory and each URL
	/// from one base address.
	/// </summary>
	public static class Constants {
		public static string SignalRUrl => $"{BaseUrl}signalr";
		/// <summary>
		/// The base address comes from the POCKETTIME_SYNC_URL environment variable when set,
		/// otherwise the built-in fallback. It must end with a slash, because the other URLs are
		/// built by appending to it: the fallback plus "api" gives its api endpoint.
		/// </summary>
		static readonly string BaseUrl = Environment.GetEnvironmentVariable("POCKETTIME_SYNC_URL") ?? "https://sync.timetracking.example/";
		public static string RestApiUrl => $"{BaseUrl}api";
		public static string AppDataPath => FileSystem.Current.AppDataDirectory;
		/// <summary>
		/// Null until ReadDeviceGuid assigns it.
		/// </summary>
		public static Guid? DeviceGuid { get; set; }
		/// <summary>
		/// These are computed once, when the class is first used, from AppDataPath.
		/// </summary>
		public static readonly string LogfilePath = Path.Combine(AppDataPath, "log");
		public static readonly string DatabasePath = Path.Combine(AppDataPath, "database");
		public static readonly string PicturePath = Path.Combine(AppDataPath, "pictures");
		public static readonly string ThumbnailPath = Path.Combine(AppDataPath, "thumbnails");
	}
	public static class MauiProgram {
		public static MauiApp CreateMauiApp() {
			TalriTia.RestApiGeneric.RestClientLowLevel.Timeout = 200000;
			_ = FileSystem.Current.AppDataDirectory;
			// Logging is set up before the first Log.logger call so the start banner and version
			// reach the log file.
			SetupLogging();
			Log.logger.Info("---------------- Start PocketTime ---------------------");
			Log.logger.Info("version: {version}", AppInfo.Current.VersionString);
			// Directory.CreateDirectory does nothing if the folder already exists, so this is
			// harmless on every launch.
			Directory.CreateDirectory(Constants.DatabasePath);
			Directory.CreateDirectory(Constants.PicturePath);
			Directory.CreateDirectory(Constants.ThumbnailPath);
			MauiAppBuilder builder = MauiApp.CreateBuilder()
				.UseMauiApp<App>()
				.UseMauiCommunityToolkit()
				.UseMauiCommunityToolkitMarkup()
				.ConfigureFonts(fonts => {
					fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
					fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
					fonts.AddFont("materialdesignicons-webfont.ttf", "MaterialDesignIcons");
				})
				.ConfigureEssentials(essentials => {
					essentials.UseVersionTracking();
				})
				;
			// One settings store instance is shared. It is handed to ReadDeviceGuid and registered
			// below through a factory that returns this same object.
			IGrundlagen grundlagen = new GrundlagenSqLite(SqLiteAppSettings.ConnectionString, "Grundlagen");
			ReadDeviceGuid(grundlagen);
			builder.Services.AddSingleton(sp => grundlagen);
			// Builder extension from Maui.FixesAndWorkarounds for keyboard auto-scroll.
			builder.ConfigureKeyboardAutoScroll();
			AddDependencies(builder.Services);
			AddOptions(builder.Services);
			ConfigureAndInjectSettingsManager(builder.Services);
			LogAppInfo();
			// A failure while building the container is logged before it is rethrown to the
			// platform host.
			try {
				return builder.Build();
			}
			catch (Exception ex) {
				Log.logger.Error(ex);
				throw;
			}
		}
		/// <summary>
		/// Asks the store for the value under the DeviceGuid key, passing a freshly generated Guid
		/// as the default, and puts the result into Constants.DeviceGuid.
		/// </summary>
		static async Task ReadDeviceGuid(IGrundlagen grundlagen) {
			Constants.DeviceGuid = await grundlagen.ReadGuidAsync(KeyNameAppSettings.DeviceGuid, Guid.NewGuid());
		}
		static void SetupLogging() {
			NLogSetup.ConfigureLoggingToFile("PocketTimeTrace.log", Constants.LogfilePath);
		}
		/// <summary>
		/// Writes the VersionTracking state to the log. The ?. calls cover values that can be null,
		/// such as PreviousVersion on a first launch.
		/// </summary>
		static void LogAppInfo() {
			Log.logger.Info("IsFirstLaunchEver: " + VersionTracking.Default.IsFirstLaunchEver.ToString());
			Log.logger.Info("IsFirstLaunchForCurrentVersion: " + VersionTracking.Default.IsFirstLaunchForCurrentVersion.ToString());
			Log.logger.Info("IsFirstLaunchForCurrentBuild: " + VersionTracking.Default.IsFirstLaunchForCurrentBuild.ToString());
			Log.logger.Info("CurrentVersion: " + VersionTracking.Default.CurrentVersion.ToString());
			Log.logger.Info("CurrentBuild: " + VersionTracking.Default.CurrentBuild.ToString());
			Log.logger.Info("FirstInstalledVersion: " + VersionTracking.Default.FirstInstalledVersion?.ToString());
			Log.logger.Info("FirstInstalledBuild: " + VersionTracking.Default.FirstInstalledBuild?.ToString());
			Log.logger.Info("VersionHistory: " + string.Join(',', VersionTracking.Default.VersionHistory));
			Log.logger.Info("BuildHistory: " + string.Join(',', VersionTracking.Default.BuildHistory));
			Log.logger.Info("PreviousVersion: " + VersionTracking.Default.PreviousVersion?.ToString());
			Log.logger.Info("PreviousBuild: " + VersionTracking.Default.PreviousBuild?.ToString());
		}
		static void AddDependencies(IServiceCollection services) {
			AddBackendDependencies(services);
			AddUiDependencies(services);
			services.AddSingleton<ViewModelApp>();
			services.AddSingleton<BarcodeDistributor>();
		}
		/// <summary>
		/// Each page that is navigated to by name gets a Shell route equal to its type name, so a
		/// route string and its page type stay in step. LoginPage and ViewModelLogin are
		/// singletons, so one instance is reused for the whole run.
		/// </summary>
		static void AddUiDependencies(this IServiceCollection services) {
			services
				.AddPageTransientVm<EditPresencePage, ViewModelEditPraesenz>(nameof(EditPresencePage))
				.AddPageTransientVm<EditErfassungPage, ViewModelEditErfassung>(nameof(EditErfassungPage))
				.AddPageSingletonVm<OverviewPage, ViewModelOverview>(nameof(OverviewPage));
			services
				.AddSingleton<ViewModelPresenceToday>()
				.AddSingleton<ViewModelErfassungToday>()
				.AddTransient<ErfassungPage>()
				.AddTransient<ErfassungExpanderView>()
				.AddSingleton<ViewModelErfassungList>()
				.AddTransient<ViewModelErfassungPage>()
				.AddSingleton<LoginPage>()
				.AddSingleton<ViewModelLogin>()
				.AddSingleton<IMauiDialogService, MauiDialogService>()
				.AddTransient<ObjectSelectionPage>(); Routing.RegisterRoute(nameof(ObjectSelectionPage), typeof(ObjectSelectionPage));
			services.AddTransient<SettingsInfoPage>(); Routing.RegisterRoute(nameof(SettingsInfoPage), typeof(SettingsInfoPage));
			services.AddPageSingletonVm<TeamSelectionPage, ViewModelTeamSelection>(nameof(TeamSelectionPage));
			services.AddPageTransientVm<PicturePage, ViewModelPictures>(nameof(PicturePage));
			services.AddTransient<BarcodeScanPage>();
			services.AddPageSingletonVm<Terminal, TerminalViewModel>(nameof(Terminal));
		}
		/// <summary>
		/// Core services (settings, SignalR client, REST client, repositories, sync and update
		/// helpers) are singletons, so every consumer shares one instance.
		/// </summary>
		static void AddBackendDependencies(this IServiceCollection services) {
			services
				.AddSingleton<IAppSettings, SqLiteAppSettings>()
				.AddSingleton<ISignalRClient, SignalRClient>()
				.AddSingleton<IMandant, SqLiteMandant>()
				.AddSingleton<ITimeRemoteClient, TimeRestClient>()
				.AddSingleton<IDataProcessorFactory, DataProcessorFactory>()
				.AddSingleton<IRepositoryFactory, DbRepositoryFactory>()
				.AddSingleton<ActiveUserPermissions>()
				.AddSingleton<ConnectivityHelper>()
				.AddSingleton<CloudCommunication>()
				.AddSingleton<SyncStatusMonitor>()
				.AddSingleton<TeamErfassungManager>()
				.AddSingleton<TerminalAutoLock>()
				.AddSingleton<IUpdaterService, UpdaterService>()
				;
		}
		/// <summary>
		/// Declares the user-editable settings with their keys, defaults, captions and optional
		/// choices and callbacks, and registers a single SettingsManager for them.
		/// </summary>
		static void ConfigureAndInjectSettingsManager(IServiceCollection services) {
			// Callback for the full-screen setting. It shows the exit-full-screen hint only when
			// the setting is switched on, and shows nothing if there is no current application or
			// main page.
			void ShowMessage(bool enabled) {
				if (enabled) {
					Application.Current?.MainPage?.DisplayAlert(LangRes.Info, LangRes.SettingsMessageExitFullscreen, LangRes.OK);
				}
			}

			List<SettingItemSpecification<bool>> settingsBoolList = new() {
				new(KeyNameMandant.SettingTimeFastSelection, true, LangRes.SettingsTimeQuickSelection),
				new(KeyNameMandant.SettingWindowsFullScreen, false, LangRes.SettingFullScreen, null, ShowMessage),
				new(KeyNameMandant.SettingStayInEditMask, false, LangRes.SettingStayInEditMask),
			};

			List<SettingItemSpecification<int>> settingsIntList = new List<SettingItemSpecification<int>>() {
				new(KeyNameMandant.SettingTheme, 0, LangRes.Theme, [
						new(0, LangRes.ThemeSystem),
						new(1, LangRes.ThemeLight),
						new(2, LangRes.ThemeDark),
					], ThemeHelper.ChangeTheme),
				new(KeyNameMandant.SettingObjectSelectionInitialLoad, 100, LangRes.SettingObjectSelectionInitialLoad, [
						new(10, "10"),
						new(100, "100"),
						new(500, "500"),
						new(1000000, "alle"),
					]),
			};

			List<SettingItemSpecification<string>> settingsStringList = [];

			SettingsManager<IGrundlagen> settingsManager = new(settingsBoolList, settingsIntList, settingsStringList);
			services.AddSingleton(settingsManager);
		}
		/// <summary>
		/// SignalR client settings: no wait before the first event, ConnectNow off, a five-second
		/// retry interval, and the URL derived from the base address.
		/// </summary>
		static void AddOptions(IServiceCollection services) {
			services.AddOptions<SignalROptions>();
			services.Configure<SignalROptions>(options => {
				options.WaitTimeBeforeFirstEventEmit = TimeSpan.Zero;
				options.ConnectNow = false;
				options.SignalRRetryInterval = TimeSpan.FromSeconds(5);
				options.SignalRUrl = Constants.SignalRUrl;
			});
		}
		/// <summary>
		/// Page is transient, so each navigation gets a new page instance, while the view model is
		/// a singleton whose state survives across visits. The route is registered under the given
		/// name, and the collection is returned for chaining.
		/// </summary>
		static IServiceCollection AddPageSingletonVm<TPage, TViewModel>(this IServiceCollection services, string name)
			where TPage : ContentPage
			where TViewModel : ObservableObject {
			services.AddTransient<TPage>();
			services.AddSingleton<TViewModel>();
			Routing.RegisterRoute(name, typeof(TPage));
			return services;
		}
		/// <summary>
		/// Same as AddPageSingletonVm, except that the view model is also transient, so every page
		/// instance starts with fresh view-model state. The constraint is only class, not
		/// ObservableObject.
		/// </summary>
		static IServiceCollection AddPageTransientVm<TPage, TViewModel>(this IServiceCollection services, string name)
			where TPage : ContentPage
			where TViewModel : class {
			services.AddTransient<TPage>();
			services.AddTransient<TViewModel>();
			Routing.RegisterRoute(name, typeof(TPage));
			return services;
		}
	}
}
