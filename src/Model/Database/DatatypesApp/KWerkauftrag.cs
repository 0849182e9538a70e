/*
 * Maps a PT2_KWerkauftrag row with the same RKA_ columns, key handling and PT2_KS upgrade as
 * Auftrag. Bezeichnung turns a null RKA_Bezeichnung into empty text. Filter differs from Auftrag
 * because it passes null through, so callers comparing filters must allow for null.
 */
using static TalriTia.Log;
using LanmeNo.Model.Database;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_KWerkauftrag")]
public class Werkauftrag : SqliteFilter, IAppTypeBase, IObjectSelectionType, IHtmlObject, ITypeFakturaCode, ITypeKostenstelle {
    public const string TableName = "PT2_KWerkauftrag";

    string IAppTypeBase.TableName => TableName;

    [Ignore]
    public string DbKey {
        get {
            return RKA_ID.ToString();
        }
        set {
            RKA_ID = int.Parse(value);
        }
    }

    public int RKA_ADR_ID { get; set; }
    public string? RKA_Bezeichnung { get; set; }
    public string? RKA_ExtAufNr { get; set; }

    [PrimaryKey]
    public virtual int RKA_ID { get; set; }
    public int RKA_PRO { get; set; }
    public string? RKA_Status { get; set; }

    public override string ToString() {
        return $"Werkauftrag ID {RKA_ID}";
    }

    public string Bezeichnung {
        get {
            return RKA_Bezeichnung ?? "";
        }
    }

    /// <summary>
    /// Unlike Bezeichnung above, a null RKA_ExtAufNr is returned as null rather than "".
    /// </summary>
    public string? Filter {
        get {
            return RKA_ExtAufNr;
        }
    }

    public string? PT2_KS { get; set; }

    /// <summary>
    /// Returns true only when the ALTER TABLE ran. A second call finds the column and returns
    /// false, so repeating the upgrade is harmless.
    /// </summary>
    internal static async Task<bool> AddColumns(SQLiteAsyncConnection conn) {
        bool wasAnythingUpdated = false;
        if (!await conn.TableHasColumn(TableName, nameof(PT2_KS))) {
            logger.Info($"Add Column for Table PT2_KWerkauftrag: {nameof(PT2_KS)}");
            await conn.ExecuteAsync("ALTER TABLE PT2_KWerkauftrag ADD COLUMN PT2_KS TEXT default null");
            wasAnythingUpdated = true;
        }
        return wasAnythingUpdated;
    }

    public string Zusatztext => "";

    public string IdColumnName {
        get;
    } = "RKA_ID";

    public string ListHeader {
        get; set;
    } = "";

    public string ListDetail {
        get; set;
    } = "";

    public string Html {
        get; set;
    } = "";

    public string FakturaCode {
        get; set;
    } = "";
}
