/*
 * Defines the work items queued by CloudCommunication. Each carries a completion source that
 * callers await and a cancellation source that the queue can cancel, and subclasses add the entity
 * or data type to handle.
 */
namespace PocketTime.Model;

public abstract class CloudCommunicationTask
{
    public void SetAsFinished()
    {
        TaskCompletionSource.SetResult();
    }

    public TaskCompletionSource TaskCompletionSource { get; } = new();
    public CancellationTokenSource CancellationTokenSource { get; } = new();
}


public class CloudCommunicationPostEntity<T> : CloudCommunicationTask
{
    public T Entity { get; }

    public CloudCommunicationPostEntity(T entity)
    {
        Entity = entity;

    }
}

/// <summary>
/// Because this derives from the post task, delete tasks also match type checks written for post
/// tasks.
/// </summary>
public class CloudCommunicationDeleteEntity<T> : CloudCommunicationPostEntity<T>
{
    public CloudCommunicationDeleteEntity(T entity) : base(entity)
    {
    }
}

public class CloudCommunicationGetUser : CloudCommunicationTask
{
}

public class CloudCommunicationGetInitialData : CloudCommunicationTask
{
}

public class CloudCommunicationGetDataFromCloud : CloudCommunicationTask
{
    public DataTypes TypeToGet { get; }

    public CloudCommunicationGetDataFromCloud(DataTypes typeToGet = DataTypes.All)
    {
        TypeToGet = typeToGet;
    }
}
