/*
 * Drives the main page's view models and commands end to end, checking the stored rows and the
 * texts the page binds after each step. Every test first awaits MainPage, then
 * Clear(DateTime.Today) so that no earlier row of today is counted, and clears today again at the
 * end. Stored rows are read back with Rows and the displayed strings are compared through Until.
 * Rows of other devices are fed in with FromCloud, and the list checks run inside OnList with a
 * chosen view.
 */
using Microsoft.Maui.Controls;
using PocketTime.Model;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Resources;
using PocketTime.UserInterface;
using TalriTia.DateTimeHelper;
using static PocketTime.Tests.Jobs.Job;

namespace PocketTime.Tests.Jobs;

/// <summary>The jobs of the main page: clocking in and out, starting and pausing a booking, today's totals, the list.</summary>
public class MainScreenTests
{
    [Fact]
    public async Task Clock_in_pause_resume_and_clock_out()
    {
        // The page itself is discarded: every step goes through the view model's commands.
        var (_, main) = await MainPage();
        var overview = TestApp.Get<ViewModelOverview>();
        await Clear(DateTime.Today);
        // Starting state after the clear: the presence button offers Kommen and the status reads
        // clocked out.
        await Until(() => (main.PresenceButtonText, overview.StringPresenceStatus) == (LangRes.Kommen, "T Ausgestempelt"));

        await main.PresenceCommand.ExecuteAsync(null); // Kommen
        // Clocking in must leave exactly one row with a start and no end. Its Guid tells this
        // first row apart from the one the ended pause adds later.
        var first = (await Rows<TypeZPraesenzzeitApp>(DateTime.Today, r => r is [{ ZPZ_Von: not null, ZPZ_Bis: null }])).Single().Guid;
        await Until(() => main.PresenceButtonText == LangRes.Gehen && overview.StringPresenceStatus.StartsWith("T Eingestempelt seit"));

        // Pausing ends the open presence row by setting ZPZ_Bis, so the status goes back to
        // clocked out while the pause button offers to end the pause.
        await main.PauseCommand.ExecuteAsync(null);
        await Rows<TypeZPraesenzzeitApp>(DateTime.Today, r => r is [{ ZPZ_Bis: not null }]);
        await Until(() => main.PauseButtonText == LangRes.PauseEnd && overview.StringPresenceStatus == "T Ausgestempelt");

        await main.PauseCommand.ExecuteAsync(null); // Pause beenden
        // Ending the pause opens a second row rather than reopening the first: there are two rows,
        // and only the new one has no end.
        await Rows<TypeZPraesenzzeitApp>(DateTime.Today, r => r.Count == 2 && r.Single(p => p.Guid != first).ZPZ_Bis == null);
        await Until(() => main.PauseButtonText == LangRes.PauseStart && main.PresenceButtonText == LangRes.Gehen);

        await main.PresenceCommand.ExecuteAsync(null); // Gehen
        var rows = await Rows<TypeZPraesenzzeitApp>(DateTime.Today, r => r.Count == 2 && r.All(p => p.ZPZ_Bis != null));
        // Today's total shown must equal the sum of ZPZ_Std100 of both closed rows, formatted as
        // decimal hours, so the time spent in the pause is not counted.
        var total = TimeSpan.FromHours(rows.Sum(p => p.ZPZ_Std100)).FormatAsDecimal(LangRes.DimensionHoursShort);
        await Until(() => (main.PresenceButtonText, overview.StringPresenceStatus, overview.StringPresenceToday) == (LangRes.Kommen, "T Ausgestempelt", total));
        await Clear(DateTime.Today);
    }

