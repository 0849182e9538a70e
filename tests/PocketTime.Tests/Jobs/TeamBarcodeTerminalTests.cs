/*
 * Drives team selection, barcode input and the terminal login through the pages on screen, calling
 * their event handlers by name and their commands directly. Another user's data reaches the local
 * store as an encrypted cloud change for company Demo. Results are read back from the local store,
 * the shown toasts and the asked dialogs. Counts of toasts and dialogs are taken before a step so
 * that only entries added after it are checked. Settings and team choices a test changes are put
 * back in finally blocks.
 */
using BarcodeScanning;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using PocketTime.Tests.Sync;
using PocketTime.UserInterface;
using TalriTia.DateTimeHelper;

namespace PocketTime.Tests.Jobs;

/// <summary>The jobs of the main page's team, barcode and terminal functions.</summary>
public class TeamBarcodeTerminalTests
{
    /// <summary>
    /// The company id under which the cloud changes below are filed.
    /// </summary>
    const int Demo = 2001;

    static async Task ChooseOnTeamPage(string colleague)
    {
        await Shell.Current.GoToAsync("//TeamSelection");
        var team = (ViewModelTeamSelection)(await TestApp.Shown<TeamSelectionPage>()).BindingContext!;
        // The colleague must be listed before the complete lists are compared.
        await Job.Until(() => team.TeamMembersLight.Any(u => u.UserName == colleague));
        string Names() => string.Join(", ", team.TeamMembersLight.Concat(team.TeamMembersErfassung).Select(u => u.UserName));
        // Both lists are joined, so the expected string holds each name twice. The second argument
        // is the message shown if the wait fails.
        await Job.Until(() => Names() == "Anna Muster, Demo User, Anna Muster, Demo User", Names()); // both lists, alphabetical
        team.SelectedUser = team.TeamMembersLight.Single(u => u.UserName == colleague);
        await team.SelectionTeamLightChangedCommand.ExecuteAsync(null);
        // Choosing a member leads back to the main page.
        await TestApp.Shown<ErfassungPage>();
    }

    [Fact]
    public async Task A_colleague_chosen_on_the_team_page_has_the_list_and_totals_and_a_team_booking_saves_a_copy_per_member()
    {
        var main = (ViewModelErfassungPage)(await TestApp.LoginOnLoginPage()).BindingContext!;
        var yesterday = DateTime.Today.AddDays(-1);
        // A presence row of user 2 for yesterday from 7 to 9 o'clock, worth 2 hours, created only
        // in the cloud.
        var annas = new TypeZPraesenzzeitApp { Guid = Guid.NewGuid(), ZPZ_LPE_ID = 2, ZPZ_Datum = yesterday, ZPZ_Von = yesterday.AddHours(7), ZPZ_Bis = yesterday.AddHours(9), ZPZ_Std100 = 2 };
        // Serialized to JSON and encrypted for company Demo as a change of the PT2_Praesenz table.
        TestApp.Cloud.AddChange(Demo, "PT2_Praesenz", annas.Guid, TestApp.Cloud.Encrypt(Demo, JsonConvert.SerializeObject(annas)));
        Assert.True(await TestApp.Eventually(async () => await CloudSyncTests.Local.SelectSingle<TypeZPraesenzzeitApp>(annas.Guid) != null));
        var list = TestApp.Get<ViewModelErfassungList>();
        // The Guids of every row in every group of the list, flattened in display order.
        IEnumerable<Guid> Listed() => list.EntitiesExpandable.SelectMany(g => g.Children!).Select(c => c.Guid);
        await Job.OnList(main, ErfassungViews.Presence, async () =>
        {
            // Moves to yesterday, the day Anna's row lies on.
            await main.DateNavigationCommand.ExecuteAsync("-1");
            try
            {
                await ChooseOnTeamPage("Anna Muster");
                // With Anna chosen, the list holds her row alone, and the range total is her 2
                // hours in the app's format.
                await Job.Until(() => Listed().SequenceEqual([annas.Guid]));
                Assert.Equal(TimeSpan.FromHours(2).FormatAsDecimal(LangRes.DimensionHoursShort), main.StringPresenceInTimeRange);
            }
            finally
            {
                // Switches back to the demo user even if the checks above fail.
                await ChooseOnTeamPage("Demo User");
            }
        });

        await main.ErfassungCommand.ExecuteAsync(null);
        var editorPage = await TestApp.Shown<EditErfassungPage>();
        var editor = (ViewModelEditErfassung)editorPage.BindingContext!;
        // The team button is tapped only once edit mode is on and the editor has team members
        // loaded.
        await Job.Until(() => editor.EditModeEnabled && editor.TeamMembers.Any());
        await TestApp.Tap(editorPage, "ButtonTeamClicked");
        PopupTeamSelection? popup = null;
        // The popup is assigned inside the check, so the instance found is kept once it opens.
        await Job.Until(() => (popup = PopupExtensions.OpenPopups.OfType<PopupTeamSelection>().SingleOrDefault()) != null);
        // Selects every member the popup lists.
        foreach (var member in popup!.TeamSelections)
            member.UserSelected = true;
        await TestApp.Tap(popup, "ButtonOkClicked");
        await Job.Until(() => editor.ShowTeamString);
        editor.SelectedItem.TimeEnd = editor.SelectedItem.TimeStart; // ended, so that no booking stays open
        await editor.NewSaveErfassungCommand.ExecuteAsync(null);

        // Each member's copy carries the same team Guid, which is how all the copies are found.
        var team = editor.SelectedItem.TeamGuid;
        var copies = await CloudSyncTests.Local.Query<TypeZErfassungApp>().Where(e => e.PT2_Team == team).ToListAsync();
        // One copy per member: ZER_LPE 1 and 2, each with its own Guid.
        Assert.Equal([1, 2], copies.Select(c => c.ZER_LPE).Order());
        Assert.Equal(2, copies.Select(c => c.Guid).Distinct().Count());
        await TestApp.Shown<ErfassungPage>();
    }

