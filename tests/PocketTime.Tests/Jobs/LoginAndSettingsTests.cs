/*
 * Drives the login page's jobs in the running app: logging in with right and wrong credentials,
 * the demo login on an empty pin, the stored-company popup, resetting a company, settings kept
 * across a restart, sharing the log and database, and the help route. TypeAndTapLogin fills the
 * login view model and raises the login handler. Dialog answers are queued in PageDialogs before
 * acting. Dialogs, toasts and SignalR logins are counted before an action, so only later entries
 * are checked.
 */
using System.IO.Compression;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using PocketTime.Tests.Start;
using PocketTime.Tests.Sync;
using PocketTime.UserInterface;
using TalriTia.Database.Grundlagen;
using TalriTia.SignalR.Client;

namespace PocketTime.Tests.Jobs;

/// <summary>The jobs of the login page: logging in, stored companies, settings, log file and database, and the help page.</summary>
public class LoginAndSettingsTests
{
    /// <summary>
    /// Looked up through TestApp on each access.
    /// </summary>
    static ViewModelLogin Login => TestApp.Get<ViewModelLogin>();
    static IMandant Mandant => TestApp.Get<IMandant>();

    /// <summary>
    /// Shows the login page, sets all five fields in one tuple assignment, then raises the login
    /// button's handler; it does not wait for the result, so callers wait for what they expect.
    /// </summary>
    static async Task TypeAndTapLogin(string pin, string password, string key, string user, string userPassword)
    {
        var page = await TestApp.ShowLoginPage();
        (Login.MandantPin, Login.MandantPassword, Login.CryptoKey, Login.UserKurz, Login.UserPassword) = (pin, password, key, user, userPassword);
        await TestApp.Tap(page, "OnButtonUserLoginClick");
    }

    [Fact]
    public async Task An_empty_company_pin_offers_the_demo_login_and_wrong_passwords_or_key_are_answered_on_the_login_page()
    {
        await TestApp.LoginOnLoginPage();
        // A wrong company password answers the general error and a wrong crypto key answers its
        // own message; both appear as the page's error text, not as a dialog.
        foreach (var (password, key, error) in new[] { ("wrong", "demo123", LangRes.LoginErrorMessageGeneral), ("demo", "wrong", LangRes.LoginFailedKeyWrong) })
        {
            await TypeAndTapLogin("2001", password, key, "demo", "demo");
            await Job.Until(() => Login.ErrorText == error, Login.ErrorText);
        }
        // Counted before the wrong user password; the later demo-login question is searched from
        // the same point.
        var asked = PageDialogs.Asked.Count;
        // The right company with a wrong user password is answered with a dialog, and the login
        // page stays shown.
        await TypeAndTapLogin("2001", "demo", "demo123", "demo", "wrong");
        await Job.Until(() => PageDialogs.Asked.Skip(asked).Any(d => d.Message == LangRes.LoginUserErrorPasswordWrong));
        Assert.IsType<LoginPage>(Shell.Current.CurrentPage);

        var toasts = Toast.Shown.Count;
        // Yes is queued for the demo-login question that an empty pin raises.
        PageDialogs.Answers.Enqueue(LangRes.Yes);
        await TypeAndTapLogin("", "", "", "", "");
        await TestApp.Shown<ErfassungPage>();
        Assert.Contains(PageDialogs.Asked.Skip(asked), d => d.Message == LangRes.MessageDemoLoginText);
        Assert.Equal("//Erfassung", Shell.Current.CurrentState.ToString());
        Assert.Equal((2001, "demo"), (Mandant.MandantId, Mandant.LoggedInUser?.USR_Kurz));
        // The welcome toast names the demo user; only toasts shown after the count are searched.
        await Job.Until(() => Toast.Shown.Skip(toasts).Contains($"{LangRes.Welcome} Demo User"));
    }

