/*
 * Opens one SQLite database per mandant and runs generic CRUD and raw SQL on it through
 * sqlite-net's async API. Each generic method creates a throwaway instance of the entity type only
 * to read its TableName and IdColumnName. Those names are spliced into the SQL text, while values
 * are bound through ? placeholders. Insert, Update, InsertOrReplace and Delete send an
 * EntityChangedMessage on the default WeakReferenceMessenger after the write, so listeners learn
 * of changes; the last three can skip this with a flag.
 */
using TalriTia;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.Messaging;
using PocketTime.Model.Database.Interfaces;
using SQLite;
using System.Linq.Expressions;

namespace PocketTime.Model.Database;

public class DbRepository : IRepository
{
    private readonly SQLiteAsyncConnection _connection;

    /// <summary>
    /// The file name comes from the mandant id, e.g. mandantId 3 gives Time3.db under
    /// Constants.DatabasePath. Create makes the file if it is missing, and the final true makes
    /// sqlite-net store DateTime values as ticks.
    /// </summary>
    public DbRepository(int mandantId)
    {
        var databasePath = System.IO.Path.Combine(Constants.DatabasePath,$"Time{mandantId}.db");
        _connection = new SQLiteAsyncConnection(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true);
    }

    public async Task<bool> IdExistsInTable<T>(string id) where T : IAppTypeBase, new()
    {
        var newInstance = new T();
        // count(1) yields 0 or more and is converted to bool, so any matching row gives true.
        // Table and column names cannot be bound as parameters, so they are interpolated and only
        // id is bound.
        return await _connection.ExecuteScalarAsync<bool>($"select count(1) from {newInstance.TableName} where {newInstance.IdColumnName}=?", id);
        
    }
    public async Task Insert<Ttable>(Ttable entity) where Ttable : IAppTypeBase
    {
        Log.logger.Trace($"Insert entity {entity}");
        var result = await _connection.InsertAsync(entity);
        // InsertAsync returns the number of rows added; a result of 0 is reported together with
        // the entity serialized as indented JSON.
        Log.AssertAndError(result > 0, $"Save: Entity not inserted {entity} {JsonConvert.SerializeObject(entity, Formatting.Indented)}");
        // Subscribers are always notified here; unlike the other write methods there is no flag to
        // skip it.
        WeakReferenceMessenger.Default.Send(new EntityChangedMessage<Ttable>(entity, EntityChangeOperation.InsertOrUpdate));
    }

    public async Task<List<Ttable>> Select<Ttable>(string? whereClause = null, string? sqlEnd = null,
        params object[] sqlParameter)
        where Ttable : IAppTypeBase, new()
    {

        var newInstance = new Ttable();
        var tableName = newInstance.TableName;

        // Without a where clause the parameters can still fill placeholders inside sqlEnd.
        if (string.IsNullOrEmpty(whereClause))
        {
            var result = await _connection.QueryAsync<Ttable>($"Select * from {tableName} {sqlEnd}", sqlParameter);
            return result;
        }
        else
        {
            if (sqlParameter != null)
            {
                var result = await _connection.QueryAsync<Ttable>($"Select * from {tableName} where {whereClause} {sqlEnd}",
                    sqlParameter);
                return result;
            }
            else
            {
                var result = await _connection.QueryAsync<Ttable>($"Select * from {tableName} where {whereClause} {sqlEnd}",
                    whereClause);
                return result;
            }
        }
    }

    public AsyncTableQuery<Ttable> Query<Ttable>(bool includeDeleted = false)
        where Ttable : IAppTypeBase, new()
    {
        return _connection.Table<Ttable>();
    }
    

    public Task<List<T>> Query<T>(string sql, params object[] args) where T : class, new()
    {
        return _connection.QueryAsync<T>(sql, args);
    }

    public async Task<Ttable> SelectSingle<Ttable>(Guid guid) where Ttable : IEditableType, new()
    {
        var newInstance = new Ttable();
        var tableName = newInstance.TableName;
        // Returns default (null for reference types) when no row has that Guid.
        var data = await _connection.QueryAsync<Ttable>($"Select * from {tableName} where {IAppTypeBase.Column_Guid}=?", guid);

        return data.FirstOrDefault();
    }
    public async Task<Ttable> SelectSingle<Ttable, TId>(TId dbId, bool caseSenstive = true)
        where Ttable : IAppTypeBase, new()
    {
        var newInstance = new Ttable();
        // The case-insensitive lookup lowers both sides, so an id "ABC" matches a stored "abc";
        // with the default true only an exact match counts.
        var whereClause = caseSenstive ? newInstance.IdColumnName + "=?" : "lower(" + newInstance.IdColumnName + ")=lower(?)";
        
        var data = await _connection.QueryAsync<Ttable>("Select * from " + newInstance.TableName + " where " + whereClause, dbId);

        return data.FirstOrDefault();
    }

    public async Task Update<Ttable>(Ttable entity, bool notifyOnChangedEntity = true) where Ttable : IAppTypeBase
    {
        Log.logger.Trace($"update entity {entity}");
        // UpdateAsync matches the row by primary key and returns 0 when none matches, which is
        // reported below.
        var result = await _connection.UpdateAsync(entity);
        Log.AssertAndError(result > 0, $"Save: Entity not updated {entity} {JsonConvert.SerializeObject(entity, Formatting.Indented)}");
        if (notifyOnChangedEntity)
        {
            WeakReferenceMessenger.Default.Send(new EntityChangedMessage<Ttable>(entity, EntityChangeOperation.InsertOrUpdate));
        }
    }

    /// <summary>
    /// The type is not the base type T but the actual type to support properly sending the entity to the backend. Just T will send as T
    /// </summary>
    public async Task InsertOrReplace<Ttable>(Ttable entity, bool notifyOnChangedEntity = true) where Ttable : IAppTypeBase
    {
        Log.logger.Trace($"InsertOrReplace entity {entity}");
        var result = await _connection.InsertOrReplaceAsync(entity);
        Log.AssertAndError(result > 0, $"Save: InsertOrReplace failed for Entity {entity} {JsonConvert.SerializeObject(entity, Formatting.Indented)}");
        if (notifyOnChangedEntity)
        {
            WeakReferenceMessenger.Default.Send(new EntityChangedMessage<Ttable>(entity, EntityChangeOperation.InsertOrUpdate));
        }
    }

    public async Task Delete<Ttable>(Ttable entity, bool notifyOnChangedEntity = true) where Ttable : IAppTypeBase,new()
    {
        // The number of deleted rows is not checked, so the Delete message is sent even if nothing
        // was removed.
        await _connection.DeleteAsync(entity);
        if (notifyOnChangedEntity)
        {
            WeakReferenceMessenger.Default.Send(new EntityChangedMessage<Ttable>(entity, EntityChangeOperation.Delete));
        }
    }

    public Task Execute(string sql, params object[] args)
    {
        // The affected-row count is dropped because the returned Task carries no result.
        return _connection.ExecuteAsync(sql, args);
    }
}
