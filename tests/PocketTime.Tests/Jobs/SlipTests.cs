/*
 * Repeats single steps of the app's jobs through its real pages and view models, each ending in an
 * assertion on the stored data or on what a page binds. The tests share one logged-in app, so a
 * test that changes a setting, a view or the login puts it back in a finally block. Dialog answers
 * and picked photos are queued before the step that asks for them. OpenBookingEditor is the common
 * way into the booking editor.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using PocketTime.Tests.Start;
using PocketTime.Tests.Sync;
using PocketTime.UserInterface;

namespace PocketTime.Tests.Jobs;

/// <summary>Slips seen when running the jobs (issue 10), each through the app's own pages.</summary>
public class SlipTests
{
    /// <summary>The booking editor as the main page's "Erfassung" button opens it: a new booking, or the running one.</summary>
    static async Task<ViewModelEditErfassung> OpenBookingEditor(ErfassungPage main)
    {
        // Runs the main page's booking command, then takes the editor from whichever
        // EditErfassungPage is shown. Waiting for ViewIsActive keeps callers from reading
        // SelectedItem before the editor is active.
        await ((ViewModelErfassungPage)main.BindingContext!).ErfassungCommand.ExecuteAsync(null);
        var editor = (ViewModelEditErfassung)(await TestApp.Shown<EditErfassungPage>()).BindingContext!;
        await Job.Until(() => editor.ViewIsActive);
        return editor;
    }

    [Fact]
    public async Task Forward_in_the_month_view_moves_by_a_month()
    {
        var main = await TestApp.LoginOnLoginPage();
        var (page, list) = ((ViewModelErfassungPage)main.BindingContext!, TestApp.Get<ViewModelErfassungList>());
        // Remembered so that the finally block can restore the list view, filter and grouping.
        var (view, filter, grouping) = (list.CurrentView, list.CurrentTimeFilterErfassung, list.CurrentGrouping);
        // The filter button asks through a dialog; the queued answer picks the month range.
        PageDialogs.Answers.Enqueue(LangRes.ViewErfassungMonth);
        await TestApp.Tap(main, "ButtonTimeFilterClicked");
        try
        {
            await Job.Until(() => list.CurrentTimeFilter == ErfassungTimeFilters.Month);
            // Starts from today, so the three steps forward cross whichever month ends follow.
            await page.DateNavigationCommand.ExecuteAsync("0");
            for (var i = 0; i < 3; i++)
            {
                // The expected date is taken before each step. For example, from 31 January
                // AddMonths(1) gives the last day of February, and the step must land exactly
                // there.
                var nextMonth = list.SelectedDate.AddMonths(1);
                await page.DateNavigationCommand.ExecuteAsync("1");
                Assert.Equal(nextMonth, list.SelectedDate);
            }
        }
        finally
        {
            await page.DateNavigationCommand.ExecuteAsync("0");
            // Filter and grouping are restored on the booking view first, then the remembered view
            // is switched back.
            await list.SwitchErfassungView(ErfassungViews.Erfassung, filter, grouping);
            await list.SwitchErfassungView(view);
        }
    }

    [Fact]
    public async Task The_object_selection_lists_as_many_objects_as_the_initial_load_setting_says()
    {
        await TestApp.LoginOnLoginPage();
        // All 123 projects must be stored first, so that a list of 10 can only come from the
        // setting and not from a short store.
        Assert.True(await TestApp.Eventually(async () => await CloudSyncTests.Local.Query<Projekt>().CountAsync() == 123));
        // Looks the setting up on the login page's company settings grid by its label.
        var initialLoad = TestApp.Setting<int>(await TestApp.ShowLoginPage(), "GridSettingsMandant", LangRes.SettingObjectSelectionInitialLoad);
        var before = initialLoad.Value;
        initialLoad.Value = 10;
        try
        {
            // Waits until the new value is stored under the setting's key, read with 0 as the
            // default, before the selection is opened.
            Assert.True(await TestApp.Eventually(async () =>
                await TestApp.Get<IMandant>().GrundlagenMandant!.ReadAsync(initialLoad.GrundlagenKey, 0, true) == 10));
            await Shell.Current.GoToAsync("//Erfassung");
            var editor = await OpenBookingEditor(await TestApp.Shown<ErfassungPage>());
            await editor.TypSelectCommand.ExecuteAsync(ObjectType.Projekt);
            var projects = (ViewModelObjectSelection<Projekt>)(await TestApp.Shown<ObjectSelectionPage>()).BindingContext!;
            // The current object count is passed as the message, so a failed wait shows how many
            // objects were listed.
            await Job.Until(() => projects.Objects.Count == 10, $"{projects.Objects.Count}");
        }
        finally
        {
            initialLoad.Value = before;
            await Shell.Current.GoToAsync("//Erfassung");
        }
    }

    [Fact]
    public async Task Deleting_another_company_keeps_the_current_one_for_the_next_start()
    {
        await TestApp.LoginOnLoginPage();
        var appSettings = TestApp.Get<IAppSettings>();
        // Adds a second company, 3001, with a remembered user, alongside the company the login
        // uses.
        await appSettings.SaveMandant(new MandantLogin { MandantId = 3001, MandantPin = 3001, MandantFirma = "Muster GmbH" });
        await appSettings.RememberLastUser(new UserLogin { MandantId = 3001, UserKurz = "muster" }, 3001);
        var page = await TestApp.ShowLoginPage();
        var login = (ViewModelLogin)page.BindingContext!;

        await TestApp.Tap(page, "ButtonMandantSelectionClicked");
        // The popup must be open and must list company 3001 before the delete command can be given
        // its user's Id.
        await Job.Until(() => PopupExtensions.OpenPopups.OfType<MandantSelectionPopup>().Any()
            && login.MandantWithUser.Any(m => m.Mandant.MandantId == 3001));
        // Queued before the command because the delete asks for confirmation.
        PageDialogs.Answers.Enqueue(true); // delete? yes
        await login.DeleteMandantCommand.ExecuteAsync(login.MandantWithUser.Single(m => m.Mandant.MandantId == 3001).User.Id);
        PopupExtensions.OpenPopups.OfType<MandantSelectionPopup>().Single().Close();

        Assert.DoesNotContain(await appSettings.GetMandanten(), m => m.MandantId == 3001);
        // A fresh start on a copy of the app data must open the main page, so the company logged
        // in before is still the one remembered. The copy is disposed at the end of the test.
        using var appData = StartTests.CopyOfAppData();
        Assert.Contains("page: ErfassungPage", StartTests.StartApp(appData.Path));
    }

    [Fact]
    public async Task A_wrong_company_password_is_told_to_check_PIN_and_password()
    {
        var login = TestApp.Get<ViewModelLogin>();
        var page = await TestApp.ShowLoginPage();
        (login.MandantPin, login.MandantPassword, login.CryptoKey) = ("2001", "wrong", "demo123");
        try
        {
            await TestApp.Tap(page, "OnButtonUserLoginClick");
            await Job.Until(() => login.ErrorText != "");
            Assert.Contains("PIN und Passwort prüfen", login.ErrorText);
        }
        finally
        {
            // Logs in again so that later tests find the app logged in, whatever state the failed
            // login left.
            await TestApp.LoginOnLoginPage();
        }
    }

    [Fact]
    public async Task A_photo_taken_from_a_saved_booking_is_stored_with_it()
    {
        var main = await TestApp.LoginOnLoginPage();
        var editor = await OpenBookingEditor(main);
        // Photos are offered only once the booking is saved.
        Assert.False(editor.PicturesVisible); // a new booking: photos once it is saved
        await editor.NewSaveErfassungCommand.ExecuteAsync(null);
        var booking = editor.SelectedItem.Guid;
        await Job.Rows<TypeZErfassungApp>(DateTime.Today, rows => rows.Any(r => r.Guid == booking)); // synced: its deletion goes to the cloud too
        // The saved booking has no end, so it becomes today's open entity, which the main page's
        // button opens next.
        await Job.Until(() => TestApp.Get<ViewModelErfassungToday>().GetOpenEntity()?.Guid == booking);

        editor = await OpenBookingEditor(await TestApp.Shown<ErfassungPage>());
        Assert.Equal(booking, editor.SelectedItem.Guid);
        Assert.True(editor.PicturesVisible); // demo group: photos on, resized to 1600 px
        await editor.PicturesCommand.ExecuteAsync(null);
        var pictures = (ViewModelPictures)(await TestApp.Shown<PicturePage>()).BindingContext!;
        var photo = Path.Combine(Path.GetTempPath(), $"{booking}.jpg");
        // 5000 bytes cycling 0 to 255, because the byte cast wraps 256 to 0. This is not image
        // data; the byte comparison below depends on the file being stored unchanged.
        await File.WriteAllBytesAsync(photo, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
        // The queued path is what the picture command receives as the photo taken.
        MediaPicker.Photos.Enqueue(photo);
        await pictures.TakePictureCommand.ExecuteAsync(null);

        // Exactly one file row must point at the booking through ZER_Guid.
        var stored = Assert.Single(await CloudSyncTests.Local.Select<Dateien>("ZER_Guid=?", null, booking));
        // System.Drawing runs only on Windows: here ImageResize throws and the picture is stored as taken
        Assert.Equal(await File.ReadAllBytesAsync(photo), await File.ReadAllBytesAsync(Path.Combine(Constants.PicturePath, stored.DAT_FileName)));
        File.Delete(photo);

        await pictures.ViewToggleCommand.ExecuteAsync(null);
        PageDialogs.Answers.Enqueue(true); // delete the booking? yes
        await editor.DeleteErfassungCommand.ExecuteAsync(null);
        await TestApp.Shown<ErfassungPage>();
        // The booking's row must be gone from today's rows.
        await Job.Rows<TypeZErfassungApp>(DateTime.Today, rows => rows.All(r => r.Guid != booking));
    }
}
