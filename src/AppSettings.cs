/*
 * Holds one compile-time constant, a batch size of 100, shared across the app.
 */
namespace PocketTime;

public static class AppSettings
{
    public const int BatchSizeGetData = 100;
}