    [Fact]
    public async Task Barcodes_typed_into_the_main_page_and_detected_on_the_scan_page_do_their_job_and_invalid_ones_are_refused()
    {
        var mainPage = await TestApp.LoginOnLoginPage();
        var main = (ViewModelErfassungPage)mainPage.BindingContext!;
        var wedge = mainPage.FindByName<Editor>("EditorBarcode");
        // Types like a keyboard-wedge scanner. Each character and a final carriage return are
        // appended one at a time, and the page's TextChanged handler is called with the old and
        // new text each time.
        async Task Type(string code)
        {
            foreach (var c in code + "\r")
            {
                var before = wedge.Text;
                wedge.Text += c;
                await TestApp.Tap(mainPage, "EditoBarcode_TextChanged", new TextChangedEventArgs(before, wedge.Text));
            }
            // An empty field is taken as the sign that the code was handled.
            await Job.Until(() => wedge.Text == "");
        }

        // "$P-001" must open the booking editor with project 1 chosen.
        await Type("$P-001");
        var editor = (ViewModelEditErfassung)(await TestApp.Shown<EditErfassungPage>()).BindingContext!;
        await Job.Until(() => editor.SelectedItem.PRO_ID == 1);
        await editor.NewSaveErfassungCommand.ExecuteAsync(null);
        await TestApp.Shown<ErfassungPage>();
        // ENDE must end the booking just saved, giving its row a ZER_Bis.
        await Type("ENDE");
        Assert.True(await TestApp.Eventually(async () => (await CloudSyncTests.Local.SelectSingle<TypeZErfassungApp>(editor.SelectedItem.DbItem.Guid))?.ZER_Bis != null));

        // KOMMT clocks in, and PAUSE then shows Kommen again. GEHT during the pause is refused
        // with a toast, a second PAUSE resumes, and GEHT clocks out.
        await Type("KOMMT");
        await Job.Until(() => main.PresenceButtonText == LangRes.Gehen);
        await Type("PAUSE");
        await Job.Until(() => main.PauseIsActive && main.PresenceButtonText == LangRes.Kommen);
        // Counted before the refused step, so that only toasts and dialogs shown afterwards are
        // searched.
        var (toasts, asked) = (Toast.Shown.Count, PageDialogs.Asked.Count);
        await Type("GEHT");
        await Job.Until(() => Toast.Shown.Skip(toasts).Contains(LangRes.AlertBarcodeCommandNotAllowed));
        await Type("PAUSE");
        await Job.Until(() => !main.PauseIsActive && main.PresenceButtonText == LangRes.Gehen);
        await Type("GEHT");
        await Job.Until(() => main.PresenceButtonText == LangRes.Kommen);
        await Type("hello");
        // An unknown code is answered with a dialog rather than a toast.
        Assert.Contains(PageDialogs.Asked.Skip(asked), d => d.Message == LangRes.AlertBarcodeInvalid);

        await Shell.Current.GoToAsync("//BarcodeScan");
        var scan = await TestApp.Shown<BarcodeScanPage>();
        // One detected frame holds an invalid code and a valid one. The valid code must still open
        // the editor with project 2, and no invalid message naming both codes may appear.
        await TestApp.Tap(scan, "CameraView_OnDetectionFinished", new OnDetectionFinishedEventArg { BarcodeResults = [new() { RawValue = "hello" }, new() { RawValue = "$P-002" }] });
        editor = (ViewModelEditErfassung)(await TestApp.Shown<EditErfassungPage>()).BindingContext!;
        await Job.Until(() => editor.SelectedItem.PRO_ID == 2);
        Assert.DoesNotContain($"{LangRes.AlertBarcodeInvalid}: hello; $P-002", Toast.Shown.Skip(toasts)); // a code of the frame was handled
        await Shell.Current.GoToAsync("//Erfassung");
    }

