/*
 * Manages the local SQLite file AppSettings.db, which holds the Mandanten and User tables, and the
 * app-wide settings manager. The constructor declares the setting specifications and then starts
 * UpdateDatabaseIfNeeded without awaiting it. That task creates missing tables, runs version steps
 * and initializes the settings manager, and only then raises the static flag that IsTerminalActive
 * waits on. Every data method opens its own connection with read-write, create and full-mutex
 * flags.
 */
using TalriTia.Crypto;
using TalriTia.Database;
using SQLite;

namespace PocketTime.Model.Database;

[Table("Mandanten")]
public class MandantLogin
{
    public const string TableName = "Mandanten";
    [PrimaryKey] 
    public int MandantId { get; set; }
    public int MandantPin { get; set; }
    public int LastLoggedInUserId { get; set; }
    public string MandantFirma { get; set; } = "";
    public string MandantPassword { get; set; } = "";
    public string CryptoKey { get; set; } = "";
    [Ignore]
    public string PasswordDecrypted => MandantPassword.Decrypt() ?? "";

    /// <summary>
    /// When no row has this MandantId, the update matches nothing and no error is raised.
    /// </summary>
    public static Task SetLastUserId(SQLiteAsyncConnection connection, 
        int userId, int mandantId)
    { 
        return connection.ExecuteAsync($"update {TableName} set LastLoggedInUserId=? where MandantId=?",
            userId, mandantId);
    }

    public override string ToString()
    {
        return $"Mandant with Pin {MandantPin}";
    }
}

public class SqLiteAppSettings : IAppSettings
{
    private readonly TalriTia.Database.Grundlagen.IGrundlagen _grundlagen;
    private readonly TalriTia.SettingsManager.SettingsManager<TalriTia.Database.Grundlagen.IGrundlagen> _settingsManagerAppSettings;

    /// <summary>
    /// Static, so it is shared by all instances and stays true once any instance has finished
    /// initialization.
    /// </summary>
    public static bool AppSettingsManagerInitialized { get; private set; } = false;

    public static int DbVersionApp => 1;
    public static string ConnectionString => Path.Combine(Constants.DatabasePath, "AppSettings.db");
    public TalriTia.SettingsManager.SettingsManager<TalriTia.Database.Grundlagen.IGrundlagen> SettingsManager => _settingsManagerAppSettings;

    public SqLiteAppSettings(TalriTia.Database.Grundlagen.IGrundlagen grundlagen)
    {
        _grundlagen = grundlagen;
        // Terminal mode starts switched off until a stored value says otherwise.
        var boolSetting = new List<TalriTia.SettingsManager.SettingItemSpecification<bool>>
        {
            new(KeyNameAppSettings.TerminalActive, false, Resources.LangRes.SettingsTerminalActive)
        };

        // The timeout is in seconds, defaults to 10, and can be chosen from 5, 10, 15, 20, 30 or
        // 60.
        var intSetting = new List<TalriTia.SettingsManager.SettingItemSpecification<int>>
        {
            new(KeyNameAppSettings.TerminalTimeout, 10, Resources.LangRes.SettingsTerminalTimeout,
                new List<TalriTia.SettingsManager.SettingDropdown<int>>
                {
                    new(5,"5"),new(10,"10"), new(15,"15"),new(20,"20"),new(30,"30"),new(60,"60")
                })
        };

        var stringSetting = new List<TalriTia.SettingsManager.SettingItemSpecification<string>>
        {
        };

        _settingsManagerAppSettings =
            new(boolSetting, intSetting, stringSetting);

        // Not awaited: the constructor returns before the tables and settings are ready.
        UpdateDatabaseIfNeeded();
    }

    public async Task<bool> IsTerminalActive()
    {
        // Polls every 100 ms until UpdateDatabaseIfNeeded has set the flag.
        while (!AppSettingsManagerInitialized)
            await Task.Delay(100);

        return _settingsManagerAppSettings.ReadByName<bool>(KeyNameAppSettings.TerminalActive);
    }

