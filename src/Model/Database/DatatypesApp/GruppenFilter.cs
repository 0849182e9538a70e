/*
 * Maps a PT2_Filter row, keyed by PFI_ID, that holds a named SQL fragment for a table. ParseSql
 * fills the fragment's placeholders from a user record in place, so it rewrites this object's
 * PFI_SQL.
 */
using LanmeNo.Model.Database.Datatypes;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_Filter")]
public class GruppenFilter : IAppTypeBase {

    public const string TableName = "PT2_Filter";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKey]
    public int PFI_ID { get; set; }

    public int PFI_BER_ID { get; set; }

    public string? PFI_Tabelle { get; set; }

    public string? PFI_Name { get; set; }

    public string? PFI_SQL { get; set; }

    public override string ToString() {
        return $"GruppenKA GKA_ID {PFI_ID}";
    }

    /// <summary>
    /// Null or empty PFI_SQL is left untouched. Single quotes in USR_Kurz are doubled, so AB'C is
    /// inserted as AB''C, and a null USR_Kurz makes Replace delete [UserKurz]. Once the
    /// placeholders are gone, a second call changes nothing.
    /// </summary>
    internal void ParseSql(TypeUserApp user) {
        if (string.IsNullOrEmpty(PFI_SQL)) {
            return;
        }
        PFI_SQL = PFI_SQL.Replace("[UserKurz]", user.USR_Kurz?.Replace("'", "''"));
        PFI_SQL = PFI_SQL.Replace("[LPE_ID]", user.USR_LPE_ID.ToString());
    }

    [Ignore]
    public string DbKey {
        get {
            return PFI_ID.ToString();
        }
        set {
            PFI_ID = int.Parse(value);
        }
    }

    public string IdColumnName {
        get;
    } = "PFI_ID";
}
