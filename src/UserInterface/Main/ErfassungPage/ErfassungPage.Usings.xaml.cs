using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Layouts;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using PocketTime.Resources;

namespace PocketTime.UserInterface;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

public partial class ErfassungPage : ContentPage
{
}
