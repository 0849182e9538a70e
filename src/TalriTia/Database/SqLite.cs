using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace TalriTia.Database;

public static class SqLite
{
    public static bool TableExists(SQLiteConnection connection, string table)
    {
        // No matching row gives null, which the check below turns into false.
        string t = connection.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type='table' AND name=?;", table).FirstOrDefault();

        // The comparison is exact and case-sensitive, so "Users" does not match a table stored as
        // "users".
        if (string.IsNullOrEmpty(t) || t != table)
        {
            return false;
        }

        return true;
    }
    
    public static async Task<bool> TableExists(this SQLiteAsyncConnection connection, string table)
    {
        string t = (await connection.QueryScalarsAsync<string>("SELECT name FROM sqlite_master WHERE type='table' AND name=?;", table)).FirstOrDefault();

        if (string.IsNullOrEmpty(t) || t != table)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Check if the table has a column with the given name
    /// NOTE: this function can be invoked even if the table was not created yet
    /// </summary>
    public static async Task<bool> TableHasColumn(this SQLiteAsyncConnection connection, string table, string columnName)
    {
        return (await connection.QueryScalarsAsync<bool>("SELECT COUNT(*) FROM pragma_table_info(?) WHERE name=?;", table, columnName)).FirstOrDefault();
    }
}
