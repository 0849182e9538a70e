/*
 * Base class that gives Adresse, Auftrag, Werkauftrag, Material and Projekt two stored filter
 * columns, a nullable text and a nullable integer. AddFilterColumns adds either column to a named
 * table when TableHasColumn reports it missing.
 */
using static TalriTia.Log;
using SQLite;
using TalriTia.Database;

namespace PocketTime.Model.Database.Interfaces;

public abstract class SqliteFilter {
    /// <summary>
    /// Nach diesen Werten kann gefiltert werden.
    /// </summary>
    public string? FilterText1 {
        get; set;
    }

    /// <summary>
    /// Nach diesen Werten kann gefiltert werden.
    /// </summary>
    public int? FilterZahl1 {
        get; set;
    }


    /// <summary>
    /// Returns no flag, unlike the AddColumns methods, so a caller cannot tell whether either
    /// column was added. Existing rows get NULL in both new columns.
    /// </summary>
    internal static async Task AddFilterColumns(SQLiteAsyncConnection conn, string tableName) {
        if (!await conn.TableHasColumn(tableName, nameof(FilterZahl1))) {
            logger.Info($"Add Column for Table {tableName}: {nameof(FilterZahl1)}");
            await conn.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {nameof(FilterZahl1)} INT default null");
        }
        if (!await conn.TableHasColumn(tableName, nameof(FilterText1))) {
            logger.Info($"Add Column for Table {tableName}: {nameof(FilterText1)}");
            await conn.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {nameof(FilterText1)} TEXT default null");
        }
    }
}
