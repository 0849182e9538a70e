/*
 * Applies the stored theme setting on the main thread at startup. Once per process, it also hooks
 * the system theme change event, so the app follows the OS theme only while the stored setting is
 * Unspecified.
 */
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.Maui.Theme;
using TalriTia.SettingsManager;
using TalriTia.Database.Grundlagen;
using PocketTime.Model.Database;

namespace PocketTime.Model;

public static class AppSettingsManager
{
    private static bool _alreadySubscribed;
    public static void ApplyInitialTheme(SettingsManager<IGrundlagen> settingsManager)
    {
        int theme =settingsManager.ReadByName<int>(KeyNameMandant.SettingTheme);

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ThemeHelper.ChangeTheme(theme);
        });

        // The static flag stops repeated calls from stacking handlers, and each handler rereads
        // the setting, so later setting changes take effect.
        if (Application.Current != null && !_alreadySubscribed)
        {
            Application.Current.RequestedThemeChanged += (s, a) =>
            {
                AppTheme currentAppTheme = (AppTheme)settingsManager.ReadByName<int>(KeyNameMandant.SettingTheme);
                Log.logger.Info($"system theme changed. Current setting {currentAppTheme}");
                if (currentAppTheme == AppTheme.Unspecified)
                {
                    ThemeHelper.ChangeTheme(a.RequestedTheme);
                }
            };
            _alreadySubscribed = true;
        }
    }
}
