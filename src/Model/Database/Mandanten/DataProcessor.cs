/*
 * Fetches one batch of sync entries for a mandant from the remote client, writes or deletes the
 * matching local records, and reports how far the sync got. ProcessDataEntries loops over the
 * batch and hands each entry to ProcessEntity, which picks a table type from the entry's type
 * string. It then calls either ProcessData, which uses ExtractEntity to decrypt and deserialize
 * the payload before calling the repository, or HandleCommand. A reset command newer than the last
 * full sync throws an exception that the loop catches and turns into a needSyncReset result. The
 * repository and encryption password given to the constructor are shared by every entry.
 */
using CloudService.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia.Database.Grundlagen;
using System.Runtime.CompilerServices;


using PocketTime.Model.Database.DatatypesApp;

using PocketTime.RestApi;

namespace PocketTime.Model.Database.Mandanten;

public class DataProcessor : IDataProcessor
{
    private readonly IRepository _repository;
    /// <summary>
    /// Password that ExtractEntity uses to decrypt every non-deleted payload.
    /// </summary>
    private readonly string _encryptionPassword;

    public DataProcessor(string encryptionPassword, IRepository repository)
    {
        _repository = repository;
        _encryptionPassword = encryptionPassword;
    }

    public async Task<(
        bool moreDataToProcess,
        long lastDataId,
        bool singleMessageReceived,
        HashSet<Type> changedTypes,
        bool needSyncReset)> ProcessDataEntries(
            int mandantId,
            ITimeRemoteClient remoteClient,
            long lastDatId,
            IGrundlagen grundlagen,
            DataTypes dataTypeToGet = DataTypes.All,
            bool excludeDeleted = false,
            bool getNewestOnly = false,
            int batchSize = 100)
    {
        // Item1 holds the entries and Item2 is passed on unchanged in the final
        // AppStatusUpdateMessage.
        var itemsToProcess = await remoteClient.GetDataEntries(mandantId, lastDatId, batchSize, dataTypeToGet, excludeDeleted, getNewestOnly);
        var data = itemsToProcess.Item1;

        if (!data.Any())
        {
            // Send message that we have done a refresh because this could be a background sync
            // This ensures that e.g. the zeiterfassung window is refreshed
            WeakReferenceMessenger.Default.Send(new AppStatusUpdateMessage(0));

            // An empty batch returns the incoming lastDatId, so the caller resumes from the same
            // position, and reports no changed types and no need for more fetching.
            return (false, lastDatId, true, [], false);
        }

        // Small batches let the repository notify per entity, while large ones do not. For
        // example, 30 entries notify each one and 100 entries do not. The same flag is returned as
        // singleMessageReceived.
        bool notifyForEveryEntity = data.Count < 50;
        HashSet<Type> changedTypes = [];

        foreach (var dataEntry in data)
        {
            try
            {
                // Each entry adds its table type. Commands and unknown types add typeof(string),
                // so the set can contain string alongside real table types.
                changedTypes.Add(await ProcessEntity(dataEntry, grundlagen, notifyForEveryEntity));
            }
            catch (CommandMandantResetHandledException)
            {
                // Entries processed before the command stay written. The command's Dat_ID is
                // returned, with no changed types and no further fetching.
                return (false, dataEntry.Dat_ID, false, [], true);
            }
        }

        // Takes the maximum rather than the last entry, so an unordered batch still yields the
        // highest id.
        long lastId = data.Max(x => x.Dat_ID);

        // More data is only assumed for an unfiltered request that filled the batch. With
        // batchSize 100, 100 entries gives true and 99 gives false. If exactly 100 remained, the
        // next call returns empty and takes the early return above.
        bool moreDataToProcess = dataTypeToGet == DataTypes.All && data.Count == batchSize;

        // Send message that we have done a refresh because this could be a background sync
        // This ensures that e.g. the zeiterfassung window is refreshed
        WeakReferenceMessenger.Default.Send(new AppStatusUpdateMessage(itemsToProcess.Item2));

        return (moreDataToProcess, lastId, notifyForEveryEntity, changedTypes, false);
    }

    /// <summary>
    /// Unknown type strings are logged and yield typeof(string), so one bad entry skips itself
    /// without stopping the batch.
    /// </summary>
    private Task<Type> ProcessEntity(Data dataEntry, IGrundlagen grundlagen, bool notifyOnChangedEntity = false)
    {
        if (dataEntry.Dat_Typ == "PT2_Erfassung")
            return ProcessData<TypeZErfassungApp>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Praesenz")
            return ProcessData<TypeZPraesenzzeitApp>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_InternUsers")
            return ProcessData<TypeUserApp>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Kostenarten")
            return ProcessData<Kostenart>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Kostenstellen")
            return ProcessData<Kostenstelle>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_KWerkauftrag")
            return ProcessData<Werkauftrag>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_KAuftrag")
            return ProcessData<Auftrag>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Projekt")
            return ProcessData<Projekt>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Adressen")
            return ProcessData<Adresse>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Material")
            return ProcessData<Material>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Gruppen")
            return ProcessData<Interfaces.Gruppen>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_GruppenKA")
            return ProcessData<GruppenKA>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_GruppenKS")
            return ProcessData<GruppenKS>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Filter")
            return ProcessData<GruppenFilter>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_GruppenTeam")
            return ProcessData<GruppenTeam>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_Projektphasen")
            return ProcessData<Projektphasen>(dataEntry, notifyOnChangedEntity);
        // Commands ignore the notify flag and go to HandleCommand with the grundlagen store.
        if (dataEntry.Dat_Typ == "Command")
            return HandleCommand(dataEntry, grundlagen);
        if (dataEntry.Dat_Typ == "PT2_FakturaTypes")
            return ProcessData<FakturaTypesDto>(dataEntry, notifyOnChangedEntity);
        if (dataEntry.Dat_Typ == "PT2_GruppenFaktura")
            return ProcessData<GruppenFakturaTypes>(dataEntry, notifyOnChangedEntity);

        global::TalriTia.Log.logger.Error("Type " + dataEntry.Dat_Typ + " not known. Skipping");
        return Task.FromResult<Type>(typeof(string));
    }

