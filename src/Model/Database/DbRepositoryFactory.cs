/*
 * Creates repositories per mandant: CreateRepository wraps the database in a FilteredRepository
 * bound to the shared ActiveUserPermissions, while CreateUnfilteredRepository returns a plain
 * DbRepository without those restrictions.
 */
using SQLite;

namespace PocketTime.Model.Database;

public class DbRepositoryFactory : IRepositoryFactory
{
    private readonly ActiveUserPermissions _permissions;
    public DbRepositoryFactory(ActiveUserPermissions permissions)
    {
        _permissions = permissions;
    }
    public IRepository CreateRepository(int mandantId)
    {
        return new FilteredRepository(mandantId, _permissions);
    }

    public IRepository CreateUnfilteredRepository(int mandantId)
    {
        return new DbRepository(mandantId);
    }
}
