#if ANDROID
using Microsoft.Maui.Platform;
#endif

using PocketTime.Infrastructure;
using PocketTime.Model;
using PocketTime.Model.Services;
using PocketTime.Shared;
using PocketTime.Shared.Infrastructure;
using PocketTime.UserInterface.ViewModel.Erfassung;

namespace PocketTime.UserInterface;

public partial class EditErfassungPage : ContentPage
{
    private sealed partial class PageHelper()
    {
    }
}
