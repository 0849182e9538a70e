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
using TalriTia.Database.Grundlagen;
using TalriTia.SettingsManager;

namespace PocketTime.Tests.Jobs;

/// <summary>Slips seen when running the jobs (issue 10), each through the app's own pages.</summary>
public class SlipTests
{
    [Fact]
    public async Task Forward_in_the_month_view_moves_by_a_month()
    {
        var main = await TestApp.LoginOnLoginPage();
        var (page, list) = ((ViewModelErfassungPage)main.BindingContext!, TestApp.Get<ViewModelErfassungList>());
        var (view, filter, grouping) = (list.CurrentView, list.CurrentTimeFilterErfassung, list.CurrentGrouping);
        PageDialogs.Answers.Enqueue(LangRes.ViewErfassungMonth);
        await TestApp.Tap(main, "ButtonTimeFilterClicked");
        try
        {
            Assert.True(await TestApp.Eventually(() => Task.FromResult(list.CurrentTimeFilter == ErfassungTimeFilters.Month)));
            await page.DateNavigationCommand.ExecuteAsync("0");
            for (var i = 0; i < 3; i++)
            {
                var nextMonth = list.SelectedDate.AddMonths(1);
                await page.DateNavigationCommand.ExecuteAsync("1");
                Assert.Equal(nextMonth, list.SelectedDate);
            }
        }
        finally
        {
            await page.DateNavigationCommand.ExecuteAsync("0");
            await list.SwitchErfassungView(ErfassungViews.Erfassung, filter, grouping);
            await list.SwitchErfassungView(view);
        }
    }
}
