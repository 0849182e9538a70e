// Stand-in replacement of the PocketTime cloud service: the SignalR hub (/signalr). The app calls only
// Login(LoginDataClient) → LoginResult; the server sends DataUpdateAvailable(SignalRNotification).
using Microsoft.AspNetCore.SignalR;
using TalriTia.Crypto;
using TalriTia.SignalR;

namespace PocketTime.SyncServer;

/// <summary>What the hub reads of the app's LoginDataClient (camelCase on the wire; other fields are ignored).</summary>
public sealed class LoginRequest
{
    public int MandantPin { get; set; }
    /// <summary>RC4 hex of the mandant password.</summary>
    public string? MandantPW { get; set; }
    /// <summary>Plain mandant password (the app sends it too).</summary>
    public string? MandantPwDecrypted { get; set; }
    public ClientType ClientType { get; set; }
}

public sealed class SyncHub(SyncStore store, ILogger<SyncHub> log) : Hub
{
    public const string DataUpdateAvailable = "DataUpdateAvailable";

    public static string Group(int mandantId) => "mandant-" + mandantId;

    /// <summary>Always completes with a LoginResult: Success, MandantWrong or Error; never throws.</summary>
    public async Task<LoginResult> Login(LoginRequest? loginData)
    {
        try
        {
            var mandant = loginData == null ? null : store.FindMandantByPin(loginData.MandantPin);
            if (mandant == null || !PasswordMatches(mandant, loginData!))
            {
                log.LogInformation("Login refused for PIN {Pin}", loginData?.MandantPin);
                return new LoginResult(0, LoginStatus.MandantWrong) { ConnectionID = Context.ConnectionId };
            }

            if (store.RemoveConnection(Context.ConnectionId) is { } old)
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, Group(old));
            store.SetConnection(Context.ConnectionId, mandant.Id);
            await Groups.AddToGroupAsync(Context.ConnectionId, Group(mandant.Id));
            log.LogInformation("Login of mandant {Id} on connection {Connection}", mandant.Id, Context.ConnectionId);

            var stats = $"Mandant {mandant.Id}|Rows {store.GetRows(mandant.Id).Count}|Connections {store.GetConnections(mandant.Id).Count}";
            var message = mandant.Message ?? new LoginMessage("", SignalRMessageOption.None, "", "");
            return new LoginResult(mandant.Id, LoginStatus.Success, mandant.Firma, AdapterModus.None, mandant.CryptoCheckString)
            {
                ConnectionID = Context.ConnectionId,
                // DateTime.Now has Kind Local, so it goes on the wire with its offset
                ServerResponse = new LoginResult.ResponseMessage(message.Html, message.Option, message.AppVersion, DateTime.Now, stats,
                    message.Platform, 0),
            };
        }
        catch (Exception e)
        {
            log.LogError(e, "Login failed");
            return new LoginResult(0, LoginStatus.Error);
        }
    }

    private static bool PasswordMatches(MandantInfo mandant, LoginRequest login)
    {
        if (login.MandantPwDecrypted == mandant.Password)
            return true;
        try
        {
            return login.MandantPW != null && RC4.Decrypt(login.MandantPW) == mandant.Password;
        }
        catch (ArgumentException)
        {
            return false; // not hex
        }
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        store.RemoveConnection(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
