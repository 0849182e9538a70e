// Stand-in for .NET MAUI Essentials (Microsoft.Maui.ApplicationModel, .Devices, .Storage, .Networking, .Media) and
// dispatching, on plain net10.0: values come from the environment (POCKETTIME_APPDATA, POCKETTIME_PLATFORM) and the app
// assembly; main-thread calls run at once.
using System.Reflection;
using System.Text.Json;

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool Dispatch(Action action);
        bool DispatchDelayed(TimeSpan delay, Action action);
    }

    /// <summary>Runs actions at once (Dispatch) or after the delay on the thread pool (DispatchDelayed).</summary>
    public sealed class Dispatcher : IDispatcher
    {
        internal static Dispatcher Instance { get; } = new();

        public bool Dispatch(Action action)
        {
            // The action runs on the calling thread before Dispatch returns, whereas MAUI queues
            // it for the UI thread.
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action(), TaskScheduler.Default);
            return true;
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        /// <summary>
        /// The action runs on the calling thread before this returns, whereas MAUI runs it at once
        /// only when already on the main thread and otherwise queues it; the async forms here
        /// likewise just call the function.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => action();

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => funcTask();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
    }

    public interface IAppInfo
    {
        string VersionString { get; }
        string BuildString { get; }
    }

    public static class AppInfo
    {
        sealed class Info : IAppInfo
        {
            static Version Version
            {
                get
                {
                    var app = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "PocketTime")
                              ?? Assembly.GetEntryAssembly();
                    return app?.GetName().Version ?? new Version(1, 0, 0, 0);
                }
            }

            public string VersionString => Version.ToString(3);
            public string BuildString => Math.Max(Version.Revision, 0).ToString();
        }

        public static IAppInfo Current { get; } = new Info();

        /// <summary>There are no system settings to open here.</summary>
        public static void ShowSettingsUI() { }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            /// <summary>
            /// This always gives Granted, whereas MAUI asks the platform.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public sealed class Camera : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().CheckStatusAsync();
    }

    public interface IVersionTracking
    {
        bool IsFirstLaunchEver { get; }
        bool IsFirstLaunchForCurrentVersion { get; }
        bool IsFirstLaunchForCurrentBuild { get; }
        string CurrentVersion { get; }
        string CurrentBuild { get; }
        string? PreviousVersion { get; }
        string? PreviousBuild { get; }
        string? FirstInstalledVersion { get; }
        string? FirstInstalledBuild { get; }
        IReadOnlyList<string> VersionHistory { get; }
        IReadOnlyList<string> BuildHistory { get; }
    }

    /// <summary>Version history kept in versiontracking.json in the app data folder.</summary>
    public static class VersionTracking
    {
        sealed class Tracking : IVersionTracking
        {
            public Tracking()
            {
                var file = Path.Combine(Storage.FileSystem.Current.AppDataDirectory, "versiontracking.json");
                var history = File.Exists(file)
                    ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(file)) ?? new()
                    : new Dictionary<string, List<string>>();
                var versions = history.TryGetValue("versions", out var v) ? v : new List<string>();
                var builds = history.TryGetValue("builds", out var b) ? b : new List<string>();
                CurrentVersion = AppInfo.Current.VersionString;
                CurrentBuild = AppInfo.Current.BuildString;
                IsFirstLaunchEver = versions.Count == 0;
                IsFirstLaunchForCurrentVersion = !versions.Contains(CurrentVersion);
                IsFirstLaunchForCurrentBuild = !builds.Contains(CurrentBuild);
                PreviousVersion = versions.LastOrDefault(x => x != CurrentVersion);
                PreviousBuild = builds.LastOrDefault(x => x != CurrentBuild);
                if (IsFirstLaunchForCurrentVersion)
                    versions.Add(CurrentVersion);
                if (IsFirstLaunchForCurrentBuild)
                    builds.Add(CurrentBuild);
                FirstInstalledVersion = versions.FirstOrDefault();
                FirstInstalledBuild = builds.FirstOrDefault();
                VersionHistory = versions;
                BuildHistory = builds;
                // This runs once per process, on first use of Default, whereas MAUI keeps the
                // history in Preferences; for example, a stored list ["1.0.0"] with current
                // "1.1.0" gives IsFirstLaunchForCurrentVersion true and PreviousVersion "1.0.0",
                // and writes ["1.0.0","1.1.0"].
                File.WriteAllText(file, JsonSerializer.Serialize(new Dictionary<string, List<string>> { ["versions"] = versions, ["builds"] = builds }));
            }

            public bool IsFirstLaunchEver { get; }
            public bool IsFirstLaunchForCurrentVersion { get; }
            public bool IsFirstLaunchForCurrentBuild { get; }
            public string CurrentVersion { get; }
            public string CurrentBuild { get; }
            public string? PreviousVersion { get; }
            public string? PreviousBuild { get; }
            public string? FirstInstalledVersion { get; }
            public string? FirstInstalledBuild { get; }
            public IReadOnlyList<string> VersionHistory { get; }
            public IReadOnlyList<string> BuildHistory { get; }
        }

        static readonly Lazy<IVersionTracking> _default = new(() => new Tracking());

        public static IVersionTracking Default => _default.Value;

        public static void Track() => _ = Default;
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;
        DevicePlatform(string name) => _name = name;

        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform iOS { get; } = new("iOS");
        public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
        public static DevicePlatform WinUI { get; } = new("WinUI");
        public static DevicePlatform Create(string devicePlatform) => new(devicePlatform);

        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object? obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => (_name ?? "").ToUpperInvariant().GetHashCode();
        public override string ToString() => _name ?? "";
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public interface IDeviceInfo
    {
        DevicePlatform Platform { get; }
        string VersionString { get; }
        Version Version { get; }
    }

    /// <summary>Platform from POCKETTIME_PLATFORM (Android, iOS, MacCatalyst, WinUI; default Android); the OS version of this machine.</summary>
    public static class DeviceInfo
    {
        sealed class Info : IDeviceInfo
        {
            /// <summary>
            /// A non-empty name other than the four gives a platform of that name, whereas MAUI
            /// reports the device's own platform.
            /// </summary>
            public DevicePlatform Platform => Environment.GetEnvironmentVariable("POCKETTIME_PLATFORM") is { Length: > 0 } name
                ? new[] { DevicePlatform.Android, DevicePlatform.iOS, DevicePlatform.MacCatalyst, DevicePlatform.WinUI }
                    .FirstOrDefault(p => p.ToString().Equals(name, StringComparison.OrdinalIgnoreCase), DevicePlatform.Create(name))
                : DevicePlatform.Android;
            public Version Version => Environment.OSVersion.Version;
            public string VersionString => Version.ToString();
        }

        public static IDeviceInfo Current { get; } = new Info();
        public static DevicePlatform Platform => Current.Platform;
    }

    public readonly record struct DisplayInfo(double Width, double Height, double Density);

    public interface IDeviceDisplay
    {
        DisplayInfo MainDisplayInfo { get; }
    }

    /// <summary>A fixed phone-sized display.</summary>
    public static class DeviceDisplay
    {
        sealed class Display : IDeviceDisplay
        {
            /// <summary>
            /// These are fixed values, whereas MAUI measures the screen; at density 2.75 the
            /// 1080-pixel width is about 393 device-independent units.
            /// </summary>
            public DisplayInfo MainDisplayInfo => new(1080, 2340, 2.75);
        }

        public static IDeviceDisplay Current { get; } = new Display();
    }
}