    [Fact]
    public async Task Stored_companies_are_chosen_in_the_selection_popup_deleted_when_confirmed_and_reset()
    {
        await TestApp.LoginOnLoginPage();
        await TypeAndTapLogin("2002", "muster", "muster123", "max", "max");
        await TestApp.Shown<ErfassungPage>();
        Assert.Equal((2002, "max"), (Mandant.MandantId, Mandant.LoggedInUser?.USR_Kurz));

        // Opens the company selection from the login page; its popup binds to the same login view
        // model.
        await TestApp.Tap(await TestApp.ShowLoginPage(), "ButtonMandantSelectionClicked");
        var popup = PopupExtensions.OpenPopups.OfType<MandantSelectionPopup>().Single();
        var companies = (ViewModelLogin)popup.BindingContext!; // its list and delete buttons bind MandantWithUser and DeleteMandantCommand
        MandantWithUser? Listed(string heading) => companies.MandantWithUser.SingleOrDefault(m => m.Heading == heading);
        // Headings join the pin, the company name and the user's short name; both stored companies
        // must be listed.
        var (demo, muster) = (Listed("2001 Demo AG - demo")!, Listed("2002 Muster GmbH - max")!);
        // False keeps the second company in the list; true then removes it.
        foreach (var answer in new[] { false, true })
        {
            PageDialogs.Answers.Enqueue(answer);
            await companies.DeleteMandantCommand.ExecuteAsync(muster.User.Id);
            Assert.Equal(answer, Listed(muster.Heading) == null);
        }
        // Tapping the demo entry logs in with its stored data and shows the main page.
        await TestApp.Tap(popup, "ListView_ItemTapped", new ItemTappedEventArgs(demo));
        await TestApp.Shown<ErfassungPage>();
        Assert.Equal((2001, "demo"), (Mandant.MandantId, Mandant.LoggedInUser?.USR_Kurz));

        // A project that exists only locally, to show that the reset rebuilds the local data.
        await CloudSyncTests.Local.InsertOrReplace(new Projekt { PRO_ID = 9999, PRO_Nr = "P-LOCAL" });
        PageDialogs.Answers.Enqueue(true);
        await TestApp.Tap(await TestApp.ShowLoginPage(), "ButtonResetMandant");
        await TestApp.Shown<ErfassungPage>();
        // After the reset the projects come from the cloud again: 123 rows without the local one,
        // and the demo user stays logged in.
        Assert.True(await TestApp.Eventually(async () => await CloudSyncTests.Local.Query<Projekt>().CountAsync() == 123));
        Assert.Null(await CloudSyncTests.Local.SelectSingle<Projekt, int>(9999));
        Assert.Equal("demo", Mandant.LoggedInUser?.USR_Kurz);
    }

    [Fact]
    public async Task A_wrong_key_for_a_second_company_is_answered_once_without_a_login_loop_and_the_right_key_logs_in()
    {
        await TestApp.LoginOnLoginPage();
        var logins = 0;
        // Interlocked, because the SignalR event may be raised on another thread.
        void Count(object? sender, SignalRConnectedAndLoggedInEventArgs e) => Interlocked.Increment(ref logins);
        TestApp.Get<ISignalRClient>().OnLogin += Count;
        try
        {
            await TypeAndTapLogin("2002", "muster", "falsch", "max", "max");
            await Job.Until(() => Login.ErrorText == LangRes.LoginFailedKeyWrong, Login.ErrorText);
            // The wait gives repeated logins time to be counted; one to three logins means there
            // is no login loop, and the demo company stays active.
            await Task.Delay(3000);
            Assert.InRange(logins, 1, 3);
            Assert.Equal(2001, Mandant.MandantId);
        }
        finally
        {
            TestApp.Get<ISignalRClient>().OnLogin -= Count;
        }
        // The right key for the same company then logs in to it.
        await TypeAndTapLogin("2002", "muster", "muster123", "max", "max");
        await TestApp.Shown<ErfassungPage>();
        Assert.Equal((2002, "max"), (Mandant.MandantId, Mandant.LoggedInUser?.USR_Kurz));
    }

