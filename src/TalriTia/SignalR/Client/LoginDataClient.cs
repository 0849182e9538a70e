/*
 * Holds the login data a client sends to the hub's Login method: MandantId, pin and stored
 * password, server identity and version, client type, a check string and device details.
 */
using TalriTia.Crypto;
using System;

namespace TalriTia.SignalR.Client;

public class LoginDataClient
{
    public string RequiredAppVersion { get; set; } =  "1.0.0";
    public int MandantId { get; set; }

    public int MandantPin { get; set; }

    public string? MandantPW { get; set; }

    /// <summary>
    /// Calls RC4.Decrypt on MandantPW, with null as the second argument, on every read. Nothing is
    /// cached.
    /// </summary>
    public string? MandantPwDecrypted => RC4.Decrypt(MandantPW, null);

     public Guid ServerGuid { get; set; }

    public int ServerVersion { get; set; }

    /// <summary>
    /// True if a newer version of the app ist available, False otherwise
    /// </summary>
    public bool InfoAppUpdate { get; set; }

    public ClientType ClientType { get; set; }

    public string? CryptoCheckStringApp { get; set; }

    public DeviceInfo? DeviceInformation { get; set; }

    public override string ToString()
    {
        // Masks the password. SignalRClient writes this string to its log in StartLogin and
        // ConnectAndLoginAsync.
        return $"MandantPin: '{MandantPin}', MandantPW: '***', Guid: {ServerGuid}";
    }

    public record DeviceInfo(string AppVersion, string Os, string OsVersion, Guid DeviceGuid);
}