namespace Microsoft.Maui.Storage
{
    public interface IFileSystem
    {
        string AppDataDirectory { get; }
    }

    /// <summary>AppDataDirectory = POCKETTIME_APPDATA, else LocalApplicationData/PocketTime; created when read.</summary>
    public static class FileSystem
    {
        sealed class Files : IFileSystem
        {
            public string AppDataDirectory
            {
                get
                {
                    var folder = Environment.GetEnvironmentVariable("POCKETTIME_APPDATA") is { Length: > 0 } path
                        ? path
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PocketTime");
                    Directory.CreateDirectory(folder);
                    return folder;
                }
            }
        }

        public static IFileSystem Current { get; } = new Files();
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
    }

    /// <summary>Always Internet.</summary>
    public static class Connectivity
    {
        sealed class Network : IConnectivity
        {
            public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        }

        public static IConnectivity Current { get; } = new Network();
        public static NetworkAccess NetworkAccess => Current.NetworkAccess;
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public class ShareFile
    {
        public ShareFile(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string? Title { get; set; }
        public ShareFile? File { get; set; }
    }

    /// <summary>Records what was offered for sharing.</summary>
    public class Share
    {
        public static Share Default { get; } = new();
        public List<ShareFileRequest> Requests { get; } = new();

        public Task RequestAsync(ShareFileRequest request)
        {
            Requests.Add(request);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.Communication
{
    public class EmailAttachment
    {
        public EmailAttachment(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
    }

    public class EmailMessage
    {
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public List<string> To { get; set; } = new();
        public List<EmailAttachment> Attachments { get; set; } = new();
    }

    /// <summary>Records the mails that were composed.</summary>
    public class Email
    {
        public static Email Default { get; } = new();
        public List<EmailMessage> Composed { get; } = new();

        public Task ComposeAsync(EmailMessage message)
        {
            Composed.Add(message);
            return Task.CompletedTask;
        }
    }
}