    [Fact]
    public async Task Settings_changed_on_the_login_page_are_kept_after_a_restart_and_the_theme_setting_sets_the_theme()
    {
        await TestApp.LoginOnLoginPage();
        var page = await TestApp.ShowLoginPage();
        // Settings rows are found on the login page by grid name and label: stay-in-mask and theme
        // among the company settings, the timeout among the app settings.
        var stayInMask = TestApp.Setting<bool>(page, "GridSettingsMandant", LangRes.SettingStayInEditMask);
        var timeout = TestApp.Setting<int>(page, "GridSettingsApp", LangRes.SettingsTerminalTimeout);
        var theme = TestApp.Setting<int>(page, "GridSettingsMandant", LangRes.Theme);
        var found = (mask: stayInMask.Value, timeout: timeout.Value, theme: theme.Value);
        try
        {
            stayInMask.Value = !found.mask;
            timeout.ValueDropdown = timeout.DropdownSettings.Single(d => d.Name == "30");
            theme.ValueDropdown = theme.DropdownSettings.Single(d => d.Name == LangRes.ThemeDark);
            // The theme applies at once, without waiting for storage.
            Assert.Equal(AppTheme.Dark, Application.Current!.UserAppTheme);
            // The company setting is written to the company's store and the app setting to the
            // app's store; both are polled because the writes happen in the background.
            Assert.True(await TestApp.Eventually(async () => await Mandant.GrundlagenMandant.ReadAsync<bool>(stayInMask.GrundlagenKey) != found.mask
                && await TestApp.Get<IGrundlagen>().ReadAsync<int>(timeout.GrundlagenKey) == 30));

            // Starts a second app instance on a copy of the app data, then reads the copied files
            // directly: the company file named by its pin and the app settings file.
            using var appData = StartTests.CopyOfAppData();
            StartTests.StartApp(appData.Path);
            var database = Path.Combine(appData.Path, "database");
            Assert.NotEqual(found.mask, await new GrundlagenSqLite(Path.Combine(database, "Time2001.db")).ReadAsync<bool>(stayInMask.GrundlagenKey));
            Assert.Equal(30, await new GrundlagenSqLite(Path.Combine(database, "AppSettings.db")).ReadAsync<int>(timeout.GrundlagenKey));
        }
        finally
        {
            (stayInMask.Value, timeout.Value, theme.Value) = found;
        }
    }

    [Fact]
    public async Task The_log_folder_is_shared_and_mailed_and_the_database_folder_shared_zipped()
    {
        await TestApp.LoginOnLoginPage();
        // The info page is opened from the login page and shares the login view model.
        await TestApp.Tap(await TestApp.ShowLoginPage(), "ButtonInfoClicked");
        var info = (ViewModelLogin)(await TestApp.Shown<SettingsInfoPage>()).BindingContext!;
        await info.LogfileShareCommand.ExecuteAsync(null);
        await info.LogfileEmailCommand.ExecuteAsync(null);
        await info.DatabaseShareCommand.ExecuteAsync(null);

        // The last two share requests in order are the log and then the database; the mail must
        // attach the same log file as the first of them.
        var (log, database) = (Share.Default.Requests[^2].File!.FullPath, Share.Default.Requests[^1].File!.FullPath);
        var mail = Email.Default.Composed[^1];
        Assert.Equal([log], mail.Attachments.Select(a => a.FullPath));
        Assert.Equal(["entwicklung@support.example"], mail.To);
        // The subject contains the company pin.
        Assert.Contains("2001", mail.Subject);
        static List<string> Zipped(string zip)
        {
            using var archive = ZipFile.OpenRead(zip);
            return archive.Entries.Select(e => e.FullName).ToList();
        }
        // Both shared files are zip archives: one holds the trace log, the other the company's
        // database file.
        Assert.Contains("PocketTimeTrace.log", Zipped(log));
        Assert.Contains("Time2001.db", Zipped(database));
        // Returns to the main list for the tests that follow.
        await Shell.Current.GoToAsync("//Erfassung");
    }

    [Fact]
    public async Task The_help_route_shows_the_apps_name_and_version()
    {
        // Services is read only for its side effect, before the shell is used.
        _ = TestApp.Services;
        // The current route is kept and restored at the end.
        var found = Shell.Current.CurrentState.ToString();
        await Shell.Current.GoToAsync("//HelpPage");
        var help = await TestApp.Shown<HelpPage>();
        // The help page's labels in order must be exactly the app name and the version string.
        var labels = ((Layout)((ScrollView)help.Content!).Content!).Children.OfType<Label>().Select(l => l.Text);
        Assert.Equal([LangRes.AppNamePocketTime, AppInfo.Current.VersionString], labels);
        await Shell.Current.GoToAsync(found);
    }
}
