/*
 * Contract for the remote service: it fetches data entries after a given id, returned together
 * with an int, and posts changed entities or files, each with a password and a mandant id.
 */
using CloudService.Model.Database.Datatypes;
using PocketTime.Model;
using PocketTime.Model.Database.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace PocketTime.RestApi;
public interface ITimeRemoteClient
{
    Task<Tuple<List<Data>, int>> GetDataEntries(int mandantId, long lastDatId, long numberOfItemsToGet, DataTypes dataTypesToGet = DataTypes.All, bool excludeDeleted = false, bool getNewestOnly = false);
    Task PostChange<T>(T entity, Guid guid, string encryptionPassword, int mandantId) where T : IAppTypeBase;
    Task PostFile(string filePath, string password, int mandantId);
}
