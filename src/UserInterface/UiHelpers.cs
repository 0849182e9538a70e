/*
 * Opens the shell's flyout menu from anywhere in the app.
 */
namespace PocketTime.UserInterface;

public static class UiHelpers
{
    public static void PresentFlyoutMenu()
    {
        Shell.Current.FlyoutIsPresented = true;
    }
}
