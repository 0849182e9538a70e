/*
 * Tests of the app against the local cloud service with the demo company, logged in through the
 * login view model as the login page does it. They cover the first download, the upload and echo
 * of entries and their deletion, push changes, encrypted photo uploads, a reset command, and the
 * task queue across sleep and resume. Local reads the demo company's database unfiltered, so every
 * row, deleted or not, can be checked.
 */
using Newtonsoft.Json;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Resources;
using PocketTime.UserInterface;
using TalriTia.Crypto;
using TalriTia.Database;
using PocketTime.Tests.Jobs;

namespace PocketTime.Tests.Sync;

/// <summary>The app against the stand-in cloud service, logged in as the login page does it.</summary>
public class CloudSyncTests
{
    const int Demo = 2001;

    /// <summary>
    /// The demo login is filled in first, then the password and crypto key are replaced.
    /// LoginMandant only starts the login, so the helper waits until the state leaves Running.
    /// </summary>
    internal static async Task<ViewModelLogin> LoginCompany(string password = "demo", string cryptoKey = "demo123")
    {
        var login = TestApp.Get<ViewModelLogin>();
        login.FillDemoLogin();
        (login.MandantPassword, login.CryptoKey) = (password, cryptoKey);
        Assert.True(login.LoginMandant());
        await Job.Until(() => login.MandantLoginStatus != MandantLoginState.Running);
        return login;
    }

    internal static async Task<IMandant> LoginDemoUser()
    {
        var login = await LoginCompany();
        // Only after the company login succeeds can the user log in.
        Assert.Equal(MandantLoginState.Success, login.MandantLoginStatus);
        Assert.Equal(UserLoginResult.Success, await login.LoginUser());
        return TestApp.Get<IMandant>();
    }

    internal static IRepository Local => TestApp.Get<IRepositoryFactory>().CreateUnfilteredRepository(Demo);

    [Fact]
    public async Task First_download_brings_users_groups_and_all_master_data()
    {
        await LoginDemoUser();
        // The demo company brings two users.
        Assert.Equal(2, await Local.Query<TypeUserApp>().CountAsync());
        Assert.True(await TestApp.Eventually(async () => await Local.Query<Projekt>().CountAsync() == 123)); // more than one page
        Assert.True(await Local.Query<Kostenart>().CountAsync() > 0);
        // LPE 2 is permitted through the downloaded group rows.
        Assert.Contains(2, TestApp.Get<ActiveUserPermissions>().PermittedLpeIds);
    }

    [Fact]
    public async Task A_saved_entry_is_uploaded_echoed_as_synced_and_its_deletion_reaches_the_cloud()
    {
        var mandant = await LoginDemoUser();
        // The entry starts an hour ago for LPE 1 and is saved as New.
        var entry = await mandant.SaveData(TypeZErfassungApp.InitializeNew(DateTime.Now.AddHours(-1), 1));

        // Once uploaded and echoed back by the cloud, the entry is marked Synced.
        Assert.True(await TestApp.Eventually(async () => (await Local.SelectSingle<TypeZErfassungApp>(entry.Guid))?.SyncStatus == SyncStatus.Synced));
        Assert.Contains(TestApp.Cloud.GetChanges(Demo), c => c.QUE_Guid == entry.Guid && c.QUE_Typ == "PT2_Erfassung");

        // Deleting a synced entry marks it deleted for upload rather than removing it.
        await mandant.DeleteData(await Local.SelectSingle<TypeZErfassungApp>(entry.Guid));
        // The cloud's row for the entry is flagged deleted.
        await Job.Until(() => TestApp.Cloud.GetRows(Demo).Any(r => r.Dat_Guid == entry.Guid && r.Dat_Geloescht));
        // Only after that is the local row removed.
        Assert.True(await TestApp.Eventually(async () => await Local.SelectSingle<TypeZErfassungApp>(entry.Guid) == null));
    }

