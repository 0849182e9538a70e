/*
 * Manages a single HubConnection to a SignalR hub and logs in over it. StartLogin runs on a
 * background task: it disposes any earlier connection that has a ConnectionID, then calls
 * ConnectAndLoginAsync. That method rebuilds the connection on each attempt, races the start
 * against a 5-second timeout, and retries at the configured interval. It then invokes the hub's
 * "Login" method and raises OnLogin. Every new connection gets a Closed handler that clears the
 * login state and, while _automaticReconnect is true, starts a new login. DisposeAsync sets that
 * flag to false while it stops the connection, and _connectingInProgress makes Reconnect skip
 * calls while a run is already underway.
 */
using System;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;

namespace TalriTia.SignalR.Client;

/// <summary>
/// Opens a client connection to SignalR Server
/// Provides .OnLogin Event and .Login(LoginData Data) method
/// Provides .HubConnection which is the open connection for further communication
/// </summary>
public class SignalRClient : ISignalRClient
{
    /// <summary>
    /// Copied from the options. Every HubConnection in this class is built with this value.
    /// </summary>
    private readonly string Url;

    public LoginResult? LoginResult { get; private set; }

    /// <summary>
    /// Both conditions are required. The Closed handler sets LoginResult to null, so a dropped
    /// connection reads as false even before a reconnect finishes.
    /// </summary>
    public bool ConnectedAndLoggedIn =>
        Connection is { State: HubConnectionState.Connected } && LoginResult is { LoginStatus: LoginStatus.Success };

    /// <summary>
    /// The client connection object from SignalR
    /// </summary>
    public HubConnection Connection { get; private set; }


    /// <summary>
    /// The MandantID returned by the server upon successful login
    /// </summary>
    public int MandantId { get; private set; }


    /// <summary>
    /// The Connection ID for the last connection made
    /// </summary>
    public string? ConnectionID { get; private set; }

    /// <summary>
    /// Occurs when the login was called and the login was successful
    /// </summary>
    public event EventHandler<SignalRConnectedAndLoggedInEventArgs>? OnLogin;
    

    public event Action? OnConnect;

    public event Action? OnDisconnect;

    public event Action? OnConnectionTimeout;

    /// <summary>
    /// Only the first completed login waits WaitTimeBeforeFirstEventEmit before raising OnLogin.
    /// </summary>
    private bool _firstTimeConnecting = true;
    private readonly SignalROptions _options;
    /// <summary>
    /// DisposeAsync sets this to false while it stops the connection and then restores the option
    /// value. The Closed handler reads it to decide whether to log in again.
    /// </summary>
    private bool _automaticReconnect = true;
    /// <summary>
    /// Set by StartLogin. It is cleared after LoginAsync returns, or when the background task
    /// catches an exception.
    /// </summary>
    private bool _connectingInProgress;


    /// <summary>
    /// Throws ArgumentNullException when the URL is missing, or when ConnectNow is true and
    /// LoginData is null. With ConnectNow set, the login starts in the background before the
    /// constructor returns.
    /// </summary>
    public SignalRClient(IOptions<SignalROptions> options)
    {
        if (options.Value.SignalRUrl == null)
        {
            throw new ArgumentNullException(nameof(options), "SignalR URL not provided in the options");
        }

        _options = options.Value;
        Url = _options.SignalRUrl;

        _automaticReconnect = _options.AutomaticReconnect;
        // The shown code never starts this instance. ConnectAndLoginAsync disposes it and builds a
        // new one before its first attempt.
        Connection = new HubConnectionBuilder().WithUrl(Url).Build();


        if (options.Value.ConnectNow)
        {
            if (options.Value.LoginData == null)
            {
                throw new ArgumentNullException(nameof(options), "LoginData URL not provided in the options");
            }

            StartLogin(options.Value.LoginData, false);
        }
    }

    /// <summary>
    /// Reuses the LoginData held in the options, which were set through configuration or by
    /// StartLogin with storeLoginData.
    /// </summary>
    public void Reconnect()
    {
        if (_connectingInProgress)
        {
            Log.logger.Warn("reconnecting skipped because already in progress");
            return;
        }

        StartLogin(_options.LoginData!, false);
    }

