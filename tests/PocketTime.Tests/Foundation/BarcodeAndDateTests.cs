/*
 * Runs xUnit checks on the barcode parser and on date, rounding and scheduler helpers, building
 * fixed inputs and asserting the exact results. No test shares state with another.
 */
using TalriTia.Barcode;
using TalriTia.DateTimeHelper;

namespace PocketTime.Tests.Foundation;

public class BarcodeAndDateTests
{
    [Fact]
    public void Barcodes_name_objects_cost_types_extras_and_commands()
    {
        // The inputs show the parts the parser splits out: 4711 as the object number, 100 as the
        // cost type, M12 as the material number, 300 as the cost centre and X as the Faktura code.
        var project = TimeBarcode.ParseBarcode("$4711/100*MM12*K300*FX");
        Assert.Equal(BarcodeObject.Projekt, project.ObjectType);
        Assert.Equal("4711", project.ObjectNr);
        Assert.Equal("100", project.Kostenart);
        Assert.Equal("M12", project.MatNr);
        Assert.Equal("300", project.Kostenstelle);
        Assert.Equal("X", project.Faktura);

        var address = TimeBarcode.ParseBarcode("$.55*Tsome text");
        Assert.Equal(BarcodeObject.Adresse, address.ObjectType);
        Assert.Equal("55", address.ObjectNr);
        Assert.Equal("some text", address.Text);

        Assert.Equal(BarcodeObject.Auftrag, TimeBarcode.ParseBarcode("$A12").ObjectType);
        Assert.Equal(BarcodeCommand.Kommen, TimeBarcode.ParseBarcode("KOMMT").Command);
        Assert.True(TimeBarcode.ParseBarcode("/200").IsValidForPT2());
    }

    [Fact]
    public void Malformed_barcodes_are_rejected()
    {
        // Plain text gives null, while the three inputs below throw InvalidDataException, so a
        // caller has to handle both outcomes.
        Assert.Null(TimeBarcode.ParseBarcode("hello"));
        Assert.Throws<InvalidDataException>(() => TimeBarcode.ParseBarcode("https://example.org/x"));
        Assert.Throws<InvalidDataException>(() => TimeBarcode.ParseBarcode("$12*MM1*Ttext"));
        Assert.Throws<InvalidDataException>(() => TimeBarcode.ParseBarcode("$12*FXY"));
    }

    [Fact]
    public void Week_and_month_ranges()
    {
        // 13 December 2026 is a Sunday, so a week runs Monday 7 to Sunday 13, and WeekEnd returns
        // that day at midnight rather than at 15:00.
        var sunday = new DateTime(2026, 12, 13, 15, 0, 0);
        Assert.Equal(new DateTime(2026, 12, 7), sunday.WeekStart());
        Assert.Equal(new DateTime(2026, 12, 13), sunday.WeekEnd());
        Assert.Equal(new DateOnly(2026, 12, 7), new DateOnly(2026, 12, 7).WeekStart());
        Assert.Equal(new DateTime(2026, 2, 1), new DateTime(2026, 2, 17).MonthStart());
        Assert.Equal(new DateOnly(2028, 2, 29), new DateOnly(2028, 2, 3).MonthEnd());
    }

    [Fact]
    public void Times_round_to_the_group_minutes_and_stay_when_no_rounding_is_set()
    {
        DateTime? t = new DateTime(2026, 12, 10, 10, 37, 12);
        // 10:37:12 is nearer 10:30 than 10:45, so it rounds down; 23:53 rounds up across midnight
        // into the next day.
        Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), t.RoundToMinutes(15));
        Assert.Equal(new DateTime(2026, 12, 11, 0, 0, 0), ((DateTime?)new DateTime(2026, 12, 10, 23, 53, 0)).RoundToMinutes(15));
        Assert.Equal(t, t.RoundToMinutes(0));
        Assert.Equal(new TimeSpan(8, 5, 0), ((TimeSpan?)new TimeSpan(8, 4, 0)).RoundToMinutes(5));
    }

    [Fact]
    public async Task A_deactivated_scheduler_runs_a_passed_time_only_once_it_is_active_again()
    {
        // The only execution time is midnight, which has always passed by the time the test runs,
        // so the start-up rule is what runs the action.
        var scheduler = new TalriTia.Scheduler.Scheduler(executeActionOnStart: false, executeOnStartIfAnyTimeIsInThePast: true);
        scheduler.AddExecutionTime(TimeOnly.MinValue);
        var runs = 0;
        scheduler.RegisterAction(() => runs++);

        scheduler.Activated = false;
        await scheduler.Process();
        Assert.Equal(0, runs);

        // Once the scheduler is active again, the first Process runs the missed time, and the
        // second finds nothing left, leaving one run.
        scheduler.Activated = true;
        await scheduler.Process();
        await scheduler.Process();
        Assert.Equal(1, runs);
    }
}
