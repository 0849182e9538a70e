/*
 * Runs one background loop that takes queued cloud tasks one at a time: it posts or deletes time
 * entries and presence times, uploads files, and pulls users, groups and incremental data through
 * a data processor. Callers enqueue work through AddTask or AddTaskAsync. The loop processes work
 * only while every condition in IsAllowedToProcess holds, and otherwise polls every 100 ms.
 * Incremental pulls store their last DatId in Grundlagen, so an interrupted pull resumes later.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Maui.Networking;
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.Database.Grundlagen;
using TalriTia.Maui.Connection;
using TalriTia.RestApiGeneric;
using TalriTia.SignalR.Client;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Model.Database.Mandanten;
using PocketTime.RestApi;

namespace PocketTime.Model;

public class CloudCommunication
{
    /// <summary>
    /// Stored progress record for a type-specific pull, holding the type and the last DatId
    /// reached; a list of these is kept under LastDatIdsSpecificTypes.
    /// </summary>
    public class DatIdSpecificType
    {
        public DataTypes Type { get; set; }
        public long DatId { get; set; }
    }
    private readonly ConcurrentQueue<CloudCommunicationTask> Queue = new();
    private readonly TimeSpan _processPause = TimeSpan.FromMilliseconds(100);
    private readonly CancellationTokenSource _tokenSource = new();

    private readonly ITimeRemoteClient _timeRemoteClient;
    private readonly IRepositoryFactory _repositoryFactory;
    private readonly ISignalRClient _signalRClient;
    private readonly IDataProcessorFactory _dataProcessorFactory;
    private readonly ConnectivityHelper _connectivityHelper;
    private readonly SyncStatusMonitor _smartSyncStatus;

    private int _mandantId;

    private CloudCommunicationTask _currentRunningTask;
    public int MandantId
    {
        get => _mandantId;
        set
        {
            _smartSyncStatus.MandantId = value;
            _mandantId = value;
        }
    }

    public IGrundlagen Grundlagen { get; set; }

    private bool _taksIsRunning;

    private bool _taskIsPaused;

    public string EncryptionPassword { get; set; } = "";

    /// <summary>
    /// AddToQueue cancels this to wake the loop from its 100 ms idle delay, and the loop replaces
    /// it before each wait.
    /// </summary>
    private CancellationTokenSource _processWaitTimeCTS = new();
    /// <summary>
    /// ResumeTask cancels this to abort a pause that PutTaskToSleepWithDelay has scheduled.
    /// </summary>
    private CancellationTokenSource _taskPauseCTS = new();
    /// <summary>
    /// Holds the names of files queued for upload. Its count is broadcast as an
    /// AppStatusUpdateMessage, and the loop clears it once no tasks remain.
    /// </summary>
    private readonly HashSet<string> _filesPending = [];

    private DateTime _initSleep = DateTime.MinValue;
    private readonly TimeSpan _leaveBackgroundFor = TimeSpan.FromSeconds(3);

 

    public CloudCommunication(ITimeRemoteClient timeRemoteClient, IRepositoryFactory repositoryFactory, ISignalRClient signalRClient, IDataProcessorFactory dataProcessorFactory, ConnectivityHelper connectivityHelper, SyncStatusMonitor smartSyncStatus)
    {
        _timeRemoteClient = timeRemoteClient;
        _repositoryFactory = repositoryFactory;
        _signalRClient = signalRClient;
        _dataProcessorFactory = dataProcessorFactory;
        _connectivityHelper = connectivityHelper;
        _smartSyncStatus = smartSyncStatus;

        Execute();
    }

    /// <summary>
    /// Cancels any pause still waiting, clears the paused flag, and starts a new loop only if the
    /// running flag says the previous loop has exited.
    /// </summary>
    public void ResumeTask()
    {
        Log.Debug("CloudCommunication Resume Task");
        _taskPauseCTS.Cancel();
        _taskIsPaused = false;
        if (!_taksIsRunning)
        {
            Log.Warn("CloudCommunication: need to restart Thread");
            Execute();
        }
    }


    private void AddToQueue(CloudCommunicationTask task)
    {
        // User or initial-data requests replace all other work: the running task's token is
        // cancelled, and every queued task is removed so that its awaiter sees a cancellation.
        if (task is CloudCommunicationGetUser || task is CloudCommunicationGetInitialData)
        {
            _currentRunningTask?.CancellationTokenSource.Cancel();
            while (Queue.TryDequeue(out var dropped))
                dropped.TaskCompletionSource.TrySetCanceled();
        }
        Queue.Enqueue(task);



        // Wakes the idle loop so the new task is picked up without waiting out the pause. Cancel
        // throws if the loop has just disposed this source, so that exception is only logged.
        try
        {
            _processWaitTimeCTS.Cancel();
        }
        catch (Exception e)
        {
            Log.Debug(e);
        }

        // Delete tasks derive from the post task type, so these patterns also register watches for
        // deletions.
        if (task is CloudCommunicationPostEntity<TypeZErfassungApp> { Entity: var erfassung })
        {
            _smartSyncStatus.AddWatch(erfassung);
        }
        else if (task is CloudCommunicationPostEntity<TypeZPraesenzzeitApp> { Entity: var praesenzzeit })
        {
            _smartSyncStatus.AddWatch(praesenzzeit);
        }
        else if (task is CloudCommunicationPostEntity<Dateien> { Entity: var datei })
        {
            _smartSyncStatus.AddWatch(datei);

            _filesPending.Add(datei.DAT_FileName);
            WeakReferenceMessenger.Default.Send(new AppStatusUpdateMessage(_filesPending.Count));
        }

        
    }


    public void AddTask(CloudCommunicationTask task)
    {
        AddToQueue(task);
    }
    /// <summary>
    /// The returned task finishes after processing and faults when the retry also fails. It is
    /// cancelled if a later user or initial-data request drops it from the queue.
    /// </summary>
    public Task AddTaskAsync(CloudCommunicationTask task)
    {
        AddToQueue(task);
        return task.TaskCompletionSource.Task;
    }


    public async Task Execute()
    {
        while (!_tokenSource.IsCancellationRequested)
        {
            _taksIsRunning = true;
            if (IsAllowedToProcess)
            {
                if (Queue.TryDequeue(out CloudCommunicationTask task))
                {
                    await TryToProcess(task, true);
                }
                else
                {
                    _filesPending.Clear();
                    _processWaitTimeCTS.Dispose();
                    _processWaitTimeCTS=new CancellationTokenSource();
                    // The empty continuation swallows the cancellation raised when AddToQueue
                    // wakes the loop, so this await does not throw.
                    await Task.Delay(_processPause, _processWaitTimeCTS.Token).ContinueWith(_ =>
                    {
                    });
                }
            }
            else
            {
                // While processing is blocked, pending file names are kept as long as tasks are
                // still waiting to be sent.
                if (Queue.IsEmpty) _filesPending.Clear();
                _processWaitTimeCTS.Dispose();
                _processWaitTimeCTS = new CancellationTokenSource();
                await Task.Delay(_processPause, _processWaitTimeCTS.Token).ContinueWith(_ =>
                {
                });
            }
        }

        _taksIsRunning = false;
    }

    /// <summary>
    /// Runs a task at most twice. The first failure is logged and retried at once with retry set to
    /// false, and only a second failure faults the task's completion source. NotAuthorizedException
    /// is logged at debug level only.
    /// </summary>
    private async Task TryToProcess(CloudCommunicationTask task, bool retry)
    {
        try
        {
            _currentRunningTask = task;
            await Process(task);
            task.SetAsFinished();
        }
        catch (Exception e)
        {
            if (e is NotAuthorizedException)
            {
                Log.Debug(e.Message);
            }
            else
            {
                Log.Error(e);
            }

            if (retry)
            {
                await TryToProcess(task, false);
            }
            else
            {
                task.TaskCompletionSource.SetException(e);
            }
        }
        finally
        {
            _currentRunningTask = null;
        }
    }

    private bool ConnectedToInternet => _connectivityHelper.NetworkAccess == NetworkAccess.Internet;

    /// <summary>
    /// Every condition must hold. If any is false, the loop idles without dequeuing, so queued
    /// tasks wait instead of failing.
    /// </summary>
    private bool IsAllowedToProcess => !_taskIsPaused &&
                                       !string.IsNullOrEmpty(EncryptionPassword) &&
                                       Grundlagen != null &&
                                       MandantId != 0 &&
                                       ConnectedToInternet &&
                                       _signalRClient.ConnectedAndLoggedIn;

    /// <summary>
    /// Dispatches on the runtime task type. Delete checks come before post checks because a delete
    /// task also matches its base post type.
    /// </summary>
    private async Task Process(CloudCommunicationTask task)
    {

        if (task is CloudCommunicationGetUser)
        {
            await GetUser();
        }
        else if (task is CloudCommunicationGetInitialData)
        {
            await GetInitialData();
        }
        else if (task is CloudCommunicationGetDataFromCloud taskGetData)
        {
            await GetData(taskGetData.TypeToGet, taskGetData.CancellationTokenSource);
        }
        else if (task is CloudCommunicationDeleteEntity<TypeZErfassungApp> deleteErfassung)
        {
            await PostEntity(deleteErfassung.Entity, true);
        }
        else if (task is CloudCommunicationDeleteEntity<TypeZPraesenzzeitApp> deletePraesenzzeit)
        {
            await PostEntity(deletePraesenzzeit.Entity, true);
        }
        else if (task is CloudCommunicationPostEntity<TypeZErfassungApp> postErfassung)
        {
            await PostEntity(postErfassung.Entity);
        }
        else if (task is CloudCommunicationPostEntity<TypeZPraesenzzeitApp> postPraesenzzeit)
        {
            await PostEntity(postPraesenzzeit.Entity);
        }
        else if (task is CloudCommunicationPostEntity<Dateien> postDatei)
        {
            await PostFile(postDatei.Entity);
        }
        else
        {
            Log.Error($"unknown Task {task}");
        }
    }

    

    private async Task PostFile(Dateien entity)
    {
        // Demo account files are not uploaded: the entity is marked Synced locally and removed
        // from the pending count, as if the upload had finished.
        if (MandantId == SqLiteMandant.MandantIdDemoAccount)
        {
            entity.SyncStatus = SyncStatus.Synced;
            await _repositoryFactory.CreateRepository(MandantId).Update(entity, true);
            Log.Info("Skip file-upload for Demo");
            _filesPending.Remove(entity.DAT_FileName);
            WeakReferenceMessenger.Default.Send(new AppStatusUpdateMessage(_filesPending.Count));
            return;
        }

        // Entries flagged NurBeschreibung skip the file upload, and in both cases the entity
        // record itself is posted afterwards.
        if (!entity.NurBeschreibung)
        {
            Log.Trace("Start upload of file " + entity.DAT_FileName);
            // The upload reads the file from Constants.PicturePath. If it throws, the name stays
            // pending and TryToProcess retries the whole task.
            await _timeRemoteClient.PostFile(Path.Combine(Constants.PicturePath, entity.DAT_FileName),
                EncryptionPassword, MandantId);
            _filesPending.Remove(entity.DAT_FileName);

            WeakReferenceMessenger.Default.Send(new AppStatusUpdateMessage(_filesPending.Count));
            Log.Trace("Finished upload of file " + entity.DAT_FileName);
        }

        await PostEntity(entity);
    }


    /// <summary>
    /// Sends the change to the server first and updates local storage only afterwards, so a failed
    /// request leaves the local row unchanged for the retry. A delete posts default in place of the
    /// entity, identified by its Guid, and then removes the row locally; any other change marks the
    /// row Cloud.
    /// </summary>
    private async Task PostEntity<T>(T entity, bool isDelete=false) where T : IEditableType, new()
    {
        IRepository repository = _repositoryFactory.CreateRepository(MandantId);
        Log.Trace($"CloudCommunication {(isDelete ? "DELETE" : "CHANGE")} of entity {entity}");
        await _timeRemoteClient.PostChange(isDelete ? default : entity, entity.Guid, EncryptionPassword, MandantId);
        if (isDelete)
        {
            await repository.Delete(entity, true);
        }
        else
        {
            entity.SyncStatus = SyncStatus.Cloud;
            await repository.Update(entity, true);
        }
    }

    /// <summary>
    /// Pulls users and then groups, both starting at DatId 0 and using the same arguments apart
    /// from the type.
    /// </summary>
    private async Task GetUser()
    {
        Log.Info("CloudCommunication GetUser");
        IDataProcessor dp = _dataProcessorFactory.CreateDataProcessor(MandantId, EncryptionPassword);
        await dp.ProcessDataEntries(MandantId, _timeRemoteClient, 0, Grundlagen, DataTypes.User, true,false, 100);
        await dp.ProcessDataEntries(MandantId, _timeRemoteClient, 0, Grundlagen, DataTypes.Gruppen, true, false, 100);
    }

    /// <summary>
    /// Pulls presence times and then time entries, both from DatId 0. A Praesenz reload goes out
    /// after the first pull, so presence views refresh before the final reload of all data.
    /// </summary>
    private async Task GetInitialData()
    {
        Log.Info("CloudCommunication GetInitialData");
        IDataProcessor dp = _dataProcessorFactory.CreateDataProcessor(MandantId, EncryptionPassword);

        await dp.ProcessDataEntries(MandantId, _timeRemoteClient, 0, Grundlagen, DataTypes.Präsenz, true,true, 50);
        WeakReferenceMessenger.Default.Send(new FullDataReloadMessage(MandantDataType.Praesenz));

        await dp.ProcessDataEntries(MandantId, _timeRemoteClient, 0, Grundlagen, DataTypes.Erfassung, true,true, 50);
        WeakReferenceMessenger.Default.Send(new FullDataReloadMessage(MandantDataType.All));
    }

    private async Task GetData(DataTypes typesToGet, CancellationTokenSource cancellationTokenSource)
    {
        Log.Info("CloudCommunication GetData");
        await ProcessDataEntriesAll(Grundlagen, typesToGet, cancellationTokenSource);
    }

    /// <summary>
    /// Schedules a pause 3 seconds ahead; calling ResumeTask within that window cancels it.
    /// </summary>
    public void PutTaskToSleepWithDelay()
    {
        OnEnterBackground();

        _taskPauseCTS.Dispose();
        _taskPauseCTS = new CancellationTokenSource();
        _initSleep = DateTime.Now;
        Task.Delay(_leaveBackgroundFor, _taskPauseCTS.Token).ContinueWith(t =>
        {
            // The pause is applied only if the delay ended within 10 ms of its due time. For
            // example, a delay started at t that ends at t+3.004 s pauses the loop, while one that
            // ends at t+5 s does not.
            bool delayElapsedOnTime = DateTime.Now < _initSleep + _leaveBackgroundFor + TimeSpan.FromMilliseconds(10);
            if (!t.IsCanceled & delayElapsedOnTime)
            {
                Log.Debug("CloudCommunication Pause Task");
                _taskIsPaused = true;
            }
        });
    }

    public static void OnEnterBackground() { }

    /// <summary>
    /// Pages through ProcessDataEntries from the stored DatId until no data is left, the token is
    /// cancelled or a request fails. The position is saved after every page, so an interrupted pull
    /// resumes where it stopped.
    /// </summary>
    private async Task ProcessDataEntriesAll(IGrundlagen grundlagen, DataTypes typesToGet, CancellationTokenSource cancellationTokenSource)
    {
        long lastDatId = await GetLastDatId(grundlagen, typesToGet);

        bool includeDeleted = false;
        // A pull of all types starting at 0 is a full sync: its time is recorded and
        // includeDeleted becomes true.
        if (lastDatId == 0  & typesToGet== DataTypes.All)
        {
            await grundlagen.WriteDateTimeAsync(KeyNameMandant.LastFullSync, DateTime.Now);
            includeDeleted = true;
        }
        // This is true for a full sync or for any type-specific pull, and false only for an
        // incremental pull of all types. For example, All with a stored DatId of 500 gives false.
        bool excludeDeleted = includeDeleted | typesToGet!= DataTypes.All;

        bool moreDataToGet = true;
        bool needToSentNotificationAboutChange = false;
        HashSet<Type> changedTypes = new();

        
        IDataProcessor dp = _dataProcessorFactory.CreateDataProcessor(MandantId, EncryptionPassword);
        while (moreDataToGet & !cancellationTokenSource.Token.IsCancellationRequested)
        {
            var (moreData, newLastDatId, notificationSent, typesChanged, requestFailed) = await dp.ProcessDataEntries(_mandantId, _timeRemoteClient, lastDatId, Grundlagen, typesToGet,excludeDeleted, false, 100);
            moreDataToGet = moreData;
            lastDatId = newLastDatId;
            // A failed request cancels this task's token and schedules the pause, so the loop
            // stops pulling unless ResumeTask runs within 3 seconds.
            if (requestFailed)
            {
                cancellationTokenSource.Cancel();
                PutTaskToSleepWithDelay();
                return;
            }

            // Passing !moreDataToGet marks the last page, so a finished type-specific pull is
            // removed from the in-progress list.
            await WriteLastDatId(grundlagen, lastDatId, typesToGet, !moreDataToGet);

            if (!notificationSent)
            {
                needToSentNotificationAboutChange = true;
            }
            foreach (var type in typesChanged)
            {
                changedTypes.Add(type);
            }
        }
        

        // Reload messages are sent only if some page reported that it had not sent its own
        // notification. One message goes out for each changed type that ParseType maps.
        if (needToSentNotificationAboutChange)
        {
            foreach (var type in changedTypes)
            {
                MandantDataType? mandantDataType = FullDataReloadMessage.ParseType(type);
                if (mandantDataType is { } notNullableType)
                {
                    WeakReferenceMessenger.Default.Send(new FullDataReloadMessage(notNullableType));
                }
            }
        }
    }

    /// <summary>
    /// Progress for all types is a single stored DatId. Progress for one type lives in a list,
    /// where the type's old entry is replaced, or dropped once its pull has finished. For example,
    /// Erfassung at 120 and unfinished stores an entry of Erfassung with 120, and a finished call
    /// removes that entry.
    /// </summary>
    private static async Task WriteLastDatId(IGrundlagen grundlagen, long lastDatId, DataTypes typeToGet, bool syncForTypeIsFinished)
    {
        if (typeToGet == DataTypes.All)
        {
            await grundlagen.WriteAsync(KeyNameMandant.LatestDatId, lastDatId);
        }
        else
        {
            List<DatIdSpecificType> types = await GetCurrentTypesInProgress(grundlagen);
            types.RemoveAll(x => x.Type == typeToGet);
            if (!syncForTypeIsFinished)
            {
                types.Add(new DatIdSpecificType()
                {
                    Type = typeToGet,
                    DatId = lastDatId
                });
            }

            await grundlagen.WriteObjectAsync(KeyNameMandant.LastDatIdsSpecificTypes, types);
        }
    }

    private static async Task<List<DatIdSpecificType>> GetCurrentTypesInProgress(IGrundlagen grundlagen)
    {
        return await grundlagen.TryReadObjectAsync<List<DatIdSpecificType>>(KeyNameMandant.LastDatIdsSpecificTypes) ?? new List<DatIdSpecificType>();
    }

    private static async Task<long> GetLastDatId(IGrundlagen grundlagen, DataTypes typeToGet)
    {
        if (typeToGet == DataTypes.All)
        {
            return await grundlagen.ReadAsync(KeyNameMandant.LatestDatId, 0L);
        }
        else
        {
            List<DatIdSpecificType> types = await GetCurrentTypesInProgress(grundlagen);
            var type = types.Find(x => x.Type == typeToGet);
            // A type with no entry is registered at 0 before the pull starts, so
            // ResumeSpecificTypes can restart it if the pull is interrupted.
            if (type == null)
            {
                await WriteLastDatId(grundlagen, 0, typeToGet, false);
                return 0;
            }

            return type.DatId;
        }
    }

    /// <summary>
    /// Requeues a pull for every type still recorded as in progress, and does nothing while
    /// Grundlagen is null.
    /// </summary>
    internal async Task ResumeSpecificTypes()
    {
        if (Grundlagen == null)
        {
            return;
        }
        List<DatIdSpecificType> types = await GetCurrentTypesInProgress(Grundlagen);
        types.ForEach(x =>
        {
            AddTask(new CloudCommunicationGetDataFromCloud(x.Type));

        });
    }
}
