/*
 * Tests of the company (Mandant) model against its local SQLite databases. Selecting a company
 * creates its database and stores its login, and users log in against their synced password hash.
 * Entries are saved, ended and deleted with a sync status that drives the upload, and rows from
 * the cloud are decrypted, replaced or deleted until a reset command wipes the company.
 * Permissions are read from the user's group rows. Each test selects its own company pin, 4101 to
 * 4106, so each works on a database file of its own.
 */
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using TalriTia;
using TalriTia.Database;
using TalriTia.Database.Grundlagen;

namespace PocketTime.Tests.Model;

public class MandantTests
{
    [Fact]
    public async Task Selecting_a_company_creates_its_database_and_remembers_its_login()
    {
        // Company.Select with no users given still creates the company's database, named after the
        // pin.
        var mandant = await Company.Select(4101);

        Assert.True(File.Exists(Path.Combine(Constants.DatabasePath, "Time4101.db")));
        // A freshly created database carries the app's schema version under the DbVersion key.
        Assert.Equal(SqLiteMandant.DbVersionApp, await mandant.GrundlagenMandant.ReadAsync<int>(KeyNameMandant.DbVersion));
        // The encryption password is the company password followed directly by the crypto key, in
        // that order.
        Assert.Equal(Company.Password + Company.CryptoKey, mandant.EncryptionPassword);

        // A new settings object on the app settings connection string reads only what was written
        // to disk, as the app does on its next start.
        var nextStart = new SqLiteAppSettings(new GrundlagenSqLite(SqLiteAppSettings.ConnectionString));
        var login = await nextStart.GetMandantLogin(4101);
        Assert.Equal((4101, Company.Password, Company.CryptoKey), (login.MandantPin, login.PasswordDecrypted, login.CryptoKey));
        // A pin that was never selected has no stored login, and the lookup returns null rather
        // than failing.
        Assert.Null(await nextStart.GetMandantLogin(4199));
    }

    [Fact]
    public async Task Users_log_in_with_their_synced_password_hash_and_are_remembered()
    {
        var mandant = await Company.Select(4102, Company.UsersAndGroups(DateTime.Today));

        // An unknown short name yields UserWrong, while a known name with a wrong password yields
        // PasswordWrong. Neither attempt sets a logged-in user.
        Assert.Equal(UserLoginResult.UserWrong, await mandant.SelectUser(0, "nobody", "demo"));
        Assert.Equal(UserLoginResult.PasswordWrong, await mandant.SelectUser(0, "demo", "wrong"));
        Assert.Null(mandant.LoggedInUser);
        Assert.Equal(UserLoginResult.Success, await mandant.SelectUser(0, " Demo ".Trim(), "demo"));
        Assert.Equal(1, mandant.LoggedInLpeId);

        var remembered = await TestApp.Get<IAppSettings>().GetUser();
        // The remembered user keeps Hash.GetHash of the password, not the password itself.
        Assert.Contains(remembered, u => u.MandantId == 4102 && u.UserKurz == "Demo" && u.UserPasswordHash == Hash.GetHash("demo", true));

        mandant.LogoutUser();
        // Selecting the company again with false logs the last remembered user back in, without a
        // password prompt.
        await mandant.SelectMandant(4102, false); // next start: the last user is logged in again
        Assert.Equal(1, mandant.LoggedInLpeId);
    }

    [Fact]
    public async Task Entries_are_saved_changed_ended_and_deleted_locally_for_upload()
    {
        var mandant = await Company.SelectWithDemoUser(4103);
        var repo = TestApp.Get<IRepositoryFactory>().CreateUnfilteredRepository(4103);

        var noon = DateTime.Today.AddHours(12); // at whatever hour: an entry of today, no more than 12 hours old, so it is ended on its own day
        // InitializeNew opens an entry for LPE 1 at noon with no end yet. A first save marks it
        // New.
        var open = await mandant.SaveData(TypeZErfassungApp.InitializeNew(noon, 1));
        Assert.Equal(SyncStatus.New, (await repo.SelectSingle<TypeZErfassungApp>(open.Guid)).SyncStatus);

        // Ending at noon plus two hours gives about 2.0 in ZER_Std100. The range 1.9 to 2.1 allows
        // for rounding.
        var ended = await mandant.EndLastOpenEntity<TypeZErfassungApp>(noon.AddHours(2), 1);
        Assert.Equal(open.Guid, ended!.Guid);
        var stored = await repo.SelectSingle<TypeZErfassungApp>(open.Guid);
        Assert.NotNull(stored.ZER_Bis);
        Assert.InRange(stored.ZER_Std100, 1.9, 2.1);

        await mandant.DeleteData(stored); // never uploaded: gone at once
        // The row is removed from the table, so SelectSingle returns null.
        Assert.Null(await repo.SelectSingle<TypeZErfassungApp>(open.Guid));

        // The presence row is marked Synced, as if it had come from the cloud.
        var presence = new TypeZPraesenzzeitApp { Guid = Guid.NewGuid(), ZPZ_LPE_ID = 1, ZPZ_Datum = DateTime.Today, ZPZ_Von = noon, SyncStatus = SyncStatus.Synced };
        await mandant.SaveData(presence);
        // Saving a row that is already synced sets it to Edit, so it is uploaded again.
        Assert.Equal(SyncStatus.Edit, (await repo.SelectSingle<TypeZPraesenzzeitApp>(presence.Guid)).SyncStatus);
        await mandant.DeleteData(presence); // synced: kept, marked deleted for upload
        var deleted = await repo.SelectSingle<TypeZPraesenzzeitApp>(presence.Guid);
        // The deletion is kept as a row with Deleted set and status Edit, so that it still reaches
        // the cloud.
        Assert.True(deleted.Deleted);
        Assert.Equal(SyncStatus.Edit, deleted.SyncStatus);
    }

