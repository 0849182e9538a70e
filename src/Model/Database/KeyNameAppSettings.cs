/*
 * Holds the GrundlagenKey objects that name app-wide settings, such as the last mandant and user,
 * the device Guid and the terminal values. Each key is built from its name string followed by
 * three empty strings.
 */
namespace PocketTime.Model.Database;

public static class KeyNameAppSettings
{
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey DbVersion = new("DbVersion", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastMandantId = new("LastMandantId", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey LastUserId = new("LastUserId", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey DeviceGuid = new("DeviceGuid", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey TerminalActive = new("TerminalActive", "", "", "");
    public static readonly TalriTia.Database.Grundlagen.GrundlagenKey TerminalTimeout = new("TerminalTimeout", "", "", "");
}
