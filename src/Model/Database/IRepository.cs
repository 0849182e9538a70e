/*
 * Generic asynchronous data access over SQLite tables whose rows implement IAppTypeBase, plus a
 * factory that builds a repository for a mandant in a filtered or an unfiltered form. Reads come
 * as typed selects with optional SQL clauses, table queries or raw SQL. Writes offer insert,
 * update, insert-or-replace and delete, where the last three take a notifyOnChangedEntity flag
 * that defaults to true.
 */
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace PocketTime.Model.Database;
public interface IRepository
{
    Task Insert<Ttable>(Ttable entity) where Ttable : IAppTypeBase;
    Task<List<Ttable>> Select<Ttable>(string whereClause = null, string sqlEnd = null, params object[] sqlParameter) where Ttable : IAppTypeBase, new();
    AsyncTableQuery<Ttable> Query<Ttable>(bool includeDeleted = false) where Ttable : IAppTypeBase, new();
    Task<List<T>> Query<T>(string sql, params object[] args) where T : class, new();

    /// <summary>
    /// Lookup by Guid is limited to IEditableType rows, since only those carry a Guid property.
    /// </summary>
    Task<Ttable> SelectSingle<Ttable>(Guid guid) where Ttable : IEditableType, new();
    Task<Ttable> SelectSingle<Ttable, Tid>(Tid dbId, bool caseSenstive = true) where Ttable : IAppTypeBase, new();
    Task<bool> IdExistsInTable<T>(string id) where T : IAppTypeBase, new();

    Task Update<Ttable>(Ttable entity, bool notifyOnChangedEntity = true) where Ttable : IAppTypeBase;
    Task InsertOrReplace<Ttable>(Ttable entity, bool notifyOnChangedEntity = true) where Ttable : IAppTypeBase;

    Task Delete<Ttable>(Ttable entity, bool notifyOnChangedEntity = true) where Ttable : IAppTypeBase, new();

    Task Execute(string sql, params object[] args);
}

public interface IRepositoryFactory
{
    IRepository CreateRepository(int mandantId);
    IRepository CreateUnfilteredRepository(int mandantId);
}
