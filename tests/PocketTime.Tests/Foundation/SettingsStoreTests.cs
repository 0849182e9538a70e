/*
 * Exercises the SQLite-backed settings store, and the settings manager built on it, against files
 * in a temporary folder. Values are written through one store instance and read through a new
 * instance on the same file, so each assertion checks what reached the file. One test holds an
 * exclusive SQLite transaction to show that a store created while the file is locked still serves
 * reads later. Another drives the manager's bound setting objects and then reloads them into a
 * second manager.
 */
using TalriTia.Database.Grundlagen;
using TalriTia.SettingsManager;

namespace PocketTime.Tests.Foundation;

public class SettingsStoreTests
{
    /// <summary>
    /// These keys are shared by all tests here; each test uses its own database file, so values do
    /// not leak between tests.
    /// </summary>
    static readonly GrundlagenKey IntKey = new("IntKey");
    static readonly GrundlagenKey BoolKey = new("BoolKey");
    static readonly GrundlagenKey TextKey = new("TextKey");
    static readonly GrundlagenKey GuidKey = new("GuidKey");
    static readonly GrundlagenKey DateKey = new("DateKey");

    [Fact]
    public async Task Settings_are_kept_across_a_reopen_and_missing_keys_answer_the_default()
    {
        using var temp = new TempFolder();
        var db = temp.File("AppSettings.db");
        var guid = Guid.NewGuid();
        // The date has whole seconds and no milliseconds, so exact equality after the round trip
        // does not depend on sub-second precision.
        var date = new DateTime(2026, 3, 4, 10, 37, 0);

        IGrundlagen first = new GrundlagenSqLite(db);
        await first.WriteAsync(IntKey, 42);
        // The second write to the same key replaces the first, which is why the read below expects
        // 43 and not 42.
        await first.WriteAsync(IntKey, 43);
        await first.WriteBoolAsync(BoolKey, true);
        await first.WriteAsync(TextKey, "text");
        await first.WriteGuidAsync(GuidKey, guid);
        await first.WriteDateTimeAsync(DateKey, date);

        IGrundlagen reopened = new GrundlagenSqLite(db);
        Assert.Equal(43, await reopened.ReadAsync<int>(IntKey));
        Assert.True(await reopened.ReadBoolAsync(BoolKey, false));
        Assert.Equal("text", await reopened.ReadAsync<string>(TextKey));
        Assert.Equal(guid, await reopened.ReadGuidAsync(GuidKey, Guid.NewGuid()));
        Assert.Equal(date, await reopened.TryReadDateTimeAsync(DateKey));

        var missing = new GrundlagenKey("Missing");
        // For a missing key, ReadAsync without a default throws, TryReadAsync answers
        // default(int), and ReadAsync with a default answers that default and stores it, as the
        // new instance two lines down shows.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => reopened.ReadAsync<int>(missing));
        Assert.Equal(0, await reopened.TryReadAsync<int>(missing));
        Assert.Equal(7, await reopened.ReadAsync(missing, 7));
        Assert.Equal(7, await new GrundlagenSqLite(db).ReadAsync<int>(missing)); // the default was written

        IGrundlagen fresh = new GrundlagenSqLite(temp.File("Fresh.db"));
        // A synchronous Write to a file that has no table yet; the awaited read right after it
        // must already see 5.
        fresh.Write(IntKey, 5); // at once, on a new file
        Assert.Equal(5, await fresh.ReadAsync<int>(IntKey));
    }

    [Fact]
    public async Task A_store_opened_while_its_file_is_busy_reads_it_once_the_file_is_free()
    {
        using var temp = new TempFolder();
        var db = temp.File("AppSettings.db");
        await new GrundlagenSqLite(db).WriteAsync(IntKey, 42);

        IGrundlagen store;
        using (var writer = new SQLite.SQLiteConnection(db))
        {
            // The exclusive transaction locks the file against the store's own connection, so the
            // store created inside cannot check its table while it is being built.
            writer.Execute("BEGIN EXCLUSIVE");
            store = new GrundlagenSqLite(db);
            await Task.Delay(3000); // the store's table check gives up while another connection writes
            writer.Execute("COMMIT");
        }
        // WaitAsync limits the read to 20 seconds, so a store that never recovers fails the test
        // instead of hanging it.
        Assert.Equal(42, await store.ReadAsync<int>(IntKey).WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task SettingsManager_reads_and_writes_its_bool_int_and_string_settings()
    {
        using var temp = new TempFolder();
        var storage = new GrundlagenSqLite(temp.File("Time1.db"));
        int? changedTo = null;
        // A local factory, so the reload builds a manager with the same definitions: a bool that
        // defaults to true, an int that defaults to 100 with two dropdown entries and a change
        // callback, and a string that defaults to text.
        SettingsManager<IGrundlagen> Create() => new(
            [new(BoolKey, true, "bool")],
            [new(IntKey, 100, "int", [new(10, "10"), new(100, "100")], v => changedTo = v)],
            [new(TextKey, "text", "string")]);

        var manager = Create();
        await manager.Initilize(storage);
        Assert.True(manager.ReadByName<bool>(BoolKey));
        Assert.Equal(100, manager.ReadByName<int>(IntKey));
        Assert.Equal("text", manager.ReadByName<string>(TextKey));
        // The default 100 selects the dropdown entry whose name is "100".
        Assert.Equal("100", manager.SettingsInt[0].Item.Name);

        manager.SettingsBool[0].Value = false;
        // Choosing the first dropdown entry sets the value 10 and runs the callback synchronously,
        // so changedTo is already set on the next line.
        manager.SettingsInt[0].Item = manager.SettingsInt[0].DropdownSettings[0];
        Assert.Equal(10, changedTo);
        await Task.Delay(200); // the setting writes in the background

        var reloaded = Create();
        await reloaded.Initilize(new GrundlagenSqLite(temp.File("Time1.db")));
        Assert.False(reloaded.ReadByName<bool>(BoolKey));
        Assert.Equal(10, reloaded.ReadByName<int>(IntKey));
        // A key the manager does not define answers default(int) instead of throwing.
        Assert.Equal(0, reloaded.ReadByName<int>(new GrundlagenKey("unknown")));
    }
}
