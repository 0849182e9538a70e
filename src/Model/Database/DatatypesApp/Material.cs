/*
 * Maps a PT2_Material row keyed by MAT_ID, with number, label and unit of measure, and inherits
 * the filter columns from SqliteFilter. Unlike the order and project types, its added column is
 * Zusatztext, a settable stored property. AddColumns adds Zusatztext to older tables when it is
 * missing.
 */
using static TalriTia.Log;
using LanmeNo.Model.Database;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_Material")]
public class Material : SqliteFilter, IAppTypeBase, IObjectSelectionType {
    public const string TableName = "PT2_Material";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKey]
    public virtual int MAT_ID { get; set; }
    public string? MAT_Nr { get; set; }
    public string? MAT_Bezeichnung { get; set; }
    public string? MAT_Mengeneinheit { get; set; }

    [Ignore]
    public string DbKey {
        get {
            return MAT_ID.ToString();
        }
        set {
            MAT_ID = int.Parse(value);
        }
    }

    public override string ToString() {
        return $"Material ID {MAT_ID}";
    }

    public string? Bezeichnung {
        get {
            return MAT_Bezeichnung;
        }
    }

    /// <summary>
    /// Passes MAT_Nr through unchanged, null included.
    /// </summary>
    public string Filter {
        get {
            return MAT_Nr;
        }
    }

    /// <summary>
    /// Returns true only if Zusatztext was added. Rows already in the table get NULL in the new
    /// column.
    /// </summary>
    internal static async Task<bool> AddColumns(SQLiteAsyncConnection conn) {
        bool wasAnythingUpdated = false;
        if (!await conn.TableHasColumn(TableName, nameof(Zusatztext))) {
            logger.Info($"Add Column for Table PT2_Material: {nameof(Zusatztext)}");
            await conn.ExecuteAsync("ALTER TABLE PT2_Material ADD COLUMN Zusatztext TEXT default null");
            wasAnythingUpdated = true;
        }
        return wasAnythingUpdated;
    }

    public string IdColumnName {
        get;
    } = "MAT_ID";

    public string ListHeader {
        get; set;
    } = "";

    public string ListDetail {
        get; set;
    } = "";

    public string FakturaCode {
        get; set;
    } = "";

    public string Zusatztext { get; set; } = "";
}
