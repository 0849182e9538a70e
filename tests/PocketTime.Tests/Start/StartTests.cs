/*
 * Starts the app in a separate process, Start.dll run by dotnet, on a given data folder, and
 * checks the shell route and page it prints. It also drives the in-process TestApp through the
 * shell's navigation. CopyOfAppData takes a stable snapshot of the in-process app's data folder,
 * so the separate process starts from the state a test produced there.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls;
using PocketTime.Model;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Resources;
using PocketTime.UserInterface;
using TalriTia.Database.Grundlagen;
using PocketTime.Tests.Jobs;

namespace PocketTime.Tests.Start;

/// <summary>The app's start as the MAUI host does it (examples/Start, in a process of its own on its own data folder),
/// and the navigation that the shell follows.</summary>
public class StartTests
{
    /// <summary>Starts the app with examples/Start on the data in <paramref name="appData"/>; returns what it printed.</summary>
    internal static string StartApp(string appData)
    {
        // Start.dll is taken from the test output folder, and its standard output is captured for
        // the asserts.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Start.dll")]) { RedirectStandardOutput = true };
        start.Environment["POCKETTIME_APPDATA"] = appData;
        using var process = Process.Start(start)!;
        // All output is read before WaitForExit, so the child process cannot block on a full
        // output pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>A copy of this app's data folder, as the device keeps it for the next start: taken again while a
    /// database is being written (its journal is there, or it changed during the copy).</summary>
    internal static TempFolder CopyOfAppData()
    {
        var appData = Environment.GetEnvironmentVariable("POCKETTIME_APPDATA")!;
        // The loop makes up to 300 tries 100 ms apart, the 30 s named in the timeout.
        for (var tries = 0; tries < 300; tries++, Thread.Sleep(100))
        {
            var files = Directory.GetFiles(appData, "*", SearchOption.AllDirectories);
            // Each database's write time is noted before copying, so a write during the copy can
            // be detected.
            var databases = files.Where(f => f.EndsWith(".db")).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            // A journal file means a write is in progress, so the copy waits and retries.
            if (files.Any(f => f.EndsWith("-journal")))
                continue;
            var copy = new TempFolder();
            try
            {
                foreach (var file in files)
                {
                    var target = copy.File(Path.GetRelativePath(appData, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target);
                }
                // The copy counts only if no database changed while it was being copied. Otherwise
                // it is discarded and retried.
                if (databases.All(db => File.GetLastWriteTimeUtc(db.Key) == db.Value))
                    return copy;
            }
            catch (IOException) { }
            copy.Dispose();
        }
        throw new TimeoutException("the app's databases were being written for 30 s");
    }

    [Fact]
    public void First_start_shows_the_login_page_with_the_demo_login_question()
    {
        using var appData = new TempFolder();
        var output = StartApp(appData.Path);
        Assert.Contains("shell: //LoginPage", output);
        Assert.Contains("page: LoginPage", output);
        Assert.Contains(LangRes.MessageDemoLoginText, output);
    }

    [Fact]
    public async Task Start_with_a_stored_company_logs_the_user_in_on_the_main_page()
    {
        // The in-process app logs in first, so its data folder holds a stored company for the next
        // start.
        await TestApp.LoginOnLoginPage();
        using var appData = CopyOfAppData();
        var output = StartApp(appData.Path);
        Assert.Contains("shell: //Erfassung", output);
        Assert.Contains("page: ErfassungPage", output);
    }

    [Fact]
    public async Task Start_in_terminal_mode_shows_the_terminal()
    {
        await TestApp.LoginOnLoginPage();
        // The terminal switch is found through the binding in the login page's settings grid.
        var terminalActive = TestApp.Setting<bool>(await TestApp.ShowLoginPage(), "GridSettingsApp", LangRes.SettingsTerminalActive);
        terminalActive.Value = true;
        try
        {
            // The test waits until the setting is written, or the copy could miss it.
            Assert.True(await TestApp.Eventually(() => TestApp.Get<IGrundlagen>().ReadAsync(terminalActive.GrundlagenKey, false)));
            using var appData = CopyOfAppData();
            Assert.Contains("page: Terminal", StartApp(appData.Path));
        }
        finally
        {
            // The switch is turned back off because all tests share the one app, and later tests
            // expect the normal start.
            terminalActive.Value = false;
        }
    }

    [Fact]
    public async Task An_object_chosen_on_the_object_selection_page_comes_back_into_the_booking()
    {
        var main = await TestApp.LoginOnLoginPage();
        // Opening a new booking shows the editor. Its fields can be set only once edit mode is
        // enabled.
        await ((ViewModelErfassungPage)main.BindingContext).ErfassungCommand.ExecuteAsync(null);
        var editor = (ViewModelEditErfassung)(await TestApp.Shown<EditErfassungPage>()).BindingContext!;
        await Job.Until(() => editor.EditModeEnabled);

        await editor.TypSelectCommand.ExecuteAsync(ObjectType.Projekt);
        var selection = await TestApp.Shown<ObjectSelectionPage>();
        var projects = (ViewModelObjectSelection<Projekt>)selection.BindingContext!;
        await Job.Until(() => projects.Objects.Count > 0);
        var project = projects.Objects[3];
        // The tap calls the page's handler with the chosen project, as the list would.
        await TestApp.Tap(selection, "ListViewObjects_ItemTapped", new ItemTappedEventArgs(project));

        // The same view model instance comes back, so the booking in progress is kept.
        Assert.Same(editor, (await TestApp.Shown<EditErfassungPage>()).BindingContext);
        await Job.Until(() => editor.SelectedItem.PRO_ID == project.PRO_ID);
        Assert.Equal("//Erfassung/EditErfassungPage", Shell.Current.CurrentState.ToString());
        // Going back to the main route leaves the shell where the other tests expect it.
        await Shell.Current.GoToAsync("//Erfassung");
    }
}
