/*
 * Flags entities of two types whose sync is not confirmed within 10 seconds. An entity is watched
 * only after AddWatch is called. Change messages then drop it when it is deleted or reported as
 * Synced. A loop started in the constructor checks every second. Each overdue entity is removed
 * from the watch, gets SmartSyncStatus set to Problem in the repository of the current MandantId,
 * and is reloaded and broadcast again.
 */
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using System.Collections.Concurrent;

namespace PocketTime.Model;

public class SyncStatusMonitor : IRecipient<EntityChangedMessage<TypeZErfassungApp>>
    , IRecipient<EntityChangedMessage<TypeZPraesenzzeitApp>>
{
    private readonly IRepositoryFactory _repositoryFactory;
    public int MandantId { get; set; }

    /// <summary>
    /// Maps each Guid to the watched entity and the time it was last passed to AddWatch.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (IEditableType entity, DateTime changed)> _entitiesPending =
        new();
    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(1);
    private readonly TimeSpan _timeToleranceForSync = TimeSpan.FromSeconds(10);
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public SyncStatusMonitor(IRepositoryFactory repositoryFactory)
    {
        _repositoryFactory = repositoryFactory;
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<TypeZErfassungApp>>(this);
        WeakReferenceMessenger.Default.Register<EntityChangedMessage<TypeZPraesenzzeitApp>>(this);
        // Not awaited; the loop keeps running in the background as long as the token is not
        // cancelled.
        Execute();
    }

    public void Receive(EntityChangedMessage<TypeZErfassungApp> message)
    {
        NewChange(message.Entity, message.ChangeOperation == EntityChangeOperation.Delete);
    }

    public void Receive(EntityChangedMessage<TypeZPraesenzzeitApp> message)
    {
        NewChange(message.Entity, message.ChangeOperation == EntityChangeOperation.Delete);
    }

    private void NewChange(IEditableType entity, bool isDelete)
    {
        if (isDelete)
        {
            _entitiesPending.TryRemove(entity.Guid, out var _);
            return;
        }
        // Messages for unwatched entities are ignored. A watched entity stays pending until a
        // message marks it Synced or deleted.
        if(_entitiesPending.TryGetValue(entity.Guid, out var item))
        {
            if (entity.SyncStatus == SyncStatus.Synced)
                _entitiesPending.TryRemove(item.entity.Guid, out var _);
        }
    }

    internal void AddWatch<T>(T entity) where T : IEditableType, new()
    {
        // Watching the same Guid again replaces the entity and restarts its 10-second window.
        _entitiesPending.AddOrUpdate(entity.Guid,
            (entity, DateTime.Now),
            (k, v) => (entity, DateTime.Now));
    }

    private async Task Execute()
    {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            // For example, an entity watched at 12:00:00 is first picked up by a check after
            // 12:00:10. ConcurrentDictionary allows the removals made while this query is being
            // enumerated.
            var problematicItems = _entitiesPending
                .Where(x => DateTime.Now > x.Value.changed + _timeToleranceForSync)
                .Select(x => x.Value.entity);
            foreach (var item in problematicItems)
            {
                try
                {
                    await HandleProblematicEntity(item);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }

            await Task.Delay(_checkInterval);
        }
    }
    private async Task HandleProblematicEntity(IEditableType entity)
    {
        Log.logger.Trace($"SyncStatusMonitor: Handle problematic entity {entity}, delete {entity.Deleted}");
        // The entry is removed before the update, so each overdue entity is handled only once.
        _entitiesPending.TryRemove(entity.Guid, out var _);
        var repo = _repositoryFactory.CreateRepository(MandantId);
        await repo.Execute($"update {entity.TableName} " +
                           $"set {nameof(IEditableType.SmartSyncStatus)}=? " +
                           $"where {nameof(IEditableType.Guid)}=?",
            SmartSyncStatus.Problem, entity.Guid);
        // The broadcast message also reaches this monitor, but the entry is already gone, so it is
        // ignored there.
        await NotifyAboutChange(entity, repo);
    }

    private static async Task NotifyAboutChange(IEditableType entity, IRepository repo)
    {
        // Only these two types are reloaded and broadcast; any other entity gets only the status
        // update.
        if (entity is TypeZErfassungApp e)
        {
            var newEntity = await repo.SelectSingle<TypeZErfassungApp>(entity.Guid);
            if (newEntity != null)
                WeakReferenceMessenger.Default.Send(new EntityChangedMessage<TypeZErfassungApp>(newEntity,
                    EntityChangeOperation.InsertOrUpdate));
        }
        else if (entity is TypeZPraesenzzeitApp z)
        {
            var newEntity = await repo.SelectSingle<TypeZPraesenzzeitApp>(entity.Guid);
            if (newEntity != null)
                WeakReferenceMessenger.Default.Send(new EntityChangedMessage<TypeZPraesenzzeitApp>(newEntity,
                    EntityChangeOperation.InsertOrUpdate));
        }
    }
}
