/*
 * Stores single values in an SQLite table addressed by a text key. Each row has an integer column
 * and a text column, and the CLR type of the value decides which column is read or written. The
 * constructor starts table creation on a background task, which sets a flag when it finishes.
 * ReadAsync, Write and WriteAsync poll that flag before touching the database, so calls made right
 * after construction wait instead of querying a table that may not exist yet. Writes count
 * matching rows first and then update or insert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace TalriTia.Database.Grundlagen
{
    public class GrundlagenSqLite : IGrundlagen
    {
        private readonly string _dbPath;
        private readonly string _tableName;
        /// <summary>
        /// Set by CreateTableIfNotExists once it has run, even when creation failed, so waiting
        /// callers always continue afterwards.
        /// </summary>
        private bool _tableCreated;

        public GrundlagenSqLite(string dbPath,string tableName= "Grundlagen")
        {
            _dbPath = dbPath;
            _tableName = tableName;
            // Not awaited; any exception inside is caught and logged by CreateTableIfNotExists
            // itself.
            Task.Run(CreateTableIfNotExists);
        }

        public T Read<T>(GrundlagenKey key, bool useBufferIfPossible = true) { throw new NotImplementedException(); }

        public async Task<T> ReadAsync<T>(GrundlagenKey key, bool useBufferIfPossible = true)
        {
            // Polls in 1 ms steps until background table creation has finished.
            while (!_tableCreated)
            {
                await Task.Delay(1);
            }
            
            var connection = new SQLiteAsyncConnection(_dbPath, SqLiteConstants.Flags);
            // int, long and bool map to IntValue and string maps to TxtValue; any other type
            // throws before a query is sent.
            var grundlagenType = IGrundlagen.GetGrundlagenType(typeof(T));
            // Only the column name is interpolated; the key is bound as a parameter.
            var results = await connection.QueryScalarsAsync<T>(
                $"SELECT {grundlagenType} FROM  {_tableName} WHERE KeyValue=?;",
                key.ToString());
            // If several rows share a key, the first returned value wins. An empty result becomes
            // KeyNotFoundException, which the default-writing ReadAsync overload relies on.
            if (results.Any())
            {
                return results[0];
            }
            throw new KeyNotFoundException($"GrundlagenKey {key} not found");
        }

        public T? TryRead<T>(GrundlagenKey key, bool useBufferIfPossible = true) { throw new NotImplementedException(); }

        public async Task<T?> TryReadAsync<T>(GrundlagenKey key, bool useBufferIfPossible = true)
        {
            try
            {
                return await ReadAsync<T>(key);
            }
            catch (Exception e)
            {
                // SQLite errors are treated like a missing key. Any other exception still
                // propagates, including the one for unsupported types.
                if (e is KeyNotFoundException || e is SQLiteException)
                {
                    // For unconstrained T this is null for strings but 0 for int, so a missing int
                    // key reads the same as a stored 0.
                    return default;
                }

                throw;
            }

        }

        public T Write<T>(GrundlagenKey Key, T Value)
        {
            while (!_tableCreated)
            {
                // Blocks the calling thread, since this path is synchronous.
                System.Threading.Thread.Sleep(1);
            }
            using var connection = new SQLiteConnection(_dbPath);
            // A nonzero count converts to true.
            var exists = connection.ExecuteScalar<bool>("select count(1) from "+_tableName+" where KeyValue=?", Key.ToString());
            var grundlagenType = IGrundlagen.GetGrundlagenType(typeof(T));
            // The table declares no unique key, so this check is what decides between updating and
            // inserting.
            if (exists)
            {
                connection.Execute(
                    $"UPDATE  {_tableName} SET {grundlagenType}=? where KeyValue=?",
                    Value,
                    Key.ToString());
            }
            else
            {
                // Only the typed column is set; the other column of the new row stays NULL.
                connection.Execute(
                    $"INSERT INTO  {_tableName} (KeyValue, {grundlagenType}) VALUES (?, ?)",
                    Key.ToString(),
                    Value);
            }
            return Value;
        }

        public async Task<T> WriteAsync<T>(GrundlagenKey Key, T Value)
        {
            while (!_tableCreated)
            {
                await Task.Delay(1);
            }
            var connection = new SQLiteAsyncConnection(_dbPath, SqLiteConstants.Flags);
            var exists = await connection.ExecuteScalarAsync<int>("select count(1) from "+_tableName+" where KeyValue=?", Key.ToString());

            Log.Debug($"exists (val: {Value} key: {Key}): {exists}");
            
            var grundlagenType = IGrundlagen.GetGrundlagenType(typeof(T));
            
            if (exists>0)
            {
                await connection.ExecuteAsync(
                    $"UPDATE  {_tableName} SET {grundlagenType}=? where KeyValue=?",
                    Value, Key.ToString()
                    );
            }
            else
            {
                // Logged at warning level, so first-time creation of a key is visible in the log.
                Log.Warn($"insert {Value} to {Key} {_tableName}");
                await connection.ExecuteAsync(
                    $"INSERT INTO  {_tableName} (KeyValue, {grundlagenType}) VALUES (?, ?)",
                    Key.ToString(), Value
                    );
            }

            return Value;
        }

        private async Task CreateTableIfNotExists()
        {
            try
            {
                var connection = new SQLiteAsyncConnection(_dbPath, SqLiteConstants.Flags);
                // Creates the folder of the database path so the file can be created inside it.
                Directory.CreateDirectory(Path.GetDirectoryName(_dbPath) ?? "");
                
                if (!await SqLite.TableExists(connection, _tableName))
                {
                    Log.logger.Info("create Table {TableName}",_tableName);
                    // KeyValue holds up to 100 characters; both value columns allow NULL, so one
                    // row can carry an int, a text, or both.
                    await connection.ExecuteAsync($"Create Table {_tableName} (KeyValue VARCHAR(100) NOT NULL,IntValue int NULL,TxtValue text NULL);");
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; readers then fail with SQLiteException, which
                // TryReadAsync maps to default.
                Log.Error(e);
            }
            _tableCreated = true;
        }


      
    }
}