    [Fact]
    public async Task Synced_rows_are_decrypted_replaced_deleted_and_a_reset_wipes_the_company()
    {
        var mandant = await Company.Select(4104, Company.UsersAndGroups(DateTime.Today));
        var repo = TestApp.Get<IRepositoryFactory>().CreateUnfilteredRepository(4104);
        Assert.Equal("Demo User", (await repo.SelectSingle<TypeUserApp, int>(1)).USR_UserName);

        // TestApp.Row encrypts the entity's JSON with the company's EncryptionPassword, as a cloud
        // row is sent, so Apply has to decrypt it.
        var renamed = TestApp.Row(10, "PT2_InternUsers", new TypeUserApp { USR_ID = 1, USR_LPE_ID = 1, LPE_Nr = 1, USR_Kurz = "Demo", USR_UserName = "Renamed" }, mandant.EncryptionPassword);
        // A deletion row carries only the key, here USR_ID 2, and no value.
        var deleted = new CloudService.Model.Database.Datatypes.Data { Dat_ID = 11, Dat_Typ = "PT2_InternUsers", Dat_Key = "2", Dat_Geloescht = true };
        var result = await Company.Apply(mandant, renamed, deleted);
        // lastDataId is the highest Dat_ID applied, 11 here. Plain data rows never ask for a sync
        // reset.
        Assert.Equal((11L, false), (result.lastDataId, result.needSyncReset));
        Assert.Equal("Renamed", (await repo.SelectSingle<TypeUserApp, int>(1)).USR_UserName);
        Assert.Null(await repo.SelectSingle<TypeUserApp, int>(2));

        var reset = new CloudService.Model.Database.Datatypes.Data { Dat_ID = 12, Dat_Typ = "Command", Dat_Key = "TriggerAppsToResetAllData", Dat_TimeStamp = DateTime.Now };
        // The command row makes Apply report needSyncReset. The wipe itself runs afterwards, which
        // is why the test polls below.
        Assert.True((await Company.Apply(mandant, reset)).needSyncReset);
        // The loop polls up to 50 times 100 ms, that is 5 s, for the reset to clear MandantId.
        for (int i = 0; i < 50 && mandant.MandantId != 0; i++) await Task.Delay(100);
        // MandantIdBeforeReset keeps the wiped pin, 4104.
        Assert.Equal((0, 4104), (mandant.MandantId, mandant.MandantIdBeforeReset));
        // The database file can remain, but its PT2_User table is dropped.
        Assert.False(await new SQLite.SQLiteAsyncConnection(Path.Combine(Constants.DatabasePath, "Time4104.db")).TableExists("PT2_User"));
    }

    [Fact]
    public async Task Permissions_come_from_the_users_group_rows()
    {
        await Company.SelectWithDemoUser(4105);
        var permissions = TestApp.Get<ActiveUserPermissions>();

        // The demo user's groups permit LPE 1 and 2. Sorting with Order makes the check
        // independent of row order.
        Assert.Equal([1, 2], permissions.PermittedLpeIds.Order());
        Assert.Equal(["300"], permissions.PermittedKostenstellen);
        Assert.Equal(["100"], permissions.PermittedKostenarten);
        Assert.True(permissions.TeamErfassung);
        // Today is editable, and tomorrow is refused with the future message. Ten days back is
        // refused with the booking-lock message, and six days back with the past message, each
        // with its own text.
        Assert.True(permissions.UserIsAllowedToEditThisDate(DateOnly.FromDateTime(DateTime.Today), out _));
        Assert.False(permissions.UserIsAllowedToEditThisDate(DateOnly.FromDateTime(DateTime.Today.AddDays(1)), out var future));
        Assert.Equal(Resources.LangRes.MessageNoPermissionFuture, future);
        Assert.False(permissions.UserIsAllowedToEditThisDate(DateOnly.FromDateTime(DateTime.Today.AddDays(-10)), out var locked));
        Assert.Equal(Resources.LangRes.MessageNoPermissionBuchungssperre, locked);
        Assert.False(permissions.UserIsAllowedToEditThisDate(DateOnly.FromDateTime(DateTime.Today.AddDays(-6)), out var past));
        Assert.Equal(Resources.LangRes.MessageNoPermissionPast, past);
        // a big sync page reports the changed group table; it must reload the permissions
        Assert.Equal(MandantDataType.Permissions, FullDataReloadMessage.ParseType(typeof(PocketTime.Model.Database.Interfaces.Gruppen)));
    }

