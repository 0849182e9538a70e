/*
 * Provides the remote side of a time-tracking sync: it pulls pages of data entries, posts single
 * encrypted entity changes and uploads encrypted files. All requests go to the base URL taken from
 * Constants, and the current SignalR connection id is passed along as the seed, so a SignalR
 * connection is expected before calling. When GetDataEntries or PostChange gets a
 * NotAuthorizedException, it asks the SignalR client to reconnect and rethrows so the caller can
 * retry. GetTypeString supplies the remote table name sent in the SpecificType header.
 */
using CloudService.Model.Database.Datatypes;
using CloudService.RestApi;
using TalriTia.Crypto;
using TalriTia.RestApiGeneric;
using TalriTia.SignalR.Client;
using PocketTime.Model;
using PocketTime.Model.Database.Interfaces;
using RestSharp;
using SQLite;
using static TalriTia.Log;

namespace PocketTime.RestApi;

public class TimeRestClient : ITimeRemoteClient
{
    private readonly string _restApiBaseUrl;
    private readonly ISignalRClient _signalRClient;

    /// <summary>
    /// Any DataTypes value without a case here throws NotImplementedException, DataTypes.All
    /// included, so callers must filter out All before calling, as GetDataEntries does.
    /// </summary>
    public static string GetTypeString(DataTypes dataType)
    {
        return dataType switch
        {
            DataTypes.Gruppen => "PT2_Gruppen",
            DataTypes.User => "PT2_InternUsers",
            DataTypes.Präsenz => "PT2_Praesenz",
            DataTypes.Erfassung => "PT2_Erfassung",
            DataTypes.Projekt => "PT2_Projekt",
            DataTypes.Werkauftrag => "PT2_KWerkauftrag",
            DataTypes.Auftrag => "PT2_KAuftrag",
            DataTypes.Kostenart => "PT2_Kostenarten",
            DataTypes.Material => "PT2_Material",
            DataTypes.FakturaTypes => "PT2_FakturaTypes",
            DataTypes.GruppenFakturaTypes => "PT2_GruppenFaktura",
            _ => throw new NotImplementedException($"table name not defined for {dataType}")
        };
    }

    public TimeRestClient(ISignalRClient signalRClient)
    {
        // The base URL is read once at construction and reused for every request of this instance.
        _restApiBaseUrl = Constants.RestApiUrl;
        _signalRClient = signalRClient;
    }

    /// <summary>
    /// Read fresh on each access, so after a reconnect the new connection id is used; it is null
    /// while the SignalR client has no connection.
    /// </summary>
    private string? ConnectionId => _signalRClient.Connection?.ConnectionId;
    
