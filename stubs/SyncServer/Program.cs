// Stand-in replacement of the PocketTime cloud service: command-line start.
// dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080 --data stubs/SyncServer/demo.json [--files DIR] [--require-connection-id]
using PocketTime.SyncServer;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var store = SyncStore.LoadFile(Arg("--data", Path.Combine(AppContext.BaseDirectory, "demo.json")));
store.FilesFolder = Arg("--files", "") is { Length: > 0 } files ? files : null;
store.RequireConnectionId = args.Contains("--require-connection-id");
var app = await SyncServerHost.StartAsync(store, Arg("--urls", "http://127.0.0.1:5080"));
Console.WriteLine($"PocketTime stand-in sync server on {app.GetAddress()} with mandants {string.Join(", ", store.Mandants.Select(m => m.Id))}");
await app.WaitForShutdownAsync();
