/*
 * Carries the hub's answer to a login: MandantID, status, MandantFirma, adapter mode and a check
 * string, all fixed at construction. ConnectionID and ServerResponse stay settable, and
 * SignalRClient.LoginAsync fills ConnectionID from its own connection. ResponseMessage groups
 * extra server information such as a message, the app version and the server time.
 */
using System;

namespace TalriTia.SignalR;

public class LoginResult
{
    /// <summary>
    /// The optional parameters let the client build a minimal result, as LoginAsync does with (0,
    /// LoginStatus.Error) when it is not connected.
    /// </summary>
    public LoginResult(int mandantId, LoginStatus loginStatus, string mandantFirma = "", AdapterModus adapterModus = AdapterModus.None, string cryptoCheckString = "")
    {
        MandantID = mandantId;
        LoginStatus = loginStatus;
        MandantFirma = mandantFirma;
        AdapterModus = adapterModus;
        CryptoCheckString = cryptoCheckString;
    }

    /// <summary>
    /// The ID of the mandant which was logged in
    /// </summary>
    public int MandantID { get; }

    public string MandantFirma { get; }

    public LoginStatus LoginStatus { get; }

    public AdapterModus AdapterModus { get; }

    public string CryptoCheckString { get; }

    public string? ConnectionID { get; set; }

    public ResponseMessage ServerResponse { get; set; }

    public override string ToString()
    {
        return $"Login with status {LoginStatus} for Mandant-ID {MandantID}";
    }

    public record ResponseMessage(string Message, SignalRMessageOption Option, string AppVersion, DateTime ServerTime, string Stats, string Platform, int Debug);
}
