using CommunityToolkit.Mvvm.Messaging;
using PocketTime.Model;

namespace PocketTime.UserInterface;

/// <summary>
/// Startansicht
/// </summary>
public partial class LoginPage : ContentPage, IRecipient<MandantSelectedMessage>
{
}
