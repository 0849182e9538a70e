/*
 * Configuration that SignalRClient reads in its constructor: hub URL, retry interval, delay before
 * the first OnLogin event, reconnect and connect-now flags, and login data. The LoginData setter
 * validates the pin and password while EnsurePinAndPwAreSet is true.
 */
using TalriTia.SignalR.Client;
using System;

namespace TalriTia.SignalR;

public class SignalROptions
{
    /// <summary>
    /// Defaults to TimeSpan.Zero, which turns retries off in ConnectAndLoginAsync.
    /// </summary>
    public TimeSpan SignalRRetryInterval { get; set; }

    public string? SignalRUrl { get; set; }

    public TimeSpan WaitTimeBeforeFirstEventEmit { get; set; } =
        TimeSpan.FromSeconds(6);    //Wait time for database timestamps and event does not come in before timestamp has been set

    public bool AutomaticReconnect { get; set; } = true;

    private LoginDataClient? _loginData;
    public LoginDataClient? LoginData
    {
        get => _loginData; set
        {
            // The flag is read at the moment of assignment, so setting EnsurePinAndPwAreSet after
            // LoginData does not re-check the data. A null value, a pin of 0 or a null password
            // throws. An empty password passes.
            if (EnsurePinAndPwAreSet)
            {
                if (value == null || value.MandantPin == 0 || value.MandantPW == null )
                {
                    Log.logger.Fatal("MandantPin or MandantPassword not set in Grundlagen");
                    throw new ArgumentException("SignalR Login not set in Grundlagen");
                }
            }

            _loginData = value;
        }
    }

    public bool ConnectNow { get;set; } = true;

    public bool EnsurePinAndPwAreSet { get; set; } = true;
}
