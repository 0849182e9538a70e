// The MAUI host's part, and no more: builds the app, starts it, waits until the shell has settled (nothing new for
// 4 s), and prints where the shell is, the page shown, and the questions, alerts and toasts that were shown.
using CommunityToolkit.Maui.Alerts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using PocketTime;

var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<Application>();
app.SendStart();

string Seen() => $"{Shell.Current.CurrentState} {Shell.Current.CurrentPage} {PageDialogs.Asked.Count} {Toast.Shown.Count}";
var (last, since, until) = (Seen(), DateTime.Now, DateTime.Now.AddSeconds(60));
while (DateTime.Now - since < TimeSpan.FromSeconds(4) && DateTime.Now < until)
{
    await Task.Delay(100);
    if (Seen() != last)
        (last, since) = (Seen(), DateTime.Now);
}

Console.WriteLine($"shell: {Shell.Current.CurrentState}");
Console.WriteLine($"page: {Shell.Current.CurrentPage?.GetType().Name}");
foreach (var dialog in PageDialogs.Asked)
    Console.WriteLine($"{dialog.Kind}: {dialog.Title}: {dialog.Message} [{string.Join(" / ", dialog.Buttons.OfType<string>())}]");
foreach (var toast in Toast.Shown)
    Console.WriteLine($"toast: {toast}");