    /// <summary>
    /// Returns a tuple of the found data and how many unsend changes remain on remote side.
    /// </summary>
    /// <param name="mandantId">Only get data assigned to a specific mandant</param>
    /// <param name="lastDatId">The most recent DatId that should not be inlcuded in the results. Returned data starts with the next value after this param.</param>
    /// <param name="numberOfItemsToGet">The amount of rows to get.</param>
    /// <param name="dataTypesToGet">Only get specified data types</param>
    /// <param name="excludeDeleted">Exclude marked as deleted</param>
    /// <param name="getNewestOnly">Only get newest entries</param>
    /// <exception cref="global::TalriTia.RestApiGeneric.NotAuthorizedException"></exception>
    /// <exception cref="System.Text.Json.JsonException"></exception>
    /// <exception cref="global::TalriTia.RestApiGeneric.RestApiException"></exception>
    public async Task<Tuple<List<Data>, int>> GetDataEntries(int mandantId, long lastDatId, long numberOfItemsToGet, DataTypes dataTypesToGet = DataTypes.All, bool excludeDeleted = false, bool getNewestOnly = false)
    {
        logger.Trace("GetDataEntries {lastDatId}, {numberOfItemsToGet}", lastDatId, numberOfItemsToGet);

        Dictionary<string, string> headers = new()
        {
            { "MandantId", mandantId.ToString() },
            { "ServiceType", ((int)CloudService.ServiceType.Time).ToString() },
            { "ExcludeDeleted", excludeDeleted.ToString() },
            { "GetNewestOnly", getNewestOnly.ToString() }
        };
        // lastDatId is exclusive, so lastDatId 41 with 100 items gives "data/42/100".
        var relativeUrl = $"data/{lastDatId + 1}/{numberOfItemsToGet}";
        // Without this header the remote side is asked for every data type.
        if (dataTypesToGet != DataTypes.All)
        {
            headers.Add("SpecificType", GetTypeString(dataTypesToGet));
        }

        Tuple<List<Data>?, IReadOnlyCollection<HeaderParameter>?> result;
        try
        {
            result = await RestApiClient.GetWithHeadersAsync<List<Data>>(
                baseUrl: _restApiBaseUrl,
                endPoint: relativeUrl,
                seed: ConnectionId!,
                headers: headers);
        }
        catch (NotAuthorizedException)
        {
            // Reconnecting first means the caller's retry runs with a new connection id as seed.
            _signalRClient.Reconnect();
            throw;//throw to client to handle and retry
        }

        // A missing body is treated as an empty page with nothing remaining, not as an error.
        if(result is null || result.Item1 is null)
        {
            logger.Trace("no data received");
            return new Tuple<List<Data>, int>(new List<Data>(), 0);
        }

        IReadOnlyCollection<HeaderParameter>? responseHeaders = result.Item2;
        int remainingData = 0;
        if (responseHeaders != null)
        {
            // The header name is matched ignoring case; if the header is absent or its value is
            // not an integer, remainingData stays 0.
            var remHeader = responseHeaders.FirstOrDefault(x => string.Equals(x.Name, ResponseHeaderNames.NumberOfEntitesLeft, StringComparison.OrdinalIgnoreCase));
            if (remHeader is not null)
            {
                if (int.TryParse(remHeader.Value ?? "0", out int rem))
                {
                    remainingData = rem;
                }
            }
        }

        return new Tuple<List<Data>, int>(result.Item1, remainingData);
    }

    /// <exception cref="System.NotSupportedException"></exception>
    /// <exception cref="global::TalriTia.RestApiGeneric.NotAuthorizedException"></exception>
    public async Task PostChange<T>(T entity, Guid guid, string encryptionPassword, int mandantId)
        where T : IAppTypeBase
    {
        // The remote table name comes from the SQLite Table attribute on T; a type without it is
        // logged and nothing is sent.
        if (Attribute.GetCustomAttribute(typeof(T), typeof(TableAttribute)) is not TableAttribute tableAttribute)
        {
            logger.Error($"Could not get attribute for entity {entity}");
            return;
        }

        var tableName = tableAttribute.Name;

        Dictionary<string, string> headers = new ()
        {
            { "Type", tableName },
            { "MandantId", mandantId.ToString() },
            { "Guid", guid.ToString() },
            { "DbKey", default(long).ToString() },
        };

        string? encryptedData = null;
        // A null entity sends a null body, while the headers still name the table and Guid.
        if (entity is not null)
        {
            encryptedData = await SerializerHelper.SerializeAndEncryptEntity(entity, encryptionPassword);
        }

        // This check runs after serialization, so encryption work is done even when the post is
        // then refused.
        if(ConnectionId is null)
        {
            throw new NotSupportedException("Cannot use Rest-API if not connected to SignalR");
        }

        try
        {
            await RestApiClient.PostAsync<string>(
                baseUrl: _restApiBaseUrl,
                endPoint: "change",
                data: encryptedData,
                seed: ConnectionId,
                headers: headers);
        }
        catch (NotAuthorizedException)
        {
            _signalRClient.Reconnect();
            throw;//throw to upstream client to make it retry
        }
    }

    public async Task PostFile(string filePath, string password, int mandantId)
    {
        Dictionary<string, string> headers = new()
        {
            { "Type",  "PT2_Dateien" },
            { "MandantId",  mandantId.ToString() },
        };
        
        // The whole file is loaded and encrypted in memory before upload, and only its file name,
        // not its directory, is sent.
        byte[] encryptedBytes = await AesHelper.LoadAndEncryptFileAsync(password, filePath);
        await RestClientLowLevel.PostFileAsync(
            _restApiBaseUrl, 
            "files/uploadApp", 
            encryptedBytes, 
            Path.GetFileName(filePath), 
            headers, 
            ConnectionId);
    }
}
