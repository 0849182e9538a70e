/*
 * Wraps a DbRepository for one mandant and narrows what reads return according to the current
 * user's ActiveUserPermissions. Select rewrites the where clause and, for the two time-entry
 * types, prepends a bound LPE id. Query adds LINQ Where filters to sqlite-net's table query. The
 * single-row selects, raw SQL, existence checks and all writes pass through unchanged to the inner
 * repository, which still sends the change messages.
 */
using TalriTia;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using SQLite;
using System.Linq.Expressions;

namespace PocketTime.Model.Database;

/// <summary>
/// Apple review did not like some db access (too much data). So we want to filter some results and sql requests in general
/// This class centralises this feature by filtering all CRUD calls. Queries are not filtered at the moment
/// </summary>
public class FilteredRepository : IRepository
{
    private readonly IRepository _dbRepository;
    private readonly ActiveUserPermissions _permissions;
    public FilteredRepository(int mandantId, ActiveUserPermissions permissions)
    {
        _dbRepository = new DbRepository(mandantId);
        _permissions = permissions;
    }

    public Task<bool> IdExistsInTable<T>(string id) where T : IAppTypeBase, new()
    {
        return _dbRepository.IdExistsInTable<T>(id);
    }

    public Task Insert<Ttable>(Ttable entity)
        where Ttable : IAppTypeBase
    {
        return _dbRepository.Insert(entity);
    }

    public Task<List<Ttable>> Select<Ttable>(string? whereClause = null, string? sqlEnd = null,
        params object[] sqlParameter)
        where Ttable : IAppTypeBase, new()
    {
        // The instance is only used to pick a case by its runtime type and to read its TableName.
        var newInstance = new Ttable();
        string filterColumnName = null;
        switch (newInstance)
        {
            // Time-entry types are not restricted inside the switch; they only record which column
            // must carry the LPE id, and that condition is added after the switch.
            case TypeZErfassungApp:
                filterColumnName = TypeZErfassungApp.ColNameZER_LPE;
                break;
            case TypeZPraesenzzeitApp:
                filterColumnName = TypeZPraesenzzeitApp.ColNameZPZ_LPE_ID;
                break;
            // Each cost type prepends its own ZKA_TYPE condition and wraps the caller's clause in
            // parentheses, so an OR inside it cannot escape the AND.
            case Spesen:
                whereClause =
                    $"({Spesen.ColNameZKA_TYPE}={(int)LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenVerrechnen} or {Spesen.ColNameZKA_TYPE}={(int)LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenNichtVerrechnen}) " +
                    (string.IsNullOrWhiteSpace(whereClause) ? "" : " AND (" + whereClause + ")");
                break;
            case Kilometer:
                whereClause = $"{Kilometer.ColNameZKA_TYPE}={(int)LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.km} " +
                              (string.IsNullOrWhiteSpace(whereClause) ? "" : " AND (" + whereClause + ")");
                break;
            // Kostenart keeps every row whose type is neither km nor one of the two Spesen types,
            // that is, the rows the Spesen and Kilometer cases do not cover.
            case Kostenart:
                whereClause = $"{Kostenart.ColNameZKA_TYPE}<>{(int)LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.km} " +
                              $"AND {Spesen.ColNameZKA_TYPE}<>{(int)LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenVerrechnen} " +
                              $"AND {Spesen.ColNameZKA_TYPE}<>{(int)LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenNichtVerrechnen}" +
                              (string.IsNullOrWhiteSpace(whereClause) ? "" : " AND (" + whereClause + ")");
                break;
            // Any other table gets the SQL filter the permissions hold for its table name; null
            // means no restriction and leaves whereClause as it was.
            default:
                var restrictedFilter = _permissions.GetFilterSqlForType(newInstance.TableName);
                if (restrictedFilter != null)
                {
                    whereClause = "("+restrictedFilter +")"+ (string.IsNullOrWhiteSpace(whereClause)
                        ? ""
                        : " AND (" + whereClause + ")");
                }

                break;
        }

        if (filterColumnName != null)
        {
            var lpeCurrent = _permissions.LpeIdToLoad;
            // An LpeIdToLoad of 0 means no LPE condition is added at all.
            if (lpeCurrent != 0)
            {
                whereClause =
                    $"{filterColumnName}=? " +
                    (string.IsNullOrWhiteSpace(whereClause) ? "" : " AND (" + whereClause + ")");
                // The LPE value goes first in the parameter array because its ? now comes first in
                // the SQL. For example, a caller clause "X=?" with parameter 5 and LPE 12 becomes
                // "{column}=?  AND (X=?)" with parameters [12, 5].
                sqlParameter = new object[] { lpeCurrent }.Concat(sqlParameter).ToArray();
            }
        }
        return _dbRepository.Select<Ttable>(whereClause, sqlEnd, sqlParameter);
    }

