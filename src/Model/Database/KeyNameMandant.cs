/*
 * Holds the GrundlagenKey objects that name settings kept for one mandant, apart from the app-wide
 * keys in KeyNameAppSettings. They cover sync state, paused-entry state, the last chosen views and
 * filters, user preferences and team-entry state. Each is a static readonly field built from a
 * name string and three empty strings, so all code that reads or writes a setting shares one
 * instance and one name.
 */
namespace PocketTime.Model.Database;

public static class KeyNameMandant
{
    /// <summary>
    /// This uses the same name string as KeyNameAppSettings.DbVersion, so the name alone does not
    /// tell the two keys apart.
    /// </summary>
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey DbVersion = new("DbVersion", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastLpeId = new("LastUserId", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LatestDatId = new("LatestDatId", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey MandantId = new("MandantId", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey PauseStartTime = new("PauseStartTime", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey PausedErfassungsId = new("PausedErfassungsId", "", "", "");
    
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastErfassungView = new("LastErfassungView", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastTimeFilterErfassung = new("LastTimeFilterErfassung", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastTimeFilterPresence = new("LastTimeFilterPresence", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastGrouping = new("LastGrouping", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastFullSync = new("LastFullSync", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastDatIdsSpecificTypes = new("LastDatIdsSpecificTypes", "", "", "");

    /// <summary>
    /// For every key with the Setting prefix, the name string matches the field name.
    /// </summary>
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey SettingTimeFastSelection =
        new("SettingTimeFastSelection", "", "", "");

    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey SettingStayInEditMask =
        new("SettingStayInEditMask", "", "", "");

    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey SettingTheme = new("SettingTheme", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey SettingLanguage = new("SettingLanguage", "", "", "");

    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey SettingObjectSelectionInitialLoad =
        new("SettingObjectSelectionInitialLoad", "", "", "");    
    
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey SettingWindowsFullScreen =
        new("SettingWindowsFullScreen", "", "", "");

    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey TeamErfLightLastUser =
        new("TeamErfLightLastUser", "", "", "");

    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey TeamErfLastUserList =
        new("TeamErfLastUserList", "", "", "");
}