    private static async Task<Type> HandleCommand(Data data, IGrundlagen grundlagen)
    {
        if(data.Dat_Key == "TriggerAppsToResetAllData"
            || data.Dat_Key == "FullNewSyncStart")
        {
            global::TalriTia.Log.logger.Warn("Command " + data.Dat_Key + " received.");
            // Stays at MinValue when grundlagen is null or holds no LastFullSync value, so any
            // such command triggers a reset.
            var lastReset = DateTime.MinValue;
            if (grundlagen != null)
            {
                var lastFullSync = await global::TalriTia.Database.Grundlagen.GrundlagenTypesExtensions.TryReadDateTimeAsync(grundlagen, KeyNameMandant.LastFullSync);
                lastReset = lastFullSync.GetValueOrDefault(DateTime.MinValue);
            }

            // Resets only on a strictly later timestamp. A command dated exactly at the last full
            // sync is ignored.
            if (data.Dat_TimeStamp > lastReset)
            {
                global::TalriTia.Log.logger.Warn("resetting Mandant");
                // The message is sent before throwing, because the throw ends processing of this
                // batch in ProcessDataEntries.
                WeakReferenceMessenger.Default.Send(new ResetMandantCommandReceived(data.Dat_TimeStamp));
                throw new CommandMandantResetHandledException();
            }
            else
            {
                global::TalriTia.Log.logger.Info($"ignoring command because a local reset happend earlier {lastReset} than the command timestamp {data.Dat_TimeStamp}");
            }
        } 
        else if (data.Dat_Key == "FullNewSyncFinished")
        {
            // nothing to do.
            global::TalriTia.Log.logger.Info("FullNewSyncFinished received - doing nothing");
        }
        else
        {
            global::TalriTia.Log.logger.Warn("Unknown command " + data.Dat_Key);
        }

        // typeof(string) marks that no table changed.
        return typeof(string);
    }

    private async Task<Type> ProcessData<Ttable>(Data data, bool notifyOnChangedEntity)
        where Ttable : class, PocketTime.Model.Database.Interfaces.IAppTypeBase, new()
    {
        var entity = ExtractEntity<Ttable>(data);
        // ExtractEntity returns null for deletes, so a fresh instance carrying only the key is
        // built for the repository delete.
        if (data.Dat_Geloescht)
        {
            entity = new Ttable
            {
                DbKey = data.Dat_Key
            };

            global::TalriTia.Log.logger.Trace("delete data in {TableName} {DAT_ID}", entity.TableName, data.Dat_ID);
            await _repository.Delete<Ttable>(entity, notifyOnChangedEntity);
        }
        else if (entity == null)
        {
            // Reached when the payload was empty; nothing is written, but the table type is still
            // returned below.
            global::TalriTia.Log.logger.Error("ProcessData: entity was null");
        }
        else
        {
            // Editable types are marked Synced and Ok before saving, so the stored copy counts as
            // matching the server.
            if (entity is PocketTime.Model.Database.Interfaces.IEditableType e)
            {
                e.SyncStatus = PocketTime.Model.Database.DatatypesApp.SyncStatus.Synced;
                e.SmartSyncStatus = PocketTime.Model.Database.DatatypesApp.SmartSyncStatus.Ok;
                await _repository.InsertOrReplace(entity, notifyOnChangedEntity);
            }
            else
            {
                await _repository.InsertOrReplace(entity, notifyOnChangedEntity);
            }
        }

        return typeof(Ttable);
    }

    /// <summary>
    /// Returns null for deleted entries and for empty payloads. Otherwise it returns the decrypted,
    /// deserialized object.
    /// </summary>
    private Ttable? ExtractEntity<Ttable>(Data data)
        where Ttable : class, PocketTime.Model.Database.Interfaces.IAppTypeBase, new()
    {
        Ttable? entity = default;

        if (data.Dat_Geloescht)
        {
            // Only warns when a deleted entry still carries a value; the entry is still processed
            // as a delete.
            global::TalriTia.Log.AssertAndWarn(data.Dat_Value == null, "DAT_Value should be null for a deleted entity");
        }
        else
        {

            if (string.IsNullOrEmpty(data.Dat_Value))
            {
                global::TalriTia.Log.logger.Error($"Cannot Process item {data} because DAT_Value is null");
                return default;
            }

            entity = SerializerHelper.DeserializeAndDecryptEntity<Ttable>(data.Dat_Value, _encryptionPassword);
        }

        return entity;
    }
}