    [Fact]
    public async Task Start_a_booking_on_a_project_pause_it_and_resume_it_on_the_same_project()
    {
        var (_, main) = await MainPage();
        await Clear(DateTime.Today);

        await main.ErfassungCommand.ExecuteAsync(null); // Neu
        var editor = await Editor();
        Assert.Equal((DateOnly.FromDateTime(DateTime.Today), true, false), (editor.SelectedItem.EntityDate, editor.IsNewItem, editor.SelectedItem.HasEnd));
        // Allows up to 8 minutes either way between the start and the current time of day.
        Assert.InRange((editor.SelectedItem.TimeStart!.Value - DateTime.Now.TimeOfDay).TotalMinutes, -8, 8); // now, rounded
        // Picks project P-001 through the object selection and goes on once PRO_ID is 1.
        await Choose<Projekt>(() => editor.TypSelectCommand.ExecuteAsync(ObjectType.Projekt), "P-001", () => editor.SelectedItem.PRO_ID == 1);
        editor.SelectedItem.Text = "Konzept";
        await editor.NewSaveErfassungCommand.ExecuteAsync(null);
        // Saving a new booking returns to the main page's route.
        Assert.Equal("//Erfassung", Shell.Current.CurrentState.ToString());
        var booking = (await Rows<TypeZErfassungApp>(DateTime.Today, r => r is [{ ZER_Bis: null }])).Single();
        Assert.Equal((1, "Konzept"), (booking.ZER_PRO, booking.ZER_Text));
        // While a booking is open the button shows Erfassung; after the pause below it shows New.
        await Until(() => main.ErfassungButtonText == LangRes.Erfassung);

        // The pause command ends the open booking by setting ZER_Bis, leaving one closed row.
        await main.PauseCommand.ExecuteAsync(null);
        await Rows<TypeZErfassungApp>(DateTime.Today, r => r is [{ ZER_Bis: not null }]);
        await Until(() => main.ErfassungButtonText == LangRes.New);

        await main.PauseCommand.ExecuteAsync(null); // Pause beenden
        var rows = await Rows<TypeZErfassungApp>(DateTime.Today, r => r.Count == 2);
        // Resuming adds a new row with the same project and text and no end, so the paused booking
        // keeps its own times.
        var resumed = rows.Single(b => b.Guid != booking.Guid);
        Assert.Equal((1, "Konzept", null), (resumed.ZER_PRO, resumed.ZER_Text, resumed.ZER_Bis));
        await Until(() => main.ErfassungButtonText == LangRes.Erfassung);
        await Clear(DateTime.Today);
    }

    [Fact]
    public async Task Todays_totals_and_the_share_of_the_bookings_in_the_presence()
    {
        await MainPage();
        await Clear(DateTime.Today);
        var overview = TestApp.Get<ViewModelOverview>();
        // A presence row with the arguments 0.75 and 2.75, and bookings of 1 and 0.5. Expected:
        // presence 2.00, bookings 1 + 0.5 = 1.50, share 1.50 / 2.00 = 75 %, difference 2.00 − 1.50
        // = 0.50.
        var presence = Presence(DateTime.Today, 0.75, 2.75);
        foreach (var row in new IEditableType[] { presence, Booking(DateTime.Today, 1), Booking(DateTime.Today, 0.5) })
            FromCloud(row);
        await Until(() => (overview.StringPresenceToday, overview.StringErfassungToday, overview.StringErfassungPercentageToday,
            overview.StringErfassungDifferenceToday) == ("2.00 Std.", "1.50 Std.", "75 %", "0.50"));

        // The same presence row comes back marked deleted, so presence drops to 0.00 and the share
        // shows 0 % against zero presence, while the bookings keep their 1.50.
        FromCloud(presence, deleted: true);
        await Until(() => (overview.StringPresenceToday, overview.StringErfassungToday, overview.StringErfassungPercentageToday)
            == ("0.00 Std.", "1.50 Std.", "0 %"));
        await Clear(DateTime.Today);
    }