    public TimeSpan GetTerminalTimeout()
    {
        // The stored number is taken as seconds, so the default 10 gives a TimeSpan of 00:00:10.
        return TimeSpan.FromSeconds(_settingsManagerAppSettings.ReadByName<int>(KeyNameAppSettings.TerminalTimeout));
    }

    private async Task UpdateDatabaseIfNeeded()
    {
        await CheckTableExistsAndCreateIfNot(MandantLogin.TableName);
        await CheckTableExistsAndCreateIfNot(UserLogin.TableName);

        // A fresh store has no version yet and reads DbVersionApp, so it skips the upgrade loop.
        var currentVersion = await _grundlagen.ReadAsync(KeyNameMandant.DbVersion, DbVersionApp);

        // With DbVersionApp at 1, only a stored value below 1 enters the loop. For example, 0
        // calls UpdateDatabaseByOneVersion(0), which throws from its default branch. The error is
        // logged and version 1 is still written.
        while (currentVersion < DbVersionApp)
        {
            TalriTia.Log.logger.Info($"update Appsettings Db from Version {currentVersion} to {DbVersionApp}");
            try
            {
                await UpdateDatabaseByOneVersion(currentVersion);
            }
            catch (Exception e)
            {
                TalriTia.Log.logger.Error(e);
            }
            finally
            {
                // Runs even after a failed step, so a step that failed is recorded as done and not
                // retried.
                currentVersion++;
                await _grundlagen.WriteAsync(KeyNameMandant.DbVersion, currentVersion);
            }
        }

        // SettingsManager erst hier einrichten, da die DB bis auf SettingsManager alles noch erledigt hat.
        try
        {
            TalriTia.Log.Trace("Init App Settings Manager");
            await _settingsManagerAppSettings.Initilize(_grundlagen);
            TalriTia.Log.Trace("Finished Init App Settings Manager");
        }
        catch (Exception e)
        {
            TalriTia.Log.logger.Error(e);
        }
        AppSettingsManagerInitialized = true; // also after an error: the settings missing then answer their defaults
    }

    private static async Task UpdateDatabaseByOneVersion(int currentDbVersion)
    {
        var connection = new SQLiteAsyncConnection(ConnectionString, 
            SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex|SQLiteOpenFlags.Create,
            true);

        await Task.Delay(1);

        // Version 1 needs no work; any other version throws, and the caller logs the exception.
        switch (currentDbVersion)
        {
            case 1:
                break;

            default:
                throw new NotImplementedException($"Database update from version {currentDbVersion} not known");
        }
    }

