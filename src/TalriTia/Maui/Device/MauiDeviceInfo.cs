/*
 * Holds a fixed snapshot of the app version, platform, OS version and a device GUID chosen by the
 * caller; the static factory reads the first three from the MAUI AppInfo and DeviceInfo of the
 * running device.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace TalriTia.Maui.Device;

public class MauiDeviceInfo
{
    public MauiDeviceInfo(string appVersion, DevicePlatform platform, string osVersion, Guid deviceGuid)
    {
        AppVersion = appVersion;
        Platform = platform;
        OsVersion = osVersion;
        DeviceGuid = deviceGuid;
    }

    public string AppVersion { get; }

    /// <summary>
    /// Computed from Platform on every read, so the two always agree.
    /// </summary>
    public string Os => Platform.ToString();

    public DevicePlatform Platform { get; }

    public string OsVersion { get; }

    public Guid DeviceGuid { get; }

    public static MauiDeviceInfo GetForCurrentDevice(Guid deviceGuid)
    {
        return new MauiDeviceInfo(
            AppInfo.Current.VersionString,
            DeviceInfo.Current.Platform,
            DeviceInfo.Current.VersionString, deviceGuid);
    }
}