    //Called Ctor with LoginData or IUserDialogs.PromptLoginData
    public void StartLogin(LoginDataClient loginData, bool storeLoginData = false, bool retry = true)
    {
        // Returns at once and does the work on a thread-pool task, so exceptions never reach the
        // caller. They are logged, and _connectingInProgress is reset. With storeLoginData true,
        // later Reconnect calls use these login data.
        Log.Trace("Start SignalR Login");
        _connectingInProgress = true;
        if (storeLoginData)
        {
            _options.LoginData = loginData;
        }

        Task.Run(async () =>
        {
            // DisposeAsync turns off automatic reconnect while it stops the old connection, so its
            // Closed handler does not start a second login alongside this one.
            if (ConnectionID != null)
            {
                await DisposeAsync();
            }

            Log.logger.Trace($"{Environment.CurrentManagedThreadId} Dispose finished, start connecting with {loginData}"
            );

            try
            {
                await ConnectAndLoginAsync(loginData, retry);
            }
            catch (Exception e)
            {
                Log.Error(e);
                _connectingInProgress = false;
            }
        });
    }

    /// <summary>
    /// Also stops automatic reconnect
    /// </summary>
    public async Task DisposeAsync()
    {
        Log.logger.Debug($"{Environment.CurrentManagedThreadId} Dispose SignalRClient with ConnectionId {ConnectionID}");

        // This must happen before StopAsync, because stopping raises Closed, and the handler would
        // otherwise call StartLogin.
        _automaticReconnect = false;
        await Connection.StopAsync();
        Log.AssertAndError(Connection.State == HubConnectionState.Disconnected,
            $"Dispose: Connection state is {Connection.State}");
        Log.AssertAndError(Connection.ConnectionId == null,
            "Dispose: Connection ID should be null is " + Connection.ConnectionId);
        await Connection.DisposeAsync();
        Log.logger.Debug($"Connection disposed {Connection.ConnectionId}, {Connection}");

        // Leaves Connection pointing at a usable, undisposed instance after the old one is
        // disposed.
        Connection = new HubConnectionBuilder().WithUrl(Url).Build();
        await Task.Delay(10);
        _automaticReconnect = _options.AutomaticReconnect;
    }