    [Fact]
    public async Task On_the_terminal_a_personnel_number_and_password_log_in_and_the_terminal_locks_again_after_the_timeout()
    {
        await TestApp.LoginOnLoginPage();
        var terminalActive = TestApp.Setting<bool>(await TestApp.ShowLoginPage(), "GridSettingsApp", LangRes.SettingsTerminalActive);
        terminalActive.Value = true;
        try
        {
            await Shell.Current.GoToAsync("//Terminal");
            var terminal = (TerminalViewModel)(await TestApp.Shown<Terminal>()).BindingContext!;
            // The login command runs twice: first with the number alone, then with the password
            // set.
            async Task Enter(string number, string password)
            {
                terminal.PersonalNummer = number;
                await terminal.LoginCommand.ExecuteAsync(null);
                terminal.UserPassword = password;
                await terminal.LoginCommand.ExecuteAsync(null);
            }

            // An unknown number is refused with the user-not-found text.
            await Enter("99", "");
            Assert.Equal(LangRes.TerminalMessageUserNotFound, terminal.ErrorText);
            await Enter("2", "wrong");
            Assert.Equal(LangRes.LoginUserErrorPasswordWrong, terminal.ErrorText);
            // A wrong password keeps the terminal on screen.
            Assert.IsType<Terminal>(Shell.Current.CurrentPage);
            var toasts = Toast.Shown.Count;
            // Personnel number 2 with the password anna logs in user anna and greets her by name.
            await Enter("2", "anna");
            await TestApp.Shown<ErfassungPage>();
            Assert.Equal("anna", TestApp.Get<IMandant>().LoggedInUser?.USR_Kurz);
            Assert.Contains($"{LangRes.Welcome} Anna Muster", Toast.Shown.Skip(toasts));

            // The terminal must come back by itself once its timeout passes while the main page is
            // shown.
            await TestApp.Shown<Terminal>(); // the terminal timeout passed on the main page
            await Enter("1", "demo");
            await TestApp.Shown<ErfassungPage>();
        }
        finally
        {
            // The setting is switched off from the login page, and then the user it logged out
            // logs in again.
            await TestApp.ShowLoginPage();
            terminalActive.Value = false;
            await Shell.Current.GoToAsync("//Erfassung"); // switching the terminal off logs its user out
            await TestApp.LoginOnLoginPage();
        }
    }
}
