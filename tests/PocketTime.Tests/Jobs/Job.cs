using System.Reflection;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Tests.Sync;
using PocketTime.UserInterface;

namespace PocketTime.Tests.Jobs;

/// <summary>What the job tests share: the main page after the demo login, waiting for what the app does in the
/// background, the demo user's rows of a day, rows from the cloud, the booking editor and the object selection.</summary>
static class Job
{
    /// <summary>
    /// Demo selects the cloud's rows and DemoLpe the demo user's local rows.
    /// </summary>
    internal const int Demo = 2001, DemoLpe = 1;

    /// <summary>
    /// The optional text becomes the failure message.
    /// </summary>
    internal static async Task Until(Func<bool> condition, string? what = null) =>
        Assert.True(await TestApp.Eventually(() => Task.FromResult(condition())), what);

    /// <summary>The demo user's presences or bookings of the day, once the cloud has echoed every change to them (as a
    /// user waits for the sync mark) and they are as expected.</summary>
    internal static async Task<List<T>> Rows<T>(DateTime day, Func<List<T>, bool>? expected = null)
        where T : IEditableType, IDateTypeWithStartStop, new()
    {
        List<T> rows = [];
        Assert.True(await TestApp.Eventually(async () =>
        {
            // Deleted rows are read too, so that their sync status counts.
            var all = (await CloudSyncTests.Local.Query<T>().ToListAsync()).Where(r => r.LpeId == DemoLpe && r.Date == DateOnly.FromDateTime(day)).ToList();
            rows = all.Where(r => !r.Deleted).ToList();
            // This holds only when every row of the day, deleted ones included, is synced and the
            // expectation is met.
            return all.All(r => r.SyncStatus == SyncStatus.Synced) && (expected?.Invoke(rows) ?? true);
        }), $"{typeof(T).Name} of {day:d}: {string.Join(", ", rows.Select(r => $"{r.TimeStart:t}-{r.TimeEnd:t} {r.Duration}"))}");
        return rows;
    }

    /// <summary>Deletes the demo user's presences and bookings of the day, as the app deletes them.</summary>
    internal static async Task Clear(DateTime day)
    {
        var mandant = TestApp.Get<IMandant>();
        // Deleting through the mandant syncs the deletion as a user's would.
        foreach (var presence in await Rows<TypeZPraesenzzeitApp>(day))
            await mandant.DeleteData(presence);
        foreach (var booking in await Rows<TypeZErfassungApp>(day))
            await mandant.DeleteData(booking);
        // Waiting until both are empty and synced keeps late echoes out of the next job.
        await Rows<TypeZPraesenzzeitApp>(day, r => r.Count == 0);
        await Rows<TypeZErfassungApp>(day, r => r.Count == 0);
    }

    /// <summary>
    /// The hours are to − from: 8 to 9.5 gives 1.5.
    /// </summary>
    internal static TypeZPraesenzzeitApp Presence(DateTime day, double from, double to) => new()
    {
        Guid = Guid.NewGuid(), ZPZ_LPE_ID = DemoLpe, ZPZ_Datum = day, ZPZ_Von = day.AddHours(from), ZPZ_Bis = day.AddHours(to), ZPZ_Std100 = to - from,
    };

    /// <summary>
    /// The booking starts at 01:00. Its text "alt" lets a test tell that nothing was saved.
    /// </summary>
    internal static TypeZErfassungApp Booking(DateTime day, double hours, int project = 1, string name = "P-001 - Website Relaunch") => new()
    {
        Guid = Guid.NewGuid(), ZER_LPE = DemoLpe, ZER_Datum = day, ZER_Von = day.AddHours(1), ZER_Bis = day.AddHours(1 + hours),
        ZER_Std100 = hours, ZER_PRO = project, Zeile1 = name, ZER_Text = "alt",
    };

    /// <summary>A presence or booking that comes from the cloud, as from another device, or its deletion.</summary>
    internal static void FromCloud(IEditableType entity, bool deleted = false) => TestApp.Cloud.AddChange(Demo, entity.TableName,
        entity.Guid, deleted ? null : TestApp.Cloud.Encrypt(Demo, JsonConvert.SerializeObject(entity)));

