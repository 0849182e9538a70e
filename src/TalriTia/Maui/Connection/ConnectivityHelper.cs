namespace TalriTia.Maui.Connection;

/// <summary>Tells whether the device can reach the internet.</summary>
public class ConnectivityHelper
{
    public NetworkAccess NetworkAccess => Connectivity.Current.NetworkAccess;
}