    public AsyncTableQuery<Ttable> Query<Ttable>(bool includeDeleted = false)
        where Ttable : IAppTypeBase, new()
    {
        // Each branch builds the typed query, narrows it, then casts it back to
        // AsyncTableQuery<Ttable>. Since Ttable is that very type in the branch,
        // Convert.ChangeType returns the same object and the cast succeeds.
        if (typeof(Ttable) == typeof(Kostenstelle))
        {
            var query = _dbRepository.Query<Kostenstelle>(false);
            // An empty PermittedKostenstellen list means no restriction, not an empty result; the
            // same holds for PermittedKostenarten below.
            if(_permissions.PermittedKostenstellen.Any())
                query = query.Where(x => _permissions.PermittedKostenstellen.Contains(x.ZKS_Nr));
            return (AsyncTableQuery<Ttable>)Convert.ChangeType(query, typeof(AsyncTableQuery<Ttable>));
        }
        else if (typeof(Ttable) == typeof(Kostenart))
        {
            var query = _dbRepository.Query<Kostenart>(false).Where(x =>
                x.ZKA_TYPE != LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.km &&
                x.ZKA_TYPE != LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenVerrechnen &&
                x.ZKA_TYPE != LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenNichtVerrechnen);
            if(_permissions.PermittedKostenarten.Any())
                query = query.Where(x => _permissions.PermittedKostenarten.Contains(x.ZKA_Nr));
            return (AsyncTableQuery<Ttable>)Convert.ChangeType(query, typeof(AsyncTableQuery<Ttable>));
        }
        else if (typeof(Ttable) == typeof(TypeZErfassungApp))
        {
            var query = _dbRepository.Query<TypeZErfassungApp>(false);
            // Unlike the cost-centre branch, an empty PermittedLpeIds list is still applied, so
            // the query returns no rows; the assertion only logs a warning.
            Log.AssertAndWarn(_permissions.PermittedLpeIds.Any(),
                "No LPE-IDs permitted for this user. This warning is normal during first sync as long as permissions are not loaded");
            // Deleted rows are hidden unless includeDeleted is true; this flag has an effect only
            // in the two time-entry branches.
            query = query.Where(x =>
                _permissions.PermittedLpeIds.Contains(x.ZER_LPE) && (includeDeleted || !x.Deleted));

            return (AsyncTableQuery<Ttable>)Convert.ChangeType(query, typeof(AsyncTableQuery<Ttable>));
        }
        else if (typeof(Ttable) == typeof(TypeZPraesenzzeitApp))
        {
            
            var query = _dbRepository.Query<TypeZPraesenzzeitApp>(false);
            Log.AssertAndWarn(_permissions.PermittedLpeIds.Any(), "No LPE-IDs permitted for this user. This warning is normal during first sync as long as permissions are not loaded");
            query = query.Where(x =>
                _permissions.PermittedLpeIds.Contains(x.ZPZ_LPE_ID) && (includeDeleted || !x.Deleted));
                
            return (AsyncTableQuery<Ttable>)Convert.ChangeType(query, typeof(AsyncTableQuery<Ttable>));
        }else if (typeof(Ttable) == typeof(Spesen))
        {
            // Spesen and Kilometer are filtered only by type, with no permission lists.
            var query = _dbRepository.Query<Spesen>(false).Where(x =>
                x.ZKA_TYPE == LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenVerrechnen ||
                x.ZKA_TYPE == LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.SpesenNichtVerrechnen);
            
            return (AsyncTableQuery<Ttable>)Convert.ChangeType(query, typeof(AsyncTableQuery<Ttable>));
        }else if (typeof(Ttable) == typeof(Kilometer))
        {
            var query = _dbRepository.Query<Kilometer>(false).Where(x =>
                x.ZKA_TYPE == LanmeNo.Model.Database.Datatypes.ErfassungKostenartType.km);
            
            return (AsyncTableQuery<Ttable>)Convert.ChangeType(query, typeof(AsyncTableQuery<Ttable>));
        }
        // Any other type comes back unfiltered.
        return _dbRepository.Query<Ttable>(false);
        
    }

    public Task<List<T>> Query<T>(string sql, params object[] args) where T : class, new()
    {
        return _dbRepository.Query<T>(sql, args);
    }

    public Task<Ttable> SelectSingle<Ttable>(Guid guid) where Ttable : IEditableType, new()
    {
        return _dbRepository.SelectSingle<Ttable>(guid);
    }

    public Task<Ttable> SelectSingle<Ttable, TId>(TId dbId, bool caseSenstive = true)
        where Ttable : IAppTypeBase, new()
    {
        return _dbRepository.SelectSingle<Ttable, TId>(dbId, caseSenstive);
    }

    public Task Update<Ttable>(Ttable entity, bool notifyOnChangedEntity = true)
        where Ttable : IAppTypeBase
    {
        return _dbRepository.Update(entity, notifyOnChangedEntity);
    }

    /// <summary>
    /// These two are explicit interface implementations, so they are reachable only through an
    /// IRepository reference, not through a FilteredRepository variable.
    /// </summary>
    Task IRepository.InsertOrReplace<Ttable>(Ttable entity, bool notifyOnChangedEntity)
    {
        return _dbRepository.InsertOrReplace(entity,notifyOnChangedEntity);
    }

    Task IRepository.Delete<Ttable>(Ttable entity, bool notifyOnChangedEntity)
    {
        return _dbRepository.Delete(entity, notifyOnChangedEntity);
    }

    public Task Execute(string sql, params object[] args)
    {
        return _dbRepository.Execute(sql, args);
    }
}
