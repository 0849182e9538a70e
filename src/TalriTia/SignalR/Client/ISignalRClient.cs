/*
 * Contract for a SignalR hub client. It exposes the HubConnection, the login state, the mandant id
 * and the connection id, and raises events on connect, disconnect, timeout and login. StartLogin
 * can optionally store the login data and retry. The delegate takes the connection and returns a
 * Task.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace TalriTia.SignalR.Client;

public delegate System.Threading.Tasks.Task EventConnectedAndLoggedIn(HubConnection connection);
public interface ISignalRClient
{
	HubConnection Connection { get; }
	bool ConnectedAndLoggedIn { get; }
	public event EventHandler<SignalRConnectedAndLoggedInEventArgs> OnLogin;
	public event Action OnConnect;
	public event Action OnDisconnect;
	public event Action OnConnectionTimeout;
	int MandantId { get; }
	string ConnectionID { get; }
	void Reconnect();
	Task DisposeAsync();

	void StartLogin(LoginDataClient loginData, bool storeLoginData = false, bool retry = true);
}
