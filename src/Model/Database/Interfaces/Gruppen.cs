/*
 * Maps the PT2_Gruppen table over TimeGruppen, keyed by BER_ID, which DbKey exposes as text and
 * parses back with int.Parse. AddColumns brings an existing table up to date by adding each of
 * eight setting columns only if TableHasColumn reports it missing. Because each check is
 * independent, a table that has some of the columns gets only the rest. The method returns true
 * when at least one ALTER TABLE ran.
 */
using static TalriTia.Log;
using TalriTia.Database;
using SQLite;
using System;
using System.Threading.Tasks;

namespace PocketTime.Model.Database.Interfaces;

[TableAttribute("PT2_Gruppen")] public class Gruppen : LanmeNo.Model.Database.Datatypes.TimeGruppen, IAppTypeBase {
    [PrimaryKey]
    public override int BER_ID {
        get; set;
    }

    [Ignore]
    public string DbKey {
        get {
            return BER_ID.ToString();
        }
        set {
            BER_ID = int.Parse(value);
        }
    }

    public string IdColumnName {
        get {
            return "BER_ID";
        }
    }

    string IAppTypeBase.TableName {
        get {
            return TableName;
        }
    }

    /// <summary>
    /// Every ALTER TABLE carries a default, and SQLite gives existing rows that default. After the
    /// upgrade an old group reads BER_StundenSchnellauswahlMin 5 and BER_StundenSchnellauswahlMax
    /// 20 rather than null.
    /// </summary>
    public static async Task<bool> AddColumns(SQLiteAsyncConnection conn) {
        bool wasAnythingUpdated = false;
        if (!await conn.TableHasColumn(TableName, "BER_PreviewFeatures")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_PreviewFeatures");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_PreviewFeatures INT default 0");
            wasAnythingUpdated = true;
        }
        if (!await conn.TableHasColumn(TableName, "BER_StundenSchnellauswahlMin")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_StundenSchnellauswahlMin");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_StundenSchnellauswahlMin INT default 5");
            wasAnythingUpdated = true;
        }
        if (!await conn.TableHasColumn(TableName, "BER_StundenSchnellauswahlMax")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_StundenSchnellauswahlMax");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_StundenSchnellauswahlMax INT default 20");
            wasAnythingUpdated = true;
        }
        // This column and BER_FotosAktivieren, BER_BezeichnungMut and BER_ZusatztextMut default to
        // 1, while BER_PreviewFeatures and BER_FotosResize default to 0. Upgraded rows therefore
        // hold 1 in these four and 0 in those two.
        if (!await conn.TableHasColumn(TableName, "BER_ErfassungAktivieren")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_ErfassungAktivieren");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_ErfassungAktivieren INT default 1");
            wasAnythingUpdated = true;
        }
        if (!await conn.TableHasColumn(TableName, "BER_FotosAktivieren")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_FotosAktivieren");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_FotosAktivieren INT default 1");
            wasAnythingUpdated = true;
        }
        if (!await conn.TableHasColumn(TableName, "BER_FotosResize")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_FotosResize");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_FotosResize INT default 0");
            wasAnythingUpdated = true;
        }
        if (!await conn.TableHasColumn(TableName, "BER_BezeichnungMut")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_BezeichnungMut");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_BezeichnungMut INT default 1");
            wasAnythingUpdated = true;
        }
        if (!await conn.TableHasColumn(TableName, "BER_ZusatztextMut")) {
            logger.Info($"Add Column for Table PT2_Gruppen: BER_ZusatztextMut");
            await conn.ExecuteAsync($"ALTER TABLE PT2_Gruppen ADD COLUMN BER_ZusatztextMut INT default 1");
            wasAnythingUpdated = true;
        }
        return wasAnythingUpdated;
    }
}
