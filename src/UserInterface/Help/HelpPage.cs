/*
 * Shows a scrollable page with a title from the resources and, centred one above the other, the
 * app name and the installed version string; it has no actions and reads nothing else.
 */
using PocketTime.Resources;

namespace PocketTime.UserInterface;

/// <summary>
/// Hilfe (Shell-Route HelpPage, sichtbar bei HelpPageVisible)
/// </summary>
public class HelpPage : ContentPage
{
    public HelpPage()
    {
        Title = LangRes.TitleHelpPage;
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 10,
                Spacing = 10,
                Children =
                {
                    new Label { Text = LangRes.AppNamePocketTime, HorizontalOptions = LayoutOptions.Center },
                    new Label { Text = AppInfo.Current.VersionString, HorizontalOptions = LayoutOptions.Center }
                }
            }
        };
    }
}
