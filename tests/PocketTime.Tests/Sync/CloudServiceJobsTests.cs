/*
 * Tests of app jobs that depend on what the local cloud service serves from demo.json: the update
 * check, the company message after login, and the object search. OnPlatform sets the platform the
 * app reports for the duration of a job, and restores it afterwards. Dialog answers are queued in
 * PageDialogs, and the dialogs asked are counted before and after to see what a job showed.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PocketTime.Model;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using PocketTime.UserInterface;
using PocketTime.ViewModel;
using PocketTime.Tests.Jobs;

namespace PocketTime.Tests.Sync;

/// <summary>Jobs that rest on what the stand-in cloud service serves from its data file: update check, message after
/// login, object search.</summary>
public class CloudServiceJobsTests
{
    /// <summary>
    /// Demo is the company pin, and PocketTimeProduct is the product whose versions the cloud
    /// lists.
    /// </summary>
    const int Demo = 2001, PocketTimeProduct = 84;

    /// <summary>The app as the host starts it: its Application, whose MainPage is the AppShell.</summary>
    static Application App => TestApp.Services.GetRequiredService<Application>();

    /// <summary>
    /// The previous POCKETTIME_PLATFORM value is put back in finally, so a failing job does not
    /// change the platform for later tests.
    /// </summary>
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
        // Resolving App starts the app if it is not running yet.
        var app = App;
        var newer = TestApp.Cloud.LatestVersion(PocketTimeProduct)!;
        // Without the newest version, the latest one on offer equals the running app's version,
        // which must not be offered.
        TestApp.Cloud.RemoveVersion(newer);
        try
        {
            Assert.Equal(AppInfo.Current.VersionString, TestApp.Cloud.LatestVersion(PocketTimeProduct)?.Name);
            var asked = PageDialogs.Asked.Count;
            await TestApp.Get<ViewModelApp>().CheckForUpdate(); // what the app does on resume, at most every 11 h
            Assert.Equal(asked, PageDialogs.Asked.Count);
        }
        finally { TestApp.Cloud.AddVersion(newer); }

        // The unpacked file lies in the temp folder under the version's file name. It is deleted
        // first, so an earlier run cannot satisfy the wait.
        var unpacked = Path.Combine(Path.GetTempPath(), newer.File);
        File.Delete(unpacked);
        var askedBefore = PageDialogs.Asked.Count;
        PageDialogs.Answers.Enqueue(true); // "update available?" yes
        await OnPlatform("WinUI", async () =>
        {
            // The resume starts the update check. On WinUI a yes downloads the zip and unpacks it,
            // and the wait checks that the unpacked file names the new version.
            app.SendResume();
            await Job.Until(() => File.Exists(unpacked) && File.ReadAllText(unpacked).Contains(newer.Name));
        });
        Assert.Contains(PageDialogs.Asked.Skip(askedBefore), d => d.Title == LangRes.MessageTitleUpdateAvailable);
        File.Delete(unpacked);
        File.Delete(unpacked + ".zip");
    }

    [Fact]
    public async Task The_company_message_pops_up_once_after_login_and_not_on_a_platform_it_is_not_for()
    {
        // Reading App makes sure the app is started before the company is logged in.
        _ = App;
        var mandant = TestApp.Get<IMandant>();
        async Task<IReadOnlyList<Popup>> PopupsAfterLogin()
        {
            // The open popups and the last server response are noted before login. A new response
            // object shows that the login answer has arrived, and only popups opened since then
            // count.
            var (popups, answer) = (PopupExtensions.OpenPopups, mandant.LastServerResponse);
            await CloudSyncTests.LoginCompany();
            await Job.Until(() => !ReferenceEquals(mandant.LastServerResponse, answer));
            return PopupExtensions.OpenPopups.Except(popups).ToList();
        }

        var popup = Assert.Single(await PopupsAfterLogin()); // demo.json: for Android, the stand-in's default platform
        Assert.Equal(TestApp.Cloud.FindMandant(Demo)!.Message!.Html, ((HtmlWebViewSource)((WebView)popup.Content!).Source!).Html);
        popup.Close();

        // The message is not meant for iOS, so no popup opens there.
        await OnPlatform("iOS", async () => Assert.Empty(await PopupsAfterLogin()));
    }

    [Fact]
    public async Task The_object_search_narrows_the_projects_to_a_number_or_a_name()
    {
        await CloudSyncTests.LoginDemoUser();
        // The demo company has 123 projects.
        Assert.True(await TestApp.Eventually(async () => await CloudSyncTests.Local.Query<Projekt>().CountAsync() == 123));
        await Shell.Current.GoToAsync(nameof(ObjectSelectionPage),
            new Dictionary<string, object> { ["ObjectType"] = ObjectType.Projekt, ["PredefinedFilter"] = new List<string>() });
        var search = (ViewModelObjectSelection<Projekt>)Shell.Current.CurrentPage!.BindingContext!;
        // The list's initial load shows 100 of them.
        await Job.Until(() => search.Objects.Count == 100); // before the search: the initial load

        foreach (var query in new[] { "p-002", "Lager" })
        {
            // Both the lower-case number and the name narrow the list to the single project P-002,
            // so number matching ignores case.
            search.PerformSearch.Execute(query);
            await Job.Until(() => search.Objects.Select(p => p.PRO_Nr).SequenceEqual(["P-002"]));
        }
    }
}