    [Fact]
    public async Task A_users_entries_are_listed_without_deleted_ones_and_others_users()
    {
        var mandant = await Company.SelectWithDemoUser(4106);
        var unfiltered = TestApp.Get<IRepositoryFactory>().CreateUnfilteredRepository(4106);
        // This local helper builds an entry for an LPE a number of days back, starting at 8:00,
        // optionally already marked deleted.
        TypeZErfassungApp Entry(int lpe, int daysAgo, bool deleted = false) =>
            new() { Guid = Guid.NewGuid(), ZER_LPE = lpe, ZER_Datum = DateTime.Today.AddDays(-daysAgo), ZER_Von = DateTime.Today.AddDays(-daysAgo).AddHours(8), Deleted = deleted };
        var mine = Entry(1, 1);
        // The rows go in through the unfiltered repository, so the deleted row and LPE 3's row
        // reach the table.
        foreach (var entry in new[] { mine, Entry(1, 2, deleted: true), Entry(3, 1), Entry(1, 40) })
            await unfiltered.InsertOrReplace(entry);

        // CreateRepository gives the filtered view that the lists use. It hides deleted rows and
        // rows of LPEs other than the user's.
        var repo = TestApp.Get<IRepositoryFactory>().CreateRepository(4106);
        var from = DateTime.Today.AddDays(-7);
        // From seven days back, only mine is left. The deleted row, the LPE 3 row and the
        // 40-day-old row are each dropped.
        var listed = await repo.Query<TypeZErfassungApp>().Where(x => x.ZER_Datum >= from).ToListAsync();
        Assert.Equal([mine.Guid], listed.Select(x => x.Guid));
        // includeDeleted lets back in the deleted row and the 40-day row, still without LPE 3's
        // row, which makes 3.
        Assert.Equal(3, (await repo.Query<TypeZErfassungApp>(includeDeleted: true).ToListAsync()).Count);
        // The raw Select from DateTime.MinValue returns all three LPE 1 rows, the deleted one
        // included.
        Assert.Equal(3, (await repo.Select<TypeZErfassungApp>("ZER_Datum >= ?", "", DateTime.MinValue)).Count(x => x.ZER_LPE == 1));
    }

    [Fact]
    public void Entries_that_compare_equal_hash_alike()
    {
        var start = new DateTime(2026, 3, 4, 8, 0, 10);
        // The two bookings differ in ZER_Datum, by 20 seconds within the same minute of ZER_Von,
        // and in an empty versus an unset ZER_ZKA. They still compare equal.
        var booking = new TypeZErfassungApp { ZER_LPE = 1, ZER_Datum = new DateTime(1979, 1, 1), ZER_Von = start };
        var sameBooking = new TypeZErfassungApp { ZER_LPE = 1, ZER_Datum = new DateTime(1979, 6, 1), ZER_Von = start.AddSeconds(20), ZER_ZKA = "" };
        Assert.Equal(booking, sameBooking);
        // Equal objects must give equal hash codes, or sets and dictionaries would keep both rows.
        Assert.Equal(booking.GetHashCode(), sameBooking.GetHashCode());

        var presence = new TypeZPraesenzzeitApp { Guid = Guid.NewGuid(), ZPZ_LPE_ID = 1, ZPZ_Datum = start.Date, ZPZ_Von = start, SyncStatus = SyncStatus.Synced };
        // The second presence row differs in Guid, in seconds, in SyncStatus and in its change
        // user and date, none of which count for equality.
        var samePresence = new TypeZPraesenzzeitApp { Guid = Guid.NewGuid(), ZPZ_LPE_ID = 1, ZPZ_Datum = start.Date, ZPZ_Von = start.AddSeconds(20), SyncStatus = SyncStatus.Edit, ZPZ_MutUser = "Demo-PT2", ZPZ_MutDat = start };
        Assert.Equal(presence, samePresence);
        Assert.Equal(presence.GetHashCode(), samePresence.GetHashCode());
    }
}
