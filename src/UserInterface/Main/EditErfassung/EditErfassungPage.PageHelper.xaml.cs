#if ANDROID
using Microsoft.Maui.Platform;
#endif

using PocketTime.Model;

namespace PocketTime.UserInterface;

public partial class EditErfassungPage : ContentPage
{
    private sealed partial class PageHelper()
    {
    }
}
