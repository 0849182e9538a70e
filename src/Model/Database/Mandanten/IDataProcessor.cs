/*
 * Contract for working through remote data entries of one mandant from lastDatId, with a batch
 * size of 100 by default, returning more-data, last-id, single-message, changed-type and
 * sync-reset results; a factory builds one per mandant id and encryption password.
 */
using TalriTia.Database;
using TalriTia.Database.Grundlagen;
using PocketTime.RestApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PocketTime.Model.Database.Mandanten;
public interface IDataProcessor
{
    Task<(bool moreDataToProcess, long lastDataId, bool singleMessageReceived, HashSet<Type> changedTypes, bool needSyncReset)> ProcessDataEntries(
        int mandantId,
        ITimeRemoteClient remoteClient,
        long lastDatId,
        IGrundlagen grundlagen,
        DataTypes dataTypeToGet = DataTypes.All,
        bool excludeDeleted = false,
        bool getNewestOnly = false,
        int batchSize = 100
    );
}

public interface IDataProcessorFactory
{
    IDataProcessor CreateDataProcessor(int mandantId, string encryptionPassword);
}