    private static async Task CheckTableExistsAndCreateIfNot(string table)
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex|SQLiteOpenFlags.Create,
            true);

        try
        {
            // Only the two known table names are handled; any other name does nothing. Errors are
            // logged here and not passed to the caller.
            if (table == MandantLogin.TableName && !await connection.TableExists(table))
            {
                await connection.CreateTableAsync<MandantLogin>();
            }

            if (table == UserLogin.TableName && !await connection.TableExists(table))
            {
                await connection.CreateTableAsync<UserLogin>();
            }
        }
        catch (Exception e)
        {
            TalriTia.Log.logger.Error(e);
        }
    }

    public Task<List<MandantLogin>> GetMandanten()
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex|SQLiteOpenFlags.Create, true);
        // Reads all mandant rows. The table must already exist, which UpdateDatabaseIfNeeded takes
        // care of.
        return connection.Table<MandantLogin>().ToListAsync();
    }

    public async Task<MandantLogin?> GetLastMandantLogin()
    {
        var idLastMandant = await _grundlagen.ReadAsync<int>(KeyNameAppSettings.LastMandantId, true);
        // The id of the last mandant is looked up in the settings store, then loaded from the
        // Mandanten table.
        return await GetMandantLogin(idLastMandant);
    }

    public async Task SaveMandant(MandantLogin mandant)
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex|SQLiteOpenFlags.Create,
            true);

        // The scalar is 0 when no row matches, which leads to an insert. Otherwise the existing
        // row is updated through its primary key.
        if (await connection.ExecuteScalarAsync<int>($"select MandantId from {MandantLogin.TableName} where MandantId=?",
                mandant.MandantId) == 0)
        {
            await connection.InsertAsync(mandant);
        }
        else
        {
            await connection.UpdateAsync(mandant);
        }
    }

    public async Task<MandantLogin?> GetMandantLogin(int mandantId)
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.Create,
            true);
        try
        {
            // The row is found by primary key; a KeyNotFoundException is turned into null.
            return await connection.FindAsync<MandantLogin>(mandantId);
        }
        catch(KeyNotFoundException)
        {
            return null;
        }
    }

    public async Task RememberLastUser(UserLogin userLogin, int mandantId)
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex|SQLiteOpenFlags.Create,
            true);

        // The returned Id is the user's row Id whether the user was inserted or updated, and it
        // then becomes the mandant's last user.
        var id = await UserLogin.AddOrUpdate(connection, userLogin);
        await MandantLogin.SetLastUserId(connection, id, mandantId);
    }

    public Task<List<UserLogin>> GetUser()
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex|SQLiteOpenFlags.Create, true);

        return connection.Table<UserLogin>().ToListAsync();
    }

    public async Task DeleteAccountMandant(int userIdToDelete)
    {
        var connection = new SQLiteAsyncConnection(ConnectionString,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.Create,
            true);

        // The list is read before the delete, so it still holds the removed user; the check below
        // therefore skips that Id.
        var users = await GetUser();

        var userToDelete = users.Find(x => x.Id == userIdToDelete);

        if (userToDelete == null)
        {
            TalriTia.Log.Error($"user was null for deleted ID {userIdToDelete}");
            return;
        }
        await UserLogin.RemoveUser(connection, userToDelete);
        await MandantLogin.SetLastUserId(connection, 0, userToDelete.MandantId);

        // The mandant row goes only when no other user of the same mandant remains. For example,
        // with users 1 and 2 both in mandant 5, deleting 1 keeps mandant 5. Deleting 2 afterwards
        // removes it.
        if (users.Exists(x => x.Id != userIdToDelete && x.MandantId == userToDelete.MandantId))
            return;

        await connection.DeleteAsync<MandantLogin>(userToDelete.MandantId);
        // The saved last-mandant id is reset to 0 only when it pointed at the mandant just
        // removed.
        if (await _grundlagen.ReadAsync<int>(KeyNameAppSettings.LastMandantId, true) == userToDelete.MandantId)
            await _grundlagen.WriteAsync(KeyNameAppSettings.LastMandantId, 0);
    }
}

[Table("User")]
public class UserLogin
{
    public const string TableName = "User";
    /// <summary>
    /// The Id is assigned by SQLite on insert, so a new UserLogin has no usable Id until it is read
    /// back.
    /// </summary>
    [PrimaryKey,AutoIncrement]
    public int Id { get; set; }
    public int MandantId { get; set; }
    public string UserKurz { get; set; } = "";
    public string UserPasswordHash { get; set; } = "";

    public override string ToString()
    {
        return $"UserLogin for MandantId {MandantId} with UserKurz {UserKurz}";
    }

    public static async Task<int> AddOrUpdate(SQLiteAsyncConnection connection, UserLogin userLogin)
    {
        // A user is matched by mandant and short name; zero affected rows means no such user
        // exists yet, so a new row is inserted.
        if (await connection.ExecuteAsync(
                $"update {TableName} set UserPasswordHash=? where MandantId=? and UserKurz=?",
                userLogin.UserPasswordHash,
                userLogin.MandantId,
                userLogin.UserKurz) == 0)
        {
            await connection.InsertAsync(userLogin);
        }

        // Read back to learn the row Id, which an update alone does not return; 0 is returned when
        // no row is found.
        var list = await connection.QueryAsync<UserLogin>(
            $"select * from {TableName} where MandantId=? and UserKurz=?",
            userLogin.MandantId, userLogin.UserKurz);
        return list.FirstOrDefault()?.Id ?? 0;
    }

    public static Task RemoveUser(SQLiteAsyncConnection connection, UserLogin user)
    {
        // The row is deleted by its primary key, Id.
        return connection.DeleteAsync(user);
    }
}