    /// <summary>The booking editor that the shell shows, once it has taken its booking (its team is set last).</summary>
    internal static async Task<ViewModelEditErfassung> Editor()
    {
        var editor = (ViewModelEditErfassung)(await TestApp.Shown<EditErfassungPage>()).BindingContext!;
        // The team is set last, so members present means the booking is taken.
        await Until(() => editor.TeamMembers.Any());
        return editor;
    }

    /// <summary>Taps an editor's button for a kind of object, searches the number on the object selection page and taps
    /// the object found; back in the editor, waits until the editor has taken it.</summary>
    internal static async Task Choose<T>(Func<Task> button, string number, Func<bool> taken) where T : IAppTypeBase, IObjectSelectionType, new()
    {
        await button();
        var selection = await TestApp.Shown<ObjectSelectionPage>();
        var objects = (ViewModelObjectSelection<T>)selection.BindingContext!;
        await Until(() =>
        {
            // Exactly one object whose header starts with the number ends the search.
            if (objects.Objects is [var found] && found.ListHeader.StartsWith(number))
                return true;
            objects.PerformSearch.Execute(number); // typed (again, while the objects still come from the cloud)
            return false;
        }, number);
        await TestApp.Tap(selection, "ListViewObjects_ItemTapped", new ItemTappedEventArgs(objects.Objects[0]));
        await TestApp.Shown<EditErfassungPage>();
        await Until(taken, $"{number} taken");
    }

    /// <summary>Shows the list of a view by day, as a user may have left it, for the job; then puts back the views,
    /// ranges and grouping it had and goes back to today.</summary>
    internal static async Task OnList(ViewModelErfassungPage main, ErfassungViews view, Func<Task> job)
    {
        // The booking view gets its range and grouping first, then the presence range, and the
        // wanted view is switched to last so it ends up shown.
        async Task Leave(ErfassungViews view, ErfassungTimeFilters presence, ErfassungTimeFilters erfassung, ErfassungGrouping grouping)
        {
            await main.SwitchErfassungView(ErfassungViews.Erfassung, erfassung, grouping);
            await main.SwitchErfassungView(ErfassungViews.Presence, presence);
            await main.SwitchErfassungView(view);
        }
        var list = TestApp.Get<ViewModelErfassungList>();
        // The state is captured before the switch so that finally can restore it.
        var before = (list.CurrentView, list.CurrentTimeFilterPresence, list.CurrentTimeFilterErfassung, list.CurrentGrouping);
        await Leave(view, ErfassungTimeFilters.Day, ErfassungTimeFilters.Day, ErfassungGrouping.ByTime);
        try { await job(); }
        finally
        {
            await Leave(before.CurrentView, before.CurrentTimeFilterPresence, before.CurrentTimeFilterErfassung, before.CurrentGrouping);
            // "0" goes back to today.
            await main.DateNavigation("0");
        }
    }

    /// <summary>Taps the entry in the main page's list: the handler of the entry's button, which it is sent.</summary>
    internal static async Task TapInList(ErfassungPage page, Guid guid)
    {
        var list = page.FindByName<Grid>("GridMain").Children.OfType<ErfassungExpanderView>().Single();
        ITimeEntityViewExpandable? entry = null;
        await Until(() => (entry = ((ViewModelErfassungList)list.BindingContext!).EntitiesExpandable.SelectMany(g => g.Children ?? [])
            .FirstOrDefault(e => e.Guid == guid)) != null, $"{guid} in the list");
        // The handler reads the entry from the sender's CommandParameter, so a button carrying the
        // entry's DbIdentifier is passed.
        typeof(ErfassungExpanderView).GetMethod("ListViewItemClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(list, [new Button { CommandParameter = entry!.DbIdentifier }, EventArgs.Empty]);
    }

    /// <summary>Where the shell is sent while a job runs, in order.</summary>
    internal static async Task<string> Navigations(Func<Task> job)
    {
        var targets = new List<string>();
        void Navigating(object? sender, ShellNavigatingEventArgs e) => targets.Add(e.Target.ToString());
        Shell.Current.Navigating += Navigating;
        try { await job(); }
        finally { Shell.Current.Navigating -= Navigating; }
        return string.Join(" ", targets);
    }

    /// <summary>The demo user logged in on the login page, on the main page.</summary>
    internal static async Task<(ErfassungPage Page, ViewModelErfassungPage Main)> MainPage()
    {
        var page = await TestApp.LoginOnLoginPage();
        return (page, (ViewModelErfassungPage)page.BindingContext!);
    }
}
