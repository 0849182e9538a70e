/*
 * Names one database row by its Guid and table type, and is passed between pages in a query
 * dictionary under the key "DbIdentifier". GetDbItem loads the row through a repository, or logs
 * and yields default when the Guid is empty.
 */
using TalriTia;
using PocketTime.Model.Database.Interfaces;

namespace PocketTime.Model.Database;

public class DbIdentifier
{
    public Guid Guid { get; }
    public Type TableType { get; }
    public bool HasGuid => Guid != Guid.Empty;
    public bool IsNewItem { get; }

    public DbIdentifier(Guid guid, Type type, bool isNewItem)
    {
        Guid = guid;
        TableType = type;
        IsNewItem = isNewItem;
    }

    public override string ToString()
    {
        return $"DbIdentifier with Guid {Guid}";
    }

    public Task<T?> GetDbItem<T>(IRepository repository) where T: IEditableType, new()
    {
        if (!HasGuid)
        {
            Log.logger.Error("Guid and id were zero");
            return Task.FromResult(default(T));
        }

        return repository.SelectSingle<T>(Guid);
    }

    public static DbIdentifier? GetFromQueryDict(IDictionary<string, object> query)
    {
        // Yields null both when the key is absent and when the stored value is not a DbIdentifier.
        return query.TryGetValue("DbIdentifier", out var p) ? p as DbIdentifier : null;
    }
}