    [Fact]
    public async Task A_task_waiting_while_the_app_sleeps_ends_when_a_user_download_is_queued_after_it()
    {
        await LoginDemoUser();
        var app = TestApp.Get<Microsoft.Maui.Controls.Application>();
        var cloud = TestApp.Get<CloudCommunication>();
        app.SendSleep();
        await Task.Delay(TimeSpan.FromSeconds(4)); // the sync pauses 3 s after the app went to sleep
        // This download is queued while the sync is paused. The user download is queued after it,
        // and the resume follows.
        var waiting = cloud.AddTaskAsync(new CloudCommunicationGetDataFromCloud());
        var users = cloud.AddTaskAsync(new CloudCommunicationGetUser());
        app.SendResume();

        // The waiting task only has to end, whatever its outcome, but the user download must
        // succeed.
        await Job.Until(() => waiting.IsCompleted && users.IsCompletedSuccessfully, $"waiting: {waiting.Status}, users: {users.Status}");
    }

    [Fact]
    public async Task A_change_from_another_device_arrives_through_the_push()
    {
        await LoginDemoUser();
        var guid = Guid.NewGuid();
        var entry = new TypeZPraesenzzeitApp { Guid = guid, ZPZ_LPE_ID = 2, ZPZ_Datum = DateTime.Today, ZPZ_Von = DateTime.Today.AddHours(7) };
        // The change is encrypted with the demo company's key and put in the cloud's change feed
        // as PT2_Praesenz, as another device would post it.
        TestApp.Cloud.AddChange(Demo, "PT2_Praesenz", guid, TestApp.Cloud.Encrypt(Demo, JsonConvert.SerializeObject(entry)));

        Assert.True(await TestApp.Eventually(async () => (await Local.SelectSingle<TypeZPraesenzzeitApp>(guid))?.ZPZ_LPE_ID == 2));
    }

    [Fact]
    public async Task A_photo_is_uploaded_encrypted_before_its_row()
    {
        var mandant = await LoginDemoUser();
        // The content is 3000 bytes running 0 to 255 and repeating, so the round trip is checked
        // byte by byte.
        var content = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var photo = new Dateien { Guid = Guid.NewGuid(), ZER_Guid = Guid.NewGuid(), DAT_FileName = "photo-test.jpg", SyncStatus = SyncStatus.New };
        // The photo file is placed in PicturePath under DAT_FileName, where the upload takes it
        // from.
        await File.WriteAllBytesAsync(Path.Combine(Constants.PicturePath, photo.DAT_FileName), content);

        await mandant.SaveData(photo);

        await Job.Until(() => TestApp.Cloud.GetChanges(Demo).Any(c => c.QUE_Guid == photo.Guid));
        var file = Assert.Single(TestApp.Cloud.GetFiles(Demo), f => f.FileName == photo.DAT_FileName);
        // The file is received no later than the row's queue time stamp, so the file goes up
        // before its row.
        Assert.True(file.Received <= TestApp.Cloud.GetChanges(Demo).Single(c => c.QUE_Guid == photo.Guid).QUE_TimeStamp);
        var encrypted = Path.Combine(Constants.PicturePath, "uploaded.enc");
        await File.WriteAllBytesAsync(encrypted, file.Content);
        // Decrypting with the company's EncryptionPassword gives back the original bytes, so the
        // upload was encrypted with that password.
        Assert.Equal(content, AesHelper.LoadAndDecryptFile(mandant.EncryptionPassword, encrypted));
    }

    [Fact]
    public async Task A_reset_command_in_the_feed_wipes_the_local_company()
    {
        var mandant = await LoginDemoUser();
        Assert.True(await TestApp.Eventually(async () => await Local.Query<Projekt>().CountAsync() > 0));

        // The command is added to the company's feed, which the app reads on its next sync.
        TestApp.Cloud.AddCommand(Demo, "TriggerAppsToResetAllData");

        await Job.Until(() => mandant.MandantId == 0);
        Assert.Equal(Demo, mandant.MandantIdBeforeReset);
        // After the reset, the company's database no longer has the PT2_Projekt table.
        Assert.False(await new SQLite.SQLiteAsyncConnection(Path.Combine(Constants.DatabasePath, $"Time{Demo}.db")).TableExists("PT2_Projekt"));
    }
}
