/*
 * Provides a static helper that tears down an SQLite connection and deletes its database file,
 * plus a protected constructor so the class serves only as a base. Any exception during teardown
 * is logged and swallowed, and a null connection does nothing.
 */
using TalriTia;
using SQLite;

namespace PocketTime.Model.Database;

public class SqLiteBase
{
    protected SqLiteBase()
    {
    }

    public static void ResetDatabase(SQLiteAsyncConnection connection)
    {
        // The path is read before closing because it is needed to delete the file afterwards.
        var databasePath = connection?.DatabasePath;

        try
        {
            if (connection != null)
            {
                //close, kill and clear database connection pool
                connection.GetConnection().Close();
                connection.GetConnection().Dispose();
                // Forcing a collection and waiting for pending finalizers makes them run before
                // the file is deleted.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                //Delete database file
                var dbInfo = new FileInfo(databasePath);

                if (dbInfo.Exists)
                {
                    dbInfo.Delete();
                }

                // Clears sqlite-net's pool of shared connections, so later connections to this
                // path are opened anew.
                SQLiteAsyncConnection.ResetPool();
            }
        }
        catch (Exception e)
        {
            Log.logger.Error(e);
        }
    }
}
