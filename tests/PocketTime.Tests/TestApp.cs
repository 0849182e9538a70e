extern alias SyncServer;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using CloudService.Model.Database.Datatypes;
using Newtonsoft.Json;
using PocketTime.Model;
using PocketTime.RestApi;
using PocketTime.Resources;
using PocketTime.UserInterface;
using Microsoft.Maui.Controls;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Model.Database.Mandanten;
using TalriTia.Database.Grundlagen;
using TalriTia.SettingsManager;
using TalriTia.Crypto;
using SyncServer::PocketTime.SyncServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PocketTime.Tests;

/// <summary>The app as MAUI starts it, once for the test run, with its data in a temporary folder.</summary>
public static class TestApp
{
    /// <summary>The stand-in cloud service with the demo company, on a free port of this machine.</summary>
    public static SyncStore Cloud { get; private set; } = null!;

    /// <summary>
    /// Runs when the test assembly loads, before any test or the app starts, so both variables are
    /// in place before the app reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppDataAndLocalCloud()
    {
        Environment.SetEnvironmentVariable("POCKETTIME_APPDATA", Directory.CreateTempSubdirectory("pockettime-appdata-").FullName);
        // A module initializer cannot be async, so the server start is awaited by blocking.
        var server = SyncServerHost.StartAsync(Path.Combine(AppContext.BaseDirectory, "demo.json")).GetAwaiter().GetResult();
        Cloud = server.GetStore();
        Environment.SetEnvironmentVariable("POCKETTIME_SYNC_URL", server.GetAddress());
    }

    /// <summary>Waits up to 20 s for a condition that the app reaches in the background.</summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition)
    {
        // Polls every 100 ms and returns false after 20 s, leaving the failure to the caller's
        // assertion.
        for (var until = DateTime.Now.AddSeconds(20); DateTime.Now < until; await Task.Delay(100))
            if (await condition()) return true;
        return false;
    }

    static IServiceProvider? _services;

    /// <summary>
    /// Started on first use and kept for the whole run. Tests run one at a time, so this lazy start
    /// takes no lock.
    /// </summary>
    public static IServiceProvider Services => _services ??= Start();

    /// <summary>Starts the app as the MAUI host does, and waits until its first start has settled on the login page,
    /// which offers the demo login after 2 s.</summary>
    static IServiceProvider Start()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        services.GetRequiredService<Application>().SendStart();
        // Blocks for up to 60 s. The demo question being asked is the sign that the first start
        // has settled.
        if (!SpinWait.SpinUntil(() => PageDialogs.Asked.Any(d => d.Message == LangRes.MessageDemoLoginText), TimeSpan.FromSeconds(60)))
            throw new TimeoutException("the first start did not settle on the login page's demo question");
        return services;
    }

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>The page the shell shows, once it is a <typeparamref name="TPage"/>.</summary>
    public static async Task<TPage> Shown<TPage>() where TPage : Page
    {
        // The message names the page actually shown when the wait fails.
        Assert.True(await Eventually(() => Task.FromResult(Shell.Current.CurrentPage is TPage)), $"shown: {Shell.Current.CurrentPage}");
        return (TPage)Shell.Current.CurrentPage!;
    }

    /// <summary>A tap: calls the handler that the page's XAML or code wires, and waits for it if it returns a task.</summary>
    public static Task Tap(object page, string handler, EventArgs? args = null) =>
        page.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(page, [null, args ?? EventArgs.Empty]) as Task ?? Task.CompletedTask;

    /// <summary>The login page through the flyout. When it appears with a company selected, it fills in that company's
    /// last login, the user's password last: the user types after that.</summary>
    public static async Task<LoginPage> ShowLoginPage()
    {
        if (Shell.Current.CurrentPage is not LoginPage)
        {
            var login = Get<ViewModelLogin>();
            // Cleared first, so that the wait below sees the last login being filled in, not a
            // value left from an earlier test.
            login.UserPassword = "";
            await Shell.Current.GoToAsync("//LoginPage");
            // A last login is filled in only when a company is selected.
            if (Get<IMandant>().MandantId > 0)
                Assert.True(await Eventually(() => Task.FromResult(login.UserPassword != "")), "the last login filled in");
        }
        return await Shown<LoginPage>();
    }

    /// <summary>The setting that a switch or picker of the login page's settings grid is bound to.</summary>
    public static SettingItem<T, IGrundlagen> Setting<T>(LoginPage page, string grid, string name) =>
        page.FindByName<Grid>(grid).Children.OfType<BindableObject>().SelectMany(c => c.Bindings.Values).OfType<Binding>()
            .Select(b => b.Source).OfType<SettingItem<T, IGrundlagen>>().First(s => s.Name == name);

    /// <summary>Goes to the login page through the flyout, types the demo company and a user, taps login and waits for
    /// the main page.</summary>
    public static async Task<ErfassungPage> LoginOnLoginPage(string user = "demo", string password = "demo")
    {
        var page = await ShowLoginPage();
        var login = Get<ViewModelLogin>();
        (login.MandantPin, login.MandantPassword, login.CryptoKey, login.UserKurz, login.UserPassword) = ("2001", "demo", "demo123", user, password);
        await Tap(page, "OnButtonUserLoginClick");
        return await Shown<ErfassungPage>();
    }

    /// <summary>A data row as the cloud sends it: the entity encrypted with the company's key.</summary>
    public static Data Row(long id, string type, object entity, string encryptionPassword) => new()
    {
        Dat_ID = id, Dat_Typ = type, Dat_Key = "", Dat_TimeStamp = DateTime.Now,
        Dat_Value = AesHelper.EncryptToBase64(encryptionPassword, JsonConvert.SerializeObject(entity)),
    };
}

/// <summary>Hands the data processor prepared rows, page by page, as the REST client would.</summary>
public class RowsFromCloud(params Data[] rows) : ITimeRemoteClient
{
    public Task<Tuple<List<Data>, int>> GetDataEntries(int mandantId, long lastDatId, long numberOfItemsToGet,
        DataTypes dataTypesToGet = DataTypes.All, bool excludeDeleted = false, bool getNewestOnly = false)
    {
        // Rows are handed out in the order given. With IDs 1 to 5, lastDatId 2 and a page size of
        // 2, this returns rows 3 and 4 and reports 1 row still to come.
        var page = rows.Where(r => r.Dat_ID > lastDatId).Take((int)numberOfItemsToGet).ToList();
        return Task.FromResult(Tuple.Create(page, rows.Count(r => r.Dat_ID > lastDatId) - page.Count));
    }

    /// <summary>
    /// Posted changes and files are discarded.
    /// </summary>
    public Task PostChange<T>(T entity, Guid guid, string encryptionPassword, int mandantId) where T : IAppTypeBase => Task.CompletedTask;

    public Task PostFile(string filePath, string password, int mandantId) => Task.CompletedTask;
}
