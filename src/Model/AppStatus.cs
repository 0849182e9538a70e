/*
 * App connectivity and sync states; Unknown is the default zero value.
 */
namespace PocketTime.Model;
public enum AppStatus
{
    Unknown,
    OnlineAllDataSynced,
    OnlineSyncingInProgress,
    OnlineLanmeNoOffline,
    Offline
}
