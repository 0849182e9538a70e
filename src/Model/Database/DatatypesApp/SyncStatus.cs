namespace PocketTime.Model.Database.DatatypesApp;
/// <summary>
/// Values are implicit from zero, so New is the default of an unset field; inserting or reordering
/// members renumbers every later one.
/// </summary>
public enum SyncStatus
{
    /// <summary>
    /// kein Eintrag in DB_CLOUD, neuer Record in der APP, wurde aber noch nie in die Cloud gesendet
    /// </summary>
    New,

    /// <summary>
    /// App Record und DB_CLOUD Record unterschiedlich
    /// </summary>
    Edit,

    /// <summary>
    /// App Record und DB_CLOUD Record sind gleich aber LanmeNo noch nicht bestätigt
    /// </summary>
    Cloud,

    /// <summary>
    /// DB_Cloud Record = LanmeNo aber folder in DB_CLOUD wurde von LanmeNo noch nicht ausgelesen
    /// </summary>
    Confirmed,

    /// <summary>
    /// Alles synced
    /// </summary>
    Synced,

    /// <summary>
    /// Problem BO Time
    /// </summary>
    BoError
}
