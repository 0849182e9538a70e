using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PocketTime.Resources;
using PocketTime.ViewModel;

namespace PocketTime.Tests.Sync;

/// <summary>Jobs that rest on what the stand-in cloud service serves from its data file: update check.</summary>
public class CloudServiceJobsTests
{
    const int PocketTimeProduct = 84;

    /// <summary>The app as the host starts it: its Application, whose MainPage is the AppShell.</summary>
    static Application App => TestApp.Services.GetRequiredService<Application>();

    static async Task OnPlatform(string platform, Func<Task> job)
    {
        var before = Environment.GetEnvironmentVariable("POCKETTIME_PLATFORM");
        Environment.SetEnvironmentVariable("POCKETTIME_PLATFORM", platform);
        try { await job(); }
        finally { Environment.SetEnvironmentVariable("POCKETTIME_PLATFORM", before); }
    }

    [Fact]
    public async Task On_Windows_a_newer_version_is_offered_downloaded_checked_and_unpacked_one_not_newer_is_not()
    {
        var app = App;
        var newer = TestApp.Cloud.LatestVersion(PocketTimeProduct)!;
        TestApp.Cloud.RemoveVersion(newer);
        try
        {
            Assert.Equal(AppInfo.Current.VersionString, TestApp.Cloud.LatestVersion(PocketTimeProduct)?.Name);
            var asked = PageDialogs.Asked.Count;
            await TestApp.Get<ViewModelApp>().CheckForUpdate(); // what the app does on resume, at most every 11 h
            Assert.Equal(asked, PageDialogs.Asked.Count);
        }
        finally { TestApp.Cloud.AddVersion(newer); }

        var unpacked = Path.Combine(Path.GetTempPath(), newer.File);
        File.Delete(unpacked);
        var askedBefore = PageDialogs.Asked.Count;
        PageDialogs.Answers.Enqueue(true); // "update available?" yes
        await OnPlatform("WinUI", async () =>
        {
            app.SendResume();
            Assert.True(await TestApp.Eventually(() => Task.FromResult(File.Exists(unpacked) && File.ReadAllText(unpacked).Contains(newer.Name))));
        });
        Assert.Contains(PageDialogs.Asked.Skip(askedBefore), d => d.Title == LangRes.MessageTitleUpdateAvailable);
        File.Delete(unpacked);
        File.Delete(unpacked + ".zip");
    }
}