    /// <summary>
    /// Starts the connection and races it against a delay of timeoutSeconds × 1000 ms, so the
    /// default of 5 gives 5000 ms. Success is judged by the connection State, not by which task
    /// finished first. On failure, a start that has not completed successfully is cancelled,
    /// stopped and disposed, then OnConnectionTimeout is raised and the method returns false.
    /// </summary>
    private async Task<bool> ConnectSuccessful(HubConnection connection, int timeoutSeconds = 5)
    {
        var cancellation = new CancellationTokenSource();
        try
        {
            var doOpenConnection = connection.StartAsync(cancellation.Token);
            var doTimout = Task.Delay(timeoutSeconds * 1000);
            // WhenAny does not rethrow a faulted StartAsync. A start that fails early leaves the
            // State not Connected and takes the timeout path.
            await Task.WhenAny(doOpenConnection, doTimout);
            if (connection.State != HubConnectionState.Connected) //Timeout
            {
                Log.logger.Trace(connection.ConnectionId + " SignalR Connection timeout");
                if(!doOpenConnection.IsCompletedSuccessfully)
                {
                    await cancellation.CancelAsync();
                    await connection.StopAsync();
                    await connection.DisposeAsync();
                }
                OnConnectionTimeout?.Invoke();
                return false;
            }

            OnConnect?.Invoke();
            return true;
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Opens the SignalR connection and logs in
    /// </summary>
    public async Task ConnectAndLoginAsync(LoginDataClient loginData, bool retryOverride = true)
    {
        // Retries happen only when the interval is non-zero and retryOverride is true. An interval
        // of TimeSpan.Zero means a single attempt.
        bool retry = _options.SignalRRetryInterval != TimeSpan.Zero;
        if (!retryOverride)
        {
            retry = false;
        }
        do
        {
            Log.logger.Debug($"{Environment.CurrentManagedThreadId} SignalR connecting to {Url}");
            Connection.ServerTimeout = TimeSpan.FromSeconds(30);
            {
                // Each attempt discards the previous Connection and attaches a new Closed handler
                // to the new instance.
                await Connection.DisposeAsync();
                Connection = new HubConnectionBuilder().WithUrl(Url).Build();

                // Captures this call's loginData. On close it clears ConnectionID and LoginResult,
                // returns early if automatic reconnect is off, and otherwise starts a fresh login
                // with the same data.
                Connection.Closed += async ex =>
                {
                    OnDisconnect?.Invoke();
                    Log.logger.Trace($"{ConnectionID} SignalR disconnect, {Connection.ConnectionId}, _automaticReconnect: {_automaticReconnect}");
                    ConnectionID = null;
                    LoginResult = null;
                    if (!_automaticReconnect)
                        return; //Connection closed by Task canceler
                    Log.logger.Info(Connection.ConnectionId + " SignalR connection " + ConnectionID + " closed by Hub" +
                                    (ex == null ? "" : ": " + ex.Message));
                    await Task.Delay(10); //Needs extra thread

                    StartLogin(loginData, false);
                };

                try
                {
                    var connected = await ConnectSuccessful(Connection);
                    // A successful connect ends the loop. A timeout retries only if an interval is
                    // set and retryOverride is true.
                    retry = !connected && _options.SignalRRetryInterval != TimeSpan.Zero;
                    if (!retryOverride)
                    {
                        retry = false;
                    }
                }
                catch (HttpRequestException e)//Cant catch SignalR Connection Exception. Exception rises to consol
                {
                    Log.Error("Connection error: " + e.Message);
                    // retryOverride is not consulted here, so an HttpRequestException leads to a
                    // retry whenever an interval is configured.
                    retry = _options.SignalRRetryInterval != TimeSpan.Zero;
                }

                if (retry)
                {
                    await Task.Delay(_options.SignalRRetryInterval);
                }
            }
        } while (retry);

        // The loop can end without a connection, for example when retry is off after a timeout.
        // These calls only log warnings, and LoginAsync then returns an Error result.
        Log.AssertAndWarn(Connection.ConnectionId != null, "Connection ID null " + Connection.ConnectionId);
        Log.AssertAndWarn(Connection.State == HubConnectionState.Connected, $"Connection state: {Connection.State}");

        ConnectionID = Connection.ConnectionId;
        Log.logger.Debug("SignalR connected with ID " + ConnectionID);
        Log.logger.Debug($"Login with {loginData}");
        LoginResult = await LoginAsync(loginData);

        _connectingInProgress = false; //Set before event, in case new login is reuqested in OnLogin

        if (_firstTimeConnecting)
        {
            await Task.Delay(_options.WaitTimeBeforeFirstEventEmit);
            _firstTimeConnecting = false;
        }

        // Raised after both successful and failed logins, so handlers must check
        // LoginResult.LoginStatus. Password receives MandantPW, not MandantPwDecrypted.
        OnLogin?.Invoke(this,
            new SignalRConnectedAndLoggedInEventArgs(Connection, LoginResult, loginData.MandantPin, loginData.MandantPW!, loginData));
    }

    /// <summary>    
    /// Sends the <see cref="LoginData"/> to the SignalR Server
    /// </summary>    
    /// <returns>
    /// <see cref="LoginResult"/>
    /// </returns>
    public async Task<LoginResult> LoginAsync(LoginDataClient loginData)
    {
        // When not connected, the hub is not invoked and the method returns LoginResult(0, Error).
        if (Connection == null || Connection.State != HubConnectionState.Connected)
        {
            Log.logger.Error("Could not login: Not connected");
            return new LoginResult(0, LoginStatus.Error);
        }

        LoginResult result = await Connection.InvokeAsync<LoginResult>("Login", loginData);

        string message = $"Login done for Mandant-PIN {loginData.MandantPin}; Result: " +
                         Enum.GetName(typeof(LoginStatus), result.LoginStatus);

        if (result.LoginStatus == LoginStatus.Success)
        {
            Log.logger.Info(message);
        }
        else
        {
            Log.logger.Error(message);
        }

        // Overwritten with whatever the server returned, including on failed logins.
        MandantId = result.MandantID;
        // Replaces ConnectionID with the current connection's id on the client side.
        result.ConnectionID = Connection.ConnectionId;
        return result;
    }
}

/// <summary>
/// Bundles the connection, the login result, the pin, the password and the full login data for
/// OnLogin handlers.
/// </summary>
public class SignalRConnectedAndLoggedInEventArgs : EventArgs
{
    public SignalRConnectedAndLoggedInEventArgs(HubConnection connection, LoginResult loginResult, int pin, string password, LoginDataClient loginData)
    {
        Connection = connection;
        LoginResult = loginResult;
        Password = password;
        MandantPin = pin;
        LoginData = loginData;
    }

    public LoginResult LoginResult { get; set; }

    public string Password { get; set; }

    public int MandantPin { get; set; }

    public LoginDataClient LoginData { get; }

    public HubConnection Connection { get; set; }
}
