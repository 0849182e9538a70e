/*
 * Maps PT2_User rows on top of TimeUser, keyed by USR_ID, and keeps USR_IsAppUser out of storage.
 * AddColumns upgrades older tables with the USR_Admin and LPE_Nr columns. The Ncl_ constants hold
 * the property names USR_Kurz and USR_LPE_ID as compile-time strings.
 */
using static TalriTia.Log;
using LanmeNo.Model.Database.Datatypes;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_User")]
public class TypeUserApp : TimeUser, IAppTypeBase {
    public const string Ncl_UserKurzName = nameof(USR_Kurz);
    public const string Ncl_UserLpeId = nameof(USR_LPE_ID);

    string IAppTypeBase.TableName => TableName;

    [PrimaryKeyAttribute]
    public override int USR_ID { get; set; }

    public override string ToString() {
        return $"User LPE_ID {USR_LPE_ID}, Name {USR_UserName}";
    }

    [Ignore]
    public string DbKey {
        get {
            return USR_ID.ToString();
        }
        set {
            USR_ID = int.Parse(value);
        }
    }

    [Ignore]
    public override bool USR_IsAppUser {
        get; set;
    }

    /// <summary>
    /// Each column is checked separately, so a table that already has USR_Admin still gets LPE_Nr.
    /// The result is true if either column was added.
    /// </summary>
    public static async Task<bool> AddColumns(SQLiteAsyncConnection conn) {
        bool hasAnythingChanged = false;
        if (!await conn.TableHasColumn(TableName, nameof(USR_Admin))) {
            logger.Info($"Add Column for Table PT2_User: {nameof(USR_Admin)}");
            await conn.ExecuteAsync($"ALTER TABLE PT2_User ADD COLUMN {nameof(USR_Admin)} INT default null");
            hasAnythingChanged = true;
        }
        if (!await conn.TableHasColumn(TableName, "LPE_Nr")) {
            logger.Info("Add Column for Table PT2_User: LPE_Nr");
            await conn.ExecuteAsync("ALTER TABLE PT2_User ADD COLUMN LPE_Nr INT default null");
            hasAnythingChanged = true;
        }
        return hasAnythingChanged;
    }

    /// <summary>
    /// Names USR_LPE_ID, while DbKey reads and writes USR_ID, so the two do not address the same
    /// column.
    /// </summary>
    public string IdColumnName {
        get;
    } = "USR_LPE_ID";
}
