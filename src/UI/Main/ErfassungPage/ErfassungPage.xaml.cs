using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Layouts;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using PocketTime.Resources;
using static PocketTime.UserInterface.ColorCalculator;

namespace PocketTime.UserInterface;

using Communication;
using Controlz;
using DataAccess;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Models;
using Utils;
using ViewSystem;
using Windows.Foundation;

public partial class ErfassungPage : ContentPage
{
}
