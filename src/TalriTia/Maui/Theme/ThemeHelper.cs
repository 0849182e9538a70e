namespace TalriTia.Maui.Theme;

/// <summary>Light or dark theme of the app: 0 = as the system, 1 = light, 2 = dark.</summary>
public static class ThemeHelper
{
    public static bool IsDarkModeEnabled => Application.Current?.RequestedTheme == AppTheme.Dark;

    public static void ChangeTheme(int theme) => ChangeTheme((AppTheme)theme);

    public static void ChangeTheme(AppTheme theme)
    {
        if (Application.Current != null)
            Application.Current.UserAppTheme = theme;
    }
}
