/*
 * Supplies colors as static fields so that code can pick one of a light/dark pair at run time. The
 * summary says they match Styles/Colors.xaml, so a color changed there has to be changed here too.
 */
namespace PocketTime.Resources;

/// <summary>
/// Farben, die im Code gebraucht werden (gleiche Werte wie in Styles/Colors.xaml).
/// </summary>
public static class TimeColors
{
    public static readonly Color BackgroundSecondaryLightTheme = Color.FromArgb("#F0F0F0");
    public static readonly Color BackgroundSecondaryDarkTheme = Color.FromArgb("#2B2B2B");
    public static readonly Color ErfassungSelectedButtonColorLight = Color.FromArgb("#C8102E");
    public static readonly Color ErfassungSelectedButtonColorDark = Color.FromArgb("#FF6B6B");
    public static readonly Color ScheduledEventLightTheme = Color.FromArgb("#BBDEFB");
    public static readonly Color ScheduledEventDarkTheme = Color.FromArgb("#1E4A72");
}
