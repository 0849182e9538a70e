// Stand-in replacement of the PocketTime cloud service: builds and starts the web host (127.0.0.1 only) with
// the SignalR hub at /signalr and the REST endpoints under /api that the app calls (data, changes, files, updates).
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using TalriTia.SignalR;
using TalriTia.Update;

namespace PocketTime.SyncServer;

public static class SyncServerHost
{
    /// <summary>Starts the server on <paramref name="url"/> (port 0 = a free port) with the data file's mandants.</summary>
    public static Task<WebApplication> StartAsync(string dataFile, string url = "http://127.0.0.1:0") =>
        StartAsync(SyncStore.LoadFile(dataFile), url);

    public static async Task<WebApplication> StartAsync(SyncStore store, string url = "http://127.0.0.1:0")
    {
        var app = Build(store, url);
        await app.StartAsync();
        return app;
    }

    /// <summary>The address the server listens on, e.g. "http://127.0.0.1:41234/".</summary>
    public static string GetAddress(this WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";

    public static SyncStore GetStore(this WebApplication app) => app.Services.GetRequiredService<SyncStore>();

    public static WebApplication Build(SyncStore store, string url)
    {
        foreach (var u in url.Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (new Uri(u).Host != "127.0.0.1")
                throw new ArgumentException($"the stand-in sync server binds to 127.0.0.1 only, not {u}");

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddSingleton(store);
        builder.Services.AddSignalR();
        var app = builder.Build();

        var hub = app.Services.GetRequiredService<IHubContext<SyncHub>>();
        Action<int> push = mandantId => _ = hub.Clients.Group(SyncHub.Group(mandantId))
            .SendAsync(SyncHub.DataUpdateAvailable, new SignalRNotification { Target = ClientType.App });
        store.DataChanged += push;
        app.Lifetime.ApplicationStopping.Register(() => store.DataChanged -= push); // a store may outlive its host

        app.MapHub<SyncHub>("/signalr");
        app.MapGet("/api/data/{from:long}/{count:int}", GetData);
        app.MapPost("/api/change", PostChange);
        app.MapPost("/api/files/uploadApp", UploadFile);
        app.MapGet("/api/update/latest/{proId:int}", (int proId) => Json(store.LatestVersion(proId) is { } version
            ? new VersionCloud { Ver_Name = version.Name, Ver_Autoupdate = version.AutoUpdate } : null));
        app.MapGet("/api/update/download/{proId:int}", (int proId) =>
            store.LatestVersion(proId) is { } version ? Json(Download(version)) : Results.NotFound());
        app.MapPost("/api/admin/command/{mandantId:int}/{key}", (int mandantId, string key) =>
            store.FindMandant(mandantId) == null ? Results.NotFound() : Results.Ok(store.AddCommand(mandantId, key)));
        app.MapPost("/api/admin/entity/{mandantId:int}/{type}", async (int mandantId, string type, HttpRequest request) =>
        {
            if (store.FindMandant(mandantId) == null) return Results.NotFound();
            using var reader = new StreamReader(request.Body);
            return Results.Ok(store.AddEntity(mandantId, type, await reader.ReadToEndAsync()));
        });
        return app;
    }

    /// <summary>Checks MandantId and the connection id (header Authorization, optionally "Bearer "-prefixed).
    /// A missing id is accepted unless RequireConnectionId; a given one must be logged in for that mandant.</summary>
    private static IResult? Check(HttpRequest request, SyncStore store, out int mandantId)
    {
        if (!int.TryParse(request.Headers["MandantId"], out mandantId))
            return Results.BadRequest("header MandantId missing");
        if (store.FindMandant(mandantId) == null)
            return Results.NotFound($"unknown mandant {mandantId}");
        var connectionId = request.Headers.Authorization.ToString();
        if (connectionId.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            connectionId = connectionId[7..];
        connectionId = connectionId.Trim();
        if (connectionId.Length == 0)
            return store.RequireConnectionId ? Results.Unauthorized() : null;
        return store.MandantOfConnection(connectionId) == mandantId ? null : Results.Unauthorized();
    }

    private static IResult GetData(long from, int count, HttpRequest request, HttpResponse response, SyncStore store)
    {
        if (Check(request, store, out var mandantId) is { } refused) return refused;
        bool.TryParse(request.Headers["ExcludeDeleted"], out var excludeDeleted);
        bool.TryParse(request.Headers["GetNewestOnly"], out var newestOnly);
        var (rows, remaining) = store.GetPage(mandantId, from, Math.Min(count, 10000), request.Headers["SpecificType"].ToString(),
            excludeDeleted, newestOnly);
        response.Headers["X-remainingData"] = remaining.ToString();
        return Json(rows);
    }

    /// <summary>A JSON body as the app reads it (Newtonsoft, property names as declared).</summary>
    private static IResult Json(object? value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");

    /// <summary>What update/download sends (the app's UpdateDownload): a zip made here that holds the version's
    /// installer file (a small text file), named after it, and the zip's MD5 in hex.</summary>
    private static object Download(UpdateVersion version)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
        using (var installer = new StreamWriter(archive.CreateEntry(version.File).Open()))
            installer.Write($"Installer of product {version.ProId}, version {version.Name} (stand-in sync server)");
        var data = zip.ToArray();
        return new { FileName = version.File + ".zip", Md5 = Convert.ToHexStringLower(MD5.HashData(data)), Data = data };
    }

    private static async Task<IResult> PostChange(HttpRequest request, SyncStore store)
    {
        if (Check(request, store, out var mandantId) is { } refused) return refused;
        var type = request.Headers["Type"].ToString();
        if (type.Length == 0 || !Guid.TryParse(request.Headers["Guid"], out var guid))
            return Results.BadRequest("headers Type and Guid required");
        using var reader = new StreamReader(request.Body);
        var body = (await reader.ReadToEndAsync()).Trim();
        if (body.StartsWith('"')) // sent as a JSON string
            body = JsonConvert.DeserializeObject<string>(body) ?? "";
        var datId = store.AddChange(mandantId, type, guid, body, request.Headers["DbKey"].ToString());
        return Results.Ok(datId);
    }

    private static async Task<IResult> UploadFile(HttpRequest request, SyncStore store)
    {
        if (Check(request, store, out var mandantId) is { } refused) return refused;
        string fileName;
        byte[] content;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file == null) return Results.BadRequest("no file in form");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            (fileName, content) = (file.FileName, ms.ToArray());
        }
        else
        {
            using var ms = new MemoryStream();
            await request.Body.CopyToAsync(ms);
            (fileName, content) = (request.Headers["FileName"].ToString(), ms.ToArray());
        }
        store.AddFile(new UploadedFile(mandantId, request.Headers["Type"].ToString(), fileName, content, DateTime.Now));
        return Results.Ok();
    }
}
