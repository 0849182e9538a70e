using System.Diagnostics;

namespace TalriTia.Windows;

public static class ExecuteExe
{
    /// <summary>Starts a program and returns once it has started.</summary>
    public static Task ExecuteCommandAsync(string path)
    {
        // Shell execute also lets path be a document or URL. The handle is disposed at once and
        // exit is not awaited.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }
}
