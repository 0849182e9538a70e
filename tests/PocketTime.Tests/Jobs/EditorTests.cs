using Microsoft.Maui.Controls;
using PocketTime.Model;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Resources;
using PocketTime.UserInterface;
using static PocketTime.Tests.Jobs.Job;

namespace PocketTime.Tests.Jobs;

/// <summary>The jobs of the editors: editing and deleting a booking, a booking with cost type, cost centre and Faktura,
/// a presence, the quick time selection, and what the group's permissions allow.</summary>
public class EditorTests
{
    static readonly DateTime Today = DateTime.Today, Yesterday = DateTime.Today.AddDays(-1);

    static TypeZErfassungApp Booking(DateTime day) => new()
    {
        Guid = Guid.NewGuid(), ZER_LPE = DemoLpe, ZER_Datum = day, ZER_Von = day.AddHours(1), ZER_Bis = day.AddHours(2), ZER_Std100 = 1,
        ZER_PRO = 1, Zeile1 = "P-001 - Website Relaunch", ZER_Text = "alt",
    };

    [Fact]
    public async Task Edit_a_booking_save_or_not_on_leaving_and_delete_it_after_the_confirmation()
    {
        var (page, main) = await MainPage();
        await Clear(Today);
        var booking = Booking(Today);
        FromCloud(booking);
        await Rows<TypeZErfassungApp>(Today, r => r.Count == 1);
        await OnList(main, ErfassungViews.Erfassung, async () =>
        {
            async Task<ViewModelEditErfassung> Edit(double hours)
            {
                await TapInList(page, booking.Guid);
                var editor = await Editor();
                Assert.Equal((TimeSpan.FromHours(1), TimeSpan.FromHours(1 + hours), true), (editor.SelectedItem.TimeStart, editor.SelectedItem.TimeEnd, editor.EditModeEnabled));
                editor.SelectedItem.TimeEnd = TimeSpan.FromHours(2.75);
                editor.SelectedItem.Text = "neu";
                return editor;
            }
            static async Task Leave(string answer)
            {
                PageDialogs.Answers.Enqueue(answer);
                await Shell.Current.GoToAsync(".."); // back
                Assert.Equal((LangRes.MessageSaveItemOnExit, "//Erfassung"), (PageDialogs.Asked[^1].Title, Shell.Current.CurrentState.ToString()));
            }

            var editor = await Edit(1);
            editor.SelectedItem.TimeEnd = TimeSpan.FromHours(0.5); // before the start: taken as over midnight, the end stays
            Assert.Equal((TimeSpan.FromHours(2.75), 1.75), (editor.SelectedItem.TimeEnd, editor.SelectedItem.Duration));
            await Leave(LangRes.No);
            await Edit(1); // kept
            await Leave(LangRes.Yes);
            await Rows<TypeZErfassungApp>(Today, r => r is [{ ZER_Std100: 1.75, ZER_Text: "neu" }]);

            editor = await Edit(1.75);
            PageDialogs.Answers.Enqueue(false);
            await editor.DeleteErfassungCommand.ExecuteAsync(null);
            Assert.Equal((LangRes.MessageDeleteEntity, "//Erfassung/EditErfassungPage"), (PageDialogs.Asked[^1].Message, Shell.Current.CurrentState.ToString()));
            Assert.Single(await Rows<TypeZErfassungApp>(Today));
            PageDialogs.Answers.Enqueue(true);
            await editor.DeleteErfassungCommand.ExecuteAsync(null);
            Assert.Equal("//Erfassung", Shell.Current.CurrentState.ToString());
            await Rows<TypeZErfassungApp>(Today, r => r.Count == 0);
            Assert.Contains(TestApp.Cloud.GetRows(Demo), r => r.Dat_Guid == booking.Guid && r.Dat_Geloescht);
        });
    }
}
