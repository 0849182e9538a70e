/*
 * Drives the booking and presence editors through the running app and its test cloud, the way a
 * user would: tapping list entries, answering queued dialogs and navigating back through the
 * shell. Each test logs in with MainPage, clears the day it uses with Clear, and checks results
 * with Rows, which waits until the local rows are synced. OnList switches the main list to a
 * by-day view for the job and restores it afterwards, and WithGroup changes the demo group on the
 * cloud for a job and then restores it. Dialog answers must be queued in PageDialogs.Answers
 * before the action that asks.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PocketTime.Model;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Resources;
using PocketTime.UserInterface;
using static PocketTime.Tests.Jobs.Job;

namespace PocketTime.Tests.Jobs;

/// <summary>The jobs of the editors: editing and deleting a booking, a booking with cost type, cost centre and Faktura,
/// a presence, the quick time selection, and what the group's permissions allow.</summary>
public class EditorTests
{
    static readonly DateTime Today = DateTime.Today, Yesterday = DateTime.Today.AddDays(-1);

    [Fact]
    public async Task Edit_a_booking_save_or_not_on_leaving_and_delete_it_after_the_confirmation()
    {
        var (page, main) = await MainPage();
        // Today is cleared first, so the single booking placed below is the only row that Rows
        // sees.
        await Clear(Today);
        var booking = Booking(Today, 1);
        // The booking arrives as a change from the cloud, as if from another device, and Rows
        // waits until it is stored and synced locally.
        FromCloud(booking);
        await Rows<TypeZErfassungApp>(Today, r => r.Count == 1);
        await OnList(main, ErfassungViews.Erfassung, async () =>
        {
            // Opens the booking from the list and checks that the editor shows its stored times:
            // start at 1 h, end at 1 h plus hours, and editable. It then sets the end to 2:45 and
            // changes the text, so every call leaves unsaved changes for the question asked on
            // leaving.
            async Task<ViewModelEditErfassung> Edit(double hours)
            {
                await TapInList(page, booking.Guid);
                var editor = await Editor();
                Assert.Equal((TimeSpan.FromHours(1), TimeSpan.FromHours(1 + hours), true), (editor.SelectedItem.TimeStart, editor.SelectedItem.TimeEnd, editor.EditModeEnabled));
                editor.SelectedItem.TimeEnd = TimeSpan.FromHours(2.75);
                editor.SelectedItem.Text = "neu";
                return editor;
            }
            // The answer is queued before navigating back because the save question is asked
            // during that navigation; the last dialog must be this question, and the shell must
            // end on the list.
            static async Task Leave(string answer)
            {
                PageDialogs.Answers.Enqueue(answer);
                await Shell.Current.GoToAsync(".."); // back
                Assert.Equal((LangRes.MessageSaveItemOnExit, "//Erfassung"), (PageDialogs.Asked[^1].Title, Shell.Current.CurrentState.ToString()));
            }

            var editor = await Edit(1);
            editor.SelectedItem.TimeEnd = TimeSpan.FromHours(0.5); // before the start: over midnight, to 00:30 of the next day
            // With start 1:00 and end 0:30, the duration wraps past midnight: 24 - 1 + 0.5 = 23.5
            // hours.
            Assert.Equal((TimeSpan.FromHours(0.5), 23.5), (editor.SelectedItem.TimeEnd, editor.SelectedItem.Duration));
            editor.SelectedItem.TimeStart = TimeSpan.FromHours(0.25); // now before the end: the same day again
            // Start 0:15 and end 0:30 give 0.25 hours on the same day.
            Assert.Equal(0.25, editor.SelectedItem.Duration);
            // Answering No discards these edits, so the next Edit(1) must still find the stored
            // end at 2:00.
            await Leave(LangRes.No);
            await Edit(1); // kept
            // Navigations records every shell target; a single //Erfassung shows that saving on
            // leaving navigates back once and not twice.
            Assert.Equal("//Erfassung", await Navigations(async () => // saved on leaving, back once
            {
                await Leave(LangRes.Yes);
                // The saved end of 2:45 minus the start of 1:00 gives 1.75 hours, together with
                // the new text.
                await Rows<TypeZErfassungApp>(Today, r => r is [{ ZER_Std100: 1.75, ZER_Text: "neu" }]);
            }));

            // The stored end is now 1 + 1.75 = 2.75 hours, which Edit(1.75) expects before it sets
            // the same values again.
            editor = await Edit(1.75);
            // Answering false to the delete confirmation keeps the booking and leaves the editor
            // open.
            PageDialogs.Answers.Enqueue(false);
            await editor.DeleteErfassungCommand.ExecuteAsync(null);
            Assert.Equal((LangRes.MessageDeleteEntity, "//Erfassung/EditErfassungPage"), (PageDialogs.Asked[^1].Message, Shell.Current.CurrentState.ToString()));
            Assert.Single(await Rows<TypeZErfassungApp>(Today));
            PageDialogs.Answers.Enqueue(true);
            await editor.DeleteErfassungCommand.ExecuteAsync(null);
            Assert.Equal("//Erfassung", Shell.Current.CurrentState.ToString());
            await Rows<TypeZErfassungApp>(Today, r => r.Count == 0);
            // On the cloud, the deletion shows up as the booking's guid marked deleted, not as a
            // removed row.
            Assert.Contains(TestApp.Cloud.GetRows(Demo), r => r.Dat_Guid == booking.Guid && r.Dat_Geloescht);
        });
    }

    [Fact]
    public async Task New_bookings_of_yesterday_with_cost_type_cost_centre_and_Faktura_on_an_order_and_on_a_project()
    {
        var (_, main) = await MainPage();
        await Clear(Yesterday);
        await OnList(main, ErfassungViews.Erfassung, async () =>
        {
            // Moves the shown day back by one, so the new bookings are made on yesterday.
            await main.DateNavigationCommand.ExecuteAsync("-1");
            // Creates one booking through the editor: it picks the object through the type
            // selection, then the cost type, optionally the cost centre through its tap handler,
            // then the Faktura code, and optionally types the duration. It then saves and returns
            // the new booking's guid.
            async Task<Guid> Book<T>(ObjectType type, string number, string costType, string? costCentre, string faktura, string? hours)
                where T : IAppTypeBase, IObjectSelectionType, new()
            {
                await main.ErfassungCommand.ExecuteAsync(null); // Neu, on the day shown
                var editor = await Editor();
                var page = (EditErfassungPage)Shell.Current.CurrentPage!;
                // A new booking starts on the shown day with a duration of one hour.
                Assert.Equal((DateOnly.FromDateTime(Yesterday), 1.0), (editor.SelectedItem.EntityDate, editor.SelectedItem.Duration));
                await Choose<T>(() => editor.TypSelectCommand.ExecuteAsync(type), number, () => editor.SelectedItem.ObjectPretty.StartsWith(number));
                await Choose<Kostenart>(() => editor.ArtSelectCommand.ExecuteAsync(ObjectType.Kostenart), costType, () => editor.SelectedItem.Kostenart == costType);
                if (costCentre != null)
                    await Choose<Kostenstelle>(() => TestApp.Tap(page, "KostenStelleTap", new TappedEventArgs()), costCentre, () => editor.SelectedItem.Kostenstelle == costCentre);
                editor.FakturaTypes.Single(f => f.Code == faktura).FakturaSelectCommand.Execute(null);
                if (hours != null)
                {
                    // The entry gets focus before its text-changed handler is raised with the old
                    // and new text, as when a user types into it.
                    page.FindByName<Entry>("EntryDuration").Focus();
                    await TestApp.Tap(page, "Entry_TextChanged", new TextChangedEventArgs("1", hours));
                }
                await editor.NewSaveErfassungCommand.ExecuteAsync(null);
                return editor.SelectedItem.Guid;
            }
            var order = await Book<Auftrag>(ObjectType.Auftrag, "A-1001", "REISE", "100", "N", null); // REISE: duration only
            var project = await Book<Projekt>(ObjectType.Projekt, "P-002", "STD", null, "G", "2.5"); // cost centre of the project

            var rows = await Rows<TypeZErfassungApp>(Yesterday, r => r.Count == 2);
            // The cloud holds the same bookings encrypted; each one is decrypted with the demo
            // company's key and deserialized, so local and server rows are checked by one
            // assertion.
            var server = TestApp.Cloud.GetRows(Demo).Where(r => r.Dat_Guid == order || r.Dat_Guid == project)
                .Select(r => JsonConvert.DeserializeObject<TypeZErfassungApp>(TestApp.Cloud.Decrypt(Demo, r.Dat_Value!)!)!);
            foreach (var booked in new[] { rows, server })
                Assert.Equal([(order, 1, 0, "REISE", "100", "N", 1.0), (project, 0, 2, "STD", "200", "G", 2.5)], booked
                    .Select(b => (b.Guid, b.ZER_RKA_ID_A, b.ZER_PRO, b.ZER_ZKA, b.ZER_ZKS, b.Verrechnen, b.ZER_Std100)).OrderBy(b => b.ZER_Std100));
        });
        // Yesterday is cleared again, so later tests do not find these bookings.
        await Clear(Yesterday);
    }

    [Fact]
    public async Task A_new_back_dated_presence_with_its_end_changed_a_duration_typed_and_its_deletion_confirmed()
    {
        var (page, main) = await MainPage();
        await Clear(Yesterday);
        await OnList(main, ErfassungViews.Presence, async () =>
        {
            // Waits for the presence editor and for its team list, which the editor fills last, so
            // its other fields are set by then.
            static async Task<(EditPresencePage, ViewModelEditPraesenz)> PresenceEditor()
            {
                var page = await TestApp.Shown<EditPresencePage>();
                var editor = (ViewModelEditPraesenz)page.BindingContext!;
                await Until(() => editor.TeamMembers.Any()); // set last
                return (page, editor);
            }
            await main.DateNavigationCommand.ExecuteAsync("-1");
            await main.PresenceCommand.ExecuteAsync(null); // on a past day: a new presence of an hour in the editor
            var (editorPage, editor) = await PresenceEditor();
            // A new presence ends one hour after its start; TimeOnly.AddHours wraps past midnight,
            // so a start of 23:30 expects an end of 0:30.
            Assert.Equal((DateOnly.FromDateTime(Yesterday), TimeOnly.FromTimeSpan(editor.SelectedItem.TimeStart!.Value).AddHours(1).ToTimeSpan()), (editor.SelectedItem.EntityDate, editor.SelectedItem.TimeEnd)); // past midnight: the time of the next day
            editor.SelectedItem.TimeStart = TimeSpan.FromHours(8);
            editor.SelectedItem.TimeEnd = TimeSpan.FromHours(10);
            // 8:00 to 10:00 gives 2.0 hours.
            Assert.Equal(2.0, editor.SelectedItem.Duration);
            editorPage.FindByName<Entry>("EntryDuration").Focus();
            // Typing 1.5 as the duration moves the end and keeps the start: 8:00 + 1.5 h = 9:30.
            await TestApp.Tap(editorPage, "Entry_TextChanged", new TextChangedEventArgs("2", "1.5"));
            Assert.Equal(TimeSpan.FromHours(9.5), editor.SelectedItem.TimeEnd);
            await editor.SavePresenceCommand.ExecuteAsync(null);
            var presence = (await Rows<TypeZPraesenzzeitApp>(Yesterday, r => r.Count == 1)).Single();
            // The stored times are the day plus the hours: 8:00 to 9:30 yesterday, 1.5 hours.
            Assert.Equal((Yesterday.AddHours(8), Yesterday.AddHours(9.5), 1.5), (presence.ZPZ_Von, presence.ZPZ_Bis, presence.ZPZ_Std100));

            await TapInList(page, presence.Guid); // its end changed, saved on the question when leaving: on its own day, back once
            (_, editor) = await PresenceEditor();
            editor.SelectedItem.TimeEnd = TimeSpan.FromHours(10);
            // Yes is queued before going back, and the row is awaited inside Navigations, so every
            // navigation caused by the save is recorded.
            var navigations = await Navigations(async () =>
            {
                PageDialogs.Answers.Enqueue(LangRes.Yes);
                await Shell.Current.GoToAsync(".."); // back
                presence = (await Rows<TypeZPraesenzzeitApp>(Yesterday, r => r is [{ ZPZ_Std100: 2.0 }])).Single();
            });
            // The start stays at 8:00, the end moves to 10:00, the presence stays on yesterday,
            // and the shell navigated once, to the list.
            Assert.Equal((Yesterday.AddHours(8), Yesterday.AddHours(10), "//Erfassung"), (presence.ZPZ_Von, presence.ZPZ_Bis, navigations));

            await TapInList(page, presence.Guid);
            (_, editor) = await PresenceEditor();
            // False comes first, so the presence must remain; then true deletes it and returns to
            // the list.
            PageDialogs.Answers.Enqueue(false);
            await editor.DeletePresenceCommand.ExecuteAsync(null);
            Assert.Equal(LangRes.MessageDeleteEntity, PageDialogs.Asked[^1].Message);
            Assert.Single(await Rows<TypeZPraesenzzeitApp>(Yesterday));
            PageDialogs.Answers.Enqueue(true);
            await editor.DeletePresenceCommand.ExecuteAsync(null);
            await Rows<TypeZPraesenzzeitApp>(Yesterday, r => r.Count == 0);
            Assert.Equal("//Erfassung", Shell.Current.CurrentState.ToString());
        });
    }

    [Fact]
    public async Task The_quick_time_selection_offers_the_groups_hours_and_minute_steps_cancel_keeps_the_time_a_choice_sets_it()
    {
        var (_, main) = await MainPage();
        await Clear(Today);
        await main.ErfassungCommand.ExecuteAsync(null); // Neu
        var editor = await Editor();
        var page = (EditErfassungPage)Shell.Current.CurrentPage!;
        // The new booking's start, to compare after the popup is cancelled.
        var start = editor.SelectedItem.TimeStart;
        // The start's quick-selection label must be visible, since the popup is opened through
        // that label's tap handler.
        Assert.True(editor.ShowLabelFastSelectionVon);
        async Task<(PopupTimeSelection, ViewModelTimeSelection)> TapStart()
        {
            await TestApp.Tap(page, "LabelTimeStartTapped", new TappedEventArgs());
            // Exactly one time popup must be open; Single fails if an earlier popup was left open.
            var popup = PopupExtensions.OpenPopups.OfType<PopupTimeSelection>().Single();
            return (popup, (ViewModelTimeSelection)popup.BindingContext!);
        }

        var (popup, times) = await TapStart();
        // Range(6, 15) yields 6 to 20, the group's hours; display strings are trimmed before
        // comparing.
        Assert.Equal(Enumerable.Range(6, 15).Select(h => $"{h}"), times.HoursToDisplay.Select(h => h.DisplayString.Trim())); // the group's 6 to 20
        Assert.Equal(["0", "15", "30", "45"], times.MinutesToDisplay.Select(m => m.DisplayString.Trim())); // rounding 15
        await TestApp.Tap(popup, "ButtonCancelClicked");
        // The short delay lets the popup finish closing before the check that the start is
        // unchanged.
        await Task.Delay(200);
        Assert.Equal(start, editor.SelectedItem.TimeStart);

        (popup, times) = await TapStart();
        // Picks hour 8 and then minute 30 through the popup's selection handlers; after the
        // minute, the start is set and the popup closes, as the next two lines check.
        await TestApp.Tap(popup, "HoursSelectionChanged", new SelectionChangedEventArgs([], [times.HoursToDisplay.Single(h => h.DisplayString.Trim() == "8")]));
        await TestApp.Tap(popup, "MinutesSelectionChanged", new SelectionChangedEventArgs([], [times.MinutesToDisplay.Single(m => m.DisplayString.Trim() == "30")]));
        await Until(() => editor.SelectedItem.TimeStart == new TimeSpan(8, 30, 0));
        Assert.DoesNotContain(popup, PopupExtensions.OpenPopups);
        // No to the save question on leaving discards the new booking, so no row is written for
        // today.
        PageDialogs.Answers.Enqueue(LangRes.No);
        await Shell.Current.GoToAsync("..");
        Assert.Empty(await Rows<TypeZErfassungApp>(Today));
    }

    /// <summary>Changes the demo user's group on the server for the job, as the back office does, and puts it back.</summary>
    static async Task WithGroup(string change, Func<ActiveUserPermissions, bool> applied, Func<Task> job)
    {
        // The same permissions object is checked throughout, so applied sees the change once the
        // app has taken over the synced group.
        var permissions = TestApp.Get<ActiveUserPermissions>();
        // Group 1's row on the cloud; its value is encrypted JSON.
        var group = TestApp.Cloud.GetRows(Demo).Single(r => r.Dat_Typ == "PT2_Gruppen" && r.Dat_Key == "1");
        var original = TestApp.Cloud.Decrypt(Demo, group.Dat_Value!)!;
        var changed = JObject.Parse(original);
        // Merge lays only the changed fields over the original group, so all other fields stay as
        // the server had them.
        changed.Merge(JObject.Parse(change));
        TestApp.Cloud.AddEntity(Demo, "PT2_Gruppen", changed.ToString());
        // Waits until the app has applied the change; the change text labels the failure if it
        // never does.
        await Until(() => applied(permissions), change);
        try { await job(); }
        finally
        {
            // Restores the original even when the job fails, then waits until the permission no
            // longer holds, so the next step starts with the group as it was.
            TestApp.Cloud.AddEntity(Demo, "PT2_Gruppen", original);
            await Until(() => !applied(permissions), original);
        }
    }

    [Fact]
    public async Task A_booking_lock_or_too_few_changeable_days_make_an_old_booking_read_only_a_read_only_group_books_nothing()
    {
        var (page, main) = await MainPage();
        await Clear(Yesterday);
        // A booking from 1:00 to 2:00 yesterday with the text alt.
        var booking = Booking(Yesterday, 1);
        FromCloud(booking);
        await Rows<TypeZErfassungApp>(Yesterday, r => r.Count == 1);
        await OnList(main, ErfassungViews.Erfassung, async () =>
        {
            await main.DateNavigationCommand.ExecuteAsync("-1");
            // Two separate ways to lock yesterday: a booking lock set to yesterday, and zero
            // changeable days; each is applied on its own and undone before the next.
            foreach (var change in new[] { $"{{'BER_Buchungssperre': '{Yesterday:s}'}}", "{'BER_TageVeraenderbar': 0}" })
                await WithGroup(change, p => !p.UserIsAllowedToEditThisDate(DateOnly.FromDateTime(Yesterday), out _), async () =>
                {
                    await TapInList(page, booking.Guid);
                    var editor = await Editor();
                    // Opened read-only; saving only answers with the not-in-edit-mode message.
                    Assert.False(editor.EditModeEnabled);
                    await editor.NewSaveErfassungCommand.ExecuteAsync(null);
                    Assert.Equal(LangRes.MessageNotInEditMode, PageDialogs.Asked[^1].Message);
                    await Shell.Current.GoToAsync("..");
                });
            // The text is still alt, so neither locked editor saved anything.
            Assert.Equal("alt", (await Rows<TypeZErfassungApp>(Yesterday)).Single().ZER_Text);

            // With a view-only group the new-booking button is hidden, and both a keyboard new
            // booking and a tap on the list entry answer no permission without leaving the list.
            await WithGroup("{'BER_ZERnurAnsicht': 1}", p => p.ZerNurAnsicht, async () =>
            {
                Assert.False(main.ErfassungButtonVisible);
                foreach (var tap in new Func<Task>[] { () => TestApp.Tap(page, "KeyboardNewErfassung"), () => TapInList(page, booking.Guid) })
                {
                    // Dialogs are counted before the tap, so only messages asked after it are
                    // searched.
                    var asked = PageDialogs.Asked.Count;
                    await tap();
                    await Until(() => PageDialogs.Asked.Skip(asked).Any(d => d.Message == LangRes.MessageNoPermission));
                    Assert.Equal("//Erfassung", Shell.Current.CurrentState.ToString());
                }
            });

            await TapInList(page, booking.Guid); // the group as it was: the old booking is edited and keeps its day
            var editor = await Editor();
            editor.SelectedItem.TimeEnd = TimeSpan.FromHours(3);
            await editor.NewSaveErfassungCommand.ExecuteAsync(null);
            // The new end of 3:00 with the start at 1:00 gives 2 hours, and both times stay on
            // yesterday.
            await Rows<TypeZErfassungApp>(Yesterday, r => r is [{ ZER_Std100: 2.0 } b] && (b.ZER_Von, b.ZER_Bis) == (Yesterday.AddHours(1), Yesterday.AddHours(3)));
        });
        await Clear(Yesterday);
    }
}
