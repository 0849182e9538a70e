namespace TalriTia.SignalR;

/// <summary>Names of the methods the server calls on the clients.</summary>
public static class SignalrMethodNames
{
    public const string DataUpdateAvailable = nameof(DataUpdateAvailable);
}
