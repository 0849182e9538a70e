/*
 * Maps a PT2_Projekt row keyed by PRO_ID. Unlike in Auftrag and Werkauftrag, Filter here is a
 * stored, settable column rather than a value derived from another field. Bezeichnung passes
 * PRO_Bezeichnung through unchanged, and DbKey parses the key with int.Parse. AddColumns adds the
 * PT2_KS column to existing tables when it is missing and reports whether it did.
 */
using static TalriTia.Log;
using LanmeNo.Model.Database;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;



namespace PocketTime.Model.Database.DatatypesApp;

[TableAttribute("PT2_Projekt")]
public class Projekt : SqliteFilter, IAppTypeBase, IObjectSelectionType, IHtmlObject, ITypeFakturaCode, ITypeKostenstelle {
    public const string TableName = "PT2_Projekt";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKey]
    public virtual int PRO_ID { get; set; }
    public string? PRO_Nr { get; set; }
    public string? PRO_Bezeichnung { get; set; }
    /// <summary>
    /// Mapped as its own column; nothing in this class derives it from PRO_Nr or any other field.
    /// </summary>
    public string? Filter { get; set; }
    public bool PRO_Abgeschlossen { get; set; }


    public override string ToString() {
        return $"Projekt ID {PRO_ID}";
    }

    [Ignore]
    public string DbKey {
        get {
            return PRO_ID.ToString();
        }
        set {
            PRO_ID = int.Parse(value);
        }
    }

    public string? Bezeichnung {
        get {
            return PRO_Bezeichnung;
        }
    }

    public string? PT2_KS { get; set; }

    /// <summary>
    /// True only if the ALTER TABLE ran; an up-to-date table is left as it is and false is
    /// returned.
    /// </summary>
    internal static async Task<bool> AddColumns(SQLiteAsyncConnection conn) {
        bool wasAnythingUpdated = false;
        if (!await conn.TableHasColumn(TableName, nameof(PT2_KS))) {
            logger.Info($"Add Column for Table PT2_Projekt: {nameof(PT2_KS)}");
            await conn.ExecuteAsync("ALTER TABLE PT2_Projekt ADD COLUMN PT2_KS TEXT default null");
            wasAnythingUpdated = true;
        }
        return wasAnythingUpdated;
    }

    public string Zusatztext => "";

    public string IdColumnName {
        get;
    } = "PRO_ID";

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
