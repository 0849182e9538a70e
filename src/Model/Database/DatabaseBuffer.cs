/*
 * Keeps an in-memory copy of every entity of type T, keyed by its Guid, so lookups need no
 * database round trip. InitializeBuffer fills it from the repository of one mandant and replaces
 * whatever was held before. After that, Receive keeps it current from entity-change messages.
 * Every message stores its entity, whatever its change operation is.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using PocketTime.Model.Database.Interfaces;

namespace PocketTime.Model.Database;

public class DatabaseBuffer<T> : IRecipient<EntityChangedMessage<T>>
    where T : IEditableType, new()
{
    private readonly IRepositoryFactory _repositoryFactory;
    private readonly ConcurrentDictionary<Guid, T> _buffer = new();

    public DatabaseBuffer(IRepositoryFactory repositoryFactory)
    {
        _repositoryFactory = repositoryFactory;
        // From here on, every EntityChangedMessage<T> sent on the default messenger reaches
        // Receive.
        WeakReferenceMessenger.Default.Register(this);
    }
    
    public IEnumerable<T> GetAll()
    {
        return _buffer.Values;
    }

    public async Task InitializeBuffer(int mandantId)
    {
        var repo = _repositoryFactory.CreateRepository(mandantId);
        var all = await repo.Select<T>();
        // Clearing happens after the select has finished, so entries received during the load are
        // dropped and replaced by the loaded rows.
        _buffer.Clear();
        all.ForEach(x =>
        {
            _buffer.AddOrUpdate(x.Guid, guid => x, (guid, t) => x);
        });
    }

    public T? Get(Guid guid)
    {
        // An unknown Guid yields default, which is null for reference types.
        return _buffer.TryGetValue(guid, out var item) ? item : default;
    }

    public void Receive(EntityChangedMessage<T> message)
    {
        try
        {
            _buffer.AddOrUpdate(message.Entity.Guid,
                guid => message.Entity,
                (guid, t) => message.Entity);
        }
        catch (Exception e)
        {
            Log.logger.Error($"Buffer of type {typeof(T)}");
            Log.logger.Error(e);
        }
    }
}
