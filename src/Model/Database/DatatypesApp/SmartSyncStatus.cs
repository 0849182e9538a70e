namespace PocketTime.Model.Database.DatatypesApp;

/// <summary>
/// None makes Dateien.StatusSymbol show nothing, whatever the SyncStatus.
/// </summary>
public enum SmartSyncStatus
{
    /// <summary>
    /// Alles OK
    /// </summary>
    Ok,


    /// <summary>
    /// Konflikt
    /// </summary>
    Problem,

    /// <summary>
    /// Nichts zu melden
    /// </summary>
    None
}