    [Fact]
    public async Task The_list_switches_views_ranges_and_grouping_navigates_and_shows_a_saved_booking()
    {
        var (page, main) = await MainPage();
        var list = TestApp.Get<ViewModelErfassungList>();
        await Clear(DateTime.Today);
        var today = DateTime.Today;
        // Kept in a variable so that the same row can be changed and sent again later, as an edit
        // made on another device.
        var moved = Booking(today, 1);
        foreach (var row in new IEditableType[] { Presence(today, 1, 3), moved, Booking(today, 0.5, 2, "P-002 - Umbau Lager") })
            FromCloud(row);
        // All three rows must be stored before the list is opened, so that the first group already
        // carries them.
        await Rows<TypeZErfassungApp>(today, r => r.Count == 2);
        await Rows<TypeZPraesenzzeitApp>(today, r => r.Count == 1);
        await OnList(main, ErfassungViews.Presence, async () =>
        {
            string[] Groups() => list.EntitiesExpandable.Select(g => $"{g.HeaderText} {g.HeaderSum}").ToArray();
            // The presence view of the day shows one date group summing the 2 hours of the
            // presence row, with presence 2.00, bookings 1.50 and a difference of 0.50 for the
            // range.
            await Until(() => Groups().SequenceEqual([$"{today:dd.MM.yyyy} 2"]) && main.StringButtonSwitchView == LangRes.Erfassung
                && (main.StringPresenceInTimeRange, main.StringErfassungInTimeRange, main.StringErfassungDifference) == ("2.00 Std.", "1.50 Std.", "0.50"));

            await TestApp.Tap(page, "ButtonErfassungPresenceViewClicked");
            // The switch button turns the list into the booking view, where the same day sums 1 +
            // 0.5 = 1.5.
            await Until(() => main.CurrentView == ErfassungViews.Erfassung && Groups().SequenceEqual([$"{today:dd.MM.yyyy} 1.5"]));
            // The answer is queued before the tap because the time filter button asks through a
            // dialog. The week range by object then groups by project, with P-002 listed first.
            PageDialogs.Answers.Enqueue(LangRes.ViewErfassungWeekObject);
            await TestApp.Tap(page, "ButtonTimeFilterClicked");
            await Until(() => Groups().SequenceEqual(["P-002 - Umbau Lager 0.5", "P-001 - Website Relaunch 1"]));
            // The range label is the short calendar-week text followed by the ISO week number in
            // two digits, so week 7 shows as "07" after the prefix.
            Assert.Equal($"{LangRes.CalendarweekShort}{System.Globalization.ISOWeek.GetWeekOfYear(today):00}", main.CurrentTimeRange);
            // The third button of that dialog names the day range, upper-cased, which is the range
            // the list was on before.
            Assert.Equal(LangRes.ViewErfassungDay.ToUpper(), PageDialogs.Asked[^1].Buttons[2]); // the range it was on

            // Each pair is a navigation step and the group count expected after it. A week back or
            // forward is empty with 0.00, and "0" returns to today's week with both projects and
            // 1.50.
            foreach (var (step, groups) in new[] { ("-1", 0), ("0", 2), ("1", 0), ("0", 2) })
            {
                // Step "0" goes through the today tap handler; the other steps go through the
                // navigation command with the step as parameter.
                await (step == "0" ? TestApp.Tap(page, "NavigateToToday", new TappedEventArgs()) : main.DateNavigationCommand.ExecuteAsync(step));
                await Until(() => list.EntitiesExpandable.Count == groups && main.StringErfassungInTimeRange == (groups == 0 ? "0.00 Std." : "1.50 Std."), step);
            }
            // Not awaited here: a week back is started, and the today tap follows before it
            // finishes. The list must end on today's week, not on the week of the earlier request.
            var back = main.DateNavigationCommand.ExecuteAsync("-1");
            await TestApp.Tap(page, "NavigateToToday", new TappedEventArgs()); // while the week before still loads
            await back;
            await Until(() => Groups().SequenceEqual(["P-002 - Umbau Lager 0.5", "P-001 - Website Relaunch 1"]) && main.StringErfassungInTimeRange == "1.50 Std.", "today");

            await main.ErfassungCommand.ExecuteAsync(null); // Neu
            var editor = await Editor();
            await Choose<Projekt>(() => editor.TypSelectCommand.ExecuteAsync(ObjectType.Projekt), "P-001", () => editor.SelectedItem.PRO_ID == 1);
            // A 30-minute booking on P-001 makes its group grow from 1 to 1.5 and the range total
            // from 1.50 to 2.00.
            editor.SelectedItem.TimeEnd = editor.SelectedItem.TimeStart + TimeSpan.FromMinutes(30);
            await editor.NewSaveErfassungCommand.ExecuteAsync(null);
            await Until(() => Groups().Contains("P-001 - Website Relaunch 1.5") && main.StringErfassungInTimeRange == "2.00 Std.");
            // Three booking rows: the two fed in plus the one just saved.
            await Rows<TypeZErfassungApp>(today, r => r.Count == 3);
            (moved.ZER_PRO, moved.Zeile1) = (2, "P-002 - Umbau Lager"); // moved to the other project on another device
            // The edited row arrives as a cloud change. P-002 grows from 0.5 to 1.5, P-001 keeps
            // only the new 0.5, and the total stays 2.00.
            FromCloud(moved);
            await Until(() => Groups().Contains("P-002 - Umbau Lager 1.5") && Groups().Contains("P-001 - Website Relaunch 0.5") && main.StringErfassungInTimeRange == "2.00 Std.", "moved");
        });
        await Clear(DateTime.Today);
    }
}
